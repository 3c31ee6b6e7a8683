/*
 * Maintains the test page's image list and the project's test image set. When ImageInfoList raises
 * Initialized, the rows are rebuilt from the project's images, keyed by full path, and those
 * images become ProjectInfo.TestImageInfos. The folder and file dialogs instead add new images to
 * TestImageInfos through AddTestImage, each with a placeholder label. A folder load first clears
 * the earlier set, while a file load appends to it. Selecting a row sets the project's selected
 * image and forwards it to TestManagerMessenger, and Delete removes the selected row and its test
 * images. When TestingService reports an updated image, the matching row and the Detected value of
 * test images with the same path are refreshed. Row numbers come from a static counter shared by
 * every row, reset before each rebuild or folder load.
 */
using Avalonia.Platform.Storage;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Windows.Input;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;
public class TestImageListViewModel : ViewModelBase
{
    public delegate TestImageListViewModel Factory(TestManagerMessenger testManagerMessenger);

    ShellMessenger ShellMessenger { get; }
    TestManagerMessenger TestManagerMessenger { get; }
    private IDialogService DialogService { get; }
    private ProjectInfo ProjectInfo { get; }
    private TestingService TestingService { get; }
    private BackupData BackupData { get; }

    public List<ImageInfo> TestImageList { get; set; }

    [Reactive] public ObservableCollection<TestListViewModel> TestListViewModels { get; set; } = new();
    /// <summary>
    /// Used only by the rebuild path; since the indexer overwrites, two images with the same path
    /// end up as one row.
    /// </summary>
    Dictionary<string/*fullPath*/, TestListViewModel> TestListViewModelMap { get; set; } = new();

    public ICommand SelectionChangedCommand { get; }
    public ICommand ImageOpenCommand { get; }
    public ICommand FolderOpenCommand { get; }
    public ICommand DeleteCommand { get; }

    /// <summary>
    /// The row last selected in the list; Delete removes it.
    /// </summary>
    private TestListViewModel? SelectedTestListViewModel { get; set; }

    /// <summary>
    /// The selection is stored before the null checks, so deselecting also clears what Delete acts
    /// on. A project image with the same path is preferred over the row's own ImageInfo, so
    /// SelectedImageInfo and OnTestListChanged get the project's object when one exists. When there
    /// is none, or the project has no images, they fall back to the row's ImageInfo.
    /// </summary>
    private void SelectionChangedCommandAction(TestListViewModel testListViewModel)
    {
        SelectedTestListViewModel = testListViewModel;
        if (testListViewModel == null || ProjectInfo == null) return;
        if(ProjectInfo.ImageInfoList.Count > 0)
        {
            foreach (var info in ProjectInfo.ImageInfoList.ReadOnlyInfos)
            {
                if (info.FullPath == testListViewModel.FullPath)
                {
                    ProjectInfo.ImageInfoList.SelectedImageInfo = info;
                    TestManagerMessenger.OnTestListChanged(info);
                    return;
                }
            }
            ProjectInfo.ImageInfoList.SelectedImageInfo = testListViewModel.ImageInfo;
            TestManagerMessenger.OnTestListChanged(testListViewModel.ImageInfo);
        }
        else
        {
            ProjectInfo.ImageInfoList.SelectedImageInfo = testListViewModel.ImageInfo;
            TestManagerMessenger.OnTestListChanged(testListViewModel.ImageInfo);
        }
    }

    public class TestListViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by every row; AddTestImage and the rebuild both increment it, so ClearIndex must
        /// run before a new list is built.
        /// </summary>
        public static long _index;

        public TestListViewModel(ImageInfo imageInfo)
        {
            // Rows are numbered from 1 in creation order since the last ClearIndex.
            Index = $"{_index += 1}";
            ImageInfo = imageInfo;
        }

        [Reactive] public string Index { get; private set; }
        [Reactive] public string Name { get; private set; }
        [Reactive] public string Labels { get; private set; }
        [Reactive] public string Group { get; private set; }
        [Reactive] public string Detected { get; private set; }
        [Reactive] public string Underkill { get; private set; }
        [Reactive] public string Overkill { get; private set; }
        public string FullPath { get; private set; }
        public ImageInfo ImageInfo { get; set; }

