/*
 * Keeps a list of rows for the dataset page's classes, one per class in
 * ProjectInfo.ClassesInfoList, and shows each class's label count, read from
 * ImageInfoList.ImageInfoCountMap by the class id that ClassInfoList.s2i gives for its name. The
 * add, remove, up and down commands only change ClassesInfoList. That list then raises events that
 * are handled here, so rows change as a result of those events and not in the commands. Rows are
 * held both in a bound ObservableCollection and in a dictionary keyed by class name, and the two
 * are rebuilt together. The nested row type sends name and colour edits back to the class list.
 */
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels;
using ReactiveUI.Fody.Helpers;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Nets;
using ReactiveUI;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels;

public partial class DataSetClassesViewModel : ViewModelBase
{
    /// <summary>
    /// Delegate signature for creating this view model from only a DataSetManagerMessenger.
    /// </summary>
    public delegate DataSetClassesViewModel Factory(DataSetManagerMessenger dataSetManagerMessenger);

    public DataSetClassesViewModel(ShellMessenger shellMessenger,
                                   StatusLeftBarViewModel statusBarViewModel,
                                   DataSetManagerMessenger dataSetManagerMessenger,
                                   ProjectInfo projectInfo)
    {
        ShellMessenger = shellMessenger;
        StatusBarViewModel = statusBarViewModel;
        DataSetManagerMessenger = dataSetManagerMessenger;
        ProjectInfo = projectInfo;

        // Both start empty; rows appear only when an event that rebuilds them fires.
        DataSetClassesListViewModels = new ObservableCollection<DataSetClassesListViewModel>();
        DataSetClassesListViewModelMap = new Dictionary<string, DataSetClassesListViewModel>();

        SelectionChangedCommand = ReactiveCommand.Create<DataSetClassesListViewModel>(SelectionChangedCommandAction);
        ClassAddCommand = ReactiveCommand.Create(ClassAddCommandAction);
        ClassRemoveCommand = ReactiveCommand.Create(ClassRemoveCommandAction);
        ClassUpCommand = ReactiveCommand.Create(ClassUpCommandAction);
        ClassDownCommand = ReactiveCommand.Create(ClassDownCommandAction);

        // Added, ClassDowned, ClassUpped, ImageInfoList.Initialized and the messenger's
        // label-class change all rebuild every row; Removed drops one row; the two Updated events
        // and the label events refresh label text only.
        ProjectInfo.ClassesInfoList.Added += ProjectInfo_ClassesInfoList_Added;
        ProjectInfo.ClassesInfoList.Removed += ProjectInfo_ClassesInfoList_Removed;
        ProjectInfo.ClassesInfoList.Updated += ProjectInfo_ClassesInfoList_Updated;
        ProjectInfo.ClassesInfoList.ClassDowned += ProjectInfo_ClassesInfoList_ClassDowned;
        ProjectInfo.ClassesInfoList.ClassUpped += ProjectInfo_ClassesInfoList_ClassUpped;
        ProjectInfo.ClassesInfoList.ClassNameChanged += ProjectInfo_ClassesInfoList_ClassNameChanged;
        ProjectInfo.ImageInfoList.Initialized += ProjectInfo_ImageInfoList_Initialized;
        ProjectInfo.ImageInfoList.Updated += ProjectInfo_ImageInfoList_Updated;
        ProjectInfo.ImageInfoList.AddedLabel += ProjectInfo_ImageInfoList_AddedLabel;
        ProjectInfo.ImageInfoList.RemovingLabel += ProjectInfo_ImageInfoList_RemovingLabel;
        DataSetManagerMessenger.DataSetImageViewLabelClassChanged += DataSetManagerMessenger_DataSetImageViewLabelClassChanged;
    }
    private ShellMessenger ShellMessenger { get; }
    private StatusLeftBarViewModel StatusBarViewModel { get; }
    private DataSetManagerMessenger DataSetManagerMessenger { get; }

    private ProjectInfo ProjectInfo { get; set; }

    /// <summary>
    /// The whole collection is replaced on each rebuild, and this setter is reactive so the view
    /// picks up the new instance.
    /// </summary>
    [Reactive] public ObservableCollection<DataSetClassesListViewModel> DataSetClassesListViewModels { get; set; }
    /// <summary>
    /// Keyed by class name, so it is rebuilt by a full refresh and re-keyed when a class is
    /// renamed.
    /// </summary>
    private Dictionary<string, DataSetClassesListViewModel> DataSetClassesListViewModelMap { get; set; }
    /// <summary>
    /// Set by SelectionChangedCommand and read by the remove, up and down commands.
    /// </summary>
    public DataSetClassesListViewModel SelectedDataSetClassesListViewModel { get; set; }

