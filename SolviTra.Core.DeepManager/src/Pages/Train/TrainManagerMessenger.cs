/*
 * Relays train-page commands between UI parts: each On... method raises its matching event, so any
 * holder of the shared instance notifies every subscriber without knowing them. Nothing is queued;
 * with no subscriber a call does nothing.
 */
namespace SolviTra.Core.DeepManager.Pages.Train
{
    public class TrainManagerMessenger
    {
        internal delegate void TrainAddListCommandExecutedEventHandler();
        internal event TrainAddListCommandExecutedEventHandler? TrainAddListClicked;
        /// <summary>
        /// The ?. operator reads the event delegate once, so a handler removed between the null
        /// check and the call cannot cause a null call.
        /// </summary>
        internal void OnTrainAddListExecuted()
        {
            TrainAddListClicked?.Invoke();
        }
        internal delegate void TrainStartOrPauseCommandExecutedEventHandler();
        internal event TrainStartOrPauseCommandExecutedEventHandler? TrainStartOrPauseCommandClicked;
        internal void OnTrainStartOrPauseCommandExecuted()
        {
            TrainStartOrPauseCommandClicked?.Invoke();
        }

        internal delegate void TrainStopCommandExecutedEventHandler();
        internal event TrainStopCommandExecutedEventHandler? TrainStopCommandClicked;
        internal void OnTrainStopCommandExecuted()
        {
            TrainStopCommandClicked?.Invoke();
        }

        internal delegate void TrainStateChangeCommandExecutedEventHandler();
        internal event TrainStateChangeCommandExecutedEventHandler? TrainStateChanged;

        internal void OnTrainStateChanged()
        {
            TrainStateChanged?.Invoke();
        }

    }
}
