/*
 * One input sample: it is loaded from a file or a Mat, carries ImageInfo and an optional Roi, and
 * yields flat float data for a Shape.
 */
using Emgu.CV;
using SolviTra.Core.NN.Infomation;
using System.Drawing;
using SolviTra.Core.TorchSharp.Common;

namespace SolviTra.Core.NN.Nets.Common
{
    public interface IData
    {
        void LoadFromFile(string filePath, int ch, Rectangle roi = default);

        void LoadFromMat(Mat mat);

        float[] GetRawData(Shape shape);
        void SetData(ImageInfo imageInfo);
        Rectangle Roi { get; set; }

    }
}
