/*
 * Avalonia user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.Views;

public partial class LeftMenuBarView : UserControl
{
    public LeftMenuBarView()
    {
        InitializeComponent();
    }
}
