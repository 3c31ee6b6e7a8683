/*
 * Stores a polyline as points in a local frame and builds common outlines from sizes or from two
 * world points. SetPoints shifts any input by the center of its bounding box so the stored points
 * sit around the origin, and it hands that center back so the caller can place the shape. Every
 * factory except CreateMeasureSegmentVectors passes its points through SetPoints. The world-point
 * factories report the center as a DoublePoint, while CreateMeasureSegmentVectors returns world
 * vectors without storing a shape.
 */
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.VisualTree.Shapes
{
    public class PolylineShape : Shape, IDeepCopyable<Shape>
    {
        #region Public Methods
        /// <summary>
        /// For input (2,2) and (6,4) the center is (4,3) and the stored points are (-2,-1) and
        /// (2,1).
        /// </summary>
        public void SetPoints(IEnumerable<Vector2d> points, out Vector2d center) => Points = LocalPoints(points, out center);

        /// <summary>
        /// Scales each stored point about the local origin, which is the bounding-box center, into
        /// a new list; a ratio of 2 by 0.5 moves (-2,-1) to (-4,-0.5).
        /// </summary>
        public void Resize(DoubleSize ratio)
        {
            List<Vector2d> newPoints = new List<Vector2d>();
            foreach (var point in Points)
            {
                newPoints.Add(new Vector2d(point.X * ratio.Width, point.Y * ratio.Height));
            }
            Points = newPoints;
        }
        #endregion

        #region Private Methods

        private static List<Vector2d> LocalPoints(IEnumerable<Vector2d> points, out Vector2d center)
        {
            List<Vector2d> localPoints = new();
            center = new();
            // Empty input gives an empty list and leaves center at its default value.
            if (!points.Any()) return localPoints;

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

            foreach (var p in points)
            {
                if (p.X < minX)
                    minX = p.X;
                if (p.Y < minY)
                    minY = p.Y;
                if (p.X > maxX)
                    maxX = p.X;
                if (p.Y > maxY)
                    maxY = p.Y;
            }

            // The center is the midpoint of the bounding box, not the mean of the points: (0,0),
            // (0,0), (10,0) give (5,0), not about (3.3,0).
            center.X = (minX + maxX) / 2;
            center.Y = (minY + maxY) / 2;

            foreach (var p in points)
                localPoints.Add(new Vector2d(p.X - center.X, p.Y - center.Y));

            return localPoints;
        }
        #endregion

        /// <summary>
        /// Any PolylineShape, including a PolygonShape, can match here, while PolygonShape's
        /// override accepts only polygons, so the result can depend on which shape the call starts
        /// from.
        /// </summary>
        public override bool IsSameShape(Shape shape)
        {
            if (shape is not PolylineShape polyline) return false;
            else if (this.Points.Count != polyline.Points.Count) return false;
            else
            {
                for (var i = 0; i < this.Points.Count; i++) if (polyline.Points[i] != this.Points[i]) return false;
                return true;
            }
        }

        /// <summary>
        /// Draws a plus sign as one stroke that runs out along each arm and back to the origin.
        /// Each arm has the full width or height as its length, so the whole figure spans 2*width
        /// by 2*height. Negative sizes become 1 and zero is kept. The bounding box is symmetric, so
        /// SetPoints leaves the points unshifted.
        /// </summary>
        public static PolylineShape CreateCrossShape(double width, double height)
        {
            if (width < 0) width = 1;
            if (height < 0) height = 1;

            PolylineShape shape = new();
            shape.SetPoints(new List<Vector2d>()
            {
                new Vector2d(0, 0), // 현재 변경된 좌표계에 대한 Center Point
                new Vector2d(-width, 0),
                new Vector2d(0, 0), // 원점
                new Vector2d(0, -height),
                new Vector2d(0, 0), // 원점
                new Vector2d(width, 0),
                new Vector2d(0, 0), // 원점
                new Vector2d(0, height),
                new Vector2d(0, 0), // 현재 변경된 좌표계에 대한 Center Point
            }, out _);
            return shape;
        }

        public static PolylineShape CreateCrossShape(double length)
            => CreateCrossShape(length, length);

        /// <summary>
        /// Builds the 12-vertex outline of a thick plus whose overall span is width by height,
        /// unlike the two-size overload where those are arm lengths. For width 10, height 6 and
        /// thickness 2, the arms end at x = ±5 and y = ±3 and each bar is 2 wide.
        /// </summary>
        public static PolylineShape CreateCrossShape(double width, double height, double thickness)
        {
            if (width < 0) width = 1;
            if (height < 0) height = 1;

            double maxSide = Math.Max(width, height);

            // Thickness is clamped between 0 and the larger side, so it can still exceed the
            // smaller side.
            if (thickness > maxSide) thickness = maxSide;
            if (thickness < 0) thickness = 0;

            double halfWidth = width / 2;
            double halfHeight = height / 2;
            double halfThickness = thickness / 2;

            PolylineShape shape = new();
            shape.SetPoints(new List<Vector2d>()
            {
                new Vector2d(halfThickness , halfHeight),      // 1
                new Vector2d(halfThickness , halfThickness),   // 2
                new Vector2d(halfWidth, halfThickness),        // 3
                new Vector2d(halfWidth, -halfThickness),       // 4
                new Vector2d(halfThickness , -halfThickness),  // 5
                new Vector2d(halfThickness , -halfHeight),     // 6 
                new Vector2d(-halfThickness , -halfHeight),    // 7
                new Vector2d(-halfThickness , -halfThickness), // 8
                new Vector2d(-halfWidth, -halfThickness),      // 9
                new Vector2d(-halfWidth, halfThickness),       // 10
                new Vector2d(-halfThickness , halfThickness),  // 11
                new Vector2d(-halfThickness , halfHeight),     // 12
            }, out _);
            return shape;
        }

        /// <summary>
        /// "-<"
        /// </summary>
        public static PolylineShape CreateArrowHead(double width, double height)
        {
            if (width < 0) width = 1;
            if (height < 0) height = 1;

            double halfWidth = width / 2;
            double halfHeight = height / 2;

            PolylineShape shape = new();
            shape.SetPoints(new List<Vector2d>()
            {
                new Vector2d(halfWidth, 0),
                new Vector2d(-halfWidth, -halfHeight),
                new Vector2d(-halfWidth, halfHeight)
            }, out _);
            return shape;
        }

        /// <summary>
        /// The two world points are stored as plus and minus half their difference: (0,0) and (4,2)
        /// give center (2,1) and stored points (-2,-1) and (2,1).
        /// </summary>
        public static PolylineShape CreateSegment(DoublePoint firstPointOnWorld, DoublePoint secondPointOnWorld, out DoublePoint center)
        {
            PolylineShape shape = new();
            shape.SetPoints(new List<Vector2d>()
            {
                new Vector2d(firstPointOnWorld.X, firstPointOnWorld.Y),
                new Vector2d(secondPointOnWorld.X, secondPointOnWorld.Y)
            }, out var c);
            center = new(c);
            return shape;
        }

        /// <summary>
        /// 두 개의 점을 연결하는 </br>
        ///  -------</br>
        ///     -------</br>
        ///  --------</br>
        /// 형태의 chair 한개로 연결되는 polyline 에 대한 shape 을 생성 합니다.
        /// </summary>
        public static PolylineShape CreateMeasureSegment(DoublePoint firstPointOnWorld, DoublePoint secondPointOnWorld, double roofLength, out DoublePoint center)
        {
            // Only a negative roof length falls back to a plain segment; zero goes on and produces
            // roof ends that coincide with the end points.
            if (roofLength < 0) return CreateSegment(firstPointOnWorld, secondPointOnWorld, out center);

            // The angle is the segment direction plus a quarter turn and the offset is zero, so
            // transforming a local x offset turns it across the segment without moving it.
            TransformMatrix transform = new(0, 0,
                Math.Atan2(secondPointOnWorld.Y - firstPointOnWorld.Y,
                    secondPointOnWorld.X - firstPointOnWorld.X) + Math.PI / 2);

            var leftUp = new Vector2d(firstPointOnWorld) + transform.Transform(new Vector2d(-roofLength / 2, 0));
            var rightUp = new Vector2d(firstPointOnWorld) + transform.Transform(new Vector2d(roofLength / 2, 0));

            var leftDown = new Vector2d(secondPointOnWorld) + transform.Transform(new Vector2d(-roofLength / 2, 0));
            var rightDown = new Vector2d(secondPointOnWorld) + transform.Transform(new Vector2d(roofLength / 2, 0));

            var shape = new PolylineShape();
            // The stroke goes from the first point to both of its roof ends and back, then along
            // to the second point, to its roof ends and back, so one polyline draws the whole
            // measure line. For (0,0) to (10,0) with roof length 2, the roof ends land at (0,±1)
            // and (10,±1).
            shape.SetPoints(new List<Vector2d>()
            {
                new Vector2d(firstPointOnWorld.X, firstPointOnWorld.Y),
                leftUp,
                rightUp,
                new Vector2d(firstPointOnWorld.X, firstPointOnWorld.Y),
                new Vector2d(secondPointOnWorld.X, secondPointOnWorld.Y),
                leftDown,
                rightDown,
                new Vector2d(secondPointOnWorld.X, secondPointOnWorld.Y)
            }, out var c);
            center = new(c);
            return shape;
        }

        public static PolylineShape CreateArrow(DoublePoint firstPointOnWorld, DoublePoint secondPointOnWorld,
            double rectThickness, double arrowLengthRatio, out DoublePoint center)
        {
            // The ratio is clamped to 0..1 and sets both the head's length and its full width as a
            // fraction of the distance between the points.
            if (arrowLengthRatio < 0) arrowLengthRatio = 0;
            else if (arrowLengthRatio > 1) arrowLengthRatio = 1;

            double halfRectThickness = (rectThickness / 2);

            double length = new Vector2d(firstPointOnWorld - secondPointOnWorld).L2Norm();
            var arrowLength = (length * arrowLengthRatio);
            var halfArrowLength = arrowLength / 2;
            // The frame starts at the first point with its x axis pointing at the second, so local
            // x runs from 0 at the tail to length at the tip.
            TransformMatrix transform = new TransformMatrix(firstPointOnWorld.X, firstPointOnWorld.Y,
                Math.Atan2(secondPointOnWorld.Y - firstPointOnWorld.Y,
                    secondPointOnWorld.X - firstPointOnWorld.X));

            // For (0,0) to (10,0), ratio 0.3 and thickness 1, the head starts at x = 7 with half
            // width 1.5 and the shaft has half thickness 0.5.
            var arrowLeftUp = transform.Transform(new Vector2d(length - arrowLength, -halfArrowLength));
            var rectHeadUp = transform.Transform(new Vector2d(length - arrowLength, -halfRectThickness));
            var rectTailUp = transform.Transform(new Vector2d(0, -halfRectThickness));
            var arrowLeftDown = transform.Transform(new Vector2d(length - arrowLength, halfArrowLength));
            var rectHeadDown = transform.Transform(new Vector2d(length - arrowLength, halfRectThickness));
            var rectTailDown = transform.Transform(new Vector2d(0, halfRectThickness));

            PolylineShape shape = new PolylineShape();
            shape.SetPoints(new List<Vector2d>()
            {
                new Vector2d(secondPointOnWorld),
                arrowLeftUp,
                rectHeadUp,
                rectTailUp,
                rectTailDown,
                rectHeadDown,
                arrowLeftDown,
                new Vector2d(secondPointOnWorld)
            }, out var c);

            center = new(c);
            return shape;
        }

        /// <summary>
        /// Returns 12 world vectors, never recentered, for an outline with a bar across each end
        /// and a shaft between them. Local coordinates use a frame centered at the midpoint and
        /// aligned with the segment, so start and end map to about (-L/2,0) and (L/2,0). For (0,0)
        /// to (10,0), roof length 4 and thickness 2, the local end bars cover x from -6 to -4 and
        /// from 4 to 6 with y from -3 to 3, and the shaft has y from -1 to 1.
        /// </summary>
        public static IEnumerable<Vector2d> CreateMeasureSegmentVectors(DoublePoint firstPointOnWorld, DoublePoint secondPointOnWorld, double roofLength, double thickness)
        {
            var center = new DoublePoint((secondPointOnWorld.X + firstPointOnWorld.X) / 2,
                (secondPointOnWorld.Y + firstPointOnWorld.Y) / 2);
            var rotation = Math.Atan2(secondPointOnWorld.Y - firstPointOnWorld.Y,
                secondPointOnWorld.X - firstPointOnWorld.X);
            TransformMatrix transform = new(center.X, center.Y, rotation);
            TransformMatrix inverse = transform.Inverse();
            DoublePoint start = inverse.Transform(firstPointOnWorld);
            DoublePoint end = inverse.Transform(secondPointOnWorld);

            double halfRoofLength = roofLength / 2;
            double halfThickness = thickness / 2;

            return new List<Vector2d>()
            {
                transform.Transform(new Vector2d(start.X + halfThickness, start.Y + halfThickness)),
                transform.Transform(new Vector2d(start.X + halfThickness, start.Y + halfThickness + halfRoofLength)),
                transform.Transform(new Vector2d(start.X - halfThickness, start.Y + halfThickness + halfRoofLength)),
                transform.Transform(new Vector2d(start.X - halfThickness, start.Y - halfThickness - halfRoofLength)),
                transform.Transform(new Vector2d(start.X + halfThickness, start.Y - halfThickness - halfRoofLength)),
                transform.Transform(new Vector2d(start.X + halfThickness, start.Y - halfThickness)),
                transform.Transform(new Vector2d(end.X - halfThickness, end.Y - halfThickness)),
                transform.Transform(new Vector2d(end.X - halfThickness, end.Y - halfThickness - halfRoofLength)),
                transform.Transform(new Vector2d(end.X + halfThickness, end.Y - halfThickness - halfRoofLength)),
                transform.Transform(new Vector2d(end.X + halfThickness, end.Y + halfThickness + halfRoofLength)),
                transform.Transform(new Vector2d(end.X - halfThickness, end.Y + halfThickness + halfRoofLength)),
                transform.Transform(new Vector2d(end.X - halfThickness, end.Y + halfThickness))
            };
        }

        #region IDeepCopyable 구현
        /// <summary>
        /// Copies into a new PolylineShape through SetPoints, so the copy gets its own list.
        /// </summary>
        public override Shape DeepCopy()
        {
            PolylineShape newShape = new();
            newShape.SetPoints(Points, out _);
            return newShape;
        }

        public override bool DeepCopyFrom(Shape source)
        {
            // Accepts any PolylineShape source, PolygonShape included.
            if (source is not PolylineShape shape)
            {
                LogHelper.Error($"{GetType().Name} 타입이 아닌 {nameof(Shape)} 에서 {GetType().Name} 타입으로 복사할 수 없음.");
                return false;
            }
            else
            {
                this.SetPoints(shape.Points, out _);
                return true;
            }
        }
        #endregion
    }
}
