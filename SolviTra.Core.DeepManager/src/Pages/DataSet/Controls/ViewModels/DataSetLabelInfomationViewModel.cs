/*
 * Keeps the label panel of the data set page in step with the labels of one image. Each label
 * whose Class isn't -1 gets a row that shows a running number, its class name and colour, and a
 * visibility flag. Rows are held in a map keyed by LabelInfo, and the bound collection is rebuilt
 * from that map after image, page, label and class events from the project and the page messenger.
 * All rows take their numbers from one static counter, so each rebuild resets or repositions it
 * before it creates rows. ClearEvents unsubscribes rows from their labels' ViewChanged events
 * before rows are dropped, and visibility toggles on a row go back out through the messenger.
 */
using Avalonia.Controls.Notifications;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Structure.VisualTreeStructures;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels
{
    public class DataSetLabelInfomationViewModel : ViewModelBase
    {
        int labelsHeight;
        /// <summary>
        /// Set to 65 for classification projects and 200 for detection or segmentation projects,
        /// both on project load and on every model change.
        /// </summary>
        public int LabelsHeight
        {
            get => labelsHeight;
            set => this.RaiseAndSetIfChanged(ref labelsHeight, value);
        }
        /// <summary>
        /// The rows shown in the view; DataSetLabelInfomationListViewModelsInit fills it from the
        /// map's values, in the map's enumeration order.
        /// </summary>
        ObservableCollection<DataSetLabelInfomationListViewModel> dataSetLabelInfomationListViewModels;
        public ObservableCollection<DataSetLabelInfomationListViewModel> DataSetLabelInfomationListViewModels
        {
            get => dataSetLabelInfomationListViewModels;
            set => this.RaiseAndSetIfChanged(ref dataSetLabelInfomationListViewModels, value);
        }

        ShellMessenger ShellMessenger { get; }
        DataSetManagerMessenger DataSetManagerMessenger { get; }
        ProjectInfo ProjectInfo { get; }

        /// <summary>
        /// Holds the row for each shown label of the current image, keyed by its LabelInfo; it
        /// outlives the rebuilds of the bound collection and is the source they copy from.
        /// </summary>
        Dictionary<LabelInfo, DataSetLabelInfomationListViewModel> DataSetLabelInfomationListViewModelMap { get; set; }
        /// <summary>
        /// Holds the rows for the labels last selected in the image view; each selection replaces
        /// the whole list.
        /// </summary>
        List<DataSetLabelInfomationListViewModel> SelectedDataSetLabelInfomationListViewModels { get; set; }

        public System.Windows.Input.ICommand SelectionChangedCommand { get; }
        /// <summary>
        /// The image whose labels are listed; it is null until the first image update or page
        /// change, and the class-change and selection handlers do nothing while it is null.
        /// </summary>
        ImageInfo CurrentImageInfo { get; set; }

        public DataSetLabelInfomationViewModel(ShellMessenger shellMessenger,
                                               DataSetManagerMessenger dataSetManagerMessenger,
                                               ProjectInfo projectInfo)
        {
            ShellMessenger = shellMessenger;
            DataSetManagerMessenger = dataSetManagerMessenger;
            ProjectInfo = projectInfo;

            DataSetLabelInfomationListViewModels = new ObservableCollection<DataSetLabelInfomationListViewModel>();
            DataSetLabelInfomationListViewModelMap = new Dictionary<LabelInfo, DataSetLabelInfomationListViewModel>();
            SelectedDataSetLabelInfomationListViewModels = new List<DataSetLabelInfomationListViewModel>();
            SelectionChangedCommand = ReactiveCommand.Create<DataSetLabelInfomationListViewModel>(SelectionChangedCommandAction);

            ProjectInfo.ImageInfoList.Updated += ProjectInfo_ImageInfoList_Updated;
            DataSetManagerMessenger.DataSetPageListChanged += DataSetManagerMessenger_DataSetPageListChanged;
            DataSetManagerMessenger.DataSetPageImageClassChanged += DataSetManagerMessenger_DataSetPageImageClassChanged;
            ProjectInfo.ClassesInfoList.ClassNameChanged += ProjectInfo_ClassesInfoList_ClassNameChanged;
            ProjectInfo.ClassesInfoList.ClassColorChanged += ProjectInfo_ClassesInfoList_ClassColorChanged;
            ProjectInfo.ImageInfoList.AddedLabel += ProjectInfo_ImageInfoList_AddedLabel;
            ProjectInfo.ImageInfoList.RemovingLabel += ProjectInfo_ImageInfoList_RemovingLabel;
            DataSetManagerMessenger.DataSetImageViewLabelClassChanged += DataSetManagerMessenger_DataSetImageViewLabelClassChanged;
            DataSetManagerMessenger.DataSetImageViewLabelSelected += DataSetManagerMessenger_DataSetImageViewLabelSelected;
            ProjectInfo.ProjectLoaded += ProjectInfo_ProjectLoaded;
            // A project started in memory (Home's segmentation and detection starts) is not
            // loaded, so the list height follows every model change as well.
            ShellMessenger.ModelChanged += _ => ProjectInfo_ProjectLoaded();
        }


        /// <summary>
        /// Only the last image in the updated list becomes current; an empty list makes Last()
        /// throw. Its rows are built again from the start, so they number from 1.
        /// </summary>
        private void ProjectInfo_ImageInfoList_Updated(List<ImageInfo> imageInfos, string type)
        {
            CurrentImageInfo = imageInfos.Last();
            ClearEvents();
            DataSetLabelInfomationListViewModelMap.Clear();
            DataSetLabelInfomationListViewModelMapInit(CurrentImageInfo.LabelInfos);
            DataSetLabelInfomationListViewModelsInit();
        }
        public void DataSetLabelInfomationListViewModelsInit()
        {
            // Clears the old collection, whose rows stay in the map, then swaps in a new
            // collection of the map's rows. Rows keep the Index they were given when built, so
            // resetting the counter here only affects rows built afterwards.
            this.DataSetLabelInfomationListViewModels.Clear();
            DataSetLabelInfomationListViewModel.ClearIndex();

            DataSetLabelInfomationListViewModels = new ObservableCollection<DataSetLabelInfomationListViewModel>(DataSetLabelInfomationListViewModelMap.Values.ToList());
        }
        /// <summary>
        /// Adds rows to the map without clearing it, so a repeated LabelInfo replaces its row, which
        /// is unsubscribed from the label first. The counter is first moved to the last row's Index
        /// so new rows keep numbering on from it, or from 1 when the map is empty.
        /// </summary>
        public void DataSetLabelInfomationListViewModelMapInit(List<LabelInfo> labelInfos)
        {
            DataSetLabelInfomationListViewModel._index = DataSetLabelInfomationListViewModelMap.Count != 0
                ? long.Parse(DataSetLabelInfomationListViewModelMap.Last().Value.Index) : 0;
            foreach (var labelInfo in labelInfos)
            {
                if (labelInfo.Class == -1)
                    continue;
                if (DataSetLabelInfomationListViewModelMap.TryGetValue(labelInfo, out var replaced))
                    replaced.ClearEvents();
                DataSetLabelInfomationListViewModelMap[labelInfo] = new DataSetLabelInfomationListViewModel(DataSetManagerMessenger, labelInfo);
            }
        }
        /// <summary>
        /// Switching pages drops all rows, unsubscribed from their labels, before loading the new
        /// image's labels.
        /// </summary>
        public void DataSetManagerMessenger_DataSetPageListChanged(ImageInfo imageInfo)
        {
            ClearEvents();
            DataSetLabelInfomationListViewModelMap.Clear();
            CurrentImageInfo = imageInfo;
            DataSetLabelInfomationListViewModelMapInit(imageInfo.LabelInfos);
            DataSetLabelInfomationListViewModelsInit();
        }
        /// <summary>
        /// Forwards the picked row's label to the rest of the page; a null parameter sends nothing.
        /// </summary>
        public void SelectionChangedCommandAction(DataSetLabelInfomationListViewModel dataSetLabelInfomationListViewModel)
        {
            if (dataSetLabelInfomationListViewModel == null)
                return;
            DataSetManagerMessenger.OnDataSetLabelInfomationViewLabelChanged(dataSetLabelInfomationListViewModel.LabelInfo);
        }
        public void ClearEvents()
        {
            foreach (var viewModel in DataSetLabelInfomationListViewModels)
            {
                viewModel.ClearEvents();
            }
        }
        /// <summary>
        /// Handles a class change of the page's image while the list has at most one row: a single
        /// row takes the class's name and colour in place, and an empty list gets a new visible row
        /// for that class.
        /// </summary>
        private void DataSetManagerMessenger_DataSetPageImageClassChanged(ClassInfo classInfo)
        {
            if (DataSetLabelInfomationListViewModels.Count == 1)
            {
                DataSetLabelInfomationListViewModels[0].Color = classInfo.Color;
                DataSetLabelInfomationListViewModels[0].Name = classInfo.Name;
            }
            else if (DataSetLabelInfomationListViewModels.Count == 0)
            {
                // This row takes the next number from the shared counter but isn't added to the
                // map, so the next rebuild from the map drops it.
                LabelInfo labelInfo = new LabelInfo() { Class = ClassInfoList.s2i[classInfo.Name], View = true };
                DataSetLabelInfomationListViewModels.Add(new DataSetLabelInfomationListViewModel(DataSetManagerMessenger, labelInfo));
            }
            else
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Rebuilds the rows of the current image into the bound collection and the map, so later
        /// rebuilds from the map show the new names and colours. As in the map, Class -1 labels
        /// get no row, and the old rows are unsubscribed from their labels.
        /// </summary>
        private void ProjectInfo_ClassesInfoList_ClassNameChanged(ClassInfo classInfo, string newClassName)
        {
            if (CurrentImageInfo == null)
                return;
            ClearEvents();
            DataSetLabelInfomationListViewModels.Clear();
            // Because the counter is reset, rows number 1, 2, 3 in the image's label order and
            // Class -1 labels are skipped: labels of classes 0, -1 and 2 give rows 1 and 2.
            DataSetLabelInfomationListViewModel.ClearIndex();
            foreach (LabelInfo labelInfo in CurrentImageInfo.LabelInfos)
            {
                if (labelInfo.Class == -1)
                    continue;
                DataSetLabelInfomationListViewModels.Add(DataSetLabelInfomationListViewModelMap[labelInfo] = new DataSetLabelInfomationListViewModel(DataSetManagerMessenger, labelInfo));
            }
        }

        /// <summary>
        /// Does the same rebuild as the name-change handler, numbered from 1, so each new row reads
        /// its class colour through its constructor.
        /// </summary>
        private void ProjectInfo_ClassesInfoList_ClassColorChanged(ClassInfo classInfo, string newClassColor)
        {
            if (CurrentImageInfo == null)
                return;
            ClearEvents();
            DataSetLabelInfomationListViewModels.Clear();
            DataSetLabelInfomationListViewModel.ClearIndex();
            foreach (LabelInfo labelInfo in CurrentImageInfo.LabelInfos)
            {
                if (labelInfo.Class == -1)
                    continue;
                DataSetLabelInfomationListViewModels.Add(DataSetLabelInfomationListViewModelMap[labelInfo] = new DataSetLabelInfomationListViewModel(DataSetManagerMessenger, labelInfo));
            }
        }
        /// <summary>
        /// Gives new labels rows numbered on from the last row in the map: if that row's Index is
        /// 3, two added labels become rows 4 and 5. The whole list is then rebuilt from the map.
        /// </summary>
        private void ProjectInfo_ImageInfoList_AddedLabel(List<LabelInfo> labelInfos)
        {
            DataSetLabelInfomationListViewModelMapInit(labelInfos);
            DataSetLabelInfomationListViewModelsInit();
        }
        /// <summary>
        /// Finds each removed node's LabelInfo through the static ImageInfo.LabelInfoMap and drops
        /// its row; nodes with no entry or no row are skipped. Remaining rows keep their numbers,
        /// so removing row 2 of rows 1 to 3 leaves 1 and 3.
        /// </summary>
        private void ProjectInfo_ImageInfoList_RemovingLabel(List<LabelNode> labelNodes)
        {
            foreach (var labelNode in labelNodes)
            {
                if (ImageInfo.LabelInfoMap.ContainsKey(labelNode))
                {
                    if (DataSetLabelInfomationListViewModelMap.ContainsKey(ImageInfo.LabelInfoMap[labelNode]))
                    {
                        DataSetLabelInfomationListViewModelMap.Remove(ImageInfo.LabelInfoMap[labelNode]);
                    }
                }
            }
            DataSetLabelInfomationListViewModelsInit();
        }
        private void DataSetManagerMessenger_DataSetImageViewLabelClassChanged(List<LabelNode> labelNodes)
        {
            // Runs before the lookups below. The node and its LabelInfo must both have entries,
            // because these map indexers are used without checks.
            ProjectInfo.ImageInfoList.SelectedImageInfo.LabelInfoMapUpdate();
            foreach (var labelNode in labelNodes)
            {
                LabelInfo labelInfo = ImageInfo.LabelInfoMap[labelNode];
                // Updates the existing row in place, keeping its Index, before the list is rebuilt
                // from the map.
                DataSetLabelInfomationListViewModelMap[labelInfo].DataSetLabelInfomationListViewModelUpdate(labelInfo);
            }
            DataSetLabelInfomationListViewModelsInit();
        }
        /// <summary>
        /// Matches each node to the first label of the current image that has that node. Nodes with
        /// no label, and labels with no row such as Class -1 ones, are left out of the selection.
        /// </summary>
        private void DataSetManagerMessenger_DataSetImageViewLabelSelected(List<LabelNode> labelNodes)
        {
            if (CurrentImageInfo == null)
                return;

            List<LabelInfo> selectedLabelInfos = new List<LabelInfo>();
            foreach (var labelNode in labelNodes)
            {
                var selectedLabelInfo = CurrentImageInfo.LabelInfos
                    .Where(label => label.LabelNode == labelNode)
                    .FirstOrDefault();
                if (selectedLabelInfo != null)
                {
                    selectedLabelInfos.Add(selectedLabelInfo);
                }
            }


            List<DataSetLabelInfomationListViewModel> selectedViewModels = new List<DataSetLabelInfomationListViewModel>();
            foreach (LabelInfo labelInfo in selectedLabelInfos)
            {
                if (DataSetLabelInfomationListViewModelMap.ContainsKey(labelInfo))
                    selectedViewModels.Add(DataSetLabelInfomationListViewModelMap[labelInfo]);
            }
            SelectedDataSetLabelInfomationListViewModels = selectedViewModels;
        }
        /// <summary>
        /// Sets the list height from the project type; any type other than classification,
        /// detection or segmentation throws.
        /// </summary>
        private void ProjectInfo_ProjectLoaded()
        {
            LabelsHeight = ProjectInfo.EDeepType switch
            {
                DeepType.Classification => 65,
                DeepType.Detection or DeepType.Segmentation => 200,
                _ => throw new NotImplementedException("구현 필요"),
            };
        }

        /// <summary>
        /// One row of the list, bound to one LabelInfo; it passes visibility changes both ways
        /// between the row and the label.
        /// </summary>
        public class DataSetLabelInfomationListViewModel : ViewModelBase
        {
            /// <summary>
            /// Shared by every row: each constructor bumps it and takes the new value as its Index,
            /// so the owner resets it with ClearIndex or sets it before building rows.
            /// </summary>
            public static long _index = 0;
            public LabelInfo LabelInfo { get; }
            DataSetManagerMessenger DataSetManagerMessenger { get; }

            string index;
            string name;
            string color;
            bool view;
            public System.Windows.Input.ICommand ViewChangedCommand { get; }

            public DataSetLabelInfomationListViewModel(DataSetManagerMessenger dataSetManagerMessenger, LabelInfo labelInfo)
            {
                // These placeholders are overwritten at once by the update below, which reads the
                // class tables.
                this.Name = "-";
                this.Color = "-";
                this.View = true;
                DataSetManagerMessenger = dataSetManagerMessenger;
                LabelInfo = labelInfo;

                DataSetLabelInfomationListViewModelUpdate(this.LabelInfo);
                // Pre-increments the counter: with the counter at 3, the row gets "4" and the
                // counter is left at 4.
                this.Index = $"{_index += 1}";
                this.ViewChangedCommand = ReactiveUI.ReactiveCommand.Create<bool?>(ViewChangedCommandAction);
                // The label keeps a reference to this row through this handler until ClearEvents
                // removes it.
                LabelInfo.ViewChanged += LabelInfo_ViewChanged;
            }
            public string Index
            {
                get => index;
                set => this.RaiseAndSetIfChanged(ref index, value);
            }
            public string Name
            {
                get => name;
                set => this.RaiseAndSetIfChanged(ref name, value);
            }
            public string Color
            {
                get => color;
                set => this.RaiseAndSetIfChanged(ref color, value);
            }
            public bool View
            {
                get => view;
                set => this.RaiseAndSetIfChanged(ref view, value);
            }
            public static void ClearIndex() => _index = 0;
            /// <summary>
            /// Looks up the name and colour by the label's class number in ClassInfoList's tables;
            /// the owner's map builds skip Class -1 labels, so those never reach here from them.
            /// </summary>
            public void DataSetLabelInfomationListViewModelUpdate(LabelInfo labelInfo)
            {
                this.Name = ClassInfoList.i2s[labelInfo.Class];
                this.Color = ClassInfoList.i2ColorS[labelInfo.Class];
                // The row shows the label's own visibility, hidden labels included.
                this.View = labelInfo.View;
            }
            /// <summary>
            /// A null checkbox state is ignored; otherwise the row's own View, not the argument, is
            /// copied to the label and announced to the page.
            /// </summary>
            private void ViewChangedCommandAction(bool? isChecked)
            {
                if (isChecked == null)
                    return;
                this.LabelInfo.View = this.View;
                DataSetManagerMessenger.OnDataSetPageLabelViewChanged(LabelInfo);
            }
            /// <summary>
            /// Mirrors a visibility change made on the label itself into the row and forwards it to
            /// the page.
            /// </summary>
            private void LabelInfo_ViewChanged(LabelInfo labelInfo)
            {
                this.View = labelInfo.View;
                DataSetManagerMessenger.OnDataSetPageLabelViewChanged(labelInfo);
            }

            /// <summary>
            /// Must run before a row is dropped, or the label keeps calling this row.
            /// </summary>
            internal void ClearEvents()
            {
                LabelInfo.ViewChanged -= LabelInfo_ViewChanged;
            }
        }
        /// <summary>
        /// Callers pass only the page messenger; ShellMessenger and ProjectInfo come from whatever
        /// creates this delegate.
        /// </summary>
        public delegate DataSetLabelInfomationViewModel Factory(DataSetManagerMessenger dataSetManagerMessenger);
    }
}
