using System.Reflection;
using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.DeepManager.Shell.Controls.Views;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.VisualTree.Shapes;
using Xunit;
using DeepManagerApp = SolviTra.Core.DeepManager.App;

[assembly: AvaloniaTestApplication(typeof(SolviTra.Tests.App.AppHarness))]
// The App sets process-wide state (the working directory, JsonConvertHelper's container, the
// Serilog logger), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviTra.Tests.App;

/// <summary>
/// The real App, built as Program builds it but headless. Avalonia creates a new App for each
/// test, here in a new temporary working directory (the App writes its folders relative to it)
/// and under a classic desktop lifetime, so App makes its shell window as it does in Program.
/// <see cref="Start"/> shows that window and waits until the splash hands over to the home page.
/// </summary>
public static class AppHarness
{
    private static AppBuilder _builder = null!;
    private static ClassicDesktopStyleApplicationLifetime? _lifetime;
    private static string? _dir;

    /// <summary>What the next file or folder pickers answer, one entry per picker; none: cancelled.</summary>
    public static Queue<string[]> Picks { get; } = new();

    static AppHarness() => AppDomain.CurrentDomain.ProcessExit += (_, _) => DeleteDir();

    private static void DeleteDir()
    {
        if (_dir != null) try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    public static AppBuilder BuildAvaloniaApp() => _builder = AppBuilder.Configure(() =>
        {
            DeleteDir();
            _dir = Directory.CreateTempSubdirectory("solvitra-app-").FullName;
            Directory.SetCurrentDirectory(_dir);
            Picks.Clear();
            // A new lifetime for each App, set up as StartWithClassicDesktopLifetime sets it up
            // (tracking the open windows) and handed to the builder: neither step is public.
            _lifetime?.Dispose();
            _lifetime = new ClassicDesktopStyleApplicationLifetime();
            Invoke(_lifetime, "SubscribeGlobalEvents");
            typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(_builder, _lifetime);
            return new DeepManagerApp();
        })
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont()
        .UseReactiveUI()
        .With<IStorageProviderFactory>(new Pickers());

    private static void Invoke(object target, string method)
        => target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, null);

    public static ShellView Shell => (ShellView)_lifetime!.MainWindow!;
    public static ShellViewModel ShellVm => (ShellViewModel)Shell.DataContext!;
    public static T Resolve<T>() where T : notnull => ((DeepManagerApp)Application.Current!).Container.Resolve<T>();

    /// <summary>Shows the shell as the lifetime's Start does, and waits for the home page.</summary>
    public static void Start()
    {
        Shell.Show();
        WaitFor(() => ShellVm.CurrentViewModel is HomePageViewModel);
    }

