/*
 * Checks spatial types and helpers: point rotation, a default rotated rectangle and its JSON round
 * trip, and the grid cells a segment passes through.
 */
using Newtonsoft.Json;
using SolviTra.Core.Infrastructure.Helpers;
using SolviTra.Core.Infrastructure.Spatials;
using Xunit;

namespace SolviTra.Tests.Infrastructure;

public class SpatialTests
{
    [Fact]
    public void Rotate_TurnsPointAboutCenter()
    {
        var rotated = DoublePoint.Rotate(new DoublePoint(2, 1), new DoublePoint(1, 1), 90);

        // Turning (2, 1) by 90 about (1, 1) gives (1, 2), checked to nine decimal places.
        Assert.Equal(1, rotated.X, 9);
        Assert.Equal(2, rotated.Y, 9);
    }

    [Fact]
    public void RotatedRect_DefaultValueHasCorners_AndJsonKeepsCenterSizeRotation()
    {
        var unset = default(DoubleRotatedRect);
        // Even an unset rectangle yields four corner points and an empty bounding rectangle.
        Assert.Equal(4, unset.Points.Count);
        Assert.Equal(new DoubleRect(0, 0, 0, 0), unset.GetMinRect());

        var rect = new DoubleRotatedRect(new DoublePoint(5, 6), new DoubleSize(4, 2), 0.5);
        var read = JsonConvert.DeserializeObject<DoubleRotatedRect>(JsonConvert.SerializeObject(rect));
        Assert.Equal((rect.Center, rect.Size, rect.Rotation), (read.Center, read.Size, read.Rotation));
        // Only centre, size and rotation need to survive; equal corners must follow from them.
        Assert.Equal(rect.Points, read.Points);
    }

    [Fact]
    public void LineIntersection_StartOnCellBorder()
    {
        // Along a cell border: every cell is visited once, not the first one four times.
        RayCastingHelper.LineIntersection(1, new DoublePoint(0, 0), new DoublePoint(3, 0), out var along);
        Assert.Equal([new(0, 0), new(1, 0), new(2, 0), new(3, 0)], along);

        // From x = 1 up and right: the segment crosses y = 1 (at x 1.75) before x = 2.
        RayCastingHelper.LineIntersection(1, new DoublePoint(1, 0.5), new DoublePoint(2.5, 1.5), out var diagonal);
        Assert.Equal([new(1, 0), new(1, 1), new(2, 1)], diagonal);
    }
}
