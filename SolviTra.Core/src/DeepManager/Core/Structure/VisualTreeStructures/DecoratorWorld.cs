/*
 * Parent node that keeps two kinds of children in separate lists: label nodes held as masks, and
 * image nodes. Add first lets the base class accept the child, then dispatches on the child's
 * exact runtime type to a private attach method. Remove dispatches the same way to a detach
 * method. Attaching takes the child from its previous parent, sets its parent and depth, then
 * raises a tree-changed notification for its subtree and a child-changed notification for the
 * child. Detaching clears those links before notifying.
 */
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.Helpers;

namespace SolviTra.Core.DeepManager.Core.Structure.VisualTreeStructures
{
    public class DecoratorWorld : VisualTreeNode
    {
        public override string TreeNodeName { get; } = string.Empty;

        private List<LabelNode> MaskNodes { get; set; } = new List<LabelNode>();

        private List<ImageNode> ImageNodes  { get; set; } = new List<ImageNode>();
        
        public override IList<Type> ChildTypes { get; } = new List<Type>() 
        { 
            typeof(LabelNode), 
            typeof(ImageNode) 
        };    
        /// <summary>
        /// Depth of this node; attached children receive Level + 1, so with the default of 1 they
        /// sit at level 2.
        /// </summary>
        public override int Level { get; set; } = 1;

        public override IReadOnlyCollection<VisualTreeNode> Childs
        {
            get
            {
                // Builds a fresh list on every access, masks first and then images, so callers get
                // a snapshot that does not follow later additions.
                List<VisualTreeNode> childs = new List<VisualTreeNode>();
                childs.AddRange(MaskNodes);
                childs.AddRange(ImageNodes);
                return childs;
            }
        }

        public IReadOnlyCollection<LabelNode> ReadOnlyMaskNodes
        {
            // AsReadOnly wraps the live list, so this view reflects later adds and removes while
            // not letting callers modify it.
            get => MaskNodes.AsReadOnly();
        }

        public IReadOnlyCollection<ImageNode> ReadOnlyImageNodes
        {
            get => ImageNodes.AsReadOnly();
        }

        public override bool Add(VisualTreeNode child)
        {
            if (!base.Add(child)) return false;

            // Matching compares exact types, so a subclass of LabelNode or ImageNode falls into
            // the default branch, where it is logged as fatal and rejected.
            switch (child.GetType())
            {
                case var _ when child.GetType() == typeof(LabelNode):
                    return AddMaskNode((LabelNode)child);
                case var _ when child.GetType() == typeof(ImageNode):
                    return AddImageNode((ImageNode)child);
                default:
                    LogHelper.Fatal($"{nameof(DecoratorWorld)}.{nameof(Add)}: 지원하지 않는 자식 노드 타입 {child.GetType()}, Child ID: {child.EntityID}");
                    return false;
            }
        }

        public override bool Remove(VisualTreeNode child)
        {
            switch (child.GetType())
            {
                case var _ when child.GetType() == typeof(LabelNode):
                    return RemoveMaskNode((LabelNode)child);
                case var _ when child.GetType() == typeof(ImageNode):
                    return RemoveImageNode((ImageNode)child);
                default:
                    LogHelper.Fatal($"{nameof(DecoratorWorld)}.{nameof(Remove)}: 지원하지 않는 자식 노드 타입 {child.GetType()}, Child ID: {child.EntityID}");
                    return false;
            }
        }

        private bool AddMaskNode(LabelNode child)
        {
            // A node already in the list is rejected with false, so neither a duplicate entry nor
            // its events occur.
            if (MaskNodes.Contains(child)) return false;

            // The old parent drops the child before this node claims it.
            child.Parent?.Remove(child);
            child.Parent = this;
            child.Level = Level + 1;

            MaskNodes.Add(child);

            OnTreeChanged(TreeChangedMode.Add, child.ChildsRecursive(true));
            OnChildChanged(TreeChangedMode.Add, child);

            return true;
        }

        private bool RemoveMaskNode(LabelNode child)
        {
            if (!MaskNodes.Remove(child)) return false;

            child.Parent = null;
            // Level -1 marks the node as detached from any tree.
            child.Level = -1;

            OnTreeChanged(TreeChangedMode.Remove, child.ChildsRecursive(true));
            OnChildChanged(TreeChangedMode.Remove, child);

            return true;
        }

        private bool AddImageNode(ImageNode child)
        {
            if (ImageNodes.Contains(child)) return false;

            child.Parent?.Remove(child);
            child.Parent = this;
            child.Level = Level + 1;

            ImageNodes.Add(child);

            OnTreeChanged(TreeChangedMode.Add, child.ChildsRecursive(true));
            OnChildChanged(TreeChangedMode.Add, child);

            return true;
        }

        private bool RemoveImageNode(ImageNode child)
        {
            if (!ImageNodes.Remove(child)) return false;

            child.Parent = null;
            child.Level = -1;

            OnTreeChanged(TreeChangedMode.Remove, child.ChildsRecursive(true));
            OnChildChanged(TreeChangedMode.Remove, child);

            return true;
        }

        
    }

    
}
