/*
 * Drives TrainerBase, BackgroundTrainer and TesterBase end to end with TestNet on synthetic
 * images. Classification and segmentation training must lower the loss, and the segmentation run
 * must also survive a pause and a resume from another thread. Validation and backup must fire at
 * the set epoch intervals, and the background trainer must validate. The tester must test each
 * loaded test image once and stop when asked, even while it waits on its feeder. Events fire on
 * the trainer's or tester's own thread and set ManualResetEventSlim instances, and the test thread
 * waits on these with timeouts, so a hang becomes a failure.
 */
using DeepManager.Trainer;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Core.Trainer;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Models;
using SolviTra.Core.NN.Nets.Modules.Sgmentation;
using SolviTra.Core.NN.Tester;
using SolviTra.Core.NN.Trainer;
using Xunit;
using static TorchSharp.torch;

namespace SolviTra.Tests.NN;

[Collection(nameof(NNCollection))]
public class TrainingTests : IDisposable
{
    private readonly NNTestData _data = new();

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Runs the trainer until it passes targetEpoch and returns the loss of every step.
    /// onStep runs on the training thread after each step.
    /// </summary>
    private static List<double> Train(TestNet net, Feeder feeder, double targetEpoch, Action<TrainerBase, int>? onStep = null)
    {
        var losses = new List<double>();
        using var reached = new ManualResetEventSlim();
        // The same feeder is passed for both feeder parameters; four images per step.
        var trainer = new TrainerBase(net, feeder, feeder) { MinibatchSize = 4, TargetEpoch = targetEpoch };
        // Runs on the training thread, and losses is read only after the target epoch has been
        // reached.
        trainer.MinibatchTrained += (_, loss, _, _) =>
        {
            losses.Add(loss);
            onStep?.Invoke(trainer, losses.Count);
        };
        trainer.TargetEpochReached += reached.Set;

        Assert.True(trainer.Start());
        Assert.True(reached.Wait(TimeSpan.FromMinutes(1)), "training did not reach its target epoch");
        return losses;
    }

    private static void AssertLossFalls(List<double> losses)
        => Assert.True(losses.TakeLast(3).Average() < 0.7 * losses.Take(3).Average(), string.Join(", ", losses));

    [Fact]
    public void Classification_TrainsThroughFeederAndTrainer_LossFalls()
    {
        var project = NNTestData.Project(DeepType.Classification, "#FF0000", "#00FF00");
        var random = new Random(1);
        for (int i = 0; i < 8; i++)
            _data.AddImage(project, "TrainSet", i % 2, NNTestData.Stripes(i % 2, random));
        _data.AddImage(project, "ValidSet", 0, NNTestData.Stripes(0, random));

        manual_seed(0);
        // ResNet-18 with its default strides: BasicBlock cannot dilate.
        var net = new TestNet(project, new ResNet(ResNet.LayerType.R018, NNTestData.Size, NNTestData.Size, 1, project.ClassCount));
        net.Build();
        using var feeder = NNTestData.SetupFeeder(project, FeederType.TrainSet, true);
        // BatchSize counts only the eight TrainSet images, not the ValidSet one.
        Assert.Equal(8, feeder.BatchSize);

        // Four images of eight per step: half an epoch.
        var losses = Train(net, feeder, 7.5);

        // Each step adds 0.5 epoch: step 15 reaches 7.5, and step 16 is the one that passes it.
        Assert.Equal(16, losses.Count);
        AssertLossFalls(losses);
    }

