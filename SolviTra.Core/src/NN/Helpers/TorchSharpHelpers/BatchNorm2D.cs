/*
 * Wraps TorchSharp's BatchNorm2d in a module registered under the given name; forward passes the
 * input straight to it, and Weight and Bias swap its scale and shift for new parameters built from
 * the given tensors.
 */
using TorchSharp;
using TorchSharp.Modules;
using static TorchSharp.torch;
using static TorchSharp.torch.nn;

namespace SolviTra.Core.NN.Helpers.TorchSharpHelpers
{
    /// <summary>
    /// Named 2-D batch normalisation whose scale and shift can be replaced.
    /// </summary>
    public class BatchNorm2D : Module<Tensor, Tensor>
    {
        private readonly BatchNorm2d _bn;

        public BatchNorm2D(string name, long features, double eps = 1e-5, double momentum = 0.1, bool affine = true, bool track_running_stats = true, Device? device = null)
            : base(name)
        {
            _bn = nn.BatchNorm2d(features, eps, momentum, affine, track_running_stats, device);
            // Registers _bn as a submodule, so its parameters and running statistics belong to
            // this module.
            RegisterComponents();
        }

        public void Weight(Tensor weight) => _bn.weight = new Parameter(weight);

        public void Bias(Tensor bias) => _bn.bias = new Parameter(bias);

        public override Tensor forward(Tensor input) => _bn.call(input);
    }
}
