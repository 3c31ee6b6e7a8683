/*
 * Width and height pair of doubles with exact equality, serialized by value.
 */
using System.Drawing;
using Newtonsoft.Json;

namespace SolviTra.Core.Infrastructure.Spatials;

[JsonObject(IsReference = false)]
public struct DoubleSize
{
    public DoubleSize()
    {
        this.Width = 0;
        this.Height = 0;
    }

    public DoubleSize(double width, double height)
    {
        this.Width = width;
        this.Height = height;
    }

    [JsonProperty]
    public double Width { get; set; }
    [JsonProperty]
    public double Height { get; set; }

    // Members

    public static DoubleSize Empty => new DoubleSize();

    public override bool Equals(object obj)
    {
        if (obj is not DoubleSize)
        {
            return false;
        }

        return this == (DoubleSize)obj;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    /// <summary>
    /// A zero or negative value in either dimension counts as empty, stricter than
    /// DoubleRect.IsEmpty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// Each dimension is cast to int, truncating toward zero, and the integer Size converts to
    /// SizeF: 2.9 by -1.7 becomes 2 by -1.
    /// </summary>
    public SizeF ToSize()
    {
        return new System.Drawing.Size((int)Width, (int)Height);
    }

    /// <summary>
    /// No tolerance: values that differ only by rounding error compare unequal.
    /// </summary>
    public static bool operator ==(DoubleSize leftSide, DoubleSize rightSide)
    {
        return
            leftSide.Width == rightSide.Width &&
            leftSide.Height == rightSide.Height;
    }

    public static bool operator !=(DoubleSize leftSide, DoubleSize rightSide)
    {
        return
            leftSide.Width != rightSide.Width ||
            leftSide.Height != rightSide.Height;
    }
}
