/*
 * Exercises HistoryService with the visual-tree commands: Do applies and records a command, Undo
 * and Redo step back and forth through the record, a group undoes as one step, and Clear(true)
 * empties the record.
 */
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.HistoryCommands;
using SolviTra.Core.VisualTree.Shapes;
using SolviTra.Tests.VisualTree;
using Xunit;

namespace SolviTra.Tests.Infrastructure;

public class HistoryServiceTests
{
    [Fact]
    public void UndoRedo_MoveNodeCommand()
    {
        var node = new TestNode();
        var history = new HistoryService();
        var undoable = new List<bool>();
        history.UndoableChanged += undoable.Add;

        history.Do(new AddPositionVisualTreeNodeCommand(node, new Vector2d(3, 4), false));
        Assert.Equal(new Vector2d(3, 4), node.Position);
        history.Undo();
        Assert.Equal(new Vector2d(0, 0), node.Position);
        history.Redo();
        Assert.Equal(new Vector2d(3, 4), node.Position);
        // UndoableChanged reports true after Do, false once the only command is undone, and true
        // again after Redo.
        Assert.Equal([true, false, true], undoable);
    }

    [Fact]
    public void GroupUndoesAsOne_AndNewCommandDropsRedoTail()
    {
        TestNode a = new(), b = new();
        var history = new HistoryService();
        history.Do(new HistoryCommandGroup(
        [
            new AddPositionVisualTreeNodeCommand(a, new Vector2d(1, 0), false),
            new AddPositionVisualTreeNodeCommand(b, new Vector2d(0, 1), false),
        ]));
        Assert.Equal((new Vector2d(1, 0), new Vector2d(0, 1)), (a.Position, b.Position));

        history.Undo();
        Assert.Equal((new Vector2d(0, 0), new Vector2d(0, 0)), (a.Position, b.Position));

        // A new command after an undo discards the undone group, so the Redo below finds nothing
        // and b stays at the origin.
        history.Do(new SetTransformVisualTreeNodeCommand(a, 5, 5, 0));
        history.Redo();
        Assert.Equal((new Vector2d(5, 5), new Vector2d(0, 0)), (a.Position, b.Position));
        history.Undo();
        // The second Undo has nothing left, as the group was discarded; a returns to the origin
        // from the first alone.
        history.Undo();
        Assert.Equal(new Vector2d(0, 0), a.Position);
    }

    [Fact]
    public void ClearWithDispose_LeavesNodesInTheTreeLive()
    {
        var node = new TestNode { Shape = new RectShape(2, 2) };
        TestNode parent = new(), added = new(), removed = new();
        parent.Add(removed);
        var shapeChanges = 0;
        node.ShapeChanged += _ => shapeChanges++;
        added.ShapeChanged += _ => shapeChanges++;
        removed.ShapeChanged += _ => shapeChanges++;
        var history = new HistoryService();

        history.Do(new ReshapeVisualTreeNodeCommand(node, new RectShape(4, 4)));
        history.Do(new AddVisualTreeNodeCommand(parent, added, false));
        history.Do(new RemoveVisualTreeNodeCommand(parent, removed, false));
        history.Undo();
        history.Clear(true);
        node.Shape = new RectShape(6, 6);
        added.Shape = new RectShape(6, 6);
        removed.Shape = new RectShape(6, 6);

        // One change from the reshape plus one per node after Clear(true): each of the three nodes
        // still raises ShapeChanged, whether added, removed and restored, or outside any tree.
        Assert.Equal(4, shapeChanges);
    }
}
