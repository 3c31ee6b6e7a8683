using System.Drawing;
using Emgu.CV;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.NN.Data;

namespace SolviTra.Core.NN.Helpers
{
    public static class MatGenerationHelper
    {
        /// <summary>
        /// raw holds channel planes of height x width scores. Each pixel takes the class with the
        /// highest score (the lower class on a tie). Returns that class map as a single-channel
        /// 8-bit Mat; colorMat gets the BGR colour that colorMap gives each class, black when a
        /// class has none.
        /// </summary>
        public static Mat ProbabilityMapToMat(float[] raw, int channel, int height, int width, BiDictionary<Color, int> colorMap, out int[] classMap, out Mat colorMat)
        {
            var plane = height * width;
            classMap = new int[plane];
            var classBytes = new byte[plane];
            var bgr = new byte[plane * 3];
            for (int i = 0; i < plane; i++)
            {
                int maxIndex = 0;
                for (int c = 1; c < channel; c++)
                {
                    if (raw[c * plane + i] > raw[maxIndex * plane + i])
                        maxIndex = c;
                }
                classMap[i] = maxIndex;
                classBytes[i] = (byte)maxIndex;
                if (colorMap.TryGetBySecond(maxIndex, out var color))
                {
                    bgr[i * 3] = color.B;
                    bgr[i * 3 + 1] = color.G;
                    bgr[i * 3 + 2] = color.R;
                }
            }
            colorMat = MatHelper.ByteArrayToMat(bgr, width, height, 3);
            return MatHelper.ByteArrayToMat(classBytes, width, height, 1);
        }
    }
}
