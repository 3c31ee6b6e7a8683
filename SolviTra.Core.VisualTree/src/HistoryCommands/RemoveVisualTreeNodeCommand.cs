/*
 * Detaches RemovedChild from Source as an undoable step. Undo re-adds it to Source, whatever
 * parent it had before. With KeepChildGlobalTransform set,
 * VisualTreeNodeHelper.KeepGlobalTransform runs before each move, with null when detaching and
 * Source when reattaching. Disposing the command disposes the child only if it is out of the tree
 * at that moment.
 */
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.VisualTree.Helpers;
using System.Collections.Generic;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    public class RemoveVisualTreeNodeCommand : HistoryCommand
    {
        private VisualTreeNode Source { get; }
        private VisualTreeNode RemovedChild { get; }
        /// <summary>
        /// When set, the child keeps its on-screen placement across the move instead of keeping its
        /// local values.
        /// </summary>
        private bool KeepChildGlobalTransform { get; }

        public RemoveVisualTreeNodeCommand
        (
            VisualTreeNode source,
            VisualTreeNode removedChild,
            bool keepChildGlobalTransform
        )
        {
            Source = source;
            RemovedChild = removedChild;
            KeepChildGlobalTransform = keepChildGlobalTransform;
        }

        private bool disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disposing the command also disposes the removed child, unless an undo has
                    // put it back in the tree.
                    if (RemovedChild?.Parent is null)
                        RemovedChild?.Dispose();
                }

                disposedValue = true;
                base.Dispose(disposing);
            }
        }

        protected override void Forward()
        {
            if (KeepChildGlobalTransform)
            {
                // This runs before Remove, while Source is still the child's parent.
                VisualTreeNodeHelper.KeepGlobalTransform(RemovedChild, null);
            }

            Source.Remove(RemovedChild);
        }

        protected override void Backward()
        {
            if (KeepChildGlobalTransform)
            {
                // This runs before Add, so the helper sees the detached child and Source as its
                // target.
                VisualTreeNodeHelper.KeepGlobalTransform(RemovedChild, Source);
            }

            Source.Add(RemovedChild);
        }
    }
}
