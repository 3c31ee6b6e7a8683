using System;
using System.Collections.Generic;
using System.Linq;
using SolviTra.Core.Infrastructure.Logging;
using Clipper2Lib;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Shapes;

namespace SolviTra.Core.VisualTree.Helpers;

public static class PolygonHelper
{
    /// <summary>
    /// 벡터 컬렉션 형식의 폴리곤을 <see cref="PathD"/> 형식으로 변환합니다.
    /// </summary>
    /// <param name="vectors">변환 대상 벡터 컬렉션</param>
    /// <param name="doublePolygon">변환 결과</param>
    /// <returns>성공 여부</returns>
    private static bool ToPath(IEnumerable<Vector2d> vectors, out PathD doublePolygon)
    {
        doublePolygon = new();
        if (vectors.Count() == 0)
        {
            Serilog.Log.Fatal($"{nameof(PolygonHelper)}.ToPath 실패. 입력 폴리곤이 비어있음");
            return false;
        }

        foreach (var p in vectors)
        {
            doublePolygon.Add(new(p.X, p.Y));
        }

        return true;
    }

    /// <summary>
    /// <see cref="GlobalShape"/>를 <see cref="PathD"/> 형식으로 변환합니다.
    /// </summary>
    /// <param name="shape">변환 대상 도형</param>
    /// <param name="doublePolygon">변환 결과</param>
    /// <returns>성공 여부</returns>
    private static bool ToPath(GlobalShape shape, out PathD doublePolygon)
    {
        doublePolygon = new();
        if (shape.ReadOnlyPoints.Count == 0)
        {
            Serilog.Log.Fatal($"{nameof(PolygonHelper)}.ToPath 실패. 입력 폴리곤이 비어있음");
            return false;
        }
        foreach (var p in shape.ReadOnlyPoints)
        {
            doublePolygon.Add(new(p.X, p.Y));
        }

        return true;
    }

    /// <summary>
    /// <see cref="PathD"/> 형식 폴리곤을 <see cref="Vector2d"/> 형식으로 변환합니다.
    /// </summary>
    /// <param name="path">변환 대상 폴리곤</param>
    /// <param name="vectors">변환 결과</param>
    /// <returns>성공 여부</returns>
    private static bool ToVectors(PathD path, out List<Vector2d> vectors)
    {
        vectors = new List<Vector2d>();
        foreach (var p in path)
        {
            vectors.Add(new Vector2d(p.x, p.y));
        }

        return true;
    }

    /// <summary>
    /// 두 폴리곤의 교집합 영역을 구합니다.
    /// </summary>
    /// <param name="pathA">피연산 폴리곤 A</param>
    /// <param name="pathB">피연산 폴리곤 B</param>
    /// <param name="intersectionPaths">교집합 영역 컬렉션</param>
    /// <returns>성공 여부</returns>
    private static bool Intersection(PathD pathA, PathD pathB, out PathsD intersectionPaths)
    {
        try
        {
            // EvenOdd fill with precision 4; a self-intersecting input loses the parts of itself
            // that it covers twice.
            intersectionPaths = Clipper.Intersect(new PathsD() { pathA }, new PathsD() { pathB }, FillRule.EvenOdd, 4);
        }
        catch (Exception ex)
        {
            intersectionPaths = new PathsD();
            Serilog.Log.Fatal(ex, $"{nameof(PolygonHelper)}.Intersection 실패. Clipper 예외");
            return false;
        }

        return true;
    }

    private static bool Union(PathsD paths, out PathsD unionPaths)
    {
        // A single path is returned unchanged, skipping the orientation fix below, so its winding
        // direction is whatever the caller supplied.
        if (paths.Count == 1)
        {
            unionPaths = new PathsD() { paths.First() };
            return true;
        }
        try
        {
            // Every path is made positively oriented in place before a Positive fill union; a
            // negatively wound input would otherwise be dropped or treated as a hole. The caller's
            // PathsD is modified.
            foreach (var p in paths)
            {
                if (!Clipper.IsPositive(p))
                {
                    p.Reverse();
                }
            }

            // With all paths positive, any area covered by at least one input is kept, so
            // overlapping shapes merge instead of cancelling out.
            unionPaths = Clipper.Union(paths, FillRule.Positive);
        }
        catch (Exception ex)
        {
            unionPaths = new PathsD();
            Serilog.Log.Fatal(ex, $"{nameof(PolygonHelper)}.Union 실패. Clipper 예외");
            return false;
        }

        return true;

    }

