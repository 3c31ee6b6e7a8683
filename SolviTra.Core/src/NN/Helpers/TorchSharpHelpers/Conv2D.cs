using TorchSharp;
using TorchSharp.Modules;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;

namespace SolviTra.Core.NN.Helpers.TorchSharpHelpers
{
    /// <summary>
    /// Named 2-D convolution. The padding given is added to the size-keeping padding
    /// dilation * (kernel - 1) / 2, so a stride-1 layer with (0, 0) keeps height and width, as the
    /// residual adds of its callers need. is_init replaces the default weights with Kaiming normal
    /// ones and zeroes the bias.
    /// </summary>
    public class Conv2D : Module<Tensor, Tensor>
    {
        private readonly Conv2d _conv;

        public Conv2D(string name, long in_channels, long out_channels,
            (long, long)? kernel_size = null, (long, long)? stride = null, (long, long)? padding = null, (long, long)? dilation = null,
            PaddingModes padding_mode = PaddingModes.Zeros, long groups = 1, bool bias = true, Device? device = null, bool is_init = false)
            : base(name)
        {
            var (kh, kw) = kernel_size ?? (3, 3);
            var (dh, dw) = dilation ?? (1, 1);
            var (ph, pw) = padding ?? (0, 0);
            _conv = nn.Conv2d(in_channels, out_channels, (kh, kw), stride ?? (1, 1),
                (ph + dh * (kh - 1) / 2, pw + dw * (kw - 1) / 2), (dh, dw), padding_mode, groups, bias, device);
            if (is_init)
            {
                init.kaiming_normal_(_conv.weight, mode: init.FanInOut.FanOut, nonlinearity: init.NonlinearityType.ReLU);
                if (_conv.bias is not null)
                    init.zeros_(_conv.bias);
            }
            RegisterComponents();
        }

        public Conv2D(string name, long in_channels, long out_channels, (long, long) kernel_size, (long, long) stride, (long, long) padding, (long, long) dilation, Device device)
            : this(name, in_channels, out_channels, kernel_size, stride, padding, dilation, PaddingModes.Zeros, 1, true, device)
        {
        }

        /// <summary>
        /// Replaces the kernel with the given tensor; the layer keeps its stride, padding and groups.
        /// </summary>
        public void Weight(Tensor weight) => _conv.weight = new Parameter(weight);

        public void Bias(Tensor bias) => _conv.bias = new Parameter(bias);

        public override Tensor forward(Tensor input) => _conv.call(input);
    }
}