    [Fact]
    public void Segmentation_TrainsOnSavedLabelMasks_LossFalls_AndResumesAfterPause()
    {
        var project = NNTestData.Project(DeepType.Segmentation, "#FF0000");
        var random = new Random(2);
        for (int i = 0; i < 8; i++)
        {
            // Centres from 8 to 23 keep the square, which spans cx - 5 to cx + 5, inside the
            // 32-pixel image.
            int cx = 8 + random.Next(16), cy = 8 + random.Next(16);
            _data.AddImage(project, "TrainSet", 0, NNTestData.Square(cx, cy, 12, random), NNTestData.Rect(cx, cy, 12));
        }
        // The masks are written beside the images, where the feeder looks for them.
        project.ImageInfoList.LabelUpdateSave().Wait();
        // The mask is named after its image, with .label.png.
        Assert.True(File.Exists(Path.Combine(_data.Dir, "0.label.png")));

        manual_seed(0);
        var net = new TestNet(project, new ResUNet("ResUNet", NNTestData.Size, NNTestData.Size, 1, project.ClassCount));
        net.Build();
        // i2Color[0] is the colour of class id 0, C0, so pixels painted in it become target 1 in
        // Labels.
        net.ColorMap[ClassInfoList.i2Color[0]] = 1;
        using var feeder = NNTestData.SetupFeeder(project, FeederType.TrainSet, true);

        // The first step pauses the trainer and a second thread resumes it.
        var losses = Train(net, feeder, 7.5, (trainer, step) =>
        {
            // Only the first step pauses.
            if (step != 1) return;
            // Pause is called on the training thread from inside the event, and another thread
            // resumes after 600 ms; the trainer must then run on to all 16 steps.
            Assert.True(trainer.Pause());
            Task.Run(() => { Thread.Sleep(600); trainer.Resume(); });
        });

        Assert.Equal(16, losses.Count);
        AssertLossFalls(losses);
    }

    [Fact]
    public void Trainer_ValidatesAndBacksUpEveryGivenNumberOfEpochs()
    {
        var project = NNTestData.Project(DeepType.Classification, "#FF0000", "#00FF00");
        var random = new Random(5);
        for (int i = 0; i < 8; i++)
            _data.AddImage(project, "TrainSet", i % 2, NNTestData.Stripes(i % 2, random));
        var net = new TestNet(project, new MobileNetV1("MobileNetV1", NNTestData.Size, NNTestData.Size, 1, project.ClassCount));
        net.Build();
        using var feeder = NNTestData.SetupFeeder(project, FeederType.TrainSet, true);
        var steps = new List<string>();
        using var reached = new ManualResetEventSlim();
        // Half an epoch per step.
        var trainer = new TrainerBase(net, feeder, feeder) { MinibatchSize = 4, ValidationPerBatch = 1.0, BackupPerBatch = 1.5, TargetEpoch = 2.5 };
        trainer.MinibatchTrained += (_, _, _, epoch) => steps.Add($"{epoch}");
        trainer.MinibatchValidated += (_, _) => steps.Add("validated");
        trainer.BackupSaving += () => steps.Add("backup");
        trainer.TargetEpochReached += reached.Set;

        Assert.True(trainer.Start());
        Assert.True(reached.Wait(TimeSpan.FromMinutes(1)), "training did not reach its target epoch");
        // Validation follows epochs 1, 2 and 3, and backup follows 1.5 and 3; the run stops after
        // 3, the first epoch past 2.5, once that epoch's validation and backup are done.
        Assert.Equal(["0.5", "1", "validated", "1.5", "backup", "2", "validated", "2.5", "3", "validated", "backup"], steps);
    }

    /// <summary>AI labelling's trainer validates after each step, whatever its loss.</summary>
    [Fact]
    public void BackgroundTrainer_ValidatesAfterAStepOfOrdinaryLoss()
    {
        var project = NNTestData.Project(DeepType.Classification, "#FF0000", "#00FF00");
        var random = new Random(6);
        // Two training images, one validation image and one test image, all of class 0.
        foreach (var group in new[] { "TrainSet", "TrainSet", "ValidSet", "TestSet" })
            _data.AddImage(project, group, 0, NNTestData.Stripes(0, random));
        var net = new TestNet(project, new MobileNetV1("MobileNetV1", NNTestData.Size, NNTestData.Size, 1, project.ClassCount));
        net.Build();
        var feeder = new BackgroundFeeder(project);
        feeder.Setup([], 0);
        feeder.Run();
        var trainer = new BackgroundTrainer(net, feeder);
        using var validated = new ManualResetEventSlim();
        trainer.Validated += (_, _) => validated.Set();

        Assert.True(trainer.Start());
        Assert.True(validated.Wait(TimeSpan.FromMinutes(1)), "nothing was validated");
        // Stop is called only after something has been validated.
        trainer.Stop();
    }