    private static bool Subtract(PathsD pathA, PathsD pathB, out PathsD remainPaths)
    {
        try
        {
            foreach (var p in pathA)
            {
                if (!Clipper.IsPositive(p))
                {
                    p.Reverse();
                }
            }
            foreach (var p in pathB)
            {
                if (!Clipper.IsPositive(p))
                {
                    p.Reverse();
                }
            }

            // Both sets are made positive and the difference uses Positive, so areas where two A
            // (or two B) shapes overlap still count as inside. The final 4 is the decimal
            // precision passed to the clipper.
            remainPaths = Clipper.Difference(pathA, pathB, FillRule.Positive, 4);
        }
        catch (Exception ex)
        {
            remainPaths = new PathsD();
            Serilog.Log.Fatal(ex, $"{nameof(PolygonHelper)}.Subtract 실패. Clipper 예외");
            return false;
        }

        return true;
    }

    public static bool IsSimple(GlobalShape shape)
    {
        var converted = ToPath(shape, out var pathA);
        if (!converted)
        {
            return false;
        }

        // A shape counts as simple when its EvenOdd union is exactly one path; a self-crossing
        // ring breaks into several paths, and a degenerate one into none.
        var result = Clipper.Union(new PathsD() { pathA }, FillRule.EvenOdd);
        return result.Count == 1;
    }

    /// <summary>
    /// 두 도형의 교집합 영역을 구합니다.
    /// </summary>
    /// <param name="shapeA">도형 A</param>
    /// <param name="shapeB">도형 B</param>
    /// <param name="intersectionShapes">교집합 되는 도형 영역 컬렉션</param>
    /// <returns>성공 여부</returns>
    public static bool Intersection(GlobalShape shapeA, GlobalShape shapeB, out List<GlobalShape> intersectionShapes)
    {
        intersectionShapes = new List<GlobalShape>();
        bool converted = ToPath(shapeA, out var pathA);
        // Both conversions run even when the first fails, so an empty shapeA and an empty shapeB
        // are each logged.
        converted &= ToPath(shapeB, out var pathB);
        if (!converted)
        {
            return false;
        }

        if (!Intersection(pathA, pathB, out var intersectionPaths))
        {
            return false;
        }

        foreach (var path in intersectionPaths)
        {
            if (ToVectors(path, out var vectors))
            {
                intersectionShapes.Add(new GlobalShape(vectors));
            }
        }

        return true;
    }

    /// <summary>
    /// 복수개의 폴리곤을 1개의 폴리곤으로 병합합니다.
    /// </summary>
    /// <param name="shapes">병합 대상 도형 컬렉션</param>
    /// <param name="union">병합 결과</param>
    public static void Union(IEnumerable<GlobalShape> shapes, out GlobalShape union)
    {
        union = new GlobalShape(new List<Vector2d>());
        bool conversion = true;
        PathsD paths = new PathsD();
        foreach (var shape in shapes)
        {
            // Any empty shape stops the whole operation, and the out value stays the empty shape
            // set above.
            conversion &= ToPath(shape, out var path);
            if (!conversion)
            {
                return;
            }
            paths.Add(path);
        }

        conversion &= Union(paths, out var unionPaths);
        if (!conversion)
        {
            return;
        }

        if (unionPaths.Count == 0)
        {
            return;
        }

        int loopCount = 0;
        // A union can still return several separate pieces; it is repeated up to about 11 times to
        // merge them, and if more than one piece remains after that the empty shape is returned.
        while (unionPaths.Count > 1)
        {
            conversion &= Union(unionPaths, out var newPaths);
            if (!conversion)
            {
                return;
            }
            unionPaths = newPaths;
            loopCount++;
            if (loopCount > 10)
            {
                Serilog.Log.Fatal($"{nameof(PolygonHelper)}.Union 실패. 재병합 시도 횟수 초과");
                return;
            }
        }
        // Only the first path is kept. This is reached with exactly one path in unionPaths, since
        // the loop above exits only on one piece or returns.
        ToVectors(unionPaths.First(), out var vectors);
        union = new GlobalShape(vectors);
    }

    public static void Union(IEnumerable<GlobalShape> shapes, out List<GlobalShape> unions)
    {
        unions = new List<GlobalShape>();
        bool conversion = true;
        PathsD paths = new PathsD();
        foreach (var shape in shapes)
        {
            conversion &= ToPath(shape, out var path);
            if (!conversion)
            {
                return;
            }
            paths.Add(path);
        }

        conversion &= Union(paths, out var unionPaths);
        if (!conversion)
        {
            return;
        }

        if (unionPaths.Count == 0)
        {
            return;
        }

        // Unlike the single-shape overload, every disjoint piece of the union is returned as its
        // own shape.
        foreach(var p in unionPaths)
        {
            ToVectors(p, out var vectors);
            unions.Add(new GlobalShape(vectors));
        }


    }

