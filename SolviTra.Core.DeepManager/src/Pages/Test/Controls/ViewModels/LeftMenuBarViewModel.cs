/*
 * Backs the test page's left menu bar. Its commands either forward start, pause and stop requests
 * to TestManagerMessenger, load a model file through TestingService, or copy the test images to
 * disk. The copy runs on a background Task that takes one entry of ProjectInfo.TestImageInfos per
 * loop pass. That task shares ExportedImageIndex, ExportTime and the IsPaused/IsStopped flags with
 * the command that starts it. Test state changes raised by the messenger are mirrored into two
 * reactive flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Emgu.CV;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Text.RegularExpressions;
using System.Windows.Input;
using static SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels.TestClassesViewModel;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels
{
    public class LeftMenuBarViewModel : ViewModelBase
    {
        #region 멤버변수
        private ShellMessenger ShellMessenger;
        /// <summary>
        /// Status bar whose message is written both by model loading and by the export task.
        /// </summary>
        private StatusLeftBarViewModel StatusBarViewModel;
        #endregion
        #region 생성자
        /// <summary>
        /// Stores each injected service, builds the six commands and subscribes to
        /// TestStateChanged. The subscription is not removed in this class, so the messenger holds
        /// a reference to this view model for as long as the messenger lives.
        /// </summary>
        public LeftMenuBarViewModel(ShellMessenger shellMessenger,
            StatusLeftBarViewModel statusBarViewModel,
            TestManagerMessenger testManagerMessenger,
            IDialogService dialogService,
            TestingService testingService,
            ModelPackService modelPackService,
            ProjectInfo projectInfo,
            BackupData backupData)
        {
            ShellMessenger = shellMessenger;
            StatusBarViewModel = statusBarViewModel;
            TestManagerMessenger = testManagerMessenger;
            DialogService = dialogService;
            TestingService = testingService;
            ModelPackService = modelPackService;
            ProjectInfo = projectInfo;
            BackupData = backupData;

            // No canExecute is passed, so this class never disables any of these commands itself.
            TestModelAddCommand = ReactiveCommand.Create(TestModelAddCommandAction);
            TestStartOrPauseCommand = ReactiveCommand.Create(TestStartOrPauseCommandAction);
            TestStopCommand = ReactiveCommand.Create(TestStopCommandAction);
            TestExportCommand = ReactiveCommand.Create(TestExportCommandAction);
            TestComStartOrPauseCommand = ReactiveCommand.Create(TestComStartOrPauseCommandAction);
            TestComStopCommand = ReactiveCommand.Create(TestComStopCommandAction);
            TestManagerMessenger.TestStateChanged += TestManagerMessenger_TestStateChanged;
        }

        #endregion
        #region 프로퍼티
        private TestManagerMessenger TestManagerMessenger { get; }
        public ICommand TestModelAddCommand { get; }
        public ICommand TestStartOrPauseCommand { get; }
        public ICommand TestStopCommand { get; }
        public ICommand TestExportCommand { get; }
        public ICommand TestComStartOrPauseCommand { get; }
        public ICommand TestComStopCommand { get; }
        private IDialogService DialogService { get; }
        /// <summary>
        /// Set only from TestStateChanged. At most one of the two is true at a time, since one
        /// state cannot equal both Running and ComRunning.
        /// </summary>
        [Reactive] public bool IsTestingServiceRunning { get; set; }
        [Reactive] public bool IsComTestingServiceRunning { get; set; }
        private TestingService TestingService { get; }
        private ModelPackService ModelPackService { get; }
        private ProjectInfo ProjectInfo { get; }
        private BackupData BackupData { get; }

        #region export
        /// <summary>
        /// Null until the first export, and replaced by ExportStart only once it has completed.
        /// </summary>
        private Task ExportTask { get; set; }
        /// <summary>
        /// Both flags are polled by the export loop on each pass. IsStopped ends the loop, and
        /// IsPaused makes it sleep 500 ms before checking again.
        /// </summary>
        private bool IsPaused { get; set; }
        private bool IsStopped { get; set; }
        /// <summary>
        /// Index of the next entry in ProjectInfo.TestImageInfos to copy. After each copy it equals
        /// the number of entries taken so far.
        /// </summary>
        private int ExportedImageIndex { get; set; }
        private string ExportPath { get; set; }
        /// <summary>
        /// Timestamp in yyyyMMdd_HHmmss form, taken when the export command runs. It names the root
        /// folder and every per-class subfolder, so one run's files share a folder name.
        /// </summary>
        private string ExportTime {  get; set; }
        #endregion
        #endregion
        #region 메서드
        private async void TestModelAddCommandAction()
        {
            // Only .pt files are offered, and the dialog opens in the folder of the last model
            // that loaded.
            var result = await DialogService.ShowOpenFileDialog("", BackupData.LastLoadModelPath, "", fileTypes: new List<FilePickerFileType>() { new FilePickerFileType("Model File (.pt)") { Patterns = new List<string> { "*.pt" } } }, isMultiSelect: true);
            if (result is null || result.Length == 0) return;

            // Only the first selected file is loaded. The folder is remembered only when loading
            // succeeds (IsModelLoaded; ModelLoad itself returns true or throws), so the next
            // dialog opens where the last good model was. A file that is no model package of this
            // project throws: it is reported, and the program goes on.
            bool loaded;
            try { loaded = TestingService.ModelLoad(result.First()) && TestingService.IsModelLoaded; }
            catch (Exception ex)
            {
                LogHelper.Error($"LeftMenuBarViewModel.TestModelAddCommandAction(): {result.First()}", ex);
                loaded = false;
            }
            // Only the file name is shown, not the full path, whether or not the load succeeded.
            StatusBarViewModel.StatusBarMessage = loaded ? $"Model loaded: {Path.GetFileName(result.First())}" : $"Model not loaded: {Path.GetFileName(result.First())}";
            if (loaded)
            {
                BackupData.LastLoadModelPath = Path.GetDirectoryName(result.First());
                BackupData.Save();
            }
        }
        /// <summary>
        /// This and the three other start/stop actions only raise messenger events. The resulting
        /// state comes back through TestStateChanged.
        /// </summary>
        private void TestStartOrPauseCommandAction()
        {
            TestManagerMessenger.OnTestStartOrPauseCommandExecuted();
        }
        private void TestStopCommandAction()
        {
            TestManagerMessenger.OnTestStopCommandExecuted();
        }
        private void TestExportCommandAction()
        {
            // The index restarts at 0, so an export walks the test list from its first entry.
            ExportedImageIndex = 0;

            ExportTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            ExportPath = $@"D:\{ExportTime}";

            // Creates the run's root folder. Directory.CreateDirectory does nothing if the folder
            // already exists.
            Directory.CreateDirectory(ExportPath);

            ExportStart();
        }
        private void TestComStartOrPauseCommandAction()
        {
            TestManagerMessenger.OnTestComStartOrPauseCommandExecuted();
        }

        private void TestComStopCommandAction()
        {
            TestManagerMessenger.OnTestComStopCommandExecuted();
        }

        /// <summary>
        /// Returns false and starts nothing while an earlier export is still running.
        /// </summary>
        private bool ExportStart()
        {
            // A completed task, whether finished or faulted, may be replaced. A task still running
            // blocks a second one.
            if (ExportTask is null || ExportTask.IsCompleted)
            {
                // The task is created cold and started only after the flags are cleared, so the
                // new loop never sees IsStopped still true from the previous run.
                ExportTask = new Task(ExportTaskAction);
                IsPaused = false;
                IsStopped = false;
                ExportTask.Start();
                
                    return true;
            }
            return false;
        }

        private void ExportTaskAction()
        {
            while (!IsStopped)
            {
                if (IsPaused)
                {
                    Thread.Sleep(500);
                    continue;
                }

                try
                {
                    // Post-increment: on the third pass, entry 2 is read and the index becomes 3,
                    // so the index always counts entries taken.
                    var imageinfo = ProjectInfo.TestImageInfos[ExportedImageIndex++];
                    // The folder class is the name of the directory holding the image. For
                    // C:\data\cat\001.bmp it is cat.
                    string className = Path.GetFileName(Path.GetDirectoryName(imageinfo.FullPath));
                    // Group 1 is the text before the first opening parenthesis, so Detected
                    // dog(0.93) gives dog. Without a parenthesis the match fails, group 1 is
                    // empty, and the file lands directly in the timestamp folder.
                    Match match = Regex.Match(imageinfo.Detected, @"^(.*?)\(");
                    // Files are grouped first by the image's folder class, then by run, then by
                    // the detected label.
                    string classPath = $@"D:\{className}\{ExportTime}\{match.Groups[1].Value}";
                    Directory.CreateDirectory(classPath);

                    // The whole Detected text, parentheses included, is appended to the original
                    // name with a .png extension: 001 and dog(0.93) give 001dog(0.93).png.
                    // File.Copy writes the source bytes unchanged.
                    string fileName = Path.GetFileNameWithoutExtension(imageinfo.FullPath)+ imageinfo.Detected + ".png" ;
                    string destPath = Path.Combine(classPath, fileName);
                    // Passing true makes File.Copy replace an existing file of the same name
                    // instead of throwing.
                    File.Copy(imageinfo.FullPath, destPath, true);

                    var allCount = ProjectInfo.TestImageInfos.Count;
                    var exportedCount = ExportedImageIndex;
                    // The cast to float comes before the division, so the integer division of 3 by
                    // 8 does not give 0. Those numbers give 37.5%.
                    var progress = (float)exportedCount / allCount * 100 ;
                    StatusBarViewModel.StatusBarMessage = $"Exporting...({exportedCount}/{allCount}) [{progress:0.0}%]";
                    // Equality is enough here because the index grows by exactly one per
                    // successful pass. The loop then exits at its next IsStopped check.
                    if (exportedCount == allCount)
                    {
                        StatusBarViewModel.StatusBarMessage = $"Export Finish! ({exportedCount}/{allCount}) [100.0%]";
                        IsStopped = true;
                    }
                }                                                 
                catch (Exception ex)
                {
                    // Nothing awaits this task, so a failed copy, or an empty test list, ends the
                    // export here and is shown instead of being thrown.
                    LogHelper.Error("LeftMenuBarViewModel.ExportTaskAction()", ex);
                    StatusBarViewModel.StatusBarMessage = $"Export failed: {ex.Message}";
                    IsStopped = true;
                }


            }
        }

        /// <summary>
        /// Called on every state change, which clears whichever flag no longer applies.
        /// </summary>
        private void TestManagerMessenger_TestStateChanged(TestingService.TestingState testingState)
        {
            IsTestingServiceRunning = (testingState == TestingService.TestingState.Running);
            IsComTestingServiceRunning = (testingState == TestingService.TestingState.ComRunning);
        }
        #endregion

        #region Delegate
        /// <summary>
        /// Delegate factory taking only the messenger. The other constructor arguments are not part
        /// of its signature.
        /// </summary>
        public delegate LeftMenuBarViewModel Factory(TestManagerMessenger testManagerMessenger);
        #endregion
    }
}
