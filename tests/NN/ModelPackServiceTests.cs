/*
 * Checks that a net packed with its optimizer and project data unpacks as the same net type and
 * optimizer, with the project's class names and colours and its input width. The rebuilt net must
 * also give the same output as the one that was saved. The ResNet case runs one optimizer step
 * first, so the package holds changed weights and AdamW state, not only the seeded start. Fixed
 * seeds, eval mode and no_grad make the two forward passes comparable.
 */
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Nets.Models;
using SolviTra.Core.NN.Nets.Modules.Optimizer;
using SolviTra.Core.NN.Nets.Modules.Sgmentation;
using SolviTra.Core.NN.Services;
using Xunit;
using static TorchSharp.torch;

namespace SolviTra.Tests.NN;

[Collection(nameof(NNCollection))]
public class ModelPackServiceTests : IDisposable
{
    /// <summary>
    /// Gives each test its own temp directory, which Dispose deletes.
    /// </summary>
    private readonly NNTestData _data = new();

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// With an ROI the package holds the ROI's divided size; without one (a new project) the
    /// project's input size, and packing adds no ROI to the project.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PackSave_ThenUnPackLoad_RebuildsTheSameNet(bool withRoi)
    {
        var project = NNTestData.Project(DeepType.Classification, "#FF0000", "#00FF00");
        project.ModelType = "ResNet";
        // With a divide factor of 1, the divided width of the 32-pixel ROI equals the project's
        // 32-pixel input width, so "32" is expected in both cases.
        project.DivideFactor = 1;
        if (withRoi)
            project.RoiInfoList.Add(new RoiInfo { Name = "Roi1", LabelNode = NNTestData.Rect(16, 16, NNTestData.Size) });

        manual_seed(0);
        var module = new ResNet(ResNet.LayerType.R018, NNTestData.Size, NNTestData.Size, 1, project.ClassCount);
        var optimizer = new AdamWOptimizer(module.parameters());
        // Two random 32x32 one-channel images, used again after loading so both nets see the same
        // input.
        var input = rand(2, 1, NNTestData.Size, NNTestData.Size);
        optimizer.zero_grad();
        // One backward pass and step moves the weights away from their seeded values and gives the
        // optimizer state to pack.
        module.forward(input).sum().backward();
        optimizer.step();

        var path = Path.Combine(_data.Dir, "model.pt");
        var service = new ModelPackService(project);
        service.PackSave(module, optimizer, path);
        // "CPU" is the device the net is rebuilt on, and infos returns the package's string lists
        // by key.
        service.UnPackLoad(out var loaded, out var loadedOptimizer, path, out var infos, "CPU");

        Assert.IsType<ResNet>(loaded);
        Assert.Equal("R018", loaded.GetName());
        Assert.IsType<AdamWOptimizer>(loadedOptimizer);
        // Each class is packed as "name,colour", with "-" first, then C0 and C1.
        Assert.Equal(["-,#000000", "C0,#FF0000", "C1,#00FF00"], infos["ModelClassNameColor"]);
        Assert.Equal("32", infos["ModelDividWidth"].Single());
        Assert.Equal(withRoi ? 1 : 0, project.RoiInfoList.Count);

        // Both nets go into eval mode, so batch norm uses its running statistics instead of the
        // batch's, and the forward passes change no state.
        module.eval();
        loaded.eval();
        using var _ = no_grad();
        var expected = module.forward(input);
        var actual = loaded.forward(input);
        Assert.Equal(expected.shape, actual.shape);
        Assert.True(expected.allclose(actual), "the rebuilt net gives another output");
    }

    [Fact]
    public void PackSave_ThenUnPackLoad_RebuildsAPSPNet()
    {
        var project = NNTestData.Project(DeepType.Segmentation, "#FF0000");
        project.ModelType = "PSPNet";
        manual_seed(0);
        // PSPNet is packed without a training step, so only the rebuild and the matching output
        // are tested here.
        var module = new PSPNet("PSPNet", NNTestData.Size, NNTestData.Size, 1, project.ClassCount);
        var path = Path.Combine(_data.Dir, "psp.pt");
        var service = new ModelPackService(project);
        service.PackSave(module, new AdamWOptimizer(module.parameters()), path);
        service.UnPackLoad(out var loaded, out _, path, out _, "CPU");

        Assert.IsType<PSPNet>(loaded);
        module.eval();
        loaded.eval();
        using var noGrad = no_grad();
        var input = rand(1, 1, NNTestData.Size, NNTestData.Size);
        Assert.True(module.forward(input).allclose(loaded.forward(input)), "the rebuilt net gives another output");
    }
}