    /// <summary>
    /// 도형 A에서 도형 B가 차지하는 부분을 제거합니다. 
    /// </summary>
    /// <param name="shapesA">도형 A 컬렉션</param>
    /// <param name="shapesB">도형 B 컬렉션</param>
    /// <param name="remainShapes">차집합 그룹</param>
    public static void Subtract(IEnumerable<GlobalShape> shapesA, IEnumerable<GlobalShape> shapesB, out List<GlobalShape> remainShapes)
    {
        remainShapes = new List<GlobalShape>();
        bool conversion = true;
        PathsD pathsA = new PathsD();
        foreach (var shape in shapesA)
        {
            conversion &= ToPath(shape, out var path);
            if (!conversion)
            {
                return;
            }
            pathsA.Add(path);
        }

        PathsD pathsB = new PathsD();
        foreach (var shape in shapesB)
        {
            conversion &= ToPath(shape, out var path);
            if (!conversion)
            {
                return;
            }
            pathsB.Add(path);
        }

        conversion &= Subtract(pathsA, pathsB, out var remainPaths);
        if (!conversion)
        {
            return;
        }
        remainShapes = new List<GlobalShape>();

        if (remainPaths.Count == 0)
        {
            return;
        }

        foreach (var path in remainPaths)
        {
            if (ToVectors(path, out var vectors))
            {
                remainShapes.Add(new GlobalShape(vectors));
            }
        }

        return;
    }

    /// <summary>
    /// 도형 폴리곤 중에 주어진 점이 포함되는지 판단합니다.
    /// </summary>
    /// <param name="sourcePoints">대상 폴리곤</param>
    /// <param name="inspectionPoint">대상 점</param>
    /// <param name="distanceThreshold">허용 거리</param>
    /// <returns>포함 여부</returns>
    public static bool ContainsSegment(List<Vector2d> sourcePoints, Vector2d inspectionPoint, double distanceThreshold)
    {
        int pointCount = sourcePoints.Count;
        // Only a one- or two-point list is tested; with one point, start and end coincide and this
        // becomes a distance to that point.
        if (pointCount >= 3 || pointCount <= 0)
        {
            return false;
        }

        // The comparison is strict, so a point exactly distanceThreshold away is not contained.
        return DistanceBetweenSegmentAndPoint(sourcePoints[0], sourcePoints[pointCount - 1], inspectionPoint) < distanceThreshold;
    }

    /// <summary>
    /// 도형 폴리곤 중에 주어진 점이 포함되는지 판단합니다.
    /// </summary>
    /// <param name="sourceGlobalShape">대상 도형</param>
    /// <param name="inspectionPoint">대상 점</param>
    /// <param name="distanceThreshold">허용 거리</param>
    /// <returns>포함 여부</returns>
    public static bool ContainsSegment(GlobalShape sourceGlobalShape, Vector2d inspectionPoint, double distanceThreshold)
    {
        return ContainsSegment(sourceGlobalShape.ReadOnlyPoints.ToList(), inspectionPoint, distanceThreshold);
    }

