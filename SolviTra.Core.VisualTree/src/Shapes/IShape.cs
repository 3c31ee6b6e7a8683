/*
 * Shape contract exposing its points read-only and a bounding rectangle.
 */
using System.Collections.ObjectModel;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.VisualTree.Shapes
{
    public interface IShape
    {
        ReadOnlyCollection<Vector2d> ReadOnlyPoints { get; }

        DoubleRect Bound { get; }
    }
}
