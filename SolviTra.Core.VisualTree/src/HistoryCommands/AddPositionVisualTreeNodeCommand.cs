/*
 * Moves one visual tree node by a fixed offset as an undoable step: Forward adds DeltaPosition to
 * the node's Position and Backward subtracts it. When IsGlobal is set and the node has a parent,
 * the offset is first turned by minus the parent's global rotation, so it is measured along the
 * parent's axes. For a parent turned by angle r, a global offset of (10, 0) is applied as (10, 0)
 * turned by -r.
 */
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    /// <summary>
    /// 한 객체의 matrix.get 값을 이동. (이동 추가)
    /// </summary>
    public class AddPositionVisualTreeNodeCommand : HistoryCommand
    {
        private VisualTreeNode Source { get; }

        private Vector2d DeltaPosition { get; }

        private bool IsGlobal { get; }

        public AddPositionVisualTreeNodeCommand
        (
            VisualTreeNode source,
            Vector2d deltaPosition,
            bool isGlobal
        )
        {
            Source = source;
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
            // A node without a parent has no frame to convert into, so the offset is used as given
            // even when IsGlobal is set.
            if (IsGlobal == false || Source.Parent == null)
            {
                Source.Position += DeltaPosition;
            }
            else
            {
                var alignMatrix = new TransformMatrix(0, 0, -Source.Parent.GlobalTransform.Rotation);
                var localDelta = alignMatrix.Transform(DeltaPosition);
                Source.Position += localDelta;
            }
        }

        protected override void Backward()
        {
            if (IsGlobal == false || Source.Parent == null)
            {
                Source.Position -= DeltaPosition;
            }
            else
            {
                // The parent's rotation is read again at undo time. The subtraction only cancels
                // Forward exactly if that rotation has not changed since Forward ran.
                var alignMatrix = new TransformMatrix(0, 0, -Source.Parent.GlobalTransform.Rotation);
                var localDelta = alignMatrix.Transform(DeltaPosition);
                Source.Position -= localDelta;
            }
        }
    }
}