    public ICommand SelectionChangedCommand { get; }
    private void SelectionChangedCommandAction(DataSetClassesListViewModel dataSetClassesListViewModel)
    {
        // A null parameter keeps the previous selection.
        if (dataSetClassesListViewModel == null)
        {
            return;
        }

        SelectedDataSetClassesListViewModel = dataSetClassesListViewModel;

        // In a classification project, clicking a class row gives the current image that class.
        if (ProjectInfo.EDeepType == DeepType.Classification)
            DataSetManagerMessenger.OnDataSetPageImageClassChanged(dataSetClassesListViewModel.ClassInfo);
    }
    public ICommand ClassAddCommand { get; }
    private void ClassRemoveCommandAction()
    {
        // Finds the selected row's ClassInfo in the class list with ==; removing it raises
        // Removed, which drops the row.
        ClassInfo classInfo = ProjectInfo.ClassesInfoList.Find(x => x == SelectedDataSetClassesListViewModel?.ClassInfo);

        if (classInfo is not null)
        {
            ProjectInfo.ClassesInfoList.Remove(classInfo);
        }
    }

    public ICommand ClassRemoveCommand { get; }
    private void ClassAddCommandAction()
    {
        var random = new Random();


        // Next's bound is exclusive, so values run from 0 to 0xFFFFFF; X6 zero-pads, e.g. 255
        // gives "#0000FF".
        int randomColorValue = random.Next(0xFFFFFF + 1);
        string randomColor = $"#{randomColorValue:X6}";

        int i = 1;

        ClassInfo classInfo = new()
        {
            Color = randomColor,
            Name = $"Test{i}",
            LabelCount = 0
        };

        // Tries names in turn until one is missing from s2i; with Test1 and Test2 taken, the loop
        // stops at Test3.
        while (ClassInfoList.s2i.TryGetValue(classInfo.Name, out int __))
            classInfo.Name = $"Test{++i}";

        // Add raises Added, which rebuilds every row; the new class gets a row only if
        // ImageInfoCountMap has an entry for its id.
        ProjectInfo.ClassesInfoList.Add(classInfo);
    }

    private void ProjectInfo_ClassesInfoList_Added(ClassInfo classInfo)
    {
        DataSetClassesListViewModelInit();
    }