    /// <summary>
    /// 도형 폴리곤 중에 주어진 점이 포함되는지 판단합니다.
    /// </summary>
    /// <param name="sourcePolygon">대상 폴리곤</param>
    /// <param name="inspectionPoint">대상 점</param>
    /// <returns></returns>
    public static bool Contains(List<Vector2d> sourcePolygon, Vector2d inspectionPoint)
    {
        int polySides = sourcePolygon.Count;
        if (polySides < 3)
        {
            // Fewer than three points cannot enclose an area, so a one- or two-point shape is
            // treated as a segment and the point counts as inside when it lies within a fixed
            // distance of 10 from that segment.
            return ContainsSegment(sourcePolygon, inspectionPoint, 10);
        }
        int windingNumber = 0;
        Vector2d point1 = sourcePolygon[0];
        // The loop runs to polySides inclusive so the last vertex is paired with sourcePolygon[0],
        // closing the ring without requiring a repeated first point in the input.
        for (int i = 1; i <= polySides; i++)
        {
            Vector2d point2 = (i == polySides ? sourcePolygon[0] : sourcePolygon[i]);
            // A point lying exactly on a vertex, or on a horizontal edge between two vertices,
            // returns false, so boundary points are reported as outside.
            if (point2.Y == inspectionPoint.Y)
            {
                if (point2.X == inspectionPoint.X || (point1.Y == inspectionPoint.Y &&
                                          ((point2.X > inspectionPoint.X) == (point1.X < inspectionPoint.X))))
                    return false;
            }
            // Only edges that straddle the horizontal line through the point are counted; the
            // strict "<" on both ends keeps an edge ending exactly at the point's Y from being
            // counted twice.
            if ((point1.Y < inspectionPoint.Y) != (point2.Y < inspectionPoint.Y))
            {
                if (point1.X >= inspectionPoint.X)
                {
                    if (point2.X > inspectionPoint.X)
                        windingNumber = 1 - windingNumber;
                    else
                    {
                        // d is the cross product of the two vertices relative to the point; its
                        // sign tells which side of the edge the point is on, and zero means the
                        // point lies on the edge itself.
                        var d = ((point1.X - inspectionPoint.X) * (point2.Y - inspectionPoint.Y) - (point2.X - inspectionPoint.X) * (point1.Y - inspectionPoint.Y));
                        if (d == 0.0f)
                            return false;
                        if ((d > 0.0f) == (point2.Y > point1.Y))
                            windingNumber = 1 - windingNumber;
                    }
                }
                else
                {
                    if (point2.X > inspectionPoint.X)
                    {
                        var d = ((point1.X - inspectionPoint.X) * (point2.Y - inspectionPoint.Y) - (point2.X - inspectionPoint.X) * (point1.Y - inspectionPoint.Y));
                        if (d == 0.0f)
                            return false;
                        if ((d > 0.0f) == (point2.Y > point1.Y))
                            windingNumber = 1 - windingNumber;
                    }
                }
            }
            point1 = point2;
        }
        return windingNumber == 1;
    }

    /// <summary>
    /// 도형 폴리곤 중에 주어진 점이 포함되는지 판단합니다.
    /// </summary>
    /// <param name="sourceGlobalShape">대상 도형</param>
    /// <param name="inspectionPoint">대상 점</param>
    /// <returns></returns>
    public static bool Contains(GlobalShape sourceGlobalShape, Vector2d inspectionPoint)
    {
        return Contains(sourceGlobalShape.ReadOnlyPoints.ToList(), inspectionPoint);
    }

