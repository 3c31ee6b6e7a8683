/*
 * Detaches a set of children from Source as one undoable step. Undo re-adds each of them to
 * Source. With KeepChildGlobalTransform set, VisualTreeNodeHelper.KeepGlobalTransform is called
 * per child before the move, with null when detaching and Source when reattaching. The children
 * are copied into a list at construction, so the set is fixed even if the caller's sequence
 * changes later. Disposing the command disposes only the children that are out of the tree at that
 * moment. An empty set does nothing.
 */
using SolviTra.Core.VisualTree.Common;
using System.Linq;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.VisualTree.Helpers;
using System.Collections.Generic;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    public class RemoveVisualTreeNodesCommand : HistoryCommand
    {
        private VisualTreeNode Source { get; }
        private IEnumerable<VisualTreeNode> RemovedChilds { get; }
        private bool KeepChildGlobalTransform { get; }
        public RemoveVisualTreeNodesCommand
        (
            VisualTreeNode source,
            IEnumerable<VisualTreeNode> removedChilds,
            bool keepChildGlobalTransform
        )
        {
            Source = source;
            // The copy fixes the set and its order. Duplicates are kept and are handled once per
            // occurrence.
            RemovedChilds = removedChilds.ToList();
            KeepChildGlobalTransform = keepChildGlobalTransform;
        }

        private bool disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (var removedChild in RemovedChilds)
                    {
                        // Disposing the command also disposes every removed child, unless an
                        // undo has put it back in the tree.
                        if (removedChild?.Parent is null)
                            removedChild?.Dispose();
                    }
                }

                disposedValue = true;
                base.Dispose(disposing);
            }
        }

        protected override void Forward()
        {
            // Each child is prepared and removed before the next one is handled.
            foreach (var removedChild in RemovedChilds)
            {
                if (KeepChildGlobalTransform)
                {
                    VisualTreeNodeHelper.KeepGlobalTransform(removedChild, null);
                }

                Source.Remove(removedChild);
            }
        }

        protected override void Backward()
        {
            // Undo re-adds in the same list order as removal, not in reverse.
            foreach (var removedChild in RemovedChilds)
            {
                if (KeepChildGlobalTransform)
                {
                    VisualTreeNodeHelper.KeepGlobalTransform(removedChild, Source);
                }

                Source.Add(removedChild);
            }
        }
    }
}
