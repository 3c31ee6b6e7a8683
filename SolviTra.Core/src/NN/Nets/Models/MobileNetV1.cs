using TorchSharp;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;
using SolviTra.Core.TorchSharp.Module;

namespace SolviTra.Core.NN.Nets.Models
{
    /// <summary>
    /// MobileNet v1 classifier: a stride-2 3x3 stem, thirteen depthwise-separable blocks (five of
    /// them stride 2, so the input shrinks 32 times), global average pooling and one linear head.
    /// The output has shape [N, num_classes].
    /// </summary>
    public class MobileNetV1 : ModuleTensor
    {
        private readonly Module<Tensor, Tensor> _features;
        private readonly Module<Tensor, Tensor> _fc;

        public MobileNetV1(string name, long input_width, long input_height, long input_channel, long num_classes = 1000, Device? device = null)
            : base(name, input_width, input_height, input_channel, num_classes, device)
        {
            // Output channels and stride of each depthwise-separable block.
            (long, long)[] blocks = [(64, 1), (128, 2), (128, 1), (256, 2), (256, 1), (512, 2),
                (512, 1), (512, 1), (512, 1), (512, 1), (512, 1), (1024, 2), (1024, 1)];
            var layers = new List<Module<Tensor, Tensor>> { ConvBnRelu(input_channel, 32, 3, 2, 1) };
            long channel = 32;
            foreach (var (output_channel, stride) in blocks)
            {
                layers.Add(ConvBnRelu(channel, channel, 3, stride, channel));
                layers.Add(ConvBnRelu(channel, output_channel, 1, 1, 1));
                channel = output_channel;
            }
            layers.Add(AdaptiveAvgPool2d(1));
            layers.Add(Flatten(1));
            _features = Sequential(layers);
            _fc = Linear(channel, num_classes);
            RegisterComponents();

            if (device != null && device.type != DeviceType.CPU)
                this.to(device);
        }

        private static Module<Tensor, Tensor> ConvBnRelu(long input_channel, long output_channel, long kernel, long stride, long groups)
            => Sequential(
                Conv2d(input_channel, output_channel, kernel, stride, kernel / 2, groups: groups, bias: false),
                BatchNorm2d(output_channel),
                ReLU(true));

        public override Tensor forward(Tensor input) => _fc.call(_features.call(input));
    }
}