    private void ProjectInfo_ClassesInfoList_Removed(ClassInfo classInfo)
    {
        // Matches by name and returns right after removing, so the foreach never continues over a
        // collection that has just changed, which would throw.
        foreach (var viewModel in DataSetClassesListViewModels)
        {
            if (viewModel.ClassInfo.Name == classInfo.Name)
            {
                DataSetClassesListViewModels.Remove(viewModel);
                return;
            }
        }
    }
    private void DataSetClassesListViewModelInit()
    {
        // The map is cleared along with the collection, and the static index counter is reset, so
        // the rows are numbered again from 1.
        DataSetClassesListViewModels.Clear();
        DataSetClassesListViewModelMap.Clear();
        DataSetClassesListViewModel.IndexClear();

        foreach (var classInfo in ProjectInfo.ClassesInfoList.ReadOnlyInfos)
        {
            // Classes with no count entry get no row; e.g. with three classes where the second has
            // no entry, the rows are numbered 1 and 2.
            if (ImageInfoList.ImageInfoCountMap.ContainsKey(ClassInfoList.s2i[classInfo.Name]))
            {
                // LabelCount is stored before the row is built so that the row's Labels text shows
                // it.
                classInfo.LabelCount = ImageInfoList.ImageInfoCountMap[ClassInfoList.s2i[classInfo.Name]];
                DataSetClassesListViewModelMap[classInfo.Name] = new DataSetClassesListViewModel(ProjectInfo, classInfo);
            }
        }
        
        
        // Pushes each ClassInfo into its row and then publishes the map's values as the new
        // collection.
        DataSetClassesListViewModelsUpdate();
    }
    private void ProjectInfo_ImageInfoList_Initialized()
    {

        DataSetClassesListViewModelInit();
    }
    private void ProjectInfo_ImageInfoList_Updated(List<ImageInfo> imageInfos, string type)
    {
        // Each row first writes its name and colour back to its ClassInfo, and the count is then
        // looked up under that name; a name missing from s2i or the count map throws.
        foreach (var viewModel in DataSetClassesListViewModels)
        {
            viewModel.SyncClassInfo();
            viewModel.Labels = $"{ImageInfoList.ImageInfoCountMap[ClassInfoList.s2i[viewModel.ClassInfo.Name]]}";
        }

        // The status text describes the last image; an empty list throws from Last().
        ImageInfo imageInfo = imageInfos.Last();


        // Only "ClassChange" and "GroupChange" are handled; any other type throws
        // NotImplementedException.
        if(type == "ClassChange")
        {
            if(imageInfos.Count == 1)
            {
                // The status key is the 1-based class number, so class id 0 shows "1"; an image
                // with no labels throws from First().
                int classId = imageInfo.LabelInfos.First().Class;
                StatusBarViewModel.KeyMessage($"{classId + 1}", imageInfo.FileName + " 이미지 클래스 변경 : " + ClassInfoList.i2s[classId]);
            }
            else
            {
                int classId = imageInfo.LabelInfos.First().Class;
                // When several images change, the rest are reported as a count, imageInfos.Count -
                // 1; three images give 2.
                StatusBarViewModel.KeyMessage($"{classId + 1}", $"{imageInfo.FileName}외 {imageInfos.Count - 1}개 이미지 클래스 변경 : {ClassInfoList.i2s[classId]}");
            }
        }
        else if (type == "GroupChange")
        {
            if (imageInfos.Count == 1)
            {
                int classId = imageInfo.LabelInfos.First().Class;
                // A group change reports the last image's TrainGroup, but the key still comes from
                // the class of its first label.
                StatusBarViewModel.KeyMessage($"{classId + 1}", imageInfo.FileName + " 이미지 그룹 변경 : " + imageInfo.TrainGroup);
            }
            else
            {
                int classId = imageInfo.LabelInfos.First().Class;
                StatusBarViewModel.KeyMessage($"{classId + 1}", $"{imageInfo.FileName}외 {imageInfos.Count - 1}개 이미지 그룹 변경 : {imageInfo.TrainGroup}");
            }
        }
        else
        {
            throw new NotImplementedException();
        }
        
    }
    private void DataSetClassesListViewModelsUpdate()
    {
        foreach (var classInfo in ProjectInfo.ClassesInfoList.ReadOnlyInfos)
        {
            if (DataSetClassesListViewModelMap.ContainsKey(classInfo.Name))
            {
                // Classes with no row in the map are skipped.
                DataSetClassesListViewModelMap[classInfo.Name].DataSetClassesUpdate(classInfo);
            }

        }

        // A new collection is assigned rather than edited in place, so the reactive setter
        // notifies the view.
        DataSetClassesListViewModels = new ObservableCollection<DataSetClassesListViewModel>(DataSetClassesListViewModelMap.Values.ToList());
    }

    private void ProjectInfo_ClassesInfoList_Updated()
    {
        // Same refresh as for image updates: rows sync back to their ClassInfo, then the label
        // text is read by class name.
        foreach (var viewModel in DataSetClassesListViewModels)
        {
            viewModel.SyncClassInfo();
            viewModel.Labels = $"{ImageInfoList.ImageInfoCountMap[ClassInfoList.s2i[viewModel.ClassInfo.Name]]}";
        }
    }

    public ICommand ClassDownCommand { get; }

    private void ClassDownCommandAction()
    {
        // With no selection nothing happens; otherwise the list raises ClassDowned, which rebuilds
        // and renumbers the rows.
        if (SelectedDataSetClassesListViewModel == null)
            return;

        ProjectInfo.ClassesInfoList.ClassDown(SelectedDataSetClassesListViewModel.ClassInfo);
    }

    public ICommand ClassUpCommand { get; }
    private void ClassUpCommandAction()
    {
        // Mirrors the down command; ClassUpped triggers the rebuild.
        if (SelectedDataSetClassesListViewModel == null)
            return;

        ProjectInfo.ClassesInfoList.ClassUp(SelectedDataSetClassesListViewModel.ClassInfo);
    }

    private void ProjectInfo_ClassesInfoList_ClassDowned()
    {
        DataSetClassesListViewModelInit();
    }

    private void ProjectInfo_ClassesInfoList_ClassUpped()
    {
        DataSetClassesListViewModelInit();
    }
    private void ProjectInfo_ImageInfoList_AddedLabel(List<LabelInfo> labelInfos)
    {
        foreach (LabelInfo labelInfo in labelInfos)
        {
            // Needs a row in the map for each label's class, and rows exist only for classes found
            // in ImageInfoCountMap; otherwise the indexer throws.
            DataSetClassesListViewModelMap[ClassInfoList.i2s[labelInfo.Class]].Labels = $"{ImageInfoList.ImageInfoCountMap[labelInfo.Class]}";
        }
    }

