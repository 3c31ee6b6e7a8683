/*
 * Supplies the NN tests with a shared collection that runs them one at a time, and a fixture that
 * makes projects and synthetic 32x32 grayscale images in a temp folder. It also sets up feeders
 * with an input stream and a label stream, and provides TestNet, a small INeuralNet that trains
 * and validates a given module. A test builds a project with Project, adds images with AddImage,
 * sets up a feeder with SetupFeeder, and then drives TestNet through a trainer or tester. Noise
 * comes from a Random the caller seeds, so the images repeat from run to run.
 */
using System.Drawing;
using Emgu.CV;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Spatials;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.NN.Nets.Modules.Optimizer;
using SolviTra.Core.NN.Services;
using SolviTra.Core.NN.Structure.VisualTreeStructures;
using SolviTra.Core.NN.Trainer;
using SolviTra.Core.TorchSharp.Common;
using SolviTra.Core.TorchSharp.Module;
using RectShape = SolviTra.Core.VisualTree.Shapes.RectShape;
using Xunit;
using static TorchSharp.torch;

namespace SolviTra.Tests.NN;

/// <summary>
/// Class lists, the project's image infos and the feeders' trainer share static state, so these
/// tests run one at a time.
/// </summary>
[CollectionDefinition(nameof(NNCollection), DisableParallelization = true)]
public class NNCollection
{
}

/// <summary>Projects and 32x32 grayscale images the tests make themselves.</summary>
internal sealed class NNTestData : IDisposable
{
    /// <summary>
    /// The width and height of every test image and of the nets' default input.
    /// </summary>
    public const int Size = 32;

    /// <summary>
    /// Limits TorchSharp to two threads once, before any member of NNTestData is first used.
    /// </summary>
    static NNTestData() => set_num_threads(2);

    /// <summary>
    /// Each instance gets a fresh temp directory, which Dispose deletes with its contents.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("solvitra-nn-").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    /// <summary>
    /// A project whose class list starts with "-" (id -1), so the named classes get ids 0, 1...
    /// </summary>
    public static ProjectInfo Project(DeepType deepType, params string[] classColors)
    {
        // EDeepType is static, so it holds for every project until the next call; TestNet.Labels
        // reads it to choose its label form.
        ProjectInfo.EDeepType = deepType;
        var project = new ProjectInfo { DeepType = deepType.ToString(), ImageChannel = 1, InputWidth = Size, InputHeight = Size };
        var classes = new List<ClassInfo> { new() { Name = "-", Color = "#000000" } };
        classes.AddRange(classColors.Select((color, i) => new ClassInfo { Name = $"C{i}", Color = color }));
        // The class list and the image list are each given the other, so moving a class rewrites
        // the ids in the images' labels.
        project.ClassesInfoList.Init(project.ImageInfoList, classes);
        // The image list starts empty.
        project.ImageInfoList.Init([], project.ClassesInfoList);
        return project;
    }

    /// <summary>Adds an image with one label of class id classId.</summary>
    public ImageInfo AddImage(ProjectInfo project, string group, int classId, byte[] pixels, LabelNode? labelNode = null)
    {
        // The file name is the image count before the add, so images are named 0.png, 1.png and so
        // on, in order; the segmentation test looks for 0.label.png beside the first.
        var path = Path.Combine(Dir, $"{project.ImageInfoList.Count}.png");
        MatHelper.ByteArrayToMat(pixels, Size, Size, 1).Save(path);
        // Without a shape, the label gets an empty LabelNode.
        var info = new ImageInfo { FullPath = path, TrainGroup = group, LabelInfos = [new LabelInfo { Class = classId, LabelNode = labelNode ?? new LabelNode() }] };
        project.ImageInfoList.Add(info, group);
        return info;
    }

    /// <summary>Horizontal stripes for class id 0, vertical ones for class id 1, with noise.</summary>
    public static byte[] Stripes(int classId, Random random)
    {
        var pixels = new byte[Size * Size];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                pixels[y * Size + x] = (byte)(((classId == 0 ? y : x) / 4 % 2 == 0 ? 60 : 190) + random.Next(40));
        return pixels;
    }

    /// <summary>A bright square with its centre at (cx, cy) on a dark noisy ground.</summary>
    public static byte[] Square(int cx, int cy, int side, Random random)
    {
        var pixels = new byte[Size * Size];
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                pixels[y * Size + x] = (byte)((Math.Abs(x - cx) * 2 < side && Math.Abs(y - cy) * 2 < side ? 180 : 40) + random.Next(40));
        return pixels;
    }

    /// <summary>
    /// Builds a square shape of the given side, positioned at the given centre, to match an image
    /// drawn by Square.
    /// </summary>
    public static LabelNode Rect(double cx, double cy, double side)
        => new() { Shape = new RectShape(side, side), Position = new Vector2d(cx, cy) };

    public static Feeder SetupFeeder(ProjectInfo project, FeederType feederType, bool randomBatchMode)
    {
        var feeder = new Feeder(project, feederType);
        // Each image is read as a .png input tensor and a .png label tensor; IsLabel marks the
        // second entry.
        feeder.Setup(
        [
            new DataSetDescription { Extension = ".png", DataType = typeof(SegGrayInputData), TensorName = "input" },
            new DataSetDescription { Extension = ".png", DataType = typeof(SegGrayLabelData), TensorName = "label", IsLabel = true },
        ], 0, randomBatchMode, false);
        // The feeder is started here and returned for the caller to dispose.
        feeder.Run();
        return feeder;
    }
}

