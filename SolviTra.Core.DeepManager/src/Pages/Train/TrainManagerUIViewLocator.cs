/*
 * Fills a caller-supplied map that pairs each Train page view-model type, for the page controls
 * and one dialog, with its view type.
 */
using System;
using System.Collections.Generic;

namespace SolviTra.Core.DeepManager.Pages.Train;

public class TrainManagerUIViewLocator
{
    /// <summary>
    /// Assigns through the indexer instead of Add, so keys already in the map are overwritten
    /// rather than throwing. The dictionary is changed in place and must not be null.
    /// </summary>
    public static void Register(Dictionary<Type, Type> viewModelViewMap)
    {
        // Each key is a view-model type and its value is the view type paired with it.
        viewModelViewMap[typeof(Pages.Train.Controls.ViewModels.TrainManagerViewModel)]
            = typeof(Pages.Train.Controls.Views.TrainManagerView);
        viewModelViewMap[typeof(Pages.Train.Controls.ViewModels.TrainDataListViewModel)]
            = typeof(Pages.Train.Controls.Views.TrainDataListView);
        viewModelViewMap[typeof(Pages.Train.Controls.ViewModels.LeftMenuBarViewModel)]
            = typeof(Pages.Train.Controls.Views.LeftMenuBarView);
        viewModelViewMap[typeof(Pages.Train.Controls.ViewModels.TrainAddModelListViewModel)]
            = typeof(Pages.Train.Controls.Views.TrainAddModelListView);
        viewModelViewMap[typeof(Pages.Train.Controls.ViewModels.TrainProgressViewModel)]
            = typeof(Pages.Train.Controls.Views.TrainProgressView);
        viewModelViewMap[typeof(Pages.Train.Controls.ViewModels.ValidationImageViewModel)]
            = typeof(Pages.Train.Controls.Views.ValidationImageView);

        //Dialog
        viewModelViewMap[typeof(Pages.Train.Dialogs.ViewModels.TrainAddListDialogViewModel)]
            = typeof(Pages.Train.Dialogs.Views.TrainAddListDialogView);
    }
}
