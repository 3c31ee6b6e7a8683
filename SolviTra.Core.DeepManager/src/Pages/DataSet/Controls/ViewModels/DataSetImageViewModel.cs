/*
 * Shows one dataset image for labelling. It loads the picked image from disk, builds the view to
 * show (original, histogram-equalized, HSV, one colour channel or a tested-label image), and
 * places it in DecoratorWorld as an image node with label mask nodes on top. Top-bar and page-list
 * events from DataSetManagerMessenger drive what is shown. ControlInteractor events for drawing,
 * selecting and transforming flow back as LabelInfo changes on ProjectInfo.ImageInfoList and as
 * messages. Assigning a new SelectedLabel is the central step: it clears history, selection and
 * masks, then rebuilds the image and mask nodes. GetCurrentImage reads the shared view flags and
 * cached images, and SetProcessingImage must run before it whenever equalization or HSV is on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using Avalonia.Media.Imaging;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Helpers;
using SolviTra.Avalonia.Infrastructure.Common.Inputs;
using SolviTra.Avalonia.VisualTree.Common;
using SolviTra.Core.Authorization.Services;
using SolviTra.Core.DeepManager.Core.Structure.VisualTreeStructures;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Image;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Image.OpenCV;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.NN;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.Shapes;
using Autofac;
using ReactiveUI;
using System;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using SolviTra.Avalonia.Infrastructure.Common.Converters;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.TorchSharp.Helpers;
using Color = System.Drawing.Color;
using Logger = Serilog.Log;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels
{
	public class DataSetImageViewModel : ViewModelBase
	{
		/// <summary>
		/// Backing field for SelectedLabel. The setter compares references, so assigning the same
		/// instance again rebuilds nothing.
		/// </summary>
		private Core.Structure.VisualTreeStructures.Label _selectedLabel;
		/// <summary>
		/// True while the ROI tool is on. ControlInteractor_NodeCreated then sends a new rectangle
		/// to the ROI list instead of the image's labels.
		/// </summary>
		private bool _onRoiSettingMode;
		/// <summary>
		/// When true, GetCurrentImage prefers TestedLabelImage over every other view.
		/// </summary>
		private bool _onTestedLabel;
		/// <summary>
		/// Read by InitializeImageNode. A new image sets it so the camera fits the image. The HSV,
		/// tested-label and channel handlers clear it so switching the view keeps the current
		/// camera.
		/// </summary>
		private bool _onZoomFit;
		/// <summary>
		/// Undoable and Redoable mirror HistoryService through its change events, so bound buttons
		/// follow the history state.
		/// </summary>
		[Reactive] public bool Undoable { get; set; }
		[Reactive] public bool Redoable { get; set; }
		[Reactive] public Bitmap DataSetImage { get; set; }
		private ShellMessenger ShellMessenger { get; }
		private StatusLeftBarViewModel StatusLeftBarViewModel { get; }
		private StatusRightBarViewModel StatusRightBarViewModel { get; }
		private DataSetManagerMessenger DataSetManagerMessenger { get; }
		private IImageOperationService ImageOperationService { get; }
		private ProjectInfo ProjectInfo { get; }
		/// <summary>
		/// The image as read from disk. EqualizeImage and HsvImage are built from it by
		/// SetProcessingImage and are only read while their flags are on.
		/// </summary>
		private IImage CurrentImage { get; set; }
		private IImage EqualizeImage { get; set; }
		private IImage HsvImage { get; set; }
		/// <summary>
		/// Loaded on first use from CurrentImageInfo.LabeldImageLoad and set back to null whenever
		/// another image is shown.
		/// </summary>
		public IImage TestedLabelImage { get; set; }
		private ImageInfo CurrentImageInfo { get; set; }
		public HistoryService HistoryService { get; }
		public DecoratorWorld DecoratorWorld { get; }
		public ViewRect ViewRect { get; }
		public ControlInteractor ControlInteractor { get; }
		public DrawingPropertyMap DrawingPropertyMap { get; }
		public ControlPropertyMap ControlPropertyMap { get; }
		/// <summary>
		/// The colour channel last picked. A newly shown image opens on the same channel, but only
		/// when that image has 3 channels.
		/// </summary>
		private ChannelType _lastChannelType = ChannelType.All;
		private bool CurrentHistOn { get; set; } = false;
		private bool CurrentHsvOn { get; set; } = false;
		/// <summary>
		/// The drawing tool that Escape returns to. Invalid means no drawing tool, and Escape then
		/// leaves the selection tool on.
		/// </summary>
		private ShellMessenger.NodeShape _lastDrawingNodeShape = ShellMessenger.NodeShape.Invalid;
		public ICommand AttachedToLogicalTreeCommand { get; }
		public ICommand LoadedCommand { get; }
		public ICommand KeyDownCommand { get; }
		public ICommand PointerMoveCommand { get; }
		public ICommand MergeMaskCommand { get; }
		public ICommand TruncMaskCommand { get; }
		public ICommand UndoCommand { get; }
		public ICommand RedoCommand { get; }
		public ICommand HotKeyLabelNodesDeleteCommand { get; }
		public ICommand HotKeyLabelDrawEscapeCommand { get; }
		public ICommand HotKeyLabelToTestedLabelCommand { get; }
		/// <summary>
		/// Label nodes now selected. It is filled from canvas selection or from the label
		/// information view, and it is the target of class change, delete and tested-label tracing.
		/// </summary>
		private List<LabelNode> SelectedNodes { get; set; }
		/// <summary>
		/// The previous digit key, so two digits in a row can form a key from 10 up. It is updated
		/// only when a shortcut actually runs.
		/// </summary>
		private Key BeforeInputKey { get; set; }
		/// <summary>
		/// Shortcut key number (1..99) to an action that applies class key-1 to the selected nodes.
		/// </summary>
		private Dictionary<int, Action> LabelClassChangeShortcutKeyAction { get; set; }

		/// <summary>
		/// Wires the commands and subscribes to history, interactor, messenger and project events.
		/// ClearEvents detaches only the two history handlers.
		/// </summary>
		public DataSetImageViewModel(ShellMessenger shellMessenger,
									 StatusLeftBarViewModel statusLeftBarViewModel,
									 StatusRightBarViewModel statusRightBarViewModel,
									 DataSetManagerMessenger dataSetManagerMessenger,
									 IImageOperationService imageOperationService,
									 ProjectInfo projectInfo)
		{
			ShellMessenger = shellMessenger;
			StatusLeftBarViewModel = statusLeftBarViewModel;
			StatusRightBarViewModel = statusRightBarViewModel;
			DataSetManagerMessenger = dataSetManagerMessenger;
			ImageOperationService = imageOperationService;
			ProjectInfo = projectInfo;

			HistoryService = new HistoryService();
			DecoratorWorld = new DecoratorWorld();
			ViewRect = new ViewRect();
			ControlInteractor = new ControlInteractor();
			DrawingPropertyMap = new DrawingPropertyMap();
			ControlPropertyMap = new ControlPropertyMap();
			SelectedNodes = new List<LabelNode>();
			LabelClassChangeShortcutKeyAction = new Dictionary<int, Action>();
			// The shortcut map is filled before any key command can run.
			ShortcutKeyInit();

			AttachedToLogicalTreeCommand = ReactiveCommand.Create(AttachedToLogicalTreeCommandAction);
			LoadedCommand = ReactiveCommand.Create(LoadedCommandAction);
			KeyDownCommand = ReactiveCommand.Create<KeyEventArgs>(KeyDownCommandAction);
			PointerMoveCommand = ReactiveCommand.Create<PointerEventArgs>(PointerMoveCommandAction);
			MergeMaskCommand = ReactiveCommand.Create(MergeMaskCommandAction);
			TruncMaskCommand = ReactiveCommand.Create(TruncMaskCommandAction);
			UndoCommand = ReactiveCommand.Create(UndoCommandAction);
			RedoCommand = ReactiveCommand.Create(RedoCommandAction);
			HotKeyLabelNodesDeleteCommand = ReactiveCommand.Create(HotKeyLabelNodesDeleteCommandAction);
			HotKeyLabelDrawEscapeCommand = ReactiveCommand.Create(HotKeyLabelDrawEscapeCommandAction);
			HotKeyLabelToTestedLabelCommand = ReactiveCommand.Create(HotKeyLabelToTestedLabelCommandAction);

			HistoryService.UndoableChanged += HistoryService_UndoableChanged;
			HistoryService.RedoableChanged += HistoryService_RedoableChanged;

			ControlInteractor.NodesSelected += ControlInteractor_NodesSelected;
			ControlInteractor.NodeCreated += ControlInteractor_NodeCreated;
			ControlInteractor.ResizingCompleted += ControlInteractor_ResizingCompleted;
			ControlInteractor.RotatingCompleted += ControlInteractor_RotatingCompleted;
			ControlInteractor.TranslationCompleted += ControlInteractor_TranslationCompleted;

			DataSetManagerMessenger.DataSetPageListChanged += DataSetManagerMessenger_DataSetPageListChanged;
			DataSetManagerMessenger.DataSetPageLabelViewChanged += DataSetManagerMessenger_DataSetPageLabelViewChanged;
			DataSetManagerMessenger.DataSetImageTopBarHisEqualizationClicked += DataSetManagerMessenger_DataSetImageTopBarHisEqualizationClicked;
			DataSetManagerMessenger.DataSetImageTopBarHsvClicked += DataSetManagerMessenger_DataSetImageTopBarHsvClicked;
			DataSetManagerMessenger.DataSetImageTopBarTestedLabelClicked += DataSetManagerMessenger_DataSetImageTopBarTestedLabelClicked;
			DataSetManagerMessenger.DataSetImageViewColorChanged += DataSetManagerMessenger_DataSetImageColorChanged;
			DataSetManagerMessenger.DataSetLabelInfomationViewLabelChanged += DataSetManagerMessenger_DataSetLabelInfomationViewLabelChanged;
			DataSetManagerMessenger.DataSetImageTopBarZoomFitClicked += DataSetManagerMessenger_DataSetImageTopBarZoomFitClicked;
			DataSetManagerMessenger.DataSetImageTopBarRoiSettingClicked += DataSetManagerMessenger_DataSetImageTopBarRoiSettingClicked;
			DataSetManagerMessenger.DataSetImageTopBarPolygonClicked += DataSetManagerMessenger_DataSetImageTopBarPolygonClicked;
			DataSetManagerMessenger.DataSetImageTopBarRectClicked += DataSetManagerMessenger_DataSetImageTopBarRectClicked;
			DataSetManagerMessenger.DataSetImageTopBarEllipseClicked += DataSetManagerMessenger_DataSetImageTopBarEllipseClicked;

			ProjectInfo.ProjectLoaded += ProjectInfo_ProjectLoaded;
			ProjectInfo.ImageInfoList.Updated += ProjectInfo_ImageInfoList_Updated;
		}

		public Core.Structure.VisualTreeStructures.Label SelectedLabel
		{
			get => _selectedLabel;
			set
			{
				// Every caller that wants a refresh assigns a new Label, because assigning the
				// same instance returns here without rebuilding.
				if (_selectedLabel == value)
					return;

				// Teardown runs only when a previous view exists. History is cleared so undo and
				// redo do not reach across a rebuilt view.
				if (_selectedLabel != null)
				{
					HistoryService.Clear(false);
					
					if (DecoratorWorld.ReadOnlyImageNodes.Any())
					{
						DrawingPropertyMap.Remove(DecoratorWorld.ReadOnlyImageNodes.First());
						DecoratorWorld.Remove(DecoratorWorld.ReadOnlyImageNodes.First());
					}
					ControlInteractor.ClearSelection();

					// The mask nodes are copied first so that removing them does not change the
					// sequence being walked.
					foreach (var maskNode in DecoratorWorld.ReadOnlyMaskNodes.ToList())
						DecoratorWorld.Remove(maskNode);
				}

				_selectedLabel = value;

				// Assigning null leaves the canvas empty, without an image node or masks.
				if (_selectedLabel == null)
					return;

				// The image node is added before the masks, and its zoom fit depends on
				// _onZoomFit.
				InitializeImageNode();
				InitializeMaskNodes();

			}
		}

		/// <summary>
		/// Replaces each selected node's shape with a polygon traced from the tested-label image
		/// inside the node's bounds plus a 10-pixel margin. For example, bounds X=100, Y=50, W=40,
		/// H=30 crop (90, 40, 60, 50). Contour points measured from the crop's top-left are moved
		/// by half the crop size (30, 25) to sit around its centre, then GlobalTransform maps them
		/// to world space.
		/// </summary>
		private void HotKeyLabelToTestedLabelCommandAction()
		{
			// Nothing is shown before the first image is selected.
			if (CurrentImageInfo == null)
				return;

			// The tested-label image is loaded here on first use when it was not loaded yet.
			if (TestedLabelImage == null && CurrentImageInfo.LabeldImageLoad(out var labeledImage))
			{
				TestedLabelImage = ImageOperationService.Create(labeledImage.Width, labeledImage.Height, labeledImage.NumberOfChannels, labeledImage.DataPointer);
			}

			// With no tested-label image for this picture, nothing is traced.
			if (TestedLabelImage == null)
				return;

			IImage croppedImage = default;
			VectorOfVectorOfPoint contours = default;
			List<Mat> labeledMats = default;
			Vector2d position = default;
			foreach (var node in SelectedNodes)
			{
				var polygons = new List<List<Vector2d>>();
				var bound = node.GlobalBound;
				var margin = 10;
				var roi = new System.Drawing.Rectangle((int)bound.X - margin, (int)bound.Y - margin, (int)bound.Width + margin * 2, (int)bound.Height + margin * 2);
				TestedLabelImage.CropRoi(roi, out croppedImage);
				// When nothing could be cropped, this node keeps its shape and the loop goes on.
				if (croppedImage == null)
					continue;

				// croppedImage, labeledMats and contours are reused across nodes, so each iteration
				// overwrites the previous node's results.
				MatHelper.Labeling(croppedImage.Mat, 0, 0, out labeledMats, out contours, 1, 2);
				// When no contour is found, the node keeps its old shape.
				if (contours.Size == 0)
					continue;

				for (var i = 0; i < contours.Size; i++)
				{
					// Each contour taken from the vector is disposed once its points are copied.
					using (var contour = contours[i])
					{
						var points = new List<Vector2d>();
						for (var j = 0; j < contour.Size; j++)
						{
							var point = contour[j];
							points.Add(node.GlobalTransform.Transform(new Vector2d(point.X - croppedImage.Width / 2d, point.Y - croppedImage.Height / 2d)));
						}
						polygons.Add(points);
					}
				}

				var polygonShape = new PolygonShape();
				// Only the first contour becomes the new shape. SetPoints also returns the
				// position, which is written to the node so the polygon stays where it was traced.
				polygonShape.SetPoints(polygons.First(), out position);
				node.Shape = polygonShape;
				node.Position = position;
			}

			// The canvas is rendered once, after every node is done.
			ControlInteractor.Render();
		}

		/// <summary>
		/// Keys 1 to 99 map to class indexes 0 to 98. For example, key 1 applies class 0 and key 12
		/// applies class 11.
		/// </summary>
		private void ShortcutKeyInit()
		{
			foreach (var i in Enumerable.Range(1, 99))
			{
				// A copy is taken inside each loop pass so that every lambda keeps its own index
				// and not the last value of the loop.
				var commandIndex = i - 1;
				LabelClassChangeShortcutKeyAction[i] = () =>
				{
					SelectedLabelsClassChangeAction(commandIndex);
				};
			}
		}

		/// <summary>
		/// number is a zero-based class index. The outline and fill are recoloured only when the
		/// class is known to ClassInfoList, but the image info is updated and the change is
		/// announced even when it is not.
		/// </summary>
		private void SelectedLabelsClassChangeAction(int number)
		{
			ProjectInfo.ImageInfoList.SelectedImageInfo.LabelInfoMapUpdate();
			foreach (var node in SelectedNodes)
			{
				if (ClassInfoList.i2s.ContainsKey(number))
				{
					DrawingPropertyMap.TryGetValue(node, DrawingPropertyMap.UseDefault, out var drawingProperty);
					var color = ClassInfoList.i2Color[number];
					drawingProperty.LineColor = color;
					// The fill is the class colour at alpha 64 of 255, so the image shows through,
					// and the outline uses the full colour. The other label colourings here use
					// the same scheme.
					drawingProperty.FillColor = Color.FromArgb(64, color);
				}
			}

			ProjectInfo.ImageInfoList.SelectedImageInfo.Update(SelectedNodes, number);
			ProjectInfo.ImageInfoList.ImageInfoMapUpdate();

			// Listeners are told only after the image info holds the new class.
			DataSetManagerMessenger.OnDataSetImageViewLabelClassChanged(SelectedNodes);
			ControlInteractor.Render();
		}

		private void DataSetManagerMessenger_DataSetPageListChanged(ImageInfo imageInfo)
		{
			// A missing file leaves the previous image and labels on screen.
			if (!File.Exists(imageInfo.FullPath))
				return;

			// ImreadModes.Unchanged keeps the file's own channel count, so 1-, 3- and 4-channel
			// images reach the pixel readout in PointerMoveCommandAction as they are.
			var image = new Mat(imageInfo.FullPath, ImreadModes.Unchanged);
			CurrentImage = ImageOperationService.Create(image.Width, image.Height, image.NumberOfChannels, image.DataPointer);
			CurrentImageInfo = imageInfo;
			// The tested-label image belongs to the previous image; it is loaded again for this one.
			TestedLabelImage = null;
			// A newly shown image shows all its labels, as its label rows do.
			CurrentImageInfo.LabelInfos.ForEach(labelInfo => labelInfo.View = true);
			// The equalized or HSV view must be built from this image before GetCurrentImage reads
			// it, or a cache from an earlier image would be shown.
			SetProcessingImage();
			var currentImage = GetCurrentImage();
			// OpenCV keeps channels in BGR order, so red is index 2 and blue is index 0. All is
			// left out by the condition, and the throwing arm covers only other enum values.
			if (_lastChannelType != ChannelType.All && currentImage.NumberOfChannels == 3)
			{
				var channels = MatHelper.SplitChannels(currentImage.Mat);
				currentImage = _lastChannelType switch
				{
					ChannelType.Red => new CVImage(channels[2]),
					ChannelType.Green => new CVImage(channels[1]),
					ChannelType.Blue => new CVImage(channels[0]),
					_ => throw new Exception()
				};
			}

			// For a Classification project, an image whose only label is unclassified (class -1)
			// gets that label stretched to cover the whole image, centred at half the width and
			// height.
			if (ProjectInfo.EDeepType == DeepType.Classification && CurrentImageInfo.LabelInfos.Count == 1)
			{
				var labelInfos = CurrentImageInfo.LabelInfos;
				var labelInfo = labelInfos.First();
				if (labelInfos.Count == 1 && labelInfo.Class == -1)
				{
					// For a 640x480 image, the label becomes a 640x480 rectangle centred at (320,
					// 240), which covers the image exactly. Integer halving turns 641 into 320.
					labelInfo.LabelNode.Shape = new RectShape(currentImage.Width, currentImage.Height);
					labelInfo.LabelNode.Position = new Vector2d(currentImage.Width / 2, currentImage.Height / 2);
				}
			}
			
			// A new image is fitted to the view when its image node is built.
			_onZoomFit = true;
			// The lists hold every label, hidden ones included, and each colour is looked up by
			// the label's class.
			SelectedLabel = new Core.Structure.VisualTreeStructures.Label(currentImage)
			{
				MaskPolygons = CurrentImageInfo.LabelInfos.Select(label => label.LabelNode.GlobalShape.ReadOnlyPoints.Select(point => new DoublePoint(point.X, point.Y)).ToList()).ToList(),
				MaskColors = CurrentImageInfo.LabelInfos.Select(label => ClassInfoList.i2Color[label.Class]).ToList()
			};

			// The ROI polygon is appended to both lists together, so they keep the same length
			// that InitializeMaskNodes checks.
			if (ProjectInfo.RoiInfoList.Count != 0)
			{
				var roiInfo = ProjectInfo.RoiInfoList.FirstRoiInfo();
				SelectedLabel.MaskPolygons.Add(roiInfo.LabelNode.GlobalShape.ReadOnlyPoints.Select(point => new DoublePoint(point.X, point.Y)).ToList());
				SelectedLabel.MaskColors.Add(roiInfo.Color);
			}

			InitializeImageNode();
			InitializeMaskNodes();
		}

		/// <summary>
		/// Shows or hides one label polygon in MaskPolygons. The polygon is matched by exact
		/// point-sequence equality, so a label moved since it was added is no longer found there;
		/// the mask nodes are rebuilt from the labels' View either way.
		/// </summary>
		private void DataSetManagerMessenger_DataSetPageLabelViewChanged(LabelInfo labelInfo)
		{
			if (SelectedLabel == null)
				return;

			var viewChangedPolygon = labelInfo.LabelNode.GlobalShape.ReadOnlyPoints.Select(point => new DoublePoint(point.X, point.Y)).ToList();
			var index = SelectedLabel.MaskPolygons.FindIndex(subList => subList.SequenceEqual(viewChangedPolygon));

			// When hiding, the polygon and its colour are removed at the same index, so the two
			// lists stay parallel.
			if (!labelInfo.View && index != -1)
			{
				SelectedLabel.MaskPolygons.RemoveAt(index);
				SelectedLabel.MaskColors.RemoveAt(index);
			}
			// When showing, the polygon is added only if it is not already listed, so a repeated
			// show does not duplicate it.
			if (labelInfo.View && index == -1)
			{
				SelectedLabel.MaskPolygons.Add(viewChangedPolygon);
				SelectedLabel.MaskColors.Add(ClassInfoList.i2Color[labelInfo.Class]);
			}
			// The masks are rebuilt from each label's View flag, whether or not a polygon matched.
			InitializeMaskNodes();
		}

		private void AttachedToLogicalTreeCommandAction()
		{
			// Zooming is limited to between 1/100 and 100 times.
			ViewRect.CameraZoomFactorMax = 100;
			ViewRect.CameraZoomFactorMin = 0.01;

			DrawingPropertyMap.UseDefault = false;
			// Default look for label nodes: a yellow outline of thickness 2 with a yellow fill at
			// alpha 64.
			DrawingPropertyMap.AddDefault(typeof(LabelNode), new DrawingProperty { FillColor = Color.FromArgb(64, Color.Yellow), LineColor = Color.Yellow, LineThickness = 2 });

			ControlInteractor.ChangeGridSize(0.01);
			ControlPropertyMap.UseDefault = true;
			ControlPropertyMap.AddDefault(typeof(LabelNode), new ControlProperty
			{
				Selectable = true,
				CanTranslation = true,
				CanRotation = true,
				CanResizing = true,
				CanPolylineChanging = true
			});
			// The defaults are made again each time the view is attached, so the project's label
			// lock is applied to them again.
			ProjectInfo_ProjectLoaded();
		}

		/// <summary>
		/// Once the view is loaded, the camera is fitted to the image node, if there is one.
		/// </summary>
		private void LoadedCommandAction()
		{
			if (!DecoratorWorld.ReadOnlyImageNodes.Any())
				return;

			ViewRect.ZoomFit(DecoratorWorld.ReadOnlyImageNodes.First());
		}

		private void KeyDownCommandAction(KeyEventArgs keyEventArgs)
		{
			if (keyEventArgs == null)
				return;

			// Return switches to the selection tool even when nothing is selected. Digit keys act
			// only on a selection.
			if (keyEventArgs.Key == Key.Return)
			{
				ControlInteractor.SelectSelectionInteractable();
			}

			if (SelectedNodes.Count == 0)
				return;
			ClassChangeAction(keyEventArgs);
		}

		private void PointerMoveCommandAction(PointerEventArgs pointerEventArgs)
		{
			if (pointerEventArgs == null || CurrentImage == null)
				return;

			// The cursor is converted to world coordinates, which are image pixel coordinates; a
			// position at Width or Height is already past the last pixel.
			var pixelPos = ViewRect.MapPixelToWorld(pointerEventArgs.LocalPosition);
			// For a 640-pixel-wide image, X=639.7 is inside and X=640.0 is outside.
			var isInImage = pixelPos.X >= 0 && pixelPos.Y >= 0 && pixelPos.X < GetCurrentImage().Width && pixelPos.Y < GetCurrentImage().Height;
			if (!isInImage)
			{
				StatusRightBarViewModel.KeyMessage("마우스 이동", "영역 밖 입니다.");
				return;
			}

			var currentImage = GetCurrentImage();

			// Check Channel Count; GetValue takes the row (Y) first, then the column (X). The
			// readout names that pixel, so the position is cut to whole pixels, not rounded.
			var scalarData = currentImage.Mat.GetValue((int)pixelPos.Y, (int)pixelPos.X);
			pixelPos = new Vector2d((int)pixelPos.X, (int)pixelPos.Y);
			// Values come in BGR order, so the readout prints indexes 2, 1, 0 as R, G, B, with
			// alpha at index 3. Any other channel count leaves the message as it was.
			if (scalarData.Length == 3)
			{
				StatusRightBarViewModel.KeyMessage("마우스 이동", $"X={pixelPos.X:0}, Y={pixelPos.Y:0}, (R, G, B)=({scalarData[2]}, {scalarData[1]}, {scalarData[0]})");
			}
			else if (scalarData.Length == 4)
			{
				StatusRightBarViewModel.KeyMessage("마우스 이동", $"X={pixelPos.X:0}, Y={pixelPos.Y:0}, (R, G, B, A)=({scalarData[2]}, {scalarData[1]}, {scalarData[0]}, {scalarData[3]})");
			}
			else if (scalarData.Length == 1)
			{
				StatusRightBarViewModel.KeyMessage("마우스 이동", $"X={pixelPos.X:0}, Y={pixelPos.Y:0}, Gray=({scalarData[0]})");
			}
		}

		private void MergeMaskCommandAction()
		{
			// Starts the polygon tool in Add mode. TruncMaskCommandAction uses the same tool in
			// Trunc mode.
			ControlInteractor.SelectCreatingPolygonInteractable(typeof(LabelNode), DecoratorWorld, ControlInteractor.CreationMode.Add);
		}

		private void TruncMaskCommandAction()
		{
			ControlInteractor.SelectCreatingPolygonInteractable(typeof(LabelNode), DecoratorWorld, ControlInteractor.CreationMode.Trunc);
		}

		private void UndoCommandAction()
		{
			// HistoryService changes only the canvas. SyncLabelsWithCanvas then brings the image's
			// labels in line before the render.
			HistoryService.Undo();
			SyncLabelsWithCanvas();
			ControlInteractor.Render();
		}

		private void RedoCommandAction()
		{
			HistoryService.Redo();
			SyncLabelsWithCanvas();
			ControlInteractor.Render();
		}

		/// <summary>
		/// LabelInfos taken out by an undo, keyed by their node, so a redo puts back the same
		/// LabelInfo with its class.
		/// </summary>
		private readonly Dictionary<LabelNode, LabelInfo> _undoneLabels = new();

		/// <summary>
		/// Undo and redo change only the canvas: a shown label whose node left the canvas (an
		/// undone creation) leaves the image's labels, and comes back when a redo returns the node.
		/// </summary>
		private void SyncLabelsWithCanvas()
		{
			if (CurrentImageInfo == null)
				return;
			var onCanvas = DecoratorWorld.ReadOnlyMaskNodes;
			// Only shown, classified labels count as gone, because hidden labels and class -1
			// labels are never drawn and would otherwise always look missing.
			var gone = CurrentImageInfo.LabelInfos.Where(info => info.View && info.Class != -1 && !onCanvas.Contains(info.LabelNode)).ToList();
			gone.ForEach(info => _undoneLabels[info.LabelNode] = info);
			if (gone.Count > 0)
				ProjectInfo.ImageInfoList.RemoveLabel(gone.Select(info => info.LabelNode).ToList());
			// Nodes are copied first so that entries can be removed from _undoneLabels inside the
			// loop.
			foreach (var node in onCanvas.Where(_undoneLabels.ContainsKey).ToList())
			{
				ProjectInfo.ImageInfoList.AddLabel(_undoneLabels[node]);
				_undoneLabels.Remove(node);
			}
			// Every canvas edit here clears LabelUpdated in the same way.
			CurrentImageInfo.LabelUpdated = false;
		}

		private void HistoryService_UndoableChanged(bool undoable)
		{
			Undoable = undoable;
		}

		private void HistoryService_RedoableChanged(bool redoable)
		{
			Redoable = redoable;
		}

		private void InitializeImageNode()
		{
			if (SelectedLabel == null)
				return;

			// Only one image node is kept. The old one and its drawing property are removed before
			// the new one is added.
			if (DecoratorWorld.ReadOnlyImageNodes.Any())
			{
				DrawingPropertyMap.Remove(DecoratorWorld.ReadOnlyImageNodes.First());
				DecoratorWorld.Remove(DecoratorWorld.ReadOnlyImageNodes.First());
			}

			// A rectangle of the image's size, centred at half its width and height, spans 0..W
			// and 0..H. For example, 640x480 centred at (320, 240) spans 0..640 by 0..480, which
			// is why world coordinates equal pixel coordinates in the pointer readout.
			var imageNode = new ImageNode
			{
				Shape = new RectShape(SelectedLabel.Image.Width, SelectedLabel.Image.Height),
				Position = new Vector2d(SelectedLabel.Image.Width / 2, SelectedLabel.Image.Height / 2)
			};
			DecoratorWorld.Add(imageNode);
			DrawingPropertyMap.Add(imageNode, new DrawingProperty
			{
				FillColor = Color.Transparent,
				LineColor = Color.Tan,
				LineThickness = 2,
				Image = SelectedLabel.Image.DisplayMat
			});
			
			// The camera is fitted only when _onZoomFit is set. The view-switch handlers clear it
			// so the camera stays put.
			if (_onZoomFit)
			{
				ViewRect.ZoomFit(imageNode);
			}
		}

		/// <summary>
		/// Rebuilds mask nodes from the selected image's LabelInfos and the first ROI. The Label's
		/// polygon and colour lists only decide, through the count check, whether to rebuild at
		/// all.
		/// </summary>
		private void InitializeMaskNodes()
		{
			if (SelectedLabel == null)
				return;
			// When the lists differ in length, nothing is rebuilt and the old mask nodes stay.
			if (SelectedLabel.MaskColors.Count != SelectedLabel.MaskPolygons.Count)
				return;

			// The selection is cleared before its nodes leave the canvas.
			ControlInteractor.ClearSelection();
			foreach (var maskNode in DecoratorWorld.ReadOnlyMaskNodes.ToList())
			{
				DecoratorWorld.Remove(maskNode);
				DrawingPropertyMap.Remove(maskNode);
			}

			var imageInfo = ProjectInfo.ImageInfoList.SelectedImageInfo;

			foreach (var labelInfo in imageInfo.LabelInfos)
			{
				// Unclassified labels (class -1) and hidden labels are not drawn as masks.
				if (labelInfo.Class == -1 || !labelInfo.View)
					continue;
				// The label's own node is placed on the canvas, so moving, resizing or rotating it
				// there changes the LabelInfo geometry directly.
				var maskNode = labelInfo.LabelNode;
				var color = ClassInfoList.i2Color[labelInfo.Class];
				DrawingPropertyMap.Add(maskNode,
					new DrawingProperty
					{
						FillColor = Color.FromArgb(64, color),
						LineColor = color,
						LineThickness = 2,
						ImageDrawingMode = ImageDrawingMode.Invert
					});
				// Label masks are editable. The ROI below is not, until ROI setting mode turns
				// CanEditable on.
				ControlPropertyMap.Add(maskNode, new ControlProperty { CanEditable = true });
				DecoratorWorld.Add(maskNode);
			}

			// The ROI is drawn as an outline only, because its fill alpha is 0.
			if (ProjectInfo.RoiInfoList.Count != 0)
			{
				var roiInfo = ProjectInfo.RoiInfoList.FirstRoiInfo();
				var maskNode = roiInfo.LabelNode;
				DrawingPropertyMap.Add(maskNode,
					new DrawingProperty
					{
						FillColor = Color.FromArgb(0, roiInfo.Color),
						LineColor = roiInfo.Color,
						LineThickness = 2,
						ImageDrawingMode = ImageDrawingMode.Invert
					});
				ControlPropertyMap.Add(maskNode, new ControlProperty
				{
					CanEditable = false
				});
				DecoratorWorld.Add(maskNode);
			}
		}

		/// <summary>
		/// Returns the world-space points of every mask node, the ROI node included when present,
		/// and an empty list when there is no SelectedLabel.
		/// </summary>
		public List<List<DoublePoint>> GenerateMaskPolygons()
		{
			return SelectedLabel == null
				? new List<List<DoublePoint>>()
				: DecoratorWorld.ReadOnlyMaskNodes.Select(n => n.GlobalShape.ReadOnlyPoints.Select(v => new DoublePoint(v.X, v.Y)).ToList()).ToList();
		}

		/// <summary>
		/// Only the history handlers are detached. The interactor, messenger and project
		/// subscriptions stay in place.
		/// </summary>
		public void ClearEvents()
		{
			HistoryService.UndoableChanged -= HistoryService_UndoableChanged;
			HistoryService.RedoableChanged -= HistoryService_RedoableChanged;
		}

		private void DataSetManagerMessenger_DataSetImageTopBarHisEqualizationClicked(bool onOff)
		{
			// The flag is stored before the checks, so a later image load still applies it.
			CurrentHistOn = onOff;
			// Without an image the toggle only takes effect when one is selected.
			if (CurrentImage == null) return;
			var currentImage = CurrentImage.Mat;
			if (currentImage.GetData() == null) return;
			// Builds EqualizeImage when the flag is on. When it is off, GetCurrentImage falls back
			// to the HSV or original view.
			SetProcessingImage();
			IImage image = GetCurrentImage();
			// A new Label instance makes the setter tear down and rebuild the canvas.
			SelectedLabel = new Core.Structure.VisualTreeStructures.Label(image)
			{
				MaskPolygons = CurrentImageInfo.LabelInfos.Select(label => label.LabelNode.GlobalShape.ReadOnlyPoints.Select(point => new DoublePoint(point.X, point.Y)).ToList()).ToList(),
				MaskColors = CurrentImageInfo.LabelInfos.Select(label => ClassInfoList.i2Color[label.Class]).ToList()
			};
		}

		private void DataSetManagerMessenger_DataSetImageTopBarHsvClicked(bool onOff)
		{
			CurrentHsvOn = onOff;
			_onZoomFit = false;
			if (CurrentImage == null) return;
			var currentImage = CurrentImage.Mat;
			if (currentImage.GetData() == null) return;
			SetProcessingImage();
			var image = GetCurrentImage();
			SelectedLabel = new Core.Structure.VisualTreeStructures.Label(image)
			{
				MaskPolygons = CurrentImageInfo.LabelInfos.Select(label => label.LabelNode.GlobalShape.ReadOnlyPoints.Select(point => new DoublePoint(point.X, point.Y)).ToList()).ToList(),
				MaskColors = CurrentImageInfo.LabelInfos.Select(label => ClassInfoList.i2Color[label.Class]).ToList()
			};
		}

		private void DataSetManagerMessenger_DataSetImageTopBarTestedLabelClicked(bool onOff)
		{
			// GetCurrentImage loads the tested-label image on demand and falls back to the
			// original when there is none.
			_onTestedLabel = onOff;
			_onZoomFit = false;
			if (CurrentImage == null) return;
			SelectedLabel = new Core.Structure.VisualTreeStructures.Label(GetCurrentImage())
			{
				MaskPolygons = CurrentImageInfo.LabelInfos.Select(label => label.LabelNode.GlobalShape.ReadOnlyPoints.Select(point => new DoublePoint(point.X, point.Y)).ToList()).ToList(),
				MaskColors = CurrentImageInfo.LabelInfos.Select(label => ClassInfoList.i2Color[label.Class]).ToList()
			};
		}

		private void DataSetManagerMessenger_DataSetImageColorChanged(ChannelType channelType)
		{
			if (CurrentImage == null) return;
			if (GetCurrentImage().Mat.GetData() == null) return;
			// Channel views exist only for 3-channel images. For other images the request is
			// ignored and the last channel stays unchanged.
			if (GetCurrentImage().Mat.NumberOfChannels != 3) return;
			// The channel is remembered only after the checks pass, so the next image opens on it.
			_lastChannelType = channelType;
			var channels = MatHelper.SplitChannels(GetCurrentImage().Mat);
			var image = channelType switch
			{
				ChannelType.Blue => new CVImage(channels[0]),
				ChannelType.Green => new CVImage(channels[1]),
				ChannelType.Red => new CVImage(channels[2]),
				ChannelType.All => new CVImage(GetCurrentImage().Mat),
				_ => throw new Exception()
			};
			_onZoomFit = false;
			SelectedLabel = new Core.Structure.VisualTreeStructures.Label(image)
			{
				MaskPolygons = CurrentImageInfo.LabelInfos.Select(label => label.LabelNode.GlobalShape.ReadOnlyPoints.Select(point => new DoublePoint(point.X, point.Y)).ToList()).ToList(),
				MaskColors = CurrentImageInfo.LabelInfos.Select(label => ClassInfoList.i2Color[label.Class]).ToList()
			};
			StatusLeftBarViewModel.KeyMessage("F1 ~ F3", $"Image View Change ({channelType})");
		}

		private void DataSetManagerMessenger_DataSetLabelInfomationViewLabelChanged(LabelInfo labelInfo)
		{
			// The node becomes SelectedNodes in any case, but the canvas selection shows it only
			// when a control property is found for it.
			ControlInteractor.ClearSelection();
			SelectedNodes.Clear();
			SelectedNodes.Add(labelInfo.LabelNode);
			if (ControlPropertyMap.TryGetValue(labelInfo.LabelNode, true, out var controlProperty))
			{
				ControlInteractor.AddSelection(labelInfo.LabelNode);
			}

			ControlInteractor.Render();
		}

		private void DataSetManagerMessenger_DataSetImageTopBarZoomFitClicked()
		{
			if (DecoratorWorld.ReadOnlyImageNodes.Count == 0) return;
			// Fits the camera to the image node when one exists.
			ViewRect.ZoomFit(DecoratorWorld.ReadOnlyImageNodes.First(), 1);
			StatusLeftBarViewModel.KeyMessage("F", "Fit Image 선택");
		}

		private void DataSetManagerMessenger_DataSetImageTopBarRoiSettingClicked(bool onOff)
		{
			_onRoiSettingMode = onOff;

			// Only an ROI that exists is looked up; the ROI itself is made when its rectangle is
			// drawn (ControlInteractor_NodeCreated).
			var maskNode = ProjectInfo.RoiInfoList.Count != 0 ? ProjectInfo.RoiInfoList.FirstRoiInfo().LabelNode : null;
			if (maskNode != null && ControlPropertyMap.TryGetValue(maskNode, false, out var controlProperty))
			{
				controlProperty.CanEditable = onOff;
			}

			DrawingProperty drawingProperty = null;
			// With no ROI yet, no property is found, and the tool path below is taken instead of
			// recolouring.
			var foundDrawingProperty = maskNode != null && DrawingPropertyMap.TryGetValue(maskNode, false, out drawingProperty);
			if (onOff)
			{
				if (foundDrawingProperty)
				{
					// An existing ROI is outlined red while it can be edited and white again when
					// the mode ends.
					drawingProperty.LineColor = Color.Red;
				}
				else
				{
					// With no ROI, the rectangle tool starts so the user can draw one.
					ControlInteractor.SelectCreatingRectInteractable(typeof(LabelNode), DecoratorWorld);
				}

				StatusLeftBarViewModel.KeyMessage("", "Roi Setting Select");
			}
			else
			{
				if (foundDrawingProperty)
				{
					drawingProperty.LineColor = Color.White;
				}
				else
				{
					ControlInteractor.SelectSelectionInteractable();
				}

				StatusLeftBarViewModel.KeyMessage("", "Roi Setting Cancel");
			}
			ControlInteractor.Render();
		}

		private void DataSetManagerMessenger_DataSetImageTopBarPolygonClicked(bool onOff)
		{
			if (onOff)
			{
				ControlInteractor.SelectCreatingPolygonInteractable(typeof(LabelNode), DecoratorWorld);
				// The tool is recorded so that Escape can return to it.
				_lastDrawingNodeShape = ShellMessenger.NodeShape.Polygon;
				StatusLeftBarViewModel.KeyMessage("P", "Polygon 그리기 선택");
			}
			else
			{
				ControlInteractor.SelectSelectionInteractable();
				_lastDrawingNodeShape = ShellMessenger.NodeShape.Invalid;
				StatusLeftBarViewModel.KeyMessage("P", "Polygon 그리기 취소");
			}
		}

		private void DataSetManagerMessenger_DataSetImageTopBarRectClicked(bool onOff)
		{
			if (onOff)
			{
				ControlInteractor.SelectCreatingRectInteractable(typeof(LabelNode), DecoratorWorld);
				_lastDrawingNodeShape = ShellMessenger.NodeShape.Rect;
				StatusLeftBarViewModel.KeyMessage("R", "Rect 그리기 선택");
			}
			else
			{
				ControlInteractor.SelectSelectionInteractable();
				_lastDrawingNodeShape = ShellMessenger.NodeShape.Invalid;
				StatusLeftBarViewModel.KeyMessage("R", "Rect 그리기 취소");
			}
		}

		private void DataSetManagerMessenger_DataSetImageTopBarEllipseClicked(bool onOff)
		{
			if (onOff)
			{
				ControlInteractor.SelectCreatingEllipseInteractable(typeof(LabelNode), DecoratorWorld);
				_lastDrawingNodeShape = ShellMessenger.NodeShape.Ellipse;
				StatusLeftBarViewModel.KeyMessage("E", "Ellipse 그리기 선택");
			}
			else
			{
				ControlInteractor.SelectSelectionInteractable();
				_lastDrawingNodeShape = ShellMessenger.NodeShape.Invalid;
				StatusLeftBarViewModel.KeyMessage("E", "Ellipse 그리기 취소");
			}
		}

		private void ControlInteractor_NodesSelected(IEnumerable<VisualTreeNode> nodes)
		{
			SelectedNodes.Clear();
			foreach (var node in nodes)
			{
				if (node is LabelNode labelNode)
				{
					// Only label nodes are kept, so the image node never becomes a target of class
					// change or delete.
					SelectedNodes.Add(labelNode);
				}
			}
			CurrentImageInfo.LabelUpdated = false;
			// Listeners receive the filtered list, which is empty when only non-label nodes were
			// picked.
			DataSetManagerMessenger.OnDataSetImageViewLabelSelected(SelectedNodes);
			ControlInteractor.Render();
		}

		/// <summary>
		/// Two digits typed one after the other select keys 10 and above. For example, "1" then
		/// "2" tries key 12 first and falls back to key 2 when there is no class for 12. Key n
		/// applies class id n-1; ids run up to ClassCount-2, so the key must stay below
		/// ClassCount.
		/// </summary>
		private void ClassChangeAction(KeyEventArgs args)
		{
			if (!KeyHelper.IsNumber(args.Key))
				return;

			var clsCount = ProjectInfo.ClassCount;
			var num = KeyHelper.ToNumber(args.Key);
			if (KeyHelper.IsNumber(BeforeInputKey))
			{
				var comboNum = KeyHelper.ToNumber(BeforeInputKey);
				var comboInputNum = comboNum * 10 + num;

				// With ClassCount 15, "1" then "4" gives 14 < 15, so key 14 applies class 13. "1"
				// then "5" gives 15, which is not below 15, so it falls back to key 5 and class 4.
				if (clsCount > comboInputNum)
				{
					if (LabelClassChangeShortcutKeyAction.TryGetValue(comboInputNum, out var action))
					{
						action();
						// This key becomes the first digit of the next pair. "1", "2", "3" applies
						// key 12, then tries 23, then falls back to 3.
						BeforeInputKey = args.Key;
						ProjectInfo.LastSelectedClass = comboInputNum - 1;
						return;
					}
				}
			}

			// A single digit is used on its own. The map has no entry for 0, so "0" alone does
			// nothing.
			if (ProjectInfo.ClassCount > num)
			{
				if (LabelClassChangeShortcutKeyAction.TryGetValue(num, out var action))
				{
					action();
					BeforeInputKey = args.Key;
					ProjectInfo.LastSelectedClass = num - 1;
				}
			}
		}

		private void ControlInteractor_NodeCreated(VisualTreeNode node)
		{
			if (node is LabelNode labelNode)
			{
				// In ROI mode the new rectangle replaces the project's ROI and is drawn as an
				// outline with no fill.
				if (_onRoiSettingMode)
				{
					var roiInfo = ProjectInfo.RoiInfoList.FirstRoiInfo();
					// The rectangle tool stays on in ROI mode: a new rectangle replaces the ROI, and
					// the old one leaves the canvas.
					DecoratorWorld.Remove(roiInfo.LabelNode);
					var drawingProperty = new DrawingProperty { FillColor = Color.FromArgb(0, roiInfo.Color), LineColor = roiInfo.Color, LineThickness = 2 };
					DrawingPropertyMap.Add(node, drawingProperty);
					ProjectInfo.RoiInfoList.AddLabel(labelNode);
				}
				else if (!ClassInfoList.i2Color.TryGetValue(ProjectInfo.LastSelectedClass, out var color))
				{
					// There is no class yet to give the label: the drawn shape is dropped.
					DecoratorWorld.Remove(node);
					StatusLeftBarViewModel.KeyMessage("", "Add a class before drawing labels");
				}
				else
				{
					var drawingProperty = new DrawingProperty { FillColor = Color.FromArgb(64, color), LineColor = color, LineThickness = 2 };
					DrawingPropertyMap.Add(node, drawingProperty);

					// A new label takes the class chosen last by the shortcut keys and starts
					// shown.
					var labelInfo = new LabelInfo { LabelNode = labelNode, Class = ProjectInfo.LastSelectedClass, View = true };
					ProjectInfo.ImageInfoList.AddLabel(labelInfo);
				}
			}

			// These last steps run for every created node, including ROI rectangles and dropped
			// shapes.
			ControlInteractor.Render();
			CurrentImageInfo.LabelUpdated = false;
			DataSetManagerMessenger.OnDataSetImageViewNodeCreated();
		}

		private void ControlInteractor_ResizingCompleted(VisualTreeNode masterNode, Vector2d localPositionDelta, Vector2d scale, bool isSymmetricMode)
		{
			// The geometry is already on the label's own node, so a finished transform only needs
			// to clear LabelUpdated. Rotation and translation below do the same.
			CurrentImageInfo.LabelUpdated = false;
		}

		private void ControlInteractor_RotatingCompleted(VisualTreeNode masterNode, double deltaRotation)
		{
			CurrentImageInfo.LabelUpdated = false;
		}

		private void ControlInteractor_TranslationCompleted(VisualTreeNode masterNode, Vector2d translationDelta)
		{
			CurrentImageInfo.LabelUpdated = false;
		}

		private void HotKeyLabelNodesDeleteCommandAction()
		{
			// The labels are removed from the image info first. Then the nodes and their drawing
			// properties leave the canvas.
			ProjectInfo.ImageInfoList.RemoveLabel(SelectedNodes);
			foreach (var node in SelectedNodes)
			{
				DrawingPropertyMap.Remove(node);
				DecoratorWorld.Remove(node);
			}

			ControlInteractor.Render();
		}

		private void HotKeyLabelDrawEscapeCommandAction()
		{
			// Escape falls back to selection and then re-selects the last drawing tool, if any, so
			// the chosen tool stays active.
			ControlInteractor.SelectSelectionInteractable();
			switch (_lastDrawingNodeShape)
			{
				case ShellMessenger.NodeShape.Polygon:
					ControlInteractor.SelectCreatingPolygonInteractable(typeof(LabelNode), DecoratorWorld);
					break;
				case ShellMessenger.NodeShape.Rect:
					ControlInteractor.SelectCreatingRectInteractable(typeof(LabelNode), DecoratorWorld);
					break;
				case ShellMessenger.NodeShape.Ellipse:
					ControlInteractor.SelectCreatingEllipseInteractable(typeof(LabelNode), DecoratorWorld);
					break;
			}
		}

		private void ProjectInfo_ProjectLoaded()
		{
			// Classification projects lock labels entirely (no selecting or transforming), while
			// Segmentation projects allow full editing.
			if (ProjectInfo.EDeepType == DeepType.Classification)
			{
				var controlProperty = ControlPropertyMap.GetDefault(typeof(LabelNode));
				controlProperty.CanResizing = false;
				controlProperty.CanPolylineChanging = false;
				controlProperty.CanRotation = false;
				controlProperty.CanTranslation = false;
				controlProperty.Selectable = false;
				// Neither project type limits label nodes to their parent's bounds.
				controlProperty.IsRestrictedByParentBound = false;
			}
			else if (ProjectInfo.EDeepType == DeepType.Segmentation)
			{
				var controlProperty = ControlPropertyMap.GetDefault(typeof(LabelNode));
				controlProperty.CanResizing = true;
				controlProperty.CanPolylineChanging = true;
				controlProperty.CanRotation = true;
				controlProperty.CanTranslation = true;
				controlProperty.Selectable = true;
				controlProperty.IsRestrictedByParentBound = false;
			}
		}


		private void ProjectInfo_ImageInfoList_Updated(List<ImageInfo> imageInfos, string type)
		{
			// The masks are rebuilt only when the updated list contains the image now shown,
			// matched by full path. The type argument is not read.
			var changedImageInfo = imageInfos.Find(x => x.FullPath == ProjectInfo.ImageInfoList.SelectedImageInfo.FullPath);
			if (changedImageInfo == null)
				return;
			InitializeMaskNodes();
		}

		private IImage GetCurrentImage()
		{
			// The order of preference is tested label, then equalized, then HSV, then the
			// original. Equalization wins when both of its flags are on.
			if (_onTestedLabel)
			{
				if (TestedLabelImage == null && CurrentImageInfo.LabeldImageLoad(out var labeledImage))
				{
					TestedLabelImage = ImageOperationService.Create(labeledImage.Width, labeledImage.Height, labeledImage.NumberOfChannels, labeledImage.DataPointer);
				}

				// With no tested-label file for this image, the original is shown.
				return TestedLabelImage ?? CurrentImage;
			}

			return CurrentHistOn
				? EqualizeImage
				: CurrentHsvOn
					? HsvImage
					: CurrentImage;
		}

		private void SetProcessingImage()
		{
			// Only the view that GetCurrentImage will prefer is built, with equalization first. A
			// cache whose flag is off may still hold an older image, but it is not read.
			if (CurrentHistOn)
				EqualizeImage = new CVImage(MatHelper.EqualizeHist(CurrentImage.Mat));
			else if (CurrentHsvOn)
				HsvImage = new CVImage(MatHelper.Bgr2Hsv(CurrentImage.Mat));
		}

		/// <summary>
		/// Signature for Autofac's delegate factories: the caller passes the
		/// DataSetManagerMessenger, and the container supplies the other constructor parameters.
		/// </summary>
		public delegate DataSetImageViewModel Factory(DataSetManagerMessenger dataSetManagerMessenger);
	}
}
