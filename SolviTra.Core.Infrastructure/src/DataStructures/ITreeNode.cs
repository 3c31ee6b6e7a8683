/*
 * Tree node contract over visitable named entities: a node has one parent, read-only children and
 * a level. Events report bulk changes to the tree, single child changes and parent changes.
 */
using System;
using System.Collections.Generic;
using SolviTra.Core.Infrastructure.Visitors;

namespace SolviTra.Core.Infrastructure.DataStructures
{
    /// <summary>
    /// Add, Remove or Reset, as passed to the change events below.
    /// </summary>
    public enum TreeChangedMode { Add, Remove, Reset }

    public interface ITreeNode<T> : IVisitorElement<T> where T : INamedEntity
    {
        /// <summary>
        /// TreeChanged carries a list of affected nodes, while ChildsChanged carries a single
        /// child.
        /// </summary>
        public delegate void TreeChangedEventHandler(T sender, TreeChangedMode mode, IList<T> nodes);
        public delegate void ChildsChangedEventHandler(T sender, TreeChangedMode mode, T child);
        public delegate void ParentChangedEventHandler(T sender);

        IList<Type> ChildTypes { get; }
        
        T Parent { get; }
        IReadOnlyCollection<T> Childs { get; }
        int Level { get; }

        event TreeChangedEventHandler TreeChanged;
        event ChildsChangedEventHandler ChildsChanged;
        event ParentChangedEventHandler ParentChanged;

        bool Add(T treeNode);
        bool Remove(T treeNode);
        /// <summary>
        /// Callers going through this interface get dispose false unless they pass it.
        /// </summary>
        void RemoveFromTree(bool dispose=false);
    }
}
