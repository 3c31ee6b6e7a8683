/*
 * Base node of a 2D visual tree: each node holds a shape plus a position and rotation, and lazily
 * caches its local, global and inverse matrices and its world-space shape behind dirty flags.
 * Setting Position, Rotation or Parent marks the node dirty, and TransformOutdated pushes that
 * down to every descendant, so a later GlobalTransform read rebuilds parent-global times local.
 * Child storage, Add and Remove are left to subclasses. The base supplies the ancestor check,
 * visiting, clearing, resizing and JSON-based copying built on them, and Dispose clears several
 * event handlers and recurses into children.
 */
using Newtonsoft.Json;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Serialization;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.Infrastructure.Visitors;
using SolviTra.Core.VisualTree.Helpers;
using SolviTra.Core.VisualTree.Shapes;

namespace SolviTra.Core.VisualTree.Common
{
    public abstract class VisualTreeNode : NamedEntity, ITreeNode<VisualTreeNode>, IVisitorElement<VisualTreeNode>, ITransformable<VisualTreeNode>, IDeepCopyable<VisualTreeNode>, IDisposable
    {
        /// <summary>
        /// Serialized with the node, so a JSON round trip carries it over; only this class
        /// reassigns it, in the copy methods.
        /// </summary>
        [JsonProperty]
        public Guid Guid { get; private set; } = Guid.NewGuid();

        #region Shape
        private string _name = string.Empty;
        private Shape _shape = new RectShape(1, 1);
        private GlobalShape _globalShape = new GlobalShape(0, 0, 0, 0, 0);
        /// <summary>
        /// Starts true so the first GlobalShape read builds the real world-space shape instead of
        /// returning the initial all-zero value.
        /// </summary>
        private bool _globalShapeOutdated = true;
        public delegate void NameChangingEventHandler(VisualTreeNode sender, string name);
        public delegate void NameChangedEventHandler(VisualTreeNode sender, string name);
        public delegate void ShapeChangedEventHandler(VisualTreeNode sender);
        public delegate void ShapeResizedEventHandler(VisualTreeNode sender);

        public event NameChangingEventHandler NameChanging;
        public event NameChangedEventHandler NameChanged;
        public event ShapeChangedEventHandler ShapeChanged;
        public event ShapeResizedEventHandler ShapeResized;

        [JsonProperty]
        public string Name
        {
            get => _name;
            // Equal names raise nothing; otherwise NameChanging receives the old name before the
            // write and NameChanged the new one after it.
            set
            {
                if (_name == value)
                    return;

                NameChanging?.Invoke(this, _name);
                _name = value;
                NameChanged?.Invoke(this, _name);
            }
        }

        [JsonProperty]
        public Shape Shape
        {
            get => _shape;
            // Replacing the shape marks the world-space cache stale, but edits made inside the
            // current Shape object bypass this setter, so Resize marks the cache stale itself.
            set
            {
                if (_shape == value)
                    return;

                _shape = value;
                _globalShapeOutdated = true;
                ShapeChanged?.Invoke(this);
            }
        }
        public GlobalShape GlobalShape
        {
            get
            {
                // Rebuilt on demand by mapping every local point through GlobalTransform; repeated
                // reads between changes reuse the same object.
                if (_globalShapeOutdated)
                {
                    _globalShape = new GlobalShape(GlobalTransform.Transform(Shape.ReadOnlyPoints));
                    _globalShapeOutdated = false;
                }
                return _globalShape;
            }
        }
        /// <summary>
        /// Falls back to a unit rectangle when Shape is null; GlobalBound has no such fallback.
        /// </summary>
        public DoubleRect Bound => Shape != null ? Shape.Bound : new DoubleRect(0, 0, 1, 1);
        public DoubleRect GlobalBound => GlobalShape.Bound;

