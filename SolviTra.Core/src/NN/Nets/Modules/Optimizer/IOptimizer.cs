/*
 * Optimizer state that can be restored from a binary reader, and that can clear gradients.
 */
using System.IO;
using SolviTra.Core.TorchSharp.Common;

namespace SolviTra.Core.NN.Nets.Modules.Optimizer
{
    public interface IOptimizer
    {
        void Load(BinaryReader reader);
        void ZeroGradient();
    }
}
