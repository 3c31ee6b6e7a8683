/*
 * Code-behind whose constructor only loads the control's AXAML-defined content.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.Views
{
    public partial class LeftMenuBarView : UserControl
    {
        public LeftMenuBarView()
        {
            InitializeComponent();
        }
    }
}
