using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;

/// <summary>
/// Shows dialog view models in modal windows; the window's content is the view model, so the
/// application's data templates (its ViewLocator) pick the view.
/// </summary>
public class DialogService : IDialogService
{
    /// <summary>
    /// This is set once through InitializeContainer; Show throws until then.
    /// </summary>
    private IContainer? _container;

    private static Window? MainWindow
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public void InitializeContainer(IContainer container)
    {
        _container = container;
    }

    /// <summary>
    /// The view model type must resolve from the container and implement IDialogViewModel, or the
    /// cast throws. The view model gets its inputs before the window exists.
    /// </summary>
    public async Task<IDialogResult> Show(Type viewModelType, Dictionary<string, object>? inputMap = null)
    {
        if (_container is null)
            throw new InvalidOperationException($"{nameof(DialogService)}: {nameof(InitializeContainer)} was not called.");

        var viewModel = (IDialogViewModel)_container.Resolve(viewModelType);
        viewModel.OnDialogOpened(inputMap ?? new Dictionary<string, object>());

        var window = new Window
        {
            Content = viewModel,
            Title = viewModel.Title,
            SizeToContent = SizeToContent.WidthAndHeight,
            SystemDecorations = SystemDecorations.None,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        // This stays Cancel when the window closes some other way than CloseRequested.
        IDialogResult result = new DialogResult { Type = IDialogResult.ResultType.Cancel };
        void OnCloseRequested(IDialogResult dialogResult)
        {
            result = dialogResult;
            window.Close();
        }

        viewModel.CloseRequested += OnCloseRequested;
        try
        {
            // ShowDialog needs an owner window, so it is used only with a desktop main window.
            if (MainWindow is { } owner)
            {
                await window.ShowDialog(owner);
            }
            else
            {
                // No main window (another lifetime): shown on its own, awaited until it closes.
                var closed = new TaskCompletionSource();
                window.Closed += (_, _) => closed.TrySetResult();
                window.Show();
                await closed.Task;
            }
        }
        finally
        {
            // This runs in finally so a view model that is reused never closes a window from an
            // earlier call.
            viewModel.CloseRequested -= OnCloseRequested;
        }
        return result;
    }

    public async Task<string[]?> ShowOpenFileDialog(string title, string? initialDirectory, string? initialFileName,
        List<FilePickerFileType>? fileTypes = null, bool isMultiSelect = false)
    {
        // Without a main window or storage provider no picker opens, and the result is null rather
        // than empty.
        if (MainWindow?.StorageProvider is not { } storageProvider)
            return null;

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = await TryGetFolder(storageProvider, initialDirectory),
            SuggestedFileName = string.IsNullOrEmpty(initialFileName) ? null : initialFileName,
            FileTypeFilter = fileTypes,
            AllowMultiple = isMultiSelect,
        });
        // Picked items with no local path are dropped, so the array can be shorter than the
        // selection.
        return LocalPaths(files);
    }

    public async Task<string[]?> ShowOpenFolderDialog(string title, string? initialDirectory, bool isMultiSelect = false)
    {
        if (MainWindow?.StorageProvider is not { } storageProvider)
            return null;

        var folders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = await TryGetFolder(storageProvider, initialDirectory),
            AllowMultiple = isMultiSelect,
        });
        return LocalPaths(folders);
    }

    /// <summary>
    /// A missing or nonexistent directory gives no suggested start location. A relative path is
    /// made absolute against the current directory first.
    /// </summary>
    private static async Task<IStorageFolder?> TryGetFolder(IStorageProvider storageProvider, string? path)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            return null;
        return await storageProvider.TryGetFolderFromPathAsync(Path.GetFullPath(path));
    }

    private static string[] LocalPaths(IEnumerable<IStorageItem> items)
        => items.Select(item => item.TryGetLocalPath()).OfType<string>().ToArray();
}
