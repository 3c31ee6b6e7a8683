using System.Collections.ObjectModel;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Infomation;

namespace SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels
{
    /// <summary>
    /// Data set info of the train page: labelled images per class, in total and per group.
    /// </summary>
    public class TrainDataListViewModel : ViewModelBase
    {
        public TrainDataListViewModel(ProjectInfo projectInfo, ShellMessenger shellMessenger, TrainManagerMessenger trainManagerMessenger)
        {
            ShellMessenger = shellMessenger;
            TrainManagerMessenger = trainManagerMessenger;

            Refresh();
            ShellMessenger.ModelChanged += ShellMessenger_ModelChanged;
            // The data set is edited on the DataSet page after the project opened (images, their
            // groups and classes), so the counts are read again on each of those changes.
            projectInfo.ImageInfoList.Added += (_, _) => Refresh();
            projectInfo.ImageInfoList.Removed += _ => Refresh();
            projectInfo.ImageInfoList.Updated += (_, _) => Refresh();
            projectInfo.ImageInfoList.Initialized += Refresh;
            projectInfo.ClassesInfoList.Removed += _ => Refresh();
            projectInfo.ClassesInfoList.Updated += Refresh;
        }

        private ShellMessenger ShellMessenger { get; }
        private TrainManagerMessenger TrainManagerMessenger { get; }

        public ObservableCollection<TrainDataListItem> TrainDataListItems { get; } = new ObservableCollection<TrainDataListItem>();

        private void ShellMessenger_ModelChanged(ProjectInfo projectInfo)
        {
            Refresh();
        }

        /// <summary>
        /// One row per key of ImageInfoList.ImageInfoCountMap (the class ids), named and coloured
        /// through ClassInfoList.
        /// </summary>
        private void Refresh()
        {
            TrainDataListItems.Clear();
            foreach (var (classId, count) in ImageInfoList.ImageInfoCountMap)
            {
                var groups = ImageInfoList.ImageGroupMap[classId];
                TrainDataListItems.Add(new TrainDataListItem(
                    ClassInfoList.i2s[classId],
                    ClassInfoList.i2ColorS[classId],
                    count,
                    groups["TrainSet"],
                    groups["ValidSet"],
                    groups["TestSet"]));
            }
        }

        /// <summary>
        /// One class row: name, colour ("#RRGGBB"), total and per-group counts.
        /// </summary>
        public record TrainDataListItem(string Name, string Color, int Count, int TrainSet, int ValidSet, int TestSet);

        #region Delegate
        public delegate TrainDataListViewModel Factory(TrainManagerMessenger trainManagerMessenger);
        #endregion
    }
}
