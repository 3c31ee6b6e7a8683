/*
 * Declares the contract for creating, loading, saving, cropping, copying and resizing images,
 * layered over the matrix operations it inherits. Two static helpers convert between the project's
 * double-precision rotated rectangle, whose rotation is in radians, and Emgu's float RotatedRect,
 * whose angle is in degrees; implementations use them to hand rotated regions to Emgu calls.
 */
using Emgu.CV.Structure;

using System.Drawing;

using SolviTra.Core.Image.Enums;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Image;

public interface IImageOperationService : IMatrixOperationService
{
    IImage Create();
    IImage Create(int width, int height, int numberOfChannels, IntPtr dataPtr);
    IImage Create(int width, int height, int numberOfChannels, byte[] bytes, bool isPacked = false);
    IImage Create(Emgu.CV.Mat mat, bool isPacked = false);
    IImage Create(string path);
    IImage CreateZeros(int width, int height, int numberOfChannels);
    IImage Load(string imagePath);
    void Save(string imagePath, IImage image);

    // Crop
    bool CropRoi(IImage source, System.Drawing.Rectangle roi, bool interpolation, out IImage croppedImage);
    /// <summary>
    /// Rotated counterpart of the rectangle crop; the interpolation flag chooses how pixels are
    /// sampled when the rotated region is straightened.
    /// </summary>
    bool CropRoi(IImage source, DoubleRotatedRect roi, bool interpolation, out IImage croppedImage);
    bool CopyRoi(IImage origin, IImage roiImage, Point roiImageOffset);
    IImage Resize(IImage source, Size size, Interpolation interpolation);

    #region Static Methods

    /// <summary>
    /// Returns <see cref="RotatedRect"/> instance converted from
    /// <see cref="DoubleRotatedRect"/> instance given.
    /// </summary>
    /// <param name="doubleRect"></param>
    /// <returns></returns>
    public static RotatedRect DoubleRotatedRectToRotatedRect(DoubleRotatedRect doubleRect)
    {
        // Radians become degrees and every double is narrowed to float, so precision beyond float
        // is lost; for example a rotation of π/2 becomes an angle of 90.
        return new RotatedRect(
            new System.Drawing.PointF((float)doubleRect.Center.X, (float)doubleRect.Center.Y),
            new System.Drawing.SizeF((float)doubleRect.Size.Width, (float)doubleRect.Size.Height),
            (float)(doubleRect.Rotation * 180 / Math.PI));
    }

    /// <summary>
    /// Returns <see cref="DoubleRotatedRect"/> instance converted from
    /// <see cref="RotatedRect"/> instance given.
    /// </summary>
    /// <param name="rotatedRect"></param>
    /// <returns></returns>
    public static DoubleRotatedRect RotatedRectToDoubleRotatedRect(RotatedRect rotatedRect)
    {
        // Inverse of the conversion above: degrees become radians and floats are widened to
        // double, so an angle of 45 gives a rotation of about 0.785 (π/4).
        return new DoubleRotatedRect(
            new DoublePoint(rotatedRect.Center.X, rotatedRect.Center.Y),
            new DoubleSize(rotatedRect.Size.Width, rotatedRect.Size.Height),
            rotatedRect.Angle * Math.PI / 180);
    }

    #endregion
}
