/*
 * Fills a caller-supplied map from view-model type to view type for the Test page, covering the
 * control view models, TestManagerViewModel and the model-load dialog. Indexer assignment
 * overwrites an existing key instead of throwing. Calling Register again, or after another
 * registrar has used the same key, therefore leaves these mappings in place.
 */
using SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Test.Controls.Views;
using SolviTra.Core.DeepManager.Pages.Test.Dialogs.ViewModels;
using SolviTra.Core.DeepManager.Pages.Test.Dialogs.Views;

namespace SolviTra.Core.DeepManager.Pages.Test;

public class TestManagerUIViewLocator {
    /// <summary>
    /// The map must be non-null, or the first assignment throws.
    /// </summary>
    public static void Register(Dictionary<Type, Type> viewModelViewMap) {

        viewModelViewMap[typeof(LeftMenuBarViewModel)] = typeof(LeftMenuBarView);

        viewModelViewMap[typeof(TestClassesViewModel)] = typeof(TestClassesView);
        viewModelViewMap[typeof(TestClasswiseResultsViewModel)] = typeof(TestClasswiseResultsView);
        viewModelViewMap[typeof(TestImageListViewModel)] = typeof(TestImageListView);
        // Mapped here even though the module does not register this view model with the container.
        viewModelViewMap[typeof(TestManagerViewModel)] = typeof(TestManagerView);
        viewModelViewMap[typeof(TestOverallResultViewModel)] = typeof(TestOverallResultView);
        viewModelViewMap[typeof(TestImageTopViewModel)] = typeof(TestImageTopView);
        viewModelViewMap[typeof(TestImageViewModel)] = typeof(TestImageView);

        viewModelViewMap[typeof(TestModelLoadDialogViewModel)] = typeof(TestModelLoadDialogView);
    }
}
