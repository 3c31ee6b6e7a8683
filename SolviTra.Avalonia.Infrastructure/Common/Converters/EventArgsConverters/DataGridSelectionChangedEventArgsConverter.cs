using System.Globalization;
using Avalonia.Controls;

namespace SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;

/// <summary>
/// A (DataGrid) SelectionChangedEventArgs to the newly selected row item, or null when nothing was
/// added to the selection.
/// </summary>
public class DataGridSelectionChangedEventArgsConverter : EventArgsConverterBase
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is SelectionChangedEventArgs e
            ? e.AddedItems.Count > 0 ? e.AddedItems[0] : null
            : value;
}
