/*
 * Holds the page's test manager, typed by its interface, and the shell's messenger; both are set
 * once in the constructor and never replaced.
 */
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Shell.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels
{
    public class TestPageViewModel
        :ViewModelBase
    {
        public ITestManagerViewModel TestManagerViewModel { get;}
        private ShellMessenger ShellMessenger { get; }
        public TestPageViewModel(
            ITestManagerViewModel testManagerViewModel,
            ShellMessenger shellMessenger
            )
        {
            TestManagerViewModel = testManagerViewModel;
            ShellMessenger = shellMessenger;
        }
    }
}
