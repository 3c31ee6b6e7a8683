using TorchSharp;
using TorchSharp.Modules;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;

namespace SolviTra.Core.NN.Helpers.TorchSharpHelpers
{
    /// <summary>
    /// Named 2-D transposed convolution; kernel 4, stride 2, padding 1 doubles height and width.
    /// The layer is created on real_device when given, otherwise on device.
    /// </summary>
    public class ConvTranspose2D : Module<Tensor, Tensor>
    {
        private readonly ConvTranspose2d _conv;

        public ConvTranspose2D(string name, long in_channels, long out_channels, long kernelSize, long stride = 1, long padding = 0, long output_padding = 0, long dilation = 1,
            PaddingModes padding_mode = PaddingModes.Zeros, long groups = 1, bool bias = true, Device? device = null, Device? real_device = null)
            : base(name)
        {
            _conv = nn.ConvTranspose2d(in_channels, out_channels, kernelSize, stride, padding, output_padding, dilation, padding_mode, groups, bias, real_device ?? device);
            RegisterComponents();
        }

        public override Tensor forward(Tensor input) => _conv.call(input);
    }
}
