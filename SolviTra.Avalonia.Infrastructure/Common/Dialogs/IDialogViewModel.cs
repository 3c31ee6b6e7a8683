namespace SolviTra.Avalonia.Infrastructure.Common.Dialogs;

/// <summary>
/// A view model that DialogService shows in a modal window. The window closes when the view model
/// raises CloseRequested, and Show returns the result it carries.
/// </summary>
public interface IDialogViewModel
{
    delegate void CloseRequestedEventHandler(IDialogResult dialogResult);

    string Title { get; }

    event CloseRequestedEventHandler? CloseRequested;

    void OnDialogOpened();

    /// <summary>
    /// Called by DialogService before the window shows, with the input map given to Show. A
    /// dialog that takes no input keeps this default.
    /// </summary>
    void OnDialogOpened(Dictionary<string, object> inputMap) => OnDialogOpened();

    void OnDialogClosed();
}
