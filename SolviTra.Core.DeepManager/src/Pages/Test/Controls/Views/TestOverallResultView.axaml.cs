/*
 * Avalonia user control whose constructor only loads its declared AXAML layout.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.Views
{
    /// <summary>
    /// Interaction logic for TestOverallResultView.axaml
    /// </summary>
    public partial class TestOverallResultView : UserControl
    {
        public TestOverallResultView()
        {
            // Builds the child controls, so it must precede any access to them.
            InitializeComponent();
        }
    }
}
