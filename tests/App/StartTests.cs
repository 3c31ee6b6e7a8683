/*
 * Covers the app's start and the shared pieces it uses: the splash warm-up and home panels, the
 * first-run language files and developer account, the selection dialog, and the converters that
 * turn Avalonia events into the app's own Inputs and ViewModelEventArgs types. The first two tests
 * go through Start and the shell's dialog service. The converter test builds its own window with a
 * bordered target and records each converted event in a list. It then checks positions, keys,
 * selection items and dropped files from that list.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.ViewModels;
using SolviTra.Core.Authorization;
using SolviTra.Core.Authorization.Services;
using SolviTra.Core.DeepManager.Pages.Home.Controls.Views;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Infrastructure;
using Xunit;
using static SolviTra.Tests.App.AppHarness;
using Inputs = SolviTra.Avalonia.Infrastructure.Common.Inputs;
using ViewModelEventArgs = SolviTra.Avalonia.Infrastructure.Common.ViewModelEventArgs;

namespace SolviTra.Tests.App;

/// <summary>Issue 5: the start, and the maker's dialog, converters and account store it uses.</summary>
public class StartTests
{
    [AvaloniaFact]
    public void Start_SplashWarmsUpThenHomePageShowsItsPanels_FirstRunWritesLanguageAndAccount()
    {
        // The splash view model is resolved before Start, so the same instance can be read after
        // warm-up.
        var splash = Resolve<SplashViewModel>();
        Start();

        Assert.Equal(100, splash.CurrentProgressPercent);
        View<HomeStartView>();
        View<HomeRecentProjectView>();
        View<HomeSampleView>();
        var pathConfig = Resolve<PathConfig>();
        // Localisation files have to exist in the configured folder once the first run is over.
        Assert.NotEmpty(Directory.GetFiles(pathConfig.LocalizationPath));
        // A second service reads the developer account the App saved.
        var accounts = new AuthorizationFromJsonService(pathConfig);
        Assert.True(accounts.Contains(IAuthorizationService.DeveloperID));
        Assert.False(accounts.Login(IAuthorizationService.DeveloperID, "wrong"));
        Assert.True(accounts.Login(IAuthorizationService.DeveloperID, IAuthorizationService.DeveloperPassword));
    }

    [AvaloniaFact]
    public void SelectionBox_ShowsItsMessage_AndReturnsTheChosenText()
    {
        Start();
        // Show returns a task; each selection has a text and an icon, and the chosen text comes
        // back in OutputMap["Selected"].
        var result = ShellVm.DialogService.Show(typeof(SelectionBoxViewModel), new Dictionary<string, object>
        {
            { "Title", "Title" },
            { "Message", "Pick one" },
            { "Selections", new List<SelectionBoxViewModel.SelectionShape> { new() { Text = "A", IconValue = "mdi-home" }, new() { Text = "B", IconValue = "fa-solid fa-ban" } } },
        });
        View<TextBlock>(t => t.Text == "Pick one");
        Choose("B");
        // The dialog completes asynchronously after the click, so Result is only read once the
        // task is done.
        WaitFor(() => result.IsCompleted);
        Assert.Equal(IDialogResult.ResultType.OK, result.Result.Type);
        Assert.Equal("B", result.Result.OutputMap["Selected"]);
    }

    [AvaloniaFact]
    public void Converters_FillTheInputsTypes()
    {
        // The 100x50 target sits at margin (20, 10) in the top-left of a 200x100 window, so window
        // point (30, 15) is local (10, 5).
        var target = new Border
        {
            Background = Brushes.Gray, Width = 100, Height = 50, Margin = new Thickness(20, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        };
        var window = new Window { Width = 200, Height = 100, Content = target };
        window.Show();
        var input = new AvaloniaInputEventArgsConverter();
        // Every converter is called with object as the target type and the invariant culture.
        object? Convert(IValueConverter converter, object e) => converter.Convert(e, typeof(object), null, CultureInfo.InvariantCulture);
        var seen = new List<object?>();
        target.PointerPressed += (_, e) => seen.Add(Convert(input, e));
        target.PointerReleased += (_, e) => seen.Add(Convert(input, e));
        target.DoubleTapped += (_, e) => seen.Add(Convert(new DoubleTappedEventArgsConverter(), e));
        window.KeyDown += (_, e) => seen.Add(Convert(input, e));

        // Press, release and press at one point give one double-tap, with the pointer still held
        // for the move.
        window.MouseDown(new Point(30, 15), MouseButton.Left);
        window.MouseUp(new Point(30, 15), MouseButton.Left);
        window.MouseDown(new Point(30, 15), MouseButton.Left);
        // PointerMoved is attached only now, so the single move is the last PointerEventArgs:
        // local (30, 15), from window (50, 25) minus the (20, 10) margin.
        target.PointerMoved += (_, e) => seen.Add(Convert(input, e));
        window.MouseMove(new Point(50, 25));
        // D1 comes through as Inputs.Key.D1, while F5 comes out as Inputs.Key.None.
        window.KeyPress(Key.D1, RawInputModifiers.None, PhysicalKey.Digit1, "1");
        window.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);

        var pressed = Assert.IsType<Inputs.PointerPressedEventArgs>(seen[0]);
        Assert.Equal(new Point(10, 5), pressed.LocalPosition);
        // The headless screen is the window's client area.
        Assert.Equal(new Point(30, 15), pressed.GlobalPosition);
        Assert.IsType<Inputs.PointerReleasedEventArgs>(seen[1]);
        Assert.IsType<Inputs.DoubleTappedEventArgs>(seen.OfType<Inputs.DoubleTappedEventArgs>().Single());
        var moved = seen.OfType<Inputs.PointerEventArgs>().Last();
        Assert.Equal((new Point(30, 15), new Point(50, 25)), (moved.LocalPosition, moved.GlobalPosition));
        Assert.Equal([Inputs.Key.D1, Inputs.Key.None], seen.OfType<Inputs.KeyEventArgs>().Select(k => k.Key));

        // The rich converter keeps both the added and removed lists, while the plain one returns
        // only the added item "new".
        var selection = new SelectionChangedEventArgs(SelectingItemsControl.SelectionChangedEvent, new[] { "old" }, new[] { "new" });
        var rich = Assert.IsType<ViewModelEventArgs.SelectionChangedEventArgs>(Convert(new DataGridSelectionChangedRichEventArgsConverter(), selection));
        Assert.Equal(["new"], rich.AddedItems.Cast<string>());
        Assert.Equal(["old"], rich.RemovedItems.Cast<string>());
        Assert.Equal("new", Convert(new DataGridSelectionChangedEventArgsConverter(), selection));

        // A dropped file comes out as a FileInfo with its full path.
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(Local<IStorageFile>("dropped.png")));
        var drop = new DragEventArgs(DragDrop.DropEvent, data, target, new Point(), KeyModifiers.None);
        var dropped = Assert.IsType<Inputs.DragEventArgs>(Convert(new AvaloniaDragEventArgsConverter(), drop));
        Assert.Equal(Path.GetFullPath("dropped.png"), Assert.Single(dropped.FileInfos).FullName);
    }
}
