/*
 * Property changes hook and unhook the Changed events of the current root, view and maps, so edits
 * inside those objects redraw the control. A new view is given the control's size, and a new
 * interactor gets the control as Owner. Each render picks the nodes that have a drawing property
 * and draws them under the world-to-pixel transform. It then disposes cached bitmaps no image used
 * in that pass and draws the interactor overlay on top. A press either goes to the interactor or
 * starts a pan, and the pointer stays captured until release or capture loss.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Emgu.CV;
using SolviTra.Avalonia.VisualTree.Common;
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.Helpers;
using SolviTra.Core.VisualTree.Shapes;

namespace SolviTra.Avalonia.VisualTree.Controls
{
    /// <summary>
    /// Canvas that draws a VisualTreeNode tree in world coordinates through a <see cref="ViewRect"/>:
    /// node images first, then every node's shape, in the style its <see cref="DrawingProperty"/>
    /// gives; a node with no drawing property is not drawn. The wheel zooms about the pointer, a
    /// drag that no tool takes pans, and left-button input goes to the <see cref="ControlInteractor"/>.
    /// </summary>
    public class VisualTreeControl : Control, ICustomHitTest
    {
        public static readonly StyledProperty<VisualTreeNode?> ObjectProperty =
            AvaloniaProperty.Register<VisualTreeControl, VisualTreeNode?>(nameof(Object));
        public static readonly StyledProperty<DrawingPropertyMap?> DrawingPropertyMapProperty =
            AvaloniaProperty.Register<VisualTreeControl, DrawingPropertyMap?>(nameof(DrawingPropertyMap));
        public static readonly StyledProperty<ControlPropertyMap?> ControlPropertyMapProperty =
            AvaloniaProperty.Register<VisualTreeControl, ControlPropertyMap?>(nameof(ControlPropertyMap));
        public static readonly StyledProperty<ViewRect?> ViewRectProperty =
            AvaloniaProperty.Register<VisualTreeControl, ViewRect?>(nameof(ViewRect));
        public static readonly StyledProperty<ControlInteractor?> ControlInteractorProperty =
            AvaloniaProperty.Register<VisualTreeControl, ControlInteractor?>(nameof(ControlInteractor));
        /// <summary>
        /// Not in the AffectsRender list, so setting it alone does not redraw.
        /// </summary>
        public static readonly StyledProperty<HistoryService?> HistoryServiceProperty =
            AvaloniaProperty.Register<VisualTreeControl, HistoryService?>(nameof(HistoryService));

        /// <summary>
        /// One bitmap per image and invert flag, built once and reused while that key is drawn in
        /// each render; Render disposes and removes any key that no pass used.
        /// </summary>
        private readonly Dictionary<(Mat Image, bool Invert), WriteableBitmap> _bitmaps = new();
        /// <summary>
        /// Set by a press the interactor did not take, and cleared on release or capture loss;
        /// while set, moves pan instead of reaching the interactor.
        /// </summary>
        private bool _panning;
        private Point _panPoint;

        static VisualTreeControl()
        {
            // This covers replacing these objects; changes inside them redraw through the Changed
            // handlers hooked in OnPropertyChanged.
            AffectsRender<VisualTreeControl>(ObjectProperty, DrawingPropertyMapProperty, ControlPropertyMapProperty, ViewRectProperty, ControlInteractorProperty);
            // Focusable so the Focus call on press succeeds; clipping keeps zoomed-in content from
            // drawing outside the control.
            FocusableProperty.OverrideDefaultValue<VisualTreeControl>(true);
            ClipToBoundsProperty.OverrideDefaultValue<VisualTreeControl>(true);
        }

        /// <summary>The root node of the drawn tree.</summary>
        public VisualTreeNode? Object
        {
            get => GetValue(ObjectProperty);
            set => SetValue(ObjectProperty, value);
        }

        public DrawingPropertyMap? DrawingPropertyMap
        {
            get => GetValue(DrawingPropertyMapProperty);
            set => SetValue(DrawingPropertyMapProperty, value);
        }

        public ControlPropertyMap? ControlPropertyMap
        {
            get => GetValue(ControlPropertyMapProperty);
            set => SetValue(ControlPropertyMapProperty, value);
        }

        public ViewRect? ViewRect
        {
            get => GetValue(ViewRectProperty);
            set => SetValue(ViewRectProperty, value);
        }

        public ControlInteractor? ControlInteractor
        {
            get => GetValue(ControlInteractorProperty);
            set => SetValue(ControlInteractorProperty, value);
        }

        /// <summary>Where the interactor records its edits; without one they are applied directly.</summary>
        public HistoryService? HistoryService
        {
            get => GetValue(HistoryServiceProperty);
            set => SetValue(HistoryServiceProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == ObjectProperty)
            {
                // The old root is unhooked so it stops redrawing this control, and its event no
                // longer keeps the control referenced.
                if (change.OldValue is VisualTreeNode oldRoot)
                    oldRoot.TreeChanged -= OnTreeChanged;
                if (change.NewValue is VisualTreeNode newRoot)
                    newRoot.TreeChanged += OnTreeChanged;
            }
            else if (change.Property == ViewRectProperty)
            {
                if (change.OldValue is ViewRect oldView)
                    oldView.Changed -= InvalidateVisual;
                if (change.NewValue is ViewRect newView)
                {
                    newView.Changed += InvalidateVisual;
                    // Before the first layout the bounds are empty; OnSizeChanged passes the size
                    // later.
                    if (Bounds.Width > 0 && Bounds.Height > 0)
                        newView.SetViewSize(Bounds.Width, Bounds.Height);
                }
            }
            else if (change.Property == DrawingPropertyMapProperty || change.Property == ControlPropertyMapProperty)
            {
                // Both maps share this branch; the type tests decide which Changed event is
                // unhooked and hooked.
                if (change.OldValue is DrawingPropertyMap oldDrawing)
                    oldDrawing.Changed -= InvalidateVisual;
                if (change.OldValue is ControlPropertyMap oldControl)
                    oldControl.Changed -= InvalidateVisual;
                if (change.NewValue is DrawingPropertyMap newDrawing)
                    newDrawing.Changed += InvalidateVisual;
                if (change.NewValue is ControlPropertyMap newControl)
                    newControl.Changed += InvalidateVisual;
            }
            else if (change.Property == ControlInteractorProperty)
            {
                // Owner is cleared only while it still points here, so an interactor already given
                // to another control keeps that owner.
                if (change.OldValue is ControlInteractor oldInteractor && oldInteractor.Owner == this)
                    oldInteractor.Owner = null;
                if (change.NewValue is ControlInteractor newInteractor)
                    newInteractor.Owner = this;
            }
        }

        private void OnTreeChanged(VisualTreeNode sender, TreeChangedMode mode, IList<VisualTreeNode> nodes) => InvalidateVisual();

        /// <summary>
        /// The whole rectangle counts as hit, even where nothing is painted, so pointer and wheel
        /// input arrive anywhere inside the control.
        /// </summary>
        public bool HitTest(Point point) => new Rect(Bounds.Size).Contains(point);

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            ViewRect?.SetViewSize(e.NewSize.Width, e.NewSize.Height);
        }

        #region Drawing

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            // Without a view or root nothing is drawn, not even the interactor overlay.
            if (ViewRect is not { } view || Object is not { } root)
                return;

            var drawn = new List<(VisualTreeNode Node, DrawingProperty Property)>();
            // Nodes for which TryGetValue fails are left out; with no map the list stays empty,
            // and only the overlay is drawn.
            if (DrawingPropertyMap is { } map)
            {
                foreach (var node in root.ChildsRecursive(true))
                {
                    if (map.TryGetValue(node, map.UseDefault, out var property))
                        drawn.Add((node, property));
                }
            }

            var usedBitmaps = new HashSet<(Mat, bool)>();
            // Node coordinates are world units, so one transform maps every image and shape to
            // pixels.
            using (context.PushTransform(view.WorldToPixel))
            {
                // Two passes put every image below every shape, whatever the tree order.
                foreach (var (node, property) in drawn.Where(d => d.Property.Image is not null))
                    DrawImage(context, node, property, view.ZoomFactor, usedBitmaps);
                foreach (var (node, property) in drawn)
                    DrawShape(context, node, property, view.ZoomFactor);
            }

            // The keys are copied first because removing from a dictionary while enumerating it
            // throws.
            foreach (var key in _bitmaps.Keys.Where(k => !usedBitmaps.Contains(k)).ToList())
            {
                _bitmaps[key].Dispose();
                _bitmaps.Remove(key);
            }

            // Drawn last and outside the world transform, above all nodes; it gets the view to
            // place itself.
            ControlInteractor?.RenderOverlay(context, view);
        }

        private static void DrawShape(DrawingContext context, VisualTreeNode node, DrawingProperty property, double zoom)
        {
            // A fully transparent colour gives no brush, and zero alpha or thickness gives no pen;
            // with neither, the node is skipped.
            var fill = property.FillColor.A > 0 ? new SolidColorBrush(ToColor(property.FillColor)) : null;
            var pen = property.LineColor.A > 0 && property.LineThickness > 0
                ? new Pen(new SolidColorBrush(ToColor(property.LineColor)), property.LineThickness / zoom)
                : null;
            if (fill is null && pen is null)
                return;

            // Ellipses are drawn as the bound in the node's local space under its global
            // transform, which supplies position, scale and rotation.
            if (node.Shape is EllipseShape)
            {
                using (context.PushTransform(ToMatrix(node.GlobalTransform)))
                    context.DrawEllipse(fill, pen, ToRect(node.Bound));
                return;
            }

            // A PolylineShape that is not a PolygonShape is drawn open and unfilled. Other shapes
            // are closed and filled. GlobalShape points are already in world units, so no node
            // transform is pushed here.
            var open = node.Shape is PolylineShape and not PolygonShape;
            var points = node.GlobalShape.ReadOnlyPoints.Select(p => new Point(p.X, p.Y));
            context.DrawGeometry(open ? null : fill, pen, ControlInteractor.Polygon(points, !open));
        }

        /// <summary>
        /// Normal and Invert stretch the image over the node's bound; CenterCrop keeps its pixel
        /// size, centred on the bound and cut to it.
        /// </summary>
        private void DrawImage(DrawingContext context, VisualTreeNode node, DrawingProperty property, double zoom, HashSet<(Mat, bool)> usedBitmaps)
        {
            var image = property.Image!;
            // Normal and CenterCrop share the non-inverted bitmap; only Invert gets its own.
            var key = (image, property.ImageDrawingMode == ImageDrawingMode.Invert);
            if (!_bitmaps.TryGetValue(key, out var bitmap))
            {
                // An empty image is skipped before a bitmap is built, and its key is not marked as
                // used.
                if (image.Width <= 0 || image.Height <= 0)
                    return;
                _bitmaps[key] = bitmap = MatBitmap.ToBitmap(image, key.Item2);
            }
            // Marked before the crop test, so a cached bitmap survives a pass in which its crop
            // comes out empty.
            usedBitmaps.Add(key);

            var bound = ToRect(node.Bound);
            var source = new Rect(0, 0, image.Width, image.Height);
            var destination = bound;
            if (property.ImageDrawingMode == ImageDrawingMode.CenterCrop)
            {
                // Example: bound (0,0,100,50) has centre (50,25); a 200x20 image gives imageRect
                // (-50,15,200,20). Intersected with the bound, this gives destination
                // (0,15,100,20). Shifted by (50,-15), that becomes source (50,0,100,20), the
                // middle 100 columns of the image.
                var imageRect = new Rect(bound.Center.X - image.Width / 2d, bound.Center.Y - image.Height / 2d, image.Width, image.Height);
                destination = imageRect.Intersect(bound);
                if (destination.Width <= 0 || destination.Height <= 0)
                    return;
                source = destination.Translate(new Vector(-imageRect.X, -imageRect.Y));
            }

            // At zoom 1 or more, pixels are shown as sharp blocks; below 1, high-quality filtering
            // is used for shrinking.
            var interpolation = zoom >= 1 ? BitmapInterpolationMode.None : BitmapInterpolationMode.HighQuality;
            // Bound and destination are in the node's local space, so the node's global transform
            // is pushed over the world transform.
            using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = interpolation }))
            using (context.PushTransform(ToMatrix(node.GlobalTransform)))
                context.DrawImage(bitmap, source, destination);
        }

        /// <summary>The Avalonia matrix of a node transform, read from the images of the origin and the unit axes.</summary>
        internal static Matrix ToMatrix(TransformMatrix transform)
        {
            // Three points fix an affine map, and the result holds only for affine transforms. The
            // axis images minus the origin give the linear part, and the origin gives the
            // translation. Example: scale 2 then move (10,5) maps to origin (10,5), x (12,5) and y
            // (10,7), giving Matrix(2,0,0,2,10,5).
            var origin = transform.Transform(new Vector2d(0, 0));
            var axisX = transform.Transform(new Vector2d(1, 0));
            var axisY = transform.Transform(new Vector2d(0, 1));
            return new Matrix(axisX.X - origin.X, axisX.Y - origin.Y, axisY.X - origin.X, axisY.Y - origin.Y, origin.X, origin.Y);
        }

        private static Rect ToRect(DoubleRect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

        private static Color ToColor(System.Drawing.Color color) => Color.FromArgb(color.A, color.R, color.G, color.B);

        #endregion

        #region Input

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // Focus, then capture, so moves and the release outside the control still arrive here.
            Focus();
            var point = e.GetCurrentPoint(this);
            e.Pointer.Capture(this);
            e.Handled = true;

            // Only a left press goes to the interactor; if it returns false, or another button is
            // pressed, the press starts a pan.
            if (point.Properties.IsLeftButtonPressed && ControlInteractor is { } interactor && interactor.OnPointerPressed(point.Position, e.KeyModifiers, e.ClickCount))
                return;

            _panning = true;
            _panPoint = point.Position;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var position = e.GetPosition(this);
            if (_panning)
            {
                // The delta is taken from the last move: from (100,100) to (110,95) pans by
                // (10,-5) pixels, and the new point becomes the reference.
                ViewRect?.Pan(position.X - _panPoint.X, position.Y - _panPoint.Y);
                _panPoint = position;
                return;
            }

            // Without a pan, every move, including hovering with no button, goes to the
            // interactor.
            ControlInteractor?.OnPointerMoved(position, e.KeyModifiers);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_panning)
                _panning = false;
            else
                ControlInteractor?.OnPointerReleased(e.GetPosition(this), e.KeyModifiers);
            // Capture is released only after the pan has ended or the interactor has had the
            // release.
            e.Pointer.Capture(null);
        }

        protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
        {
            base.OnPointerCaptureLost(e);
            // Losing capture ends a pan and cancels an interactor drag, and the redraw removes
            // whatever the overlay showed for it.
            _panning = false;
            ControlInteractor?.CancelDrag();
            InvalidateVisual();
        }

        protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
        {
            base.OnPointerWheelChanged(e);
            // Each wheel step scales by 1.2 about the pointer: Delta.Y 1 gives 1.2, -1 gives about
            // 0.833, and 2 gives 1.44.
            ViewRect?.ZoomAt(e.GetPosition(this), Math.Pow(1.2, e.Delta.Y));
            e.Handled = true;
        }

        #endregion
    }
}
