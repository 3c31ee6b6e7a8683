/*
 * Axis-aligned rectangle kept as a top-left corner plus width and height, with Right, Bottom and
 * Center derived on each read. Constructors that take two corners sort them so the size is never
 * negative; the others copy values as given, negative sizes included. Inflate changes the struct
 * in place, while UnionRect and OffsetRect return new values.
 */
using System.Drawing;
using Newtonsoft.Json;
using SolviTra.Core.Infrastructure.Helpers;

namespace SolviTra.Core.Infrastructure.Spatials;

[JsonObject(IsReference = false)]
public struct DoubleRect
{
    public DoubleRect()
    {
        this.X = 0;
        this.Y = 0;
        this.Width = 0;
        this.Height = 0;
    }

    public DoubleRect(RectangleF rectangle)
    {
        this.X = rectangle.X;
        this.Y = rectangle.Y;
        this.Width = rectangle.Width;
        this.Height = rectangle.Height;
    }

    /// <summary>
    /// Corners may come in any order: (5,8) and (2,3) give X=2, Y=3, Width=3, Height=5.
    /// </summary>
    public DoubleRect(DoublePoint point1, DoublePoint point2)
    {
        this.X = Math.Min(point1.X, point2.X);
        this.Y = Math.Min(point1.Y, point2.Y);
        this.Width = Math.Max(Math.Max(point1.X, point2.X) - this.X, 0);
        this.Height = Math.Max(Math.Max(point1.Y, point2.Y) - this.Y, 0);
    }

    public DoubleRect(DoublePoint point, DoubleSize size)
    {
        this.X = point.X;
        this.Y = point.Y;
        this.Width = size.Width;
        this.Height = size.Height;
    }

    public DoubleRect(Vector2d point1, Vector2d point2)
    {
        this.X = Math.Min(point1.X, point2.X);
        this.Y = Math.Min(point1.Y, point2.Y);
        this.Width = Math.Max(Math.Max(point1.X, point2.X) - this.X, 0);
        this.Height = Math.Max(Math.Max(point1.Y, point2.Y) - this.Y, 0);
    }

    public DoubleRect(double x, double y, double width, double height)
    {
        this.X = x;
        this.Y = y;
        this.Width = width;
        this.Height = height;
    }

    [JsonProperty]
    public double X { get; set; }
    [JsonProperty]
    public double Y { get; set; }
    [JsonProperty]
    public double Width { get; set; }
    [JsonProperty]
    public double Height { get; set; }

    public double Left => this.X;
    public double Top => this.Y;

    public double Right => this.X + this.Width;
    public double Bottom => this.Y + this.Height;

    public DoubleSize Size => new DoubleSize(this.Width, this.Height);
    public DoublePoint Center => new DoublePoint(this.X + this.Width / 2, this.Y + this.Height / 2);

    public static DoubleRect Empty => new DoubleRect();

    /// <summary>
    /// Only a width or height of exactly zero counts as empty; a negative size does not, unlike
    /// DoubleSize.IsEmpty.
    /// </summary>
    public bool IsEmpty => this.Width == 0 || this.Height == 0;

    public override bool Equals(object obj)
    {
        if (obj is not DoubleRect)
        {
            return false;
        }

        return this == (DoubleRect)obj;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }


    /// <summary>
    /// Edges count as inside, so a rectangle contains itself.
    /// </summary>
    public bool Contains(DoubleRect targetRect)
    {
        return this.Left <= targetRect.Left && this.Right >= targetRect.Right &&
               this.Top <= targetRect.Top && this.Bottom >= targetRect.Bottom;
    }

    /// <summary>
    /// Comparisons are strict: (0,0,10,10) and (10,0,5,5) only touch at x=10 and do not intersect.
    /// </summary>
    public bool Intersections(DoubleRect targetRect)
    {
        return this.Left < targetRect.Right && this.Right > targetRect.Left &&
               this.Top < targetRect.Bottom && this.Bottom > targetRect.Top;
    }

    public bool Intersections(double left, double top, double right, double bottom)
    {
        return this.Left < right && this.Right > left &&
               this.Top < bottom && this.Bottom > top;
    }

    /// <summary>
    /// Estimates a gap by subtracting half extents along this rectangle's longer side from the
    /// center distance; the target is measured on that same axis whatever its shape. For a 10x4
    /// rectangle and a 6x2 target the gap is the center distance minus 8, true when below boundary;
    /// overlapping rectangles give negative gaps.
    /// </summary>
    public bool NearTo(DoubleRect targetRect, double boundary)
    {
        var centerDistance = MathHelper.GetLength(this.Center, targetRect.Center);

        double roughWidth1, roughWidth2;
        if (this.Width > this.Height)
        {
            roughWidth1 = this.Width / 2;
            roughWidth2 = targetRect.Width / 2;
        }
        else
        {
            roughWidth1 = this.Height / 2;
            roughWidth2 = targetRect.Height / 2;
        }

        var distance = centerDistance - (roughWidth1 + roughWidth2);

        if (distance < boundary)
            return true;
        return false;
    }

    /// <summary>
    /// An empty input is skipped so it cannot stretch the result toward its origin: (0,0,2,2) with
    /// (5,5,1,1) gives (0,0,6,6).
    /// </summary>
    public static DoubleRect UnionRect(DoubleRect rect1, DoubleRect rect2)
    {
        if (rect1.IsEmpty)
            return rect2;
        if (rect2.IsEmpty)
            return rect1;

        double x = Math.Min(rect1.Left, rect2.Left);
        double y = Math.Min(rect1.Top, rect2.Top);
        double right = Math.Max(rect1.Right, rect2.Right);
        double bottom = Math.Max(rect1.Bottom, rect2.Bottom);

        return new DoubleRect(x, y, right - x, bottom - y);
    }

    public static DoubleRect OffsetRect(DoubleRect rect, DoubleSize offset)
    {
        // Empty rectangles come back unmoved.
        if (rect.IsEmpty)
            return rect;

        double x = rect.Left + offset.Width;
        double y = rect.Top + offset.Height;

        return new DoubleRect(x, y, rect.Width, rect.Height);
    }

    /// <summary>
    /// Each edge is rounded separately with Math.Round's round-half-to-even default, so Left 0.5
    /// and Right 1.5 become 0 and 2, turning a width of 1 into 2.
    /// </summary>
    public Rectangle ToRectangle()
    {
        return Rectangle.FromLTRB((int)Math.Round(this.Left), (int)Math.Round(this.Top),
                                (int)Math.Round(this.Right), (int)Math.Round(this.Bottom));
    }

    /// <summary>
    /// Grows each side by x and y: (0,0,10,10) inflated by (1,2) becomes (-1,-2,12,14); negative
    /// values shrink it.
    /// </summary>
    public void Inflate(double x, double y)
    {
        this.Inflate(-x, -y, x, y);
    }

    /// <summary>
    /// The arguments move individual edges; left and top shift the origin, so the width changes by
    /// right minus left. Called on a copy, such as a value returned from a property, only the copy
    /// changes.
    /// </summary>
    public void Inflate(double left, double top, double right, double bottom)
    {
        this.X += left;
        this.Y += top;
        this.Width += right - left;
        this.Height += bottom - top;
    }

    public static bool operator ==(DoubleRect l, DoubleRect r)
    {
        return (((l.X == r.X) && (l.Y == r.Y)) && (l.Width == r.Width)) && (l.Height == r.Height);
    }

    public static bool operator !=(DoubleRect l, DoubleRect r)
    {
        return (((l.X != r.X) || (l.Y != r.Y)) || (l.Width != r.Width)) || (l.Height != r.Height);
    }
}
