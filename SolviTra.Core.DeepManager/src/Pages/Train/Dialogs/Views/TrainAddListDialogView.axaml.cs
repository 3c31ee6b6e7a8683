/*
 * Code-behind; its constructor only loads the dialog's content from its AXAML markup.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.Train.Dialogs.Views
{
    public partial class TrainAddListDialogView : UserControl
    {
        public TrainAddListDialogView()
        {
            InitializeComponent();
        }
    }
}
