using System.IO.Pipes;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Models;
using SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Test.Controls.Views;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Services;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.TorchSharp.Module;
using SolviTra.Core.VisualTree.Shapes;
using SolviTra.Tests.NN;
using Xunit;
using static SolviTra.Tests.App.AppHarness;
using State = SolviTra.Core.DeepManager.Service.TestingService.TestingState;
using TestRow = SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels.TestImageListViewModel.TestListViewModel;

namespace SolviTra.Tests.Test;

/// <summary>
/// Issue 11: the Test page's jobs, run as a user runs them, on a classification project of
/// horizontal ("H") and vertical ("V") stripes and a MobileNetV1 package the project's own
/// ClassificationNet trained a few steps and saved. The assertions read the net's answers off the
/// rows, so they hold whatever the few steps taught it.
/// </summary>
public class TestPageTests
{
    private static TestingService Service => Resolve<TestingService>();
    private static IList<TestRow> Rows => Vm<TestImageListView, TestImageListViewModel>().TestListViewModels;
    private static string Status => Resolve<StatusLeftBarViewModel>().StatusBarMessage;

    /// <summary>Writes count stripe images of each class under dir/H and dir/V.</summary>
    private static List<string> Images(string dir, int count)
    {
        var random = new Random(1);
        return Enumerable.Range(0, 2 * count).Select(i =>
        {
            var path = Path.GetFullPath(Path.Combine(dir, i % 2 == 0 ? "H" : "V", $"{i}.png"));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            MatHelper.ByteArrayToMat(NNTestData.Stripes(i % 2, random), NNTestData.Size, NNTestData.Size, 1).Save(path);
            return path;
        }).ToList();
    }

    /// <summary>
    /// Makes the project through the home page's start (saved with Ctrl+S, labelled images with a
    /// rectangle each), trains the net on it and saves the package; then opens the project as a
    /// user does, goes to the Test page and loads the package with the picker.
    /// </summary>
    private static string OpenStripesOnTestPage()
    {
        Start();
        Click(Button<DialogButton>("Classification"));
        var project = Resolve<ProjectInfo>();
        project.LoadedProjectPath = Path.GetFullPath("stripes.json");
        (project.ModelType, project.ImageChannel, project.InputWidth, project.InputHeight) = ("MobileNetV1", 1, NNTestData.Size, NNTestData.Size);
        project.ClassesInfoList.Add(new ClassInfo { Name = "H", Color = "#FF0000" });
        project.ClassesInfoList.Add(new ClassInfo { Name = "V", Color = "#00FF00" });
        project.ImageInfoList.Add(Images("project", 5).Select((path, i) => new ImageInfo
        {
            FullPath = path,
            TrainGroup = "TrainSet",
            LabelInfos = [new LabelInfo { Class = i % 2, LabelNode = new LabelNode { Shape = new RectShape(20, 12), Position = new Vector2d(16, 16) } }],
        }).ToList(), "TrainSet");
        SaveWithCtrlS();

        global::TorchSharp.torch.manual_seed(0);
        var net = new ClassificationNet(project, Resolve<ModelPackService>(), "CPU");
        net.Build();
        using (var feeder = NNTestData.SetupFeeder(project, ProjectInfo.TrainKey, true))
            for (int step = 0; step < 30; step++)
                net.Train(feeder.NextMinibatch(4), out _);
        var model = Path.GetFullPath("stripes.pt");
        net.Save(model);

        OpenForTesting(project.LoadedProjectPath, model);
        return model;
    }

    private static void LoadFolder(string dir, int count)
    {
        Picks.Enqueue([Path.GetFullPath(dir)]);
        Click(Button<MediumIconButton>("Folder Load"));
        WaitFor(() => Resolve<BackupData>().LastLoadingTestPolderPath == Path.GetFullPath(dir) && Rows.Count == count);
    }

    private static void RunToTheEnd()
    {
        Click(Button<LeftMenuIconButton>("Start"));
        WaitFor(() => Service.CurrentTestingState == State.Stopped && Tested() == Rows.Count);
    }

