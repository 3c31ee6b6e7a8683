/*
 * Keeps the test page's per-class result table. When the shell reports a model change, the table
 * drops its rows and resets the shared row counter. It then adds one row per class in the
 * project's class list, skipping the class named "-". When the class list raises ResultUpdated,
 * the row for that class is found by class id, and its name, color and correct and incorrect
 * counts are refreshed from the ClassInfo. Row numbering comes from a static counter shared by
 * every row, so it has to be reset before each rebuild.
 */
using ReactiveUI.Fody.Helpers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.DeepManager.Core.Infomation;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;
public class TestClasswiseResultsViewModel : ViewModelBase
{
    [Reactive] public ObservableCollection<TestClasswiseResultViewModel> TestClasswiseResultListViewModels { get; set; } = new();
    public delegate TestClasswiseResultsViewModel Factory(TestManagerMessenger testManagerMessenger);

    ShellMessenger ShellMessenger { get; }
    TestManagerMessenger TestManagerMessenger { get; }
    private TestingService TestingService { get; }
    private ProjectInfo ProjectInfo { get; }

    public TestClasswiseResultsViewModel(ShellMessenger shellMessenger, TestManagerMessenger testManagerMessenger, TestingService testingService, ProjectInfo projectInfo)
    {
        ShellMessenger = shellMessenger;
        TestManagerMessenger = testManagerMessenger;
        TestingService = testingService;
        ProjectInfo = projectInfo;

        // Both subscriptions are made here, so model changes and result updates reach this table
        // from construction onward.
        ShellMessenger.ModelChanged += ShellMessenger_ModelChanged;
        projectInfo.ClassesInfoList.ResultUpdated += projectInfo_ClassesInfoList_ResultUpdated;
    }

    public class TestClasswiseResultViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by every row; each constructor call adds one, so without IndexClear a rebuilt
        /// table would continue numbering from the previous one.
        /// </summary>
        public static int _classIndex;
        public TestClasswiseResultViewModel(ClassInfo classInfo)
        {
            // Rows are numbered from 1 and show their class before any result arrives.
            Index = $"{_classIndex += 1}";
            Name = classInfo.Name;
            Color = classInfo.Color;
            ClassInfo = classInfo;
        }

        [Reactive] public string Index { get; private set; }
        [Reactive] public string Name { get; private set; }
        [Reactive] public string Color { get; private set; }
        [Reactive] public string Correct { get; private set; }
        [Reactive] public string InCorrect { get; private set; }
        public ClassInfo ClassInfo { get; set; }

        /// <summary>
        /// Called from the ResultUpdated handler; Correct and InCorrect are set only here, so a row
        /// stays blank in those columns until its first result.
        /// </summary>
        public void TestClasswiseResultUpdate(ClassInfo classInfo)
        {
            Name = classInfo.Name;
            Color = classInfo.Color;
            ClassInfo = classInfo;
            Correct = classInfo.Correct;
            InCorrect = classInfo.Incorrect;
        }

        public static void IndexClear()
        {
            _classIndex = 0;
        }
    }

    void ShellMessenger_ModelChanged(ProjectInfo projectInfo)
    {
        TestClasswiseResultListViewModels.Clear();
        // Clearing the counter before rows are added makes the first class row "1" again.
        TestClasswiseResultViewModel.IndexClear();

        var imageInfos = projectInfo.ImageInfoList.ReadOnlyInfos;
        var classCounts = new Dictionary<int, int>();
        foreach (var imageInfo in imageInfos)
        {
            foreach (var labelInfo in imageInfo.LabelInfos)
            {
                if (classCounts.ContainsKey(labelInfo.Class))
                {
                    classCounts[labelInfo.Class]++;
                }
                else
                {
                    classCounts.Add(labelInfo.Class, 1);
                }
            }
        }
        // Rows follow the class list's order, and that order is what lets the ResultUpdated
        // handler index rows by class id.
        foreach (var classInfo in projectInfo.ClassesInfoList.ReadOnlyInfos)
        {
            if(classInfo.Name == "-")
            {
                continue;
            }
            else TestClasswiseResultListViewModels.Add(new TestClasswiseResultViewModel(classInfo));
        }
    }

    void projectInfo_ClassesInfoList_ResultUpdated(ClassInfo classInfo)
    {
        // The row is found by the class id that ClassInfoList.s2i gives for the class name. The
        // rows built in ShellMessenger_ModelChanged leave out "-" (id -1), so row i holds id i.
        var model = TestClasswiseResultListViewModels[ClassInfoList.s2i[classInfo.Name]];
        model.TestClasswiseResultUpdate(classInfo);
    }
}
