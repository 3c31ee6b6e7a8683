/*
 * Standardizes a resized grayscale image: each pixel becomes (value - mean) / stddev over the
 * whole image. For example, pixels 10 and 30 give a mean of 20 and a stddev of 10, so they map to
 * -1 and 1.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using SolviTra.Core.Image.Helpers;

namespace SolviTra.Core.NN.Data
{
    public class SegGrayInputData : ImageData
    {
        public override bool Interpolation { get; } = true;

        public override ImreadModes ImreadMode { get; } = ImreadModes.Grayscale;

        public override float[] GenerateRawData()
        {
            MCvScalar colorMean = new MCvScalar();
            MCvScalar colorStddev = new MCvScalar();
            CvInvoke.MeanStdDev(ResizedImage, ref colorMean, ref colorStddev);

            double mean = colorMean.V0;
            // On a uniform image the stddev is 0, so the inverse is set to 0 and every output is 0
            // instead of a division by zero.
            double stddevInv = colorStddev.V0 > 0 ? 1.0 / colorStddev.V0 : 0.0;

            byte[] imageArray = ResizedImage.MatToByteArray();

            return Array.ConvertAll(imageArray, x => (float)((x - mean) * stddevInv));
        }
    }
}
