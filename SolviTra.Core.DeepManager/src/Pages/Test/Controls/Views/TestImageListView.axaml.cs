/*
 * Code-behind for an Avalonia user control whose layout lives in markup.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.Views
{
    public partial class TestImageListView : UserControl
    {
        public TestImageListView()
        {
            // Loads the paired XAML; without it the control shows nothing.
            InitializeComponent();
        }
    }
}
