using Newtonsoft.Json;

namespace SolviTra.Core.Infrastructure.Spatials;

/// <summary>
/// 2-D vector or point in a local or world frame. A class, so callers can change X and Y in
/// place; equality compares the values.
/// </summary>
[JsonObject(IsReference = false)]
public class Vector2d
{
    public Vector2d()
    {
    }

    public Vector2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public Vector2d(DoublePoint point) : this(point.X, point.Y)
    {
    }

    [JsonProperty]
    public double X { get; set; }
    [JsonProperty]
    public double Y { get; set; }

    public double L2Norm() => Math.Sqrt(X * X + Y * Y);

    public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);

    public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);

    public static bool operator ==(Vector2d a, Vector2d b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);

    public override bool Equals(object obj) => obj is Vector2d v && X == v.X && Y == v.Y;

    public override int GetHashCode() => HashCode.Combine(X, Y);

    public override string ToString() => $"({X}, {Y})";
}
