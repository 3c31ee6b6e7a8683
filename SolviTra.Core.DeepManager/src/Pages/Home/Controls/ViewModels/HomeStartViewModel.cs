using System;
using System.Linq;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.Infrastructure.Helpers;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels {
    /// <summary>
    /// Starts new projects or opens an existing project file, then tells the shell which model is
    /// active.
    /// </summary>
    public class HomeStartViewModel : ViewModelBase {
        private ShellMessenger ShellMessenger { get; }
	    private IDialogService DialogService { get; }
        private BackupData BackupData { get; }
	    private ProjectInfo ProjectInfo { get; set; }
        private HomeManagerMessenger HomeManagerMessenger { get; }
        public ICommand ProjectOpenCommand { get; }
        public ICommand ClassificationStartCommand { get; }
        public ICommand ObjectDetectionStartCommand { get; }
        public ICommand SegmentationStartCommand { get; }
        public delegate HomeStartViewModel Factory(HomeManagerMessenger homeManagerMessenger);

        public HomeStartViewModel(
	        ShellMessenger shellMessenger,
	        IDialogService dialogService,
            BackupData backupData,
            ProjectInfo projectInfo,
	        HomeManagerMessenger homeManagerMessenger
            ) {
	        ShellMessenger = shellMessenger;
	        DialogService = dialogService;
            BackupData = backupData;
            ProjectInfo = projectInfo;
            this.HomeManagerMessenger = homeManagerMessenger;

            ProjectOpenCommand = ReactiveUI.ReactiveCommand.Create(ProjectOpenCommandAction);
            ClassificationStartCommand = ReactiveUI.ReactiveCommand.Create(ClassificationStartCommandAction);
            ObjectDetectionStartCommand = ReactiveUI.ReactiveCommand.Create(ObjectDetectionStartCommandAction);
            SegmentationStartCommand = ReactiveUI.ReactiveCommand.Create(SegmentationStartCommandAction);
        }
        
		#region Command Action

		/// <summary>
		/// Async void, so an exception after the await is not returned to the command.
		/// </summary>
		private async void ProjectOpenCommandAction() {
            var selectedPaths = await DialogService.ShowOpenFileDialog("", BackupData.LastLoadingDirPath, "",
                new System.Collections.Generic.List<FilePickerFileType> {
                    new FilePickerFileType("Project File (.json)"){
                        Patterns = new System.Collections.Generic.List<string>{"*.json"}
                    }
                }, true);
            // A cancelled dialog returns null or an empty array; both end here with nothing
            // loaded.
            if (selectedPaths == null || selectedPaths.Length == 0) return;
            
            if (ProjectInfo == null) return;
            
            // Only the first path is used even though the dialog allows several.
            if (ProjectInfo.Load(selectedPaths.First())) {
                BackupData.ProjectLoad(ProjectInfo);
                ShellMessenger.OnModelChange(ProjectInfo);
            }
        }
        /// <summary>
        /// Overwrites the shared ProjectInfo in place, so every holder of that instance sees the
        /// new classification project.
        /// </summary>
        private void ClassificationStartCommandAction() {
	        // 실제 폼 오픈 과정 이전에 미리 프로젝트 정보를 만들어두어 Hdr화면에서 바로 사용할 수 있도록
            // A project saved there before is kept: the new one takes the next free name.
            ProjectInfo.LoadedProjectPath = FileHelper.FreePath(@"D:\new_Classification.json");
            ProjectInfo.ModelName = "Test Model (AlexNet)";
            ProjectInfo.ModelType = "AlexNet";
            ProjectInfo.DeepType = "Classification";
            ProjectInfo.ClassesInfoList.Clear();
            ProjectInfo.ImageInfoList.Clear();

            ProjectInfo.EDeepType = DeepType.Classification;
            // Saves before loading so the load reads the file just written at LoadedProjectPath.
            ProjectInfo.Save();
            ProjectInfo.Load(ProjectInfo.LoadedProjectPath);
            ShellMessenger.OnModelChange(ProjectInfo);

        }
        /// <summary>
        /// Like the segmentation start: an in-memory detection project, which Ctrl+S saves and
        /// ProjectInfo.Load reads back. No detection network exists, so the model type is left
        /// empty.
        /// </summary>
        private void ObjectDetectionStartCommandAction() {
            // A project saved there before is kept: the new one takes the next free name.
            ProjectInfo.LoadedProjectPath = FileHelper.FreePath(@"D:\new_detection.json");
            ProjectInfo.ModelName = "Test Model";
            ProjectInfo.ModelType = string.Empty;
            ProjectInfo.DeepType = "Detection";
            // As Load does: the class list starts with "-" and is joined with the image list
            // (classes first), so added classes get ids 0, 1... and the count maps fit them.
            ProjectInfo.ClassesInfoList.Init(ProjectInfo.ImageInfoList, [new ClassInfo { Name = "-", Color = "#000000" }]);
            ProjectInfo.ImageInfoList.Init([], ProjectInfo.ClassesInfoList);
            ProjectInfo.InitMap();
            ProjectInfo.EDeepType = DeepType.Detection;

            ShellMessenger.OnModelChange(ProjectInfo);
        }
        /// <summary>
        /// Unlike the classification start, this neither saves nor reloads; it calls InitMap and
        /// notifies the shell with the in-memory state.
        /// </summary>
        private void SegmentationStartCommandAction() {
            // 실제 폼 오픈 과정 이전에 미리 프로젝트 정보를 만들어두어 Hdr화면에서 바로 사용할 수 있도록
            // A project saved there before is kept: the new one takes the next free name.
            ProjectInfo.LoadedProjectPath = FileHelper.FreePath(@"D:\new_segmentation.json");
            ProjectInfo.ModelName = "Test Model (ResUNet)";
            ProjectInfo.ModelType = "ResUNet";
            ProjectInfo.DeepType = "Segmentation";
            // As Load does: the class list starts with "-" and is joined with the image list
            // (classes first), so added classes get ids 0, 1... and the count maps fit them.
            ProjectInfo.ClassesInfoList.Init(ProjectInfo.ImageInfoList, [new ClassInfo { Name = "-", Color = "#000000" }]);
            ProjectInfo.ImageInfoList.Init([], ProjectInfo.ClassesInfoList);
            ProjectInfo.InitMap();
            ProjectInfo.EDeepType = DeepType.Segmentation;

            ShellMessenger.OnModelChange(ProjectInfo);
        }
		#endregion

	}
}
