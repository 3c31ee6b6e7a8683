using System.Globalization;
using Avalonia.Controls;
using ViewModelEventArgs = SolviTra.Avalonia.Infrastructure.Common.ViewModelEventArgs;

namespace SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;

/// <summary>
/// A (DataGrid) SelectionChangedEventArgs to ViewModelEventArgs.SelectionChangedEventArgs with
/// copies of its added and removed items.
/// </summary>
public class DataGridSelectionChangedRichEventArgsConverter : EventArgsConverterBase
{
    /// <summary>
    /// The added and removed items are copied into new lists, so handlers never hold the control's
    /// own collections. Other values pass through unchanged.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is SelectionChangedEventArgs e
            ? new ViewModelEventArgs.SelectionChangedEventArgs
            {
                AddedItems = e.AddedItems.Cast<object>().ToList(),
                RemovedItems = e.RemovedItems.Cast<object>().ToList(),
            }
            : value;
}
