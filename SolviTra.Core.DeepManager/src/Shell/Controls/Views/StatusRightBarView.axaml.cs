/*
 * Avalonia user control whose constructor does nothing beyond calling the partial class's
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
namespace SolviTra.Core.DeepManager.Shell.Controls.Views;
public partial class StatusRightBarView : UserControl
{
    public StatusRightBarView()
    {
        this.InitializeComponent();
    }
}
