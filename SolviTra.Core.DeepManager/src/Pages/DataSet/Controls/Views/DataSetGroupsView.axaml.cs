/*
 * Avalonia user control whose visual content is loaded from its paired XAML markup.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;
public partial class DataSetGroupsView : UserControl
{
    public DataSetGroupsView()
    {
        this.InitializeComponent();
    }
}
