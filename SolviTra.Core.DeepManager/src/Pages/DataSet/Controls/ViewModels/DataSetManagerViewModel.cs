/*
 * Builds the data set page's child view models and ties them together through one
 * DataSetManagerMessenger that it creates itself. Every child factory gets that same messenger, so
 * the classes, image list, top bar, image view, label and group panels talk through its events
 * rather than holding references to each other. The children are only held here, which keeps them
 * alive as long as the manager.
 */
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Service;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels
{
    public class DataSetManagerViewModel : ViewModelBase, IDataSetManagerViewModel
    {
        DataSetService DataSetService { get; }
        DataSetManagerMessenger DataSetManagerMessenger { get; }
        DataSetClassesViewModel DataSetClassesViewModel { get; }
        DataSetImageListViewModel DataSetImageListViewModel { get; }
        DataSetImageTopBarViewModel DataSetImageTopBarViewModel { get; }
        DataSetImageViewModel DataSetImageViewModel { get; }
        DataSetLabelInfomationViewModel DataSetLabelInfomationViewModel { get; }
        DataSetGroupViewModel DataSetGroupsViewModel { get; }
        public DataSetManagerViewModel(DataSetService dataSetService,
                                           DataSetClassesViewModel.Factory dataSetClassesViewModelFactory,
                                           DataSetImageListViewModel.Factory dataSetImageListViewModelFactory,
                                           DataSetImageTopBarViewModel.Factory dataSetImageTopBarViewModelFactory,
                                           DataSetImageViewModel.Factory dataSetImageViewModelFactory,
                                           DataSetLabelInfomationViewModel.Factory dataSetLabelInfomationViewModelFactory,
                                           DataSetGroupViewModel.Factory dataSetGroupsViewModelFactory)
        {
            DataSetService = dataSetService;
            // A fresh messenger is made for each manager, so panels of different managers don't
            // hear each other's events.
            DataSetManagerMessenger = new DataSetManagerMessenger();

            // Each factory receives the messenger and supplies its other dependencies itself; the
            // label panel, for one, subscribes to the messenger inside its constructor.
            DataSetClassesViewModel = dataSetClassesViewModelFactory(DataSetManagerMessenger);
            DataSetImageListViewModel = dataSetImageListViewModelFactory(DataSetManagerMessenger);
            DataSetImageTopBarViewModel = dataSetImageTopBarViewModelFactory(DataSetManagerMessenger);
            DataSetImageViewModel = dataSetImageViewModelFactory(DataSetManagerMessenger);
            DataSetLabelInfomationViewModel = dataSetLabelInfomationViewModelFactory(DataSetManagerMessenger);
            DataSetGroupsViewModel = dataSetGroupsViewModelFactory(DataSetManagerMessenger);
        }

        public delegate DataSetManagerViewModel Factory(DataSetManagerMessenger dataSetManagerMessenger);
    }
}