    private static int Tested() => Rows.Count(r => !string.IsNullOrEmpty(r.Detected));

    /// <summary>The tested count after the work in flight is done, and that it then stays.</summary>
    private static int Settled()
    {
        var end = DateTime.Now.AddMilliseconds(1000);
        WaitFor(() => DateTime.Now > end);
        var tested = Tested();
        end = DateTime.Now.AddMilliseconds(600);
        WaitFor(() => DateTime.Now > end);
        Assert.Equal(tested, Tested());
        return tested;
    }

    private static string Percent(int count, int of) => $"{(double)count / of * 100:0}%";

    [AvaloniaFact]
    public void LoadModel_TestTheProjectToTheEnd_ResultsLandOnTheirOwnClasses()
    {
        var model = OpenStripesOnTestPage();
        Assert.Equal(Path.GetDirectoryName(model), Resolve<BackupData>().LastLoadModelPath);
        Assert.Equal("Model loaded: stripes.pt", Status);
        // A file that is no package is reported and not remembered; the program goes on.
        File.WriteAllBytes("junk.pt", new byte[5000]);
        Picks.Enqueue([Path.GetFullPath("junk.pt")]);
        Click(Button<LeftMenuIconButton>("Load Model"));
        WaitFor(() => Status == "Model not loaded: junk.pt");
        Assert.Equal(Path.GetDirectoryName(model), Resolve<BackupData>().LastLoadModelPath);
        Picks.Enqueue([model]);
        Click(Button<LeftMenuIconButton>("Load Model"));
        WaitFor(() => Service.IsModelLoaded);

        // The project's labelled images are the test set; before any result, the per-class rows
        // show each class's number, name and colour.
        Assert.Equal(10, Rows.Count);
        var results = Vm<TestClasswiseResultsView, TestClasswiseResultsViewModel>().TestClasswiseResultListViewModels;
        Assert.Equal([("1", "H", "#FF0000"), ("2", "V", "#00FF00")], results.Select(r => (r.Index, r.Name, r.Color)));
        RunToTheEnd();
        Assert.StartsWith("Test Finish! (10/10)", Status);
        Assert.All(Rows, r => Assert.Matches(@"^[HV]\(\d+%\)$", r.Detected));

        // Per class: the share of its images detected as it, and of other images detected as it.
        Assert.Equal(["H", "V"], results.Select(r => r.Name));
        foreach (var result in results)
        {
            var labelled = Rows.Count(r => r.Labels == result.Name);
            var detected = Rows.Where(r => r.Detected.StartsWith(result.Name + "(")).ToList();
            var right = detected.Count(r => r.Labels == result.Name);
            Assert.Equal(Percent(right, labelled), result.Correct);
            Assert.Equal(Percent(detected.Count - right, labelled), result.InCorrect);
        }
        var hits = Rows.Count(r => r.Detected.StartsWith(r.Labels + "("));
        var overall = Vm<TestOverallResultView, TestOverallResultViewModel>();
        Assert.Equal($"Accuracy {(double)hits / 10 * 100:0.0}% ({hits}/10)", overall.OverallAccuracy);
        Assert.StartsWith("H: ", overall.ConfusionMatrix);
    }

    [AvaloniaFact]
    public void StartPauseResumeStop_OverALoadedFolder_AnEmptyFolderStartsNothing()
    {
        OpenStripesOnTestPage();
        Images("many", 150);
        LoadFolder("many", 300);
        Assert.All(Rows, r => Assert.Equal("-/None/", $"{r.Labels}/{r.Group}/{r.Detected}"));

        Click(Button<LeftMenuIconButton>("Start"));
        WaitFor(() => Tested() > 10);
        Click(Button<LeftMenuIconButton>("Pause"));
        Assert.Equal(State.Paused, Service.CurrentTestingState);
        var paused = Settled();
        Click(Button<LeftMenuIconButton>("Start"));
        WaitFor(() => Tested() > paused + 5);
        Click(Button<LeftMenuIconButton>("Stop"));
        Assert.Equal(State.Stopped, Service.CurrentTestingState);
        Assert.InRange(Settled(), paused + 6, 299);

        // A new start tests the folder again from its first image, to the end.
        RunToTheEnd();
        Assert.StartsWith("Test Finish! (300/300)", Status);
        // A run over unlabelled images has no class to count.
        Assert.Equal("", Vm<TestOverallResultView, TestOverallResultViewModel>().OverallAccuracy);

        Directory.CreateDirectory("empty");
        LoadFolder("empty", 0);
        Click(Button<LeftMenuIconButton>("Start"));
        Assert.Equal(State.Stopped, Service.CurrentTestingState);
    }

