/*
 * Shows, for each image class, how many images are in the train, validation and test groups and
 * what percentage of the class each group is, and can reassign those groups at random. The outer
 * view model keeps one row view model per class in two places: an observable collection for
 * binding and a dictionary keyed by class name for updates. Rows are rebuilt from the class list
 * when the image list is initialized or a class is added, removed, renamed, recoloured or updated.
 * Image updates and image class changes only rewrite the count text of the existing rows. Counts
 * are read from static maps on ImageInfoList, which ImageInfoMapUpdate recomputes before each
 * read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.NN.Infomation;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels
{

    public partial class DataSetGroupViewModel : ViewModelBase
    {
        /// <summary>
        /// One table row: the class name and colour plus three group cells, each preformatted as a
        /// count followed by a rounded percentage, such as 8(80%).
        /// </summary>
        public class ClassesInfoListGroupViewModel : ViewModelBase
        {
            [Reactive] public string Name { get; set; }
            [Reactive] public string Color { get; set; }
            [Reactive] public string TrainSet { get; set; }
            [Reactive] public string ValidSet { get; set; }
            [Reactive] public string TestSet { get; set; }

            public ClassesInfoListGroupViewModel(ClassInfo classInfo)
            {
                Name = string.Empty;
                Color = string.Empty;
                TrainSet = string.Empty;
                ValidSet = string.Empty;
                TestSet = string.Empty;
                ClassesInfoGroupUpdate(classInfo);
            }

            /// <summary>
            /// Copies only the name and colour, so the group cells keep their text until the caller
            /// or a refresh fills them.
            /// </summary>
            public void ClassesInfoGroupUpdate(ClassInfo classInfo)
            {
                Name = classInfo.Name;
                Color = classInfo.Color;
            }
        }

        /// <summary>
        /// Factory that takes only the messenger, so the other constructor arguments must come from
        /// whatever builds the delegate.
        /// </summary>
        public delegate DataSetGroupViewModel Factory(DataSetManagerMessenger dataSetManagerMessenger);

        public DataSetGroupViewModel(ShellMessenger shellMessenger,
                                     StatusLeftBarViewModel statusBarViewModel,
                                     DataSetManagerMessenger dataSetManagerMessenger,
                                     ProjectInfo projectInfo)
        {
            ShellMessenger = shellMessenger;
            StatusBarViewModel = statusBarViewModel;
            DataSetManagerMessenger = dataSetManagerMessenger;
            ProjectInfo = projectInfo;

            // The keys of ImageInfoList.ImageGroupMap.
            TrainSetKey = ProjectInfo.TrainKey.ToString();
            ValidSetKey = ProjectInfo.ValidKey.ToString();
            TestSetKey = ProjectInfo.TestKey.ToString();

            // Both containers hold the same row objects; the map lets a refresh find a row by
            // class name without scanning the collection.
            ClassesInfoListGroupViewModels = new ObservableCollection<ClassesInfoListGroupViewModel>();
            ClassesInfoListGroupViewModelMap = new Dictionary<string, ClassesInfoListGroupViewModel>();
            AutoSplitGroupsCommand = ReactiveCommand.Create(AutoSplitGroupsCommandAction);

            // A project opened or cleared rebuilds the rows.
            ProjectInfo.ImageInfoList.Initialized += DataSetGroupsListViewModelInit;
            ProjectInfo.ImageInfoList.Updated += ProjectInfo_ImageInfoList_Updated;
            DataSetManagerMessenger.DataSetPageImageClassChanged += DataSetManagerMessenger_DataSetPageImageClassChanged;
            ProjectInfo.ClassesInfoList.ClassNameChanged += ProjectInfo_ClassesInfoList_ClassNameChanged;
            ProjectInfo.ClassesInfoList.Added += ProjectInfo_ClassesInfoList_Added;
            ProjectInfo.ClassesInfoList.Removed += ProjectInfo_ClassesInfoList_Removed;
            ProjectInfo.ClassesInfoList.ClassColorChanged += ProjectInfo_ClassesInfoList_ClassColorChanged;
            ProjectInfo.ClassesInfoList.Updated += ProjectInfo_ClassesInfoList_Updated;
        }

        #region Fields

        readonly string TrainSetKey;
        readonly string TestSetKey;
        readonly string ValidSetKey;
        #endregion

        #region Properties

        ShellMessenger ShellMessenger { get; }
        StatusLeftBarViewModel StatusBarViewModel { get; }
        DataSetManagerMessenger DataSetManagerMessenger { get; }

        ProjectInfo ProjectInfo { get; set; }

        public ICommand AutoSplitGroupsCommand { get; }
        [Reactive] public ObservableCollection<ClassesInfoListGroupViewModel> ClassesInfoListGroupViewModels { get; set; }
        Dictionary<string, ClassesInfoListGroupViewModel> ClassesInfoListGroupViewModelMap { get; set; }
        #endregion

        /// <summary>
        /// Throws away every row and builds new ones. It clears the map as well as the collection
        /// so that no key for a removed or renamed class survives.
        /// </summary>
        private void DataSetGroupsListViewModelInit()
        {
            ClassesInfoListGroupViewModelMap.Clear();
            ClassesInfoListGroupViewModels.Clear();

            // Recomputes the static count maps before they are read below.
            ProjectInfo.ImageInfoList.ImageInfoMapUpdate();

            foreach (ClassInfo info in ProjectInfo.ClassesInfoList.ReadOnlyInfos)
            {
                // The class named "-" gets no row. The refresh skips it too, so the map never
                // needs that key.
                if (info.Name == "-") continue;
                // s2i turns the class name into its index and must already know every listed name,
                // or the lookup throws.
                int trainCount = ImageInfoList.ImageGroupMap[ClassInfoList.s2i[info.Name]][TrainSetKey];
                int validCount = ImageInfoList.ImageGroupMap[ClassInfoList.s2i[info.Name]][ValidSetKey];
                int testCount = ImageInfoList.ImageGroupMap[ClassInfoList.s2i[info.Name]][TestSetKey];
                int imageCount = ImageInfoList.ImageInfoCountMap[ClassInfoList.s2i[info.Name]];

                // With 8 train, 1 valid and 1 test image out of 10, the cells read 8(80%), 1(10%)
                // and 1(10%); the :0 format rounds to whole percents.
                double trainRatio = (double)trainCount / imageCount * 100;
                double validRatio = (double)validCount / imageCount * 100;
                double testRatio = (double)testCount / imageCount * 100;
                ClassesInfoListGroupViewModels.Add(
                    new ClassesInfoListGroupViewModel(info)
                    {
                        TrainSet = $"{trainCount}({trainRatio:0}%)",
                        ValidSet = $"{validCount}({validRatio:0}%)",
                        TestSet = $"{testCount}({testRatio:0}%)",
                    });
            }

            // The map is filled after the rows exist. If two classes shared a name, the map would
            // point at the later row.
            foreach (var item in ClassesInfoListGroupViewModels)
            {
                ClassesInfoListGroupViewModelMap[item.Name] = item;
            }
        }

        /// <summary>
        /// Puts about 10% of each class into validation and about 10% into test, chosen at random,
        /// and everything else into train. It then refreshes the counts and tells the rest of the
        /// page.
        /// </summary>
        private void AutoSplitGroupsCommandAction()
        {
            StatusBarViewModel.KeyMessage("Auto Split", "유형 자동 분류 시작");
            // One bucket per class index. An image's class value is used directly as the bucket
            // index, so it must be below the class count.
            List<List<ImageInfo>> classSplit = Enumerable.Range(0, ProjectInfo.ClassesInfoList.Count).Select(_ => new List<ImageInfo>()).ToList();
            ProjectInfo.ImageInfoList.ForEach(info =>
            {
                // Only the last label decides an image's class. Images whose last label is -1 are
                // not touched and keep their current group.
                if (info.LabelInfos.Last().Class != -1)
                    classSplit[info.LabelInfos.Last().Class].Add(info);
            });
            // Shuffling each class first makes the in-order split below a random pick.
            classSplit.ForEach(cls => RandomShuffle.Shuffle(cls));

            double validRatio = 0.1;
            double testRatio = 0.1;

            foreach (var classImages in classSplit)
            {
                // Truncates toward zero with a floor of one. 25 images give 2 valid, 2 test and 21
                // train; 5 images give 1, 1 and 3. A class with a single image has it put in
                // validation, and an empty class assigns nothing.
                int validCount = Math.Max((int)(classImages.Count * validRatio), 1);
                int testCount = Math.Max((int)(classImages.Count * testRatio), 1);
                int trainCount = classImages.Count - validCount - testCount;

                // The shuffled list is split in order: the first validCount images go to
                // validation, the next testCount to test and the rest to train.
                classImages.Take(validCount).ToList().ForEach(valid => valid.TrainGroup = ValidSetKey);
                classImages.Skip(validCount).Take(testCount).ToList().ForEach(test => test.TrainGroup = TestSetKey);
                classImages.Skip(validCount + testCount).ToList().ForEach(train => train.TrainGroup = TrainSetKey);
            }
            // Counts are refreshed before the page is notified, and GroupAutoSplit runs last on
            // the image list.
            DataSetGroupsListViewModelsRefresh();
            StatusBarViewModel.KeyMessage("Auto Split", "유형 자동 분류 완료");
            DataSetManagerMessenger.OnDataSetPageGroupChanged();
            ProjectInfo.ImageInfoList.GroupAutoSplit();
        }

        /// <summary>
        /// Rewrites only the three count cells of the existing rows and leaves name, colour and row
        /// order as they are.
        /// </summary>
        private void DataSetGroupsListViewModelsRefresh()
        {
            ProjectInfo.ImageInfoList.ImageInfoMapUpdate();
            foreach (ClassInfo info in ProjectInfo.ClassesInfoList.ReadOnlyInfos)
            {
                if (info.Name == "-") continue;
                int trainCount = ImageInfoList.ImageGroupMap[ClassInfoList.s2i[info.Name]][TrainSetKey];
                int validCount = ImageInfoList.ImageGroupMap[ClassInfoList.s2i[info.Name]][ValidSetKey];
                int testCount = ImageInfoList.ImageGroupMap[ClassInfoList.s2i[info.Name]][TestSetKey];
                int imageCount = ImageInfoList.ImageInfoCountMap[ClassInfoList.s2i[info.Name]];

                double trainRatio = (double)trainCount / imageCount * 100;
                double validRatio = (double)validCount / imageCount * 100;
                double testRatio = (double)testCount / imageCount * 100;
                // A row must exist for every class not named "-", so this relies on a rebuild
                // having run since the last class change.
                ClassesInfoListGroupViewModelMap[info.Name].TrainSet = $"{trainCount}({trainRatio:0}%)";
                ClassesInfoListGroupViewModelMap[info.Name].ValidSet = $"{validCount}({validRatio:0}%)";
                ClassesInfoListGroupViewModelMap[info.Name].TestSet = $"{testCount}({testRatio:0}%)";
            }
        }

        #region ImageInfo Check
        /// <summary>
        /// Image-level changes keep the same set of classes, so only the counts are rewritten; the
        /// arguments are not inspected.
        /// </summary>
        private void ProjectInfo_ImageInfoList_Updated(List<ImageInfo> imageInfos, string type)
        {
            DataSetGroupsListViewModelsRefresh();
        }

        private void DataSetManagerMessenger_DataSetPageImageClassChanged(ClassInfo classInfo)
        {
            DataSetGroupsListViewModelsRefresh();
        }
        #endregion

        #region ClassesInfo Check
        /// <summary>
        /// Class changes can alter names, which are the map keys, so every class event rebuilds all
        /// rows instead of patching one.
        /// </summary>
        private void ProjectInfo_ClassesInfoList_ClassNameChanged(ClassInfo classInfo, string newClassName)
        {
            DataSetGroupsListViewModelInit();
        }
        private void ProjectInfo_ClassesInfoList_Added(ClassInfo classInfo)
        {
            DataSetGroupsListViewModelInit();
        }

        private void ProjectInfo_ClassesInfoList_Removed(ClassInfo classInfo)
        {
            DataSetGroupsListViewModelInit();
        }

        private void ProjectInfo_ClassesInfoList_ClassColorChanged(ClassInfo classInfo, string newClassColor)
        {
            DataSetGroupsListViewModelInit();
        }

        private void ProjectInfo_ClassesInfoList_Updated()
        {
            DataSetGroupsListViewModelInit();
        }
        #endregion
    }
}
