using Avalonia.Layout;

namespace SolviTra.Avalonia.CustomControl;

/// <summary>A large button with its icon (<see cref="IconButtonBase.IconSize"/>) and text side by side.</summary>
public class DialogButton : IconButtonBase
{
    public DialogButton() : base(Orientation.Horizontal)
    {
    }
}
