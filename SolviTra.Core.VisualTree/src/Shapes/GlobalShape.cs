/*
 * Holds a polygon in world coordinates and answers geometric questions about it, passing
 * simplicity, area, containment and Boolean operations to PolygonHelper. Replacing the point list
 * recomputes the bounding rectangle at once and marks the cached simplicity result stale. IsSimple
 * and Area compute on first read and reuse the result until they are marked stale again. The
 * instance itself is handed to the helper, so each helper call sees the points held at that
 * moment.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Helpers;
using static System.Math;

namespace SolviTra.Core.VisualTree.Shapes
{
    public class GlobalShape : IShape
    {
        private bool _isSimple;
        private double _area;
        private List<Vector2d> _points = new();


        [JsonProperty]
        public DoubleRect Bound { get; private set; } = new(0, 0, 0, 0);


        /// <summary>
        /// Staleness flags for the lazily computed simplicity and area values.
        /// </summary>
        private bool IsSimpleOutdated { get; set; } = true;
        private bool AreaOutdated { get; set; } = true;

        #region ctor
        private GlobalShape() { }
        public GlobalShape(List<Vector2d> points) => Points = points;
        public GlobalShape(ReadOnlyCollection<Vector2d> points) => Points = points.ToList();
        /// <summary>
        /// Builds a width by height rectangle centered on the origin, then lets the transform
        /// rotate it and move it to the given center.
        /// </summary>
        public GlobalShape(double centerX, double centerY, double width, double height, double rotation)
        {
            var defaultPoints = new List<Vector2d>()
            {
                new Vector2d(-width / 2, -height / 2),
                new Vector2d(width / 2 , -height / 2),
                new Vector2d(width / 2 , height / 2),
                new Vector2d(-width / 2 , height / 2),
            };

            TransformMatrix transform = new(centerX, centerY, rotation);

            Points = transform.Transform(defaultPoints);
        }
        #endregion

        #region Property
        [JsonProperty]
        private List<Vector2d> Points
        {
            get => _points;
            set
            {
                // Only a different list instance counts as a change; reassigning the same list
                // after editing it leaves the bound and the simplicity cache as they were.
                if (ReferenceEquals(_points, value)) return;
                else _points = value;

                BoundChanged();
                IsSimpleOutdated = true;
            }
        } 
        /// <summary>
        /// Wraps the current list without copying it; once Points is replaced, a view taken earlier
        /// still shows the old list.
        /// </summary>
        public ReadOnlyCollection<Vector2d> ReadOnlyPoints => Points.AsReadOnly();
        public bool IsSimple
        {
            get
            {
                if (IsSimpleOutdated)
                {
                    _isSimple = PolygonHelper.IsSimple(this);
                    IsSimpleOutdated = false;
                }
                return _isSimple;
            }
        }
        public double Area
        {
            get
            {
                if (AreaOutdated)
                {
                    // A failed area computation is cached as 0 and is not retried.
                    if (!PolygonHelper.Area(this, out _area))
                    {
                        _area = 0;
                    }
                    AreaOutdated = false;
                }
                return _area;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Matches the two vertex lists under any cyclic shift of the target's starting vertex, in
        /// the same winding order, with each coordinate allowed to differ by delta. For ps
        /// (0,0),(1,0),(1,1) and ts (1,1),(0,0),(1,0), the shift starting at index 1 matches; the
        /// reversed order never does.
        /// </summary>
        public bool SamePolygon(GlobalShape targetShape, double delta = 0.01)
        {
            if (targetShape == null) return false;
            List<Vector2d> ps = this.Points;
            List<Vector2d> ts = targetShape.Points;
            if (ps.Count == 0 && ts.Count == 0) return true;
            else if (ps.Count == 0 || ts.Count == 0) return false;

            if (ps.Count != ts.Count) return false;

            for (int matchStart = 0; matchStart < ts.Count; matchStart++)
            {
                bool ok = true;

                for (int i = 0, to = matchStart; i < ps.Count; i++, to++)
                {
                    var a = ps[i];
                    // Wraps a target index past the end back to the start.
                    var b = ts[to >= ts.Count ? to - ts.Count : to];
                    if (Abs(a.X - b.X) <= delta && Abs(a.Y - b.Y) <= delta)
                        continue;

                    ok = false;
                    break;
                }
                if (ok) return true;
            }
            return false;
        }

        public bool ContainsSegment(Vector2d point, double distanceThreshold)
        {
            return PolygonHelper.ContainsSegment(this, point, distanceThreshold);
        }

        public bool Contains(Vector2d point)
        {
            return PolygonHelper.Contains(this, point);
        }

        public bool Contains(GlobalShape targetShape, bool useSourceBound = false)
        {
            return PolygonHelper.Contains(this, targetShape, useSourceBound);
        }

        public List<GlobalShape> Intersections(GlobalShape targetShape)
        {
            if (targetShape == null) return new List<GlobalShape>();
            PolygonHelper.Intersection(this, targetShape, out var results);
            return results;
        }

        /// <summary>
        /// 현재 객체 와 targetShapes 의 합집합을 계산 합니다.
        /// </summary>
        public GlobalShape Union(IEnumerable<GlobalShape> targetShapes)
        {
            // With no targets the result is a copy of this shape's points.
            if (!targetShapes.Any()) return new GlobalShape(this.ReadOnlyPoints);
            List<GlobalShape> shapes = targetShapes.ToList();
            shapes.Add(this);
            PolygonHelper.Union(shapes, out GlobalShape union);
            return union;
        }

        /// <summary>
        /// 현재 객체 와 targetShapes 의 합집합을 계산합니다. targetShape 간의 union 또한 계산됩니다.
        /// </summary>
        public bool Union(IEnumerable<GlobalShape> targetShapes, out List<GlobalShape> unions)
        {
            unions = new List<GlobalShape>();
            // No targets yields false and an empty list, not a copy of this shape.
            if (!targetShapes.Any()) return false;

            var shapes = targetShapes.ToList();
            shapes.Add(this); // 현재 객체는 항상 포함

            // 누적 병합은 PolygonHelper 내부에서 처리
            PolygonHelper.Union(shapes, out unions);
            return true;
        }

        public List<GlobalShape> Subtract(IEnumerable<GlobalShape> targetShapes)
        {
            // With nothing to subtract, the result is a single copy of this shape.
            if (!targetShapes.Any()) return new List<GlobalShape>() { new GlobalShape(this.ReadOnlyPoints) };
            PolygonHelper.Subtract(new List<GlobalShape> { this }, targetShapes, out var diffs);
            return diffs;
        }
        #endregion

        #region Private Methods
        private void BoundChanged()
        {
            // With no points the extremes stay at their sentinels, so the bound's width and height
            // come out negative.
            double minX = double.MaxValue
                   , minY = double.MaxValue
                   , maxX = double.MinValue
                   , maxY = double.MinValue;
            foreach (var p in Points)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
            Bound = new DoubleRect(minX, minY, maxX - minX, maxY - minY);
        }
        #endregion

        /// <summary>
        /// Treats the polygon as a rectangle when its area is within minimumDelta of its bounding
        /// box area. An axis-aligned 4 by 3 rectangle gives 12 against 12, while a square of side 2
        /// turned by 45 degrees gives 4 against 8.
        /// </summary>
        public bool IsRect(double minimumDelta = 1)
        {
            double boundArea = Bound.Width * Bound.Height;
            return Abs(Area - boundArea) < minimumDelta;
        }
    }
}
