/*
 * Builds an inverted-bottleneck residual block for 4-D image tensors: a 1×1 convolution widens
 * input_channel to bottle_neck_channel, a per-channel 3×3 convolution filters it, SELayer
 * reweights it and a 1×1 convolution narrows it to output_channel. forward runs these stages in
 * that order, each convolution followed by batch norm, with ReLU after the first two, and then
 * adds a shortcut to the result. The shortcut is the input itself when the channel counts match,
 * or a batch norm, ReLU and 1×1 convolution of the input when they differ.
 */
using TorchSharp;
using TorchSharp.Modules;
using SolviTra.Core.NN.Helpers.TorchSharpHelpers;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;

namespace SolviTra.Core.NN.Nets.Modules.Classification
{
    public class MBConv2D : nn.Module<Tensor, Tensor>
    {
        /// <summary>
        /// Set once in the constructor and used by forward to pick the shortcut. For example, 32
        /// channels in and 64 out gives true, so the input is projected to 64 channels before the
        /// add; 64 in and 64 out gives false, and the input is added unchanged.
        /// </summary>
        private bool _is_channel_resized;
        private readonly BatchNorm2D _depthwise_conv_bn;
        private readonly BatchNorm2D _bn_in;
        private readonly BatchNorm2D _bn_out;
        private readonly BatchNorm2D _bn_connect;
        private readonly Conv2D _depthwise_conv;
        private readonly Conv2D _conv_in;
        private readonly Conv2D _conv_out;
        private readonly Conv2D _conv_connect;
        private readonly SELayer _se_layer;

        public MBConv2D(string caller, long input_channel, long output_channel, long bottle_neck_channel, (long w, long h) kernel, (long w, long h) dilation, Device device): base(caller)
        {
            _conv_in = new Conv2D(caller + "conv_in_", input_channel, bottle_neck_channel, (1, 1), (1, 1), (0, 0), (1, 1), PaddingModes.Zeros, 1, true, device: device, is_init: true);
            _bn_in = new BatchNorm2D($"{caller}bn_in_", bottle_neck_channel, 1e-5, 0.1, true, true, device);
            // Groups equal to channels make this depthwise; Conv2D's size-keeping padding leaves
            // height and width unchanged.
            _depthwise_conv = new Conv2D($"{caller}conv_", bottle_neck_channel, bottle_neck_channel, (3, 3), (1, 1), (0, 0), dilation, PaddingModes.Zeros, bottle_neck_channel, bias: true, device: device, is_init: true);
            _depthwise_conv_bn = new BatchNorm2D(caller + "_depthwise_conv_bn", bottle_neck_channel, 1e-5, 0.1, true, true, device);
            _se_layer = new SELayer(caller + "_se_layer", bottle_neck_channel, 16, device);
            _conv_out = new Conv2D(caller + "conv_out_", bottle_neck_channel, output_channel, (1, 1), (1, 1), (0, 0), (1, 1), PaddingModes.Zeros, 1, true, device: device, is_init: true);
            _bn_out = new BatchNorm2D($"{caller}bn_out_", output_channel, 1e-5, 0.1, true, true, device);
            _bn_connect = new BatchNorm2D(caller + "bn_connect_", input_channel, 1e-5, 0.1, true, true, device);
            _conv_connect = new Conv2D(caller + "conv_connect_", input_channel, output_channel, (1, 1), (1, 1), (0, 0), (1, 1), PaddingModes.Zeros, 1, true, device: device, is_init: true);

            _is_channel_resized = input_channel != output_channel;

            // Registers the module fields as submodules so their parameters are seen by optimizers
            // and move with to(). It must follow every field assignment above.
            RegisterComponents();
        }

        public override Tensor forward(Tensor input)
        {
            var x = _conv_in.forward(input);
            x = _bn_in.forward(x);
            x = nn.functional.relu(x);

            x = _depthwise_conv.forward(x);
            x = _depthwise_conv_bn.forward(x);
            x = nn.functional.relu(x);

            x = _se_layer.forward(x);

            x = _conv_out.forward(x);
            // No ReLU follows this batch norm, so the main branch reaches the add with its
            // negative values intact.
            x = _bn_out.forward(x);

            // The add needs both branches to have the same height and width, which the
            // size-keeping convolutions of the main branch give.
            if (_is_channel_resized)
            {
                var connect = _conv_connect.forward(nn.functional.relu(_bn_connect.forward(input)));
                var result = connect.add(x);
                return result;
            }
            else
            {
                var result = input.add(x);
                return result;
            }
        }
    }
}
