/*
 * Avalonia user control whose constructor loads its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.Views;

public partial class TestImageView : UserControl
{
    public TestImageView()
    {
        InitializeComponent();
    }
}
