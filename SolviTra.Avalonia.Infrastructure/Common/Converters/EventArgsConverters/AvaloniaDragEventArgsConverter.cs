using System.Globalization;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Inputs = SolviTra.Avalonia.Infrastructure.Common.Inputs;

namespace SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;

/// <summary>
/// Avalonia's DragEventArgs (a drop) to Inputs.DragEventArgs with the dropped local files and
/// folders.
/// </summary>
public class AvaloniaDragEventArgsConverter : EventArgsConverterBase
{
    /// <summary>
    /// Values that are not DragEventArgs pass through unchanged. A drop with no files gives an
    /// empty list. Items without a local path, such as non-file storage items, are skipped, so the
    /// list may hold fewer entries than were dropped.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is DragEventArgs e
            ? new Inputs.DragEventArgs
            {
                FileInfos = (e.DataTransfer.TryGetFiles() ?? [])
                    .Select(item => item.TryGetLocalPath())
                    .OfType<string>()
                    .Select(path => new FileInfo(path))
                    .ToList(),
            }
            : value;
}
