/*
 * Covers several rules of the NN layer on small data. Reordering classes rewrites the images'
 * label ids. A project round-trips through its JSON file, and the backup record remembers it.
 * Augmentors turn input and label together. The tester counts every image. A probability map is
 * reduced to a best class and colour per pixel. Several nets give the expected output shapes.
 * Tests that touch class lists or image infos build their project with NNTestData.Project, and the
 * shared collection keeps them from running in parallel with other NN tests.
 */
using System.Drawing;
using Emgu.CV;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Helpers;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Models;
using SolviTra.Core.NN.Nets.Modules.Sgmentation.DeepLabV3Plus;
using SolviTra.Core.NN.Tester;
using SolviTra.Core.NN.Trainer;
using SolviTra.Core.TorchSharp.Module;
using Xunit;
using static TorchSharp.torch;

namespace SolviTra.Tests.NN;

[Collection(nameof(NNCollection))]
public class NNRuleTests : IDisposable
{
    private readonly NNTestData _data = new();

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Returns the class id of each image's first label, in list order, so a test can watch the ids
    /// change after classes move.
    /// </summary>
    private static int[] LabelIds(ProjectInfo project) => project.ImageInfoList.ReadOnlyInfos.Select(x => x.LabelInfos[0].Class).ToArray();

    [Fact]
    public void ClassUpAndDown_SwapTheLabelsOfTheTwoMovedClasses()
    {
        var project = NNTestData.Project(DeepType.Classification, "#FF0000", "#00FF00", "#0000FF");
        var random = new Random(4);
        // Ids -1 to 2 give one image per class, "-" included, in id order.
        for (int id = -1; id < 3; id++)
            _data.AddImage(project, "TrainSet", id, NNTestData.Stripes(0, random));
        var c1 = project.ClassesInfoList.Find(x => x.Name == "C1");

        // C1 (id 1) goes above C0 (id 0): the two swap ids, "-" and C2 keep theirs.
        Assert.True(project.ClassesInfoList.ClassUp(c1));
        Assert.Equal(["-", "C1", "C0", "C2"], project.ClassesInfoList.ReadOnlyInfos.Select(x => x.Name));
        // The images labelled 0 and 1 swap ids along with their classes, so each image still
        // belongs to the same named class.
        Assert.Equal([-1, 1, 0, 2], LabelIds(project));

        // C1 (now id 0) goes back below C0.
        Assert.True(project.ClassesInfoList.ClassDown(c1));
        Assert.Equal([-1, 0, 1, 2], LabelIds(project));
        // s2i is static and maps a class name to its id; after the move back, C1 has id 1 again.
        Assert.Equal(1, ClassInfoList.s2i["C1"]);
    }

    [Fact]
    public void ProjectSaveLoad_RestoresTheProject_AndBackupDataRemembersIt()
    {
        var path = Path.Combine(_data.Dir, "project.json");
        var project = new ProjectInfo { LoadedProjectPath = path, DeepType = "Segmentation", ModelType = "PSPNet", ModelName = "M" };
        // The first save writes the file so that Load has something to read.
        project.Save();
        // A loaded project shares its lists with the file's, so what is added to it is saved.
        Assert.True(project.Load(path));
        project.ClassesInfoList.Add(new ClassInfo { Name = "A", Color = "#FF0000" });
        // Marked as saved so no label mask is written in the background.
        _data.AddImage(project, "ValidSet", 0, NNTestData.Stripes(0, new Random(5))).LabelUpdated = true;
        project.Save();

        var loaded = new ProjectInfo();
        Assert.True(loaded.Load(path));
        // The type, model, name and path all come back from the file.
        Assert.Equal(("Segmentation", "PSPNet", "M", path), (loaded.DeepType, loaded.ModelType, loaded.ModelName, loaded.LoadedProjectPath));
        Assert.Equal(["-", "A"], loaded.ClassesInfoList.ReadOnlyInfos.Select(x => x.Name));
        var image = Assert.Single(loaded.ImageInfoList.ReadOnlyInfos);
        Assert.Equal(("ValidSet", 0), (image.TrainGroup, image.LabelInfos.Single().Class));
        // A missing file makes Load return false rather than throw.
        Assert.False(new ProjectInfo().Load(Path.Combine(_data.Dir, "missing.json")));

        var backupPath = Path.Combine(_data.Dir, "backup.json");
        // ProjectLoad records the loaded project into the backup file. A fresh BackupData reading
        // that file sees the project's path, its model type, its folder and a recent-projects
        // entry, while LastLoadModelPath, set before the call, is kept.
        new BackupData { FilePath = backupPath, LastLoadModelPath = "models" }.ProjectLoad(loaded);
        var backup = new BackupData { FilePath = backupPath };
        Assert.True(backup.Load());
        Assert.Equal(("models", path, "PSPNet", _data.Dir), (backup.LastLoadModelPath, backup.LastLoadingProjectPath, backup.LastLoadingModelType, backup.LastLoadingDirPath));
        Assert.Equal(("Segmentation", path), (backup.RecentProjectSimpleInfos.Single().DeepType, backup.RecentProjectSimpleInfos.Single().LoadedProjectPath));
    }