    private void ProjectInfo_ImageInfoList_RemovingLabel(List<LabelNode> labelNodes)
    {
        foreach (LabelNode labelNode in labelNodes)
        {
            // Nodes with no entry in LabelInfoMap are skipped, as their class cannot be found.
            if (ImageInfo.LabelInfoMap.ContainsKey(labelNode))
            {
                int classId = ImageInfo.LabelInfoMap[labelNode].Class;
                DataSetClassesListViewModelMap[ClassInfoList.i2s[classId]].Labels = $"{ImageInfoList.ImageInfoCountMap[classId]}";
            }
        }
    }
    private void DataSetManagerMessenger_DataSetImageViewLabelClassChanged(List<LabelNode> labelNodes)
    {
        // A label changing class moves counts between two classes, so every row is rebuilt.
        DataSetClassesListViewModelInit();
    }

    /// <summary>
    /// The row map is keyed by class name, so a renamed class is keyed again under its new name.
    /// </summary>
    private void ProjectInfo_ClassesInfoList_ClassNameChanged(ClassInfo classInfo, string newClassName)
    {
        // Keys are read from each row's ClassInfo.Name, which must already hold the new name; two
        // rows with the same name make ToDictionary throw.
        DataSetClassesListViewModelMap = DataSetClassesListViewModels.ToDictionary(viewModel => viewModel.ClassInfo.Name);
    }

    #region ViewModel   
    public partial class DataSetClassesListViewModel : ViewModelBase
    {
        /// <summary>
        /// Static, so it is shared by every row; IndexClear resets it before each rebuild.
        /// </summary>
        private static int _classIndex = 0;
        public delegate void SelectedViewModelClassNameChanged(string className);
        public event SelectedViewModelClassNameChanged SelectedClassNameChanged;
        [Reactive] public string Name { get; private set; }
        [Reactive] public Color Color { get; private set; }
        [Reactive] public string Labels { get; set; }
        [Reactive] public string Index { get; private set; }
        /// <summary>
        /// The same ClassInfo instance the class list holds; SyncClassInfo and DataSetClassesUpdate
        /// read and write it directly.
        /// </summary>
        public ClassInfo ClassInfo { get; set; }
        private ProjectInfo ProjectInfo { get; }

        public DataSetClassesListViewModel(ProjectInfo projectInfo, ClassInfo classInfo)
        {
            ProjectInfo = projectInfo;
            DataSetClassesUpdate(classInfo);
            // Set in construction order; the third row built after a reset gets "3".
            Index = $"{++_classIndex}";
            // Subscribed only after the first values are set, so the constructor's assignments do
            // not run the handler.
            PropertyChanged += DataSetClassesListViewModel_PropertyChanged;
        }

        /// <summary>
        /// Writes this row's name and colour into the shared ClassInfo directly, without going
        /// through ClassesInfoList.
        /// </summary>
        public void SyncClassInfo()
        {
            // Stored as "#RRGGBB", the form ClassInfo colours take and the PropertyChanged handler
            // compares.
            ClassInfo.Color = $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}";
            ClassInfo.Name = Name;
        }

        public void DataSetClassesUpdate(ClassInfo classInfo)
        {
            ClassInfo = classInfo;
            Name = classInfo.Name;
            // The stored hex string becomes an Avalonia Color; any alpha is dropped again when the
            // colour is written back as #RRGGBB.
            Color = Color.Parse(classInfo.Color);
            Labels = $"{classInfo.LabelCount}";
        }

        public static void IndexClear()
        {
            _classIndex = 0;
        }

        /// <summary>
        /// Runs for every property change, Labels and Index included; those fall through to a
        /// colour check that finds no difference.
        /// </summary>
        private void DataSetClassesListViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DataSetClassesListViewModel viewModel = sender as DataSetClassesListViewModel;
            if (viewModel == null)
                return;

            // A rename is checked first and sent through ClassNameChange; the colour check is
            // skipped for that change.
            if (viewModel.ClassInfo.Name != viewModel.Name)
            {
                ProjectInfo.ClassesInfoList.ClassNameChange(viewModel.ClassInfo, viewModel.Name);
            }
            else
            {
                string hexColor = $"#{viewModel.Color.R:X2}{viewModel.Color.G:X2}{viewModel.Color.B:X2}";
                // Both sides are upper-cased "#RRGGBB" so that "#ff0000" and "#FF0000" count as
                // the same colour.
                if (viewModel.ClassInfo.Color.ToUpper() != hexColor)
                {
                    ProjectInfo.ClassesInfoList.ClassColorChange(viewModel.ClassInfo, hexColor);
                }
            }
            
        }
    }

    #endregion
}
