/*
 * Attaches a set of nodes under Source as one undoable step. Each node's parent at construction
 * time is kept in PreviousParentMap. On undo, each node goes back to its recorded parent, or is
 * removed from Source when no parent was recorded. With KeepChildGlobalTransform set,
 * VisualTreeNodeHelper.KeepGlobalTransform is called per node before the move, with the target
 * parent, or null when detaching. Disposing the command disposes only the children that are out of
 * the tree at that time.
 */
using Serilog;
using SolviTra.Core.VisualTree.Common;
using System.Linq;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.VisualTree.Helpers;
using System.Collections.Generic;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    public class AddVisualTreeNodesCommand : HistoryCommand
    {
        private VisualTreeNode Source { get; }
        private IEnumerable<VisualTreeNode> NewChilds { get; }
        /// <summary>
        /// Maps each child to the parent it had when the command was made. The value may be null,
        /// meaning the child had no parent.
        /// </summary>
        private Dictionary<VisualTreeNode, VisualTreeNode> PreviousParentMap { get; } = new();
        private bool KeepChildGlobalTransform { get; }

        public AddVisualTreeNodesCommand
        (
            VisualTreeNode source,
            IEnumerable<VisualTreeNode> newChilds,
            bool keepChildGlobalTransform
        )
        {
            Source = source;
            NewChilds = newChilds.ToList();

            // A child listed twice writes the same key twice with the same parent, so the map has
            // one entry per distinct child.
            foreach (var newChild in newChilds)
            {
                PreviousParentMap[newChild] = newChild.Parent;
            }

            KeepChildGlobalTransform = keepChildGlobalTransform;
        }

        private bool disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach (var newChild in NewChilds)
                    {
                        // A child still in the tree is left alive.
                        if (newChild?.Parent is null)
                            newChild?.Dispose();
                    }
                }

                disposedValue = true;
                base.Dispose(disposing);
            }
        }

        protected override void Forward()
        {
            // Children are attached one by one in list order, each with its own
            // KeepGlobalTransform call just before its Add.
            foreach (var newChild in NewChilds)
            {
                if (KeepChildGlobalTransform)
                {
                    VisualTreeNodeHelper.KeepGlobalTransform(newChild, Source);
                }

                Source.Add(newChild);
            }
        }

        protected override void Backward()
        {
            foreach (var newChild in NewChilds)
            {
                // The parent is missing when TryGetValue fails or when the recorded parent is
                // null. In either case the child is detached from Source instead of being
                // re-parented.
                if (PreviousParentMap.TryGetValue(newChild, out var parent) && parent != null)
                {
                    if (KeepChildGlobalTransform)
                    {
                        VisualTreeNodeHelper.KeepGlobalTransform(newChild, parent);
                    }

                    parent.Add(newChild);
                }
                else
                {
                    if (KeepChildGlobalTransform)
                    {
                        VisualTreeNodeHelper.KeepGlobalTransform(newChild, null);
                    }

                    Source.Remove(newChild);
                }
            }
        }
    }
}
