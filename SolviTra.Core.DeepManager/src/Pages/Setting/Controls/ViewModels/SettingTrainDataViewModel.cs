using System;
using Avalonia;
using Avalonia.Controls;
using System.Linq;
using SolviTra.Avalonia.Infrastructure.Common.Inputs;

namespace SolviTra.Core.DeepManager.Pages.Setting.Controls.ViewModels
{
    public class SettingTrainDataViewModel : SolviTra.Avalonia.Infrastructure.Common.ViewModelBase
    {
        private Point _startPoint;
        /// <summary>
        /// Placeholder window that each press replaces when one is found. If none is found,
        /// moving and closing act on this never-shown window.
        /// </summary>
        private Window _window = new Window();

        public SettingTrainDataViewModel()
        {
            PointerPressedCommand = ReactiveUI.ReactiveCommand.Create<PointerPressedEventArgs>(PointerPressedCommandAction);
            PointerMovedCommand = ReactiveUI.ReactiveCommand.Create<PointerEventArgs>(PointerMovedCommandAction);
            PointerReleasedCommand = ReactiveUI.ReactiveCommand.Create<PointerReleasedEventArgs>(PointerReleasedCommandAction);
        }

        /// <summary>
        /// Runs at each press, not at construction: this view model is built before its dialog
        /// opens, when the active window is still the shell.
        /// </summary>
        private void FindWindow()
        {
            // ✅ 안전하게 IClassicDesktopStyleApplicationLifetime으로 캐스팅
            var lifetime = global::Avalonia.Application.Current?.ApplicationLifetime
                           as global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

            // A press outside a classic desktop lifetime, such as a single-view or browser host,
            // throws.
            if (lifetime is null)
                throw new NotImplementedException();

            // ✅ 활성화된 창 또는 메인 윈도우 가져오기
            var window = lifetime.Windows.FirstOrDefault(w => w.IsActive)
                         ?? lifetime.Windows.LastOrDefault()
                         ?? lifetime.MainWindow;

            // The active window (the modal dialog, which is not in the taskbar) is preferred.
            // Without a window manager no window is active: the window opened last is then the
            // modal dialog, the only one that takes the press. Then MainWindow; if all are null,
            // the placeholder window is kept.
            if (window != null)
            {
                _window = window;
            }
            
        }

        private bool _isDragging = false;

        public System.Windows.Input.ICommand PointerPressedCommand { get; }
        public System.Windows.Input.ICommand PointerMovedCommand { get; }
        public System.Windows.Input.ICommand PointerReleasedCommand { get; }

        private void PointerPressedCommandAction(PointerPressedEventArgs? e)
        {
            if (e == null)
            {
                return;
            }

            FindWindow();
            // The global position is truncated to whole pixels because window positions are
            // integer PixelPoints.
            _startPoint = new Point((int)e.GlobalPosition.X, (int)e.GlobalPosition.Y);
            _isDragging = true;
        }

        private void PointerMovedCommandAction(PointerEventArgs? e)
        {
            // Moves are ignored unless a press has started a drag.
            if (e == null || _isDragging == false)
            {
                return;
            }

            Point endPoint = new Point((int)e.GlobalPosition.X, (int)e.GlobalPosition.Y);

            Point offset = endPoint - _startPoint;

            // PixelPoint only accepts integers, so the offset is cast before it is added to the
            // window position.
            _window.Position = _window.Position + new PixelPoint((int)offset.X, (int)offset.Y);
            // Re-based so that the next move adds only its own distance.
            _startPoint = endPoint;
        }

        private void PointerReleasedCommandAction(PointerReleasedEventArgs? e)
        {
            if (e == null)
            {
                return;
            }

            // A null release argument returns early and leaves dragging switched on.
            _isDragging = false;
           
        }

        private void CloseCommandAction()
        {
            _window.Close();
        }

        /// <summary>
        /// Factory delegate resolved through Autofac.
        /// </summary>
        public delegate SettingTrainDataViewModel Factory();
    }
}
