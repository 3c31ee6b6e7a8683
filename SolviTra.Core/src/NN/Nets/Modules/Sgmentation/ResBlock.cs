/*
 * Runs a pre-activation bottleneck residual block. Three batch norm, ReLU and convolution stages
 * reduce the input to bottle_neck_channel channels, convolve there, and expand to output_channel.
 * That result is added to a shortcut, which is the input itself when the channel counts match, or
 * a batch norm, ReLU and 1x1 convolution of it when they differ.
 */
using TorchSharp;
using SolviTra.Core.NN.Helpers.TorchSharpHelpers;
using Torch = global::TorchSharp.torch;
using nn = global::TorchSharp.torch.nn;

namespace SolviTra.Core.NN.Nets.Modules.Sgmentation
{
    public class ResBlock : nn.Module<Torch.Tensor, Torch.Tensor>
    {
        /// <summary>
        /// This is set once in the constructor and picks the shortcut path in forward.
        /// </summary>
        private bool _is_channel_resized;

        private readonly BatchNorm2D _bn;
        private readonly BatchNorm2D _bn_in;
        private readonly BatchNorm2D _bn_out;
        private readonly BatchNorm2D _bn_connect;

        private readonly Conv2D _conv;
        private readonly Conv2D _conv_in;
        private readonly Conv2D _conv_out;
        private readonly Conv2D _conv_connect;

        public ResBlock(string caller, long input_channel, long output_channel, long bottle_neck_channel, (long, long) kernel, (long, long) dilation, Torch.Device device) : base(caller)
        {
            _bn_in = new BatchNorm2D(caller + "bn_in_", input_channel, device: device);
            _conv_in = new Conv2D(caller + "conv_in_", input_channel, bottle_neck_channel, (1, 1), (1, 1), (0, 0), (1, 1), device);

            _bn = new BatchNorm2D(caller + "bn_", bottle_neck_channel, device: device);
            _conv = new Conv2D(caller + "conv_", bottle_neck_channel, bottle_neck_channel, (3, 3), (1, 1), (0, 0), (1, 1), device);

            _bn_out = new BatchNorm2D(caller + "bn_out_", bottle_neck_channel, device: device);
            _conv_out = new Conv2D(caller + "conv_out_", bottle_neck_channel, output_channel, (1, 1), (1, 1), (0, 0), (1, 1), device);

            _bn_connect = new BatchNorm2D(caller + "bn_connect_", input_channel, device: device);
            _conv_connect = new Conv2D(caller + "conv_connect_", input_channel, output_channel, (1, 1), (1, 1), (0, 0), (1, 1), device);

            // Tensors with different channel counts can't be added, so the input is projected
            // first. A block going from 16 to 32 channels takes the projection path; one going
            // from 32 to 32 takes the identity path.
            _is_channel_resized = input_channel != output_channel;

            // This must follow every layer assignment so that all the layers' parameters register
            // under this block.
            this.RegisterComponents();
        }
        public override Torch.Tensor forward(Torch.Tensor input)
        {
            var bn_in_out = nn.functional.relu(_bn_in.forward(input));
            bn_in_out = _conv_in.forward(bn_in_out);

            var bn_out = nn.functional.relu(_bn.forward(bn_in_out));
            bn_out = _conv.forward(bn_out);

            var bn_outout = nn.functional.relu(_bn_out.forward(bn_out));
            bn_outout = _conv_out.forward(bn_outout);

            if (_is_channel_resized)
            {
                var output = nn.functional.relu(_bn_connect.forward(input));
                output = _conv_connect.forward(output);

                // In both branches the sum has output_channel channels.
                var sum_output = output.add(bn_outout);
                return sum_output;
            }
            else
            {
                var sum_output = input.add(bn_outout);
                return sum_output;
            }

        }
    }
}
