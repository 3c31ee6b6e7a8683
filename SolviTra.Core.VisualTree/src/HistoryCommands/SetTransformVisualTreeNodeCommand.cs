/*
 * Sets a node's Position and Rotation to absolute values as an undoable step. The values to
 * restore are not taken in the constructor. They are captured on the first Forward, so they
 * reflect the node's state when the command first runs. Later redos overwrite the node without
 * capturing again, and every undo returns to that first snapshot.
 */
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.Infrastructure.History;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    public class SetTransformVisualTreeNodeCommand : HistoryCommand
    {
        private VisualTreeNode Source { get; }
        private Vector2d NextPosition { get; }
        private Vector2d PrevPosition { get; set; } = new();
        private double NextRotation { get; }
        private double PrevRotation { get; set; } = 0;
        /// <summary>
        /// Becomes true on the first Forward. From then on, PrevPosition and PrevRotation stay
        /// fixed.
        /// </summary>
        private bool IsInitialized { get; set; } = false;
        public SetTransformVisualTreeNodeCommand
        (
            VisualTreeNode source,
            Vector2d position,
            double rotation
        )
        {
            Source = source;
            NextPosition = position;
            NextRotation = rotation;
        }

        public SetTransformVisualTreeNodeCommand
        (
            VisualTreeNode source,
            double positionX,
            double positionY,
            double rotation
        )
        {
            Source = source;
            NextPosition = new(positionX, positionY);
            NextRotation = rotation;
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
            // If Backward runs before any Forward, it writes the defaults set here: a new Vector2d
            // and a rotation of 0.
            if (IsInitialized == false)
            {
                IsInitialized = true;
                PrevPosition = Source.Position;
                PrevRotation = Source.Rotation;
            }

            Source.Position = NextPosition;
            Source.Rotation = NextRotation;
        }

        protected override void Backward()
        {
            // Undo writes absolute values, so any change made to the node after Forward is lost.
            Source.Position = PrevPosition;
            Source.Rotation = PrevRotation;
        }
    }
}
