using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Dialogs.Views;

/// <summary>
/// Has no base control and an empty constructor, so nothing is displayed.
/// </summary>
internal class TestModelLoadDialogView {
    public TestModelLoadDialogView() {
        
    }
}
