/*
 * Augmentation runs over samples keyed by name; INonAugmentable exposes the IsNonAugmentation
 * flag.
 */
using SolviTra.Core.NN.Nets.Common;

namespace SolviTra.Core.NN.Trainer
{
    public interface IAugmentable
    {
        void Run(Dictionary<string, IData> dataMap);
    }

    interface INonAugmentable
    {
        bool IsNonAugmentation { get; set; }
    }
}
