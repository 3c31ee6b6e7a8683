using Avalonia.Layout;

namespace SolviTra.Avalonia.CustomControl;

/// <summary>A left menu bar entry: the icon above its text.</summary>
public class LeftMenuIconButton : IconButtonBase
{
    static LeftMenuIconButton()
    {
        IconSizeProperty.OverrideDefaultValue<LeftMenuIconButton>(24);
        TextFontSizeProperty.OverrideDefaultValue<LeftMenuIconButton>(12);
    }

    public LeftMenuIconButton() : base(Orientation.Vertical)
    {
    }
}
