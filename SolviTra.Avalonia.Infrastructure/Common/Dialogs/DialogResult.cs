namespace SolviTra.Avalonia.Infrastructure.Common.Dialogs;

/// <summary>
/// A result stays Cancel unless the dialog sets another type.
/// </summary>
public class DialogResult : IDialogResult
{
    public IDialogResult.ResultType Type { get; set; } = IDialogResult.ResultType.Cancel;

    public IDictionary<string, object> OutputMap { get; } = new Dictionary<string, object>();
}
