/*
 * Holds the state of the main window: three flags that pick which page is shown, and the model
 * name and type of the loaded project. The four show commands and the messenger's PageChanged
 * event each set the flags so that at most one is true; the settings command clears all three.
 * ModelChanged from the messenger replaces the model text. The page and status-bar view models
 * come in through the constructor and are exposed for binding, and ShellViewModel reads
 * IsDataSetPageSelected and IsTestPageSelected to decide where a hotkey goes.
 */
using System;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Avalonia.Infrastructure.Common;
using System.Reactive.Disposables;
using ReactiveUI.Fody.Helpers;
using Application = Avalonia.Application;
using Avalonia;
using SolviTra.Avalonia.Infrastructure.Common.Shells.ViewModels;
using System.Windows.Input;
using System.Windows;
using ReactiveUI;
using SolviTra.Avalonia.Infrastructure.Common.Services;
using Avalonia.Controls.ApplicationLifetimes;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Data;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels;
using SolviTra.Avalonia.Infrastructure.Common.Inputs;

namespace SolviTra.Core.DeepManager.Shell.Controls.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        [Reactive]
        public bool IsDataSetPageSelected { get; set; }
        [Reactive]
        public bool IsTrainPageSelected { get; set; }
        [Reactive]
        public bool IsTestPageSelected { get; set; }
        [Reactive]
        public string ModelName { get; set; }
        [Reactive]
        public string DeepType { get; set; }

        public MainWindowViewModel(IDialogService dialogService, DataSetPageViewModel dataSetPageViewModel
                                   , TrainPageViewModel trainPageViewModel
                                   , TestPageViewModel testPageViewModel
                                   , StatusLeftBarViewModel statusBarViewModel
                                   , StatusRightBarViewModel statusRightBarViewModel
                                   , ShellMessenger shellMessenger
                                   , ProjectInfo projectInfo
                                   , BackupData backupData)
        {
            // The window opens on the data set page, the same state that
            // ShowDataSetPageCommandAction sets.
            IsDataSetPageSelected = true;
            IsTrainPageSelected = false;
            IsTestPageSelected = false;

            // These two texts are shown until the first ModelChanged replaces both of them.
            ModelName = "ModelName";
            DeepType = "Classification";

            DialogService = dialogService;
            DataSetPageViewModel = dataSetPageViewModel;
            TrainPageViewModel = trainPageViewModel;
            TestPageViewModel = testPageViewModel;
            StatusBarViewModel = statusBarViewModel;
            this.StatusRightBarViewModel = statusRightBarViewModel;
            this.ShellMessenger = shellMessenger;
            ProjectInfo = projectInfo;
            BackupData = backupData;

            // None of the commands is given a canExecute observable, so each one can always run.
            ShowDataSetPageCommand = ReactiveCommand.Create(ShowDataSetPageCommandAction);
            ShowTrainPageCommand = ReactiveCommand.Create(ShowTrainPageCommandAction);
            ShowTestPageCommand = ReactiveCommand.Create(ShowTestPageCommandAction);
            ShowSettingPageCommand = ReactiveCommand.Create(ShowSettingPageCommandAction);
            KeyDownCommand = ReactiveCommand.Create<KeyEventArgs>(KeyDownCommandAction);

            // These events let other code switch the page and refresh the model text without going
            // through the view. An example is the shell's last-project reload, which raises
            // ModelChanged.
            ShellMessenger.ModelChanged += ShellMessenger_ModelChanged;
            ShellMessenger.PageChanged += ShellMessenger_PageChanged;
        }

        public IDialogService DialogService { get; }
        public ICommand ShowDataSetPageCommand { get; }
        public ICommand ShowTrainPageCommand { get; }
        public ICommand ShowTestPageCommand { get; }
        public ICommand ShowSettingPageCommand { get; }
        /// <summary>
        /// Bound to the view's KeyDown (through AvaloniaInputEventArgsConverter).
        /// </summary>
        public ICommand KeyDownCommand { get; }

        public DataSetPageViewModel DataSetPageViewModel { get; }
        public TrainPageViewModel TrainPageViewModel { get; }
        public TestPageViewModel TestPageViewModel { get; }
        public StatusLeftBarViewModel StatusBarViewModel { get; }
        public StatusRightBarViewModel StatusRightBarViewModel { get; }
        public ProjectInfo ProjectInfo { get; }
        public BackupData BackupData { get; }
        /// <summary>
        /// This is kept only so that the constructor can subscribe to the messenger.
        /// </summary>
        private ShellMessenger ShellMessenger { get; }

        private void ShowDataSetPageCommandAction()
        {
            IsDataSetPageSelected = true;
            IsTrainPageSelected = false;
            IsTestPageSelected = false;
        }
        
        private void ShowTrainPageCommandAction()
        {
            IsDataSetPageSelected = false;
            IsTrainPageSelected = true;
            IsTestPageSelected = false;
        }
        
        private void ShowTestPageCommandAction()
        {
            IsDataSetPageSelected = false;
            IsTrainPageSelected = false;
            IsTestPageSelected = true;
        }

        /// <summary>
        /// With every flag false, no page is selected, so ShellViewModel's hotkey handlers find
        /// neither of the pages they check and do nothing.
        /// </summary>
        private void ShowSettingPageCommandAction()
        {
            IsDataSetPageSelected = false;
            IsTrainPageSelected = false;
            IsTestPageSelected = false;
        }

        /// <summary>
        /// Does nothing: the hotkeys reach the pages through the shell window's key bindings
        /// (ShellViewModel), and the pages bind their own KeyDown.
        /// </summary>
        private void KeyDownCommandAction(KeyEventArgs e)
        {
        }

        private void ShellMessenger_ModelChanged(ProjectInfo model)
        {
            // Only the name gets a prefix. A model named "Net1" shows as "Model: Net1", while
            // DeepType is copied as it is.
            ModelName = "Model: " + model.ModelName;
            DeepType = model.DeepType;
        }

        private void ShellMessenger_PageChanged(ShellMessenger.Page page)
        {
            // This routes a messenger request to the same action the matching button runs. Any
            // other Page value throws NotImplementedException, so only these three pages can be
            // requested this way.
            switch (page)
            {
                case ShellMessenger.Page.DataSet:
                    ShowDataSetPageCommandAction();
                    break;
                case ShellMessenger.Page.Train:
                    ShowTrainPageCommandAction();
                    break;
                case ShellMessenger.Page.Test:
                    ShowTestPageCommandAction();
                    break;
                default:
                    throw new NotImplementedException("");
            }
        }
    }
}
