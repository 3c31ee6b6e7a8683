using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using SolviTra.Avalonia.VisualTree.Controls;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.Helpers;
using SolviTra.Core.VisualTree.HistoryCommands;
using SolviTra.Core.VisualTree.Shapes;

namespace SolviTra.Avalonia.VisualTree.Common
{
    /// <summary>
    /// Turns the pointer input of a <see cref="VisualTreeControl"/> into selection, moving,
    /// resizing, rotating, point editing and node creation. Every edit is recorded in the
    /// control's HistoryService (or applied directly when there is none) with the VisualTree
    /// history commands, so undo and redo restore it.
    /// </summary>
    public class ControlInteractor
    {
        /// <summary>
        /// New: a drawn polygon becomes a new node. Add / Trunc: it is merged into, or cut from,
        /// the selected nodes of the created type that it overlaps.
        /// </summary>
        public enum CreationMode { New, Add, Trunc, Merge = Add, Truncate = Trunc }

        public delegate void NodesSelectedEventHandler(IEnumerable<VisualTreeNode> nodes);
        public delegate void NodeCreatedEventHandler(VisualTreeNode node);
        public delegate void TranslationCompletedEventHandler(VisualTreeNode masterNode, Vector2d translationDelta);
        public delegate void ResizingCompletedEventHandler(VisualTreeNode masterNode, Vector2d localPositionDelta, Vector2d scale, bool isSymmetricMode);
        public delegate void RotatingCompletedEventHandler(VisualTreeNode masterNode, double deltaRotation);

        /// <summary>Raised when the user changes the selection, with the selected nodes.</summary>
        public event NodesSelectedEventHandler? NodesSelected;
        public event NodeCreatedEventHandler? NodeCreated;
        /// <summary>Raised after a move, with the node that was dragged and the global delta.</summary>
        public event TranslationCompletedEventHandler? TranslationCompleted;
        /// <summary>Raised after a resize with the arguments of the recorded ResizeTreeNodeCommand.</summary>
        public event ResizingCompletedEventHandler? ResizingCompleted;
        public event RotatingCompletedEventHandler? RotatingCompleted;

        private enum Tool { Selection, Polygon, Rect, Ellipse }
        private enum Drag { None, Translate, Resize, Rotate, Vertex, Create }

        /// <summary>Pick distance of handles and polygon points, in view pixels.</summary>
        private const double HandleRadius = 6;
        /// <summary>
        /// This is the distance in view pixels from the top-middle handle out to the rotation
        /// handle.
        /// </summary>
        private const double RotationHandleDistance = 24;

        private readonly List<VisualTreeNode> _selection = new();
        private readonly List<Vector2d> _points = new();
        private readonly Dictionary<VisualTreeNode, Vector2d> _startPositions = new();
        private readonly Dictionary<VisualTreeNode, DoubleRect> _startBounds = new();

        private Tool _tool = Tool.Selection;
        private Type? _creatingType;
        private VisualTreeNode? _creatingParent;
        private CreationMode _creationMode;

        private Drag _drag;
        private VisualTreeNode? _master;
        private Vector2d _dragStart = new();
        private Vector2d _pointer = new();
        private Vector2d _translation = new();
        private int _handleX, _handleY, _vertexIndex;
        private Vector2d _startPosition = new();
        private TransformMatrix _startInverse = new();
        private DoubleRect _startBound;
        private Vector2d _resizeDelta = new();
        private Vector2d _resizeScale = new(1, 1);
        private bool _symmetric;
        private double _startRotation, _startAngle, _rotationDelta;

        /// <summary>Creation points and moves snap to multiples of this world length; 0 turns snapping off.</summary>
        public double GridSize { get; private set; }

        internal VisualTreeControl? Owner { get; set; }

        #region Public

        /// <summary>Redraws the canvas.</summary>
        public void Render() => Owner?.InvalidateVisual();