    /// <summary>Runs the UI jobs until the condition holds; background work goes on meanwhile.</summary>
    public static void WaitFor(Func<bool> condition, int timeoutMs = 30000)
    {
        var end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (condition()) return;
            if (DateTime.Now > end) throw new TimeoutException("condition not met");
            Thread.Sleep(10);
        }
    }

    public static IEnumerable<Window> Windows => _lifetime!.Windows;

    /// <summary>The first control of that type shown in any open window.</summary>
    public static T View<T>(Func<T, bool>? match = null) where T : Visual
    {
        T? found = null;
        WaitFor(() => (found = Windows.SelectMany(w => w.GetVisualDescendants()).OfType<T>()
            .FirstOrDefault(v => v.IsEffectivelyVisible && (match?.Invoke(v) ?? true))) != null, 5000);
        return found!;
    }

    /// <summary>The data context of the shown view of that type: the view model as App joined it.</summary>
    public static TVm Vm<TView, TVm>() where TView : Control => (TVm)View<TView>().DataContext!;

    /// <summary>
    /// The open dialog window (a window other than the shell). The shell is deactivated, as a
    /// window system does when a window opens over it and the headless platform does not.
    /// </summary>
    public static Window Dialog()
    {
        Window? dialog = null;
        WaitFor(() => (dialog = Windows.FirstOrDefault(w => w != Shell && w.IsVisible)) != null, 5000);
        var impl = Shell.PlatformImpl!;
        (impl.GetType().GetProperty("Deactivated")!.GetValue(impl) as Action)?.Invoke();
        return dialog!;
    }

    /// <summary>Clicks a button as its Command binding stands.</summary>
    public static void Click(Button button)
    {
        Assert.True(button.Command!.CanExecute(button.CommandParameter));
        button.Command.Execute(button.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Picks the button of that text in the open selection box.</summary>
    public static void Choose(string text)
    {
        var dialog = Dialog();
        Click(dialog.GetVisualDescendants().OfType<DialogButton>().First(b => b.Text == text));
        WaitFor(() => !dialog.IsVisible);
    }

    /// <summary>The shown icon button of that text or tooltip.</summary>
    public static T Button<T>(string label) where T : IconButtonBase
        => View<T>(b => b.Text == label || ToolTip.GetTip(b) as string == label);

    /// <summary>
    /// A classification project of that name, made through the home page's start and saved with
    /// Ctrl+S: classes "cat" and "dog", three 3-channel images as the DataSet page adds them (one
    /// label of class "-", group "-"), the first classed "dog" with a rectangle.
    /// </summary>
    public static string MakeProject(string name)
    {
        Click(Button<MediumIconButton>("Home"));
        Click(Button<DialogButton>("Classification"));
        var project = Resolve<ProjectInfo>();
        project.LoadedProjectPath = Path.GetFullPath(name + ".json");
        project.ModelName = name;
        project.ClassesInfoList.Add(new ClassInfo { Name = "cat", Color = "#FF0000" });
        project.ClassesInfoList.Add(new ClassInfo { Name = "dog", Color = "#00FF00" });
        var images = Enumerable.Range(0, 3).Select(i =>
        {
            var image = new ImageInfo { FullPath = Path.GetFullPath($"{name}{i}.png"), TrainGroup = "-", LabelInfos = [new LabelInfo { Class = -1 }] };
            using var mat = new Mat(24, 32, DepthType.Cv8U, 3);
            mat.SetTo(new MCvScalar(40 * i, 100, 200));
            mat.Save(image.FullPath);
            return image;
        }).ToList();
        images[0].LabelInfos[0] = new LabelInfo { Class = 1, LabelNode = new LabelNode { Shape = new RectShape(8, 6), Position = new Vector2d(10, 8) } };
        project.ImageInfoList.Add(images, "Image Open");
        SaveWithCtrlS();
        return project.LoadedProjectPath;
    }

    /// <summary>Opens the project file through Home's Project Open, as a user does.</summary>
    public static void OpenProject(string path)
    {
        Click(Button<MediumIconButton>("Home"));
        Picks.Enqueue([path]);
        Click(Button<DialogButton>("Project Open"));
        WaitFor(() => ShellVm.CurrentViewModel is MainWindowViewModel);
    }

    /// <summary>Opens the project, goes to the Test page and loads the model package with the picker.</summary>
    public static void OpenForTesting(string projectPath, string model)
    {
        OpenProject(projectPath);
        Click(Button<MainMenuButton>("Test"));
        Picks.Enqueue([model]);
        Click(Button<LeftMenuIconButton>("Load Model"));
        WaitFor(() => Resolve<TestingService>().IsModelLoaded);
    }

    /// <summary>Presses Ctrl+S and waits until the project says it is saved.</summary>
    public static void SaveWithCtrlS()
    {
        var saved = false;
        var project = Resolve<ProjectInfo>();
        ProjectInfo.ProjectSavedEventHandler handler = () => saved = true;
        project.ProjectSaved += handler;
        Press(Key.S, RawInputModifiers.Control);
        WaitFor(() => saved);
        project.ProjectSaved -= handler;
    }

    public static void Press(Key key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        Shell.KeyPress(key, modifiers, PhysicalKey.None, null);
        Shell.KeyRelease(key, modifiers, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// The storage provider (Avalonia's interface is not for user classes, hence the proxy): its
    /// pickers answer with the queued paths as local files or folders; nothing else is found.
    /// </summary>
    public class Pickers : DispatchProxy, IStorageProviderFactory
    {
        public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Pickers>();

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IStorageProvider.OpenFilePickerAsync) => Pick<IStorageFile>(),
            nameof(IStorageProvider.OpenFolderPickerAsync) => Pick<IStorageFolder>(),
            nameof(IStorageProvider.TryGetFolderFromPathAsync) => Task.FromResult<IStorageFolder?>(null),
            _ => throw new NotSupportedException(method.Name),
        };

        private static Task<IReadOnlyList<T>> Pick<T>() where T : class, IStorageItem
        {
            var paths = Picks.TryDequeue(out var next) ? next : [];
            return Task.FromResult<IReadOnlyList<T>>(paths.Select(Local<T>).ToList());
        }
    }

    /// <summary>A local file or folder as the storage provider hands it on.</summary>
    public static T Local<T>(string path) where T : class, IStorageItem
    {
        var item = DispatchProxy.Create<T, LocalItem>();
        ((LocalItem)(object)item).Uri = new Uri(Path.GetFullPath(path));
        return item;
    }

    /// <summary>Only its Path and Name are answered.</summary>
    public class LocalItem : DispatchProxy
    {
        public Uri Uri { get; set; } = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Path" => Uri,
            "get_Name" => System.IO.Path.GetFileName(Uri.LocalPath),
            _ => null,
        };
    }
}
