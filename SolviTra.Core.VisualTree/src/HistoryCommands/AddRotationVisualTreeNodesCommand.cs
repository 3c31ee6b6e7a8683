/*
 * Turns a set of visual tree nodes by one shared relative amount as a single undoable step.
 * Forward adds DeltaRotation to each node's Rotation and Backward subtracts it. Each node turns
 * about its own frame, and the nodes are not turned around a common centre. An empty set does
 * nothing.
 */
using System.Collections.Generic;
using System.Linq;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    /// <summary>
    /// 여러 객체의 회전 값을 변경. (회전 추가)
    /// </summary>
    public class AddRotationVisualTreeNodesCommand : HistoryCommand
    {
        private IEnumerable<VisualTreeNode> Sources { get; }

        /// <summary>
        /// 회전 추가 값.
        /// </summary>
        private double DeltaRotation { get; }

        public AddRotationVisualTreeNodesCommand
        (
            IEnumerable<VisualTreeNode> sources,
            double deltaRotation
        )
        {
            // The copy fixes the set when the command is made. Duplicates are kept, so a node
            // listed twice turns by twice the delta.
            Sources = sources.ToList();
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
            // The nodes are independent of each other, so the order of the list has no effect on
            // the result.
            foreach (var source in Sources)
            {
                source.Rotation += DeltaRotation;
            }
        }

        protected override void Backward()
        {
            foreach (var source in Sources)
            {
                source.Rotation -= DeltaRotation;
            }
        }
    }
}
