using System.Globalization;
using Avalonia.Input;
using Inputs = SolviTra.Avalonia.Infrastructure.Common.Inputs;

namespace SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;

/// <summary>
/// Avalonia's TappedEventArgs (DoubleTapped) to Inputs.DoubleTappedEventArgs.
/// </summary>
public class DoubleTappedEventArgsConverter : EventArgsConverterBase
{
    /// <summary>
    /// The result carries no tap data; any TappedEventArgs maps to it, and other values pass
    /// through.
    /// </summary>
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is TappedEventArgs ? new Inputs.DoubleTappedEventArgs() : value;
}
