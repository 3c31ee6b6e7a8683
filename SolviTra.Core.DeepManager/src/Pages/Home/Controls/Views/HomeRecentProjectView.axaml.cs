using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.Views;

/// <summary>
/// The home page's recent-project list: type, project path and date; double-tapping the one
/// selected row opens that project.
/// </summary>
public partial class HomeRecentProjectView : UserControl
{
    public HomeRecentProjectView()
    {
        InitializeComponent();
    }
}