        public void ClearSelection()
        {
            CancelDrag();
            _selection.Clear();
            Render();
        }

        public void AddSelection(VisualTreeNode node)
        {
            if (!_selection.Contains(node))
                _selection.Add(node);
            Render();
        }

        public void ChangeGridSize(double gridSize) => GridSize = gridSize;

        public void SelectSelectionInteractable() => SetTool(Tool.Selection, null, null, CreationMode.New);

        /// <summary>Clicks add polygon points; a click on the first point or a double click closes the polygon.</summary>
        public void SelectCreatingPolygonInteractable(Type nodeType, VisualTreeNode parent, CreationMode creationMode = CreationMode.New)
            => SetTool(Tool.Polygon, nodeType, parent, creationMode);

        /// <summary>A drag creates a rectangle node of nodeType under parent.</summary>
        public void SelectCreatingRectInteractable(Type nodeType, VisualTreeNode parent) => SetTool(Tool.Rect, nodeType, parent, CreationMode.New);

        /// <summary>A drag creates an ellipse node of nodeType under parent.</summary>
        public void SelectCreatingEllipseInteractable(Type nodeType, VisualTreeNode parent) => SetTool(Tool.Ellipse, nodeType, parent, CreationMode.New);

        #endregion

        #region Pointer input from the control

        /// <summary>Left button press at a view pixel. False when nothing takes it, so the view pans.</summary>
        internal bool OnPointerPressed(Point pixel, KeyModifiers modifiers, int clickCount)
        {
            if (Owner?.ViewRect is not { } view)
                return false;

            // Nodes that have left the tree, for example through an undo, must not be hit or
            // dragged.
            PruneSelection();
            var world = view.MapPixelToWorld(pixel);
            _pointer = world;

            if (_tool == Tool.Selection)
                return PressSelection(world, pixel, view, modifiers);

            if (_creatingType is null || _creatingParent is null)
                return false;

            var point = Snap(world);
            if (_tool == Tool.Polygon)
            {
                // A polygon closes only once it has three points, either on a double click or on a
                // click within HandleRadius pixels of its first point.
                var closing = _points.Count >= 3 && (clickCount >= 2 || Distance(view.MapWorldToPixel(_points[0]), pixel) <= HandleRadius);
                if (closing)
                    FinishPolygon();
                else
                    _points.Add(point);
            }
            else
            {
                // The rect and ellipse tools start a fresh box at each press; FinishBox completes
                // it on release.
                _points.Clear();
                _points.Add(point);
                _drag = Drag.Create;
            }

            _pointer = point;
            Render();
            return true;
        }

        internal void OnPointerMoved(Point pixel, KeyModifiers modifiers)
        {
            if (Owner?.ViewRect is not { } view)
                return;

            var world = view.MapPixelToWorld(pixel);
            switch (_drag)
            {
                case Drag.Translate:
                    MoveTranslation(world);
                    break;
                case Drag.Resize:
                    MoveResizing(world, view, modifiers.HasFlag(KeyModifiers.Alt));
                    break;
                case Drag.Rotate:
                    MoveRotation(world);
                    break;
                // When nothing is dragged, the canvas is redrawn only for a polygon in progress,
                // so its rubber-band edge follows the pointer.
                case Drag.None when _tool != Tool.Polygon || _points.Count == 0:
                    return;
            }

            // Vertex drags follow the raw pointer; every other preview snaps to the grid.
            _pointer = _drag == Drag.Vertex ? world : Snap(world);
            Render();
        }

