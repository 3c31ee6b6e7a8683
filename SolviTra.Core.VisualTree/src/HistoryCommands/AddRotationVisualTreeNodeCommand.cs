/*
 * Turns one visual tree node by a relative amount as an undoable step: Forward adds DeltaRotation
 * to Rotation and Backward subtracts it. Because the change is relative, the result depends on the
 * rotation the node has at the moment each step runs.
 */
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    /// <summary>
    /// 한 객체의 회전 값 변경. (회전 추가)
    /// </summary>
    public class AddRotationVisualTreeNodeCommand : HistoryCommand
    {
        private VisualTreeNode Source { get; }

        /// <summary>
        /// 회전 추가 값.
        /// </summary>
        private double DeltaRotation { get; }

        public AddRotationVisualTreeNodeCommand
        (
            VisualTreeNode source,
            double deltaRotation
        )
        {
            Source = source;
            DeltaRotation = deltaRotation;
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
            // This adds to the value rather than setting it, so repeated redo and undo pairs
            // return to the starting rotation. Floating-point rounding aside, for example 30 + 15
            // - 15 gives 30.
            Source.Rotation += DeltaRotation;
        }

        protected override void Backward()
        {
            Source.Rotation -= DeltaRotation;
        }
    }
}
