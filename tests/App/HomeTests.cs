/*
 * Drives the home page through the headless app harness: each test calls Start, clicks buttons by
 * their text, and then checks the shell's current view model, the shared ProjectInfo and the files
 * on disk. The first test runs each start button, checks the page and title it opens, adds a
 * class, saves with Ctrl+S and reloads, so the class and deep type are shown to survive. The
 * second opens a project queued in Picks and checks its classes, images and labels. The third
 * fills the recent-projects grid, opens a row by double-tap and reads the list back through a
 * fresh BackupData.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;
using SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Home.Controls.Views;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.DeepManager.Shell.Controls.Views;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.NN.Nets;
using Xunit;
using static SolviTra.Tests.App.AppHarness;

namespace SolviTra.Tests.App;

/// <summary>Issue 7: the home page's starts, Project Open and the recent projects.</summary>
public class HomeTests
{
    /// <summary>
    /// Each row gives the start button's text, the deep type it must set and the model name the
    /// title must show.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("Classification", DeepType.Classification, "Test Model (AlexNet)")]
    [InlineData("Segmentation", DeepType.Segmentation, "Test Model (ResUNet)")]
    [InlineData("Object Detection", DeepType.Detection, "Test Model")]
    public void EachStart_OpensItsProjectOnTheDataSetPage_ThatTakesClassesAndReopens(string start, DeepType deepType, string modelName)
    {
        Start();
        Click(Button<DialogButton>(start));

        var main = Vm<MainWindowView, MainWindowViewModel>();
        Assert.Same(main, ShellVm.CurrentViewModel);
        View<DataSetPageView>();
        Assert.Equal(deepType, ProjectInfo.EDeepType);
        Assert.Equal(deepType.ToString(), main.DeepType);
        Assert.Equal("Model: " + modelName, main.ModelName);
        // Only the classification start saves its project (to its Windows-style path, a plain
        // file name here) and reads it back.
        Assert.Equal(deepType == DeepType.Classification, File.Exists(@"D:\new_Classification.json"));

        var project = main.ProjectInfo;
        project.ClassesInfoList.Add(new ClassInfo { Name = "cat", Color = "#FF0000" });
        // s2i maps a class name to its index without counting the "-" entry that ReadOnlyInfos
        // lists first, so "cat" is 0 here and second in the list below.
        Assert.Equal(0, ClassInfoList.s2i["cat"]);
        SaveWithCtrlS();
        ProjectInfo.EDeepType = DeepType.Invalid;
        Assert.True(project.Load(project.LoadedProjectPath));
        Assert.Equal(deepType, ProjectInfo.EDeepType);
        Assert.Equal(["-", "cat"], project.ClassesInfoList.ReadOnlyInfos.Select(c => c.Name));

        // Another start and its save leave the project saved before as it was.
        var saved = project.LoadedProjectPath;
        // A new start gives the project a new LoadedProjectPath, so the second save writes
        // elsewhere and the earlier file still holds "cat".
        Click(Button<MediumIconButton>("Home"));
        Click(Button<DialogButton>(start));
        SaveWithCtrlS();
        Assert.NotEqual(saved, project.LoadedProjectPath);
        Assert.Contains("\"cat\"", File.ReadAllText(saved));
    }

    [AvaloniaFact]
    public void ProjectOpen_BringsBackClassesImagesAndLabels_CancelChangesNothing()
    {
        Start();
        // The checks below rely on this file: model name "two classes", Classification, classes
        // cat and dog, three images and one label.
        var path = MakeProject("two classes");
        Click(Button<MediumIconButton>("Home"));
        Click(Button<DialogButton>("Segmentation"));
        // The same ProjectInfo instance is read after Project Open, so opening fills this object
        // in place.
        var project = Resolve<ProjectInfo>();
        Click(Button<MediumIconButton>("Home"));

        // No path is queued in Picks here, so this Project Open leaves the segmentation project
        // and the home page as they were.
        Click(Button<DialogButton>("Project Open"));
        Assert.Equal("Test Model (ResUNet)", project.ModelName);
        Assert.IsType<HomePageViewModel>(ShellVm.CurrentViewModel);

        // Each Project Open takes one queued entry from Picks as the file the picker returns.
        Picks.Enqueue([path]);
        Click(Button<DialogButton>("Project Open"));
        // Opening finishes asynchronously, so the page switch is awaited before the project is
        // read.
        WaitFor(() => ShellVm.CurrentViewModel is MainWindowViewModel);
        Assert.Equal("two classes", project.ModelName);
        Assert.Equal(DeepType.Classification, ProjectInfo.EDeepType);
        Assert.Equal(["-", "cat", "dog"], project.ClassesInfoList.ReadOnlyInfos.Select(c => c.Name));
        Assert.Equal(3, project.ImageInfoList.Count);
        // Exactly one image has a first label whose class is not -1, and that image holds a single
        // label.
        var label = Assert.Single(project.ImageInfoList.ReadOnlyInfos.Single(i => i.LabelInfos[0].Class != -1).LabelInfos);
        Assert.Equal(1, label.Class);
        Assert.Equal(new Vector2d(10, 8), label.LabelNode.Position);
        Assert.Equal(path, Resolve<BackupData>().LastLoadingProjectPath);
    }

    [AvaloniaFact]
    public void RecentList_StaysFilledAfterOpensAndASave_OpensOnDoubleTap_AndOutlivesARestart()
    {
        Start();
        var a = MakeProject("a");
        var b = MakeProject("b");
        // Opening a and then b puts b ahead of a in the recent list.
        foreach (var path in new[] { a, b })
        {
            Click(Button<MediumIconButton>("Home"));
            Picks.Enqueue([path]);
            Click(Button<DialogButton>("Project Open"));
            WaitFor(() => ShellVm.CurrentViewModel is MainWindowViewModel);
        }
        Press(Key.S, RawInputModifiers.Control);
        Click(Button<MediumIconButton>("Home"));

        // The grid is picked by its HomeRecentProjectView ancestor, because other DataGrids exist
        // in the shell.
        var grid = View<DataGrid>(g => g.FindAncestorOfType<HomeRecentProjectView>() != null);
        WaitFor(() => grid.GetVisualDescendants().OfType<DataGridRow>().Count() == 2);
        var rows = grid.GetVisualDescendants().OfType<DataGridRow>().OrderBy(r => r.Index).ToList();
        // The row's DataContext is read through dynamic; ProjectName is compared with the paths
        // MakeProject returned.
        Assert.Equal([b, a], rows.Select(r => ((dynamic)r.DataContext!).ProjectName as string));

        // Double-tapping the second row opens project a.
        var point = rows[1].TranslatePoint(new Point(20, rows[1].Bounds.Height / 2), Shell)!.Value;
        // Two down-up pairs at one point make a double-tap.
        for (int i = 0; i < 2; i++)
        {
            Shell.MouseDown(point, MouseButton.Left);
            Shell.MouseUp(point, MouseButton.Left);
        }
        WaitFor(() => ShellVm.CurrentViewModel is MainWindowViewModel);
        Assert.Equal("a", Resolve<ProjectInfo>().ModelName);

        // A fresh BackupData loads from disk as a restarted app would; opening a last moved it
        // ahead of b.
        var restarted = new BackupData();
        Assert.True(restarted.Load());
        Assert.Equal([a, b], restarted.RecentProjectSimpleInfos.Select(r => r.LoadedProjectPath));
        Assert.Equal(Path.GetDirectoryName(a), restarted.LastLoadingDirPath);
        Assert.All(restarted.RecentProjectSimpleInfos, r => Assert.Equal("Classification", r.DeepType));
    }
}
