using System;
using Avalonia.Threading;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Core.DeepManager.Pages.Train.Dialogs.ViewModels;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels
{
    /// <summary>
    /// The root of the train page. It owns the single messenger that links its child view models,
    /// forwards the train commands to the training service and the service's state back to the
    /// children.
    /// </summary>
    public class TrainManagerViewModel
        : ViewModelBase, ITrainManagerViewModel
    {
        private TrainManagerMessenger TrainManagerMessenger;

        public TrainManagerViewModel(
            TrainingService trainingService,
            IDialogService dialogService,
            StatusLeftBarViewModel statusLeftBarViewModel,
            LeftMenuBarViewModel.Factory leftMenuBarViewModelFactory,
            TrainAddModelListViewModel.Factory trainAddModelListViewModelFactory,
            TrainProgressViewModel.Factory trainProgressViewModelFactory,
            ValidationImageViewModel.Factory validationImageViewModelFactory,
            TrainDataListViewModel.Factory trainDataListViewModelFactory
            )
        {
            TrainingService = trainingService;
            DialogService = dialogService;
            StatusLeftBarViewModel = statusLeftBarViewModel;

            // One messenger per manager, shared by every child built below.
            TrainManagerMessenger = new TrainManagerMessenger();

            LeftMenuBarViewModel = leftMenuBarViewModelFactory(TrainManagerMessenger);
            TrainAddModelListViewModel = trainAddModelListViewModelFactory(TrainManagerMessenger);
            TrainProgressViewModel = trainProgressViewModelFactory(TrainManagerMessenger);
            ValidationImageViewModel = validationImageViewModelFactory(TrainManagerMessenger);
            DataSetInfoViewModel = trainDataListViewModelFactory(TrainManagerMessenger);

            TrainManagerMessenger.TrainStartOrPauseCommandClicked += TrainManagerMessenger_TrainStartOrPauseCommandClicked;
            TrainManagerMessenger.TrainStopCommandClicked += TrainManagerMessenger_TrainStopCommandClicked;
            TrainManagerMessenger.TrainAddListClicked += TrainManagerMessenger_TrainAddListClicked;
            TrainingService.TrainingStateChanged += TrainingService_TrainingStateChanged;
        }

        #region Dependencies
        private TrainingService TrainingService { get; }
        private IDialogService DialogService { get; }
        private StatusLeftBarViewModel StatusLeftBarViewModel { get; }
        #endregion Dependencies

        #region Properties
        public LeftMenuBarViewModel LeftMenuBarViewModel { get; }
        public TrainAddModelListViewModel TrainAddModelListViewModel { get; }
        public TrainProgressViewModel TrainProgressViewModel { get; }
        public ValidationImageViewModel ValidationImageViewModel { get; }
        public TrainDataListViewModel DataSetInfoViewModel { get; }
        #endregion Properties

        #region Event Handlers
        void TrainManagerMessenger_TrainStartOrPauseCommandClicked()
        {
            // One command toggles between starting and pausing; the service holds the state. A
            // failed build or feeder setup throws, and is reported instead of ending the app.
            try
            {
                TrainingService.StartOrPause();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"TrainManagerViewModel: StartOrPause: {ex.Message}");
                // The service puts the inner error's text, stack included, into its message; the
                // status bar shows its first line.
                StatusLeftBarViewModel.StatusBarMessage = $"Train start failed: {ex.Message.Split('\n')[0]}";
            }
        }

        void TrainManagerMessenger_TrainStopCommandClicked()
        {
            TrainingService.Stop();
        }

        async void TrainManagerMessenger_TrainAddListClicked()
        {
            // The dialog writes the chosen net and optimizer into the project, so the list is read
            // again once it closes.
            await DialogService.Show(typeof(TrainAddListDialogViewModel));
            TrainAddModelListViewModel.Refresh();
        }

        void TrainingService_TrainingStateChanged(TrainingService.TrainingState trainingState)
        {
            // The state also changes on the trainer's task (target epoch reached), so the children
            // are told on the UI thread.
            Dispatcher.UIThread.Post(TrainManagerMessenger.OnTrainStateChanged);
        }
        #endregion Event Handlers
    }
}
