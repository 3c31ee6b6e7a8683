using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Shell.Controls;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels
{
    /// <summary>
    /// The page-level view model, which exposes the train manager through its interface for the
    /// view to bind to.
    /// </summary>
    public class TrainPageViewModel
        : ViewModelBase
    {
        public ITrainManagerViewModel TrainManagerViewModel { get; }
        private ShellMessenger ShellMessenger { get; }
        public TrainPageViewModel(
            ITrainManagerViewModel trainManagerViewModel,
            ShellMessenger shellMessenger
            )
        {
            TrainManagerViewModel = trainManagerViewModel;
            ShellMessenger = shellMessenger;
        }
    }
}