        internal void OnPointerReleased(Point pixel, KeyModifiers modifiers)
        {
            if (Owner?.ViewRect is not { } view)
                return;

            // The last move is applied first, so the release position counts.
            OnPointerMoved(pixel, modifiers);
            var drag = _drag;
            // The state is reset before completing, so a handler of the completion events sees no
            // drag.
            _drag = Drag.None;
            switch (drag)
            {
                case Drag.Create:
                    FinishBox(view);
                    break;
                case Drag.Translate:
                    CompleteTranslation();
                    break;
                case Drag.Resize:
                    CompleteResizing();
                    break;
                case Drag.Rotate:
                    CompleteRotation();
                    break;
                case Drag.Vertex:
                    var delta = _pointer - _dragStart;
                    if (delta.X != 0 || delta.Y != 0)
                        Execute(new ChangePolylineCommand(_master!, _vertexIndex, delta));
                    break;
            }

            Render();
        }

        /// <summary>Undoes the live change of a drag that did not complete.</summary>
        internal void CancelDrag()
        {
            // Each live change is reversed from the values saved when its drag began. Resize
            // divides the scale back out, so it relies on _resizeScale having no zero component.
            switch (_drag)
            {
                case Drag.Translate:
                    foreach (var (node, position) in _startPositions)
                        node.Position = position;
                    break;
                case Drag.Resize:
                    _master!.Resize(_startPosition, new Vector2d(1 / _resizeScale.X, 1 / _resizeScale.Y), false);
                    break;
                case Drag.Rotate:
                    _master!.Rotation = _startRotation;
                    break;
            }

            _drag = Drag.None;
            // Points of a polygon in progress survive a cancelled drag; SetTool clears them.
            if (_tool != Tool.Polygon)
                _points.Clear();
        }

        #endregion

        #region Selection and editing

        private bool PressSelection(Vector2d world, Point pixel, ViewRect view, KeyModifiers modifiers)
        {
            // Handles are offered only for a single selection and win over hitting the node's
            // body.
            if (_selection.Count == 1 && PickHandle(_selection[0], world, pixel, view))
                return true;

            var hit = HitTest(world, view);
            if (hit is null)
            {
                if (_selection.Count > 0)
                {
                    _selection.Clear();
                    NodesSelected?.Invoke(new List<VisualTreeNode>());
                    Render();
                }
                // Returning false lets the view pan from an empty spot.
                return false;
            }

            if (modifiers.HasFlag(KeyModifiers.Control))
            {
                if (!_selection.Remove(hit))
                    _selection.Add(hit);
                NodesSelected?.Invoke(_selection.ToList());
                // Control-clicking a selected node deselects it and starts no move.
                if (!_selection.Contains(hit))
                {
                    Render();
                    return true;
                }
            }
            else if (!_selection.Contains(hit))
            {
                _selection.Clear();
                _selection.Add(hit);
                NodesSelected?.Invoke(_selection.ToList());
            }

            BeginTranslation(hit, world);
            Render();
            return true;
        }

        /// <summary>The topmost drawn, selectable node under the world point.</summary>
        private VisualTreeNode? HitTest(Vector2d world, ViewRect view)
        {
            if (Owner?.Object is not { } root || Owner.DrawingPropertyMap is not { } drawingMap)
                return null;

            // A tolerance of HandleRadius pixels converted to world units: at zoom 2 it is 3.
            var tolerance = HandleRadius / view.ZoomFactor;
            // The order of ChildsRecursive is reversed so the last node in it is hit first. Nodes
            // without drawing properties are skipped.
            return root.ChildsRecursive(false).AsEnumerable().Reverse()
                .FirstOrDefault(node => drawingMap.TryGetValue(node, drawingMap.UseDefault, out _)
                                        && IsAllowed(node, p => p.Selectable)
                                        && Contains(node, world, tolerance));
        }

