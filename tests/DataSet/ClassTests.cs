/*
 * Tests of the data set page's classes panel, run on the headless app with the project
 * DataSetPage.Open writes, whose classes are A, B and C. Each test acts as a user would, by
 * buttons, grid cells and keys, or sets a row's properties by reflection as its bindings would. It
 * then compares the project's class list, the class name of each image's label, and the rows of
 * the classes and groups panels. The class list always begins with the page's own "-" entry, which
 * the classes panel leaves out.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Newtonsoft.Json.Linq;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;
using Avalonia.Media;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using Xunit;
using static SolviTra.Tests.App.AppHarness;
using static SolviTra.Tests.DataSet.DataSetPage;

namespace SolviTra.Tests.DataSet;

/// <summary>Issue 9, the classes panel: jobs J9-J12 and the rule that labels stay on their class.</summary>
public class ClassTests
{
    /// <summary>
    /// Class names in project order, the leading "-" included.
    /// </summary>
    private static string[] ClassNames(DataSetPage page) => page.Project.ClassesInfoList.ReadOnlyInfos.Select(c => c.Name).ToArray();

    /// <summary>
    /// Only each image's first label counts. Images are sorted by file name, so positions follow
    /// a.png, b.png and so on. Ids are named through the static i2s table, so a label keeps its
    /// name only if ids follow the classes when they move.
    /// </summary>
    private static string[] LabelClasses(DataSetPage page) => page.Project.ImageInfoList.ReadOnlyInfos
        .OrderBy(i => i.FileName).Select(i => ClassInfoList.i2s[i.LabelInfos[0].Class]).ToArray();

    [AvaloniaFact]
    public void UpDownAndRemove_KeepEveryLabelOnItsClass_AndTheFirstClassBelowTheDash()
    {
        // Ids 0, 1, 2 and 1 give a.png to d.png the labels A, B, C and B.
        var page = Open(DeepType.Segmentation, count: 4, classes: [0, 1, 2, 1]);
        Assert.Equal(["A", "B", "C", "B"], LabelClasses(page));

        page.SelectClass("C");
        Click(Button<MediumIconButton>("Class Up"));
        // C moves above B, yet every label keeps its name, so the ids moved with the class.
        Assert.Equal(["-", "A", "C", "B"], ClassNames(page));
        Assert.Equal(["A", "B", "C", "B"], LabelClasses(page));
        Assert.Equal(["A", "C", "B"], page.Classes.DataSetClassesListViewModels.Select(r => r.Name));

        page.SelectClass("A");
        // A is already first below the dash, so Up leaves the order unchanged.
        Click(Button<MediumIconButton>("Class Up"));
        Assert.Equal(["-", "A", "C", "B"], ClassNames(page));
        Click(Button<MediumIconButton>("Class Down"));
        Assert.Equal(["-", "C", "A", "B"], ClassNames(page));
        Assert.Equal(["A", "B", "C", "B"], LabelClasses(page));

        page.SelectClass("A");
        Click(Button<MediumIconButton>("Class Remove"));
        Assert.Equal(["-", "C", "B"], ClassNames(page));
        // The removed class's one label becomes "-", and the others keep their names.
        Assert.Equal(["-", "B", "C", "B"], LabelClasses(page));
        Assert.Equal(["C", "B"], page.Groups.ClassesInfoListGroupViewModels.Select(r => r.Name));
        // Counts of labels per class: C has c.png, and B has b.png and d.png.
        Assert.Equal(["1", "2"], page.Classes.DataSetClassesListViewModels.Select(r => r.Labels));
    }

    [AvaloniaFact]
    public void AddedClassGetsRows_RenameAndRecolourInTheRowReachTheProjectAndTheGroups()
    {
        // a.png is labelled A and b.png is labelled C.
        var page = Open(DeepType.Segmentation, count: 2, classes: [0, 2]);
        Click(Button<MediumIconButton>("Class Add"));
        var added = page.Project.ClassesInfoList.ReadOnlyInfos.Last();
        Assert.Equal("Test1", added.Name);
        // A new class gets an upper-case #RRGGBB colour.
        Assert.Matches("^#[0-9A-F]{6}$", added.Color);
        Assert.Equal("Test1", page.Groups.ClassesInfoListGroupViewModels.Last().Name);

        // As the name cell and the colour picker write the row.
        var row = page.Classes.DataSetClassesListViewModels.Single(r => r.Name == "A");
        // Reflection sets the values through the properties' setters, so their change handling
        // runs as it does for a cell edit.
        row.GetType().GetProperty("Name")!.SetValue(row, "Apple");
        row.GetType().GetProperty("Color")!.SetValue(row, Color.Parse("#FFA500"));
        Assert.Equal(["-", "Apple", "B", "C", "Test1"], ClassNames(page));
        Assert.Equal(["Apple", "C"], LabelClasses(page));
        Assert.Equal("#FFA500", ClassInfoList.i2ColorS[0]);
        var group = page.Groups.ClassesInfoListGroupViewModels.First();
        Assert.Equal(("Apple", "#FFA500"), (group.Name, group.Color));

        // Refreshing the counts writes the rows back, in the same form.
        page.Select("b.png");
        // Digit 1 gives b.png the first class, so Apple then holds both images' labels and the
        // colour must survive the recount.
        page.KeyOnList(global::Avalonia.Input.Key.D1);
        Assert.Equal("#FFA500", ClassInfoList.i2ColorS[0]);
        Assert.Equal("2", row.Labels);
    }

    [AvaloniaFact]
    public void TypingANameInTheClassCell_KeepsTheShortcutLettersForTheCell()
    {
        var page = Open(DeepType.Segmentation, count: 1);
        var grid = Grid<DataSetClassesView>();
        grid.SelectedItem = page.Classes.DataSetClassesListViewModels.Single(r => r.Name == "A");
        // The second column is the name cell that the edit opens.
        grid.CurrentColumn = grid.Columns[1];
        grid.BeginEdit();
        // Lets the dispatcher run once so the editing TextBox exists before it is looked up.
        WaitFor(() => true);
        var cell = View<TextBox>(t => t.FindAncestorOfType<DataGrid>() == grid);
        cell.Focus();
        cell.Text = "";
        // Each letter goes as press, text input and release, as a keyboard delivers it. R and the
        // other letters are tool shortcuts on this page.
        foreach (var (key, text) in new[] { (Key.P, "P"), (Key.E, "e"), (Key.R, "r"), (Key.T, "t") })
        {
            Shell.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, text);
            Shell.KeyTextInput(text);
            Shell.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, text);
        }
        // None of the drawing tools was switched on while typing in the cell.
        Assert.False(page.TopBar.OnAddPolygon || page.TopBar.OnAddRect || page.TopBar.OnAddEllipse || page.TopBar.OnTestedLabel);
        Press(Key.Enter);
        Assert.Equal(["-", "Pert", "B", "C"], ClassNames(page));

        // Out of the cell the letters are shortcuts again.
        Press(Key.R);
        Assert.True(page.TopBar.OnAddRect);
    }

    [AvaloniaFact]
    public void LabelRowsAfterARename_LeaveOutTheDashLabel_KeepItHidden_AndDroppedRowsLetGo()
    {
        // a.png gets a second label of class -1 besides its A label. Only one label row is
        // expected, so the dash label is not listed.
        var page = Open(DeepType.Segmentation, count: 2, classes: [0, 2],
            edit: project => ((JArray)project["ImageInfos"]![0]!["LabelInfos"]!).Add(new JObject { ["Class"] = -1 }));
        page.Select("a.png");
        var old = Assert.Single(page.Labels.DataSetLabelInfomationListViewModels);
        var label = old.LabelInfo;
        // Hides the label as the row's check box does: the value first, then the command.
        old.View = false;
        old.ViewChangedCommand.Execute(false);

        var row = page.Classes.DataSetClassesListViewModels.Single(r => r.Name == "A");
        // The rename rebuilds the label rows, and the new row keeps the hidden state.
        row.GetType().GetProperty("Name")!.SetValue(row, "Apple");
        var renamed = Assert.Single(page.Labels.DataSetLabelInfomationListViewModels);
        Assert.Equal(("Apple", false), (renamed.Name, renamed.View));

        // Only the shown row follows its label: not the one the rename dropped, nor this one once
        // another image is shown.
        label.View = true;
        Assert.Equal((true, false), (renamed.View, old.View));
        page.Select("b.png");
        // Once b.png is shown, the row built for a.png stops following the label.
        label.View = false;
        Assert.True(renamed.View);
    }
}
