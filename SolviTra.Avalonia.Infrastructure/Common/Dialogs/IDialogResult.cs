namespace SolviTra.Avalonia.Infrastructure.Common.Dialogs;

/// <summary>
/// What a dialog closed with: how it was closed and the values it hands back.
/// </summary>
public interface IDialogResult
{
    enum ResultType
    {
        OK,
        Cancel,
    }

    ResultType Type { get; }

    /// <summary>
    /// Output values by key; a Dictionary&lt;string, object&gt;.
    /// </summary>
    IDictionary<string, object> OutputMap { get; }
}
