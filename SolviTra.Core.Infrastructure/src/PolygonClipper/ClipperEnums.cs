/*
 * Public clipper options: boolean operation, path role, join style, end style and fill rule.
 */
namespace SolviTra.Core.Infrastructure.PolygonClipper
{
    public enum ClipType { None, Intersection, Union, Difference, Xor };
    public enum PathType { Subject, Clip };
    public enum JoinType { Square, Round, Miter };
    public enum EndType { Polygon, Joined, Butt, Square, Round };
    public enum FillRule { EvenOdd, NonZero, Positive, Negative };
}
