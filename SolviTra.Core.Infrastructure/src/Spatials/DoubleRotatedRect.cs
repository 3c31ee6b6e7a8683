/*
 * Rectangle turned about its center, stored as center, size and rotation, the only values Json.NET
 * writes. Its four corners are computed on the first read of Points and cached in _points;
 * constructors and Offset set Outdated so the next read rebuilds them. GetMinRect reads corners
 * only through Points.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using SolviTra.Core.Infrastructure.Helpers;

namespace SolviTra.Core.Infrastructure.Spatials;

[JsonObject(IsReference = false)]
public struct DoubleRotatedRect
{
    #region Members

    private List<DoublePoint> _points;

    #endregion

    public DoubleRotatedRect()
    {
        this._points = new List<DoublePoint>();
        this.Outdated = true;

        this.Center = new DoublePoint();
        this.Size = new DoubleSize();

        this.Rotation = 0;
    }

    /// <summary>
    /// Corners may come in any order: (0,0) and (4,2) give center (2,1) and size 4x2 before
    /// rotation.
    /// </summary>
    public DoubleRotatedRect(double left, double top, double right, double bottom, double angle) : 
        this(new DoublePoint(left, top), new DoublePoint(right, bottom), angle)
    { }

    /// <summary>
    /// The rectangle keeps its center and turns around it, so rotation does not move the center.
    /// </summary>
    public DoubleRotatedRect(DoubleRect rect, double rotation)
    {
        _points = new List<DoublePoint>();
        this.Outdated = true;

        this.Center = new DoublePoint(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        this.Size = new DoubleSize(rect.Width, rect.Height);

        this.Rotation = rotation;
    }

    public DoubleRotatedRect(DoublePoint center, DoubleSize size, double rotation)
    {
        _points = new List<DoublePoint>();
        this.Outdated = true;

        this.Center = center;
        this.Size = size;

        this.Rotation = rotation;
    }


    public DoubleRotatedRect(DoublePoint point1, DoublePoint point2, double rotation)
    {
        _points = new List<DoublePoint>();
        this.Outdated = true;

        this.Center = new DoublePoint((point1.X + point2.X) / 2, (point1.Y + point2.Y) / 2);
        this.Size = new DoubleSize(Math.Abs(point1.X - point2.X), Math.Abs(point1.Y - point2.Y));

        this.Rotation = rotation;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private DoublePoint _mCenter;
    [JsonProperty]
    public DoublePoint Center
    {
        get => this._mCenter;
        private set => this._mCenter = value;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private DoubleSize _mSize;
    [JsonProperty]
    public DoubleSize Size
    {
        get => this._mSize;
        private set => this._mSize = value;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _mAngle;
    [JsonProperty]
    public double Rotation
    {
        get => this._mAngle;
        private set => this._mAngle = value;
    }

    public static DoubleRotatedRect Empty => new DoubleRotatedRect();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _outdated;
    private bool Outdated
    {
        get => this._outdated;
        set => _outdated = value;
    }


    #region Methods


    /// <summary> 시계 방향으로 rect의 좌상단 꼭지점, 우상단 꼭지점, 우하단 꼭지점, 좌하단 꼭지점을 반환한다. </summary>
    public List<DoublePoint> Points
    {
        get
        {
            // Outdated is false in a default instance, where no constructor ran; the null check on
            // _points covers that case.
            if (this.Outdated || this._points == null)
            {
                // Rotation goes to TransformMatrix as is, the same argument DoublePoint.Rotate
                // fills with radians, and each corner is given as an offset from the center.
                var rotationMatrix = new TransformMatrix(this.Center.X, this.Center.Y, this.Rotation);
                this._points = new List<DoublePoint>
                {
                    new DoublePoint(rotationMatrix.Transform(new Vector2d(-this.Size.Width / 2, -this.Size.Height / 2))),
                    new DoublePoint(rotationMatrix.Transform(new Vector2d(this.Size.Width / 2, -this.Size.Height / 2))),
                    new DoublePoint(rotationMatrix.Transform(new Vector2d(this.Size.Width / 2, this.Size.Height / 2))),
                    new DoublePoint(rotationMatrix.Transform(new Vector2d(-this.Size.Width / 2, this.Size.Height / 2)))
                };
                this.Outdated = false;
            }

            // The cached list itself is returned, so changes a caller makes to it last until the
            // next rebuild, and struct copies share it until one of them rebuilds. A read through
            // a copy, such as a readonly field, caches into the copy only.
            return this._points;
        }
    }

    /// <summary>
    /// Bounding box of the rotated corners; the first point replaces all four start values, and the
    /// corner constructor keeps the size non-negative.
    /// </summary>
    public DoubleRect GetMinRect()
    {
        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;

        foreach (var pt in this.Points)
        {
            if (pt.X < minX)
            {
                minX = pt.X;
            }

            if (pt.Y < minY)
            {
                minY = pt.Y;
            }

            if (pt.X > maxX)
            {
                maxX = pt.X;
            }

            if (pt.Y > maxY)
            {
                maxY = pt.Y;
            }
        }

        return new DoubleRect(new DoublePoint(minX, minY), new DoublePoint(maxX, maxY));
    }

    /// <summary>
    /// Only the center moves; size and rotation stay, and the corners are rebuilt on the next read.
    /// </summary>
    public void Offset(double offsetX, double offsetY)
    {
        this.Center = new DoublePoint(this.Center.X + offsetX, this.Center.Y + offsetY);
        this.Outdated = true;
    }

    /// <summary>
    /// Goes through the parameterless constructor, so the copy gets its own empty list and rebuilds
    /// its corners instead of sharing this instance's cache.
    /// </summary>
    public DoubleRotatedRect DeepCopy()
    {
        return new DoubleRotatedRect
        {
            Center = this.Center,
            Size = this.Size,
            Rotation = this.Rotation
        };
    }

    #endregion
}