        private static bool Contains(VisualTreeNode node, Vector2d world, double tolerance)
        {
            var local = node.GlobalTransformInverse.Transform(world);
            var bound = node.Bound;
            var points = node.Shape.ReadOnlyPoints.ToList();
            switch (node.Shape)
            {
                case EllipseShape:
                    // The offsets are normalised by the half-axes, so a point exactly on the
                    // ellipse gives 1. Example: width 10, local X 5 past the centre gives dx 1.
                    var dx = (local.X - (bound.X + bound.Width / 2)) / (bound.Width / 2);
                    var dy = (local.Y - (bound.Y + bound.Height / 2)) / (bound.Height / 2);
                    return dx * dx + dy * dy <= 1;
                case PolygonShape or RectShape:
                    return PolygonHelper.Contains(points, local);
                case PolylineShape:
                    // Polylines are hit near any segment, not by area.
                    return points.Zip(points.Skip(1)).Any(s => PolygonHelper.DistanceBetweenSegmentAndPoint(s.First, s.Second, local) <= tolerance);
                default:
                    return local.X >= bound.Left && local.X <= bound.Right && local.Y >= bound.Top && local.Y <= bound.Bottom;
            }
        }

        /// <summary>Starts a point edit, resize or rotation when the pixel is on one of the node's handles.</summary>
        private bool PickHandle(VisualTreeNode node, Vector2d world, Point pixel, ViewRect view)
        {
            // The checks run in a fixed order: vertices, then resize handles, then rotation. Where
            // handles overlap, the earlier kind wins.
            if (IsAllowed(node, p => p.CanPolylineChanging) && node.Shape is PolylineShape)
            {
                var points = node.GlobalShape.ReadOnlyPoints;
                for (var i = 0; i < points.Count; i++)
                {
                    if (Distance(view.MapWorldToPixel(points[i]), pixel) > HandleRadius)
                        continue;

                    _drag = Drag.Vertex;
                    _master = node;
                    _vertexIndex = i;
                    _dragStart = world;
                    return true;
                }
            }

            if (IsAllowed(node, p => p.CanResizing))
            {
                foreach (var (sx, sy) in ResizeHandles)
                {
                    if (Distance(view.MapWorldToPixel(HandlePoint(node, sx, sy)), pixel) > HandleRadius)
                        continue;

                    _drag = Drag.Resize;
                    _master = node;
                    (_handleX, _handleY) = (sx, sy);
                    // The start values are copied so live changes to the node do not move the
                    // reference.
                    _startPosition = new Vector2d(node.Position.X, node.Position.Y);
                    _startInverse = new TransformMatrix(node.GlobalTransformInverse);
                    _startBound = node.Bound;
                    _resizeScale = new Vector2d(1, 1);
                    _resizeDelta = new Vector2d();
                    return true;
                }
            }

            if (IsAllowed(node, p => p.CanRotation) && Distance(RotationHandle(node, view), pixel) <= HandleRadius)
            {
                _drag = Drag.Rotate;
                _master = node;
                _startRotation = node.Rotation;
                _startAngle = AngleAround(node, world);
                _rotationDelta = 0;
                return true;
            }

            return false;
        }

        private void BeginTranslation(VisualTreeNode master, Vector2d world)
        {
            _startPositions.Clear();
            _startBounds.Clear();
            // Only nodes allowed to translate move; if none are, the press selects without
            // dragging.
            foreach (var node in _selection.Where(n => IsAllowed(n, p => p.CanTranslation)))
            {
                _startPositions[node] = new Vector2d(node.Position.X, node.Position.Y);
                _startBounds[node] = node.GlobalBound;
            }

            if (_startPositions.Count == 0)
                return;

            _drag = Drag.Translate;
            _master = master;
            _dragStart = world;
            _translation = new Vector2d();
        }

