namespace SolviTra.Avalonia.Infrastructure.Common.Inputs;

/// <summary>
/// Drop event data handed to view models: the dropped files and folders (filled by
/// AvaloniaDragEventArgsConverter).
/// </summary>
public class DragEventArgs
{
    public IEnumerable<FileInfo> FileInfos { get; set; } = Array.Empty<FileInfo>();
}
