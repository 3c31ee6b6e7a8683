namespace SolviTra.Avalonia.CustomControl;

/// <summary>An icon-only button (title bar, list tool bars).</summary>
public class MediumIconButton : IconButtonBase
{
    public MediumIconButton() : base(null)
    {
    }
}
