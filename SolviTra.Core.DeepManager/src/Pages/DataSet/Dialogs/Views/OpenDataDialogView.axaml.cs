using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Dialogs.Views
{
    /// <summary>
    /// View of OpenDataDialogViewModel, which holds no state yet.
    /// </summary>
    public partial class OpenDataDialogView : UserControl
    {
        public OpenDataDialogView()
        {
            InitializeComponent();
        }
    }
}
