/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.Views;

public partial class TestClasswiseResultsView : UserControl
{
    public TestClasswiseResultsView()
    {
        // Builds the child controls declared in the XAML.
        InitializeComponent();
    }
}
