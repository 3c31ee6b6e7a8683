/*
 * Builds a bottleneck block whose result is a residual sum. A 1x1 convolution widens the input to
 * the bottleneck count, followed by batch norm and ReLU. A second convolution follows with its own
 * batch norm and ReLU, then the squeeze-excitation gate from SELayer. A last 1x1 convolution with
 * batch norm brings it to the output count. When the input and output channel counts differ, the
 * input passes through its own batch norm, ReLU and 1x1 convolution before the two are added.
 * Otherwise the input is added unchanged.
 */
using TorchSharp;
using TorchSharp.Modules;
using SolviTra.Core.NN.Helpers.TorchSharpHelpers;
using static TorchSharp.torch;

namespace SolviTra.Core.NN.Nets.Modules.Classification
{
    public class MBConv2DTest : torch.nn.Module<torch.Tensor, torch.Tensor>
    {
        private readonly BatchNorm2D _depthwise_conv_bn;
        private readonly BatchNorm2D _bn_in;
        private readonly BatchNorm2D _bn_out;
        private readonly BatchNorm2D _bn_connect;
        private readonly Conv2D _depthwise_conv;
        private readonly Conv2D _conv_in;
        private readonly Conv2D _conv_out;
        private readonly Conv2D _conv_connect;
        private bool _is_channel_resized;
        private readonly SELayer _se_layer;


        public MBConv2DTest(
            string caller,
            long input_channel,
            long output_channel,
            long bottle_neck_channel,
            (long, long) kernel,
            (long, long) dilation,
            Device device
        )
            : base(caller)
        {
            _conv_in = new Conv2D(
                caller + "conv_in_",
                input_channel,
                bottle_neck_channel,
                (1, 1),
                (1, 1),
                (0, 0),
                (1, 1),
                PaddingModes.Zeros,
                1,
                false,
                device
            );
            // Weight and Bias receive all-ones and all-zeros tensors here. The weight tensor has
            // one input channel and a 1x1 kernel for each bottleneck channel.
            _conv_in.Weight(ones(bottle_neck_channel, 1, 1, 1));
            _conv_in.Bias(zeros(bottle_neck_channel));
            _bn_in = new BatchNorm2D(caller + "bn_in_", bottle_neck_channel);
            _bn_in.Weight(ones(bottle_neck_channel));
            _bn_in.Bias(zeros(bottle_neck_channel));
            _depthwise_conv = new Conv2D(
                caller + "conv_",
                bottle_neck_channel, bottle_neck_channel, (3, 3), (1, 1), (0, 0), (1, 1),
                PaddingModes.Zeros, bottle_neck_channel, false, device
            );
            _depthwise_conv.Weight(ones(bottle_neck_channel, 1, 1, 1));
            _depthwise_conv.Bias(zeros(bottle_neck_channel));
            _depthwise_conv_bn = new BatchNorm2D(
                caller + "_depthwise_conv_bn",
                bottle_neck_channel
            );
            _depthwise_conv_bn.Weight(ones(bottle_neck_channel));
            _depthwise_conv_bn.Bias(zeros(bottle_neck_channel));
            // The output channel count is passed as SELayer's reduction, so the hidden width is
            // bottle_neck_channel / output_channel in integer division. For example, 2 and 2 give
            // 1, while an output count above the bottleneck count gives 0.
            _se_layer = new SELayer(caller + "_se_layer", bottle_neck_channel, output_channel, device);
            _conv_out = new Conv2D(
                caller + "conv_out_",
                bottle_neck_channel,
                output_channel,
                (1, 1),
                (1, 1),
                (0, 0),
                (1, 1),
                PaddingModes.Zeros,
                1,
                false,
                device
            );
            _bn_out = new BatchNorm2D(caller + "bn_out_", output_channel);
            _bn_connect = new BatchNorm2D(caller + "bn_connect_", input_channel);
            _conv_connect = new Conv2D(
                caller + "conv_connect_",
                input_channel,
                output_channel,
                (1, 1),
                (1, 1),
                (0, 0),
                (1, 1),
                PaddingModes.Zeros,
                1,
                false,
                device
            );
            // Fixed at construction, this chooses which shortcut forward adds. With input 1 and
            // output 2, as in SampleNet's trial block, it is true.
            _is_channel_resized = input_channel != output_channel;
            // Picks up the module fields as submodules, so it has to run after every field above
            // has been assigned.
            RegisterComponents();
        }

        public override Tensor forward(Tensor input)
        {
// data<float>() requires the tensor to hold float32 elements, so forward needs a float32 input to
// get past this line.
List<float> input_OP = input.data<float>().ToList();
            var x = _conv_in.forward(input);
List<float> x_OP = x.data<float>().ToList();
            x = _bn_in.forward(x);
List<float> x_1 = x.data<float>().ToList();
            x = nn.functional.relu(x);
List<float> x_2 = x.data<float>().ToList();
            x = _depthwise_conv.forward(x);
List<float> x_3 = x.data<float>().ToList();
            x = _depthwise_conv_bn.forward(x);
            x = nn.functional.relu(x);
            // SELayer scales each bottleneck channel by a factor between 0 and 1 and keeps the
            // shape.
            x = _se_layer.forward(x);
            x = _conv_out.forward(x);
            x = _bn_out.forward(x);

            // Both branches add x to a shortcut, so x must match it: output_channel channels and
            // the input's height and width.
            if (_is_channel_resized)
            {
                // Channel counts differ, so the raw input goes through batch norm and ReLU, then a
                // 1x1 convolution to output_channel so the sum lines up.
                Tensor connect = nn.functional.relu(_bn_connect.forward(input));
                connect = _conv_connect.forward(connect);
                var final = connect.add(x);

                return final;
            }
            else
            {
                // The channel counts are equal here, so the input is added as is; this needs x to
                // have kept the input's spatial size.
                return input.add(x);
            }
        }
    }
}
