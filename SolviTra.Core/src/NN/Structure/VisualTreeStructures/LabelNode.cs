/*
 * Leaf node of the visual tree for a label, with a display color that defaults to yellow. It
 * allows no children: ChildTypes and Childs stay empty, and Add and Remove log a fatal message and
 * return false.
 */
using System;
using System.Collections.Generic;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Core.NN.Structure.VisualTreeStructures
{
    public class LabelNode : VisualTreeNode
    {
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.Yellow;
        public override string TreeNodeName { get; } = "LabelNode";
        public override IList<Type> ChildTypes { get; } = new List<Type>();
        public override IReadOnlyCollection<VisualTreeNode> Childs { get; } = new List<VisualTreeNode>();
        /// <summary>
        /// Starts at -1 until a caller sets it.
        /// </summary>
        public override int Level { get; set; } = -1;

        public override bool Add(VisualTreeNode child)
        {
            LogHelper.Fatal($"{nameof(LabelNode)}.{nameof(Add)}: Leaf 노드에 자식 노드를 추가할 수 없음. ID: {EntityID}");
            return false;
        }

        /// <summary>
        /// Returns false for any argument, including null, since there are no children to remove.
        /// </summary>
        public override bool Remove(VisualTreeNode child)
        {
            LogHelper.Fatal($"{nameof(LabelNode)}.{nameof(Remove)}: Leaf 노드는 자식 노드가 없어 제거할 수 없음. ID: {EntityID}");
            return false;
        }
    }
}
