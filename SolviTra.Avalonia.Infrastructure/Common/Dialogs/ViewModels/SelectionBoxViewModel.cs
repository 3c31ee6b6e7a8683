using System.Windows.Input;
using ReactiveUI;

namespace SolviTra.Avalonia.Infrastructure.Common.Dialogs.ViewModels;

/// <summary>
/// A dialog with a title, a message and one button per selection. Inputs: "Title" and "Message"
/// (string), "Selections" (List&lt;SelectionShape&gt;). Choosing a button closes it with OK and
/// OutputMap["Selected"] = that selection's Text.
/// </summary>
public class SelectionBoxViewModel : ViewModelBase, IDialogViewModel
{
    public class SelectionShape
    {
        public string Text { get; set; }
        public string IconValue { get; set; }
    }

    public const string SelectedKey = "Selected";

    public SelectionBoxViewModel()
    {
        SelectCommand = ReactiveCommand.Create<string>(SelectCommandAction);
    }

    public string Title { get; private set; } = "";
    public string Message { get; private set; } = "";
    public List<SelectionShape> Selections { get; private set; } = new List<SelectionShape>();

    public ICommand SelectCommand { get; }

    public event IDialogViewModel.CloseRequestedEventHandler? CloseRequested;

    public void OnDialogOpened(Dictionary<string, object> inputMap)
    {
        if (inputMap.TryGetValue("Title", out var title) && title is string titleText)
            Title = titleText;
        if (inputMap.TryGetValue("Message", out var message) && message is string messageText)
            Message = messageText;
        if (inputMap.TryGetValue("Selections", out var selections) && selections is List<SelectionShape> selectionList)
            Selections = selectionList;
        OnDialogOpened();
    }

    public void OnDialogOpened()
    {
    }

    /// <summary>
    /// Closes without a selection (Cancel).
    /// </summary>
    public void OnDialogClosed()
    {
        CloseRequested?.Invoke(new DialogResult { Type = IDialogResult.ResultType.Cancel });
    }

    private void SelectCommandAction(string text)
    {
        var result = new DialogResult { Type = IDialogResult.ResultType.OK };
        result.OutputMap[SelectedKey] = text;
        CloseRequested?.Invoke(result);
    }
}