        private void MoveTranslation(Vector2d world)
        {
            var dx = Snap(world.X - _dragStart.X);
            var dy = Snap(world.Y - _dragStart.Y);
            foreach (var (node, bound) in _startBounds)
            {
                if (node.Parent is not { } parent || !IsAllowed(node, p => p.IsRestrictedByParentBound))
                    continue;

                var limit = parent.GlobalBound;
                // The upper limit is at least the lower one, because Math.Clamp throws when min
                // exceeds max, as it would for a node wider than its parent. Example: parent 0 to
                // 100, node 10 to 30 clamps dx to the range -10 to 70.
                dx = Math.Clamp(dx, limit.Left - bound.Left, Math.Max(limit.Left - bound.Left, limit.Right - bound.Right));
                dy = Math.Clamp(dy, limit.Top - bound.Top, Math.Max(limit.Top - bound.Top, limit.Bottom - bound.Bottom));
            }

            _translation = new Vector2d(dx, dy);
            foreach (var (node, position) in _startPositions)
                node.Position = position + ToParentAxes(node, _translation);
        }

        private void CompleteTranslation()
        {
            var nodes = _startPositions.Keys.ToList();
            // Positions are restored first, so the history command applies the move itself and
            // undo starts from the true state.
            foreach (var (node, position) in _startPositions)
                node.Position = position;

            // A click without movement records nothing.
            if (_translation.X == 0 && _translation.Y == 0)
                return;

            Execute(new AddPositionVisualTreeNodesCommand(nodes, _translation, true));
            TranslationCompleted?.Invoke(_master!, _translation);
        }

        /// <summary>
        /// Scales the node in its own axes so that the edge opposite the dragged handle stays in
        /// place (or, symmetric, the centre stays in place).
        /// </summary>
        private void MoveResizing(Vector2d world, ViewRect view, bool symmetric)
        {
            var local = _startInverse.Transform(world);
            var bound = _startBound;
            // A minimum size of one view pixel in world units keeps the scale from reaching zero
            // or flipping.
            var minimum = 1 / view.ZoomFactor;

            double Factor(int side, double low, double high, double position)
            {
                if (side == 0 || high <= low)
                    return 1;
                // Example: right handle, bound -5 to 5, pointer at 10 gives size 15 and factor
                // 1.5. In symmetric mode the size is twice the distance from the centre.
                var size = symmetric ? 2 * Math.Abs(position - (low + high) / 2) : side > 0 ? position - low : high - position;
                return Math.Max(size, minimum) / (high - low);
            }

            var scale = new Vector2d(Factor(_handleX, bound.Left, bound.Right, local.X), Factor(_handleY, bound.Top, bound.Bottom, local.Y));
            // The shift keeps the opposite edge fixed. Example: left edge -5 with scale 1.5 shifts
            // by -5 × (1 - 1.5) = 2.5, and -5 × 1.5 + 2.5 = -5.
            var delta = symmetric
                ? new Vector2d()
                : new Vector2d(_handleX == 0 ? 0 : (_handleX > 0 ? bound.Left : bound.Right) * (1 - scale.X),
                               _handleY == 0 ? 0 : (_handleY > 0 ? bound.Top : bound.Bottom) * (1 - scale.Y));

            var node = _master!;
            var position = _startPosition + new TransformMatrix { Rotation = node.Rotation }.Transform(delta);
            // The node already carries the previous scale, so only the ratio to it is applied.
            node.Resize(position, new Vector2d(scale.X / _resizeScale.X, scale.Y / _resizeScale.Y), false);
            _resizeScale = scale;
            _resizeDelta = delta;
            _symmetric = symmetric;
        }

        private void CompleteResizing()
        {
            var node = _master!;
            // The live resize is undone first; the recorded command then applies the total delta
            // and scale once.
            node.Resize(_startPosition, new Vector2d(1 / _resizeScale.X, 1 / _resizeScale.Y), false);
            if (_resizeScale.X == 1 && _resizeScale.Y == 1)
                return;

            Execute(new ResizeTreeNodeCommand(node, _resizeDelta, _resizeScale, false));
            ResizingCompleted?.Invoke(node, _resizeDelta, _resizeScale, _symmetric);
        }

        private void MoveRotation(Vector2d world)
        {
            // The angles come from Math.Atan2, so the delta is in radians.
            _rotationDelta = AngleAround(_master!, world) - _startAngle;
            _master!.Rotation = _startRotation + _rotationDelta;
        }

