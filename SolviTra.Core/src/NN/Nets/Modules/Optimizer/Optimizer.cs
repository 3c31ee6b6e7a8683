/*
 * Abstract base for the Adam and AdamW wrappers. It routes TorchSharp's zero_grad, step and
 * state_dict to the abstract ZeroGradient, Step and StateDictionary, and provides Decode for the
 * counts that Load reads. Its constructor keeps none of its arguments.
 */
using System.Collections.Generic;
using System.IO;
using TorchSharp.Modules;
using SolviTra.Core.NN.Helpers.TorchSharpHelpers;
using static TorchSharp.torch;
using static TorchSharp.torch.optim.lr_scheduler;
using Adam = TorchSharp.Modules.Adam;
using AdamW = TorchSharp.Modules.AdamW;

namespace SolviTra.Core.NN.Nets.Modules.Optimizer
{
    public abstract class Optimizer : OptimizerHelper, IOptimizer
    {
        public Optimizer(IEnumerable<Parameter> parameters,
            double lr = 1E-3, double beta1 = 0.9, double beta2 = 0.999, double eps = 1E-08, double weight_decay = 0, bool amsgrad = false, bool maximize = false) : base()
        {
        }


        /// <summary>
        /// Reads a little-endian base-128 integer: each byte contributes its low 7 bits at the next
        /// 7-bit position, and a set high bit means another byte follows. For example, bytes 0xAC
        /// 0x02 give 44 + 2×128 = 300.
        /// </summary>
        protected static long Decode(BinaryReader reader)
        {
            var count = 0L;
            var shift = 0;
            while (true)
            {
                long b = reader.ReadByte();
                count += (b & (~0x80)) << shift * 7;

                if ((b & 0x80) == 0)
                    break;
                shift++;
            }

            return count;
        }

        public abstract void Load(BinaryReader reader);

        public abstract void ZeroGradient();

        public abstract void Step();

        public abstract StateDictionary StateDictionary();

        // The base class keeps no parameter groups or native handle of its own, so TorchSharp's
        // optimizer calls are forwarded to the wrapped optimizer.
        public override void zero_grad() => ZeroGradient();

        public override Tensor step(Func<Tensor> closure = null)
        {
            // The closure runs before Step so that the gradients it computes are the ones applied.
            // With no closure, null is returned.
            var loss = closure?.Invoke();
            Step();
            return loss;
        }

        public override StateDictionary state_dict() => StateDictionary();
    }
}
