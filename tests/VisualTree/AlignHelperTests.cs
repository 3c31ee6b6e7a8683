/*
 * Tests the alignment and resize helpers on rectangle nodes whose Position is the rectangle's
 * center, so each edge sits half a size away from it. One test aligns whole node lists and then
 * resizes them, checking the resulting positions and widths. The other reads the per-node resize
 * factors directly.
 */
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Helpers;
using SolviTra.Core.VisualTree.Shapes;
using Xunit;

namespace SolviTra.Tests.VisualTree;

public class AlignHelperTests
{
    /// <summary>
    /// Position is the rectangle's center, so Rect(10, 5, 4, 4) spans x 8 to 12.
    /// </summary>
    private static TestNode Rect(double x, double y, double width, double height) =>
        new() { Position = new Vector2d(x, y), Shape = new RectShape(width, height) };

    [Fact]
    public void AlignAndResize_NodeWithoutDeltaLeavesOthersPaired()
    {
        var root = new TestNode();
        TestNode first = Rect(0, 0, 2, 2), second = Rect(10, 5, 4, 4), loose = Rect(50, 0, 2, 2);
        root.Add(first);
        root.Add(second);

        VisualTreeNodeAlignHelper.AlignNodes([loose, first, second], AlignItemMode.Left, null);
        // The left edges start at -1 for first and 8 for second. Second moves by -9 to center x 1,
        // so both edges meet at -1, while loose keeps (50, 0).
        Assert.Equal((new Vector2d(50, 0), new Vector2d(0, 0), new Vector2d(1, 5)), (loose.Position, first.Position, second.Position));

        TestNode reference = Rect(0, 0, 4, 2), line = Rect(0, 10, 0, 2), small = Rect(0, 20, 2, 2);
        VisualTreeNodeAlignHelper.ResizeNodes([reference, line, small], ResizeItemMode.SameWidth, new HistoryService());
        // A zero width can't be scaled to 4, so line keeps width 0 while small grows from 2 to 4.
        Assert.Equal((4.0, 0.0, 4.0), (reference.GlobalBound.Width, line.GlobalBound.Width, small.GlobalBound.Width));
    }

    [Fact]
    public void SameSize_ScalesHeightOfNodeWithReferenceWidth()
    {
        var deltas = VisualTreeNodeAlignHelper.GetResizeDeltaSizes([Rect(0, 0, 4, 2), Rect(0, 20, 4, 6)], ResizeItemMode.SameSize);

        Assert.Equal(new Vector2d(1, 1), deltas[0]);
        // The deltas are scale factors against the first node: an equal width gives X = 1, and a
        // height of 6 against 2 gives Y = 1/3.
        Assert.Equal((1, 1 / 3.0), (deltas[1].X, deltas[1].Y));
    }
}
