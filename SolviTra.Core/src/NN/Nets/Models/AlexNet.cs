using TorchSharp;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;
using SolviTra.Core.TorchSharp.Module;

namespace SolviTra.Core.NN.Nets.Models
{
    /// <summary>
    /// AlexNet classifier for any input channel count: five convolutions with three max pools,
    /// pooling to 6x6 and three linear layers with dropout. The input must be at least 63 pixels
    /// on each side; the output has shape [N, num_classes].
    /// </summary>
    public class AlexNet : ModuleTensor
    {
        private readonly Module<Tensor, Tensor> _features;
        private readonly Module<Tensor, Tensor> _avgpool;
        private readonly Module<Tensor, Tensor> _fc;

        public AlexNet(string name, long input_width, long input_height, long input_channel, long num_classes = 1000, float dropout = 0.5f, Device? device = null)
            : base(name, input_width, input_height, input_channel, num_classes, device)
        {
            _features = Sequential(
                Conv2d(input_channel, 64, kernel_size: 11, stride: 4, padding: 2), ReLU(true), MaxPool2d(kernel_size: 3, stride: 2),
                Conv2d(64, 192, kernel_size: 5, padding: 2), ReLU(true), MaxPool2d(kernel_size: 3, stride: 2),
                Conv2d(192, 384, kernel_size: 3, padding: 1), ReLU(true),
                Conv2d(384, 256, kernel_size: 3, padding: 1), ReLU(true),
                Conv2d(256, 256, kernel_size: 3, padding: 1), ReLU(true), MaxPool2d(kernel_size: 3, stride: 2));
            _avgpool = AdaptiveAvgPool2d([6, 6]);
            _fc = Sequential(
                Dropout(dropout), Linear(256 * 6 * 6, 4096), ReLU(true),
                Dropout(dropout), Linear(4096, 4096), ReLU(true),
                Linear(4096, num_classes));
            RegisterComponents();

            if (device != null && device.type != DeviceType.CPU)
                this.to(device);
        }

        public override Tensor forward(Tensor input) => _fc.call(_avgpool.call(_features.call(input)).flatten(1));
    }
}