    [AvaloniaFact]
    public void Export_CopiesTheTestedImagesByFolderAndDetectedClass_Twice()
    {
        OpenStripesOnTestPage();
        var images = Images("few", 3);
        LoadFolder("few", 6);
        RunToTheEnd();
        var detected = Rows.ToDictionary(r => r.FullPath, r => r.Detected);

        for (int export = 0; export < 2; export++)
        {
            // Windows-style paths: on Linux D:\{folder}\{time}\{class} is one folder name here.
            string[] Exported() => Directory.GetDirectories(".").Where(d => Path.GetFileName(d).StartsWith(@"D:\")).ToArray();
            foreach (var dir in Exported()) Directory.Delete(dir, true);
            Resolve<StatusLeftBarViewModel>().StatusBarMessage = "";
            Click(Button<LeftMenuIconButton>("Export"));
            WaitFor(() => Status == "Export Finish! (6/6) [100.0%]");
            var copies = Exported().SelectMany(Directory.GetFiles).Select(Path.GetFullPath).ToList();
            Assert.Equal(6, copies.Count);
            foreach (var image in images)
            {
                var folder = Path.GetFileName(Path.GetDirectoryName(image));
                var copy = Assert.Single(copies, c => Path.GetFileName(c) == Path.GetFileNameWithoutExtension(image) + detected[image] + ".png");
                Assert.Matches($@"^D:\\{folder}\\\d{{8}}_\d{{6}}\\{detected[image][0]}$", Path.GetFileName(Path.GetDirectoryName(copy)));
            }
        }

        // A copy that fails (its image is gone) ends the export and says so.
        File.Delete(images[0]);
        Click(Button<LeftMenuIconButton>("Export"));
        WaitFor(() => Status.StartsWith("Export failed: "));
    }

    [AvaloniaFact]
    public void ResultImageView_ShowsTheSelectedImageAndItsLabels_FitAndTestedLabelToggle()
    {
        OpenStripesOnTestPage();
        var view = Vm<TestImageView, TestImageViewModel>();
        // The tested-label toggle before any image is selected switches nothing.
        Press(Key.T);
        Assert.True(Vm<TestImageTopView, TestImageTopViewModel>().OnTestedLabel);
        Assert.Empty(view.DecoratorWorld.ReadOnlyImageNodes);

        var grid = View<DataGrid>(g => g.ItemsSource == Rows);
        grid.SelectedIndex = 1;
        WaitFor(() => view.DecoratorWorld.ReadOnlyImageNodes.Count == 1);
        // A classification test writes no tested image: the original is shown, with its label.
        Assert.Equal((32, 32), (view.SelectedLabel.Image.Width, view.SelectedLabel.Image.Height));
        var mask = Assert.Single(view.DecoratorWorld.ReadOnlyMaskNodes);
        Assert.Equal(new Vector2d(16, 16), mask.Position);
        Assert.True(view.DrawingPropertyMap.TryGetValue(mask, false, out var drawing));
        Assert.Equal(System.Drawing.Color.FromArgb(64, 0, 255, 0), drawing.FillColor);

        Press(Key.T);
        var top = Vm<TestImageTopView, TestImageTopViewModel>();
        Assert.False(top.OnTestedLabel);
        Assert.Single(view.DecoratorWorld.ReadOnlyImageNodes);
        // The toggle button turns the tested label on again after the hotkey turned it off.
        bool? sent = null;
        top.TestManagerMessenger.TestImageTopBarTestedLabelClicked += onOff => sent = onOff;
        View<ToggleButton>(b => ToolTip.GetTip(b) as string == "TestedLabel (HotKey:T)").IsChecked = true;
        Assert.True(sent);
        var fitted = view.ViewRect.ZoomFactor;
        view.ViewRect.ZoomAt(new global::Avalonia.Point(0, 0), 0.5);
        Click(Button<MediumIconButton>("Fit Image (HotKey:F)"));
        Assert.Equal(fitted, view.ViewRect.ZoomFactor);
        view.KeyDownCommand.Execute(new SolviTra.Avalonia.Infrastructure.Common.Inputs.KeyEventArgs { Key = SolviTra.Avalonia.Infrastructure.Common.Inputs.Key.Escape });
    }

    [Fact]
    public void ClassificationNet_DisposeReleasesItsNetwork()
    {
        var project = NNTestData.Project(DeepType.Classification, "#FF0000", "#00FF00");
        project.ModelType = "MobileNetV1";
        var net = new ClassificationNet(project, new ModelPackService(project), "CPU");
        net.Build();
        var module = (ModuleTensor)typeof(ClassificationNet).GetField("_module", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(net)!;
        var parameters = module.parameters().ToList();
        net.Dispose();
        Assert.All(parameters, p => Assert.True(p.IsInvalid));
    }

    [AvaloniaFact]
    public void ComTest_AnswersTheOutsideProgramWithTheClassesTheTestDetects_StopStops()
    {
        OpenStripesOnTestPage();
        var images = Images("com", 2);
        LoadFolder("com", 4);
        RunToTheEnd();
        var expected = Rows.ToDictionary(r => r.FullPath, r => r.Detected[0] == 'H' ? 0 : 1);

        // The outside program's end of the pipe, as stubs/ComPipeClient speaks it: a request of one
        // image, an answer of one class index.
        Task<int> Send(PipeStream pipe, string image)
        {
            var bytes = File.ReadAllBytes(image);
            pipe.Write([.. BitConverter.GetBytes(1), .. BitConverter.GetBytes(bytes.Length), .. bytes]);
            return Task.Run(() =>
            {
                var answer = new byte[8];
                pipe.ReadExactly(answer);
                Assert.Equal(1, BitConverter.ToInt32(answer, 0));
                return BitConverter.ToInt32(answer, 4);
            });
        }
        NamedPipeServerStream Connect()
        {
            var pipe = new NamedPipeServerStream("ClassificationPipe", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var connected = pipe.WaitForConnectionAsync();
            Click(Button<LeftMenuIconButton>("ComStart"));
            Assert.Equal(State.ComRunning, Service.CurrentTestingState);
            Assert.True(connected.Wait(10000));
            return pipe;
        }

        using (var pipe = Connect())
        {
            foreach (var image in images)
            {
                var answer = Send(pipe, image);
                Assert.True(answer.Wait(10000));
                Assert.Equal(expected[image], answer.Result);
            }
            WaitFor(() => Status == "Com Testing... (4)");

            // The plain Stop takes the state from the running pipe test; ComStart then leaves one
            // tester on the pipe. Paused, it answers nothing; resumed, it answers what waited.
            Click(Button<LeftMenuIconButton>("Stop"));
            Click(Button<LeftMenuIconButton>("ComStart"));
            Click(Button<LeftMenuIconButton>("ComPause"));
            Assert.Equal(State.ComStopped, Service.CurrentTestingState);
            var waiting = Send(pipe, images[0]);
            Assert.False(waiting.Wait(1000));
            Click(Button<LeftMenuIconButton>("ComStart"));
            Assert.True(waiting.Wait(10000));
            Assert.Equal(expected[images[0]], waiting.Result);

            // Stopped, it answers nothing.
            Click(Button<LeftMenuIconButton>("ComStop"));
            Assert.False(Send(pipe, images[1]).Wait(1000));
        }
        // A new start takes the next session of the outside program.
        using (var pipe = Connect())
        {
            var answer = Send(pipe, images[1]);
            Assert.True(answer.Wait(10000));
            Assert.Equal(expected[images[1]], answer.Result);
        }
    }
}
