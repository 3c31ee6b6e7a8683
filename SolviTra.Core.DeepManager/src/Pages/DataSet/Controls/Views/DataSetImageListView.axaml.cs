/*
 * Avalonia user control whose code only loads its AXAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;

public partial class DataSetImageListView : UserControl
{
    public DataSetImageListView()
    {
        // Builds the markup's element tree; without it the control stays empty.
        InitializeComponent();
    }
}
