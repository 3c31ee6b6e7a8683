using Avalonia.Controls;

namespace SolviTra.Avalonia.Infrastructure.Common.Dialogs.Views;

public partial class SelectionBoxView : UserControl
{
    /// <summary>
    /// Loads the view's XAML; the view has no further code-behind.
    /// </summary>
    public SelectionBoxView()
    {
        InitializeComponent();
    }
}
