using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels
{
    /// <summary>
    /// Shows the net the training service builds: the project's model and optimizer type, its
    /// input size and class count. The entry is chosen in TrainAddListDialog.
    /// </summary>
    public class TrainAddModelListViewModel : ViewModelBase
    {
        public TrainAddModelListViewModel(ProjectInfo projectInfo, ShellMessenger shellMessenger, TrainManagerMessenger trainManagerMessenger)
        {
            ProjectInfo = projectInfo;
            ShellMessenger = shellMessenger;
            TrainManagerMessenger = trainManagerMessenger;

            Refresh();
            ShellMessenger.ModelChanged += ShellMessenger_ModelChanged;
        }

        private ProjectInfo ProjectInfo { get; set; }
        private ShellMessenger ShellMessenger { get; }
        private TrainManagerMessenger TrainManagerMessenger { get; }

        [Reactive] public string ModelType { get; set; } = string.Empty;
        [Reactive] public string OptimizerType { get; set; } = string.Empty;
        [Reactive] public string InputSize { get; set; } = string.Empty;
        [Reactive] public int ClassCount { get; set; }

        /// <summary>
        /// Reads the entry again from the project.
        /// </summary>
        public void Refresh()
        {
            ModelType = ProjectInfo.ModelType;
            OptimizerType = ProjectInfo.OptimizerType;
            // Width x Height x Channel, e.g. 224x224x3.
            InputSize = $"{ProjectInfo.InputWidth}x{ProjectInfo.InputHeight}x{ProjectInfo.ImageChannel}";
            ClassCount = ProjectInfo.ClassCount;
        }

        private void ShellMessenger_ModelChanged(ProjectInfo projectInfo)
        {
            ProjectInfo = projectInfo;
            Refresh();
        }

        #region Delegate
        public delegate TrainAddModelListViewModel Factory(TrainManagerMessenger trainManagerMessenger);
        #endregion
    }
}
