/*
 * Assembles the test page. It creates the TestManagerMessenger the page uses, builds every child
 * view model through its factory with that messenger, and forwards the four start, pause and stop
 * command events to TestingService. State flows the other way through the same messenger: the
 * service's state changes reach the children. Because every child gets the same instance, an event
 * one child raises on it reaches the handlers of the others and of this class.
 */
using Avalonia;
using Emgu.CV;
using Serilog;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Core.Structure.VisualTreeStructures;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.Image;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Shapes;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels
{
    public class TestManagerViewModel
        :ViewModelBase, ITestManagerViewModel
    {
        // Factory
        public delegate TestManagerViewModel Factory(TestManagerMessenger testManagerMessenger);

        private TestManagerMessenger TestManagerMessenger;

        public TestManagerViewModel(
            TestingService testingService,
            LeftMenuBarViewModel.Factory leftMenuBarViewModelFactory,
            TestClassesViewModel.Factory testClassesViewModelFactory,
            TestClasswiseResultsViewModel.Factory testClasswiseResultsViewModelFactory,
            TestImageListViewModel.Factory testImageListViewModelFactory,
            TestOverallResultViewModel.Factory testOverallResultViewModelFactory,
            TestImageTopViewModel.Factory testImageTopViewModelFactory,
            TestImageViewModel.Factory testImageViewModelFactory
            )
        {
            TestingService = testingService;

            // Created here, not injected, so each TestManagerViewModel has its own messenger and
            // its child view models exchange events only among themselves.
            TestManagerMessenger = new TestManagerMessenger();

            // Each factory takes only the messenger and supplies the remaining constructor
            // arguments, such as TestingService for TestOverallResultViewModel.
            LeftMenuBarViewModel = leftMenuBarViewModelFactory(TestManagerMessenger);
            TestClassesViewModel = testClassesViewModelFactory(TestManagerMessenger);
            TestClasswiseResultsViewModel = testClasswiseResultsViewModelFactory(TestManagerMessenger);
            TestImageListViewModel = testImageListViewModelFactory(TestManagerMessenger);
            TestOverallResultViewModel = testOverallResultViewModelFactory(TestManagerMessenger);
            TestImageTopViewModel = testImageTopViewModelFactory(TestManagerMessenger);
            TestImageViewModel = testImageViewModelFactory(TestManagerMessenger);
            // The plain commands call StartOrPause and Stop on the service; the Com variants call
            // ComStartOrPause and ComStop instead.
            TestManagerMessenger.TestStartOrPauseCommandClicked += TestManagerMessenger_TestStartOrPauseCommandClicked;
            TestManagerMessenger.TestStopCommandClicked += TestManagerMessenger_TestStopCommandClicked;
            TestManagerMessenger.TestComStartOrPauseCommandClicked += TestManagerMessenger_TestComStartOrPauseCommandClicked;
            TestManagerMessenger.TestComStopCommandClicked += TestManagerMessenger_TestComStopCommandClicked;
            // The service's state reaches the page's view models (the Start/Pause buttons) through
            // the messenger.
            TestingService.TestingStateChanged += TestManagerMessenger.OnTestStateChanged;
        }



        #region Dependencies
        private TestingService TestingService { get; }
        #endregion Dependencies

        #region Properties
        public LeftMenuBarViewModel LeftMenuBarViewModel { get; }
        public TestClassesViewModel TestClassesViewModel { get; }
        public TestClasswiseResultsViewModel TestClasswiseResultsViewModel { get; }
        public TestImageListViewModel TestImageListViewModel { get; }
        public TestOverallResultViewModel TestOverallResultViewModel { get; }
        public TestImageTopViewModel TestImageTopViewModel { get; }
        public TestImageViewModel TestImageViewModel { get; }

        #endregion Properties


        #region Manage View

        #endregion ManageView

        #region Event Handlers
        void TestManagerMessenger_TestStartOrPauseCommandClicked()
        {
            TestingService.StartOrPause();
        }
        void TestManagerMessenger_TestStopCommandClicked()
        {
            TestingService.Stop();
        }

        void TestManagerMessenger_TestComStopCommandClicked()
        {
            TestingService.ComStop();
        }
        void TestManagerMessenger_TestComStartOrPauseCommandClicked()
        {
            TestingService.ComStartOrPause();
        }
        #endregion Event Handlers
    }
}
