using SolviTra.Core.VisualTree.Common;

namespace SolviTra.Avalonia.VisualTree.Common
{
    /// <summary>
    /// Per-node properties with per-type defaults. A node's default is the one registered for its
    /// type or the nearest base type.
    /// </summary>
    public abstract class PropertyMap<T> where T : class, new()
    {
        private readonly Dictionary<VisualTreeNode, T> _nodeProperties = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<Type, T> _defaults = new();

        /// <summary>Raised when an entry is added or removed.</summary>
        public event Action? Changed;

        /// <summary>Whether lookups made by the canvas fall back to the per-type default.</summary>
        public bool UseDefault { get; set; } = true;

        public void AddDefault(Type nodeType, T property)
        {
            _defaults[nodeType] = property;
            Changed?.Invoke();
        }

        /// <summary>The default registered for the type; one is registered first when there is none.</summary>
        public T GetDefault(Type nodeType)
        {
            if (TryGetDefault(nodeType, out var property))
                return property;

            property = new T();
            AddDefault(nodeType, property);
            return property;
        }

        public void Add(VisualTreeNode node, T property)
        {
            _nodeProperties[node] = property;
            Changed?.Invoke();
        }

        public bool Remove(VisualTreeNode node)
        {
            if (!_nodeProperties.Remove(node))
                return false;

            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// The node's own entry, else with useDefault the default of its type.
        /// </summary>
        public bool TryGetValue(VisualTreeNode node, bool useDefault, out T property)
        {
            if (_nodeProperties.TryGetValue(node, out property!))
                return true;

            if (useDefault)
                return TryGetDefault(node.GetType(), out property);

            property = null!;
            return false;
        }

        internal bool TryGetDefault(Type nodeType, out T property)
        {
            for (var type = nodeType; type is not null; type = type.BaseType)
            {
                if (_defaults.TryGetValue(type, out property!))
                    return true;
            }

            property = null!;
            return false;
        }
    }

    public class DrawingPropertyMap : PropertyMap<DrawingProperty>
    {
    }

    public class ControlPropertyMap : PropertyMap<ControlProperty>
    {
        /// <summary>
        /// Whether the user may do what the selector picks with the node: a node's own entry with
        /// CanEditable cleared locks it; the flags come from the type default when UseDefault is
        /// set, else from the node's own entry.
        /// </summary>
        internal bool IsAllowed(VisualTreeNode node, Func<ControlProperty, bool> selector)
        {
            var hasOwn = TryGetValue(node, false, out var own);
            if (hasOwn && !own.CanEditable)
                return false;

            if (UseDefault && TryGetDefault(node.GetType(), out var byDefault))
                return selector(byDefault);

            return hasOwn && selector(own);
        }
    }
}
