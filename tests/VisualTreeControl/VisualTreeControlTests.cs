/*
 * Drives the real canvas control in a headless Avalonia window through simulated mouse input.
 * CanvasFixture builds a shared setup of world, image, view, interactor, history and property
 * maps, and turns world coordinates into window pixels through the live view. The tests cover
 * fitting and zooming, creating nodes by clicks and drags, and moving, resizing and rotating a
 * selected label. Each of those edits is undone and redone through HistoryService. The tests also
 * cover Add and Trunc modes, which merge a drawn polygon into the selected label or cut it out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using SolviTra.Avalonia.VisualTree.Common;
using SolviTra.Core.Infrastructure.History;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.Shapes;
using SolviTra.Tests.VisualTree;
using Xunit;
using Canvas = SolviTra.Avalonia.VisualTree.Controls.VisualTreeControl;

namespace SolviTra.Tests.VisualTreeControl;

/// <summary>
/// A separate type so that the ControlPropertyMap default applies only to labels. World and Image
/// get no control property, so dragging over the image pans the view instead of moving a node.
/// </summary>
internal class LabelTestNode : TestNode
{
}

/// <summary>
/// A 400x200 window showing a generated 200x100 image node at world (0,0)-(200,100), fitted, so
/// one world unit is two view pixels. Created labels get a drawing property, as the pages do.
/// </summary>
internal sealed class CanvasFixture
{
    public TestNode World { get; } = new();
    /// <summary>
    /// Position is the center, so the 200 by 100 rectangle at (100, 50) covers world (0, 0) to
    /// (200, 100).
    /// </summary>
    public TestNode Image { get; } = new() { Shape = new RectShape(200, 100), Position = new Vector2d(100, 50) };
    public ViewRect View { get; } = new();
    public ControlInteractor Interactor { get; } = new();
    public HistoryService History { get; } = new();
    public DrawingPropertyMap Drawing { get; } = new() { UseDefault = false };
    public ControlPropertyMap Control { get; } = new();
    public Window Window { get; }
    public List<VisualTreeNode> Created { get; } = new();

    public CanvasFixture()
    {
        // The Mat has 100 rows and 200 columns with three 8-bit channels, one per image world
        // unit, filled with the same BGR value everywhere.
        var mat = new Mat(100, 200, DepthType.Cv8U, 3);
        mat.SetTo(new MCvScalar(200, 100, 50));
        World.Add(Image);
        Drawing.Add(Image, new DrawingProperty { Image = mat });
        // Labels get selection, translation, resize and rotation; without this default none of the
        // selection tests could grab a label.
        Control.AddDefault(typeof(LabelTestNode), new ControlProperty { Selectable = true, CanTranslation = true, CanResizing = true, CanRotation = true });
        // Only nodes made by the interactor pass through here, so labels from AddLabel never
        // appear in Created.
        Interactor.NodeCreated += node =>
        {
            Created.Add(node);
            Drawing.Add(node, new DrawingProperty { LineColor = System.Drawing.Color.Yellow });
        };

        var canvas = new Canvas
        {
            Object = World, ViewRect = View, ControlInteractor = Interactor, HistoryService = History,
            DrawingPropertyMap = Drawing, ControlPropertyMap = Control
        };
        // Fitted before the view has a size, as the pages do when an image is loaded.
        View.ZoomFit(Image);
        // A 400 by 200 window holding the 200 by 100 image gives a zoom of 2, so one world unit is
        // two view pixels.
        Window = new Window { Width = 400, Height = 200, Content = canvas };
        Window.Show();
        // Runs pending dispatcher work so the window has laid out and rendered before any input or
        // capture.
        Dispatcher.UIThread.RunJobs();
    }

    public LabelTestNode AddLabel(Shape shape, double x, double y)
    {
        var node = new LabelTestNode { Shape = shape, Position = new Vector2d(x, y) };
        World.Add(node);
        Drawing.Add(node, new DrawingProperty());
        return node;
    }

    /// <summary>
    /// Goes through the current view, so clicks and drags stay on the same world points after
    /// zooming or panning.
    /// </summary>
    public Point Pixel(double x, double y) => View.MapWorldToPixel(new Vector2d(x, y));

    /// <summary>
    /// Each pass is a full down and up at one point; a count of 2 gives the double click that ends
    /// a polygon.
    /// </summary>
    public void Click(double x, double y, int count = 1)
    {
        for (var i = 0; i < count; i++)
        {
            Window.MouseDown(Pixel(x, y), MouseButton.Left);
            Window.MouseUp(Pixel(x, y), MouseButton.Left);
        }
    }

    public void Drag(double x0, double y0, double x1, double y1) => DragPixels(Pixel(x0, y0), Pixel(x1, y1));

    /// <summary>
    /// The intermediate move at the midpoint, with the button held, is sent before the final move
    /// to the target.
    /// </summary>
    public void DragPixels(Point from, Point to)
    {
        Window.MouseDown(from, MouseButton.Left);
        Window.MouseMove((from + to) / 2, RawInputModifiers.LeftMouseButton);
        Window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        Window.MouseUp(to, MouseButton.Left);
    }
}

public class VisualTreeControlTests
{
    private static void Bound(double x, double y, double width, double height, VisualTreeNode node)
    {
        var bound = node.GlobalBound;
        // Rounds to 6 decimals so rounding noise from the transforms doesn't break exact array
        // equality.
        Assert.Equal(new[] { x, y, width, height }, new[] { bound.X, bound.Y, bound.Width, bound.Height }.Select(v => Math.Round(v, 6)));
    }

    [AvaloniaFact]
    public void ZoomFit_MapsImagePixelsToWorld_WithinZoomLimits_AndShowsTheImage()
    {
        var f = new CanvasFixture();

        Assert.Equal(0, f.View.MapPixelToWorld(new Point(0, 0)).X, 6);
        var corner = f.View.MapPixelToWorld(new Point(400, 200));
        // At zoom 2, the window corner (400, 200) maps to the image's far corner (200, 100).
        Assert.Equal((200, 100), (Math.Round(corner.X, 6), Math.Round(corner.Y, 6)));

        // The generated BGR (200, 100, 50) image is drawn where the world maps it.
        using (var frame = f.Window.CaptureRenderedFrame()!)
        using (var buffer = frame.Lock())
        {
            var pixel = new byte[4];
            // Reads 4 bytes per pixel at row 100, column 200, the window's center, which maps to
            // world (100, 50) inside the image.
            System.Runtime.InteropServices.Marshal.Copy(buffer.Address + 100 * buffer.RowBytes + 200 * 4, pixel, 0, 4);
            Assert.Equal(new byte[] { 50, 100, 200, 255 }, pixel); // RGBA
        }

        // A margin keeps view pixels free on each side; the zoom limit overrides the fit.
        f.View.ZoomFit(f.Image, 10);
        // A margin of 10 leaves 380 by 180 pixels for 200 by 100 world units, and the smaller
        // factor, 180 / 100 = 1.8, wins.
        Assert.Equal(1.8, f.View.ZoomFactor, 6);
        f.View.CameraZoomFactorMax = 1;
        f.View.ZoomFit(f.Image);
        // Capped at zoom 1, the 400-pixel-wide view centered on the image's x of 100 starts at
        // world x -100.
        Assert.Equal(-100, f.View.MapPixelToWorld(new Point(0, 0)).X, 6);

        // The wheel zooms about the pointer; dragging where no node is selectable pans.
        f.View.CameraZoomFactorMax = 100;
        f.View.ZoomFit(f.Image);
        var anchor = f.View.MapPixelToWorld(new Point(100, 50));
        f.Window.MouseWheel(new Point(100, 50), new Vector(0, 1));
        // One wheel step raises the zoom from 2 to 2.4 while the world point under pixel (100, 50)
        // stays fixed.
        Assert.Equal(2.4, f.View.ZoomFactor, 6);
        Assert.Equal(anchor.X, f.View.MapPixelToWorld(new Point(100, 50)).X, 6);
        f.DragPixels(new Point(100, 50), new Point(124, 50));
        // A 24-pixel drag at zoom 2.4 is 10 world units; the content follows the pointer, so the
        // same pixel now shows a point 10 units further left.
        Assert.Equal(anchor.X - 10, f.View.MapPixelToWorld(new Point(100, 50)).X, 6);
    }

    [AvaloniaFact]
    public void PointerInput_CreatesPolygonRectAndEllipse_AtWorldCoordinates()
    {
        var f = new CanvasFixture();

        f.Interactor.SelectCreatingPolygonInteractable(typeof(LabelTestNode), f.World);
        f.Click(10, 10);
        f.Click(60, 10);
        f.Click(60, 40);
        // Three corners alone create nothing; clicking the first point again closes the polygon.
        Assert.Empty(f.Created);
        f.Click(10, 10);
        f.Interactor.SelectCreatingRectInteractable(typeof(LabelTestNode), f.World);
        f.Drag(20, 20, 80, 60);
        f.Interactor.SelectCreatingEllipseInteractable(typeof(LabelTestNode), f.World);
        // The drag runs from the bottom-right to the top-left, yet the ellipse's bound comes out
        // normalized to (100, 10, 40, 80).
        f.Drag(140, 90, 100, 10);

        Assert.Equal(3, f.Created.Count);
        Assert.All(f.Created, node => Assert.Same(f.World, node.Parent));
        Assert.IsType<PolygonShape>(f.Created[0].Shape);
        Assert.Equal(new[] { (10d, 10d), (60d, 10d), (60d, 40d) }, f.Created[0].GlobalShape.ReadOnlyPoints.Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))));
        Assert.IsType<RectShape>(f.Created[1].Shape);
        // The drag from (20, 20) to (80, 60) gives a 60 by 40 rectangle.
        Bound(20, 20, 60, 40, f.Created[1]);
        Assert.IsType<EllipseShape>(f.Created[2].Shape);
        Bound(100, 10, 40, 80, f.Created[2]);

        // Undo removes the last created node again.
        f.History.Undo();
        // Undo detaches the ellipse from World, leaving the other two created nodes in place.
        Assert.Null(f.Created[2].Parent);
    }

    [AvaloniaFact]
    public void SelectMoveResizeRotate_AreRecorded_AndUndoRedoRestoreThem()
    {
        var f = new CanvasFixture();
        // A 40 by 20 label centered at (50, 50) starts with the bound (30, 40, 40, 20).
        var label = f.AddLabel(new RectShape(40, 20), 50, 50);
        var selected = new List<VisualTreeNode>();
        Vector2d? moved = null, scaled = null;
        double rotated = 0;
        f.Interactor.NodesSelected += nodes => selected = nodes.ToList();
        f.Interactor.TranslationCompleted += (_, delta) => moved = delta;
        f.Interactor.ResizingCompleted += (_, _, scale, _) => scaled = scale;
        f.Interactor.RotatingCompleted += (_, delta) => rotated = delta;

        // One drag on an unselected label both selects it and moves it by (20, 10), so its center
        // goes from (50, 50) to (70, 60).
        f.Drag(50, 50, 70, 60);
        Assert.Equal(new[] { label }, selected);
        Assert.Equal(new Vector2d(20, 10), moved);
        Bound(50, 50, 40, 20, label);

        // Bottom-right handle: the top-left corner stays.
        f.Drag(90, 70, 110, 80);
        // The bottom-right corner moves from (90, 70) to (110, 80), so 40 by 20 grows to 60 by 30,
        // a factor of 1.5 on each axis.
        Assert.Equal(new Vector2d(1.5, 1.5), scaled);
        Bound(50, 50, 60, 30, label);

        // The rotation handle sits 24 view pixels (12 world) above the top edge's middle.
        f.Drag(80, 38, 80 + 100, 65);
        // The handle at (80, 38) sits straight above the center (80, 65); the drag ends straight
        // to its right, a turn of PI / 2.
        Assert.Equal(Math.PI / 2, rotated, 6);
        // A 60 by 30 label turned a quarter turn about (80, 65) becomes 30 by 60, with its bound
        // starting at (65, 35).
        Bound(65, 35, 30, 60, label);

        f.History.Undo();
        f.History.Undo();
        // Two undos take back the rotation and then the resize, leaving only the move.
        Bound(50, 50, 40, 20, label);
        f.History.Undo();
        // The third undo takes back the move as well, restoring the starting bound.
        Bound(30, 40, 40, 20, label);
        f.History.Redo();
        f.History.Redo();
        // Two redos reapply the move and then the resize, but not the rotation.
        Bound(50, 50, 60, 30, label);

        // A click on empty space clears the selection.
        f.Click(150, 20);
        // (150, 20) lies over the image, which isn't selectable, so the click counts as empty
        // space.
        Assert.Empty(selected);
    }

    [AvaloniaFact]
    public void AddAndTruncModes_MergeIntoOrCutFromTheSelectedLabel()
    {
        var f = new CanvasFixture();
        // A 40 by 40 label centered at (40, 40) covers 20 to 60 on both axes and is selected
        // before drawing.
        var label = f.AddLabel(new RectShape(40, 40), 40, 40);
        f.Interactor.AddSelection(label);

        f.Interactor.SelectCreatingPolygonInteractable(typeof(LabelTestNode), f.World, ControlInteractor.CreationMode.Add);
        foreach (var (x, y) in new[] { (40, 30), (80, 30), (80, 50), (40, 50), (40, 30) })
            f.Click(x, y);
        Bound(20, 20, 60, 40, label);
        // The 40 by 20 polygon covers x 40 to 80 and y 30 to 50 and overlaps the label on 20 by
        // 20, so 1600 + 800 - 400 = 2000.
        Assert.Equal(2000, label.GlobalShape.Area, 6);

        f.History.Undo();
        // Undo brings back the label's shape from before the merge.
        Bound(20, 20, 40, 40, label);

        f.Interactor.SelectCreatingPolygonInteractable(typeof(LabelTestNode), f.World, ControlInteractor.CreationMode.Trunc);
        foreach (var (x, y) in new[] { (40, 10), (80, 10), (80, 70) })
            f.Click(x, y);
        f.Click(40, 70, 2);
        // With (40, 70) as the fourth corner, the cut covers x 40 to 80 over the label's full
        // height, removing its right half and leaving 20 by 40.
        Bound(20, 20, 20, 40, label);
        // Neither mode creates a node; both change only the selected label.
        Assert.Empty(f.Created);
    }
}
