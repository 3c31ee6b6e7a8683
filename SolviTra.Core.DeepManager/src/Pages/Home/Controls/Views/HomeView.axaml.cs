using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.Views;

/// <summary>
/// HomeViewModel's view (the ViewLocator maps it): its recent rows, project and model.
/// </summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