    private (ProjectInfo, TestNet, Feeder) TestSetup()
    {
        var project = NNTestData.Project(DeepType.Classification, "#FF0000", "#00FF00");
        var random = new Random(3);
        for (int i = 0; i < 6; i++)
            _data.AddImage(project, i < 4 ? "TrainSet" : "TestSet", i % 3 == 0 ? 1 : 0, NNTestData.Stripes(i % 2, random));

        manual_seed(0);
        var net = new TestNet(project, new MobileNetV1("MobileNetV1", NNTestData.Size, NNTestData.Size, 1, project.ClassCount));
        net.Build();
        // The images the user loaded into the Test page: the last four, ids 0, 1, 0, 0.
        project.TestImageInfos = project.ImageInfoList.ReadOnlyInfos.Skip(2).ToList();
        // The caller owns the returned feeder and disposes it.
        return (project, net, NNTestData.SetupFeeder(project, FeederType.TestSet, false));
    }

    [Fact]
    public void Tester_TestsEveryImageOfTheTestSetOnce_IntoAConfusionMatrix()
    {
        var (project, net, feeder) = TestSetup();
        using var _ = feeder;
        // Rows are true labels and columns are predicted classes.
        var matrix = new int[project.ClassCount, project.ClassCount];
        using var finished = new ManualResetEventSlim();
        using var tester = new TesterBase(net, feeder, project) { MinibatchSize = 1 };
        tester.MinibatchTested += (minibatch, outputs) =>
        {
            // With one image per minibatch, the label array holds just that image's class id.
            var label = (int)outputs["label"][0][0];
            var scores = outputs["output"][0];
            // The prediction is the index of the highest score.
            matrix[label, Array.IndexOf(scores, scores.Max())]++;
        };
        tester.TestFinished += finished.Set;

        Assert.True(tester.Start());
        Assert.True(finished.Wait(TimeSpan.FromMinutes(1)), "test did not finish");

        // Only the loaded test images are tested, and the list is left as it was.
        Assert.Equal(4, tester.TestedImageIndex);
        Assert.Equal(4, project.TestImageInfos.Count);
        // Row sums count true labels whatever was predicted: three of class 0, one of class 1,
        // none of row 2, so the untrained net's accuracy has no effect on the result.
        Assert.Equal([3, 1, 0], Enumerable.Range(0, 3).Select(l => Enumerable.Range(0, 3).Sum(p => matrix[l, p])));
    }

    [Fact]
    public void Tester_Stop_EndsARunningTestBeforeTheLastImage()
    {
        var (project, net, feeder) = TestSetup();
        using var _ = feeder;
        var finished = false;
        using var tester = new TesterBase(net, feeder, project) { MinibatchSize = 1 };
        // Stop is called from inside the first minibatch event, on the tester's thread.
        tester.MinibatchTested += (_, _) => tester.Stop();
        tester.TestFinished += () => finished = true;

        Assert.True(tester.Start());
        // A stopped run ends its task without raising TestFinished.
        Assert.True(tester.TestingTask.Wait(TimeSpan.FromMinutes(1)), "stopped test kept running");

        Assert.Equal(1, tester.TestedImageIndex);
        Assert.False(finished);
    }

    [Fact]
    public void Tester_Stop_EndsATestWaitingForItsFeeder()
    {
        var (project, net, feeder) = TestSetup();
        using var _ = feeder;
        // The queues are held, so the tester waits on the feeder.
        using var tester = new TesterBase(net, feeder, project) { MinibatchSize = 1 };

        // The tester is started and stopped while the lock is held, so Stop must end the tester's
        // wait on the feeder from inside this block.
        lock (feeder.Buffer)
        {
            Assert.True(tester.Start());
            Thread.Sleep(500);
            Assert.True(tester.Stop());
        }

        // Once the lock is released, the task must end within ten seconds, with no image tested.
        Assert.True(tester.TestingTask.Wait(TimeSpan.FromSeconds(10)), "stopped test kept waiting");
        Assert.Equal(0, tester.TestedImageIndex);
    }
}
