/*
 * Checks how node transforms combine: a moved, rotated parent places its child, and an inverse
 * transform undoes the forward one. A LocalTransform is applied on top of Position and withdrawn
 * again. ChangePolylineCommand moves one polygon point by a world delta and is undone through
 * HistoryService. PixelToWorld is checked to keep a rotated rectangle's angle while scaling its
 * size.
 */
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Helpers;
using SolviTra.Core.VisualTree.HistoryCommands;
using SolviTra.Core.VisualTree.Shapes;
using Xunit;

namespace SolviTra.Tests.VisualTree;

public class TransformTests
{
    /// <summary>
    /// Compares to 9 decimals, because a rotation by PI / 2 leaves rounding noise in the sine and
    /// cosine.
    /// </summary>
    private static void Near(double x, double y, Vector2d actual)
    {
        Assert.Equal(x, actual.X, 9);
        Assert.Equal(y, actual.Y, 9);
    }

    [Fact]
    public void ParentMoveAndRotation_PlaceChild_AndInverseUndoesIt()
    {
        var parent = new TestNode { Position = new Vector2d(10, 0), Rotation = Math.PI / 2 };
        var child = new TestNode { Position = new Vector2d(2, 0), Shape = new RectShape(2, 2) };
        parent.Add(child);

        // The child's local (2, 0), turned a quarter turn, becomes (0, 2); adding the parent's
        // (10, 0) gives (10, 2).
        Near(10, 2, child.GlobalPosition);
        Assert.Equal(90, child.GlobalRotationDegree, 9);
        Near(0, 0, child.GlobalTransformInverse.Transform(child.GlobalPosition));
        var bound = child.GlobalBound;
        // The 2 by 2 rectangle centered at (10, 2) is still 2 by 2 after a quarter turn, so its
        // bound starts at (9, 1).
        Near(9, 1, new Vector2d(bound.X, bound.Y));

        var roundTrip = child.GlobalTransform * child.GlobalTransformInverse;
        Near(0, 0, new Vector2d(roundTrip.X, roundTrip.Y));
        Assert.Equal(0, roundTrip.Rotation, 9);

        parent.Position = new Vector2d(0, 0);
        // The global position follows the parent's new position, so the (10, 0) offset drops out
        // and (0, 2) remains.
        Near(0, 2, child.GlobalPosition);
    }

    [Fact]
    public void LocalTransform_AppliesAndIsTakenBackOnIdentity()
    {
        var node = new TestNode { Position = new Vector2d(1, 1) };

        node.LocalTransform = new TransformMatrix(5, 0, 0);
        // An offset of (5, 0) moves position (1, 1) to (6, 1); the identity matrix set next
        // returns it to (1, 1).
        Near(6, 1, node.Position);
        node.LocalTransform = new TransformMatrix();
        Near(1, 1, node.Position);
    }

    [Fact]
    public void ChangePolyline_MovesOnlyIndexedPoint_AndUndoes()
    {
        var shape = new PolygonShape();
        shape.SetPoints([new(0, 0), new(10, 0), new(10, 10), new(0, 10)], out var center);
        // Placing the node at the returned center makes its global points equal the points given
        // to SetPoints.
        var node = new TestNode { Position = center, Shape = shape };
        var history = new HistoryService();

        history.Do(new ChangePolylineCommand(node, 2, new Vector2d(5, 5)));
        var points = node.GlobalShape.ReadOnlyPoints;
        Near(0, 0, points[0]);
        Near(10, 0, points[1]);
        // Only index 2 moves by (5, 5), from (10, 10) to (15, 15); the other corners stay in
        // place.
        Near(15, 15, points[2]);
        Near(0, 10, points[3]);

        history.Undo();
        Near(10, 10, node.GlobalShape.ReadOnlyPoints[2]);
        Near(0, 0, node.GlobalShape.ReadOnlyPoints[0]);
    }

    [Fact]
    public void PixelToWorld_KeepsRotatedRectSizeAndAngle()
    {
        var pixel = new DoubleRotatedRect(new DoublePoint(50, 40), new DoubleSize(10, 20), 0.3);

        VisualTreeNodeHelper.PixelToWorld(new DoubleSize(100, 100), pixel, new DoubleSize(2, 1), out var world);

        Assert.Equal((50.5, -9.5), (world.Center.X, world.Center.Y));
        // The size scales per axis by the pixel size, 10 × 2 and 20 × 1, and the rotation of 0.3
        // passes through unchanged.
        Assert.Equal((20.0, 20.0, 0.3), (world.Size.Width, world.Size.Height, world.Rotation));
    }

    [Fact]
    public void ChangePolyline_UnderRotatedParent_KeepsOtherPoints()
    {
        var shape = new PolygonShape();
        shape.SetPoints([new(0, 0), new(10, 0), new(10, 10), new(0, 10)], out var center);
        var parent = new TestNode { Rotation = Math.PI / 2 };
        var node = new TestNode { Position = center, Shape = shape };
        parent.Add(node);
        var before = node.GlobalShape.ReadOnlyPoints.ToList();
        var history = new HistoryService();

        history.Do(new ChangePolylineCommand(node, 2, new Vector2d(5, 5)));
        var after = node.GlobalShape.ReadOnlyPoints;
        Near(before[0].X, before[0].Y, after[0]);
        // The parent's quarter turn doesn't rotate the delta: index 2 still moves by (5, 5) in
        // world coordinates while point 0 stays put.
        Near(before[2].X + 5, before[2].Y + 5, after[2]);

        history.Undo();
        // Undo puts index 2 back at its position from before the command.
        Near(before[2].X, before[2].Y, node.GlobalShape.ReadOnlyPoints[2]);
    }
}
