/*
 * Attaches NewChild under Source as an undoable step. The constructor records the child's parent
 * at that moment. Undo puts the child back under that parent, or removes it from Source if it had
 * none. When KeepChildGlobalTransform is set, VisualTreeNodeHelper.KeepGlobalTransform runs before
 * each re-parenting, with the target parent, or null when the child is detached. Disposing the
 * command disposes the child only while the child is out of the tree.
 */
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.VisualTree.Helpers;

namespace SolviTra.Core.VisualTree.HistoryCommands
{
    public class AddVisualTreeNodeCommand : HistoryCommand
    {
        private VisualTreeNode Source { get; }
        private VisualTreeNode NewChild { get; }
        private VisualTreeNode PreviousParent { get; }
        private bool KeepChildGlobalTransform { get; }

        public AddVisualTreeNodeCommand
        (
            VisualTreeNode source,
            VisualTreeNode newChild,
            bool keepChildGlobalTransform
        )
        {
            Source = source;
            NewChild = newChild;
            // This is captured at construction, so the command must be created before the child is
            // moved. If it is created later, undo will send the child to the wrong place.
            PreviousParent = newChild.Parent;
            KeepChildGlobalTransform = keepChildGlobalTransform;
        }

        private bool disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disposing the command also disposes the child, but not the parent, which
                    // stays in the tree; a child still in the tree is left alive too.
                    if (NewChild?.Parent is null)
                        NewChild?.Dispose();
                }

                disposedValue = true;
                base.Dispose(disposing);
            }
        }

        protected override void Forward()
        {
            if (KeepChildGlobalTransform)
            {
                // This runs before Add, while the child still has its old parent, with Source as
                // the target.
                VisualTreeNodeHelper.KeepGlobalTransform(NewChild, Source);
            }

            Source.Add(NewChild);
        }

        protected override void Backward()
        {
            // If the child had a parent, undo hands it back to that parent. Only when it had no
            // parent does undo detach it from Source.
            if (PreviousParent != null)
            {
                if (KeepChildGlobalTransform)
                {
                    VisualTreeNodeHelper.KeepGlobalTransform(NewChild, PreviousParent);
                }

                PreviousParent.Add(NewChild);
            }
            else
            {
                if (KeepChildGlobalTransform)
                {
                    // Null is passed as the target because, after Remove, the child has no parent.
                    VisualTreeNodeHelper.KeepGlobalTransform(NewChild, null);
                }

                Source.Remove(NewChild);
            }
        }
    }
}
