/*
 * Leaf node of the visual tree for an image: it allows no child types, its child list stays empty,
 * and any attempt to add or remove a child is logged as fatal and rejected.
 */
using System;
using System.Collections.Generic;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Core.NN.Structure.VisualTreeStructures
{
    public class ImageNode : VisualTreeNode
    {
        public override string TreeNodeName { get; } = "ImageNode";
        public override IList<Type> ChildTypes { get; } = new List<Type>();
        public override IReadOnlyCollection<VisualTreeNode> Childs { get; } = new List<VisualTreeNode>();
        /// <summary>
        /// Starts at -1 until a caller sets it.
        /// </summary>
        public override int Level { get; set; } = -1;

        /// <summary>
        /// Always returns false; the log names the node by its EntityID.
        /// </summary>
        public override bool Add(VisualTreeNode child)
        {
            LogHelper.Fatal($"{nameof(ImageNode)}.{nameof(Add)}: Leaf 노드에 자식 노드를 추가할 수 없음. ID: {EntityID}");
            return false;
        }

        public override bool Remove(VisualTreeNode child)
        {
            LogHelper.Fatal($"{nameof(ImageNode)}.{nameof(Remove)}: Leaf 노드는 자식 노드가 없어 제거할 수 없음. ID: {EntityID}");
            return false;
        }
    }
}
