using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Newtonsoft.Json.Linq;
using SolviTra.Avalonia.CustomControl;
using CanvasControl = SolviTra.Avalonia.VisualTree.Controls.VisualTreeControl;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Tests.App;
using static SolviTra.Tests.App.AppHarness;
using ListRow = SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels.DataSetImageListViewModel.DataSetListViewModel;

namespace SolviTra.Tests.DataSet;

/// <summary>
/// A project the tests make as a user would have it: classes A, B and C (red, green, blue) and
/// five 3-channel images of different sizes, each with the one label of class "-" and group "-"
/// that the page gives a new image; opened through Home's Project Open on the started App. The
/// page's view models are the data contexts of its shown views.
/// </summary>
internal sealed class DataSetPage
{
    public static readonly (string Name, int Width, int Height)[] Sizes =
        [("a.png", 40, 30), ("b.png", 50, 20), ("c.png", 30, 30), ("d.png", 24, 36), ("e.jpg", 60, 40)];

    public static string Dir => Path.GetFullPath("data");
    public static string ProjectPath => Path.Combine(Dir, "project.json");
    public static string PathOf(string name) => Path.Combine(Dir, name);

    public ProjectInfo Project => Resolve<ProjectInfo>();
    public DataSetImageListViewModel List => Vm<DataSetImageListView, DataSetImageListViewModel>();
    public DataSetClassesViewModel Classes => Vm<DataSetClassesView, DataSetClassesViewModel>();
    public DataSetGroupViewModel Groups => Vm<DataSetGroupsView, DataSetGroupViewModel>();
    public DataSetLabelInfomationViewModel Labels => Vm<DataSetLabelInfomationView, DataSetLabelInfomationViewModel>();
    public DataSetImageViewModel Image => Vm<DataSetImageView, DataSetImageViewModel>();
    public DataSetImageTopBarViewModel TopBar => Vm<DataSetImageTopBarView, DataSetImageTopBarViewModel>();
    public CanvasControl Canvas => View<CanvasControl>();
    public string Status => Resolve<StatusRightBarViewModel>().StatusBarMessage;

    public static DataGrid Grid<TView>() where TView : Control => View<DataGrid>(g => g.FindAncestorOfType<TView>() != null);

    /// <summary>
    /// Writes the first <paramref name="count"/> images and the project, starts the App and opens
    /// the project. <paramref name="classes"/> gives the first images' label classes (ids) and
    /// <paramref name="groups"/> their groups.
    /// </summary>
    public static DataSetPage Open(DeepType type, int count = 5, int[]? classes = null, string[]? groups = null, Action<JObject>? edit = null)
    {
        Start();
        Directory.CreateDirectory(Dir);
        var images = new JArray();
        for (var i = 0; i < count; i++)
        {
            var (name, width, height) = Sizes[i];
            WriteImage(PathOf(name), width, height, new MCvScalar(40 * i, 90, 160));
            images.Add(new JObject
            {
                ["FullPath"] = PathOf(name),
                ["TrainGroup"] = groups != null && i < groups.Length ? groups[i] : "-",
                ["LabelInfos"] = new JArray(new JObject { ["Class"] = classes != null && i < classes.Length ? classes[i] : -1 }),
            });
        }
        var project = new JObject
        {
            ["DeepType"] = type.ToString(),
            ["ModelType"] = type == DeepType.Classification ? "MobileNetV1" : "ResUNet",
            ["OptimizerType"] = "AdamW",
            ["ModelName"] = "page",
            ["ClassesInfos"] = new JArray(new[] { ("A", "#FF0000"), ("B", "#00FF00"), ("C", "#0000FF") }
                .Select(c => new JObject { ["Name"] = c.Item1, ["Color"] = c.Item2 })),
            ["ImageInfos"] = images,
            ["RoiInfos"] = new JArray(),
        };
        edit?.Invoke(project);
        File.WriteAllText(ProjectPath, project.ToString());
        return Reopen();
    }

    /// <summary>Opens the project file again through Home's Project Open.</summary>
    public static DataSetPage Reopen()
    {
        OpenProject(ProjectPath);
        View<DataSetPageView>();
        return new DataSetPage();
    }

    public static void WriteImage(string path, int width, int height, MCvScalar color)
    {
        using var mat = new Mat(height, width, DepthType.Cv8U, 3);
        mat.SetTo(color);
        mat.Save(path);
    }

    public ListRow Row(string name) => List.DataSetListViewModels.Single(r => r.Name == name);

    /// <summary>Selects the image rows in the list as clicks do, the last one becoming current.</summary>
    public void Select(params string[] names)
    {
        var grid = Grid<DataSetImageListView>();
        grid.SelectedItems.Clear();
        foreach (var name in names)
            grid.SelectedItems.Add(Row(name));
        WaitFor(() => true);
    }

    public void SelectClass(string name)
    {
        var grid = Grid<DataSetClassesView>();
        grid.SelectedItem = Classes.DataSetClassesListViewModels.Single(r => r.Name == name);
        WaitFor(() => true);
    }

    public static void KeyOn(Control focus, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        focus.Focus();
        Press(key, modifiers);
    }

    public void KeyOnList(Key key, RawInputModifiers modifiers = RawInputModifiers.None) => KeyOn(Grid<DataSetImageListView>(), key, modifiers);
    public void KeyOnCanvas(Key key, RawInputModifiers modifiers = RawInputModifiers.None) => KeyOn(Canvas, key, modifiers);

    /// <summary>The shell point showing the image pixel (world point) x, y.</summary>
    public Point At(double x, double y) => Canvas.TranslatePoint(Image.ViewRect.MapWorldToPixel(new Vector2d(x, y)), Shell)!.Value;

    public void Click(double x, double y)
    {
        Shell.MouseDown(At(x, y), MouseButton.Left);
        Shell.MouseUp(At(x, y), MouseButton.Left);
        WaitFor(() => true);
    }

    public void Drag(double x0, double y0, double x1, double y1) => DragPoints(At(x0, y0), At(x1, y1));

    public static void DragPoints(Point from, Point to)
    {
        Shell.MouseDown(from, MouseButton.Left);
        Shell.MouseMove((from + to) / 2, RawInputModifiers.LeftMouseButton);
        Shell.MouseMove(to, RawInputModifiers.LeftMouseButton);
        Shell.MouseUp(to, MouseButton.Left);
        WaitFor(() => true);
    }

    /// <summary>Draws a polygon with the polygon tool: a click per point, then one on the first.</summary>
    public void Polygon(params (double X, double Y)[] points)
    {
        foreach (var (x, y) in points.Append(points[0]))
            Click(x, y);
    }

    public List<LabelNode> Shown => Image.DecoratorWorld.ReadOnlyMaskNodes.ToList();
}