        /// <summary>
        /// An empty TrainGroup leaves Group as it was, which is null on a fresh row. With exactly
        /// one label the class name is shown through ClassInfoList.i2s. Otherwise the label count
        /// minus one is shown, so three labels show "2" and no labels show "-1". Underkill and
        /// Overkill are not set here.
        /// </summary>
        public void TestListViewModelUpdate(ImageInfo imageInfo)
        {
            if (imageInfo.TrainGroup != "")
            {
                Group = imageInfo.TrainGroup;
            }
            Name = Path.GetFileName(imageInfo.FullPath);
            FullPath = imageInfo.FullPath;
            if (imageInfo.LabelInfos.Count == 1)
            {
                // Dialog-loaded images carry a single label of class -1, so for them the lookup
                // uses key -1.
                Labels = ClassInfoList.i2s[imageInfo.LabelInfos.First().Class];
            }
            else
            {
                Labels = (imageInfo.LabelInfos.Count - 1).ToString();
            }
            Detected = imageInfo.Detected;
            ImageInfo = imageInfo;
        }

        public static void ClearIndex()
        {
            _index = 0;
        }
    }

    public TestImageListViewModel(ShellMessenger shellMessenger, TestManagerMessenger testManagerMessenger, IDialogService dialogService, ProjectInfo projectInfo, TestingService testingService, BackupData backupData)
    {
        ShellMessenger = shellMessenger;
        TestManagerMessenger = testManagerMessenger;
        DialogService = dialogService;
        ProjectInfo = projectInfo;
        TestingService = testingService;
        BackupData = backupData;

        TestingService.UpdatedImageInfoChanged += TestingService_UpdatedImageInfoChanged;
        ProjectInfo.ImageInfoList.Initialized += ProjectInfo_ImageInfoList_Initialized;
        TestManagerMessenger.TestPageListChanged += TestManagerMessenger_TestPageListChanged;

        FolderOpenCommand = ReactiveCommand.Create(FolderOpenCommandAction);
        ImageOpenCommand = ReactiveCommand.Create(ImageOpenCommandAction);
        DeleteCommand = ReactiveCommand.Create(DeleteCommandAction);

        SelectionChangedCommand = ReactiveCommand.Create<TestListViewModel>(SelectionChangedCommandAction);
    }

    void TestListViewModelsInit()
    {
        if (ProjectInfo == null) return;
        TestListViewModelMap.Clear();
        TestListViewModels.Clear();
        TestListViewModel.ClearIndex();

        // Rows are created and numbered in the project's image order before any are filled in.
        ProjectInfo.ImageInfoList.ReadOnlyInfos.ToList().ForEach(info => TestListViewModelMap[info.FullPath] = new(info));
        // The project's images are the test set until test images are loaded.
        ProjectInfo.TestImageInfos = ProjectInfo.ImageInfoList.ReadOnlyInfos.ToList();
        TestListViewModelsUpdate();
    }

    void TestListViewModelsUpdate()
    {
        if (ProjectInfo == null) return;
        // Each image is looked up with the Dictionary indexer, which throws KeyNotFoundException
        // for a missing path. The map was filled from the same list just before, so every path is
        // present here.
        ProjectInfo.ImageInfoList.ReadOnlyInfos.ToList().ForEach(info => TestListViewModelMap[info.FullPath].TestListViewModelUpdate(info));
        // A new collection replaces the old one, so rows added by AddTestImage, which never enter
        // the map, are dropped on the next rebuild.
        TestListViewModels = new(TestListViewModelMap.Values.ToList());
    }

    void TestManagerMessenger_TestPageListChanged(ImageInfo imageInfo)
    {
    }

    /// <summary>
    /// Takes the selected image out of the test images and the list; the file stays.
    /// </summary>
    private void DeleteCommandAction()
    {
        if (SelectedTestListViewModel is not { } row) return;

        // Every test image with the row's path is removed, while the list loses only this row
        // object.
        ProjectInfo.TestImageInfos.RemoveAll(info => info.FullPath == row.ImageInfo.FullPath);
        TestListViewModels.Remove(row);
        SelectedTestListViewModel = null;
    }

    private async void FolderOpenCommandAction()
    {
        // Folder picker with multi-select, opening at the last folder used for a test load.
        var selectedPaths = await DialogService.ShowOpenFolderDialog("", BackupData.LastLoadingTestPolderPath, true);
        if (selectedPaths is null ||
            selectedPaths.Length == 0)
            return;

        IEnumerable<FileInfo> GetTestableFiles(string path)
        {
            var directoryInfo = new DirectoryInfo(path);
            // Searches subfolders too, then keeps only .bmp and .png files, matched without regard
            // to case.
            IEnumerable<FileInfo> files = directoryInfo.GetFiles("*.*", SearchOption.AllDirectories);
            return files.Where(file => file.Extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
                                         file.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase));
        }

        // Only the first chosen folder is remembered, and it is saved before any file is read.
        BackupData.LastLoadingTestPolderPath = selectedPaths.First();
        BackupData.Save();
        // A folder load replaces the whole test set, including project images put there by the
        // rebuild, and restarts numbering at 1.
        ProjectInfo.TestImageInfos.Clear();
        TestListViewModel.ClearIndex();
        TestListViewModels.Clear();
        selectedPaths.ToList().ForEach(path => 
        {
            var testableFiles = GetTestableFiles(path);
            foreach (var testableFile in testableFiles)
            {
                var imageInfo = new ImageInfo
                {
                    FullPath = testableFile.FullName,
                    LabelInfos = new() { new LabelInfo { Class = -1 } },
                    TrainGroup = "None",
                };
                AddTestImage(imageInfo);
            }
        });
    }

    /// <summary>
    /// Adds the chosen BMP or PNG files to the test images, after those already loaded.
    /// </summary>
    private async void ImageOpenCommandAction()
    {
        var fileTypes = new List<FilePickerFileType>() { new FilePickerFileType("Image File (.bmp, .png)") { Patterns = new List<string> { "*.bmp", "*.png" } } };
        // Opens at the remembered test folder but does not change it, unlike a folder load.
        var selectedPaths = await DialogService.ShowOpenFileDialog("", BackupData.LastLoadingTestPolderPath, "", fileTypes, true);
        if (selectedPaths is null || selectedPaths.Length == 0)
            return;

        foreach (var path in selectedPaths)
        {
            // Like a folder load: one placeholder label of class -1 and the group "None".
            AddTestImage(new ImageInfo
            {
                FullPath = path,
                LabelInfos = new() { new LabelInfo { Class = -1 } },
                TrainGroup = "None",
            });
        }
    }

    /// <summary>
    /// The row is filled right after construction so its name and label column show at once; it is
    /// numbered by the shared counter after any existing rows.
    /// </summary>
    private void AddTestImage(ImageInfo imageInfo)
    {
        ProjectInfo.TestImageInfos.Add(imageInfo);
        var row = new TestListViewModel(imageInfo);
        row.TestListViewModelUpdate(imageInfo);
        TestListViewModels.Add(row);
    }

    /// <summary>
    /// Only the first row with a matching path is refreshed, and images not in the list are
    /// ignored. Detected is copied into every test image with that path. The row is then updated
    /// with the incoming object, which becomes its ImageInfo.
    /// </summary>
    void TestingService_UpdatedImageInfoChanged(ImageInfo imageInfo)
    {
        foreach (var testListViewModel in TestListViewModels)
        {
            if(testListViewModel.ImageInfo.FullPath == imageInfo.FullPath)
            {
                ProjectInfo.TestImageInfos.ForEach(x =>
                {
                    if (x.FullPath == imageInfo.FullPath)
                    {
                        x.Detected = imageInfo.Detected;
                    }
                });
                testListViewModel.TestListViewModelUpdate(imageInfo);
                return;
            }
        }
    }

    private void ProjectInfo_ImageInfoList_Initialized()
    {
        TestListViewModelsInit();
    }
}