        [JsonProperty]
        public TransformMatrix LocalTransform
        {
            get => _localTransform;
            set
            {
                if (_localTransform == value)
                    return;

                // Undo the previous local transform on position and rotation
                if (!_localTransform.IsIdentity())
                {
                    // Transform still equals the cached origin times the old local, so origin *
                    // old⁻¹ * origin⁻¹ * Transform collapses back to the origin, and any move made
                    // since survives as an offset. Example with zero rotations: origin (10,0) and
                    // an old local shifting by (5,0) left Position at (15,0); the product gives 10
                    // − 5 − 10 + 15, so Position returns to (10,0).
                    var deltaTransform = OriginTransformCache * _localTransform.Inverse() * OriginTransformCache.Inverse() * Transform;
                    Position = new Vector2d(deltaTransform.X, deltaTransform.Y);
                    Rotation = deltaTransform.Rotation;
                }

                _localTransform = value;

                // Use this value to change visual position and rotation
                if (!_localTransform.IsIdentity())
                {
                    // The pre-local transform is copied so a later change can undo this one;
                    // Position and Rotation then take Transform times the local, e.g. origin
                    // (10,0) with a (5,0) local gives (15,0).
                    OriginTransformCache = new TransformMatrix(Transform);
                    var deltaTransform = Transform * _localTransform;
                    Position = new Vector2d(deltaTransform.X, deltaTransform.Y);
                    Rotation = deltaTransform.Rotation;
                }
            }
        }

        private TransformMatrix OriginTransformCache { get; set; } = new TransformMatrix();
        private TransformMatrix _localTransform = new TransformMatrix();
        #endregion

        public VisualTreeNode Root => Parent is null ? this : RecursiveFindRoot(Parent);
        private VisualTreeNode RecursiveFindRoot(VisualTreeNode? node) => node!.Parent is null ? node : RecursiveFindRoot(node.Parent);

        /// <summary>
        /// Matches the exact runtime type, so subclasses of T are skipped. The node itself is
        /// returned only when it has no parent; otherwise the search starts at the parent, and null
        /// comes back when no ancestor matches.
        /// </summary>
        public T? RootByType<T>() where T : VisualTreeNode
        {
            if (Parent is null)
                return this as T;

            var current = Parent;
            while (current is not null && current.GetType() != typeof(T))
                current = current.Parent;

            return current as T;
        }

        public abstract string TreeNodeName { get; }

        public event ITreeNode<VisualTreeNode>.TreeChangedEventHandler TreeChanged;
        public event ITreeNode<VisualTreeNode>.ChildsChangedEventHandler ChildsChanged;
        public event ITreeNode<VisualTreeNode>.ParentChangedEventHandler ParentChanged;

        /// <summary>
        /// Raises TreeChanged here and then on each ancestor in turn, so every node up to the root
        /// sees the same mode and node list.
        /// </summary>
        protected virtual void OnTreeChanged(TreeChangedMode mode, IList<VisualTreeNode> nodes)
        {
            TreeChanged?.Invoke(this, mode, nodes);
            Parent?.OnTreeChanged(mode, nodes);
        }
        /// <summary>
        /// Notifies only this node's subscribers and does not bubble.
        /// </summary>
        protected void OnChildChanged(TreeChangedMode mode, VisualTreeNode node)
        {
            ChildsChanged?.Invoke(this, mode, node);
        }

        public void Resize(Vector2d newPosition, Vector2d resizingFactor, bool keepChildTransform = true)
        {
            if (keepChildTransform)
            {
                TransformMatrix parentTransform = Parent is null ? new TransformMatrix() : Parent.GlobalTransform;

                // Builds the node's future global transform from the new position and the current
                // rotation. Each child's global transform is then re-expressed against it, so
                // children stay fixed in world space; their shapes are not scaled in this branch.
                var transform = parentTransform * new TransformMatrix(newPosition.X, newPosition.Y, Rotation);

                // Recalculate child transform
                var inverse = transform.Inverse();
                foreach (var item in Childs)
                {
                    var delta = inverse * item.GlobalTransform;
                    item.Position = new Vector2d(delta.X, delta.Y);
                    item.Rotation = delta.Rotation;
                }

                Position = newPosition;
                Shape.Scale(resizingFactor);
            }
            else
            {
                Position = newPosition;
                Shape.Scale(resizingFactor);

                // Child offsets scale per component and each child's shape and subtree scale too,
                // e.g. a child at (4,2) with factor (2,3) moves to (8,6).
                foreach (var child in Childs)
                    child.Resize(new Vector2d(child.Position.X * resizingFactor.X, child.Position.Y * resizingFactor.Y), resizingFactor, keepChildTransform);
            }

            // Shape.Scale changes the shape in place without passing through the Shape setter, so
            // the world-space cache must be marked stale here.
            _globalShapeOutdated = true;
            ShapeResized?.Invoke(this);
        }
        #region ITransformable