        private void CompleteRotation()
        {
            // The start rotation is restored so the history command applies the rotation itself.
            _master!.Rotation = _startRotation;
            if (_rotationDelta == 0)
                return;

            Execute(new AddRotationVisualTreeNodesCommand(new[] { _master }, _rotationDelta));
            RotatingCompleted?.Invoke(_master, _rotationDelta);
        }

        #endregion

        #region Creation

        private void FinishBox(ViewRect view)
        {
            // Both corners are taken into the parent's coordinates, so the size and position are
            // local to the parent.
            var parentInverse = _creatingParent!.GlobalTransformInverse;
            var a = parentInverse.Transform(_points[0]);
            var b = parentInverse.Transform(_pointer);
            _points.Clear();

            var width = Math.Abs(b.X - a.X);
            var height = Math.Abs(b.Y - a.Y);
            // A box under two view pixels in either direction is treated as a click and creates
            // nothing. Example: at zoom 4, a width of 0.4 is 1.6 pixels.
            if (width * view.ZoomFactor < 2 || height * view.ZoomFactor < 2)
                return;

            var node = CreateNode();
            node.Shape = _tool == Tool.Rect ? new RectShape(width, height) : new EllipseShape(width, height);
            // The node is placed at the box's midpoint in parent coordinates.
            node.Position = new Vector2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            AddCreated(node);
        }

        private void FinishPolygon()
        {
            var points = _points.ToList();
            _points.Clear();

            // Add and Trunc change overlapping selected nodes instead of creating one. Trunc with
            // no overlap creates nothing, while Add with no overlap falls through to a new node.
            if (_creationMode != CreationMode.New && ChangeSelectedShapes(new GlobalShape(points)))
                return;
            if (_creationMode == CreationMode.Trunc)
                return;

            var shape = new PolygonShape();
            // SetPoints gives the centre of the points, which becomes the node's position.
            shape.SetPoints(_creatingParent!.GlobalTransformInverse.Transform(points), out var center);
            var node = CreateNode();
            node.Shape = shape;
            node.Position = center;
            AddCreated(node);
        }

        /// <summary>
        /// Add mode unites the drawn polygon with each overlapping selected node of the created
        /// type; Trunc mode cuts it away, keeping the largest remaining piece. False when no
        /// selected node overlaps it.
        /// </summary>
        private bool ChangeSelectedShapes(GlobalShape drawn)
        {
            var targets = _selection
                .Where(n => n.GetType() == _creatingType && n.Parent == _creatingParent && n.Shape is PolygonShape or RectShape)
                .Where(n => n.GlobalShape.Intersections(drawn).Count > 0)
                .ToList();
            if (targets.Count == 0)
                return false;

            var commands = new List<IHistoryCommand>();
            foreach (var target in targets)
            {
                var result = _creationMode == CreationMode.Add
                    ? target.GlobalShape.Union(new[] { drawn })
                    : target.GlobalShape.Subtract(new[] { drawn }).OrderByDescending(s => s.Area).FirstOrDefault();
                // A result with fewer than three points is skipped, but the method still returns
                // true, so no new node is created.
                if (result is null || result.ReadOnlyPoints.Count < 3)
                    continue;

                var shape = new PolygonShape();
                shape.SetPoints(target.Parent!.GlobalTransformInverse.Transform(result.ReadOnlyPoints.ToList()), out var center);
                commands.Add(new ReshapeVisualTreeNodeCommand(target, shape));
                // Both commands per target go into one group, so a single undo restores every
                // changed node.
                commands.Add(new SetTransformVisualTreeNodeCommand(target, center, 0));
            }

            if (commands.Count > 0)
                Execute(new HistoryCommandGroup(commands));
            return true;
        }

        /// <summary>
        /// The created type needs a public parameterless constructor.
        /// </summary>
        private VisualTreeNode CreateNode() => (VisualTreeNode)Activator.CreateInstance(_creatingType!)!;

