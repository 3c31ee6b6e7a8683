/*
 * Shows a key label and a message in the left status bar. ProjectInfo's saving, saved and loaded
 * events, and the label-image event of its image list, each write a fixed message through
 * KeyMessage. ShellViewModel also calls KeyMessage directly before and after reloading the last
 * project.
 */
using System.Reactive.Disposables;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using System.Windows;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.NN.Data;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Infomation;
using System.IO;

namespace SolviTra.Core.DeepManager.Shell.Controls.ViewModels
{
    public class StatusLeftBarViewModel : ViewModelBase
    {
        [Reactive]
        public string StatusBarMessage { get; set; }
        [Reactive]
        public string KeyInputMessage { get; set; }

        public StatusLeftBarViewModel(ShellMessenger shellMessenger
                                      , ProjectInfo projectInfo)
        {
            StatusBarMessage = string.Empty;
            KeyInputMessage = string.Empty;
            ShellMessenger = shellMessenger;
            ProjectInfo = projectInfo;

            // The handlers are attached in the constructor, so projectInfo and its ImageInfoList
            // must already exist when this runs.
            ProjectInfo.ProjectSaving += ProjectInfo_ProjectSaving;
            ProjectInfo.ProjectSaved += ProjectInfo_ProjectSaved;
            ProjectInfo.ProjectLoaded += ProjectInfo_ProjectLoaded;
            ProjectInfo.ImageInfoList.LabelImageSaved += ProjectInfo_ImageInfoList_LabelImageSaved;
        }

        private ShellMessenger ShellMessenger { get; set; }
        private ProjectInfo ProjectInfo { get; }

        /// <summary>
        /// Both texts are replaced together. Passing "" as the key clears the key label, as the
        /// loaded and label-image handlers do.
        /// </summary>
        public void KeyMessage(string key, string message)
        {
            KeyInputMessage = key;
            StatusBarMessage = message;
        }

        private void ProjectInfo_ProjectSaving()
        {
            KeyMessage("Ctrl + S", "Project 저장중...");
        }
        private void ProjectInfo_ProjectSaved()
        {
            KeyMessage("Ctrl + S", "Project 저장 완료");
        }
        private void ProjectInfo_ProjectLoaded()
        {
            KeyMessage("", "Project 열기 완료");             
        }

        private void ProjectInfo_ImageInfoList_LabelImageSaved(string fileFullName)
        {
            // Only the file name without its folder or extension is shown: "labels/img01.png"
            // gives "Label Image 업데이트 완료 (img01)".
            KeyMessage("", "Label Image 업데이트 완료 (" + Path.GetFileNameWithoutExtension(fileFullName) + ")");
        }
    }
}
