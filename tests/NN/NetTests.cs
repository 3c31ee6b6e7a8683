using SolviTra.Core.NN.Nets.Models;
using SolviTra.Core.NN.Nets.Modules.Classification;
using SolviTra.Core.NN.Nets.Modules.Sgmentation;
using SolviTra.Core.NN.Nets.Modules.Sgmentation.DeepLabV3Plus;
using Xunit;
using static TorchSharp.torch;

namespace SolviTra.Tests.NN;

[Collection(nameof(NNCollection))]
public class NetTests
{
    /// <summary>
    /// Built with the default device and no sample file, SampleNet gives one score per class
    /// for its 128-pixel input, and PSPNet one map per class at the size it was built for, square
    /// or not.
    /// </summary>
    [Fact]
    public void SampleNetAndPSPNet_BuildWithTheDefaultDevice_AndKeepTheirSizes()
    {
        manual_seed(0);
        using var _ = no_grad();
        using var sample = new SampleNet("SampleNet", 128, 128, 1, 2);
        sample.eval();
        Assert.Equal(new long[] { 1, 2, 1, 1 }, sample.forward(rand(1, 1, 128, 128)).shape);

        // Sizes whose ratio to the pyramid grids is no power of two, and a non-square one.
        foreach (var (width, height) in new[] { (32L, 32L), (224L, 224L), (64L, 32L) })
        {
            using var psp = new PSPNet("PSPNet", width, height, 1, 3);
            psp.eval();
            Assert.Equal(new long[] { 1, 3, height, width }, psp.forward(rand(1, 1, height, width)).shape);
        }
    }

    [Fact]
    public void MobileNetV2_StemHas32Channels_ForAThreeChannelImage()
    {
        manual_seed(0);
        using var net = new MobileNetV2("MobileNetV2", 32, 32, 3, 2);
        Assert.Equal(new long[] { 32, 3, 3, 3 }, net.parameters().First(p => p.dim() == 4).shape);
        net.eval();
        using var _ = no_grad();
        Assert.Equal(new long[] { 1, 2 }, net.forward(rand(1, 3, 32, 32)).shape);
    }

    /// <summary>
    /// The pooling branch runs the layers it owns: they get gradients, and eval() puts its batch
    /// norm on the running statistics, so one image no longer normalises to zero.
    /// </summary>
    [Fact]
    public void ASPPPooling_TrainsAndSwitchesTheLayersItOwns()
    {
        manual_seed(0);
        using var pool = new DeepLabV3Plus.ASPPPooling("p", 4, 8);
        pool.forward(rand(2, 4, 3, 3)).sum().backward();
        Assert.All(pool.parameters(), p => Assert.NotNull(p.grad));

        pool.eval();
        using var _ = no_grad();
        Assert.True(pool.forward(ones(1, 4, 3, 3)).abs().sum().item<float>() > 0);
    }
}
