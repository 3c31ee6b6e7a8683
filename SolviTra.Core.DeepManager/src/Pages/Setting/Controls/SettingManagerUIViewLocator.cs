/*
 * Fills a caller-supplied map from view model type to view type, so a lookup by a view model's
 * type finds the view to show for it.
 */
using System;
using System.Collections.Generic;
using SolviTra.Core.DeepManager.Pages.Setting.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Setting.Controls.Views;
using SolviTra.Core.DeepManager.Pages.Setting.Dialogs.ViewModels;
using SolviTra.Core.DeepManager.Pages.Setting.Dialogs.Views;

namespace SolviTra.Core.DeepManager.Pages.Setting.Controls
{
    public class SettingManagerUIViewLocator
    {
        public static void Register(Dictionary<Type, Type> viewModelViewMap)
        {
            // Assigning through the indexer replaces an existing entry for the key instead of
            // throwing as Add would, so calling Register more than once does not fail.
            viewModelViewMap[typeof(SettingGeneralViewModel)] = typeof(SettingGeneralView);
            viewModelViewMap[typeof(SettingTrainDataViewModel)] = typeof(SettingTrainDataView);
            viewModelViewMap[typeof(SettingDialogViewModel)] = typeof(SettingDialogView);
        }
    }
}
