/*
 * Keeps the collection of per-class rows for testing and rebuilds it each time ShellMessenger
 * reports a model change. The handler empties the collection and resets the shared row counter. It
 * then adds one TestClassesListViewModel per key of ImageInfoList.ImageInfoCountMap, taking Name
 * and Color for that key from ClassInfoList. Rows are numbered from 1 in creation order by a
 * static counter, and their score and area thresholds start as "-".
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Collections.ObjectModel;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Infomation;
using System.Collections.Generic;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels
{
    public class TestClassesViewModel : ViewModelBase
    {
        #region 생성자
        /// <summary>
        /// The collection is created before the subscription, so the first ModelChanged already has
        /// something to clear.
        /// </summary>
        public TestClassesViewModel(ShellMessenger shellMessenger, TestManagerMessenger testManagerMessenger)
        {
            TestClassesListViewModels = new ObservableCollection<TestClassesListViewModel>();
            ShellMessenger = shellMessenger;
            TestManagerMessenger = testManagerMessenger;
            
            ShellMessenger.ModelChanged += ShellMessenger_ModelChanged;
        }
        #endregion
        #region 프로퍼티
        private ShellMessenger ShellMessenger { get; }
        private TestManagerMessenger TestManagerMessenger { get; }
        [Reactive] public ObservableCollection<TestClassesListViewModel> TestClassesListViewModels { get; set; }
        #endregion
        #region 메서드

        #region 이벤트 핸들러

        private void ShellMessenger_ModelChanged(ProjectInfo projectInfo)
        {
            TestClassesListViewModels.Clear();
            // Must run with the Clear above, so the new rows number from 1 again instead of
            // continuing from the previous model's count.
            TestClassesListViewModel.IndexClear();

            // Counts labels per class id over every image, so an image with two labels of class 3
            // adds 2 to key 3.
            var imageClassCounts = new Dictionary<int, int>();
            foreach (var imageInfo in projectInfo.ImageInfoList.ReadOnlyInfos)
            {
                foreach (var labelInfo in imageInfo.LabelInfos)
                {
                    if (imageClassCounts.ContainsKey(labelInfo.Class))
                    {
                        imageClassCounts[labelInfo.Class]++;
                    }
                    else
                    {
                        imageClassCounts.Add(labelInfo.Class, 1);
                    }
                }
            }

            foreach (var imageInfoCount in ImageInfoList.ImageInfoCountMap)
            {
                // For the same id, Key comes from ClassInfoList.i2s and Value from
                // ClassInfoList.i2ColorS. The row uses these as Name and Color.
                var classData = new KeyValuePair<string, string>(ClassInfoList.i2s[imageInfoCount.Key], ClassInfoList.i2ColorS[imageInfoCount.Key]);
                TestClassesListViewModels.Add(new TestClassesListViewModel(classData));
            }
        }

        #endregion

        #endregion

        public class TestClassesListViewModel : ViewModelBase
        {
            /// <summary>
            /// Public and static, so it is shared by every row and keeps counting across rebuilds
            /// until IndexClear sets it back to 0.
            /// </summary>
            public static int _classIndex;

            public TestClassesListViewModel(KeyValuePair<string, string> classData)
            {

                ScoreTh = "-";
                AreaTh = "-";
                // Pre-increment inside the interpolation: with the counter at 0, the first row
                // gets "1" and the second "2".
                Index = $"{_classIndex += 1}";
                Name = classData.Key;
                Color = classData.Value;
            }

            [Reactive] public string Index { get; private set; }
            [Reactive] public string Name { get; private set; }
            [Reactive] public string Color { get; private set; }
            [Reactive] public string ScoreTh { get; private set; }
            [Reactive] public string AreaTh { get; private set; }

            #region Method

            /// <summary>
            /// Called by the ModelChanged handler before new rows are built.
            /// </summary>
            public static void IndexClear()
            {
                _classIndex = 0;
            }
            #endregion
        }

        #region Delegate
        /// <summary>
        /// Delegate factory that takes the TestManagerMessenger constructor argument.
        /// </summary>
        public delegate TestClassesViewModel Factory(TestManagerMessenger testManagerMessenger);
        #endregion
    }
}
