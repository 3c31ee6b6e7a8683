/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.Views
{
    public partial class TestClassesView : UserControl
    {
        public TestClassesView()
        {
            // Without this call the view shows no child controls.
            InitializeComponent();
        }
    }
}
