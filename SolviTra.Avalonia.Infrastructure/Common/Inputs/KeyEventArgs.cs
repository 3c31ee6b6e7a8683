namespace SolviTra.Avalonia.Infrastructure.Common.Inputs;

/// <summary>
/// Key event data handed to view models (filled by AvaloniaInputEventArgsConverter).
/// </summary>
public class KeyEventArgs
{
    public Key Key { get; set; }
}

/// <summary>
/// The keys view models react to, with the values of Avalonia.Input.Key; any other key arrives as
/// None.
/// </summary>
public enum Key
{
    None = 0, Back = 2, Tab = 3, Return = 6, Escape = 13, Space = 18, Delete = 32,
    D0 = 34, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    A = 44, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    NumPad0 = 74, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
}
