/*
 * Keeps the home page's recent-project list in step with the backup data and opens a project on
 * double-tap. Whenever the backup data is loaded or saved, the list is rebuilt: a map keyed by
 * project path gets one item per recent entry, and the bound collection is refilled from it.
 * Selection change events are folded into a private list, and a double-tap loads a project only
 * when exactly one item is selected. Saving the current project stamps its recent entry with the
 * current time and saves the backup data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Inputs;
using SolviTra.Avalonia.Infrastructure.Common.ViewModelEventArgs;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Data;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels {
    public class HomeRecentProjectViewModel : ViewModelBase{
        private HomeManagerMessenger HomeManagerMessenger { get; }
        private ShellMessenger ShellMessenger { get; }
        private ProjectInfo ProjectInfo { get; }
        public BackupData BackupData { get; }
        public ObservableCollection<HomeRecentProjectItemViewModel> HomeRecentProjectViewModels { get; set; } = new ObservableCollection<HomeRecentProjectItemViewModel>();
        /// <summary>
        /// Keyed by LoadedProjectPath, so one item exists per distinct path.
        /// </summary>
        private Dictionary<string, HomeRecentProjectItemViewModel> HomeRecentProjectViewModelMap { get; set; } = new Dictionary<string, HomeRecentProjectItemViewModel>();
        /// <summary>
        /// Kept in the order items were first selected, with no duplicates.
        /// </summary>
        private List<HomeRecentProjectItemViewModel> SelectedHomeRecentProjectViewModels { get; set; } = new List<HomeRecentProjectItemViewModel>();
        public ICommand SelectionChangedCommand { get; }
        public ICommand DoubleTappedCommand { get; }
        public delegate HomeRecentProjectViewModel Factory(HomeManagerMessenger homeManagerMessenger);
        public HomeRecentProjectViewModel(
            HomeManagerMessenger homeManagerMessenger,
            ShellMessenger shellMessenger,
            ProjectInfo projectInfo,
            BackupData backupData) {

            this.HomeManagerMessenger = homeManagerMessenger;
            ShellMessenger = shellMessenger;
            ProjectInfo = projectInfo;
            BackupData = backupData;

            // The list starts empty: it is filled only when one of these backup events fires, not
            // at construction.
            ProjectInfo.ProjectSaved += ProjectInfo_ProjectSaved;
            BackupData.BackupDataLoaded += BackupData_BackupDataLoaded;
            BackupData.BackupDataSaved += BackupData_BackupDataSaved;

            DoubleTappedCommand = ReactiveUI.ReactiveCommand.Create<DoubleTappedEventArgs>(DoubleTappedCommandAction);
            SelectionChangedCommand = ReactiveUI.ReactiveCommand.Create<SelectionChangedEventArgs>(SelectionChangedCommandAction);
        }
        private void BackupData_BackupDataSaved() {
            HomeRecentProjectViewModelMapInit();
        }
        private void BackupData_BackupDataLoaded() {
            HomeRecentProjectViewModelMapInit();
        }
        private void HomeRecentProjectViewModelMapInit() {
            HomeRecentProjectViewModels.Clear();
            HomeRecentProjectViewModelMap.Clear();
            // The clears come before this check, so a null backup leaves both the collection and
            // the map empty.
            if (BackupData == null) return;

            // The indexer is used instead of Add, so a repeated path keeps the later entry instead
            // of throwing; for entries A, B, A the map holds two items, and the A item is built
            // from the third entry.
            BackupData.RecentProjectSimpleInfos.ToList().ForEach(info => HomeRecentProjectViewModelMap[info.LoadedProjectPath] = new HomeRecentProjectItemViewModel(info));

            HomeRecentProjectViewModelsUpdate();
        }

        /// <summary>
        /// Pushes each entry's values into its mapped item and then appends every map item to the
        /// bound collection; it relies on the map already holding a key for every entry's path.
        /// </summary>
        private void HomeRecentProjectViewModelsUpdate() {
            // 기존 ViewModel 업데이트
            BackupData.RecentProjectSimpleInfos
                .ToList()
                .ForEach(info => HomeRecentProjectViewModelMap[info.LoadedProjectPath].HomeRecentProjectItemViewUpdate(info));

            // Refills the bound collection (cleared above) in place, so the view sees the new rows.
            HomeRecentProjectViewModelMap.Values.ToList().ForEach(HomeRecentProjectViewModels.Add);
        }
        private void DoubleTappedCommandAction(DoubleTappedEventArgs _) {
            // Zero or several selected items do nothing.
            if (SelectedHomeRecentProjectViewModels.Count != 1) return;

            // ProjectName holds the entry's LoadedProjectPath, so this is the file path passed to
            // Load.
            var path = SelectedHomeRecentProjectViewModels[0].ProjectName;
            // The backup data and the shell are told only when Load reports success.
            if (ProjectInfo.Load(path)) {
                BackupData.ProjectLoad(ProjectInfo);
                ShellMessenger.OnModelChange(ProjectInfo);
            }
        }
        private void SelectionChangedCommandAction(SelectionChangedEventArgs args) {
            // A null argument resets the selection entirely.
            if (args == null) {
                SelectedHomeRecentProjectViewModels.Clear();
                return;
            }

            // OfType drops items of other types and nulls.
            var addedItems = args.AddedItems.OfType<HomeRecentProjectItemViewModel>().ToList();
            var removedSet = new HashSet<HomeRecentProjectItemViewModel>(args.RemovedItems.OfType<HomeRecentProjectItemViewModel>());
            var selectedSet = new HashSet<HomeRecentProjectItemViewModel>(SelectedHomeRecentProjectViewModels);

            addedItems.ForEach(added => {
                // The set stops an item that is already selected from being added twice, so each
                // item keeps the position of its first selection.
                if (selectedSet.Add(added)) {
                    SelectedHomeRecentProjectViewModels.Add(added);
                }
            });

            // Removals run after additions, so an item that is both added and removed in one event
            // ends up unselected.
            SelectedHomeRecentProjectViewModels.RemoveAll(removedSet.Contains);
        }

        private void ProjectInfo_ProjectSaved() {
            // Matched by path; if no recent entry matches, nothing is stamped, but the backup data
            // is still saved.
            var selectedProjectInfo = BackupData.RecentProjectSimpleInfos.FirstOrDefault(x => x.LoadedProjectPath == ProjectInfo.LoadedProjectPath);
            if (selectedProjectInfo != null) selectedProjectInfo.ModifiedDate = DateTime.Now;
            BackupData.Save();
        }

        /// <summary>
        /// The Reactive properties raise change notifications, so a bound row refreshes when an
        /// update rewrites them.
        /// </summary>
        public class HomeRecentProjectItemViewModel : ViewModelBase {
            [Reactive] public string Type { get; private set; }
            [Reactive] public string ProjectName { get; private set; }
            [Reactive] public string Date { get; private set; }

            public HomeRecentProjectItemViewModel(BackupData.RecentProjectSimpleInfo recentProjectSimpleInfo) {
                // Starting values are empty strings, so the properties are non-null before the
                // first update runs.
                Type = string.Empty;
                ProjectName = string.Empty;
                Date = string.Empty;
                HomeRecentProjectItemViewUpdate(recentProjectSimpleInfo);
            }

            public void HomeRecentProjectItemViewUpdate(BackupData.RecentProjectSimpleInfo recentProjectSimpleInfo) {
                Type = recentProjectSimpleInfo.DeepType;
                ProjectName = recentProjectSimpleInfo.LoadedProjectPath;
                // Uses the default ToString, so the date text follows the current culture.
                Date = recentProjectSimpleInfo.ModifiedDate.ToString();
            }
        }
    }
}
