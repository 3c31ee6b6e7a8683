/*
 * Avalonia user control whose constructor loads its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace SolviTra.Core.DeepManager.Pages.Test.Controls.Views;
public partial class TestManagerView : UserControl
{
    public TestManagerView()
    {
        InitializeComponent();
    }
}
