using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Inputs = SolviTra.Avalonia.Infrastructure.Common.Inputs;
using AvaloniaInput = Avalonia.Input;

namespace SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;

/// <summary>
/// Avalonia pointer and key event arguments to Inputs.PointerEventArgs (pressed, released, moved)
/// and Inputs.KeyEventArgs. The local position is relative to the event's source control, the
/// global one is on the screen.
/// </summary>
public class AvaloniaInputEventArgsConverter : EventArgsConverterBase
{
    public override object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        AvaloniaInput.PointerPressedEventArgs e => Fill(new Inputs.PointerPressedEventArgs(), e),
        AvaloniaInput.PointerReleasedEventArgs e => Fill(new Inputs.PointerReleasedEventArgs(), e),
        AvaloniaInput.PointerEventArgs e => Fill(new Inputs.PointerEventArgs(), e),
        AvaloniaInput.KeyEventArgs e => new Inputs.KeyEventArgs
        {
            Key = Enum.IsDefined((Inputs.Key)(int)e.Key) ? (Inputs.Key)(int)e.Key : Inputs.Key.None,
        },
        _ => value,
    };

    private static Inputs.PointerEventArgs Fill(Inputs.PointerEventArgs args, AvaloniaInput.PointerEventArgs e)
    {
        var source = e.Source as Visual;
        args.LocalPosition = e.GetPosition(source);
        var topLevel = TopLevel.GetTopLevel(source);
        args.GlobalPosition = topLevel is null
            ? e.GetPosition(null)
            : topLevel.PointToScreen(e.GetPosition(topLevel)).ToPoint(1);
        return args;
    }
}
