/*
 * Tests of the data set page's image list, train groups and collection, run on the headless app.
 * Each test opens a project written by DataSetPage.Open. It queues answers for file dialogs in
 * Picks, clicks buttons by their labels and presses keys on the list. It then checks the list
 * rows, the project's ImageInfoList and the files on disk. Names sorts the listed names, so the
 * order in which images arrive does not matter.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Newtonsoft.Json.Linq;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Tests.App;
using Xunit;
using static SolviTra.Tests.App.AppHarness;
using static SolviTra.Tests.DataSet.DataSetPage;

namespace SolviTra.Tests.DataSet;

/// <summary>Issue 9, the image list and groups: jobs J0-J8, J13, J24 and J26.</summary>
public class ImageListTests
{
    private static string[] Names(DataSetPage page) => page.List.DataSetListViewModels.Select(r => r.Name).OrderBy(n => n).ToArray();

    /// <summary>
    /// Builds a drop item without a real storage provider. DispatchProxy makes a T whose calls go
    /// to LocalItem, and LocalItem is given only the file URI. It serves for both files and
    /// folders.
    /// </summary>
    private static IStorageItem Item<T>(string path) where T : IStorageItem
    {
        var item = DispatchProxy.Create<T, AppHarness.LocalItem>();
        ((AppHarness.LocalItem)(object)item).Uri = new Uri(path);
        return item;
    }

    [AvaloniaFact]
    public void ImagesComeByTheDialogTheFolderAndADrop_WithoutTheProgramsOwnFiles_AndGoByButtonAndSpace()
    {
        var page = Open(DeepType.Classification, count: 2);
        Assert.Equal(["a.png", "b.png"], Names(page));
        Assert.Equal(["A", "B", "C"], page.Classes.DataSetClassesListViewModels.Select(r => r.Name));
        Assert.Equal(["A", "B", "C"], page.Groups.ClassesInfoListGroupViewModels.Select(r => r.Name));

        WriteImage(PathOf("c.png"), 30, 30, new MCvScalar(1, 2, 3));
        // The next dialog answers with c.png alone.
        Picks.Enqueue([PathOf("c.png")]);
        Click(Button<MediumIconButton>("Image Load"));
        WaitFor(() => page.List.DataSetListViewModels.Count == 3);

        // A folder is searched with its subfolders; masks and tested results written next to
        // the images are not images of the data set.
        var folder = Path.Combine(Dir, "more");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        // Four files are written, but only d.png and sub/e.jpg are expected, taking the count from
        // 3 to 5. The mask and the tested result beside them are left out.
        foreach (var name in new[] { "d.png", "sub/e.jpg", "d.label.png", "d_tested(ProbabilityMap).png" })
            WriteImage(Path.Combine(folder, name), 20, 10, new MCvScalar(9, 9, 9));
        Picks.Enqueue([folder]);
        Click(Button<MediumIconButton>("Folder Load"));
        WaitFor(() => page.List.DataSetListViewModels.Count == 5);

        var dropped = Path.Combine(Dir, "dropped");
        Directory.CreateDirectory(dropped);
        WriteImage(Path.Combine(dropped, "g.png"), 8, 8, default);
        WriteImage(Path.Combine(dropped, "g.label.png"), 8, 8, default);
        WriteImage(PathOf("f.png"), 8, 8, default);
        // The drop carries one file and one folder. From the folder, g.png is expected but not
        // g.label.png, so the count goes from 5 to 7.
        var transfer = new DataTransfer();
        transfer.Add(DataTransferItem.CreateFile(Item<IStorageFile>(PathOf("f.png"))));
        transfer.Add(DataTransferItem.CreateFile(Item<IStorageFolder>(dropped)));
        var grid = Grid<DataSetImageListView>();
        // Raises the Drop event on the grid directly, with no pointer gesture.
        grid.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, transfer, grid, new Point(5, 5), KeyModifiers.None));
        WaitFor(() => page.List.DataSetListViewModels.Count == 7);
        Assert.Equal(["a.png", "b.png", "c.png", "d.png", "e.jpg", "f.png", "g.png"], Names(page));

        page.Select("a.png", "b.png");
        // The button removes a and b, and Space then removes c. a.png is still on disk, so removal
        // leaves files in place.
        Click(Button<MediumIconButton>("Image Delete"));
        page.Select("c.png");
        page.KeyOnList(Key.Space);
        Assert.Equal(["d.png", "e.jpg", "f.png", "g.png"], Names(page));
        Assert.Equal(4, page.Project.ImageInfoList.Count);
        Assert.True(File.Exists(PathOf("a.png")));
    }

    [AvaloniaFact]
    public void SelectedImageShows_DigitsAndClassRowsSetItsClass_CtrlKeysItsGroup_AutoSplitShuffles()
    {
        // All five images, each labelled "-".
        var page = Open(DeepType.Classification);
        page.Select("d.png");
        // The shown image spans the file's own size, 24 by 36 for d.png. A "-" label draws no
        // mask.
        var bound = Assert.Single(page.Image.DecoratorWorld.ReadOnlyImageNodes).GlobalBound;
        Assert.Equal((0, 0, 24, 36), (bound.X, bound.Y, bound.Width, bound.Height));
        Assert.Empty(page.Shown);

        // Digits count from 1, so 2 is the second class, B.
        page.KeyOnList(Key.D2);
        Assert.Equal("B", page.Row("d.png").Labels);
        Assert.Single(page.Shown);
        Assert.Equal("1", page.Classes.DataSetClassesListViewModels.Single(r => r.Name == "B").Labels);
        // 1 then 3: there is no class 13, so the 3 counts alone.
        page.KeyOnList(Key.D1);
        page.KeyOnList(Key.D3);
        Assert.Equal("C", page.Row("d.png").Labels);
        // Picking a class row also sets the selected image's class.
        page.SelectClass("A");
        Assert.Equal("A", page.Row("d.png").Labels);
        Assert.Equal("1", Assert.Single(page.Labels.DataSetLabelInfomationListViewModels).Index);

        page.Select("a.png", "b.png");
        // Ctrl with T, V or E sets the group of every selected row.
        foreach (var (key, group) in new[] { (Key.T, "TrainSet"), (Key.V, "ValidSet"), (Key.E, "TestSet") })
        {
            page.KeyOnList(key, RawInputModifiers.Control);
            Assert.Equal([group, group], new[] { "a.png", "b.png" }.Select(n => page.Row(n).Group));
        }

        // All five of class A: one goes to validation, one to test, three to training, drawn at
        // random each time.
        page.Select(Sizes.Select(s => s.Name).ToArray());
        page.KeyOnList(Key.D1);
        var validated = new HashSet<string>();
        // Twenty splits. The test fails only if the same image went to validation every time.
        for (var i = 0; i < 20; i++)
        {
            Click(Button<MediumIconButton>("Auto Split"));
            validated.Add(page.List.DataSetListViewModels.Single(r => r.Group == "ValidSet").Name);
        }
        Assert.True(validated.Count > 1, "the split is the same every time");
        var a = page.Groups.ClassesInfoListGroupViewModels.Single(r => r.Name == "A");
        // Of five images, 3, 1 and 1 are 60%, 20% and 20%.
        Assert.Equal(("3(60%)", "1(20%)", "1(20%)"), (a.TrainSet, a.ValidSet, a.TestSet));
    }

    [AvaloniaFact]
    public void CollectMovesImagesIntoClassAndGroupFolders_BacktickReloadsTheSavedProject()
    {
        // Each image gets its class by id and its group, in file order.
        var page = Open(DeepType.Classification, classes: [0, 1, 2, 0, 1], groups: ["TrainSet", "ValidSet", "TestSet", "TrainSet", "-"]);

        // Images are expected under project_DataSet, in a folder per class and inside it a folder
        // per group. An image in group "-" goes to a "-" folder.
        Click(Button<MediumIconButton>("Collect Image"));
        var collected = Path.Combine(Dir, "project_DataSet");
        WaitFor(() => page.Project.ImageInfoList.ReadOnlyInfos.All(i => i.FullPath.StartsWith(collected)));
        foreach (var path in new[] { "A/TrainSet/a.png", "B/ValidSet/b.png", "C/TestSet/c.png", "A/TrainSet/d.png", "B/-/e.jpg" })
            Assert.True(File.Exists(Path.Combine(collected, path)), path);
        // The original is gone, so collecting moves files and does not copy them.
        Assert.False(File.Exists(PathOf("a.png")));
        // The collect also saves the project file with the new paths.
        WaitFor(() => File.ReadAllText(ProjectPath).Contains("project_DataSet"));
        Assert.Equal(Path.Combine(collected, "A/TrainSet/a.png"), page.Row("a.png").FullPath);
        // The moved images can still be edited.
        page.Select("e.jpg");
        page.KeyOnList(Key.E, RawInputModifiers.Control);
        Assert.Equal("TestSet", page.Row("e.jpg").Group);

        // Backtick brings back what was saved, here by the collect: the class added since is gone.
        Click(Button<MediumIconButton>("Class Add"));
        Assert.Equal(5, page.Project.ClassesInfoList.Count);
        // Oem3 is the backtick key. The prompt is answered with Open, and the project is read back
        // from the file. The added class goes, and the Ctrl+E group change made after the save is
        // undone.
        Press(Key.Oem3);
        Choose("Open");
        WaitFor(() => page.Project.ClassesInfoList.Count == 4);
        Assert.Equal(Path.Combine(collected, "B/-/e.jpg"), page.Row("e.jpg").FullPath);
        Assert.Equal("-", page.Row("e.jpg").Group);
    }

    [AvaloniaFact]
    public void CollectKeepsImagesOfOneNameFromSeveralFolders()
    {
        // Nine images of one name, moved at once, each into a name of its own.
        var page = Open(DeepType.Classification, count: 1, classes: [0], groups: ["TrainSet"], edit: project =>
        {
            // Eight more images named a.png, 10 to 17 pixels wide, sit in folders of their own.
            // With data/a.png, 40 wide, nine images of class A and TrainSet all aim at the same
            // target name.
            foreach (var width in Enumerable.Range(10, 8))
            {
                var other = Path.Combine(Dir, $"other{width}", "a.png");
                Directory.CreateDirectory(Path.GetDirectoryName(other)!);
                WriteImage(other, width, 10, default);
                ((JArray)project["ImageInfos"]!).Add(new JObject { ["FullPath"] = other, ["TrainGroup"] = "TrainSet", ["LabelInfos"] = new JArray(new JObject { ["Class"] = 0 }) });
            }
        });

        Click(Button<MediumIconButton>("Collect Image"));
        WaitFor(() => File.ReadAllText(ProjectPath).Contains("project_DataSet"));
        var paths = page.Project.ImageInfoList.ReadOnlyInfos.Select(i => i.FullPath).ToArray();
        Assert.All(paths, path => Assert.Contains("project_DataSet", path));
        // No two images ended up at one path.
        Assert.Equal(9, paths.Distinct().Count());
        // Reading back every width shows that no file overwrote another.
        Assert.Equal([.. Enumerable.Range(10, 8), 40], paths.Select(path => { using var mat = new Mat(path, ImreadModes.Unchanged); return mat.Width; }).Order());

        // Collected again, both images stay where they are.
        var saved = File.GetLastWriteTimeUtc(ProjectPath);
        Click(Button<MediumIconButton>("Collect Image"));
        // Waits for a new save, so the comparison sees the second collect's result.
        WaitFor(() => File.GetLastWriteTimeUtc(ProjectPath) != saved);
        Assert.Equal(paths, page.Project.ImageInfoList.ReadOnlyInfos.Select(i => i.FullPath));
    }
}