    public static double DistanceBetweenSegmentAndPoint(Vector2d segmentStart, Vector2d segmentEnd, Vector2d point)
    {
        var px = point.X;
        var py = point.Y;

        var x1 = segmentStart.X;
        var y1 = segmentStart.Y;

        var x2 = segmentEnd.X;
        var y2 = segmentEnd.Y;

        var A = px - x1;
        var B = py - y1;
        var C = x2 - x1;
        var D = y2 - y1;

        var dot = A * C + B * D;
        var len_sq = C * C + D * D;
        // For a zero-length segment param stays -1, which selects segmentStart and returns the
        // plain distance to that point.
        var param = -1.0;
        if (len_sq != 0) //in case of 0 length line
            param = dot / len_sq;

        double xx, yy;

        if (param < 0)
        {
            xx = x1;
            yy = y1;
        }
        else if (param > 1)
        {
            xx = x2;
            yy = y2;
        }
        else
        {
            xx = x1 + param * C;
            yy = y1 + param * D;
        }

        var dx = px - xx;
        var dy = py - yy;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// 도형 A가 도형 B를 포함하는지 판단합니다.
    /// </summary>
    /// <param name="sourceShape">도형 A</param>
    /// <param name="targetShape">도형 B</param>
    /// <param name="useSourceBound">도형 A의 직사각형 범위 사용 여부</param>
    /// <returns>포함 여부</returns>
    public static bool Contains(GlobalShape sourceShape, GlobalShape targetShape, bool useSourceBound)
    {
        // Shapes of two points or fewer have no area to compare, so only their bounding rectangles
        // are tested.
        if (useSourceBound || targetShape.ReadOnlyPoints.Count <= 2 || sourceShape.ReadOnlyPoints.Count <= 2)
        {
            return sourceShape.Bound.Contains(targetShape.Bound);
        }

        bool converted = Intersection(sourceShape, targetShape, out var intersectionShapes);
        if (!converted)
        {
            return false;
        }

        if (intersectionShapes.Count == 0)
        {
            return false;
        }

        double intersectionArea = intersectionShapes.Sum(p => p.Area);
        double targetArea = targetShape.Area;
        // Containment is accepted when the overlap area matches the target area within a relative
        // 0.0001. For example, a target of area 100 passes if the intersection is between 99.99
        // and 100.01.
        return Math.Abs(intersectionArea - targetArea) <= targetArea * 0.0001;
    }

    /// <summary>
    /// 도형의 영역을 구합니다.
    /// </summary>
    /// <param name="renderPolygon">도형</param>
    /// <param name="area">면적</param>
    /// <returns>성공 여부</returns>
    public static bool Area(GlobalShape renderPolygon, out double area)
    {
        // -1 stays as the result only when the shape has no points and false is returned.
        area = -1;
        bool convert = ToPath(renderPolygon, out var path);
        if (!convert)
        {
            return false;
        }


        // A self-crossing ring is split into simple pieces first, because the signed area of a
        // crossing ring lets opposite-wound lobes cancel each other.
        if (renderPolygon.IsSimple)
        {
            area = Math.Abs(Clipper.Area(path));
        }
        else
        {
            var simple = Clipper.Union(new PathsD() { path }, FillRule.EvenOdd);
            area = simple.Sum(p => Math.Abs(Clipper.Area(p)));
        }

        return convert;
    }

    public static GlobalShape Bound(IEnumerable<GlobalShape>? shapes)
    {
        if (shapes == null || !shapes.Any())
        {
            return new GlobalShape(new List<Vector2d>());
        }

        // Extremes start at opposite limits so the first shape always replaces them; with a
        // non-empty input the result is the smallest axis-aligned box covering every shape's
        // Bound.
        double left = double.MaxValue;
        double top = double.MaxValue;
        double right = double.MinValue;
        double bottom = double.MinValue;
        foreach (var shape in shapes)
        {
            if (shape.Bound.Left < left)
            {
                left = shape.Bound.Left;
            }

            if (shape.Bound.Top < top)
            {
                top = shape.Bound.Top;
            }

            if (shape.Bound.Right > right)
            {
                right = shape.Bound.Right;
            }

            if (shape.Bound.Bottom > bottom)
            {
                bottom = shape.Bound.Bottom;
            }
        }

        var boundVectors = new List<Vector2d>()
        {
            new Vector2d(left, top),
            new Vector2d(right, top),
            new Vector2d(right, bottom),
            new Vector2d(left, bottom),
        };

        return new GlobalShape(boundVectors);
    }

    /// <summary>
    /// 정점 컬렉션의 overlap 영역이 생기는 경우에는 합집합 후 팽창 시킵니다.
    /// </summary>
    /// <param name="vectors">정점 컬렉션</param>
    /// <param name="delta">팽창 정도</param>
    /// <param name="joinType">연결 방식</param>
    /// <param name="endType">도형 처음과 끝 방식</param>
    /// <param name="inflatedVectors">팽창된 점 컬렉션</param>
    /// <param name="miterLimit">miter 제한</param>
    /// <returns>성공 여부</returns>
    public static bool Inflate(
        IEnumerable<Vector2d> vectors,
        double delta,
        JoinType joinType,
        EndType endType,
        out List<Vector2d> inflatedVectors,
        double miterLimit = 2.0)
    {
        inflatedVectors = new List<Vector2d>();
        bool convert = ToPath(vectors, out var path);
        if (!convert)
        {
            return false;
        }

        // The path is unioned first so that a self-overlapping outline is flattened before being
        // offset.
        var unionPath = Clipper.Union(new PathsD() { path }, FillRule.NonZero);
        // Only the first inflated path is kept. A negative delta that shrinks the shape away
        // yields no path, and false is returned.
        var inflated = Clipper.InflatePaths(unionPath, delta, joinType, endType, miterLimit, 4).FirstOrDefault();
        if (inflated == null)
        {
            LogHelper.Error("PolygonHelper.Inflate: Clipper.InflatePaths 메서드가 빈 컬렉션을 반환함");
            return false;
        }

        ToVectors(inflated, out inflatedVectors);
        return true;
    }

    /// <summary>
    /// 도형의 정점 컬렉션의 overlap 영역이 생기는 경우에는 합집합 후 팽창 시킵니다.
    /// </summary>
    /// <param name="shape">도형</param>
    /// <param name="delta">팽창 정도</param>
    /// <param name="joinType">연결 방식</param>
    /// <param name="endType">도형 처음과 끝 방식</param>
    /// <param name="inflatedShape">팽창 된 도형</param>
    /// <param name="miterLimit">miter 제한</param>
    /// <returns></returns>
    private static bool Inflate(
        GlobalShape shape,
        double delta,
        JoinType joinType,
        EndType endType,
        out GlobalShape inflatedShape,
        double miterLimit = 2.0)
    {
        inflatedShape = new GlobalShape(new List<Vector2d>());
        bool convert = Inflate(
            shape.ReadOnlyPoints,
            delta,
            joinType,
            endType,
            out var inflatedVectors,
            miterLimit);
        if (!convert)
        {
            return false;
        }

        inflatedShape = new GlobalShape(inflatedVectors);

        return true;
    }
}