    /// <summary>Either augmentor, and whichever of the two entries the map gives first.</summary>
    [Theory]
    [InlineData(false, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public void Augmentors_KeepRotationWithoutCrop_OnInputAndLabelAlike(bool classification, bool labelFirst)
    {
        // An 8-pixel square centred at (8, 8): |x - 8| * 2 < 8 keeps x and y from 5 to 11, bright
        // 180 to 219 on a ground of 40 to 79.
        var square = NNTestData.Square(8, 8, 8, new Random(6));
        var input = new SegGrayInputData();
        input.LoadFromMat(MatHelper.ByteArrayToMat(square, NNTestData.Size, NNTestData.Size, 1));
        var label = new SegGrayLabelData();
        // The label is the same square thresholded at 128: 255 inside and 0 outside, with no
        // values in between.
        label.LoadFromMat(MatHelper.ByteArrayToMat(square.Select(x => (byte)(x > 128 ? 255 : 0)).ToArray(), NNTestData.Size, NNTestData.Size, 1));
        // The rotation is fixed at 180 degrees, and crop, flip, brightness and contrast are
        // switched off, so the turn is the only change and can be checked pixel by pixel.
        IAugmentable augmentor = classification
            ? new ClassificationAugmentor
            {
                MinRotationAngle = 180, MaxRotationAngle = 180, UseRandomCrop = false, UseFlip = false,
                MinBrightness = 0, MaxBrightness = 0, MinContrast = 0, MaxContrast = 0,
            }
            : new SegmentationAugmentor
            {
                MinRotationAngle = 180, MaxRotationAngle = 180, UseRandomCrop = false,
                MinBrightness = 0, MaxBrightness = 0, MinContrast = 0, MaxContrast = 0,
            };

        augmentor.Run(labelFirst
            ? new Dictionary<string, SolviTra.Core.NN.Nets.Common.IData> { ["label"] = label, ["input"] = input }
            : new Dictionary<string, SolviTra.Core.NN.Nets.Common.IData> { ["input"] = input, ["label"] = label });

        // The square at the top left is turned to the bottom right in both images.
        var inputPixels = MatHelper.MatToByteArray(input.OriginImage);
        var labelPixels = MatHelper.MatToByteArray(label.OriginImage);
        // Pixel (8, 8) lies inside the square, and a 180-degree turn of a 32-pixel image moves it
        // to (23, 23), since 31 - 8 = 23.
        int topLeft = 8 * NNTestData.Size + 8, bottomRight = 23 * NNTestData.Size + 23;
        Assert.True(inputPixels[topLeft] < 128 && inputPixels[bottomRight] > 128);
        // The label must stay exactly 0 and 255 at these points, with no blending from the turn.
        Assert.Equal((0, 255), (labelPixels[topLeft], labelPixels[bottomRight]));
    }

    [Fact]
    public void Tester_CountsEveryImageOfAMinibatch_AndFinishesAfterTheLast()
    {
        var project = NNTestData.Project(DeepType.Classification, "#FF0000", "#00FF00");
        var random = new Random(3);
        for (int i = 0; i < 5; i++)
            _data.AddImage(project, "TestSet", i % 2, NNTestData.Stripes(i % 2, random));
        // The tester takes its images from TestImageInfos, here all five.
        project.TestImageInfos = project.ImageInfoList.ReadOnlyInfos.ToList();
        manual_seed(0);
        var net = new TestNet(project, new MobileNetV1("MobileNetV1", NNTestData.Size, NNTestData.Size, 1, project.ClassCount));
        net.Build();
        using var feeder = NNTestData.SetupFeeder(project, FeederType.TestSet, false);
        using var finished = new ManualResetEventSlim();
        var tested = 0;
        // A minibatch size of 2 over five images gives minibatches of 2, 2 and 1.
        using var tester = new TesterBase(net, feeder, project) { MinibatchSize = 2 };
        // Adds up the images of each minibatch event, to compare with the tester's own count.
        tester.MinibatchTested += (minibatch, _) => tested += minibatch["input"].Count;
        // The event is set when the test ends, so the Wait below returns as soon as the last
        // minibatch is done.
        tester.TestFinished += finished.Set;

        Assert.True(tester.Start());
        Assert.True(finished.Wait(TimeSpan.FromSeconds(30)), "test did not finish");
        // Five images in minibatches of two: the last one holds a single image.
        Assert.Equal((5, 5), (tester.TestedImageIndex, tested));
    }

    [Fact]
    public void ProbabilityMapToMat_TakesTheBestClassPerPixel_AndItsColour()
    {
        // Only class id 1 has a colour, pure red.
        var colorMap = new BiDictionary<Color, int> { [Color.FromArgb(255, 0, 0)] = 1 };
        // Two planes of 1x3 pixels: class 1 wins at pixels 0 and 2.
        float[] raw = [0.1f, 0.8f, 0.3f, 0.9f, 0.2f, 0.7f];

        // Raw is laid out plane by plane: class 0 is 0.1, 0.8, 0.3 and class 1 is 0.9, 0.2, 0.7.
        // The larger value per pixel gives 1 (0.9 > 0.1), 0 (0.8 > 0.2) and 1 (0.7 > 0.3).
        var classMat = MatGenerationHelper.ProbabilityMapToMat(raw, 2, 1, 3, colorMap, out var classMap, out var colorMat);

        Assert.Equal([1, 0, 1], classMap);
        Assert.Equal([1, 0, 1], MatHelper.MatToByteArray(classMat));
        // The colour mat has three channels in OpenCV's blue-green-red order, so red is 0, 0, 255.
        // Class 0 has no colour in the map and comes out black.
        Assert.Equal([0, 0, 255, 0, 0, 0, 0, 0, 255], MatHelper.MatToByteArray(colorMat));
    }

    [Fact]
    public void DeepLabV3Plus_RunsOnItsResNetBackbone_AndOwnsItsParameters()
    {
        manual_seed(0);
        using var net = new Modeling("Segmentation", NNTestData.Size, NNTestData.Size, 1, "ResNet101", 2, 16);
        net.eval();
        using var _ = no_grad();

        // The net gives one map per class at the full input size.
        Assert.Equal(new long[] { 1, 2, NNTestData.Size, NNTestData.Size }, net.forward(rand(1, 1, NNTestData.Size, NNTestData.Size)).shape);
        // The backbone's parameters are registered under the net, so they train and save with it;
        // no parameter under a _fc member is registered.
        Assert.Contains(net.named_parameters(), p => p.name.Contains("._layer4."));
        Assert.DoesNotContain(net.named_parameters(), p => p.name.Contains("._fc."));
    }

    [Fact]
    public void NetsBuiltByName_GiveOneScorePerClass_ForOneChannelImages()
    {
        manual_seed(0);
        // All three nets take one channel and give three classes; AlexNet is built for 64 pixels
        // instead of 32.
        ModuleTensor[] nets =
        [
            new MobileNetV1("MobileNetV1", 32, 32, 1, 3),
            new MobileNetV3("MobileNetV3", 32, 32, 1, 3, MobileNetV3.NetType.Large, null, null, 0.2),
            new AlexNet("AlexNet", 64, 64, 1, 3),
        ];
        using var _ = no_grad();
        foreach (var net in nets)
        {
            net.eval();
            // Each net reports its own input size, so the random batch fits whatever size the net
            // was built for.
            var size = net.InputShape();
            // Two images in, two rows of three class scores out.
            Assert.Equal(new long[] { 2, 3 }, net.forward(rand(2, 1, size.Height, size.Width)).shape);
        }
    }
}
