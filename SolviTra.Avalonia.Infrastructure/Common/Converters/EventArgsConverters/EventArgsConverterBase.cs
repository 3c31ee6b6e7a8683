using System.Globalization;
using Avalonia.Data.Converters;

namespace SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;

/// <summary>
/// One-way converter (InvokeCommandAction.InputConverter) from Avalonia event arguments to the data
/// a view model command takes.
/// </summary>
public abstract class EventArgsConverterBase : IValueConverter
{
    public abstract object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
