/*
 * Holds one image sample and turns it into a flat float array for a network input of a given
 * shape. First call LoadFromFile or LoadFromMat to fill OriginImage. GetRawData then crops it to
 * Roi if one is set, passes it through PaddingAndResize to the shape's width and height, and
 * stores the result in ResizedImage. The subclass's GenerateRawData reads only ResizedImage, so it
 * depends on that order.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using System.Drawing;
using System.IO;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.TorchSharp.Common;

namespace SolviTra.Core.NN.Data
{
    public abstract class ImageData : IData
    {
        public string FileName { get; private set; } = string.Empty;
        public Mat OriginImage { get; set; } = new Mat();
        public Mat ResizedImage { get; private set; } = new Mat();
        public string FileFullName { get; private set; } = string.Empty;
        public ImageInfo ImageInfo { get; set; } = new ImageInfo();
        public Rectangle Roi
        {
            get => _roi;
            set => _roi = value;
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]

        private Rectangle _roi = default;

        public float ScaleFactor { get; set; } = 1.0f;

        public abstract bool Interpolation { get; }
        public abstract ImreadModes ImreadMode { get; }

        public abstract float[] GenerateRawData();

        public void SetData(ImageInfo imageInfo) => ImageInfo = imageInfo;

        /// <summary>
        /// Clones the Mat so that later changes to the caller's Mat do not reach OriginImage.
        /// </summary>
        public void LoadFromMat(Mat mat) => OriginImage = mat.Clone();

        public void LoadFromFile(string filePath, int ch, Rectangle roi = default)
        {
            FileFullName = filePath;
            Roi = roi;
            FileName = Path.GetFileNameWithoutExtension(filePath);

            // A path containing "label" anywhere, directories included and case-sensitive, is
            // always read as color whatever ch is. Otherwise ch == 3 selects color and every other
            // value selects grayscale.
            if (filePath.Contains("label")) OriginImage = new Mat(filePath, ImreadModes.Color);
            else if (ch == 3) OriginImage = new Mat(filePath, ImreadModes.Color);
            else OriginImage = new Mat(filePath, ImreadModes.Grayscale);
        }

        public float[] GetRawData(Shape shape)
        {
            // A default Roi is empty, so the whole image is used; a non-empty Roi makes a sub-Mat
            // over OriginImage in its pixel coordinates.
            Mat src = Roi.IsEmpty ? OriginImage : new Mat(OriginImage, Roi);
            ResizedImage = src.PaddingAndResize((int)shape.Width, (int)shape.Height, Interpolation);
            return GenerateRawData();
        }

        public Rectangle GetOriginalRoi()
        {
            // Returns the full image bounds, not Roi.
            return new Rectangle(0, 0, OriginImage.Width, OriginImage.Height);
        }

    }
}
