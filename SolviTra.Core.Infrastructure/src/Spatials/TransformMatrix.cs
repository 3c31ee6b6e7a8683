/*
 * Applies the pose to points, composes and inverts poses. Equality and hashing compare the three
 * doubles exactly, so poses that differ only by rounding are unequal, and IsIdentity can be false
 * after A * A.Inverse().
 */
using Newtonsoft.Json;

namespace SolviTra.Core.Infrastructure.Spatials;

/// <summary>
/// 2-D rigid pose: a rotation by Rotation (radians) followed by a translation by (X, Y).
/// A * B applies B first, then A, so parent * child gives the child's pose in the parent's frame.
/// </summary>
[JsonObject(IsReference = false)]
public class TransformMatrix
{
    public TransformMatrix()
    {
    }

    public TransformMatrix(double x, double y, double rotation)
    {
        X = x;
        Y = y;
        Rotation = rotation;
    }

    public TransformMatrix(TransformMatrix source) : this(source.X, source.Y, source.Rotation)
    {
    }

    [JsonProperty]
    public double X { get; set; }
    [JsonProperty]
    public double Y { get; set; }
    [JsonProperty]
    public double Rotation { get; set; }

    public bool IsIdentity() => X == 0 && Y == 0 && Rotation == 0;

    public TransformMatrix Inverse()
    {
        double cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
        // The inverse rotates by -Rotation and moves by the negated translation rotated back. For
        // example, (1, 0, π/2) gives (0, 1, -π/2), which maps (1, 0) back to (0, 0).
        return new TransformMatrix(-(cos * X + sin * Y), sin * X - cos * Y, -Rotation);
    }

    public Vector2d Transform(Vector2d point)
    {
        double cos = Math.Cos(Rotation), sin = Math.Sin(Rotation);
        return new Vector2d(cos * point.X - sin * point.Y + X, sin * point.X + cos * point.Y + Y);
    }

    public DoublePoint Transform(DoublePoint point) => new DoublePoint(Transform(new Vector2d(point)));

    public List<Vector2d> Transform(IEnumerable<Vector2d> points) => points.Select(Transform).ToList();

    public static TransformMatrix operator *(TransformMatrix a, TransformMatrix b)
    {
        // Composition maps b's origin through a and adds the angles, which are not wrapped. For
        // example, a = (1, 0, π/2) and b = (1, 0, 0) give (1, 1, π/2).
        var origin = a.Transform(new Vector2d(b.X, b.Y));
        return new TransformMatrix(origin.X, origin.Y, a.Rotation + b.Rotation);
    }

    /// <summary>
    /// Two nulls are equal; a null and a non-null pose are not.
    /// </summary>
    public static bool operator ==(TransformMatrix a, TransformMatrix b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(TransformMatrix a, TransformMatrix b) => !(a == b);

    public override bool Equals(object obj) =>
        obj is TransformMatrix m && X == m.X && Y == m.Y && Rotation == m.Rotation;

    public override int GetHashCode() => HashCode.Combine(X, Y, Rotation);
}
