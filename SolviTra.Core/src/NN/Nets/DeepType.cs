/*
 * Task kinds a network serves; Invalid comes first, so it is the default value.
 */
namespace SolviTra.Core.NN.Nets
{
    public enum DeepType
    {
        Invalid,
        Classification,
        Detection,
        Segmentation,
    }
}
