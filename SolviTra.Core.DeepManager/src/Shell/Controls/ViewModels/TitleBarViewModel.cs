/*
 * Backs a custom title bar. Pointer commands drag the window, while buttons or a double tap
 * minimize it, toggle maximize, close it, open settings or go home. Every window action goes to
 * _window, which starts as a freshly constructed Window and is swapped for the active taskbar
 * window or the main window when the messenger raises ProgramOpened. A press starts a drag, each
 * move shifts the window by the pointer's travel since the last event, and release or double tap
 * ends it. IsWindowMaximizing and ToolTipText are kept in step with the window state, so the
 * button shows the action it will perform.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Avalonia.Infrastructure.Common.Inputs;
using SolviTra.Core.DeepManager.Pages.Setting.Dialogs.ViewModels;
using Window = Avalonia.Controls.Window;

namespace SolviTra.Core.DeepManager.Shell.Controls.ViewModels
{
    public class TitleBarViewModel : ViewModelBase
    {
        /// <summary>
        /// Target of every window command; it is replaced in ShellMessenger_OnProgramOpened, so
        /// commands run before that event act on this initial Window.
        /// </summary>
        private Window _window = new Window();
        private bool _isDragging = false;
        private Point _startPoint;

        /// <summary>
        /// True while the button offers Maximize (window Normal), false while it offers Restore; it
        /// is always set together with ToolTipText.
        /// </summary>
        [Reactive] public bool IsWindowMaximizing { get; set; } = true;
        [Reactive] public string ToolTipText { get; set; } = "Maximize";

        public ShellMessenger ShellMessenger { get; }

        public TitleBarViewModel(ShellMessenger shellMessenger,
            IDialogService dialogService) : base()
        {
            ShellMessenger = shellMessenger;
            DialogService = dialogService;

            PointerPressedCommand 
                = ReactiveCommand.Create<PointerPressedEventArgs>(PointerPressedCommandAction);
            PointerMovedCommand
                = ReactiveCommand.Create<PointerEventArgs>(PointerMovedCommandAction);
            PointerReleasedCommand
                = ReactiveCommand.Create<PointerReleasedEventArgs>(PointerReleasedCommandAction);
            DoubleTappedCommand
                = ReactiveCommand.Create<DoubleTappedEventArgs>(DoubleTappedCommandAction);

            SettingCommand
                = ReactiveCommand.Create(SettingCommandAction);
            MinimizeCommand
                = ReactiveCommand.Create(MinimizeCommandAction);
            MaximizeOrNormalCommand
                = ReactiveCommand.Create(MaximizeOrNormalCommandAction);
            CloseCommand
                = ReactiveCommand.Create(CloseCommandAction);

            HomeCommand
               = ReactiveCommand.Create(HomeCommandAction);

            ShellMessenger.ProgramOpened += ShellMessenger_OnProgramOpened;
        }

        private void ShellMessenger_OnProgramOpened()
        {
            // Only a classic desktop lifetime has a window list; any other lifetime throws.
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                throw new NotImplementedException();
            }

            // Prefers an active window shown in the taskbar and falls back to MainWindow; if both
            // are null, the previous _window is kept.
            var window = desktop.Windows.FirstOrDefault(w => w.IsActive && w.ShowInTaskbar) ?? desktop.MainWindow;
            if (window != null)
            {
                _window = window;
            }
        }

        #region Property

        public IDialogService DialogService { get; }

        #endregion

        #region Command Property

        public System.Windows.Input.ICommand PointerPressedCommand { get; }
        public System.Windows.Input.ICommand PointerMovedCommand { get; }
        public System.Windows.Input.ICommand PointerReleasedCommand { get; }
        public System.Windows.Input.ICommand DoubleTappedCommand { get; }

        public System.Windows.Input.ICommand SettingCommand { get; }
        public System.Windows.Input.ICommand MinimizeCommand { get; }
        public System.Windows.Input.ICommand MaximizeOrNormalCommand { get; }
        public System.Windows.Input.ICommand CloseCommand { get; }

        public System.Windows.Input.ICommand HomeCommand { get; }
        #endregion

        #region Command Action

        private void PointerPressedCommandAction(PointerPressedEventArgs e)
        {
            if (e == null)
                return;
            // The position is truncated to whole units, matching the integer PixelPoint offset
            // applied in the move step.
            _startPoint = new Point(
                (int)e.GlobalPosition.X, (int)e.GlobalPosition.Y);
            _isDragging = true;
        }

        private void PointerMovedCommandAction(PointerEventArgs e)
        {
            if (e == null || !_isDragging)
                return;

            // A maximized window is put back to Normal on the first move so that it can be
            // repositioned; the button then offers Maximize again, as after a double tap.
            if (_window.WindowState == WindowState.Maximized)
            {
                this.IsWindowMaximizing = true;
                this.ToolTipText = "Maximize";
                _window.WindowState = WindowState.Normal;
            }

            var currentPoint
                     = new Point((int)e.GlobalPosition.X, (int)e.GlobalPosition.Y);
            // _startPoint is re-based to each move, so each move adds only its own distance; a
            // press at (100,50) and moves to (110,50) then (120,50) shift the window by 10 and
            // then 10, 20 in total.
            var diff = currentPoint - _startPoint;
            _window.Position += new PixelPoint((int)diff.X, (int)diff.Y);
            _startPoint = currentPoint;
        }

        /// <summary>
        /// Clearing the flag here means moves after release no longer shift the window.
        /// </summary>
        private void PointerReleasedCommandAction(PointerReleasedEventArgs e)
        {
            if (e == null)
                return;

            _isDragging = false;
        }

        /// <summary>
        /// Toggles only between Maximized and Normal, so a minimized or full-screen window is left
        /// as it is. The drag flag is cleared in every case, so a double tap never leaves a drag
        /// running.
        /// </summary>
        private void DoubleTappedCommandAction(DoubleTappedEventArgs e)
        {
            if (_window.WindowState == WindowState.Maximized)
            {
                this.IsWindowMaximizing = true;
                this.ToolTipText = "Maximize";
                _window.WindowState = WindowState.Normal;
            }
            else if (_window.WindowState == WindowState.Normal)
            {
                this.IsWindowMaximizing = false;
                this.ToolTipText = "Restore";
                _window.WindowState = WindowState.Maximized;
            }
            _isDragging = false;
        }

        /// <summary>
        /// Same toggle as a double tap, without touching the drag flag.
        /// </summary>
        private void MaximizeOrNormalCommandAction()
        {
            if (_window.WindowState == WindowState.Maximized)
            {
                this.IsWindowMaximizing = true;
                this.ToolTipText = "Maximize";
                _window.WindowState = WindowState.Normal;
            }
            else if (_window.WindowState == WindowState.Normal)
            {
                this.IsWindowMaximizing = false;
                this.ToolTipText = "Restore";
                _window.WindowState = WindowState.Maximized;
            }
        }

        private void MinimizeCommandAction()
        {
            _window.WindowState = WindowState.Minimized;
        }
        private void CloseCommandAction()
        {
            _window.Close();
        }

        /// <summary>
        /// Asks the dialog service to show the dialog for SettingDialogViewModel and awaits its
        /// result.
        /// </summary>
        private async void SettingCommandAction()
        {
            IDialogResult dialogResult
                    = await DialogService.Show(
                        typeof(SettingDialogViewModel));
        }

        /// <summary>
        /// Home navigation is left to whatever handles the messenger's home event.
        /// </summary>
        private void HomeCommandAction()
        {
            this.ShellMessenger.OnHomeOpen();
        }
        #endregion
    }
}
