/*
 * Code-behind for an Avalonia user control whose layout lives in XAML.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;

public partial class DataSetClassesView : UserControl
{
    public DataSetClassesView()
    {
        // Builds the XAML-defined content; without it the view stays empty.
        InitializeComponent();
    }
}
