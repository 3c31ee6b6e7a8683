/*
 * Exercises the DataSet page's image canvas through the DataSetPage helper. It covers drawing
 * rectangles, ellipses and polygons, giving labels classes with digit keys, moving, resizing,
 * rotating, undo and redo, and merging and cutting polygons. It also covers the top bar's channel,
 * HSV, histogram and tested-label views, the pixel readout, the ROI, zoom fitting, and the masks
 * Ctrl+S writes. Page calls take image pixel coordinates, as the bounds and readouts they are
 * checked against show. Bound rounds a label's global bounds to one decimal place so comparisons
 * ignore floating-point noise, and Drawn keeps the selected image's labels whose class is not -1.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.VisualTree.Common;
using SolviTra.Core.VisualTree.Shapes;
using Xunit;
using static SolviTra.Tests.App.AppHarness;
using static SolviTra.Tests.DataSet.DataSetPage;

namespace SolviTra.Tests.DataSet;

/// <summary>Issues 8 and 9, the image canvas of the DataSet page: jobs J14-J23.</summary>
public class CanvasTests
{
    private static (double, double, double, double) Bound(VisualTreeNode node)
    {
        var b = node.GlobalBound;
        return (Math.Round(b.X, 1), Math.Round(b.Y, 1), Math.Round(b.Width, 1), Math.Round(b.Height, 1));
    }

    private static List<LabelInfo> Drawn(DataSetPage page) => page.Project.ImageInfoList.SelectedImageInfo.LabelInfos.Where(l => l.Class != -1).ToList();

    /// <summary>
    /// Mat.GetValue takes the row before the column, so y is passed first.
    /// </summary>
    private static byte[] Pixel(Mat mat, int x, int y) => mat.GetValue(y, x);

    [AvaloniaFact]
    public void LabelsDrawnInTheLastChosenClass_MoveResizeRotateUndoRedo_RowsSelectHideAndDelete()
    {
        var page = Open(DeepType.Segmentation);
        page.Select("a.png");
        Press(Key.R);
        // R then a drag from (2, 2) to (12, 10) draws a 10x8 rectangle in the first class, index
        // 0, and the rectangle tool turns itself off after one shape.
        page.Drag(2, 2, 12, 10);
        var rect = Assert.Single(Drawn(page));
        Assert.IsType<RectShape>(rect.LabelNode.Shape);
        Assert.Equal((0, (2d, 2d, 10d, 8d)), (rect.Class, Bound(rect.LabelNode)));
        Assert.False(page.TopBar.OnAddRect);

        // Digit 2 on the selected label gives it class B, and B is the class of the next labels.
        page.Click(7, 6);
        page.KeyOnCanvas(Key.D2);
        Assert.True(page.Image.DrawingPropertyMap.TryGetValue(rect.LabelNode, false, out var style));
        Assert.Equal((0x4000FF00, 0x00FF00), (style.FillColor.ToArgb(), style.LineColor.ToArgb() & 0xFFFFFF));
        // The ellipse and polygon start in B, the last class chosen, and D3 then moves the polygon
        // to C.
        Press(Key.E);
        page.Drag(20, 2, 30, 10);
        Press(Key.P);
        page.Polygon((5, 15), (15, 15), (15, 25), (5, 25));
        page.Click(10, 20);
        page.KeyOnCanvas(Key.D3);
        var labels = Drawn(page);
        Assert.Equal([typeof(RectShape), typeof(EllipseShape), typeof(PolygonShape)], labels.Select(l => l.LabelNode.Shape.GetType()));
        Assert.Equal([1, 1, 2], labels.Select(l => l.Class));
        Assert.Equal(["B", "B", "C"], page.Labels.DataSetLabelInfomationListViewModels.Select(r => r.Name));
        Assert.Equal(3, page.Shown.Count);

        // Dragging from inside by (2, 1) moves the box to (4, 3); dragging the bottom-right corner
        // at (14, 11) by (2, 2) grows it to 12x10.
        page.Drag(7, 6, 9, 7);
        Assert.Equal((4d, 3d, 10d, 8d), Bound(rect.LabelNode));
        page.Drag(14, 11, 16, 13);
        Assert.Equal((4d, 3d, 12d, 10d), Bound(rect.LabelNode));
        // The start point lies 24 units above the top edge; the drag turns the 12x10 box a quarter
        // turn about its centre (10, 8), giving x = 10 - 5 and y = 8 - 6.
        DragPoints(page.At(10, 3) - new Point(0, 24), page.At(30, 8));
        Assert.Equal((5d, 2d, 10d, 12d), Bound(rect.LabelNode));
        Assert.False(page.Project.ImageInfoList.SelectedImageInfo.LabelUpdated);
        // Three undos reverse the rotate, resize and move, back to (2, 2, 10, 8); one redo repeats
        // the move.
        for (var i = 0; i < 3; i++)
            page.KeyOnCanvas(Key.Z, RawInputModifiers.Control);
        Assert.Equal((2d, 2d, 10d, 8d), Bound(rect.LabelNode));
        page.KeyOnCanvas(Key.Y, RawInputModifiers.Control);
        Assert.Equal((4d, 3d, 10d, 8d), Bound(rect.LabelNode));

        // A label row selects its label on the canvas; its View box hides it.
        var rows = page.Labels.DataSetLabelInfomationListViewModels;
        // Selecting the polygon's row selects it on the canvas, so Delete removes it and the
        // remaining rows renumber to 1 and 2.
        Grid<DataSetLabelInfomationView>().SelectedItem = rows[2];
        page.KeyOnCanvas(Key.Delete);
        Assert.Equal(2, Drawn(page).Count);
        Assert.Equal(2, page.Shown.Count);
        Assert.Equal(["1", "2"], page.Labels.DataSetLabelInfomationListViewModels.Select(r => r.Index));
        var row = page.Labels.DataSetLabelInfomationListViewModels[0];
        // Both the View flag and the command run are done, because the command receives the new
        // value as its argument.
        row.View = false;
        row.ViewChangedCommand.Execute(false);
        Assert.DoesNotContain(rect.LabelNode, page.Shown);
    }

    [AvaloniaFact]
    public void AShapeDrawnBeforeAnyClassIsDropped_AnUndoneLabelLeavesTheDataAndARedoReturnsIt()
    {
        // With ClassesInfos emptied, a shape drawn before any class exists is dropped.
        var page = Open(DeepType.Segmentation, count: 1, edit: project => project["ClassesInfos"] = new Newtonsoft.Json.Linq.JArray());
        page.Select("a.png");
        Press(Key.R);
        page.Drag(2, 2, 12, 10);
        Assert.Empty(Drawn(page));
        Assert.Empty(page.Shown);

        Click(Button<MediumIconButton>("Class Add"));
        Press(Key.R);
        page.Drag(2, 2, 12, 10);
        var label = Assert.Single(Drawn(page));
        Assert.Equal("1", page.Row("a.png").Labels);
        // Undo removes the label from the data and from both the class and image label counts;
        // redo restores the same LabelInfo object.
        page.KeyOnCanvas(Key.Z, RawInputModifiers.Control);
        Assert.Empty(Drawn(page));
        Assert.Equal(("0", "0"), (page.Classes.DataSetClassesListViewModels[0].Labels, page.Row("a.png").Labels));
        page.KeyOnCanvas(Key.Y, RawInputModifiers.Control);
        Assert.Same(label, Assert.Single(Drawn(page)));
        Assert.Equal("1", page.Classes.DataSetClassesListViewModels[0].Labels);
    }

    [AvaloniaFact]
    public void ASegmentationStartedAfterAClassificationProject_ListsItsLabels()
    {
        Start();
        Click(Button<DialogButton>("Classification"));
        // The label list's height follows the deep type of the start, even within one session.
        Assert.Equal(65, Vm<DataSetLabelInfomationView, DataSetLabelInfomationViewModel>().LabelsHeight);
        Click(Button<MediumIconButton>("Home"));
        Click(Button<DialogButton>("Segmentation"));
        Assert.Equal(200, Vm<DataSetLabelInfomationView, DataSetLabelInfomationViewModel>().LabelsHeight);
    }

    [AvaloniaFact]
    public void CtrlMMergesAndCtrlXCutsTheDrawnPolygonIntoTheSelectedLabel()
    {
        var page = Open(DeepType.Segmentation);
        page.Select("e.jpg");
        Press(Key.P);
        // Ctrl+M merges the next polygon into the selected one, giving x 10 to 45 and y 10 to 30;
        // Ctrl+X then cuts x 5 to 20 away, leaving x 20 to 45.
        page.Polygon((10, 10), (30, 10), (30, 30), (10, 30));
        var label = Assert.Single(Drawn(page)).LabelNode;

        page.Click(20, 20);
        page.KeyOnCanvas(Key.M, RawInputModifiers.Control);
        page.Polygon((25, 15), (45, 15), (45, 25), (25, 25));
        Assert.Equal((10d, 10d, 35d, 20d), Bound(label));
        page.KeyOnCanvas(Key.X, RawInputModifiers.Control);
        page.Polygon((5, 5), (20, 5), (20, 35), (5, 35));
        Assert.Equal((20d, 10d, 25d, 20d), Bound(label));
        Assert.Same(label, Assert.Single(Drawn(page)).LabelNode);
    }

    [AvaloniaFact]
    public void TopBarViews_ChannelKeys_PixelReadout_Roi_AndSnapToTheTestedLabel()
    {
        var page = Open(DeepType.Segmentation);
        // Before an image is shown the views and the readout wait for one.
        Press(Key.F1);
        Press(Key.F1);
        page.TopBar.OnHsv = true;
        page.TopBar.OnHsv = false;
        page.TopBar.OnTestedLabel = true;
        page.TopBar.OnTestedLabel = false;
        // The pointer moves over the canvas while no image is shown yet.
        Shell.MouseMove(page.Canvas.TranslatePoint(new Point(page.Canvas.Bounds.Width - 5, page.Canvas.Bounds.Height - 5), Shell)!.Value);

        // b.png is 50x20 with BGR (40, 90, 160) and one pixel at (45, 5) set to (10, 20, 30); the
        // readout prints it as RGB (30, 20, 10).
        using (var b = new Mat(20, 50, DepthType.Cv8U, 3))
        {
            b.SetTo(new MCvScalar(40, 90, 160));
            CvInvoke.Rectangle(b, new System.Drawing.Rectangle(45, 5, 1, 1), new MCvScalar(10, 20, 30), -1);
            b.Save(PathOf("b.png"));
        }
        using (var tested = new Mat(40, 60, DepthType.Cv8U, 1))
        {
            tested.SetTo(new MCvScalar(0));
            CvInvoke.Rectangle(tested, new System.Drawing.Rectangle(25, 15, 10, 10), new MCvScalar(255), -1);
            tested.Save(PathOf("e_tested(ProbabilityMap).png"));
        }
        page.Select("b.png");
        Shell.MouseMove(page.At(45.5, 5.5));
        Assert.Equal("X=45, Y=5, (R, G, B)=(30, 20, 10)", page.Status);

        // Returns the Mat drawn for the page's single image node, or null when it has no drawing
        // properties.
        Mat Displayed() => page.Image.DrawingPropertyMap.TryGetValue(page.Image.DecoratorWorld.ReadOnlyImageNodes.Single(), false, out var p) ? p.Image! : null!;
        // The first F1 repeats the red byte 160 in all three channels, and the second F1 restores
        // the original pixel.
        Press(Key.F1);
        Assert.Equal(new byte[] { 160, 160, 160 }, Pixel(Displayed(), 0, 0)[..3]);
        Press(Key.F1);
        Assert.Equal(new byte[] { 40, 90, 160 }, Pixel(Displayed(), 0, 0)[..3]);
        page.TopBar.OnHsv = true;
        // In HSV, saturation is 255 × (160 − 40) / 160 = 191 and value is the maximum, 160.
        Assert.Equal(new byte[] { 191, 160 }, Pixel(Displayed(), 0, 0)[1..3]);
        page.TopBar.OnHsv = false;
        page.TopBar.OnHistEq = true;
        // The equalised view must match MatHelper.EqualizeHist of the saved file at the marked
        // pixel.
        using (var equalized = MatHelper.EqualizeHist(new Mat(PathOf("b.png"), ImreadModes.Unchanged)))
            Assert.Equal(Pixel(equalized, 45, 5), Pixel(Displayed(), 45, 5)[..3]);
        page.TopBar.OnHistEq = false;

        // The tested label shows the probability map; Ctrl+1 snaps the selected label to it.
        page.Select("e.jpg");
        Press(Key.T);
        Assert.Equal(255, Pixel(Displayed(), 27, 17)[0]);
        Press(Key.R);
        // A rectangle drawn around the square snaps to it on Ctrl+1.
        page.Drag(22, 12, 38, 28);
        page.Click(30, 20);
        page.KeyOnCanvas(Key.D1, RawInputModifiers.Control);
        Assert.Equal((25d, 15d, 9d, 9d), Bound(Assert.Single(Drawn(page)).LabelNode));
        // Another image shows itself, not the tested label of the one before.
        page.Select("b.png");
        // Showing b.png displays its own 50x20 image, not e's tested map.
        Assert.Equal((50, 20), (Displayed().Width, Displayed().Height));
        page.Select("e.jpg");

        // The ROI is the rectangle drawn while the ROI button is on; turning it on and off alone
        // makes none.
        page.TopBar.OnRoiSetting = true;
        page.TopBar.OnRoiSetting = false;
        Assert.Equal(0, page.Project.RoiInfoList.Count);
        // Of the two drags made while the ROI button is on, the last one, (1, 1) to (41, 31),
        // becomes the ROI, and neither adds a label.
        page.TopBar.OnRoiSetting = true;
        page.Drag(2, 2, 12, 12);
        page.Drag(1, 1, 41, 31);
        page.TopBar.OnRoiSetting = false;
        Assert.Equal(new System.Drawing.Rectangle(1, 1, 40, 30), page.Project.RoiInfoList.Roi);
        Assert.Single(Drawn(page));
        Assert.Equal(2, page.Shown.Count);

        // F fits the image; after a wheel zoom, F returns to the fitted factor within three
        // decimal places.
        Press(Key.F);
        var fitted = page.Image.ViewRect.ZoomFactor;
        Shell.MouseWheel(page.At(10, 10), new Vector(0, 2));
        Assert.NotEqual(fitted, page.Image.ViewRect.ZoomFactor);
        Press(Key.F);
        Assert.Equal(fitted, page.Image.ViewRect.ZoomFactor, 3);
    }

    [AvaloniaFact]
    public void CtrlSSavesTheProjectAndAMaskPerImage_ReopenedIntact()
    {
        var page = Open(DeepType.Segmentation);
        page.Select("e.jpg");
        Press(Key.R);
        page.Drag(2, 2, 12, 10);
        page.Click(7, 6);
        page.KeyOnCanvas(Key.D2);
        Press(Key.E);
        page.Drag(20, 4, 40, 16);
        Press(Key.P);
        page.Polygon((44, 20), (56, 20), (56, 36), (44, 36));
        page.Click(50, 28);
        page.KeyOnCanvas(Key.D3);
        // Each label's class, shape type and rounded bounds are recorded so they can be compared
        // after reopening.
        var before = Drawn(page).Select(l => (l.Class, l.LabelNode.Shape.GetType(), Bound(l.LabelNode))).ToList();

        var saved = false;
        // The save finishes asynchronously, so the ProjectSaved event is awaited before the mask
        // is read.
        page.Project.ProjectSaved += () => saved = true;
        Press(Key.S, RawInputModifiers.Control);
        WaitFor(() => saved);
        // The mask matches the 60x40 image and is read as BGR: class B is (0, 255, 0), class C is
        // (255, 0, 0), and (15, 30) lies outside every shape.
        using var mask = new Mat(PathOf("e.label.png"), ImreadModes.Color);
        Assert.Equal((60, 40), (mask.Width, mask.Height));
        Assert.Equal(new byte[] { 0, 255, 0 }, Pixel(mask, 7, 6));
        Assert.Equal(new byte[] { 0, 255, 0 }, Pixel(mask, 30, 10));
        Assert.Equal(new byte[] { 255, 0, 0 }, Pixel(mask, 50, 28));
        Assert.Equal(new byte[] { 0, 0, 0 }, Pixel(mask, 15, 30));

        // Reopening has to bring back the same classes, shapes and bounds, all three shown on the
        // canvas.
        page = Reopen();
        page.Select("e.jpg");
        Assert.Equal(before, Drawn(page).Select(l => (l.Class, l.LabelNode.Shape.GetType(), Bound(l.LabelNode))));
        Assert.Equal(3, page.Shown.Count);
    }
}
