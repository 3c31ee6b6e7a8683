/*
 * Shows the training state, epoch and latest metrics for binding. The constructor reads the
 * current state once and then subscribes to two sources: the messenger's state-change signal,
 * which re-reads the state string from the service, and the service's metric updates, which are
 * copied onto the UI thread.
 */
using System.Collections.Generic;
using Avalonia.Threading;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Service;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels
{
    /// <summary>
    /// Training state, epoch and the metrics the training service publishes (loss, accuracy, IoU).
    /// </summary>
    public class TrainProgressViewModel : ViewModelBase
    {
        public TrainProgressViewModel(TrainingService trainingService, TrainManagerMessenger trainManagerMessenger)
        {
            TrainingService = trainingService;
            TrainManagerMessenger = trainManagerMessenger;

            // Read at construction so the view has a state before the first change event arrives.
            TrainingState = TrainingService.CurrentTrainingState.ToString();
            TrainManagerMessenger.TrainStateChanged += TrainManagerMessenger_TrainStateChanged;
            TrainingService.EvaluationMetricsValueUpdated += TrainingService_EvaluationMetricsValueUpdated;
        }

        private TrainingService TrainingService { get; }
        private TrainManagerMessenger TrainManagerMessenger { get; }

        [Reactive] public string TrainingState { get; set; }
        [Reactive] public double Epoch { get; set; }
        [Reactive] public double Loss { get; set; }
        [Reactive] public double Accuracy { get; set; }
        [Reactive] public double IoU { get; set; }

        private void TrainManagerMessenger_TrainStateChanged()
        {
            TrainingState = TrainingService.CurrentTrainingState.ToString();
        }

        /// <summary>
        /// Raised on the trainer's task; each publication holds only some of the keys, and the
        /// others keep their last value.
        /// </summary>
        private void TrainingService_EvaluationMetricsValueUpdated(Dictionary<string, double> doublePoints)
        {
            // The epoch is read on the raising thread before posting; with no trainer it shows 0.
            var epoch = TrainingService.Trainer?.CurrentEpoch ?? 0.0;
            // Reactive property setters notify bindings, so they are set on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                Epoch = epoch;
                if (doublePoints.TryGetValue(TrainingService.LossKey, out var loss)) Loss = loss;
                if (doublePoints.TryGetValue(TrainingService.AccuracyKey, out var accuracy)) Accuracy = accuracy;
                if (doublePoints.TryGetValue(TrainingService.IOUKey, out var iou)) IoU = iou;
            });
        }

        #region Delegate
        /// <summary>
        /// Callers supply only the messenger; the training service comes from whoever implements
        /// the factory.
        /// </summary>
        public delegate TrainProgressViewModel Factory(TrainManagerMessenger trainManagerMessenger);
        #endregion
    }
}
