/*
 * Contract for an entity with a settable position and rotation, a read-only transform matrix, and
 * an event that passes the changed entity as sender.
 */
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.VisualTree.Common
{
    public interface ITransformable<T> where T : INamedEntity
    {
        public delegate void TransformChangedEventHandler(T sender);

        Vector2d Position { get; set; }
        double Rotation { get; set; }

        TransformMatrix Transform { get; }

        event TransformChangedEventHandler TransformChanged;
    }
}
