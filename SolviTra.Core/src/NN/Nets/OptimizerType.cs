/*
 * Selectable training optimizers; Adam is first and so is the default value.
 */
namespace SolviTra.Core.NN.Nets
{
    public enum OptimizerType
    {
        Adam,
        AdamW,
        Lion,
    }
}
