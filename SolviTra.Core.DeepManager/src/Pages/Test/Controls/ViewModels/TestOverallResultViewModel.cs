using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.NN.Infomation;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels
{
    /// <summary>
    /// Shows the overall accuracy and the confusion matrix of the last test run once it stops.
    /// </summary>
    public class TestOverallResultViewModel
        :ViewModelBase
    {
        public delegate TestOverallResultViewModel Factory(TestManagerMessenger testManagerMessenger);
        private TestManagerMessenger TestManagerMessenger;
        private TestingService TestingService { get; }

        [Reactive] public string OverallAccuracy { get; set; } = string.Empty;
        [Reactive] public string ConfusionMatrix { get; set; } = string.Empty;

        public TestOverallResultViewModel(TestManagerMessenger testManagerMessenger, TestingService testingService)
        {
            // The messenger is kept so this view model uses the same channel as the rest of the
            // test page.
            TestManagerMessenger = testManagerMessenger;
            TestingService = testingService;

            TestManagerMessenger.TestStateChanged += TestManagerMessenger_TestStateChanged;
        }

        /// <summary>
        /// A run that finished or was stopped shows its counts; labels of class -1 are not counted,
        /// so a run over unlabelled images leaves the panel empty.
        /// </summary>
        void TestManagerMessenger_TestStateChanged(TestingService.TestingState testingState)
        {
            if (testingState != TestingService.TestingState.Stopped) return;

            var matrix = TestingService.ConfuseMatrix;
            int total = matrix.Sum(row => row.Sum());
            OverallAccuracy = ConfusionMatrix = string.Empty;
            if (total == 0) return;

            int right = Enumerable.Range(0, matrix.Count).Sum(i => matrix[i][i]);
            OverallAccuracy = $"Accuracy {(double)right / total * 100:0.0}% ({right}/{total})";
            // One line per class: its labelled images counted by detected class, in class order.
            ConfusionMatrix = string.Join(Environment.NewLine, matrix
                .Select((row, i) => (row, i))
                .Where(x => ClassInfoList.i2s.ContainsKey(x.i))
                .Select(x => $"{ClassInfoList.i2s[x.i]}: {string.Join(" ", x.row)}"));
        }
    }
}
