/*
 * Drives the top-level window. It starts on the splash view, runs start-up work on a worker thread
 * when the window opens, and then sets CurrentViewModel to the home page; later the messenger's
 * HomeOpen and ModelChanged events switch it between the home page and the main window. Closing
 * the window goes through a confirmation dialog, and confirming it, or a termination request,
 * swaps ClosingCommand for one that does nothing before ClosingRequested is raised. Hotkey
 * commands act only while the main window is current, and they route by MainWindowViewModel's page
 * flags, mostly by raising ShellMessenger events for the pages.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Avalonia.Infrastructure.Common;
using System.Reactive.Disposables;
using System.Threading;
using ReactiveUI.Fody.Helpers;
using Application = Avalonia.Application;
using Avalonia;
using SolviTra.Avalonia.Infrastructure.Common.Shells.ViewModels;
using System.Windows.Input;
using System.Windows;
using ReactiveUI;
using Avalonia.Controls.ApplicationLifetimes;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Data;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.ViewModels;
using SolviTra.Avalonia.Infrastructure.Common.Services;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.DeepManager.Shell.Controls.ViewModels
{
    public class ShellViewModel : ViewModelBase, IDefaultShellViewModel
    {
        public ShellViewModel(IDialogService dialogService
                              , SplashViewModel splashViewModel
                              , StatusLeftBarViewModel statusLeftBarViewModel
                              , MainWindowViewModel mainWindowViewModel
                              , HomePageViewModel homePageViewModel
                              , HomeViewModel homeViewModel
                              , TitleBarViewModel titleBarViewModel
                              , IAppTerminationService appTerminationService
                              , ShellMessenger shellMessenger
                              , BackupData backupData
                              , ProjectInfo projectInfo)
        {
            DialogService = dialogService;
            this.SplashViewModel = splashViewModel;
            this.StatusLeftBarViewModel = statusLeftBarViewModel;
            this.MainWindowViewModel = mainWindowViewModel;
            this.HomePageViewModel = homePageViewModel;
            this.HomeViewModel = homeViewModel;
            this.TitleBarViewModel = titleBarViewModel;
            AppTerminationService = appTerminationService;
            this.ShellMessenger = shellMessenger;
            BackupData = backupData;
            ProjectInfo = projectInfo;
            // The splash view comes first; OpenedCommandAction replaces it when start-up ends.
            CurrentViewModel = SplashViewModel;

            OpenedCommand = ReactiveCommand.Create(OpenedCommandAction);
            ClosingCommand = ReactiveCommand.Create(ClosingCommandAction);
            HotKeyImageRedViewCommand = ReactiveCommand.Create(HotKeyImageRedViewCommandAction);
            HotKeyImageGreenViewCommand = ReactiveCommand.Create(HotKeyImageGreenViewCommandAction);
            HotKeyImageBlueViewCommand = ReactiveCommand.Create(HotKeyImageBlueViewCommandAction);
            HotKeySaveCommand = ReactiveCommand.Create(HotKeySaveCommandAction);
            HotKeyFitImageCommand = ReactiveCommand.Create(HotKeyFitImageCommandAction);
            HotKeyAddPolygonCommand = ReactiveCommand.Create(HotKeyAddPolygonCommandAction);
            HotKeyAddRectCommand = ReactiveCommand.Create(HotKeyAddRectCommandAction);
            HotKeyTestedLabelViewCommand = ReactiveCommand.Create(HotKeyTestedLabelViewCommandAction);
            HotKeyAddEllipseCommand = ReactiveCommand.Create(HotKeyAddEllipseCommandAction);
            HotKeyLastProjectLoadCommand = ReactiveCommand.Create(HotKeyLastProjectLoadCommandAction);

            // A termination request skips the exit dialog, and the two messenger events are the
            // only way CurrentViewModel changes after start-up.
            AppTerminationService.TerminationRequested += AppTerminationService_TerminationRequested;
            ShellMessenger.HomeOpen += ShellMessenger_HomeOpen;
            ShellMessenger.ModelChanged += ShellMessenger_ModelChanged;
        }

        public IDialogService DialogService { get; }

        private SplashViewModel SplashViewModel { get; }
        private StatusLeftBarViewModel StatusLeftBarViewModel { get; }
        private MainWindowViewModel MainWindowViewModel { get; }
        private HomePageViewModel HomePageViewModel { get; }
        private HomeViewModel HomeViewModel { get; }
        private TitleBarViewModel TitleBarViewModel { get; }
        private ShellMessenger ShellMessenger { get; }
        private IAppTerminationService AppTerminationService { get; }
        private BackupData BackupData { get; }
        private ProjectInfo ProjectInfo { get; }

        public ICommand OpenedCommand { get; }
        public ICommand HotKeyImageRedViewCommand { get; } 
        public ICommand HotKeyImageGreenViewCommand { get; } 
        public ICommand HotKeyImageBlueViewCommand { get; }
        public ICommand HotKeySaveCommand { get; }
        public ICommand HotKeyFitImageCommand { get; }
        public ICommand HotKeyAddPolygonCommand { get; }
        public ICommand HotKeyAddRectCommand { get; }
        public ICommand HotKeyTestedLabelViewCommand { get; }
        public ICommand HotKeyAddEllipseCommand { get; }
        public ICommand HotKeyLastProjectLoadCommand { get; }

        [Reactive]
        public ICommand ClosingCommand { get; private set; }
        [Reactive]
        public ViewModelBase CurrentViewModel { get; set; }

        public delegate void ClosingRequestedEventHandler();
        /// <summary>
        /// This is raised only after ClosingCommand has been replaced. Closing the window itself is
        /// left to whoever subscribes.
        /// </summary>
        public event ClosingRequestedEventHandler ClosingRequested;

        /// <summary>
        /// async void, so a failed warm-up is caught and logged here instead of ending the
        /// process; the loading and the home page follow either way. The splash properties are
        /// set from the worker thread inside Task.Run.
        /// </summary>
        private async void OpenedCommandAction()
        {
            // The messenger is told the program opened before any of the background work starts.
            ShellMessenger.OnProgramOpened();
            await Task.Run(() =>
            {
                SplashViewModel.CurrentTaskString = "Initialize";

                SplashViewModel.DetailString = "Model Warming Up";
                try
                {
                    // Only the constructor runs, because the instance is not kept. If it throws,
                    // the exception is logged and start-up continues with the config loading.
                    WarmingUpService warmingUpService = new WarmingUpService(SplashViewModel, "CUDA");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Model warming up failed", ex);
                }

                SplashViewModel.CurrentTaskString = "Config Loading";

                SplashViewModel.DetailString = "BackupData Loading";
                // This adds 5 to whatever percentage the warm-up left behind, and the value is
                // then set to 100 once loading ends.
                SplashViewModel.CurrentProgressPercent += 5;
                BackupData.Load();

                SplashViewModel.CurrentTaskString = "Initialize Finish";
                SplashViewModel.CurrentProgressPercent = 100;
                // This holds the splash at 100% for one second before the home page replaces it.
                Thread.Sleep(1000);
            });


            // This runs only after the awaited task completes, so the home page appears after
            // BackupData has loaded.
            CurrentViewModel = HomePageViewModel;
        }
        /// <summary>
        /// This is installed as ClosingCommand once closing is confirmed, so the close that follows
        /// no longer opens the exit dialog.
        /// </summary>
        private void ClosedCommandAction()
        {
        }
        /// <summary>
        /// The three colour hotkeys share this toggle. Pressing the same colour twice goes back to
        /// All, and another colour switches straight to it. Starting from All: Green gives Green,
        /// Green again gives All, then Red gives Red, and Blue gives Blue.
        /// </summary>
        private ChannelType _beforeChannelType = ChannelType.All;
        private void HotKeyImageGreenViewCommandAction()
        {
            if(CurrentViewModel == MainWindowViewModel)
            {
                if(MainWindowViewModel.IsDataSetPageSelected)
                {
                    _beforeChannelType = _beforeChannelType == ChannelType.Green ? ChannelType.All : ChannelType.Green;
                    ShellMessenger.OnDataSetPageHotKeyImageViewColorChanged(_beforeChannelType);
                }
            }
        }

        private void HotKeyImageBlueViewCommandAction()
        {
            if (CurrentViewModel == MainWindowViewModel)
            {
                if(MainWindowViewModel.IsDataSetPageSelected)
                {
                    _beforeChannelType = _beforeChannelType == ChannelType.Blue ? ChannelType.All : ChannelType.Blue;
                    ShellMessenger.OnDataSetPageHotKeyImageViewColorChanged(_beforeChannelType);
                }
            }
        }

        private void HotKeyImageRedViewCommandAction()
        {
            if (CurrentViewModel == MainWindowViewModel)
            {
                if(MainWindowViewModel.IsDataSetPageSelected)
                {
                    _beforeChannelType = _beforeChannelType == ChannelType.Red ? ChannelType.All : ChannelType.Red;
                    ShellMessenger.OnDataSetPageHotKeyImageViewColorChanged(_beforeChannelType);
                }
            }
        }

        private async void ClosingCommandAction()
        {
            // The dialog is awaited and offers two choices; the one the user picked comes back
            // under "Selected" in OutputMap.
            var selectionBoxRes = await DialogService.Show(
                    typeof(SelectionBoxViewModel),
                    new Dictionary<string, object>()
                    {
                        { "Title", "프로그램 종료" },
                        { "Message", "종료 혹은 취소" },
                        { "Selections", new List<SelectionBoxViewModel.SelectionShape>()
                                            {
                                                new SelectionBoxViewModel.SelectionShape(){Text = "Exit", IconValue = "fa-solid fa-power-off"},
                                                new SelectionBoxViewModel.SelectionShape(){Text = "Cancel", IconValue = "fa-solid fa-ban"}
                                            }
                        }
                    });
            // The window closes only on an OK result with "Exit" selected. Cancel, or a result
            // that is not OK, leaves ClosingCommand unchanged, so the next close asks again.
            if (selectionBoxRes.Type == IDialogResult.ResultType.OK)
            {

                string selected = selectionBoxRes.OutputMap["Selected"] as string;
                if (selected is not null && selected == "Exit")
                {
                    // The command is replaced before the event is raised, so the close that
                    // follows runs the empty action instead of showing this dialog again.
                    ClosingCommand = ReactiveCommand.Create(ClosedCommandAction);
                    ClosingRequested?.Invoke();
                }
            }
        }

        /// <summary>
        /// A termination request uses the same replace-then-raise order but skips the confirmation
        /// dialog.
        /// </summary>
        private void AppTerminationService_TerminationRequested()
        {
            ClosingCommand = ReactiveCommand.Create(ClosedCommandAction);
            ClosingRequested?.Invoke();

        }

        private void ShellMessenger_HomeOpen()
        {
            CurrentViewModel = this.HomePageViewModel;
        }

        /// <summary>
        /// The same ModelChanged event also updates the model text in MainWindowViewModel through
        /// its own handler.
        /// </summary>
        private void ShellMessenger_ModelChanged(ProjectInfo model)
        {
            CurrentViewModel = this.MainWindowViewModel;
        }

        /// <summary>
        /// The data set and test pages get their own fit events, and the train page and the
        /// settings state ignore the key.
        /// </summary>
        private void HotKeyFitImageCommandAction()
        {
            if (CurrentViewModel == MainWindowViewModel)
            {
                if (MainWindowViewModel.IsDataSetPageSelected)
                {
                    ShellMessenger.OnDataSetPageHotKeyFitImageClicked();
                }
                else if(MainWindowViewModel.IsTestPageSelected)
                {
                    ShellMessenger.OnTestPageHotKeyFitImageClicked();
                }
            }
        }

        private void HotKeySaveCommandAction()
        {
            if (CurrentViewModel == MainWindowViewModel)
            {
                if (MainWindowViewModel.IsDataSetPageSelected)
                {
                    // Saving calls ProjectInfo directly instead of going through the messenger.
                    // StatusLeftBarViewModel shows the saving and saved messages from
                    // ProjectInfo's events.
                    ProjectInfo?.Save();
                }
            }
        }

        private void HotKeyAddPolygonCommandAction()
        {
            if (CurrentViewModel == MainWindowViewModel)
            {
                if (MainWindowViewModel.IsDataSetPageSelected)
                {
                    // All three shape hotkeys use one messenger method and differ only in the
                    // NodeShape passed.
                    ShellMessenger.OnDataSetPageHotKeyNodeClicked(ShellMessenger.NodeShape.Polygon);
                }
            }
        }

        private void HotKeyAddRectCommandAction()
        {
            if (CurrentViewModel == MainWindowViewModel)
            {
                if(MainWindowViewModel.IsDataSetPageSelected) {
                    ShellMessenger.OnDataSetPageHotKeyNodeClicked(ShellMessenger.NodeShape.Rect);
                }
            }
        }

        private void HotKeyTestedLabelViewCommandAction()
        {
            if(CurrentViewModel == MainWindowViewModel)
            {
                if (MainWindowViewModel.IsDataSetPageSelected)
                {
                    // As with fit, the data set and test pages each get their own event, and other
                    // page states do nothing.
                    ShellMessenger.OnDataSetPageHotKeyTestedLabelClicked();
                } 
                else if(MainWindowViewModel.IsTestPageSelected)
                {
                    ShellMessenger.OnTestPageHotKeyTestedLabelClicked();
                }
            }
        }

        private void HotKeyAddEllipseCommandAction()
        {
            if(CurrentViewModel == MainWindowViewModel)
            {
                if(MainWindowViewModel.IsDataSetPageSelected)
                {
                    ShellMessenger.OnDataSetPageHotKeyNodeClicked(ShellMessenger.NodeShape.Ellipse);
                }
            }
        }

        /// <summary>
        /// Reloads from ProjectInfo.LoadedProjectPath. Only the "Open" choice confirms; Cancel,
        /// or a result that is not OK, leaves the project as it is.
        /// </summary>
        private async void HotKeyLastProjectLoadCommandAction()
        {
            if (CurrentViewModel == MainWindowViewModel)
            {
                if (MainWindowViewModel.IsDataSetPageSelected)
                {
                    var selectionBoxRes = await DialogService.Show(
                    typeof(SelectionBoxViewModel),
                    new Dictionary<string, object>()
                    {
                        { "Title", "마지막 저장된 프로젝트 열기" },
                        { "Message", "열기 or 취소" },
                        { "Selections", new List<SelectionBoxViewModel.SelectionShape>()
                                            {
                                                new SelectionBoxViewModel.SelectionShape(){Text = "Open", IconValue = "mdi-open-in-app"},
                                                new SelectionBoxViewModel.SelectionShape(){Text = "Cancel", IconValue = "fa-solid fa-ban"}
                                            }
                        }
                    });
                    if(selectionBoxRes.Type == IDialogResult.ResultType.OK
                       && selectionBoxRes.OutputMap["Selected"] as string == "Open")
                    {
                        // The rest runs only if Load returns true; on false, no status message is
                        // shown and the model is not changed.
                        if (ProjectInfo.Load(ProjectInfo.LoadedProjectPath))
                        {
                            // The "`" key text and the two messages come before and after the
                            // reload steps.
                            StatusLeftBarViewModel.KeyMessage("`", "마지막 저장된 프로젝트 열기 시작");
                            // The order is InitMap, then saving the backup, and then
                            // OnModelChange. That last call makes the shell show the main window
                            // and refreshes the model name and type there.
                            ProjectInfo.InitMap();
                            BackupData.Save();
                            ShellMessenger.OnModelChange(ProjectInfo);
                            StatusLeftBarViewModel.KeyMessage("`", "마지막 저장된 프로젝트 열기 완료");
                        }
                    }
                }
            }
        }
    }
}
