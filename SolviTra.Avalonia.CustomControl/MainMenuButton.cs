using Avalonia.Layout;

namespace SolviTra.Avalonia.CustomControl;

/// <summary>A main menu entry: icon and text side by side; styles set its background and text weight.</summary>
public class MainMenuButton : IconButtonBase
{
    public MainMenuButton() : base(Orientation.Horizontal)
    {
    }
}
