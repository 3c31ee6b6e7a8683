/*
 * Avalonia user control whose visual content is defined in XAML rather than built in code.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;

public partial class DataSetImageView : UserControl
{
    public DataSetImageView()
    {
        // Builds the XAML-defined content, so named child controls exist only after this call.
        InitializeComponent();
    }
}
