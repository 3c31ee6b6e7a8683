using System.Collections;

namespace SolviTra.Avalonia.Infrastructure.Common.ViewModelEventArgs;

/// <summary>
/// Selection change handed to view models (filled by DataGridSelectionChangedRichEventArgsConverter).
/// </summary>
public class SelectionChangedEventArgs
{
    public IList AddedItems { get; set; } = Array.Empty<object>();
    public IList RemovedItems { get; set; } = Array.Empty<object>();
}
