/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.Views;

public partial class HomeStartView : UserControl
{
    public HomeStartView()
    {
        InitializeComponent();
    }
}
