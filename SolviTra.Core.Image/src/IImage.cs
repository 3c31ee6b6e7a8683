using Emgu.CV;
using System;
using System.Drawing;
using SolviTra.Core.Image.Enum;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Serialization;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Image
{
    public interface IImage : IDisposable, IDeepCopyable<IImage>, IIsolatedSerializable
    {
        // 가변 데이터
        int Width { get; }
        int Height { get; }
        int NumberOfChannels { get; }
        /// <summary>
        /// Pitch is the row stride in bytes and can exceed Width times the channel count.
        /// </summary>
        int Pitch { get; }
        /// <summary>
        /// Mat is the image data; DisplayMat is a view for display.
        /// </summary>
        Mat Mat { get; }
        Mat DisplayMat { get; }
        /// <summary>
        /// Physical scale, in micrometers per pixel.
        /// </summary>
        double MicrometerPerPixel { get; set; }

        /// <summary>
        /// Each operation returns success as a bool and gives any new image through an out
        /// parameter.
        /// </summary>
        bool ConvertColor(ColorFormat colorFormat, out IImage convertedImage);

        bool Save(string filePath);

        bool Load(string filePath);

        /// <summary>
        /// 픽셀 단위 Roi Cropping
        /// </summary>
        /// <param name="roi"></param>
        /// <returns></returns>
        bool CropRoi(Rectangle roi, out IImage croppedImage);

        /// <summary>
        /// 픽셀 단위 Roi Cropping, 회전 보정 이미지 가져오기
        /// </summary>
        /// <param name="roi"></param>
        /// <param name="interpolation">
        /// 회전보정시 intpolation을 진행하면 원본이미지가 훼손되기 때문에 불필요시 끄도록 제어해야 한다.
        /// </param>
        /// <returns></returns>
        bool CropRoi(DoubleRotatedRect roi, bool interpolation, out IImage croppedImage);
    }
}
