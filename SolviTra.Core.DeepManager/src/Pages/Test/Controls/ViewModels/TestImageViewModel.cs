/*
 * Drives the test page's image canvas: when the messenger reports a new image, it builds a Label
 * from that image and its label polygons and assigns it to SelectedLabel, whose setter tears down
 * the previous image and mask nodes in DecoratorWorld and rebuilds them. GetCurrentImage picks the
 * original or the labeled image file and caches each until the next page change clears both. The
 * tested-label toggle rebuilds the same image without re-fitting the camera, while a page change
 * re-fits it. AttachedToLogicalTreeCommand sets zoom limits and default LabelNode styles, the
 * merge and truncate commands start polygon creation of LabelNodes, and Escape returns to
 * selection.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using SolviTra.Core.DeepManager.Core.Structure.VisualTreeStructures;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Image;
using SolviTra.Core.Image.OpenCV;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.VisualTree.Shapes;
using SolviTra.Avalonia.Infrastructure.Common;
using Emgu.CV;
using ReactiveUI;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using SolviTra.Avalonia.VisualTree.Common;
using Avalonia.Media;
using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels
{
    public class TestImageViewModel
        : ViewModelBase
    {
        /// <summary>
        /// TestManagerViewModel invokes this delegate with the one messenger it shares across the
        /// page's view models.
        /// </summary>
        public delegate TestImageViewModel Factory(TestManagerMessenger testManagerMessenger);

        public TestImageViewModel(
            StatusLeftBarViewModel statusLeftBarViewModel,
            TestManagerMessenger testManagerMessenger,
            IImageOperationService imageOperationService,
            ProjectInfo projectInfo)
        {
            StatusLeftBarViewModel = statusLeftBarViewModel;
            TestManagerMessenger = testManagerMessenger;
            ImageOperationService = imageOperationService;
            ProjectInfo = projectInfo;

            AttachedToLogicalTreeCommand = ReactiveCommand.Create(AttachedToLogicalTreeCommandAction);
            LoadedCommand = ReactiveCommand.Create(LoadedCommandAction);
            KeyDownCommand = ReactiveCommand.Create<SolviTra.Avalonia.Infrastructure.Common.Inputs.KeyEventArgs>(KeyDownCommandAction);

            MergeMaskCommand = ReactiveCommand.Create(MergeMaskCommandAction);
            TruncMaskCommand = ReactiveCommand.Create(TruncMaskCommandAction);

            DecoratorWorld = new DecoratorWorld();

            ViewRect = new ViewRect();
            ControlInteractor = new ControlInteractor();

            DrawingPropertyMap = new DrawingPropertyMap();
            ControlPropertyMap = new ControlPropertyMap();

            // The messenger holds these handlers, so it keeps this view model alive for as long as
            // it lives itself.
            TestManagerMessenger.TestImageTopBarZoomFitClicked += TestManagerMessenger_TestImageTopBarZoomFitClicked;
            TestManagerMessenger.TestImageTopBarTestedLabelClicked += TestManagerMessenger_TestImageTopBarTestedLabelClicked;
            TestManagerMessenger.TestPageListChanged += TestManagerMessenger_TestPageListChanged;
        }

        #region Containers



        #endregion Containers

        #region Dependencies
        private StatusLeftBarViewModel StatusLeftBarViewModel { get; }
        private TestManagerMessenger TestManagerMessenger { get; }
        private IImageOperationService ImageOperationService { get; }
        private ProjectInfo ProjectInfo { get; }
        #endregion

        #region Properties

        public DecoratorWorld DecoratorWorld { get; }

        public ViewRect ViewRect { get; }

        public ControlInteractor ControlInteractor { get; }

        public DrawingPropertyMap DrawingPropertyMap { get; }
        public ControlPropertyMap ControlPropertyMap { get; }

        public ICommand AttachedToLogicalTreeCommand { get; }
        public ICommand LoadedCommand { get; }

        public ICommand KeyDownCommand { get; }

        public ICommand MergeMaskCommand { get; }
        public ICommand TruncMaskCommand { get; }

        public SolviTra.Core.DeepManager.Core.Structure.VisualTreeStructures.Label SelectedLabel
        {
            get => _selectedLabel;
            set
            {
                // Assigning the value already held does nothing; the teardown and rebuild below
                // run only when the label changes.
                if (_selectedLabel == value)
                    return;

                // Teardown of the old canvas: the image node and its drawing property, then the
                // current selection, then every mask node.
                if (_selectedLabel != null)
                {
                    if (DecoratorWorld.ReadOnlyImageNodes.Any())
                    {
                        DrawingPropertyMap.Remove(DecoratorWorld.ReadOnlyImageNodes.First());

                        DecoratorWorld.Remove(DecoratorWorld.ReadOnlyImageNodes.First());
                    }
                    ControlInteractor.ClearSelection();
                    // ToList takes a snapshot, so removing nodes does not change the sequence
                    // being enumerated.
                    foreach (var node in DecoratorWorld.ReadOnlyMaskNodes.ToList())
                    {
                        DecoratorWorld.Remove(node);
                    }
                };

                _selectedLabel = value;

                if (_selectedLabel != null)
                {
                    // The image node is built first, then the mask nodes for the image's labels.
                    InitializeImageNode();
                    InitializeMaskNodes();
                }
            }
        }
        private SolviTra.Core.DeepManager.Core.Structure.VisualTreeStructures.Label _selectedLabel = null;
        /// <summary>
        /// Set by the top bar's tested-label toggle; GetCurrentImage reads it to choose between the
        /// original and the labeled image.
        /// </summary>
        private bool _onTestedLabel = false;
        /// <summary>
        /// True after a page change, so the new image is fitted to the view; false after the
        /// toggle, so switching images keeps the current zoom and pan.
        /// </summary>
        private bool _onZoomFit = true;

        /// <summary>
        /// Cached per page: GetCurrentImage fills these on first use, and the page-change handler
        /// resets both to null.
        /// </summary>
        public SolviTra.Core.Image.IImage OriginalImage { get; set; } = new CVImage();

        public SolviTra.Core.Image.IImage TestedLabelImage { get; set; } = new CVImage();
        /// <summary>
        /// The page whose files and labels are shown; replaced on each page change and read again
        /// when the toggle rebuilds the label.
        /// </summary>
        private ImageInfo _currentImageInfo = new ImageInfo();
        #endregion Properties

        #region Command Actions

        private void AttachedToLogicalTreeCommandAction()
        {
            // A zoom factor from 0.01 to 10 limits the view to between 1% and 1000%.
            ViewRect.CameraZoomFactorMax = 10;
            ViewRect.CameraZoomFactorMin = 0.01;

            // LabelNodes get a yellow outline and a yellow fill at alpha 64 of 255; the control
            // map lets them be selected, moved, rotated and resized.
            DrawingPropertyMap.UseDefault = false;
            DrawingPropertyMap.AddDefault(typeof(LabelNode),
                new DrawingProperty
                {
                    FillColor = System.Drawing.Color.FromArgb(64, System.Drawing.Color.Yellow),
                    LineColor = System.Drawing.Color.Yellow,
                    LineThickness = 2
                });

            ControlPropertyMap.UseDefault = true;
            ControlPropertyMap.AddDefault(typeof(LabelNode),
                new ControlProperty
                {
                    Selectable = true,
                    CanTranslation = true,
                    CanRotation = true,
                    CanResizing = true,
                });
        }

        void LoadedCommandAction()
        {
            // Fits only once a label has put an image node on the canvas; before that, the first
            // page change does the fit.
            if (DecoratorWorld.ReadOnlyImageNodes.Any() == false)
                return;

            ViewRect.ZoomFit(DecoratorWorld.ReadOnlyImageNodes.First(), 1);
        }
        private void KeyDownCommandAction(SolviTra.Avalonia.Infrastructure.Common.Inputs.KeyEventArgs keyEventArgs)
        {
            if (keyEventArgs == null)
                return;

            // Selection Interactor
            if (keyEventArgs.Key == SolviTra.Avalonia.Infrastructure.Common.Inputs.Key.Escape)
            {
                // Escape leaves whatever interactable is active, such as a polygon tool started by
                // the merge or truncate command, and goes back to selection.
                ControlInteractor.SelectSelectionInteractable();
            }
        }

        void MergeMaskCommandAction()
        {
            // Starts a polygon tool that creates LabelNode shapes in DecoratorWorld in Merge mode;
            // TruncMaskCommandAction differs only in using Truncate.
            ControlInteractor.SelectCreatingPolygonInteractable(typeof(LabelNode), DecoratorWorld, ControlInteractor.CreationMode.Merge);
        }

        void TruncMaskCommandAction()
        {
            ControlInteractor.SelectCreatingPolygonInteractable(typeof(LabelNode), DecoratorWorld, ControlInteractor.CreationMode.Truncate);
        }
        #endregion Command Actions

        #region Event Handlers
        void TestManagerMessenger_TestImageTopBarZoomFitClicked()
        {
            // Same guard as LoadedCommandAction; after fitting, the status bar shows the F key
            // hint.
            if (DecoratorWorld.ReadOnlyImageNodes.Count == 0)
                return;

            ViewRect.ZoomFit(DecoratorWorld.ReadOnlyImageNodes.First(), 1);

            StatusLeftBarViewModel.KeyMessage("F", "Fit Image 선택");
        }
        void TestManagerMessenger_TestImageTopBarTestedLabelClicked(bool onOff)
        {
            _onTestedLabel = onOff;
            // Before a row is selected there is no image to switch; the choice holds for the first.
            if (SelectedLabel == null) return;
            // The toggle swaps the image under the same labels, so the view keeps its zoom.
            // Building a new Label makes the setter rebuild the canvas with the image
            // GetCurrentImage now picks. The caches are kept, so toggling back and forth does not
            // reload files.
            _onZoomFit = false;

            SelectedLabel = new SolviTra.Core.DeepManager.Core.Structure.VisualTreeStructures.Label(GetCurrentImage())
            {
                MaskPolygons = _currentImageInfo.LabelInfos
                .Select(label => label.LabelNode.GlobalShape.ReadOnlyPoints.Select(point => new DoublePoint(point.X, point.Y)).ToList()).ToList(),
                MaskColors = _currentImageInfo.LabelInfos.Select(label => ClassInfoList.i2Color[label.Class]).ToList()
            };
        }

        void TestManagerMessenger_TestPageListChanged(ImageInfo imageInfo)
        {
            // Clearing both caches forces GetCurrentImage to read the new page's files.
            TestedLabelImage = null;
            OriginalImage = null;

            _onZoomFit = true;

            // Stored before GetCurrentImage runs, because it reads the file paths from this field.
            _currentImageInfo = imageInfo;
            // Each polygon copies the global-space points of one LabelNode into DoublePoints, and
            // each colour comes from that label's class. Both lists therefore have one entry per
            // label, so the count check in InitializeMaskNodes passes.
            SelectedLabel = new SolviTra.Core.DeepManager.Core.Structure.VisualTreeStructures.Label(GetCurrentImage())
            {
                MaskPolygons = imageInfo.LabelInfos
                .Select(label => label.LabelNode.GlobalShape.ReadOnlyPoints.Select(point => new DoublePoint(point.X, point.Y)).ToList()).ToList(),
                MaskColors = imageInfo.LabelInfos.Select(label => ClassInfoList.i2Color[label.Class]).ToList()
            };

        }


        #endregion Event Handlers

        #region Manage View
        private void InitializeImageNode()
        {
            if (SelectedLabel == null)
                return;

            // Removes a leftover image node and its drawing property before adding the new one.
            if (DecoratorWorld.ReadOnlyImageNodes.Any())
            {
                DrawingPropertyMap.Remove(DecoratorWorld.ReadOnlyImageNodes.First());

                DecoratorWorld.Remove(DecoratorWorld.ReadOnlyImageNodes.First());
            }

            // Sized to the image and positioned at half its width and height: a 1920×1080 image is
            // placed at (960, 540).
            var imageNode = new ImageNode
            {
                Shape = new RectShape(SelectedLabel.Image.Width, SelectedLabel.Image.Height),
                Position = new Vector2d(SelectedLabel.Image.Width / 2, SelectedLabel.Image.Height / 2)
            };
            DecoratorWorld.Add(imageNode);

            DrawingPropertyMap.Add(imageNode, new DrawingProperty
            {
                FillColor = System.Drawing.Color.Transparent,
                LineColor = System.Drawing.Color.Tan,
                LineThickness = 2,
                Image = SelectedLabel.Image.DisplayMat,
                ImageDrawingMode = ImageDrawingMode.CenterCrop
            });

            if (_onZoomFit)
                ViewRect.ZoomFit(imageNode, 1);
        }
        private void InitializeMaskNodes()
        {
            if (SelectedLabel == null)
                return;

            // On a mismatch nothing is removed or added, so the mask nodes stay as they are.
            if (SelectedLabel.MaskColors.Count != SelectedLabel.MaskPolygons.Count)
                return;

            ControlInteractor.ClearSelection();
            foreach(var node in DecoratorWorld.ReadOnlyMaskNodes.ToList())
            {
                DecoratorWorld.Remove(node);
                DrawingPropertyMap.Remove(node);
            } 

            // The project's selected image supplies the labels rather than _currentImageInfo. Its
            // LabelNodes are added directly instead of nodes built from
            // SelectedLabel.MaskPolygons.
            var imageInfo = ProjectInfo.ImageInfoList.SelectedImageInfo;
            foreach(var label in imageInfo.LabelInfos)
            {
                var labelNode = label.LabelNode;
                var color = ClassInfoList.i2Color[label.Class];

                // Fill and outline share the class colour at alpha 64, so the image stays visible
                // under the mask.
                DrawingPropertyMap.Add(labelNode, new DrawingProperty
                {
                    FillColor = System.Drawing.Color.FromArgb(64, color),
                    LineColor = System.Drawing.Color.FromArgb(64, color),
                    LineThickness = 1,
                    ImageDrawingMode = ImageDrawingMode.CenterCrop
                });

                DecoratorWorld.Add(labelNode);
            }
        }

        /// <summary>
        /// Loads lazily and caches. Without the labeled toggle it returns the original image; with
        /// the toggle it returns the labeled image, or the original when the image has none (it
        /// was not tested, or the test was a classification one, which writes none), and an empty
        /// CVImage when a file is missing or cannot be loaded.
        /// </summary>
        private SolviTra.Core.Image.IImage GetCurrentImage()
        {
            // && binds tighter than ||, so the original is used when the toggle is off, or when no
            // labeled image is cached and none can be loaded. The load in this condition only
            // probes; the else branch loads again to keep the Mat.
            if (_onTestedLabel == false || TestedLabelImage == null && !_currentImageInfo.LabeldImageLoad(out _))
            {
                if (OriginalImage == null)
                {
                    if (File.Exists(_currentImageInfo.FullPath))
                    {
                        // Read as a colour image; the service builds an IImage from the Mat's
                        // width, height, channel count and data pointer.
                        var originalMat = new Mat(_currentImageInfo.FullPath, Emgu.CV.CvEnum.ImreadModes.Color);
                        OriginalImage = ImageOperationService.Create(
                            originalMat.Width,
                            originalMat.Height,
                            originalMat.NumberOfChannels,
                            originalMat.DataPointer);
                    }
                }
                return OriginalImage ?? new CVImage();
            }
            else
            {
                if (TestedLabelImage == null)
                {
                    if (_currentImageInfo.LabeldImageLoad(out var mat))
                    {
                        TestedLabelImage = ImageOperationService.Create(
                            mat.Width,
                            mat.Height,
                            mat.NumberOfChannels,
                            mat.DataPointer);
                    }
                }

                // If the labeled load failed, it falls back to the cached original and then to an
                // empty CVImage. The original is null here when it has never been loaded.
                return TestedLabelImage ?? (OriginalImage ?? new CVImage());
            }
        }
        #endregion Manage View
    }
}
