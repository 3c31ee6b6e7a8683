/*
 * Converts a color label image into one class index per pixel. Setting ColorMap builds a lookup
 * table indexed by packed B, G and R values. GenerateRawData then reads ResizedImage three bytes
 * per pixel and looks up each color. Colors that are not in the map come out as class 0.
 */
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets.Common;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using SolviTra.Core.Image.Helpers;

namespace SolviTra.Core.NN.Data
{
    public class SegGrayLabelData : ImageData, IImageLabel
    {
        public bool IsNonAugmentation {  get; set; }

        private BiDictionary<Color, int> _colorMap = new BiDictionary<Color, int>();
        public BiDictionary<Color, int> ColorMap
        {
            get => _colorMap;
            set
            {
                _colorMap = value;

                // The table has 2^24 byte entries, about 16 MB, and it is rebuilt on every set.
                // Class values are cast to byte, so values above 255 wrap. For example, pure red
                // (R=255, G=0, B=0) lands at index 255.
                GrayColorMap = new byte[256 * 256 * 256];
                foreach (var pair in ColorMap)
                {
                    int color = pair.Key.B * 256 * 256 + pair.Key.G * 256 + pair.Key.R;
                    GrayColorMap[color] = (byte)pair.Value;
                }
            }
        }

        public List<ImageInfo> ImageInfos { get; set; } = new List<ImageInfo>();

        /// <summary>
        /// false is passed to PaddingAndResize for labels, whereas inputs pass true.
        /// </summary>
        public override bool Interpolation { get; } = false;

        private byte[] GrayColorMap { get; set; }

        public override ImreadModes ImreadMode { get; } = ImreadModes.Grayscale;


        public override float[] GenerateRawData()
        {
            // The table is null until ColorMap has been assigned, so an empty array is returned in
            // that case.
            if (GrayColorMap == null) return [];

            var imageArray = ResizedImage.MatToByteArray();

            // Assumes three bytes per pixel; LoadFromFile gives that when the path contains
            // "label" or ch is 3.
            float[] convertedArray = new float[ResizedImage.Width * ResizedImage.Height];

            for (int i = 0; i < convertedArray.Length; i++)
            {
                // Pixels are stored B, G, R; the packed index puts B high, matching the table.
                byte r = imageArray[i * 3 + 2];
                byte g = imageArray[i * 3 + 1];
                byte b = imageArray[i * 3 + 0];
                int color = b * 256 * 256 + g * 256 + r;
                convertedArray[i] = GrayColorMap[color];
            }

            return convertedArray;
        }
    }
}
