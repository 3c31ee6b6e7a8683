using SolviTra.Avalonia.Infrastructure.Common;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels
{
    /// <summary>
    /// Holds only the shared messenger and exposes nothing to the view yet.
    /// </summary>
    public class TestOverallResultViewModel
        :ViewModelBase
    {
        public delegate TestOverallResultViewModel Factory(TestManagerMessenger testManagerMessenger);
        private TestManagerMessenger TestManagerMessenger;
        public TestOverallResultViewModel(TestManagerMessenger testManagerMessenger)
        {
            // The messenger is kept so this view model uses the same channel as the rest of the
            // test page.
            TestManagerMessenger = testManagerMessenger;
        }
    }
}
