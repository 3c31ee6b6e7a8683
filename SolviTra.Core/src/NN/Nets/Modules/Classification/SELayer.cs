/*
 * Squeeze-and-excitation gate. It averages each channel of a 4D batch to one number and passes
 * that vector through a narrow layer with ReLU and a wide layer with sigmoid. Every input channel
 * is then scaled by its resulting weight. The constructor fixes both widths, and forward expects
 * inputs with num_channels channels.
 */
using TorchSharp;
using static TorchSharp.torch;

namespace SolviTra.Core.NN.Nets.Modules.Classification
{
    public class SELayer : torch.nn.Module<torch.Tensor, torch.Tensor>
    {
        private readonly torch.nn.Module<torch.Tensor, torch.Tensor> _fc1;
        private readonly torch.nn.Module<torch.Tensor, torch.Tensor> _fc2;

        public SELayer(
            string caller,
            long num_channels,
            long reduction,
            Device device
        ) : base(caller)
        {
            // The hidden width is num_channels / reduction in integer division; for example, 64
            // and 4 give 16.
            _fc1 = torch.nn.Linear(num_channels, num_channels / reduction, true, device);
            _fc2 = torch.nn.Linear(num_channels / reduction, num_channels, true, device);
            register_module(caller + "_fc1", _fc1);
            register_module(caller + "_fc2", _fc2);
        }

        public override Tensor forward(Tensor input)
        {
            var batch_size = input.shape[0];
            var channel_size = input.shape[1];

            // Pooling to 1x1 and viewing the result turns (B, C, H, W) into (B, C), one mean per
            // channel.
            var y = nn.functional.adaptive_avg_pool2d(input, new long[] { 1, 1 }).view(batch_size, channel_size);
            y = _fc2.forward(nn.functional.relu(_fc1.forward(y))).sigmoid();
            // The weights are reshaped to (B, C, 1, 1) and expanded over height and width, so each
            // pixel of a channel gets the same factor.
            y = input * (y.view(batch_size, channel_size, 1, 1).expand_as(input));
            return y;
        }
    }
}
