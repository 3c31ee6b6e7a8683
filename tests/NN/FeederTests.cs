/*
 * Checks minibatch feeders over a small project of generated images: a feeder keeps loading after
 * Stop is called while its loader waits, a test-set feeder hands out the rest of a pass and a full
 * pass again after Setup, and a background feeder waits for an empty group before handing out
 * batches. Each test's images come from its own NNTestData, disposed after the test.
 */
using System.Diagnostics;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.NN.Trainer;
using Xunit;

namespace SolviTra.Tests.NN;

/// <summary>
/// Tests in one xUnit collection do not run in parallel with each other.
/// </summary>
[Collection(nameof(NNCollection))]
public class FeederTests : IDisposable
{
    private readonly NNTestData _data = new();

    public void Dispose() => _data.Dispose();

    private static readonly DataSetDescription[] Descriptions =
    [
        new() { Extension = ".png", DataType = typeof(SegGrayInputData), TensorName = "input" },
        new() { Extension = ".png", DataType = typeof(SegGrayLabelData), TensorName = "label", IsLabel = true },
    ];

    /// <summary>How many samples the next minibatch holds; fails if none comes within 10 s.</summary>
    private static int Taken(Func<IDictionary<string, IList<IData>>> nextMinibatch)
    {
        // Running the call on another thread lets a blocked feeder fail the test after 10 s
        // instead of hanging it.
        var next = Task.Run(nextMinibatch);
        Assert.True(next.Wait(TimeSpan.FromSeconds(10)), "the minibatch never came");
        return next.Result.Values.First().Count;
    }

    private ProjectInfo Project(params string[] groups)
    {
        var project = NNTestData.Project(DeepType.Classification, "#FF0000");
        // A fixed seed makes the stripes image the same on every run.
        var random = new Random(4);
        foreach (var group in groups)
            _data.AddImage(project, group, 0, NNTestData.Stripes(0, random));
        return project;
    }

    [Fact]
    public void Feeder_StoppedWhileItsLoaderWaitsForTheQueues_LoadsAgainAfterSetup()
    {
        using var feeder = NNTestData.SetupFeeder(Project("TrainSet", "TrainSet"), FeederType.TrainSet, false);
        Assert.Equal(2, Taken(() => feeder.NextMinibatch(2)));

        // The loader passes its checks every 100 ms and then waits here for the queues.
        lock (feeder.Buffer)
        {
            // Holding the buffer's lock longer than the 100 ms check interval leaves the loader
            // waiting here when Stop is called.
            Thread.Sleep(300);
            feeder.Stop();
        }

        // The loader must still be running 300 ms later, so the Setup below can get batches from
        // it again.
        Assert.False(feeder.LoadingTask.Wait(300), "loading ended");
        feeder.Setup(Descriptions, 0, false, false);
        Assert.Equal(2, Taken(() => feeder.NextMinibatch(2)));
    }

    [Fact]
    public void TestFeeder_HandsOutWhatIsLeftOfThePass_AndAPassAgainAfterSetup()
    {
        var project = Project("TestSet", "TestSet", "TestSet");
        project.TestImageInfos = project.ImageInfoList.ReadOnlyInfos.ToList();
        using var feeder = NNTestData.SetupFeeder(project, FeederType.TestSet, false);

        Assert.Equal(2, Taken(() => feeder.NextMinibatch(2)));
        // Three images in a pass: the second request for 2 gets the one left.
        Assert.Equal(1, Taken(() => feeder.NextMinibatch(2)));

        feeder.Setup(Descriptions, 0, false, false);
        Assert.Equal(3, Taken(() => feeder.NextMinibatch(3)));
    }

    [Fact]
    public void BackgroundFeeder_WaitsForAnEmptyGroup_HandsOutTheMinibatchSizeAsked_AndGoesOnWhenRegrouped()
    {
        var project = Project("TrainSet", "TrainSet", "TestSet");
        var feeder = new BackgroundFeeder(project);
        feeder.Setup(Descriptions, 0);
        feeder.Run();
        // The project has no ValidSet image yet, so the feeder waits until one is added.
        Thread.Sleep(300);

        _data.AddImage(project, "ValidSet", 0, NNTestData.Stripes(0, new Random(5)));
        Assert.Equal(2, Taken(() => feeder.NextMinibatch(2, "TrainSet")));

        // Calling ClassifiedMapInit over and over for a second regroups the images; a batch must
        // still come after it.
        for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 1000;)
            feeder.ClassifiedMapInit();
        Assert.Equal(1, Taken(() => feeder.NextMinibatch(1, "TrainSet")));
    }
}
