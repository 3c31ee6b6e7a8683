/*
 * Collects every visited node into AllNodes, and childless ones into LeafNodes as well, in the
 * order the caller's traversal calls VisitEnter; both lists grow until Clear.
 */
using SolviTra.Core.Infrastructure.DataStructures;

namespace SolviTra.Core.Infrastructure.Visitors;

public class TreeNodeListVisitor<T> : IVisitor<T>
    where T : INamedEntity, ITreeNode<T>
{
    public List<T> AllNodes { get; } = new List<T>();
    public List<T> LeafNodes { get; } = new List<T>();

    public void VisitEnter(T node)
    {
        this.AllNodes.Add(node);

        var childNodes = node.Childs;
        // Childs must not be null, since Any throws on null.
        if (childNodes.Any() == false)
        {
            this.LeafNodes.Add(node);
        }
    }

    public void VisitExit(T node)
    {
        /* Do nothing */
    }

    public void Clear()
    {
        this.AllNodes.Clear();
        this.LeafNodes.Clear();
    }
}