        [JsonProperty]
        public Vector2d Position
        {
            get => _position;
            set
            {
                // Only a value that differs by Equals invalidates the transform chain, so
                // reassigning the same position raises no TransformChanged.
                if (_position.Equals(value))
                    return;
                _position = value;
                TransformOutdated = true;
            }
        }
        [JsonProperty]
        public double Rotation
        {
            get => _rotation;
            set
            {
                if (_rotation.Equals(value))
                    return;
                _rotation = value;
                TransformOutdated = true;
            }
        }

        public TransformMatrix Transform
        {
            get
            {
                if (_transformOutdated)
                {
                    _transform = new TransformMatrix(Position.X, Position.Y, Rotation);
                    _transformOutdated = false;
                }

                return _transform;
            }
            private set => _transform = value;
        }
        public virtual TransformMatrix GlobalTransform
        {
            get
            {
                if (_globalTransformOutdated)
                {
                    // The parent's global transform times this node's local one. The cached parent
                    // value is current only because TransformOutdated was pushed down from any
                    // moved ancestor.
                    _globalTransform = Parent is null ? Transform : Parent.GlobalTransform * Transform;
                    _globalTransformOutdated = false;
                }

                return _globalTransform;
            }
        }
        public virtual TransformMatrix GlobalTransformInverse
        {
            get
            {
                if (_globalTransformInverseOutdated)
                {
                    _globalTransformInverse = GlobalTransform.Inverse();
                    _globalTransformInverseOutdated = false;
                }

                return _globalTransformInverse;
            }
        }

        public Vector2d GlobalPosition => new Vector2d(GlobalTransform.X, GlobalTransform.Y);
        public double GlobalPositionX => GlobalTransform.X;
        public double GlobalPositionY => GlobalTransform.Y;
        public double GlobalRotation => GlobalTransform.Rotation;
        /// <summary>
        /// Converts the radian rotation to degrees, e.g. π/2 becomes 90.
        /// </summary>
        public double GlobalRotationDegree => GlobalTransform.Rotation * (180 / Math.PI);

        public virtual bool TransformOutdated
        {
            get => _transformOutdated;
            // Marks the local, global and inverse matrices and the world shape stale, raises
            // TransformChanged, then pushes the same value to each child, whose global transforms
            // include this one. The early return stops the walk at a child already holding that
            // value. The world shape is marked stale even when false is assigned.
            internal set
            {
                if (_transformOutdated == value)
                    return;

                _transformOutdated = value;
                _globalTransformOutdated = value;
                _globalTransformInverseOutdated = value;
                _globalShapeOutdated = true;

                TransformChanged?.Invoke(this);
                foreach (var child in Childs)
                    child.TransformOutdated = value;
            }
        }
        public event ITransformable<VisualTreeNode>.TransformChangedEventHandler TransformChanged;

        private Vector2d _position = new Vector2d();
        private double _rotation = 0;
        private TransformMatrix _transform = new TransformMatrix();
        private TransformMatrix _globalTransform = new TransformMatrix();
        private TransformMatrix _globalTransformInverse = new TransformMatrix();

        private bool _transformOutdated = true;
        private bool _globalTransformOutdated = true;
        private bool _globalTransformInverseOutdated = true;

        #endregion

        [JsonProperty]
        public VisualTreeNode? Parent
        {
            get => _parent;
            // Only stores the reference, invalidates this subtree's transforms and raises
            // ParentChanged; it leaves every Childs collection untouched.
            set
            {
                if (_parent == value)
                    return;

                _parent = value;
                TransformOutdated = true;
                ParentChanged?.Invoke(this);
            }
        }

        private VisualTreeNode? _parent = null;

