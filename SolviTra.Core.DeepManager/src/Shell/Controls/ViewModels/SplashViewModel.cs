/*
 * Holds the task text, detail text and progress percentage for the splash view. The shell's
 * start-up task writes them from a worker thread, and the reactive properties raise change
 * notifications for the bound view.
 */
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common.Services;
using SolviTra.Avalonia.Infrastructure.Common;

namespace SolviTra.Core.DeepManager.Shell.Controls.ViewModels
{
    public class SplashViewModel : ViewModelBase
    {
        [Reactive]
        public string CurrentTaskString { get; set; }
        [Reactive]
        public string DetailString { get; set; }
        [Reactive]
        public int CurrentProgressPercent { get; set; }
        public int TerminationDelayTime { get; set; }

        private IAppTerminationService AppTerminationService { get; }
    }
}
