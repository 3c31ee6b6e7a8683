/*
 * Every command forwards straight to a TrainManagerMessenger method, so the menu holds no training
 * logic. The only state here is a running flag. It is read from TrainingService when the menu is
 * built and read again each time the messenger raises TrainStateChanged.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Windows.Input;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Service;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels
{
    /// <summary>
    /// Side menu of the train page: adds a net to train, starts or pauses and stops training, and
    /// shows whether training runs.
    /// </summary>
    public class LeftMenuBarViewModel : ViewModelBase
    {
        #region 생성자
        public LeftMenuBarViewModel(TrainingService trainingService, TrainManagerMessenger trainManagerMessenger)
        {
            TrainingService = trainingService;
            TrainManagerMessenger = trainManagerMessenger;

            TrainAddListCommand = ReactiveCommand.Create(TrainManagerMessenger.OnTrainAddListExecuted);
            TrainStartOrPauseCommand = ReactiveCommand.Create(TrainManagerMessenger.OnTrainStartOrPauseCommandExecuted);
            TrainStopCommand = ReactiveCommand.Create(TrainManagerMessenger.OnTrainStopCommandExecuted);

            // Reading the state here makes the menu correct even if training was already running
            // before it was created.
            IsTrainingServiceRunning = TrainingService.CurrentTrainingState == TrainingService.TrainingState.Running;
            TrainManagerMessenger.TrainStateChanged += TrainManagerMessenger_TrainStateChanged;
        }
        #endregion

        #region 프로퍼티
        private TrainingService TrainingService { get; }
        private TrainManagerMessenger TrainManagerMessenger { get; }
        public ICommand TrainAddListCommand { get; }
        public ICommand TrainStartOrPauseCommand { get; }
        public ICommand TrainStopCommand { get; }
        [Reactive] public bool IsTrainingServiceRunning { get; set; }
        #endregion

        #region 메서드
        /// <summary>
        /// The event carries no state, so the handler reads TrainingService again. Any state other
        /// than Running, including paused or stopped, gives false.
        /// </summary>
        private void TrainManagerMessenger_TrainStateChanged()
        {
            // The Start button turns into Pause while training runs.
            IsTrainingServiceRunning = TrainingService.CurrentTrainingState == TrainingService.TrainingState.Running;
        }
        #endregion

        #region Delegate
        /// <summary>
        /// Callers pass only the messenger; the TrainingService argument has to come from
        /// elsewhere, such as the container.
        /// </summary>
        public delegate LeftMenuBarViewModel Factory(TrainManagerMessenger trainManagerMessenger);
        #endregion
    }
}
