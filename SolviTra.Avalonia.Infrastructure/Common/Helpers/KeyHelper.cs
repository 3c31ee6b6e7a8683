using SolviTra.Avalonia.Infrastructure.Common.Inputs;

namespace SolviTra.Avalonia.Infrastructure.Common.Helpers;

public static class KeyHelper
{
    /// <summary>True for the digit keys of the main keyboard and the number pad.</summary>
    public static bool IsNumber(Key key)
        => key is >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9;

    /// <summary>The digit of a number key; -1 for any other key.</summary>
    public static int ToNumber(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => key - Key.D0,
        >= Key.NumPad0 and <= Key.NumPad9 => key - Key.NumPad0,
        _ => -1,
    };
}
