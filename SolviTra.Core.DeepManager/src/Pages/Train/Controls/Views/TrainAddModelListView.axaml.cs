/*
 * Code-behind; its constructor only loads the control's content from its AXAML markup.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.Views
{
    public partial class TrainAddModelListView : UserControl
    {
        public TrainAddModelListView()
        {
            InitializeComponent();
        }
    }
}
