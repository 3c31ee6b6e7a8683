using Autofac;
using Avalonia.Platform.Storage;

namespace SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;

public interface IDialogService
{
    /// <summary>
    /// Gives the container that Show resolves the dialog view models from.
    /// </summary>
    void InitializeContainer(IContainer container);

    /// <summary>
    /// Resolves the dialog view model of <paramref name="viewModelType"/> (an IDialogViewModel),
    /// hands it <paramref name="inputMap"/> and shows its view modally over the main window.
    /// Returns the result it closes with, or Cancel when the window is closed otherwise.
    /// </summary>
    Task<IDialogResult> Show(Type viewModelType, Dictionary<string, object>? inputMap = null);

    /// <summary>
    /// Returns the chosen files' paths: empty when cancelled, null when there is no window to
    /// open the picker from.
    /// </summary>
    Task<string[]?> ShowOpenFileDialog(string title, string? initialDirectory, string? initialFileName,
        List<FilePickerFileType>? fileTypes = null, bool isMultiSelect = false);

    /// <summary>
    /// Returns the chosen folders' paths: empty when cancelled, null when there is no window to
    /// open the picker from.
    /// </summary>
    Task<string[]?> ShowOpenFolderDialog(string title, string? initialDirectory, bool isMultiSelect = false);
}
