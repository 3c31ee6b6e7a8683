using Avalonia.Controls;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views
{
    /// <summary>
    /// Page view of the DataSet tab: shows the page view model's DataSetManagerViewModel.
    /// </summary>
    public partial class DataSetPageView : UserControl
    {
        public DataSetPageView()
        {
            InitializeComponent();
        }
    }
}
