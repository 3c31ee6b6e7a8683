/*
 * Provides a minimal tree node for tests. Its children live in a private list that Newtonsoft
 * serializes through JsonProperty. Add stores a child only after the base Add accepts it, and then
 * sets the child's Parent. Remove clears Parent before dropping the child from the list.
 */
using Newtonsoft.Json;
using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Tests.VisualTree;

/// <summary>
/// Smallest concrete VisualTreeNode: VisualTreeNode leaves child storage to subclasses.
/// </summary>
internal class TestNode : VisualTreeNode
{
    [JsonProperty]
    private List<VisualTreeNode> Children { get; set; } = new();

    public override string TreeNodeName => nameof(TestNode);
    public override IList<Type> ChildTypes { get; } = new List<Type>();
    public override IReadOnlyCollection<VisualTreeNode> Childs => Children;
    public override int Level { get; set; }

    public override bool Add(VisualTreeNode child)
    {
        // When the base class refuses the child, the list and the child's Parent are left
        // untouched.
        if (!base.Add(child))
            return false;
        Children.Add(child);
        child.Parent = this;
        return true;
    }

    public override bool Remove(VisualTreeNode child)
    {
        child.Parent = null;
        return Children.Remove(child);
    }
}
