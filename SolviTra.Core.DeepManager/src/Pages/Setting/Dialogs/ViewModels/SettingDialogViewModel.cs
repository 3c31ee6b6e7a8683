/*
 * Backs the settings dialog. It builds the general and training-data child view models from
 * injected factory delegates and exposes a title that notifies bindings when it changes. The close
 * command becomes a CloseRequested event carrying an OK result, which the hosting code subscribes
 * to in order to learn when to close.
 */
using ReactiveUI;
using System.Diagnostics.CodeAnalysis;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.ViewModels;
using SolviTra.Core.DeepManager.Pages.Setting.Controls.ViewModels;

namespace SolviTra.Core.DeepManager.Pages.Setting.Dialogs.ViewModels
{
    public class SettingDialogViewModel : ViewModelBase, IDialogViewModel
    {
        [SuppressMessage("CodeQuality", "IDE0052:읽지 않는 private 멤버 제거", Justification = "<보류 중>")]
        private string _Title;

        public SettingDialogViewModel(SettingTrainDataViewModel.Factory settingTrainDataViewModelFactory, SettingGeneralViewModel.Factory settingGeneralViewModelFactory)
        {
            Title = "Title";
            SettingGeneralViewModel = settingGeneralViewModelFactory();
            SettingTrainDataViewModel = settingTrainDataViewModelFactory();
            // The command runs OnDialogClosed, so closing through it always reports OK; this class
            // raises no other result type.
            CloseCommand = ReactiveCommand.Create(OnDialogClosed);
        }

        /// <summary>
        /// The title bar's close button: raises CloseRequested through OnDialogClosed.
        /// </summary>
        public System.Windows.Input.ICommand CloseCommand { get; }

        public SettingTrainDataViewModel SettingTrainDataViewModel { get; set; }

        public SettingGeneralViewModel SettingGeneralViewModel { get; set; }

        public string Title { get => _Title; set => this.RaiseAndSetIfChanged(ref _Title, value); }

        public event IDialogViewModel.CloseRequestedEventHandler? CloseRequested;

        public void OnDialogOpened()
        {
        }

        public void OnDialogClosed()
        {
            // With no subscriber the null-conditional call does nothing, so nothing closes.
            CloseRequested?.Invoke(new DialogResult { Type = IDialogResult.ResultType.OK });
        }
    }
}
