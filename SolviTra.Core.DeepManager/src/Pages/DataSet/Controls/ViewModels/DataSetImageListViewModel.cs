/*
 * Backs the data set page's image list by keeping one row view model per image path and mirroring
 * the project's image list through its events. It turns file and folder dialogs, drag and drop,
 * key presses and hotkeys into adds, deletes, class changes and group changes on that list. Rows
 * live in a path-keyed map, and DataSetListViewModelsUpdate refreshes every row from the project
 * list and republishes the map's values as the bound collection. Selection is kept in click order,
 * and its last item becomes the current image that class changes from the messenger act on. Image
 * collect moves every file into a per-label, per-group folder tree and then reinitialises the list
 * on the new paths.
 */
using Autofac;
using Avalonia.Platform.Storage;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using SolviTra.Core.Infrastructure.Helpers;
using Avalonia.Threading;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Avalonia.Infrastructure.Common.Helpers;
using SolviTra.Avalonia.Infrastructure.Common.Inputs;
using SolviTra.Avalonia.Infrastructure.Common.ViewModelEventArgs;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels
{
    /// <summary>
    /// Most handlers index the row map directly by FullPath, so they expect every path the project
    /// list reports to already have a row; a path without one throws KeyNotFoundException.
    /// </summary>
    public class DataSetImageListViewModel : ViewModelBase
    {
        #region Messenger
        private ShellMessenger ShellMessenger { get; }
        private StatusLeftBarViewModel StatusLeftBarViewModel { get; }
        #endregion

        #region UseServices
        private DataSetManagerMessenger DataSetManagerMessenger { get; }
        private IDialogService DialogService { get; }
        private BackupData BackupData { get; }
        #endregion

        #region EDeepType Properties
        private ProjectInfo? ProjectInfo { get; set; }

        private DataSetService? DataSetService { get; set; }
        #endregion

        #region Command Properties
        public ICommand ImageOpenCommand { get; }
        public ICommand FolderOpenCommand { get; }
        public ICommand DeleteCommand { get; }

        public ICommand SelectionChangedCommand { get; }
        public ICommand KeyDownCommand { get; }
        public ICommand KeyUpCommand { get; }
        public ICommand DragDropCommand { get; }

        public ICommand AILabelingCommand { get; }
        public ICommand ImageCollectCommand { get; }
        public ICommand HotKeyGroupToTrainCommand { get; }
        public ICommand HotKeyGroupToTestCommand { get; }
        public ICommand HotKeyGroupToValidCommand { get; }
        #endregion

        #region Key Infomation Properties
        private HashSet<Key> KeyHashSet { get; }
        /// <summary>
        /// Last number key, kept so that two digits in a row can form a two-digit shortcut;
        /// Key.None after a reset, so the next digit starts a new number.
        /// </summary>
        private Key BeforeInputKey { get; set; }
        /// <summary>
        /// Shortcut numbers 1 to 99, each mapped to the class change for index number minus one.
        /// </summary>
        private Dictionary<int, Action>? ShortcutKeyAction { get; set; }
        #endregion

        #region Field
        /// <summary>
        /// Image last made current by a selection change; class changes from the messenger are
        /// applied to it, and it stays null until a row has been selected.
        /// </summary>
        private ImageInfo? _currentImageInfo;
        #endregion

        #region Property
        [Reactive]
        public string FileName { get; set; }
        [Reactive]
        public DataSetSortingType DataSetSortingType { get; set; }
        [Reactive]
        public ObservableCollection<DataSetListViewModel> DataSetListViewModels { get; set; }
        /// <summary>
        /// Rows keyed by image full path, so one path has at most one row; the bound collection is
        /// rebuilt from its values.
        /// </summary>
        private Dictionary<string, DataSetListViewModel> DataSetListViewModelMap { get; set; }
        /// <summary>
        /// Selected rows in the order they were selected, with no duplicates; the last one is the
        /// image shown as current.
        /// </summary>
        private List<DataSetListViewModel> SelectedDataSetListViewModels { get; set; }
        #endregion

        #region Factory
        /// <summary>
        /// Autofac delegate factory: the caller passes only the messenger, and the container fills
        /// in the other constructor parameters.
        /// </summary>
        public delegate DataSetImageListViewModel Factory(DataSetManagerMessenger dataSetManagerMessenger);
        #endregion

        public DataSetImageListViewModel(ShellMessenger shellMessenger,
                                         StatusLeftBarViewModel statusLeftBarViewModel,
                                         DataSetManagerMessenger dataSetManagerMessenger,
                                         IDialogService dialogService,
                                         BackupData backupData,
                                         ProjectInfo projectInfo,
                                         DataSetService dataSetService)
        {
            ShellMessenger = shellMessenger;
            StatusLeftBarViewModel = statusLeftBarViewModel;
            DataSetManagerMessenger = dataSetManagerMessenger;
            DialogService = dialogService;
            BackupData = backupData;
            ProjectInfo = projectInfo;
            DataSetService = dataSetService;

            KeyHashSet = new HashSet<Key>();
            // The shortcut table is built before any key command can run, because
            // ClassChangeAction reads it with the null-forgiving operator.
            ShortcutKeyInit();
            DataSetListViewModels = new ObservableCollection<DataSetListViewModel>();
            DataSetListViewModelMap = new Dictionary<string, DataSetListViewModel>();
            SelectedDataSetListViewModels = new List<DataSetListViewModel>();

            ImageOpenCommand = ReactiveCommand.Create(ImageOpenCommandAction);
            FolderOpenCommand = ReactiveCommand.Create(FolderOpenCommandAction);
            DeleteCommand = ReactiveCommand.Create(DeleteCommandAction);
            SelectionChangedCommand = ReactiveCommand.Create<SelectionChangedEventArgs?>(SelectionChangedCommandAction);
            KeyDownCommand = ReactiveCommand.Create<KeyEventArgs?>(KeyDownCommandAction);
            KeyUpCommand = ReactiveCommand.Create<KeyEventArgs?>(KeyUpCommandAction);
            DragDropCommand = ReactiveCommand.Create<DragEventArgs>(DragDropCommandAction);
            AILabelingCommand = ReactiveCommand.Create(AILabelingCommandAction);
            ImageCollectCommand = ReactiveCommand.Create(ImageCollectCommandAction);
            HotKeyGroupToTrainCommand = ReactiveCommand.Create(HotKeyGroupToTrainCommandAction);
            HotKeyGroupToTestCommand = ReactiveCommand.Create(HotKeyGroupToTestCommandAction);
            HotKeyGroupToValidCommand = ReactiveCommand.Create(HotKeyGroupToValidCommandAction);

            // These subscriptions keep the rows in step with the project's image list, its class
            // names and the page messenger.
            DataSetManagerMessenger.DataSetPageImageClassChanged += DataSetManagerMessenger_DataSetPageImageClassChanged;
            DataSetManagerMessenger.DataSetPageGroupChanged += DataSetManagerMessenger_DataSetPageGroupChanged;
            ProjectInfo.ImageInfoList.Initialized += ProjectInfo_ImageInfoList_Initialized;
            ProjectInfo.ImageInfoList.Removed += ProjectInfo_ImageInfoList_Removed;
            ProjectInfo.ImageInfoList.Added += ProjectInfo_ImageInfoList_Added;
            ProjectInfo.ImageInfoList.Updated += ProjectInfo_ImageInfoList_Updated;
            ProjectInfo.ImageInfoList.AddedLabel += ProjectInfo_ImageInfoList_AddedLabel;
            ProjectInfo.ImageInfoList.RemovedLabel += ProjectInfo_ImageInfoList_RemovedLabel;
            ProjectInfo.ImageInfoList.AiLabelPredictUpdated += ProjectInfo_ImageInfoList_AiLabelPredictUpdated;
            ProjectInfo.ClassesInfoList.ClassNameChanging += ProjectInfo_ClassesInfoList_ClassNameChanging;
            ProjectInfo.ProjectLoaded += ProjectInfo_ProjectLoaded;
        }
        #region Event Action

        private void DataSetManagerMessenger_DataSetPageImageClassChanged(ClassInfo classInfo)
        {
            // An empty class name leaves the current image untouched.
            if (classInfo.Name == "")
                return;

            if (ProjectInfo == null || _currentImageInfo == null)
                return;

            // An image with one label has it overwritten; an image with no label gets a new one
            // and is put into the TrainSet group.
            if (_currentImageInfo!.LabelInfos.Count == 1)
            {
                // s2i turns the class name into its index; the first and only label takes it, and
                // the change goes through ImageInfoList.Update with the ClassChange tag.
                _currentImageInfo.LabelInfos.First().Class = ClassInfoList.s2i[classInfo.Name];
                ProjectInfo.ImageInfoList.Update(_currentImageInfo, "ClassChange");
            }
            else if (_currentImageInfo.LabelInfos.Count == 0)
            {
                var label = new LabelInfo() { Class = ClassInfoList.s2i[classInfo.Name] };
                _currentImageInfo.LabelInfos.Add(label);
                _currentImageInfo.TrainGroup = "TrainSet";
                // This branch does not call Update; it refreshes only the current image's row
                // directly from the changed ImageInfo.
                DataSetListViewModelMap[_currentImageInfo.FullPath].DataSetListViewUpdated(_currentImageInfo);
            }
            else
            {
                throw new NotImplementedException();
            }
        }
        private async void ImageOpenCommandAction()
        {
            // The dialog starts in the folder of the last opened image and filters to png, jpg,
            // jpeg and gif.
            var selectedPaths = await DialogService.ShowOpenFileDialog(
                "", 
                BackupData.LastLoadingImagePath, "", 
                new List<FilePickerFileType>
                {
                    new FilePickerFileType("image File (.png, .jpg, .jpeg, .gif)")
                    {
                        Patterns = new List<string>() {
                                "*.png",
                                "*.jpg",
                                "*.jpeg",
                                "*.gif",
                            }
                    }
                });

            if (selectedPaths == null || selectedPaths.Length == 0)
                return;


            if (ProjectInfo != null)
            {
                foreach (var selectedPath in selectedPaths)
                {
                    string dir = Path.GetDirectoryName(selectedPath);
                    string fileNameWithoutExt = Path.GetFileNameWithoutExtension(selectedPath);
                    string ext = Path.GetExtension(selectedPath);

                    // A picked file counts as already loaded when the folder and extension match
                    // ignoring case and the bare name matches exactly; for example C:\A\img.PNG
                    // matches c:\a\img.png, but Img.png does not match img.png.
                    var findImageInfo = ProjectInfo.ImageInfoList.Find(info =>
                    {
                        string infoDir = Path.GetDirectoryName(info.FullPath);
                        string infoFileNameWithoutExt = Path.GetFileNameWithoutExtension(info.FullPath);
                        string infoExt = Path.GetExtension(info.FullPath);

                        return string.Equals(infoDir, dir, StringComparison.OrdinalIgnoreCase) &&
                               string.Equals(infoFileNameWithoutExt, fileNameWithoutExt, StringComparison.Ordinal) &&
                               string.Equals(infoExt, ext, StringComparison.OrdinalIgnoreCase);
                    });

                    if (findImageInfo == null)
                    {
                        var newImageInfo = new ImageInfo()
                        {
                            FullPath = selectedPath,
                            LabelInfos = new List<LabelInfo>
                            {
                                new LabelInfo()
                                {
                                    // A new image gets one placeholder label with Class -1 and
                                    // TrainGroup "-", the same defaults that folder open and drag
                                    // and drop give.
                                    Class = -1
                                }
                            },
                            TrainGroup = "-",
                        };

                        // Each new image is added on its own call with the Image Open tag, so the
                        // Added handler runs once per file.
                        ProjectInfo.ImageInfoList.Add(newImageInfo, "Image Open");
                    }
                }

                string? selectedFirstPath = selectedPaths.FirstOrDefault();
                if (selectedFirstPath != null)
                {
                    // Only the first picked file's folder is remembered as the next starting
                    // folder.
                    BackupData.LastLoadingImagePath = Path.GetDirectoryName(selectedFirstPath);
                }
            }

            // Settings are saved even when ProjectInfo is null and nothing was added.
            BackupData.Save();
        }
        private async void FolderOpenCommandAction()
        {
            if (ProjectInfo == null)
                return;

            // The folder dialog starts in the last data set folder and may return several folders.
            var selectedPaths = await DialogService.ShowOpenFolderDialog("", BackupData.LastLoadingDataSetPolderPath);

            if (selectedPaths == null || selectedPaths.Length == 0)
            {
                return;
            }
            // The first folder is remembered and saved before scanning, so it is kept even when no
            // images are found in it.
            BackupData.LastLoadingDataSetPolderPath = selectedPaths.First();
            BackupData.Save();

            List<ImageInfo>? newImageInfos = new List<ImageInfo>();

            // Folder open accepts jpeg, jpg, png, bmp, gif and tiff, while drag and drop of a
            // folder accepts only bmp and png. The program's own label masks and tested results
            // are left out in both.
            var fileExtensions = new Regex(@"\.(jpeg|jpg|png|bmp|gif|tiff)$", RegexOptions.IgnoreCase);

            selectedPaths
                .ToList()
                .ForEach(path =>
                {
                    // Every subfolder is searched, and a file is kept when its extension matches
                    // the pattern and it is not one of the program's own output files.
                    var files = new DirectoryInfo(path).GetFiles("*.*", SearchOption.AllDirectories)
                                                         .Where(f => fileExtensions.IsMatch(f.Extension) && !IsOwnOutput(f));

                    foreach (var file in files)
                    {
                        var imageInfo = new ImageInfo { FullPath = file.FullName, LabelInfos = new List<LabelInfo>{ new LabelInfo { Class = -1 } }, TrainGroup = "-"};
                        newImageInfos.Add(imageInfo);
                    }
                });


            // All found images go in one batched Add with the Folder Open tag; an empty result
            // adds nothing.
            if (newImageInfos.Count != 0)
                ProjectInfo.ImageInfoList.Add(newImageInfos, "Folder Open");
        }

        #region Shortcut Key Event

        private void ShortcutKeyInit()
        {
            ShortcutKeyAction = new Dictionary<int, Action>();

            // commandIndex is copied inside the loop so that each lambda keeps its own value;
            // capturing i would leave every action with the loop's final value. Key number 1 thus
            // maps to class index 0, and 99 maps to 98.
            for (int i = 1; i <= 99; i++)
            {
                int commandIndex = i - 1;
                ShortcutKeyAction[i] = new Action(() => SelectedImagesClassChangeAction(commandIndex));
            }
        }
        /// <summary>
        /// number is a class index, not a key number; ShortcutKeyAction has already subtracted one.
        /// </summary>
        private void SelectedImagesClassChangeAction(int number)
        {
            if (ProjectInfo == null) 
                return;

            // An index with no class name returns early and leaves every label as it was.
            ClassInfoList.i2s.TryGetValue(number, out string? className);
            if (className == null)
                return;

            foreach (var viewModel in SelectedDataSetListViewModels)
            {
                // Only the first label of each selected image is overwritten, so each selected
                // image needs at least one label, since First throws on an empty list.
                viewModel.ImageInfo.LabelInfos.First().Class = number;
            }

            // All selected images are pushed in one Update with the ClassChange tag.
            ProjectInfo.ImageInfoList.Update(SelectedDataSetListViewModels.Select(viewModel => viewModel.ImageInfo).ToList(), "ClassChange");
        }

        private void DeleteCommandAction()
        {
            if (ProjectInfo == null) 
                return;

            if (!SelectedDataSetListViewModels.Any())
                return;

            // The set drops duplicate images and gives the RemoveAll predicate constant-time
            // lookups.
            var deleteImageInfoSet = new HashSet<ImageInfo>(SelectedDataSetListViewModels.Select(vm => vm.ImageInfo));

            ProjectInfo.ImageInfoList.RemoveAll(info => deleteImageInfoSet.Contains(info));

            // The status text names the last image in the set's enumeration order, plus the count
            // of the others when more than one was deleted.
            if (deleteImageInfoSet.Count == 1)
                StatusLeftBarViewModel.KeyMessage("삭제", deleteImageInfoSet.Last().FileName + " 이미지");
            else
                StatusLeftBarViewModel.KeyMessage("다중 삭제", $"{deleteImageInfoSet.Last().FileName}외 {deleteImageInfoSet.Count - 1}개 이미지");
        }
        private void SelectionChangedCommandAction(SelectionChangedEventArgs? args)
        {
            // A missing project or missing event arguments clears the whole selection.
            if(ProjectInfo == null || args == null)
            {
                SelectedDataSetListViewModels.Clear();
            }
            else
            {
                var added = args.AddedItems.OfType<DataSetListViewModel>().ToList();
                var removed = new HashSet<DataSetListViewModel>(args.RemovedItems.OfType<DataSetListViewModel>());

                // The set mirrors the list so that re-added rows are skipped while the list keeps
                // its click order.
                var selectedSet = new HashSet<DataSetListViewModel>(SelectedDataSetListViewModels);

                added.ForEach(viewModel =>
                {
                    if (selectedSet.Add(viewModel))
                    {
                        SelectedDataSetListViewModels.Add(viewModel);
                    }
                });

                // Removals are applied after additions, so a row both added and removed in one
                // event ends up unselected.
                SelectedDataSetListViewModels.RemoveAll(removed.Contains);


                // With nothing left selected, the current image and the status bar stay as they
                // were.
                if (!SelectedDataSetListViewModels.Any())
                    return;

                var lastSelectedViewModel = SelectedDataSetListViewModels.Last();

                if (SelectedDataSetListViewModels.Count == 1)
                    StatusLeftBarViewModel.KeyMessage("선택", lastSelectedViewModel.ImageInfo.FileName + " 이미지");
                else
                    StatusLeftBarViewModel.KeyMessage("다중 선택", $"{lastSelectedViewModel.ImageInfo.FileName}외 {SelectedDataSetListViewModels.Count - 1}개 이미지");

                // The last selected row becomes current only if its path is still in the project
                // list.
                if (ProjectInfo.ImageInfoList.ReadOnlyInfos.Any(info => info.FullPath == lastSelectedViewModel.FullPath))
                {
                    // The flag is reset before the image is published as selected, then the
                    // messenger tells the page which image to show.
                    lastSelectedViewModel.ImageInfo.LabelUpdated = false;
                    ProjectInfo.ImageInfoList.SelectedImageInfo = _currentImageInfo = lastSelectedViewModel.ImageInfo;
                    DataSetManagerMessenger.OnDataSetPageListChanged(_currentImageInfo);
                }
            }
        }

        private void ProjectInfo_ImageInfoList_Initialized()
        {
            DataSetListViewModelsInit();
        }
        private void ProjectInfo_ImageInfoList_Removed(List<ImageInfo> imageInfos)
        {
            // The paths are de-duplicated first, and their rows are dropped from the map before
            // the collection is rebuilt.
            var removedPath = new HashSet<string>(imageInfos.Select(info => info.FullPath));
            foreach (var path in removedPath)
            {
                DataSetListViewModelMap.Remove(path);
            }

            DataSetListViewModelsUpdate();
        }
        private void ProjectInfo_ImageInfoList_Added(List<ImageInfo> imageInfos, string? type)
        {
            int addedCount = 0;

            imageInfos.ForEach(info =>
            {
                // Paths that already have a row are skipped, so a repeated add creates no second
                // row; addedCount counts only the new ones.
                if (!DataSetListViewModelMap.ContainsKey(info.FullPath))
                {
                    DataSetListViewModelMap[info.FullPath] = new DataSetListViewModel(info);
                    addedCount++;
                }
            });

            // When every path already had a row, there is no status message and no rebuild.
            if (addedCount == 0)
                return;

            // The message counts all passed images, not just the new ones; for example, with five
            // images passed, it names the last one and says four others.
            if(addedCount == 1)
                StatusLeftBarViewModel.KeyMessage(type ?? "", imageInfos.First().FullPath + " 이미지 추가 완료");
            else
                StatusLeftBarViewModel.KeyMessage(type ?? "", $"{imageInfos.Last().FullPath} 외 {imageInfos.Count - 1}개 이미지 추가 완료");


            DataSetListViewModelsUpdate();
        }
        private void ProjectInfo_ImageInfoList_Updated(List<ImageInfo> imageInfos, string? type)
        {
            // Each updated image replaces the ImageInfo held by its row, and then every row is
            // refreshed from the project list, not only the updated ones.
            imageInfos.ForEach(info => DataSetListViewModelMap[info.FullPath].ImageInfo = info);

            var projectInfo = ProjectInfo;
            if (projectInfo == null)
                return;

            projectInfo.ImageInfoList.ReadOnlyInfos.ToList().ForEach(info => DataSetListViewModelMap[info.FullPath].DataSetListViewUpdated(info));
        }

        private void DragDropCommandAction(DragEventArgs args)
        {
            // A drop without a project or without event arguments adds nothing.
            if (ProjectInfo == null || args == null)
                return;

            List<ImageInfo> newImageInfos = new List<ImageInfo>();

            if (args != null && args.FileInfos.Any())
            {
                foreach (FileInfo fileInfo in args.FileInfos)
                {
                    // A dropped file is added whatever its extension, while a dropped folder is
                    // filtered to bmp and png.
                    if (File.Exists(fileInfo.FullName))
                    {
                        AddImageInfo(newImageInfos, fileInfo.FullName);
                    }
                    else if (Directory.Exists(fileInfo.FullName))
                    {
                        AddImagesFromDirectory(newImageInfos, fileInfo.FullName);
                    }
                }
            }

            // Add is called even when nothing usable was dropped, with an empty list and the Drag
            // Drop tag.
            ProjectInfo.ImageInfoList.Add(newImageInfos, "Drag Drop");
        }

        private void AddImageInfo(List<ImageInfo> newImageInfos, string fullPath)
        {
            var imageInfo = new ImageInfo { FullPath = fullPath, LabelInfos = new List<LabelInfo>{new LabelInfo{ Class = -1 }}, TrainGroup = "-" };
            newImageInfos.Add(imageInfo);
        }
        private void AddImagesFromDirectory(List<ImageInfo> newImageInfos, string directoryPath)
        {
            // The search covers every subfolder; the extension check ignores case, and label masks
            // and tested results are left out.
            var filePaths = new DirectoryInfo(directoryPath)
                .GetFiles("*.*", SearchOption.AllDirectories)
                .Where(file => file.Extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
                                       file.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
                .Where(file => !IsOwnOutput(file))
                .Select(file => file.FullName);

            foreach (string filePath in filePaths)
            {
                AddImageInfo(newImageInfos, filePath);
            }
        }

        /// <summary>
        /// The "name.label.png" masks and "name_tested(ProbabilityMap).png" results written next to
        /// the images.
        /// </summary>
        private static bool IsOwnOutput(FileInfo file)
        {
            return file.Name.EndsWith(".label.png", StringComparison.OrdinalIgnoreCase) ||
                   file.Name.EndsWith("_tested(ProbabilityMap).png", StringComparison.OrdinalIgnoreCase);
        }
        #endregion
        #endregion

        #region Method
        /// <summary>
        /// Builds the rows from scratch: the map, the bound collection and the static row counter
        /// are all cleared, so numbering restarts at 1.
        /// </summary>
        private void DataSetListViewModelsInit()
        {
            if (ProjectInfo == null) 
                return;

            DataSetListViewModelMap.Clear();
            DataSetListViewModels.Clear();
            DataSetListViewModel.ClearIndex();

            // One row per path is created in the project list's order, with indexes handed out in
            // that order.
            ProjectInfo.ImageInfoList.ReadOnlyInfos.ToList().ForEach(info => DataSetListViewModelMap[info.FullPath] = new DataSetListViewModel(info));
            DataSetListViewModelsUpdate();
        }

        private void DataSetListViewModelsUpdate()
        {
            var projectInfo = ProjectInfo;
            if (projectInfo != null)
                projectInfo.ImageInfoList.ReadOnlyInfos.ToList().ForEach(info => DataSetListViewModelMap[info.FullPath].DataSetListViewUpdated(info));

            // The bound collection is replaced rather than edited, and the property change makes
            // the view rebind; its order is the map's enumeration order.
            DataSetListViewModels = new ObservableCollection<DataSetListViewModel>(DataSetListViewModelMap.Values.ToList());
        }
        #region Event Action
        /// <summary>
        /// A group change on the page refreshes every row and rebuilds the collection.
        /// </summary>
        private void DataSetManagerMessenger_DataSetPageGroupChanged()
        {
            DataSetListViewModelsUpdate();
        }
        private void KeyUpCommandAction(KeyEventArgs? args)
        {
            if (args == null)
                return;
        }
        #region KeyDown Action
        /// <summary>
        /// Space deletes the selection and clears any half-typed two-digit shortcut.
        /// </summary>
        private void DeleteAction()
        {
            DeleteCommandAction();
            ResetKeyState();
        }

        /// <summary>
        /// Number keys set the selected images' class: a single digit n picks class index n-1, and
        /// two digits in a row can form a two-digit number.
        /// </summary>
        private void ClassChangeAction(KeyEventArgs args)
        {
            KeyHashSet.Add(args.Key);

            if (KeyHelper.IsNumber(args.Key))
            {
                int keyNumber = KeyHelper.ToNumber(args.Key);
                if (KeyHelper.IsNumber(BeforeInputKey))
                {
                    // For example, 1 then 2 gives 12; class index 11 is checked first, because a
                    // two-digit shortcut only wins when that class exists.
                    int compoundNumber = KeyHelper.ToNumber(BeforeInputKey) * 10 + keyNumber;

                    ClassInfoList.i2s.TryGetValue(compoundNumber - 1, out string? className);
                    // If there is no class at compound minus one, the second digit acts alone (2
                    // picks index 1) and becomes the new previous key, so 1, 2, 3 can chain as
                    // singles.
                    if ((className == null) && (1 <= keyNumber && keyNumber <= 9))
                    {
                        if (ShortcutKeyAction!.TryGetValue(keyNumber, out Action? singleAction))
                        {
                            singleAction();
                            BeforeInputKey = args.Key;
                            return;
                        }
                    }

                    // A compound from 10 to 99 runs the two-digit shortcut and resets, so a third
                    // digit starts fresh; 1 then 0 gives 10, which picks index 9.
                    if (10 <= compoundNumber && compoundNumber <= 99)
                    {
                        if (ShortcutKeyAction!.TryGetValue(compoundNumber, out Action? compoundAction))
                        {
                            compoundAction();
                            ResetKeyState();
                            return;
                        }
                    }
                }

                // A single digit with no previous digit runs its own shortcut; 0 has no entry, so
                // it resets the key state.
                if (ShortcutKeyAction!.TryGetValue(keyNumber, out Action? action))
                {
                    action();
                    BeforeInputKey = args.Key;
                }
                else
                {
                    ResetKeyState();
                }
            }
            else if (args.Key == Key.V || args.Key == Key.B)
            {
            }
            else
            {
                ResetKeyState();
            }
        }

        private void GroupChangeAction(KeyEventArgs args)
        {
            if (ProjectInfo == null)
                return;

            // D1, D2 and D3 map to train, valid and test; any other key throws, so callers pass
            // only these three.
            string group = args.Key switch
            {
                Key.D1 => "TrainSet",
                Key.D2 => "ValidSet",
                Key.D3 => "TestSet",
                _ => throw new NotImplementedException(),
            };

            foreach (var viewModel in SelectedDataSetListViewModels)
            {
                viewModel.ImageInfo.TrainGroup = group;
            }

            // All selected images change group in one Update with the GroupChange tag.
            ProjectInfo.ImageInfoList.Update(SelectedDataSetListViewModels.Select(viewModel => viewModel.ImageInfo).ToList(), "GroupChange");
        }

        /// <summary>
        /// Space deletes, and every other key goes to the class shortcut handling.
        /// </summary>
        private void KeyDownCommandAction(KeyEventArgs? args)
        {
            if (args == null)
                return;

            switch (args.Key)
            {
                case Key.Space:
                    DeleteAction();
                    break;

                default:
                    ClassChangeAction(args);
                    break;
            }
        }

        private void ResetKeyState()
        {
            BeforeInputKey = Key.None;
            KeyHashSet.Clear();
        }
        #endregion


        private async void AILabelingCommandAction()
        {
            var selectedPaths = await DialogService.ShowOpenFileDialog(
                "",
                BackupData.LastLoadingDataSetModelPath, "",
                new List<FilePickerFileType>
                {
                    new FilePickerFileType("Model File (.pt)")
                    {
                        Patterns = new List<string>()
                        {
                            "*.pt",
                        }
                    }
                });

            if (selectedPaths == null || selectedPaths.Length == 0)
                return;

            // A successful model load only decides whether the model's folder is remembered;
            // StartOrPause is called either way.
            if (DataSetService.ModelLoad(selectedPaths.First()))
            {
                BackupData.LastLoadingDataSetModelPath = Path.GetDirectoryName(selectedPaths.First());
                BackupData.Save();
            }

            DataSetService.StartOrPause();
        }
        private async void ImageCollectCommandAction()
        {
            // The status message is posted after every image has been handled, including images
            // whose move failed.
            await ImageCollectTaskActionAsync();
            StatusLeftBarViewModel.KeyMessage("이미지 이동", "동기화 완료");
        }

        private void HotKeyGroupToTrainCommandAction()
        {
            // The hotkey commands reuse GroupChangeAction by building a KeyEventArgs with D1, D2
            // or D3.
            GroupChangeAction(new KeyEventArgs { Key = Key.D1 });
        }
        private void HotKeyGroupToValidCommandAction()
        {
            GroupChangeAction(new KeyEventArgs { Key = Key.D2 });
        }
        private void HotKeyGroupToTestCommandAction()
        {
            GroupChangeAction(new KeyEventArgs { Key = Key.D3 });
        }

        #region Task Action
        private async Task ImageCollectTaskActionAsync()
        {
            if (ProjectInfo == null)
            {
                return;
            }

            List<Task> tasks = new List<Task>();
            foreach (ImageInfo info in ProjectInfo.ImageInfoList.ReadOnlyInfos)
            {
                // Each image is moved on a thread pool task, so moves run in parallel and call
                // back into the UI only through the dispatcher.
                tasks.Add(Task.Run(() => ImageCollectTask(info)));
            }

            await Task.WhenAll(tasks);

            // Paths have changed, and the maps are keyed by path, so the image list's map is rebuilt
            // on the new paths; its Initialized event rebuilds the rows from scratch.
            ProjectInfo.ImageInfoList.Init(ProjectInfo.ClassesInfoList);
            // The project is saved so that it records the moved paths.
            ProjectInfo.Save();
        }
        /// <summary>
        /// Shared by all moves so that picking a free target name and creating its file happen as
        /// one step.
        /// </summary>
        private static readonly object CollectLock = new object();
        private async Task ImageCollectTask(ImageInfo info)
        {
            if(ProjectInfo == null || info.FullPath == null)
                return;

            // The folder is named after the last label's class, through i2s, and the image's
            // group.
            string label = ClassInfoList.i2s[info.LabelInfos.Last().Class];
            string group = info.TrainGroup;

            string beforePath = info.FullPath;
            string fileName = info.FileName;

            string? loadedPath = Path.GetDirectoryName(ProjectInfo.LoadedProjectPath);
            if (loadedPath == null)
                return;

            // For example, a project at C:\P\proj.xyz with label cat and group TrainSet moves
            // a.png to C:\P\proj_DataSet\cat\TrainSet\a.png.
            string projectName = Path.GetFileNameWithoutExtension(Path.GetFileName(ProjectInfo.LoadedProjectPath));
            string newFolderPath = Path.Combine(loadedPath, projectName + "_DataSet", label, group);
            string newPath = Path.Combine(newFolderPath, fileName);

            try
            {
                // CreateDirectory does nothing when the folder exists, so parallel moves into one
                // folder do not conflict.
                Directory.CreateDirectory(newFolderPath);

                using (FileStream sourceStream = new FileStream(beforePath, FileMode.Open))
                {
                    FileStream destinationStream;
                    // The images are moved at once, so a free name is picked and its file made
                    // under one lock; two images of one name then never pick the same name.
                    lock (CollectLock)
                    {
                        // An existing file at the target is another image's (one of the same name
                        // from another folder), so this one takes the next free name, its own file
                        // counting as free.
                        newPath = FileHelper.FreePath(newPath, beforePath);

                        // An image already at its target path is left as it is; returning here
                        // still disposes the source stream.
                        if (beforePath == newPath)
                            return;

                        // CreateNew throws if a file appeared at newPath, so an existing file is
                        // never overwritten.
                        destinationStream = new FileStream(newPath, FileMode.CreateNew);
                    }
                    using (destinationStream)
                    {
                        // The copy finishes and both streams close before the source is deleted.
                        await sourceStream.CopyToAsync(destinationStream);
                    }
                }

                // The status bar is updated on the UI thread because this runs on a pool thread.
                Dispatcher.UIThread.Post(() => StatusLeftBarViewModel.KeyMessage("이미지 이동", fileName));
                File.Delete(beforePath);

                // The ImageInfo takes the new path only after the source is gone, and it is marked
                // as not label-updated.
                info.FullPath = newPath;
                info.LabelUpdated = false;
            }
            catch (Exception ex)
            {
                // Any failure is written to the console; that image keeps its old path and the
                // other moves carry on.
                Console.WriteLine("파일 처리 중 오류가 발생했습니다: " + ex.Message);
            }
        }
        #endregion Task Action
        #endregion Command Action

        #region DataSet Service Event
        private void ProjectInfo_ImageInfoList_AiLabelPredictUpdated(List<ImageInfo> imageInfos)
        {
            // AI predictions follow the same path as updates: the rows take the new ImageInfo, and
            // then every row is refreshed.
            imageInfos.ForEach(info => DataSetListViewModelMap[info.FullPath].ImageInfo = info);

            var projectInfo = ProjectInfo;
            if (projectInfo == null)
                return;

            projectInfo.ImageInfoList.ReadOnlyInfos.ToList().ForEach(info => DataSetListViewModelMap[info.FullPath].DataSetListViewUpdated(info));
        }
        #endregion
        #endregion

        #region Event
        private void ProjectInfo_ClassesInfoList_ClassNameChanging(ClassInfo classInfo, string newClassName)
        {
            // Only the shown Labels text is renamed, for rows whose text equals the old name;
            // ImageInfo label indexes are untouched.
            foreach(var pair in DataSetListViewModelMap)
            {
                if(pair.Value.Labels == classInfo.Name)
                {
                    pair.Value.Labels = newClassName;
                }
            }
            StatusLeftBarViewModel.KeyMessage("클래스 이름 변경", classInfo.Name + " -> " + newClassName);
        }

        #region ImageInfo Event
        private void ProjectInfo_ImageInfoList_AddedLabel(List<LabelInfo> labelInfos)
        {
            // Adding a label refreshes the same way as removing one.
            ProjectInfo_ImageInfoList_RemovedLabel();
        }

        private void ProjectInfo_ImageInfoList_RemovedLabel()
        {
            if (ProjectInfo == null)
                return;

            // The row of the shown image: adding a class rebuilds the rows and empties the list's
            // selection, while the image stays shown and takes labels.
            var info = ProjectInfo.ImageInfoList.SelectedImageInfo;
            // Only the selected image's row is refreshed, looked up by its path in the map.
            DataSetListViewModelMap[info.FullPath].DataSetListViewUpdated(info);
        }

        private void ProjectInfo_ProjectLoaded()
        {
            if (ProjectInfo.EDeepType == DeepType.Classification)
            {
                
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// One list row: display strings copied from an ImageInfo, plus that ImageInfo itself.
        /// </summary>
        public class DataSetListViewModel : ViewModelBase
        {
            #region Field
            /// <summary>
            /// A static counter shared by all rows; each new row takes the next number, and
            /// ClearIndex starts it again at zero.
            /// </summary>
            public static long _index;
            #endregion

            #region Property
            [Reactive] public string Index { get; private set; }
            [Reactive] public string Name { get; private set; }
            [Reactive] public string Labels { get; set; }
            [Reactive] public string AILabels { get; private set; }
            [Reactive] public string Group { get; private set; }

            public string FullPath { get; set; }

            public ImageInfo ImageInfo { get; set; }
            #endregion Property

            #region Command
            public ICommand ViewChangedCommand { get; }
            #endregion

            public DataSetListViewModel(ImageInfo imageInfo)
            {
                // The index is given once at construction, so refreshes do not renumber a row.
                Index = $"{++_index}";
                DataSetListViewUpdated(imageInfo);
            }

            public void DataSetListViewUpdated(ImageInfo imageInfo)
            {
                // Every display field is overwritten from imageInfo, including FullPath, so a
                // refreshed row follows a moved file.
                ImageInfo = imageInfo;
                Name = Path.GetFileName(imageInfo.FullPath);
                FullPath = imageInfo.FullPath;
                Group = imageInfo.TrainGroup;
                AILabels = imageInfo.AiLabelPredict;

                // The label column depends on the project type, and any other type throws.
                switch (ProjectInfo.EDeepType)
                {
                    case DeepType.Classification:
                        // Classification shows the class name of the first label through i2s.
                        Labels = ClassInfoList.i2s[imageInfo.LabelInfos.First().Class];
                        break;
                    case DeepType.Detection:
                    case DeepType.Segmentation:
                        // Detection and segmentation rows show the label count minus one, e.g. an
                        // image with three labels shows 2.
                        Labels = $"{imageInfo.LabelInfos.Count - 1}";
                        break;
                    default:
                        throw new NotImplementedException("DataSetListViewUpdated(): EDeepType is null");
                }
            }
            public static void ClearIndex()
            {
                _index = 0;
            }
        }
    }
}
