using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SolviTra.Core.DeepManager.Pages.Setting.Controls.Views;

/// <summary>
/// SettingGeneralView.xaml에 대한 상호 작용 논리
/// </summary>
public partial class SettingGeneralView : UserControl
{
    public SettingGeneralView()
    {
        // Loads the markup, which for now shows only placeholder text.
        InitializeComponent();
    }
}
