/*
 * Drives the Train page in the headless app. MakeProject builds a two-class project of 32x32
 * images through the home page, saves it and shows the Train page; the tests then press left-menu
 * buttons and watch the progress and validation view models. Module and the optimizer check read
 * private fields of the service's network by reflection, to see which module is live and whether
 * its weights move. The classification test covers the model dialog, pause and resume keeping one
 * trainer and module, and a rebuild on restart. The segmentation test covers a failed start
 * without a valid set, unreadable masks, and testing with a backup.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Train.Controls.Views;
using SolviTra.Core.DeepManager.Service;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Modules.Optimizer;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.TorchSharp.Module;
using SolviTra.Core.VisualTree.Shapes;
using Xunit;
using static SolviTra.Tests.App.AppHarness;

namespace SolviTra.Tests.Train;

/// <summary>Issue 10: the Train page's jobs, through its views and view models as App joins them.</summary>
public class TrainTests
{
    /// <summary>
    /// A project started on the home page, as the DataSet page fills it (3 channels, the default):
    /// two classes and 32x32 gray images (classification: horizontal or vertical stripes;
    /// segmentation: a square of class 0 on a dark ground), in the given groups, saved with
    /// Ctrl+S (which writes the masks).
    /// Then the Train page is shown.
    /// </summary>
    private static ProjectInfo MakeProject(string start, params string[] groups)
    {
        Start();
        Click(Button<DialogButton>(start));
        var project = Resolve<ProjectInfo>();
        project.LoadedProjectPath = Path.GetFullPath("p.json");
        // The working directory is used, so the backup triggered in the segmentation test lands
        // where it is searched for.
        project.BackupModelPath = Directory.GetCurrentDirectory();
        project.InputWidth = project.InputHeight = 32;
        project.ClassesInfoList.Add(new ClassInfo { Name = "a", Color = "#FF0000" });
        project.ClassesInfoList.Add(new ClassInfo { Name = "b", Color = "#00FF00" });
        // The fixed seed gives the same stripe offsets and square positions on every run.
        var random = new Random(1);
        // Image i is saved as i.png, and its class alternates with i: even indices are class 0,
        // odd ones class 1.
        var images = groups.Select((group, i) =>
        {
            var image = new ImageInfo { FullPath = Path.GetFullPath($"{i}.png"), TrainGroup = group };
            using var mat = new Mat(32, 32, DepthType.Cv8U, 1);
            mat.SetTo(new MCvScalar(40));
            if (start == "Classification")
            {
                // Bars 3 pixels thick repeat every 8 pixels from a start of 0 to 3. For example, s
                // = 2 fills rows (or columns) 2-4, 10-12, 18-20 and 26-28.
                for (int s = random.Next(4); s < 32; s += 8)
                    CvInvoke.Rectangle(mat, i % 2 == 0 ? new(0, s, 32, 3) : new(s, 0, 3, 32), new MCvScalar(200), -1);
                // The label rectangle covers the whole 32x32 image, centred at (16, 16).
                image.LabelInfos = [new LabelInfo { Class = i % 2, LabelNode = new LabelNode { Shape = new RectShape(32, 32), Position = new Vector2d(16, 16) } }];
            }
            else
            {
                // The centre lies between 8 and 23, so the 10x10 square from x-5 to x+4 stays
                // inside the image.
                int x = 8 + random.Next(16), y = 8 + random.Next(16);
                CvInvoke.Rectangle(mat, new(x - 5, y - 5, 10, 10), new MCvScalar(200), -1);
                // The class-0 label matches the drawn square: a 10x10 rectangle at the same centre
                // (x, y).
                image.LabelInfos = [new LabelInfo { Class = -1 }, new LabelInfo { Class = 0, LabelNode = new LabelNode { Shape = new RectShape(10, 10), Position = new Vector2d(x, y) } }];
            }
            mat.Save(image.FullPath);
            return image;
        }).ToList();
        project.ImageInfoList.Add(images, "Image Open");
        // Saving here comes before the page switch, because the masks it writes are what
        // segmentation training loads and what its test later moves away.
        SaveWithCtrlS();
        Click(Button<MainMenuButton>("Train"));
        return project;
    }

    private static ModuleTensor Module(TrainingService service)
        => (ModuleTensor)service.Network.GetType().GetField("_module", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service.Network)!;

    /// <summary>
    /// The sum of absolute values over every parameter changes whenever a training step updates any
    /// weight.
    /// </summary>
    private static double WeightSum(ModuleTensor module) => module.parameters().Sum(p => p.abs().sum().item<float>());

    /// <summary>Clicks a left-menu button with the pointer near its edge, beside its icon and text.</summary>
    private static void Press(string button)
    {
        var target = Button<LeftMenuIconButton>(button);
        // The point sits 4 pixels in from the button's left edge at half its height, in Shell
        // coordinates; RunJobs lets the click handlers finish before the next assertion.
        var at = target.TranslatePoint(new Point(4, target.Bounds.Height / 2), Shell)!.Value;
        Shell.MouseDown(at, MouseButton.Left);
        Shell.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Classification_DialogChoosesNetAndOptimizer_TrainingPublishesLossAndImages_PauseResumeKeepsTheWeights()
    {
        // Six TrainSet and two ValidSet images with alternating classes give each class 3 train
        // images and 1 valid: indices 0, 2, 4 and 6 for a; 1, 3, 5 and 7 for b.
        var project = MakeProject("Classification", "TrainSet", "TrainSet", "TrainSet", "TrainSet", "TrainSet", "TrainSet", "ValidSet", "ValidSet");
        // The images the DataSet page added, per class and group.
        Assert.Equal([("a", 4, 3, 1), ("b", 4, 3, 1)], Vm<TrainDataListView, TrainDataListViewModel>().TrainDataListItems.Select(r => (r.Name, r.Count, r.TrainSet, r.ValidSet)));
        Press("Add");
        var dialog = Dialog();
        var boxes = dialog.GetVisualDescendants().OfType<ComboBox>().ToList();
        Assert.DoesNotContain("SampleNet", boxes[0].Items.Cast<string>());
        boxes[0].SelectedItem = "MobileNetV1";
        boxes[1].SelectedItem = "Adam";
        Click(dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "OK"));
        WaitFor(() => !dialog.IsVisible);
        // EOptimizerType is static, so it is shared beyond this project and is set back at the end
        // of the test.
        Assert.Equal(("MobileNetV1", "Adam", OptimizerType.Adam), (project.ModelType, project.OptimizerType, ProjectInfo.EOptimizerType));
        Assert.Equal("MobileNetV1", Vm<TrainAddModelListView, TrainAddModelListViewModel>().ModelType);

        var progress = Vm<TrainProgressView, TrainProgressViewModel>();
        var images = Vm<ValidationImageView, ValidationImageViewModel>();
        var service = Resolve<TrainingService>();
        Press("Start");
        Assert.Equal("MobileNetV1", Module(service).GetName());
        Assert.IsType<AdamOptimizer>(service.Network.GetType().GetField("_optimizer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service.Network));
        // Validation runs every epoch (the service sets ValidationPerBatch to 1).
        WaitFor(() => images.ValidationOutputImage != null, 120000);
        Assert.Equal("Running", progress.TrainingState);
        Assert.True(progress.Loss > 0 && progress.Epoch > 0);
        Assert.InRange(progress.IoU, 0, 1);
        Assert.NotNull(images.TrainInputImage);
        Assert.NotNull(images.TrainLabelImage);

        Press("Pause");
        Assert.Equal("Paused", progress.TrainingState);
        // Trainer and module are captured while paused, so the objects seen after resuming can be
        // compared with these.
        var (trainer, module) = (service.Trainer, Module(service));
        // The first wait lets any step in flight finish; the second checks that no epoch passes
        // while paused.
        Thread.Sleep(700);
        var (epoch, weights) = (trainer.CurrentEpoch, WeightSum(module));
        Thread.Sleep(700);
        Assert.Equal(epoch, trainer.CurrentEpoch);

        Press("Start");
        WaitFor(() => trainer.CurrentEpoch > epoch + 2);
        Assert.Same(trainer, service.Trainer);
        Assert.Same(module, Module(service));
        // Same trainer and module, yet a changed weight sum: resuming keeps training the existing
        // net.
        Assert.NotEqual(weights, WeightSum(module));
        Press("Stop");
        Assert.Equal("Stopped", progress.TrainingState);

        // Started again, the net is built anew, and the new module is the one that learns.
        Press("Start");
        (trainer, module) = (service.Trainer, Module(service));
        (epoch, weights) = (trainer.CurrentEpoch, WeightSum(module));
        WaitFor(() => trainer.CurrentEpoch > epoch + 2);
        Assert.NotEqual(weights, WeightSum(module));
        Press("Stop");
        // Restores the static optimizer type to AdamW, so later tests do not start with Adam.
        ProjectInfo.EOptimizerType = OptimizerType.AdamW;
    }

    [Fact]
    public void WarmingUpModule_ForwardHandsTheInputBack()
    {
        // The CPU warming-up module returns the very tensor it is given, as Assert.Same checks.
        using var module = new WarmingUpService("CPU");
        using var input = global::TorchSharp.torch.ones(1, 1, 3, 3);
        Assert.Same(input, module.forward(input));
    }

    [AvaloniaFact]
    public void Segmentation_NeedsAValidSet_ThenTrainsResUNet_AndItsBackupOpensForTesting()
    {
        // Only TrainSet images, so the first start has no valid set.
        var project = MakeProject("Segmentation", "TrainSet", "TrainSet", "TrainSet", "TrainSet", "TrainSet", "TrainSet");
        var progress = Vm<TrainProgressView, TrainProgressViewModel>();
        var images = Vm<ValidationImageView, ValidationImageViewModel>();
        var service = Resolve<TrainingService>();

        Press("Start");
        Assert.StartsWith("Train start failed", Resolve<StatusLeftBarViewModel>().StatusBarMessage);
        Assert.Equal("Stopped", progress.TrainingState);

        // The first two images are re-added as ValidSet with the same paths and labels, applied
        // through Update.
        var valid = project.ImageInfoList.ReadOnlyInfos.Take(2).Select(i => new ImageInfo { FullPath = i.FullPath, LabelInfos = i.LabelInfos, TrainGroup = "ValidSet" }).ToList();
        project.ImageInfoList.Update(valid, "GroupChange");
        // Started while the masks can't be read, the loading fails; once they are back, a new
        // start trains.
        var masks = Directory.GetFiles(".", "*.label.png");
        // Renaming the masks with a suffix hides them from the loader; Stop ends that failed run
        // before they are moved back.
        foreach (var mask in masks) File.Move(mask, mask + ".away");
        Press("Start");
        Thread.Sleep(1000);
        Press("Stop");
        foreach (var mask in masks) File.Move(mask + ".away", mask);
        Press("Start");
        // A segmentation project gets a ResUNet module.
        Assert.Equal("ResUNet", Module(service).GetName());
        WaitFor(() => images.ValidationOutputImage != null, 120000);
        Assert.True(progress.Loss > 0);
        Assert.InRange(progress.IoU, 0, 1);
        Press("Stop");

        // The backup (every 10 epochs), run at once: into the project's BackupModelPath.
        typeof(TrainingService).GetMethod("Trainer_BackupSaving", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, null);
        // Exactly one file may match the name pattern, and it becomes the model opened for
        // testing.
        var backup = Assert.Single(Directory.GetFiles(project.BackupModelPath, "backup_*_iou(*).pt"));
        // Opened as a user does, the project's 3-channel images are tested with the backup, and
        // their probability maps are written beside them.
        OpenForTesting(project.LoadedProjectPath, backup);
        // Image 5 is the last of the six, and its probability map appears beside it once testing
        // reaches it.
        Press("Start");
        WaitFor(() => File.Exists(Path.GetFullPath("5_tested(ProbabilityMap).png")), 60000);
    }
}
