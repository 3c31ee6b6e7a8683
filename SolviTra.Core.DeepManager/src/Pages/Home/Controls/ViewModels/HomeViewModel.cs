/*
 * Holds a bound collection of recent rows for the home view, a dictionary from string keys to the
 * same row type, and a nested row class that copies values from BackupData once. The parameterless
 * constructor assigns nothing, so BackupData, RecentListViewModels and RecentListViewModelMap
 * start out null.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.Services;
using SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Data;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels {
    /// <summary>
    /// Holds recent-list rows keyed in a map.
    /// </summary>
    public class HomeViewModel:ViewModelBase {
        private BackupData BackupData { get; }
	    /// <summary>
	    /// [Reactive] notifies the view when the whole collection is replaced, in addition to the
	    /// collection's own item events.
	    /// </summary>
	    [Reactive] public ObservableCollection<RecentListViewModel> RecentListViewModels { get; set; }
        private System.Collections.Generic.Dictionary<string, RecentListViewModel> RecentListViewModelMap { get; set; }
        public ICommand RecentModelSelectionCommand;

        public HomeViewModel() {
            
        }
        
		private void RecentModelSelectionCommandAction(RecentListViewModel recentListViewModel) {

		}

        private void BackupData_BackupDataOpened() {
        }

        

        /// <summary>
        /// Shows the last loaded project path and model type from BackupData.
        /// </summary>
        public class RecentListViewModel : ViewModelBase {
            [Reactive] public string Project { get; private set; }
            [Reactive] public string Model { get; private set; }
            public RecentListViewModel(BackupData backupData) {
                this.Project = string.Empty;
                this.Model = string.Empty;
				// The values are read once here, so later changes to BackupData do not update this
				// row.
				this.Project = backupData.LastLoadingProjectPath;
				this.Model = backupData.LastLoadingModelType;
			}
        }
    }
}
