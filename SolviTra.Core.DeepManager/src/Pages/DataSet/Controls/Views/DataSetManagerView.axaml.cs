/*
 * Avalonia user control whose constructor builds its content from the paired markup file.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;

public partial class DataSetManagerView : UserControl
{
    public DataSetManagerView()
    {
        this.InitializeComponent();
    }
}
