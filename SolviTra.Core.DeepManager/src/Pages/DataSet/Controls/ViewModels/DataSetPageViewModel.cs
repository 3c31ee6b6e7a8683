/*
 * Holds the data set page's manager view model, exposed through its interface for the page to bind
 * to, together with the shell messenger; it does no work of its own.
 */
using Avalonia.Media.Imaging;
using SolviTra.Avalonia.Authorization;
using SolviTra.Avalonia.Common;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Structure.VisualTreeStructures;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels
{
    public class DataSetPageViewModel : ViewModelBase
    {

        #region Constructors

        public DataSetPageViewModel(IDataSetManagerViewModel dataSetManagerViewModel,
                                    ShellMessenger shellMessenger)
        {
            DataSetManagerViewModel = dataSetManagerViewModel;
            ShellMessenger = shellMessenger;
        }

        #endregion
        /// <summary>
        /// Exposed as IDataSetManagerViewModel, so the page depends only on the interface.
        /// </summary>
        public IDataSetManagerViewModel DataSetManagerViewModel { get; }
        ShellMessenger ShellMessenger { get; }
    }
}
