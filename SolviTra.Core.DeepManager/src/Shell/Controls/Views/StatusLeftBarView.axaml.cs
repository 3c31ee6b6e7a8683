/*
 * Avalonia user control code-behind whose construction just loads the markup from its paired axaml
 * file.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Shell.Controls.Views;

public partial class StatusLeftBarView : UserControl
{
    public StatusLeftBarView()
    {
        InitializeComponent();
    }
}
