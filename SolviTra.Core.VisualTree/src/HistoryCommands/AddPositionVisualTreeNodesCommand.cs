/*
 * Moves a set of visual tree nodes by one shared offset as a single undoable step: Forward adds
 * the offset to each node's Position and Backward subtracts it again. With IsGlobal set, each node
 * that has a parent gets the offset turned by minus that parent's own global rotation. Nodes under
 * differently rotated parents therefore receive different local deltas, but all of them move by
 * the same amount on screen. An empty set makes both directions do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    /// <summary>
    /// 여러 객체의 matrix.get 값을 이동. (이동 추가)
    /// </summary>
    public class AddPositionVisualTreeNodesCommand : HistoryCommand
    {
        /// <summary>
        /// Holds the list copied in the constructor. A node listed twice stays twice and is moved
        /// twice.
        /// </summary>
        private IEnumerable<VisualTreeNode> Sources { get; }

        private Vector2d DeltaPosition { get; }

        private bool IsGlobal { get; }

        public AddPositionVisualTreeNodesCommand
        (
            IEnumerable<VisualTreeNode> sources,
            Vector2d deltaPosition,
            bool isGlobal
        )
        {
            // The sources are copied to a list so that a lazy sequence is not enumerated again on
            // every redo or undo.
            Sources = sources.ToList();
            DeltaPosition = deltaPosition;
            IsGlobal = isGlobal;
        }

        private bool disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
                base.Dispose(disposing);
            }
        }

        protected override void Forward()
        {
            // Each node is handled on its own, so the order of the list does not change the
            // result.
            foreach (var source in Sources)
            {
                if (IsGlobal == false || source.Parent == null)
                {
                    source.Position += DeltaPosition;
                }
                else
                {
                    // The conversion uses this node's parent, not a shared one.
                    var alignMatrix = new TransformMatrix(0, 0, -source.Parent.GlobalTransform.Rotation);
                    var localDelta = alignMatrix.Transform(DeltaPosition);
                    source.Position += localDelta;
                }
            }
        }

        protected override void Backward()
        {
            foreach (var source in Sources)
            {
                if (IsGlobal == false || source.Parent == null)
                {
                    source.Position -= DeltaPosition;
                }
                else
                {
                    // The rotation is read at undo time, so undo matches redo only while every
                    // parent's global rotation is unchanged.
                    var alignMatrix = new TransformMatrix(0, 0, -source.Parent.GlobalTransform.Rotation);
                    var localDelta = alignMatrix.Transform(DeltaPosition);
                    source.Position -= localDelta;
                }
            }
        }
    }
}
