using System;
using System.Collections.Generic;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.ViewModels;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Nets;

namespace SolviTra.Core.DeepManager.Pages.Train.Dialogs.ViewModels
{
    /// <summary>
    /// Chooses the net and the optimizer to train, among those the project's deep type can build.
    /// OK writes the choice into the project (ModelType, OptimizerType), which the next training
    /// start builds.
    /// </summary>
    public class TrainAddListDialogViewModel : ViewModelBase, IDialogViewModel
    {
        /// <summary>
        /// The model names ClassificationNet and SegmentationNet build and train, by the project's
        /// DeepType. Their other names are left out: a SampleNet package is not rebuilt on load,
        /// DeepLabV3Plus gives a per-pixel output that a classification label does not fit,
        /// and the classifiers give one score per class where segmentation needs one per pixel.
        /// PSPNet takes inputs whose sides are multiples of 4, from 8 up, such as 224x224.
        /// </summary>
        private static readonly Dictionary<string, List<string>> ModelTypeMap = new Dictionary<string, List<string>>
        {
            ["Classification"] = new List<string> { "MobileNetV1", "MobileNetV2", "MobileNetV3", "ResNet", "AlexNet" },
            ["Segmentation"] = new List<string> { "PSPNet", "ResUNet", "DeepLabV3Plus" },
        };

        public TrainAddListDialogViewModel(ProjectInfo projectInfo)
        {
            ProjectInfo = projectInfo;
            Title = "Train List";

            ModelTypes = ModelTypeMap.TryGetValue(ProjectInfo.DeepType, out var modelTypes) ? modelTypes : new List<string>();
            // The optimizers the nets and ProjectInfo.Load accept.
            OptimizerTypes = new List<string> { nameof(OptimizerType.Adam), nameof(OptimizerType.AdamW) };
            SelectedModelType = ModelTypes.Contains(ProjectInfo.ModelType) ? ProjectInfo.ModelType : null;
            SelectedOptimizerType = OptimizerTypes.Contains(ProjectInfo.OptimizerType) ? ProjectInfo.OptimizerType : null;

            OkCommand = ReactiveCommand.Create(OkCommandAction);
            CancelCommand = ReactiveCommand.Create(CancelCommandAction);
        }

        private ProjectInfo ProjectInfo { get; }

        [Reactive] public string Title { get; set; }
        public List<string> ModelTypes { get; }
        public List<string> OptimizerTypes { get; }
        [Reactive] public string? SelectedModelType { get; set; }
        [Reactive] public string? SelectedOptimizerType { get; set; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        public event IDialogViewModel.CloseRequestedEventHandler? CloseRequested;

        public void OnDialogOpened()
        {
        }

        public void OnDialogClosed()
        {
        }

        private void OkCommandAction()
        {
            // Nothing chosen leaves the project's value as it is.
            if (SelectedModelType is not null)
                ProjectInfo.ModelType = SelectedModelType;
            if (SelectedOptimizerType is not null)
            {
                ProjectInfo.OptimizerType = SelectedOptimizerType;
                ProjectInfo.EOptimizerType = Enum.Parse<OptimizerType>(SelectedOptimizerType);
            }
            CloseRequested?.Invoke(new DialogResult { Type = IDialogResult.ResultType.OK });
        }

        private void CancelCommandAction()
        {
            CloseRequested?.Invoke(new DialogResult { Type = IDialogResult.ResultType.Cancel });
        }
    }
}
