using System.Runtime.CompilerServices;
using ReactiveUI.Fody.Helpers;
using SolviTra.Core.NN;
using SolviTra.Core.NN.Model;
using SolviTra.Core.Recipe.Data;
using SolviTra.Core.TorchSharp.Manager;

namespace SolviTra.Core.DeepManager.Pages.Test.Dialogs.ViewModels;

/// <summary>
/// Holds no state yet; the container builds it through this parameterless constructor.
/// </summary>
internal class TestModelLoadDialogViewModel {
    public TestModelLoadDialogViewModel() {
        
    }
}
