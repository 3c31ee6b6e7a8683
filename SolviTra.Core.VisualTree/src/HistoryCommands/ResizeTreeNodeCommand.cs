/*
 * Resizes one node as an undoable step by calling the node's Resize with a target position and a
 * per-axis scale. Forward uses NextPosition and the given scale. Backward uses PrevPosition and
 * the reciprocal scale. The short constructor keeps the position unchanged and leaves
 * KeepChildsTransform false. The longer one turns a local position offset by the node's Rotation
 * and adds it to the current Position. For a scale of (2, 0.5) the undo factor is (0.5, 2), and a
 * zero component gives an infinite reciprocal under double division.
 */
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    public class ResizeTreeNodeCommand : HistoryCommand
    {
        private VisualTreeNode Source { get; }
        private Vector2d PrevPosition { get; }
        private Vector2d NextPosition { get; }
        private Vector2d ResizingFactor { get; }
        private Vector2d ResizingFactorInverse { get; }
        /// <summary>
        /// This is passed through unchanged to Resize in both directions, so redo and undo treat
        /// children the same way.
        /// </summary>
        private bool KeepChildsTransform { get; }

        public ResizeTreeNodeCommand
        (
            VisualTreeNode source,
            Vector2d scale
        )
        {
            Source = source;
            PrevPosition = Source.Position;
            // Both positions equal the current one, so this form only rescales and does not move
            // the node.
            NextPosition = Source.Position;
            ResizingFactor = scale;
            ResizingFactorInverse = new(1 / ResizingFactor.X, 1 / ResizingFactor.Y);
        }

        public ResizeTreeNodeCommand
        (
            VisualTreeNode source,
            Vector2d localPositionDelta,
            Vector2d scale,
            bool keepChildsTransform
        )
        {
            Source = source;

            // Only Rotation is set; the other parts of the matrix keep their defaults, which the
            // position commands pass as zeros.
            var alignMatrix = new TransformMatrix
            {
                Rotation = Source.Rotation
            };

            var alignedLocalPositionDelta = alignMatrix.Transform(localPositionDelta);

            PrevPosition = Source.Position;
            // The target position is fixed at construction from the node's Position at that time.
            NextPosition = PrevPosition + alignedLocalPositionDelta;

            ResizingFactor = scale;
            ResizingFactorInverse = new(1 / ResizingFactor.X, 1 / ResizingFactor.Y);

            KeepChildsTransform = keepChildsTransform;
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

        // 일단 local position을 기준으로 리사이징
        protected override void Forward()
        {
            Source.Resize(NextPosition, ResizingFactor, KeepChildsTransform);
        }

        protected override void Backward()
        {
            // Undo relies on Resize reversing the change when given the reciprocal factor and the
            // earlier position.
            Source.Resize(PrevPosition, ResizingFactorInverse, KeepChildsTransform);
        }
    }
}