        private void AddCreated(VisualTreeNode node)
        {
            Execute(new AddVisualTreeNodeCommand(_creatingParent!, node, false));
            NodeCreated?.Invoke(node);
        }

        #endregion

        #region Overlay

        /// <summary>Draws the selection, its handles and the shape being drawn, in view pixels.</summary>
        internal void RenderOverlay(DrawingContext context, ViewRect view)
        {
            PruneSelection();
            var selectionPen = new Pen(Brushes.DeepSkyBlue, 1.5, DashStyle.Dash);
            var handlePen = new Pen(Brushes.DeepSkyBlue, 1.5);
            foreach (var node in _selection)
            {
                // A PolygonShape is also a PolylineShape, so only true polylines are outlined
                // open.
                var open = node.Shape is PolylineShape and not PolygonShape;
                context.DrawGeometry(null, selectionPen, Polygon(node.GlobalShape.ReadOnlyPoints.Select(view.MapWorldToPixel), !open));
            }

            // Handles are hidden while translating, resizing or rotating, but stay visible during
            // a vertex drag.
            if (_selection.Count == 1 && _drag is Drag.None or Drag.Vertex)
            {
                var node = _selection[0];
                if (IsAllowed(node, p => p.CanPolylineChanging) && node.Shape is PolylineShape)
                {
                    foreach (var point in node.GlobalShape.ReadOnlyPoints)
                        DrawHandle(context, view.MapWorldToPixel(point), handlePen);
                }
                if (IsAllowed(node, p => p.CanResizing))
                {
                    foreach (var (sx, sy) in ResizeHandles)
                        DrawHandle(context, view.MapWorldToPixel(HandlePoint(node, sx, sy)), handlePen);
                }
                if (IsAllowed(node, p => p.CanRotation))
                {
                    var handle = RotationHandle(node, view);
                    context.DrawLine(handlePen, view.MapWorldToPixel(HandlePoint(node, 0, -1)), handle);
                    context.DrawEllipse(Brushes.White, handlePen, handle, HandleRadius - 1, HandleRadius - 1);
                }
            }

            if (_drag == Drag.Vertex)
            {
                var delta = _pointer - _dragStart;
                var points = _master!.GlobalShape.ReadOnlyPoints.Select((p, i) => i == _vertexIndex ? p + delta : p);
                context.DrawGeometry(null, handlePen, Polygon(points.Select(view.MapWorldToPixel), _master.Shape is PolygonShape));
            }

            if (_tool == Tool.Selection || _points.Count == 0)
                return;

            // The outline takes the created type's default line colour, or yellow when there is
            // none.
            var color = Owner?.DrawingPropertyMap is { } map && map.TryGetDefault(_creatingType!, out var property) ? property.LineColor : System.Drawing.Color.Yellow;
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)), 1.5);
            var first = view.MapWorldToPixel(_points[0]);
            var last = view.MapWorldToPixel(_pointer);
            switch (_tool)
            {
                case Tool.Polygon:
                    context.DrawGeometry(null, pen, Polygon(_points.Append(_pointer).Select(view.MapWorldToPixel), false));
                    foreach (var point in _points)
                        DrawHandle(context, view.MapWorldToPixel(point), pen);
                    break;
                case Tool.Rect:
                    context.DrawRectangle(null, pen, new Rect(first, last).Normalize());
                    break;
                case Tool.Ellipse:
                    context.DrawGeometry(null, pen, new EllipseGeometry(new Rect(first, last).Normalize()));
                    break;
            }
        }

        /// <summary>
        /// With no points the geometry stays empty. The first point begins the figure and every
        /// later one adds a line.
        /// </summary>
        internal static Geometry Polygon(IEnumerable<Point> points, bool closed)
        {
            var geometry = new StreamGeometry();
            using var figure = geometry.Open();
            var started = false;
            foreach (var point in points)
            {
                if (!started)
                    figure.BeginFigure(point, closed);
                else
                    figure.LineTo(point);
                started = true;
            }
            if (started)
                figure.EndFigure(closed);
            return geometry;
        }

        private static void DrawHandle(DrawingContext context, Point center, IPen pen)
            => context.DrawRectangle(Brushes.White, pen, new Rect(center.X - HandleRadius + 2, center.Y - HandleRadius + 2, 2 * HandleRadius - 4, 2 * HandleRadius - 4));

        #endregion

        #region Helpers

        /// <summary>
        /// These are the eight handles, corners and edge midpoints, clockwise from top-left. The
        /// centre (0, 0) is not among them.
        /// </summary>
        private static readonly (int X, int Y)[] ResizeHandles =
            { (-1, -1), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0) };

        /// <summary>A point of the node's bound in world coordinates: side -1, 0, 1 per axis.</summary>
        private static Vector2d HandlePoint(VisualTreeNode node, int sideX, int sideY)
        {
            var bound = node.Bound;
            // A side of -1 maps to bound.X, 0 to the middle and 1 to bound.X + Width, before the
            // global transform.
            return node.GlobalTransform.Transform(new Vector2d(bound.X + bound.Width * (sideX + 1) / 2, bound.Y + bound.Height * (sideY + 1) / 2));
        }

        private static Point RotationHandle(VisualTreeNode node, ViewRect view)
        {
            var center = view.MapWorldToPixel(HandlePoint(node, 0, 0));
            var top = view.MapWorldToPixel(HandlePoint(node, 0, -1));
            var direction = top - center;
            var length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
            // The handle lies 24 pixels beyond the top-middle handle along the line from the
            // centre. For a zero-size bound it sits on the top handle.
            return length == 0 ? top : top + direction * (RotationHandleDistance / length);
        }

        private static double AngleAround(VisualTreeNode node, Vector2d world)
        {
            var center = HandlePoint(node, 0, 0);
            return Math.Atan2(world.Y - center.Y, world.X - center.X);
        }

        /// <summary>A global delta in the axes of the node's parent, as the position commands take it.</summary>
        private static Vector2d ToParentAxes(VisualTreeNode node, Vector2d delta)
            => node.Parent is null ? delta : new TransformMatrix(0, 0, -node.Parent.GlobalTransform.Rotation).Transform(delta);

        private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// Math.Round rounds midpoints to even. Example: with grid 10, 14 gives 10, 15 gives 20 and
        /// 25 gives 20.
        /// </summary>
        private double Snap(double value) => GridSize > 0 ? Math.Round(value / GridSize) * GridSize : value;

        private Vector2d Snap(Vector2d world) => new(Snap(world.X), Snap(world.Y));

        private bool IsAllowed(VisualTreeNode node, Func<ControlProperty, bool> selector)
            => Owner?.ControlPropertyMap is { } map && map.IsAllowed(node, selector);

        private void SetTool(Tool tool, Type? nodeType, VisualTreeNode? parent, CreationMode creationMode)
        {
            CancelDrag();
            // The points are cleared here as well, because CancelDrag keeps those of a polygon in
            // progress.
            _points.Clear();
            _tool = tool;
            _creatingType = nodeType;
            _creatingParent = parent;
            _creationMode = creationMode;
            Render();
        }

        /// <summary>Drops selected nodes that have left the shown tree.</summary>
        private void PruneSelection()
        {
            var root = Owner?.Object;
            // With no shown object the whole selection is dropped.
            _selection.RemoveAll(node => root is null || node.Root != root);
        }

        /// <summary>Records the command in the history, which runs it, or runs it when there is no history.</summary>
        private void Execute(IHistoryCommand command)
        {
            if (Owner?.HistoryService is { } history)
                history.Do(command);
            else
                command.Execute();
        }

        #endregion
    }
}
