/*
 * Avalonia user control code-behind whose constructor only loads the paired XAML markup.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.Views;

public partial class HomePageView : UserControl
{
    public HomePageView()
    {
        InitializeComponent();
    }
}
