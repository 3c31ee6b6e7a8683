/*
 * Label-side members: the color-to-class map and the IsNonAugmentation flag for one label sample.
 */
using System.Drawing;
using SolviTra.Core.NN.Data;

namespace SolviTra.Core.NN.Nets.Common
{
    public interface IImageLabel
    {
        BiDictionary<Color, int> ColorMap { get; set; }

        bool IsNonAugmentation { get; set; }
    }
}
