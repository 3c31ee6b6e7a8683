using System.Collections.Generic;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Service;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels
{
    /// <summary>
    /// The last validation preview of the training service: input, label and network output.
    /// </summary>
    public class ValidationImageViewModel : ViewModelBase
    {
        public ValidationImageViewModel(TrainingService trainingService, TrainManagerMessenger trainManagerMessenger)
        {
            TrainingService = trainingService;
            TrainManagerMessenger = trainManagerMessenger;

            TrainingService.ValidationImageUpdated += TrainingService_ValidationImageUpdated;
        }

        private TrainingService TrainingService { get; }
        private TrainManagerMessenger TrainManagerMessenger { get; }

        [Reactive] public Bitmap? TrainInputImage { get; set; }
        [Reactive] public Bitmap? TrainLabelImage { get; set; }
        [Reactive] public Bitmap? ValidationOutputImage { get; set; }

        /// <summary>
        /// Raised on the trainer's task with [input, label, output]; the images are set on the UI
        /// thread.
        /// </summary>
        private void TrainingService_ValidationImageUpdated(List<Bitmap> bitmap)
        {
            Dispatcher.UIThread.Post(() =>
            {
                TrainInputImage = bitmap[0];
                TrainLabelImage = bitmap[1];
                ValidationOutputImage = bitmap[2];
            });
        }

        #region Delegate
        public delegate ValidationImageViewModel Factory(TrainManagerMessenger trainManagerMessenger);
        #endregion
    }
}
