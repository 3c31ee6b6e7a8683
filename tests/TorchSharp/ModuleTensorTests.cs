/*
 * Checks ModuleTensor through the native TorchSharp library, using two tiny nets on a 3-channel
 * input 3 wide and 2 high. PixelNet overrides forward with a fixed 1x1 convolution, so its outputs
 * can be worked out by hand. ModelAndClassifierNet leaves forward to the base, which runs a model
 * and then a softmax classifier. Input builds a ramp tensor from each net's own input shape. The
 * load test round-trips weights through a memory stream.
 */
using SolviTra.Core.TorchSharp.Helpers;
using SolviTra.Core.TorchSharp.Module;
using TorchSharp.Modules;
using Xunit;
using static TorchSharp.torch;

namespace SolviTra.Tests.TorchSharp;

/// <summary>
/// Runs through the real native library, so it needs the libLibTorchSharp.so patch from
/// Directory.Build.targets on Debian 12.
/// </summary>
public class ModuleTensorTests
{
    /// <summary>
    /// A 1x1 convolution as the whole net: class 0 = channel 0 + channel 1, class 1 = -channel 2.
    /// </summary>
    private sealed class PixelNet : ModuleTensor
    {
        /// <summary>
        /// Three input channels map to two outputs with kernel size 1, so each output pixel depends
        /// only on the same input pixel.
        /// </summary>
        private readonly Conv2d _conv = nn.Conv2d(3, 2, 1);

        public PixelNet() : base(nameof(PixelNet), input_width: 3, input_height: 2, input_channel: 3, class_number: 2)
        {
            using (no_grad())
            {
                // Weights are laid out as [out, in, 1, 1]: output 0 takes (1, 1, 0) and output 1
                // takes (0, 0, -1). The zero bias keeps the sums exact, and no_grad allows the
                // in-place writes into parameters that require grad.
                _conv.weight!.copy_(tensor(new float[] { 1, 1, 0, 0, 0, -1 }).reshape(2, 3, 1, 1));
                _conv.bias!.zero_();
            }
            RegisterComponents();
        }

        public override Tensor forward(Tensor input) => _conv.forward(input);
    }

    /// <summary>
    /// Leaves forward to the base, which runs the model and then the classifier.
    /// </summary>
    private sealed class ModelAndClassifierNet : ModuleTensor
    {
        public ModelAndClassifierNet() : base(nameof(ModelAndClassifierNet), input_width: 3, input_height: 2, input_channel: 3, class_number: 2)
        {
            // These are the base class's fields, which its forward runs in order; Softmax(1)
            // normalises across the two class channels.
            _model = nn.Conv2d(3, 2, 1);
            _classifier = nn.Softmax(1);
            RegisterComponents();
        }
    }

    private static Tensor Input(ModuleTensor net)
    {
        var s = net.InputShape();
        // For shape 3x2x3 the ramp is 0.0 to 1.7 in 18 steps, channel by channel, so pixel i holds
        // i/10, (6+i)/10 and (12+i)/10.
        return arange(s.Channel * s.Height * s.Width, dtype: float32).div(10).reshape(1, s.Channel, s.Height, s.Width);
    }

    [Fact]
    public void Forward_GivesOutputShapeAndClassProbabilitiesPerPixel()
    {
        using var net = new PixelNet();
        using var output = net.forward(Input(net));

        var o = net.OutputShape();
        Assert.Equal((2, 3, 2), (o.Channel, o.Width, o.Height));
        Assert.Equal((1, 3, 2), (net.LabelShape().Channel, net.LabelShape().Width, net.LabelShape().Height));
        Assert.Equal(new long[] { 1, o.Channel, o.Height, o.Width }, output.shape);

        // Input pixel i holds i/10, (6 + i)/10 and (12 + i)/10 in its three channels.
        var raw = TensorHelper.TensorToArray(output, useSoftMax: false);
        // The arrays hold class 0 for all six pixels, then class 1. With two classes softmax is a
        // logistic of the difference: at pixel 0, 0.6 against -1.2 gives 1/(1+e^-1.8), about
        // 0.858.
        var prob = TensorHelper.TensorToArray(output, useSoftMax: true);
        for (var i = 0; i < 6; i++)
        {
            float class0 = (i + (6 + i)) / 10f, class1 = -(12 + i) / 10f;
            Assert.Equal(class0, raw[i], 4);
            Assert.Equal(class1, raw[6 + i], 4);
            Assert.Equal(1 / (1 + MathF.Exp(class1 - class0)), prob[i], 4);
            Assert.Equal(1 - prob[i], prob[6 + i], 4);
        }
    }

    [Fact]
    public void Forward_WithoutOverride_RunsModelThenClassifier()
    {
        using var net = new ModelAndClassifierNet();
        using var output = net.forward(Input(net));

        Assert.Equal(new long[] { 1, 2, 2, 3 }, output.shape);
        // Whatever random weights the convolution starts with, the two channels at each of the six
        // pixels must sum to one.
        Assert.All(output.sum(1).data<float>().ToArray(), total => Assert.Equal(1f, total, 4));
    }

    [Fact]
    public void Load_RestoresSavedWeights()
    {
        using var trained = new PixelNet();
        using var stream = new MemoryStream();
        trained.save(new BinaryWriter(stream));

        using var fresh = new PixelNet();
        // PixelNet always starts with the same fixed weights, so the first parameter is zeroed;
        // matching outputs after Load then prove the weights came from the stream.
        using (no_grad()) fresh.parameters().First().zero_();
        stream.Position = 0;
        fresh.Load(new BinaryReader(stream), strict: true);

        Assert.Equal(trained.forward(Input(trained)).data<float>().ToArray(), fresh.forward(Input(fresh)).data<float>().ToArray());
    }
}
