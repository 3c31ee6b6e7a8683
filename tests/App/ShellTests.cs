/*
 * Checks the shell window through the headless app: page switching and highlighting, closing with
 * and without a question, the setting dialog, title-bar dragging and maximising, Ctrl+S and
 * backtick reloading, and the channel key. Each test begins with Start and drives the real window
 * with mouse and key input from the headless platform. It then reads view models resolved from the
 * app, or visuals found in the shell's visual tree. Status messages are checked either through a
 * PropertyChanged listener that records every value or by finding the TextBlock that shows the
 * text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Serilog;
using Serilog.Events;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Avalonia.Infrastructure.Common.Services;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.Views;
using SolviTra.Core.DeepManager.Pages.Setting.Controls.Views;
using SolviTra.Core.DeepManager.Pages.Setting.Dialogs.ViewModels;
using SolviTra.Core.DeepManager.Pages.Test.Controls.Views;
using SolviTra.Core.DeepManager.Pages.Train.Controls.Views;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.DeepManager.Shell.Controls.Views;
using Xunit;
using static SolviTra.Tests.App.AppHarness;

namespace SolviTra.Tests.App;

/// <summary>Issue 6: the shell's jobs through ShellViewModel and the views as App joins them.</summary>
public class ShellTests
{
    /// <summary>
    /// IsEffectivelyVisible is false when any ancestor is hidden, so a page inside a hidden
    /// container counts as not shown even though it is still in the tree.
    /// </summary>
    private static bool Shown<T>() where T : Visual
        => Shell.GetVisualDescendants().OfType<T>().Any(v => v.IsEffectivelyVisible);

    /// <summary>
    /// Presses at from, moves through each point in turn and releases at the last one; moves must
    /// hold at least one point for moves[^1].
    /// </summary>
    private static void Drag(Window window, Point from, params Point[] moves)
    {
        window.MouseDown(from, MouseButton.Left);
        foreach (var to in moves) window.MouseMove(to);
        window.MouseUp(moves[^1], MouseButton.Left);
    }

    [AvaloniaFact]
    public void PageButtons_SwitchAndHighlightThePage_TitleShowsModelAndType()
    {
        Start();
        // The Segmentation start opens the DataSet page, and the title shows the model name and
        // the deep type as separate texts.
        Click(Button<DialogButton>("Segmentation"));
        View<TextBlock>(t => t.Text == "Model: Test Model (ResUNet)");
        View<TextBlock>(t => t.Text == "Segmentation");
        Assert.True(Shown<DataSetPageView>());

        var train = Button<MainMenuButton>("Train");
        Click(train);
        Assert.True(Shown<TrainPageView>());
        Assert.False(Shown<DataSetPageView>());
        // The chosen menu button gets the "selected" class and a bold font, and the previously
        // chosen DataSet button loses the class.
        Assert.Contains("selected", train.Classes);
        Assert.Equal(FontWeight.Bold, train.TextFontWeight);
        Assert.DoesNotContain("selected", Button<MainMenuButton>("DataSet").Classes);

        Click(Button<MainMenuButton>("Test"));
        Assert.True(Shown<TestPageView>());
        Assert.False(Shown<TrainPageView>());
    }

    [AvaloniaFact]
    public void Close_AsksFirst_CancelKeepsTheWindowAndTheLog_ExitCloses()
    {
        Start();
        // Close asks first; Choose answers the dialog by button text, and Cancel keeps both the
        // window and the Serilog logger running.
        Click(Button<MediumIconButton>("Close"));
        Choose("Cancel");
        Assert.True(Shell.IsVisible);
        Assert.True(Log.IsEnabled(LogEventLevel.Information));

        Click(Button<MediumIconButton>("Close"));
        Choose("Exit");
        WaitFor(() => !Shell.IsVisible);
    }

    [AvaloniaFact]
    public void TerminationRequest_ClosesWithoutAsking()
    {
        Start();
        // A termination request closes without a dialog and leaves no harness window open.
        Resolve<IAppTerminationService>().RequestTermination();
        WaitFor(() => !Shell.IsVisible);
        Assert.Empty(AppHarness.Windows);
    }

    [AvaloniaFact]
    public void Setting_OpensOverTheShell_TrainDataDragMovesTheDialog_CloseButtonCloses()
    {
        Start();
        Click(Button<MediumIconButton>("Setting"));
        // The setting dialog is owned by the shell, and its Content is the view model itself.
        var dialog = Dialog();
        Assert.Same(Shell, dialog.Owner);
        Assert.IsType<SettingDialogViewModel>(dialog.Content);
        View<SettingGeneralView>();
        // Tab index 1 holds the train-data view, which the drag below starts on.
        View<TabControl>().SelectedIndex = 1;
        var trainData = View<SettingTrainDataView>();

        var (shellAt, dialogAt) = (Shell.Position, dialog.Position);
        var from = trainData.TranslatePoint(new Point(40, 40), dialog)!.Value;
        // The pointer moves in two steps totalling (30, 20), and the dialog moves by exactly that
        // while the shell stays put.
        Drag(dialog, from, from + new Point(15, 10), from + new Point(30, 20));
        Assert.Equal(dialogAt + new PixelPoint(30, 20), dialog.Position);
        Assert.Equal(shellAt, Shell.Position);

        // The dialog contains a single MediumIconButton, its close button.
        Click(dialog.GetVisualDescendants().OfType<MediumIconButton>().Single());
        WaitFor(() => !dialog.IsVisible);
        Assert.True(Shell.IsVisible);
    }

    [AvaloniaFact]
    public void TitleBar_DragMovesByThePointerDistance_UnmaximisingWithTheRightButton_DoubleClickMaximises()
    {
        Start();
        var titleBar = Vm<TitleBarView, TitleBarViewModel>();
        // The maximise button is found by its command, because its icon and tooltip change with
        // the window state.
        var maximise = View<MediumIconButton>(b => b.Command == titleBar.MaximizeOrNormalCommand);
        Click(maximise);
        Assert.Equal(WindowState.Maximized, Shell.WindowState);
        Assert.Equal(("mdi-window-restore", "Restore"), (maximise.IconValue, titleBar.ToolTipText));

        var start = Shell.Position;
        // Dragging from (200, 15) to (260, 12) moves the maximised window back to Normal, offset
        // by (60, -3), and the button returns to the maximise icon.
        Drag(Shell, new Point(200, 15), new Point(230, 15), new Point(260, 12));
        Assert.Equal(start + new PixelPoint(60, -3), Shell.Position);
        Assert.Equal(WindowState.Normal, Shell.WindowState);
        Assert.Equal(("mdi-window-maximize", "Maximize"), (maximise.IconValue, titleBar.ToolTipText));

        // Two clicks at one title-bar point make a double-click, which maximises again.
        for (int i = 0; i < 2; i++)
        {
            Shell.MouseDown(new Point(200, 15), MouseButton.Left);
            Shell.MouseUp(new Point(200, 15), MouseButton.Left);
        }
        Assert.Equal(WindowState.Maximized, Shell.WindowState);
        Click(Button<MediumIconButton>("Minimize"));
        Assert.Equal(WindowState.Minimized, Shell.WindowState);
    }

    [AvaloniaFact]
    public void CtrlS_SavesWithStatusMessages_BacktickReloadsTheSavedProjectOnlyAfterOpen()
    {
        Start();
        var status = Resolve<StatusLeftBarViewModel>();
        var messages = new List<string>();
        // The listener records every StatusBarMessage, so transient messages that a later read of
        // the property would miss are still caught.
        status.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(status.StatusBarMessage)) lock (messages) messages.Add(status.StatusBarMessage); };
        MakeProject("p");
        Assert.Contains("Project 저장중...", messages);
        Assert.Contains("Label Image 업데이트 완료 (p0.label)", messages);
        // The status bar shows the shortcut that triggered the save.
        View<TextBlock>(t => t.Text == "Ctrl + S" && t.FindAncestorOfType<StatusLeftBarView>() != null);
        View<TextBlock>(t => t.Text == "Project 저장 완료");

        var project = Resolve<ProjectInfo>();
        project.ModelName = "changed";
        // Oem3 is the backtick key; it asks before reloading, so Cancel keeps the unsaved model
        // name and Open brings back the saved "p".
        Press(Key.Oem3);
        Choose("Cancel");
        Assert.Equal("changed", project.ModelName);
        Press(Key.Oem3);
        Choose("Open");
        Assert.Equal("p", project.ModelName);
        View<TextBlock>(t => t.Text == "마지막 저장된 프로젝트 열기 완료");
    }

    [AvaloniaFact]
    public void ChannelKey_PressedTwice_ShowsTheChannelThenAllAgain()
    {
        Start();
        MakeProject("p");
        // An image has to be selected before the channel key has something to change.
        View<DataGrid>(g => g.FindAncestorOfType<DataSetImageListView>() != null).SelectedIndex = 0;
        var status = Resolve<StatusLeftBarViewModel>();

        // The first F1 shows the red channel and the second returns to all channels, each reported
        // in the status bar.
        Press(Key.F1);
        Assert.Equal("Image View Change (Red)", status.StatusBarMessage);
        Press(Key.F1);
        Assert.Equal("Image View Change (All)", status.StatusBarMessage);
    }
}