        #region ITreeNode
        public abstract IList<Type> ChildTypes { get; }
        public abstract IReadOnlyCollection<VisualTreeNode> Childs { get; }
        public abstract int Level { get; set; }

        /// <summary>
        /// Depth-first walk that calls VisitEnter before a node's children and VisitExit after all
        /// of them, so the visitor sees nested enter/exit pairs.
        /// </summary>
        public void Accept(IVisitor<VisualTreeNode> visitor)
        {
            visitor.VisitEnter(this);
            foreach (var child in Childs)
            {
                child.Accept(visitor);
            }
            visitor.VisitExit(this);
        }
        /// <summary>
        /// The base refuses only a child that is already an ancestor, which would loop the Parent
        /// chain. Returning true stores nothing here: Childs and Remove are abstract, so storing
        /// the child is the override's job.
        /// </summary>
        public virtual bool Add(VisualTreeNode child)
        {
            if (IsCircularReference(child))
                return false;

            return true;
        }

        public void RemoveFromTree(bool dispose = false)
        {
            if (Parent is not null)
                this.Parent.Remove(this);

            if (dispose && typeof(IDisposable).IsAssignableFrom(GetType()))
                Dispose();
        }

        /// <summary>
        /// Removes the first descendant from ChildsRecursive(true) matching the reference from that
        /// descendant's own parent. A null argument is ignored, a match without a parent is logged
        /// as fatal and thrown, and a miss is only logged.
        /// </summary>
        public void RemoveRecursive(VisualTreeNode visualTreeNode)
        {
            if (visualTreeNode is null)
                return;

            foreach (var child in this.ChildsRecursive(true))
            {
                if (child == visualTreeNode)
                {
                    if (child.Parent is null)
                    {
                        var message = "하위 노드 중 하나의 Parent 가 null 이었음.";
                        var exception = new Exception(message);

                        LogHelper.Fatal(message, exception);
                        throw exception;
                    }
                    child.Parent.Remove(child);
                    return;
                }
            }
            LogHelper.Information($"{EntityID} 노드는 {visualTreeNode.EntityID} 노드를 가지고 있지 않음.");
        }
        public bool Clear()
        {
            if (Childs.Count == 0)
                return false;

            // ToList snapshots the children because Remove changes Childs during the loop; each
            // removed child then clears its own subtree, so every descendant ends up detached.
            foreach (var child in Childs.ToList())
            {
                Remove(child);
                child.Clear();
            }

            return true;
        }

        private bool IsCircularReference(VisualTreeNode visualTreeNode)
        {
            // Walks up from the parent, not from this node; true means the candidate is one of
            // this node's ancestors.
            VisualTreeNode? current = this;

            while (current is not null)
            {
                current = current.Parent;

                // Circular Reference
                if (current == visualTreeNode)
                    return true;
            }
            return false;
        }

        public abstract bool Remove(VisualTreeNode child);

        #endregion
        #region IDisposable

        public virtual VisualTreeNode? DeepCopy()
        {
            // Copies through a JSON round trip, passing the parent when there is one, then assigns
            // a fresh Guid. A failed copy is logged as fatal and thrown.
            if (this.Parent is null)
            {
                if (JsonConvertHelper.DeepCopy(this, this.GetType()) is not VisualTreeNode copied)
                {
                    string message = $"최상위 {EntityID} 노드 복사 실패";
                    Exception exception = new Exception(message);

                    LogHelper.Fatal(message, exception);
                    throw exception;
                }

                // 실제 DeepCopy 는 Guid 를 완전히 초기화해야 함
                copied.Guid = Guid.NewGuid();

                return copied;
            }
            else
            {
                if (JsonConvertHelper.DeepCopy(this, this.GetType(), this.Parent) is not VisualTreeNode copied)
                {
                    string message = $"{EntityID} 노드 복사 실패";
                    Exception exception = new Exception(message);

                    LogHelper.Fatal(message, exception);
                    throw exception;
                }

                // 실제 DeepCopy 는 Guid 를 완전히 초기화해야 함
                copied.Guid = Guid.NewGuid();
                // Cleared so that the parent's Add receives a detached node; the copy ends up as a
                // sibling of the original.
                copied.Parent = null;

                this.Parent.Add(copied);
                return copied;
            }
        }

