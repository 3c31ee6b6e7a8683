/*
 * View model for the Test page's model-load dialog; it holds no state and its constructor does
 * nothing.
 */
using System.Runtime.CompilerServices;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.NN;

namespace SolviTra.Core.DeepManager.Pages.Test.Dialogs.ViewModels;

public class TestModelLoadDialogViewModel : ViewModelBase {
    public TestModelLoadDialogViewModel() {
        
    }
}
