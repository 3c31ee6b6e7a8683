using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.Views
{
    /// <summary>
    /// Interaction logic for TestPageView.axaml
    /// </summary>
    public partial class TestPageView : UserControl
    {
        public TestPageView()
        {
            // Loads the XAML, whose ContentControl reflection-binds TestManagerViewModel from this
            // view's DataContext.
            InitializeComponent();
        }
    }
}