        /// <summary>
        /// Overwrites this node's serialized state with source's while keeping its place under its
        /// current parent. It detaches, copies, re-adds, forces transform recomputation, then takes
        /// a copy of source's shape. Copy errors are logged and swallowed, and true is returned on
        /// every path.
        /// </summary>
        public bool DeepCopyFrom(VisualTreeNode source)
        {
            var parent = this.Parent;
            parent?.Remove(this);

            // 파라미터로 전달되는 source 의 값이 의도치 않게 변경됨 :
            // JsonConvertHelper.DeepCopyToExistingTarget 내부에서 LoadReferences를 호출하는 과정 에서 변경됨.
            // LoadReferences 에서 GuidHolder 가 변경되면서 GuidHolder 가 참조하는 모든 노드의 Guid 까지 변경됨.
            // 이로 인해 PointTest 의 Teststep 에서 camera.Points 에 등록된 Result.Shape 의 Guid 와 Result.ShapeText 의 Guid 값이 변경됨.
            // 임시로 해당 메서드에 Guid 백업, 의도치 않은 Guid 의 변경이 완료되면 Guid 복구 하는 것으로 해결함.
            var guidTemp = source.Guid;
            if (source.Parent is null)
            {
                try
                {
                    JsonConvertHelper.DeepCopyToExistingTarget(source, this);
                    source.Guid = guidTemp;
                }
                catch (Exception e)
                {
                    LogHelper.Fatal("VisualTreeNode.DeepCopyFrom: source.Parent == null 인 분기에서 예외 발생", e);
                }
            }
            else
            {
                try
                {
                    JsonConvertHelper.DeepCopyToExistingTarget(source, this, source.Parent!);
                    source.Guid = guidTemp;
                }
                catch (Exception e)
                {
                    LogHelper.Fatal("VisualTreeNode.DeepCopyFrom: 예외 발생", e);
                }

                // Clears whatever parent the copy left on this node, so the re-add below decides
                // where it hangs.
                Parent = null;
            }

            parent?.Add(this);

            // Forces the cached matrices and world shape to be rebuilt from the copied values.
            TransformOutdated = true;

            // Assigned through the Shape setter so ShapeChanged fires and the world shape goes
            // stale; a null copy is logged and the old shape kept.
            var copied = source.Shape.DeepCopy();
            if (copied is null)
            {
                LogHelper.Fatal("VisualTreeNode.DeepCopyFrom: copied 가 null 이었음.");
            }
            else
            {
                Shape = copied;
            }

            return true;
        }

        /// <summary>
        /// Same JSON round trip as DeepCopy, but the copy keeps the source's Guid, and its Parent
        /// is neither cleared nor registered with that parent.
        /// </summary>
        public VisualTreeNode? DeepCopyUnsafe()
        {
            if (this.Parent is null)
            {
                if (JsonConvertHelper.DeepCopy(this, this.GetType()) is not VisualTreeNode copied)
                {
                    string message = $"최상위 {EntityID} 노드 복사 실패";
                    Exception exception = new Exception(message);

                    LogHelper.Fatal(message, exception);
                    throw exception;
                }

                return copied;
            }
            else
            {
                if (JsonConvertHelper.DeepCopy(this, this.GetType(), this.Parent) is not VisualTreeNode copied)
                {
                    string message = $"{EntityID} 노드 복사 실패";
                    Exception exception = new Exception(message);

                    LogHelper.Fatal(message, exception);
                    throw exception;
                }

                return copied;
            }
        }

        private bool DisposedValue { get; set; } = false;

        /// <summary>
        /// The DisposedValue guard makes repeat calls do nothing; disposing drops the ShapeChanged,
        /// ShapeResized, TransformChanged and TreeChanged subscribers and disposes every child.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (DisposedValue)
                return;

            if (disposing)
            {
                ShapeChanged = null;
                ShapeResized = null;
                TransformChanged = null;
                TreeChanged = null;

                foreach (var child in Childs)
                {
                    child.Dispose();
                }
            }

            DisposedValue = true;
        }
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
