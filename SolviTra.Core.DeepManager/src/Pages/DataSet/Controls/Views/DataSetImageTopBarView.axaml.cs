/*
 * Avalonia user control whose code-behind only loads its markup.
 */
using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views
{
    public partial class DataSetImageTopBarView : UserControl
    {
        public DataSetImageTopBarView()
        {
            // Without this call the control shows nothing.
            InitializeComponent();
        }
    }
}
