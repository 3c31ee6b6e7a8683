/*
 * Checks polygon set operations on GlobalShape and PolygonHelper against areas worked out by hand.
 * The cases are overlapping squares, disjoint and empty inputs, a self-crossing outline, and
 * subtraction from several shapes at once.
 */
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Helpers;
using SolviTra.Core.VisualTree.Shapes;
using Xunit;

namespace SolviTra.Tests.VisualTree;

public class PolygonHelperTests
{
    /// <summary>
    /// The corners run in order from (x, y), so Square(5, 5, 10) spans 5 to 15 on both axes.
    /// </summary>
    private static GlobalShape Square(double x, double y, double size) =>
        new GlobalShape(new List<Vector2d> { new(x, y), new(x + size, y), new(x + size, y + size), new(x, y + size) });

    [Fact]
    public void UnionDifferenceIntersection_OfOverlappingSquares()
    {
        var a = Square(0, 0, 10);
        var b = Square(5, 5, 10);

        var union = a.Union([b]);
        // 100 + 100, minus the 25 of the 5 by 5 overlap, gives 175.
        Assert.Equal(175, union.Area, 6);
        Assert.Equal(new DoubleRect(0, 0, 15, 15), union.Bound);

        var difference = Assert.Single(a.Subtract([b]));
        Assert.Equal(75, difference.Area, 6);
        Assert.True(difference.Contains(new Vector2d(2, 2)));
        // (7, 7) lies in the shared square from 5 to 10, which the difference removes.
        Assert.False(difference.Contains(new Vector2d(7, 7)));

        Assert.Equal(25, Assert.Single(a.Intersections(b)).Area, 6);
    }

    [Fact]
    public void Union_DisjointOrEmptyShapes()
    {
        var a = Square(0, 0, 1);
        var far = Square(5, 5, 1);

        Assert.Empty(a.Union([far]).ReadOnlyPoints);
        // Disjoint squares have no single union outline, but the out overload still returns true
        // and yields both squares as separate pieces.
        Assert.True(a.Union([far], out List<GlobalShape> pieces));
        Assert.Equal(2, pieces.Count);

        // One empty input is enough to make the combined outline empty.
        PolygonHelper.Union([a, new GlobalShape(new List<Vector2d>())], out GlobalShape union);
        Assert.Empty(union.ReadOnlyPoints);
    }

    [Fact]
    public void SelfCrossingShape_IsNotSimple_AndCountsBothLobes()
    {
        var bowTie = new GlobalShape(new List<Vector2d> { new(0, 0), new(4, 4), new(4, 0), new(0, 4) });

        Assert.False(bowTie.IsSimple);
        // The edges cross at (2, 2), leaving two triangles of area 4 that are wound opposite ways.
        // A total of 8 means each lobe adds its area instead of cancelling the other.
        Assert.Equal(8, bowTie.Area, 6);
    }

    [Fact]
    public void Subtract_KeepsOverlapOfShapesA()
    {
        PolygonHelper.Subtract([Square(0, 0, 10), Square(5, 0, 10)], [Square(100, 100, 1)], out var remain);

        // The two A squares overlap on a 5 by 10 strip, so 150 counts that strip once, not the 200
        // of both squares summed. The far B square removes nothing.
        Assert.Equal(150, remain.Sum(shape => shape.Area), 6);
    }
}