/// <summary>
/// The program's nets (ClassificationNet, SegmentationNet) live in the app, and nothing in this
/// part implements INeuralNet, so this small one feeds a net of this part the way they do:
/// one-channel input, the first label's class id for classification, the colour-mapped mask for
/// segmentation, and an AdamW optimizer driven through TorchSharp's zero_grad/step.
/// </summary>
internal sealed class TestNet(ProjectInfo project, ModuleTensor module) : INeuralNet
{
    public ModuleTensor Module { get; } = module;
    /// <summary>
    /// AdamW is made once over the module's parameters, so every step updates the same state.
    /// </summary>
    public Optimizer Optimizer { get; } = new AdamWOptimizer(module.parameters());
    /// <summary>
    /// Filled by Build and read by Input and Labels, so Build must run before any training or
    /// testing.
    /// </summary>
    public IDictionary<string, Shape> ShapeMap { get; } = new Dictionary<string, Shape>();
    /// <summary>
    /// Empty until a test adds colours; Labels gives it to each label item so mask colours map to
    /// class ids.
    /// </summary>
    public BiDictionary<Color, int> ColorMap { get; } = new();
    public List<float> ClassBalance { get; set; } = [];

    public bool Build()
    {
        ShapeMap["input"] = Module.InputShape();
        ShapeMap["label"] = Module.LabelShape();
        return true;
    }

    public void Train(IDictionary<string, IList<IData>> minibatch, out double loss)
    {
        // Train mode makes layers such as batch norm behave as in training; Validation switches
        // back to eval.
        Module.train();
        // Tensors created during the step are disposed when the scope ends, which is why the loss
        // is read out with item first.
        using var scope = NewDisposeScope();
        Optimizer.zero_grad();
        var lossTensor = nn.functional.cross_entropy(Module.forward(Input(minibatch)), Labels(minibatch));
        lossTensor.backward();
        Optimizer.step();
        loss = lossTensor.item<float>();
    }

    public void Validation(IDictionary<string, IList<IData>> minibatch, IList<string> tensorNames, out IDictionary<string, IList<float[]>> validOutputs)
    {
        Module.eval();
        using var scope = NewDisposeScope();
        using var noGrad = no_grad();
        // Softmax over dimension 1 turns each row of scores into class probabilities.
        var output = Module.forward(Input(minibatch)).softmax(1);
        var labels = Labels(minibatch);
        validOutputs = new Dictionary<string, IList<float[]>>
        {
            ["output"] = Enumerable.Range(0, (int)output.shape[0]).Select(i => output[i].data<float>().ToArray()).ToList(),
            ["label"] = Enumerable.Range(0, (int)labels.shape[0]).Select(i => labels[i].to(float32).data<float>().ToArray()).ToList(),
        };
    }

    private Tensor Input(IDictionary<string, IList<IData>> minibatch)
    {
        var shape = ShapeMap["input"];
        // Joins every item's raw data at the input shape and views it as batch × channel × height
        // × width.
        var data = minibatch["input"].SelectMany(d => d.GetRawData(shape)).ToArray();
        return tensor(data).view(minibatch["input"].Count, shape.Channel, shape.Height, shape.Width);
    }

    private Tensor Labels(IDictionary<string, IList<IData>> minibatch)
    {
        // For classification, the targets come from the input items' image infos: the first
        // label's class id, as long values for cross_entropy.
        if (ProjectInfo.EDeepType == DeepType.Classification)
            return tensor(minibatch["input"].Select(d => (long)((ImageData)d).ImageInfo.LabelInfos.First().Class).ToArray());

        var shape = ShapeMap["label"];
        var data = minibatch["label"].SelectMany(d =>
        {
            ((IImageLabel)d).ColorMap = ColorMap;
            return d.GetRawData(shape);
        }).ToArray();
        // Segmentation masks are viewed as batch × height × width and cast to int64, as
        // cross_entropy expects for class targets.
        return tensor(data).view(minibatch["label"].Count, shape.Height, shape.Width).to(int64);
    }

    /// <summary>
    /// Packs the module, the optimizer and the captured project through ModelPackService.
    /// </summary>
    public void Save(string filePath) => new ModelPackService(project).PackSave(Module, Optimizer, filePath);

    public void Inference(IDictionary<string, IList<IData>> minibatch, out IDictionary<string, IList<float[]>> inferenceOutputs) => throw new NotSupportedException();
    public void GetLastValidationScore(out float globalAccuracy, out float intersectionOverUnions) => throw new NotSupportedException();
    public Mat GetResizedImageFromMinibatch(IDictionary<string, IList<IData>> minibatch, string key) => throw new NotSupportedException();
    public Mat ProbabilityMapToMat(float[] raw, int channel, int height, int width, BiDictionary<Color, int> colorMap, out int[] classMap) => throw new NotSupportedException();
    public bool Load(string filePath, out Dictionary<string, List<string>> modelClassInfos, bool modelWarmingUp = true) => throw new NotSupportedException();
    public void Clear() { }
}
