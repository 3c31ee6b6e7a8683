/*
 * Holds the key label and message of the right status bar. Nothing in this class subscribes to
 * events, so the texts change only when a caller uses KeyMessage. MainWindowViewModel exposes an
 * instance for binding.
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

namespace SolviTra.Core.DeepManager.Shell.Controls.ViewModels
{
    public class StatusRightBarViewModel : ViewModelBase
    {
        [Reactive]
        public string StatusBarMessage { get; set; }
        [Reactive]
        public string KeyInputMessage { get; set; }

        public StatusRightBarViewModel(ShellMessenger shellMessenger)
        {
            // Both texts start empty, so the bar shows nothing until the first KeyMessage call.
            StatusBarMessage = string.Empty;
            KeyInputMessage = string.Empty;
            ShellMessenger = shellMessenger;
        }

        private ShellMessenger ShellMessenger { get; set; }

        /// <summary>
        /// This sets the key and the message together, in the same way as the left bar's method.
        /// </summary>
        public void KeyMessage(string key, string message)
        {
            KeyInputMessage = key;
            StatusBarMessage = message;
        }
    }
}
