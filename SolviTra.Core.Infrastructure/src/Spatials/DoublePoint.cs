/*
 * Two-dimensional point of doubles, used as a position or an offset, with conversions to and from
 * Vector2d, PointF, SizeF and DoubleSize, component-wise arithmetic and rotation about a center.
 * Json.NET writes it by value as X and Y.
 */
using System.Drawing;
using Newtonsoft.Json;

namespace SolviTra.Core.Infrastructure.Spatials;

[JsonObject(IsReference = false)]
public struct DoublePoint
{
    public DoublePoint(double x, double y)
    {
        X = x;
        Y = y;
    }

    public DoublePoint(DoublePoint dp)
    {
        X = dp.X;
        Y = dp.Y;
    }

    public DoublePoint(Vector2d vector)
    {
        X = vector.X;
        Y = vector.Y;
    }

    public DoublePoint(PointF pt)
    {
        X = pt.X;
        Y = pt.Y;
    }

    /// <summary>
    /// Width becomes X and Height becomes Y, so a size can be added as an offset.
    /// </summary>
    public DoublePoint(SizeF sz)
    {
        X = sz.Width;
        Y = sz.Height;
    }

    [JsonProperty]
    public double X { get; set; }
    [JsonProperty]
    public double Y { get; set; }

    public static DoublePoint Empty => new DoublePoint();

    public static DoublePoint operator +(DoublePoint leftSide, DoublePoint rightSide) =>
        new DoublePoint(leftSide.X + rightSide.X, leftSide.Y + rightSide.Y);

    public static DoublePoint operator -(DoublePoint leftSide, DoublePoint rightSide) =>
        new DoublePoint(leftSide.X - rightSide.X, leftSide.Y - rightSide.Y);

    public static DoublePoint operator *(double leftSide, DoublePoint rightSide) =>
        new DoublePoint(leftSide * rightSide.X, leftSide * rightSide.Y);

    public static DoublePoint operator *(DoublePoint leftSide, double rightSide) =>
        new DoublePoint(leftSide.X * rightSide, leftSide.Y * rightSide);

    /// <summary>
    /// Dividing by zero gives infinite or NaN components, not an exception.
    /// </summary>
    public static DoublePoint operator /(DoublePoint leftSide, double rightSide) =>
        new DoublePoint(leftSide.X / rightSide, leftSide.Y / rightSide);

    public static bool operator !=(DoublePoint a, DoublePoint b)
    {
        return a.X != b.X || a.Y != b.Y;
    }

    /// <summary>
    /// Exact comparison with no tolerance, so (0.1 + 0.2, 0) != (0.3, 0). Equals(object) goes to
    /// ValueType's field comparison instead of this operator.
    /// </summary>
    public static bool operator ==(DoublePoint a, DoublePoint b)
    {
        return a.X == b.X && a.Y == b.Y;
    }

    public override bool Equals(object obj)
    {
        return base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <summary>
    /// A zero angle returns the point untouched; otherwise the point's offset from centerPt, not
    /// the point itself, is passed to a matrix built from the center and the angle in radians.
    /// </summary>
    public static DoublePoint Rotate(DoublePoint point, DoublePoint centerPt, double angleDegree)
    {
        if (angleDegree == 0)
            return point;
        double radian = SolviTra.Core.Infrastructure.Helpers.MathHelper.DegToRad(angleDegree);
        TransformMatrix transformMatrix = new TransformMatrix(centerPt.X, centerPt.Y, radian);
        Vector2d vector = new Vector2d(point.X - centerPt.X, point.Y - centerPt.Y);
        vector = transformMatrix.Transform(vector);
        return new DoublePoint(vector);
    }

    public DoubleSize ToSize()
    {
        return new DoubleSize(this.X, this.Y);
    }

    public Vector2d ToVector2d()
    {
        return new Vector2d(this.X, this.Y);
    }

    /// <summary>
    /// Narrowing to float keeps only about seven significant digits.
    /// </summary>
    public PointF ToPointF()
    {
        return new PointF((float)this.X, (float)this.Y);
    }
}
