using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Dialogs.Views;

/// <summary>
/// The view the locator maps to TestModelLoadDialogViewModel; it has no content yet.
/// </summary>
public partial class TestModelLoadDialogView : UserControl {
    public TestModelLoadDialogView() {
        InitializeComponent();
    }
}
