using Avalonia;

namespace SolviTra.Avalonia.Infrastructure.Common.Inputs;

/// <summary>
/// Pointer event data handed to view models (filled by AvaloniaInputEventArgsConverter).
/// </summary>
public class PointerEventArgs
{
    /// <summary>Position relative to the control the event came from.</summary>
    public Point LocalPosition { get; set; }

    /// <summary>Position on the screen, in pixels.</summary>
    public Point GlobalPosition { get; set; }
}

public class PointerPressedEventArgs : PointerEventArgs
{
}

public class PointerReleasedEventArgs : PointerEventArgs
{
}

public class DoubleTappedEventArgs
{
}
