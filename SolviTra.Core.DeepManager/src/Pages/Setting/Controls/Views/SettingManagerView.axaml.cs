using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SolviTra.Core.DeepManager.Pages.Setting.Controls.Views;

/// <summary>
/// SettingManagerView.xaml에 대한 상호 작용 논리
/// </summary>
public partial class SettingManagerView : UserControl
{
    public SettingManagerView()
    {
        // Tabs bind by name at runtime, so DataContext must expose both settings view models.
        InitializeComponent();
    }
}
