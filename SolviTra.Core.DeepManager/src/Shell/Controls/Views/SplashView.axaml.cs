/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Shell.Controls.Views;

public partial class SplashView : UserControl
{
    public SplashView()
    {
        InitializeComponent();
    }
}
