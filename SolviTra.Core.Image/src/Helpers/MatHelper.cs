/*
 * Converts between managed arrays and Emgu CV Mat buffers, and provides cropping, pasting,
 * warping, Bayer demosaicing, contour labeling, histogram thresholding and dot pattern drawing.
 * The crop and paste helpers share one scheme: they measure how far a region sticks out of the
 * image on each side, clip it to the image, and either fill the missing parts with zeros or drop
 * them. Cropping by a RotatedRect cuts a zero-padded square around the rectangle, rotates the
 * square until the rectangle is axis aligned, and then samples it at subpixel precision;
 * GenerateDotPattern relies on that subpixel step to place dots at fractional positions.
 * BayerFilter keeps two static Mats alive between calls, so every caller shares them, and it hands
 * its result to the parallel MatToByteArray overload. Bad input is mostly logged and reported
 * through a false return, while unsupported modes throw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using SolviTra.Core.Image.Enum;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Image.Helpers;

public static class MatHelper
{
    /// <summary>
    /// Allocates an 8-bit Mat of width x height with channel interleaved channels and fills it from
    /// data through SetTo, so data is read in row-major, channel-interleaved order.
    /// </summary>
    public static Mat ByteArrayToMat(byte[] data, int width, int height, int channel)
    {
        var result = new Mat(new Size(width, height), DepthType.Cv8U, channel);
        result.SetTo(data);
        return result;
    }

    /// <summary>
    /// Copies width * height * channel floats into the new buffer, so data must hold at least that
    /// many values; any beyond them are ignored.
    /// </summary>
    public static Mat FloatArrayToMat(float[] data, int width, int height, int channel)
    {
        var result = new Mat(new Size(width, height), DepthType.Cv32F, channel);
        // Marshal.Copy writes straight to DataPointer, which works because a freshly allocated Mat
        // is one continuous block with no row padding.
        Marshal.Copy(data, 0, result.DataPointer, width * height * channel);
        return result;
    }

    /// <summary>
    /// Allocates one byte per element, so the result matches the Mat's buffer only for 8-bit
    /// depths; CopyTo then fills it in row-major interleaved order.
    /// </summary>
    public static byte[] MatToByteArray(this Mat mat)
    {
        var result = new byte[mat.Width * mat.Height * mat.NumberOfChannels];
        mat.CopyTo(result);
        return result;
    }

    /// <summary>
    /// Fills a caller-owned buffer whose length must equal width * height * channels exactly; on a
    /// mismatch it logs and returns false without copying anything. With taskCount above 1, the
    /// buffer is split into equal slices that are copied in parallel, and the last slice also takes
    /// the remainder.
    /// </summary>
    public static bool MatToByteArray(Mat mat, byte[] output,int taskCount = 1)
    {
        int numElements = mat.Width * mat.Height * mat.NumberOfChannels;
        if (output.Length != numElements)
        {
            var msg = $"예상한 output 크기: {numElements}, 실제 크기: {output.Length}";
            LogHelper.Error(msg);
            return false;
        }

        if (taskCount == 1)
        {
            Marshal.Copy(mat.DataPointer, output, 0, output.Length);
        }
        else
        {
            // Example: 10 elements and taskCount 4 give partialSize 2 and remainSize 2. The first
            // three tasks copy 2 bytes each at offsets 0, 2 and 4, and the last task copies 4
            // bytes at offset 6.
            int partialSize = (int)(numElements / (double)taskCount);
            int remainSize = numElements - (partialSize * taskCount);
            var tasks = new List<Action>();
            for (int i = 0; i < taskCount - 1; i++)
            {
                // Copying i into index gives each lambda its own value; capturing the loop
                // variable directly would let every task see its final value.
                var index = i;
                tasks.Add(new Action(() => Marshal.Copy(mat.DataPointer + (partialSize * index), output, partialSize * index, partialSize)));
            }

            // Offsets are in bytes from DataPointer, so this split assumes a continuous 8-bit Mat,
            // as in the single-task path.
            tasks.Add(new Action(() => Marshal.Copy(mat.DataPointer + (partialSize * (taskCount - 1)), output, partialSize * (taskCount - 1), (partialSize + remainSize))));
            // Parallel.Invoke returns only after every copy has finished, so output is complete
            // when the method returns true.
            Parallel.Invoke(tasks.ToArray());
        }

        return true;
    }

    /// <summary>
    /// ConvertTo with no scale changes only the element type, so values keep their magnitude; for
    /// example, byte 200 becomes 200f. All elements are then copied out in row-major,
    /// channel-interleaved order.
    /// </summary>
    public static float[] MatToFloatArray(Mat mat)
    {
        var convertMat = new Mat();
        mat.ConvertTo(convertMat, DepthType.Cv32F);

        var result = new float[convertMat.Width * convertMat.Height * convertMat.NumberOfChannels];
        Marshal.Copy(convertMat.DataPointer, result, 0, result.Length);

        return result;
    }

    /// <summary>
    /// Works the same way as MatToFloatArray, but converts to 64-bit doubles first, so any source
    /// depth can be read out.
    /// </summary>
    public static double[] MatToDoubleArray(Mat mat)
    {
        var convertMat = new Mat();
        mat.ConvertTo(convertMat, DepthType.Cv64F);

        var result = new double[convertMat.Width * convertMat.Height * convertMat.NumberOfChannels];
        Marshal.Copy(convertMat.DataPointer, result, 0, result.Length);

        return result;
    }

    /// <summary>
    /// Rotates the image about its centre and then shifts it by (x, y). The output keeps the input
    /// size, so content moved past the edges is lost and uncovered areas are filled by WarpAffine's
    /// default border.
    /// </summary>
    public static Mat Transform(Mat image, double x, double y, double rotation, bool interpolation)
    {
        // The centre lies midway between the middle pixel centres; for example, a width of 100
        // gives 49.5, halfway between pixels 49 and 50.
        var center = new PointF((float)(image.Width / 2.0 - 0.5), (float)(image.Height / 2.0 - 0.5));
        var matrix = new Matrix<double>(2, 3);
        // OpenCV treats a positive angle as counter-clockwise on screen, since its origin is at
        // the top-left, so negating the angle makes a positive rotation turn clockwise.
        CvInvoke.GetRotationMatrix2D(center, -rotation, 1.0, matrix);
        // The matrix maps p to R*p + t, so adding to the last column applies the translation after
        // the rotation.
        matrix[0, 2] += x;
        matrix[1, 2] += y;
        var mat = new Mat();
        // With interpolation false, nearest-neighbour sampling copies existing pixel values
        // without blending them.
        CvInvoke.WarpAffine(image, mat, matrix, new Size(image.Width, image.Height), interpolation ? Inter.Linear : Inter.Nearest);
        return mat;
    }

    /// <summary>
    /// Same as the overload above, but it rotates about the caller's centre instead of the image
    /// centre.
    /// </summary>
    public static Mat Transform(Mat image, double x, double y, double rotation, bool interpolation, PointF center)
    {
        var matrix = new Matrix<double>(2, 3);
        CvInvoke.GetRotationMatrix2D(center, -rotation, 1.0, matrix);
        matrix[0, 2] += x;
        matrix[1, 2] += y;
        var mat = new Mat();
        CvInvoke.WarpAffine(image, mat, matrix, new Size(image.Width, image.Height), interpolation ? Inter.Linear : Inter.Nearest);
        return mat;
    }

    /// <summary>
    /// Warps image2 so that each of points2 lands on the matching entry of points1, in order;
    /// image1 is used only for the output size.
    /// </summary>
    public static Mat PerspectiveTransform(Mat image1, Mat image2, PointF[] points1, PointF[] points2)
    {
        if (points1.Length != 4 || points2.Length != 4)
        {
            throw new ArgumentException("Exactly 4 points must be provided for each image.");
        }

        // The matrix takes image2's points to image1's, as WarpPerspective moves each source point.
        var matrix = CvInvoke.GetPerspectiveTransform(points2, points1);
        var mat = new Mat();
        CvInvoke.WarpPerspective(image2, mat, matrix, image1.Size, Inter.Linear);
        return mat;
    }

    /// <summary>
    /// Cuts out the polygon's bounding rectangle and zeroes every pixel outside the polygon. The
    /// bounding rectangle must lie inside mat, because the Mat view built from it does no padding,
    /// unlike the Rectangle overload.
    /// </summary>
    public static Mat CropRoi(Mat mat, List<Point> rawPoints)
    {
        var points = new VectorOfPoint(rawPoints.ToArray());
        var bound = CvInvoke.BoundingRectangle(points);
        // Shifts the vertices by the rectangle's origin so that they are in the crop's own
        // coordinates for FillPoly.
        points = new VectorOfPoint(points.ToArray().Select(p => new Point(p.X - bound.X, p.Y - bound.Y)).ToArray());

        var cropedMat = new Mat(mat, bound);
        // Clone detaches the crop from the source buffer, so the BitwiseAnd below cannot write
        // into the caller's image.
        cropedMat = cropedMat.Clone();
        // The mask has the crop's depth and channel count so BitwiseAnd can combine them. For
        // 8-bit images, 255 in every channel keeps the pixels inside the polygon unchanged.
        var maskMat = Mat.Zeros(cropedMat.Rows, cropedMat.Cols, cropedMat.Depth, cropedMat.NumberOfChannels);
        CvInvoke.FillPoly(maskMat, points, new MCvScalar(255, 255, 255, 255));
        CvInvoke.BitwiseAnd(cropedMat, maskMat, cropedMat);

        return cropedMat;
    }

    public static Mat CropRoi(Mat mat, List<PointF> rawRealPoints)
    {
        // Rounds each float vertex to the nearest integer pixel before reusing the integer
        // overload.
        var rawPoints = rawRealPoints.ConvertAll(p => Point.Round(p));
        return CropRoi(mat, rawPoints);
    }

    /// <summary>
    /// Crops with zero padding, so the result always has the roi's size, even when the roi reaches
    /// past the image. Example: mat 100x100 and roi (-10, 90, 30, 20) give paddingLeft 10 and
    /// paddingBottom 10, so cropRect is (0, 90, 20, 10). That 20x10 copy then gets 10 zero columns
    /// on the left and 10 zero rows at the bottom, giving 30x20.
    /// </summary>
    public static bool CropRoi(Mat mat, Rectangle roi, out Mat croppedMat)
    {
        croppedMat = null;
        if (mat.Width <= 0 || mat.Height <= 0 || mat.NumberOfChannels <= 0)
        {
            var msg = $"{nameof(MatHelper)}.{nameof(CropRoi)}: 크롭 원본 이미지가 비어있음. W: {mat.Width}, H: {mat.Height}, C: {mat.NumberOfChannels}";
            LogHelper.Error(msg);
            return false;
        }

        if (roi.Width <= 0 || roi.Height <= 0)
        {
            LogHelper.Error($"MatHelper.CropRoi: 크롭 영역이 비어있음.");
            return false;
        }

        // A positive padding value is how far the roi sticks out on that side; a zero or negative
        // value means that side is inside the image and is ignored.
        var paddingLeft = 0 - roi.X;
        var paddingTop = 0 - roi.Y;
        var paddingRight = roi.X + roi.Width - mat.Width;
        var paddingBottom = roi.Y + roi.Height - mat.Height;

        var cropRect = new Rectangle(roi.X + (paddingLeft > 0 ? paddingLeft : 0), roi.Y + (paddingTop > 0 ? paddingTop : 0),
            roi.Width - (paddingRight > 0 ? paddingRight : 0) - (paddingLeft > 0 ? paddingLeft : 0), roi.Height - (paddingBottom > 0 ? paddingBottom : 0) - (paddingTop > 0 ? paddingTop : 0));

        var validRect = new Rectangle(0, 0, mat.Width, mat.Height);
        validRect.Intersect(cropRect);
        // When the roi lies fully outside, a zero roi-sized Mat is returned.
        if (validRect.Width == 0 || validRect.Height == 0)
        {
            croppedMat = Mat.Zeros(roi.Height, roi.Width, mat.Depth, mat.NumberOfChannels);
            return true;
        }

        var roiMat = new Mat();
        var cropView = new Mat(mat, cropRect);
        // CopyTo gives roiMat its own pixels, so the result shares no memory with mat and
        // CopyMakeBorder can enlarge it.
        cropView.CopyTo(roiMat);

        if (paddingLeft > 0 || paddingTop > 0 || paddingRight > 0 || paddingBottom > 0)
        {
            CvInvoke.CopyMakeBorder(roiMat, roiMat,
                paddingTop > 0 ? paddingTop : 0,
                paddingBottom > 0 ? paddingBottom : 0,
                paddingLeft > 0 ? paddingLeft : 0,
                paddingRight > 0 ? paddingRight : 0,
                BorderType.Constant,
                new MCvScalar(0));
        }

        croppedMat = roiMat;
        return true;
    }

    /// <summary>
    /// Extracts a rotated rectangle as an upright image of roi.Size rounded. It cuts a zero-padded
    /// square around the rectangle, rotates the square about the rectangle's centre, and samples a
    /// patch centred there with GetRectSubPix, so fractional centres are honoured through
    /// interpolation.
    /// </summary>
    public static bool CropRoi(Mat mat, RotatedRect roi, bool interpolation, out Mat croppedMat)
    {
        croppedMat = null;
        if (mat.Width <= 0 || mat.Height <= 0 || mat.NumberOfChannels <= 0)
        {
            var msg = $"{nameof(MatHelper)}.{nameof(CropRoi)}: 크롭 원본 이미지가 비어있음. W: {mat.Width}, H: {mat.Height}, C: {mat.NumberOfChannels}";
            LogHelper.Error(msg);
            return false;
        }

        if ((int)Math.Round(roi.Size.Width) <= 0 || (int)Math.Round(roi.Size.Height) <= 0)
        {
            LogHelper.Error($"MatHelper.CropRoi: 크롭 영역이 비어있음.");
            return false;
        }

        // The square around the circle through the vertices, its edges rounded outwards, contains
        // the rectangle at any angle, so rotating that square loses no pixels of the roi.
        var distance = (float)Distance(roi.Center, roi.GetVertices()[0]);
        // Example: centre (50.3, 40.0) and size 20x10 give a half-diagonal of about 11.18. X then
        // runs from floor(39.12) = 39 to ceil(61.48) = 62, and Y from floor(28.82) = 28 to
        // ceil(51.18) = 52.
        var circumRect = Rectangle.FromLTRB((int)Math.Floor(roi.Center.X - distance), (int)Math.Floor(roi.Center.Y - distance),
            (int)Math.Ceiling(roi.Center.X + distance), (int)Math.Ceiling(roi.Center.Y + distance));

        // Uses the same clipping scheme as the Rectangle overload, applied to the circumscribing
        // square instead of the roi.
        var paddingLeft = 0 - circumRect.X;
        var paddingTop = 0 - circumRect.Y;
        var paddingRight = circumRect.X + circumRect.Width - mat.Width;
        var paddingBottom = circumRect.Y + circumRect.Height - mat.Height;

        var cropRect = new Rectangle(circumRect.X + (paddingLeft > 0 ? paddingLeft : 0), circumRect.Y + (paddingTop > 0 ? paddingTop : 0),
            circumRect.Width - (paddingRight > 0 ? paddingRight : 0) - (paddingLeft > 0 ? paddingLeft : 0), circumRect.Height - (paddingBottom > 0 ? paddingBottom : 0) - (paddingTop > 0 ? paddingTop : 0));

        var validRect = new Rectangle(0, 0, mat.Width, mat.Height);
        validRect.Intersect(cropRect);
        if (validRect.Width == 0 || validRect.Height == 0)
        {
            croppedMat = Mat.Zeros((int)Math.Round(roi.Size.Height), (int)Math.Round(roi.Size.Width), mat.Depth, mat.NumberOfChannels);
            return true;
        }

        var originMat = new Mat(mat, cropRect);
        // Zero padding restores the parts of the square that lie outside the image, so the square
        // keeps circumRect's size and the roi centre keeps its offset inside it.
        if (paddingLeft > 0 || paddingTop > 0 || paddingRight > 0 || paddingBottom > 0)
        {
            CvInvoke.CopyMakeBorder(originMat, originMat,
                paddingTop > 0 ? paddingTop : 0,
                paddingBottom > 0 ? paddingBottom : 0,
                paddingLeft > 0 ? paddingLeft : 0,
                paddingRight > 0 ? paddingRight : 0,
                BorderType.Constant,
                new MCvScalar(0));
        }

        var clonedMat = new Mat();
        // The copy gives the warp a buffer of its own, independent of the view into mat.
        originMat.CopyTo(clonedMat);
        originMat.Dispose();

        // Moves the centre into the square's coordinates, with a further half-pixel shift up and
        // left, the same half pixel that Transform subtracts from the image centre. RotatedRect is
        // a struct passed by value, so the caller's rectangle is unchanged.
        roi.Center.X -= (circumRect.X + 0.5f);
        roi.Center.Y -= (circumRect.Y + 0.5f);

        var rotationMat = new Mat();
        var rotatedMat = new Mat();
        croppedMat = new Mat();
        var angle = roi.Angle;
        // OpenCV measures a RotatedRect angle clockwise, and GetRotationMatrix2D turns a positive
        // angle counter-clockwise, so rotating by roi.Angle brings the rectangle's edges onto the
        // axes.
        CvInvoke.GetRotationMatrix2D(roi.Center, angle, 1, rotationMat);
        CvInvoke.WarpAffine(clonedMat, rotatedMat, rotationMat, clonedMat.Size, interpolation ? Inter.Linear : Inter.Nearest);
        clonedMat.Dispose();

        // OpenCV's GetRectSubPix accepts only one or three channels, so a four-channel image is
        // sampled one channel at a time and merged back together.
        if (rotatedMat.NumberOfChannels == 4)
        {
            var splitedMats = rotatedMat.Split();
            var resultMats = new List<Mat>();
            foreach (var splitedMat in splitedMats)
            {
                var resultMat = new Mat();
                CvInvoke.GetRectSubPix(splitedMat, Size.Round(roi.Size), new PointF(roi.Center.X, roi.Center.Y), resultMat);
                resultMats.Add(resultMat);
            }

            CvInvoke.Merge(new VectorOfMat(resultMats.ToArray()), croppedMat);
        }
        else
        {
            // GetRectSubPix samples bilinearly around a possibly fractional centre, which places
            // the patch with subpixel precision.
            CvInvoke.GetRectSubPix(rotatedMat, Size.Round(roi.Size), new PointF(roi.Center.X, roi.Center.Y), croppedMat);
        }

        rotatedMat.Dispose();

        return true;
    }

    /// <summary>
    /// Pastes roiMat into originMat with its top-left corner at roiOffset, clipping any part that
    /// falls outside originMat. A roi lying entirely outside changes nothing but still returns
    /// true. Both Mats must have the same type for CopyTo into the view to write in place.
    /// </summary>
    public static bool CopyRoi(Mat originMat, Mat roiMat, Point roiOffset)
    {
        if (originMat.Width <= 0 || originMat.Height <= 0 || originMat.NumberOfChannels <= 0)
        {
            LogHelper.Error($"{nameof(MatHelper)}.{nameof(CopyRoi)}: 원본 이미지가 비어있음. W: {originMat.Width}, H: {originMat.Height}, C: {originMat.NumberOfChannels}");
            return false;
        }

        if (roiMat.Width <= 0 || roiMat.Height <= 0 || roiMat.NumberOfChannels <= 0)
        {
            LogHelper.Error($"{nameof(MatHelper)}.{nameof(CopyRoi)}: Roi 이미지가 비어있음. W: {roiMat.Width}, H: {roiMat.Height}, C: {roiMat.NumberOfChannels}");
            return false;
        }

        var paddingLeft = 0 - roiOffset.X;
        var paddingTop = 0 - roiOffset.Y;
        var paddingRight = roiOffset.X + roiMat.Width - originMat.Width;
        var paddingBottom = roiOffset.Y + roiMat.Height - originMat.Height;

        var copyRect = new Rectangle(roiOffset.X + (paddingLeft > 0 ? paddingLeft : 0), roiOffset.Y + (paddingTop > 0 ? paddingTop : 0),
            roiMat.Width - (paddingRight > 0 ? paddingRight : 0) - (paddingLeft > 0 ? paddingLeft : 0), roiMat.Height - (paddingBottom > 0 ? paddingBottom : 0) - (paddingTop > 0 ? paddingTop : 0));

        var validRect = new Rectangle(0, 0, originMat.Width, originMat.Height);
        validRect.Intersect(copyRect);
        if (validRect.Width == 0 || validRect.Height == 0)
        {
            return true;
        }

        // roiLeft and roiTop count the roi columns and rows clipped at the left and top, which is
        // where copying starts inside roiMat. Example: origin 100x100 and a 30x20 roi at (-10, 90)
        // copy roi region (10, 0, 20, 10) to origin (0, 90).
        var roiLeft = int.Max(0, paddingLeft);
        var roiTop = int.Max(0, paddingTop);

        // originPixel is a view into originMat, so the CopyTo below writes into the caller's image
        // itself.
        var originPixel = new Mat(originMat, new Rectangle(copyRect.Left, copyRect.Top, copyRect.Width, copyRect.Height));
        var roiPixel = new Mat(roiMat, new Rectangle(roiLeft, roiTop, copyRect.Width, copyRect.Height));

        roiPixel.CopyTo(originPixel);
        return true;
    }

    /// <summary>
    /// Blends instead of overwriting: each covered pixel becomes originMatWeight * origin +
    /// roiMatWeight * roi. For example, weights 0.5 and 0.5 turn 100 and 200 into 150, and 8-bit
    /// results saturate at 255.
    /// </summary>
    public static bool CopyRoi(Mat originMat, Mat roiMat, Point roiOffset, double originMatWeight, double roiMatWeight)
    {
        if (originMat.Width <= 0 || originMat.Height <= 0 || originMat.NumberOfChannels <= 0)
        {
            LogHelper.Error($"{nameof(MatHelper)}.{nameof(CopyRoi)}: 원본 이미지가 비어있음. W: {originMat.Width}, H: {originMat.Height}, C: {originMat.NumberOfChannels}");
            return false;
        }

        if (roiMat.Width <= 0 || roiMat.Height <= 0 || roiMat.NumberOfChannels <= 0)
        {
            LogHelper.Error($"{nameof(MatHelper)}.{nameof(CopyRoi)}: Roi 이미지가 비어있음. W: {roiMat.Width}, H: {roiMat.Height}, C: {roiMat.NumberOfChannels}");
            return false;
        }

        var paddingLeft = 0 - roiOffset.X;
        var paddingTop = 0 - roiOffset.Y;
        var paddingRight = roiOffset.X + roiMat.Width - originMat.Width;
        var paddingBottom = roiOffset.Y + roiMat.Height - originMat.Height;

        var copyRect = new Rectangle(roiOffset.X + (paddingLeft > 0 ? paddingLeft : 0), roiOffset.Y + (paddingTop > 0 ? paddingTop : 0),
            roiMat.Width - (paddingRight > 0 ? paddingRight : 0) - (paddingLeft > 0 ? paddingLeft : 0), roiMat.Height - (paddingBottom > 0 ? paddingBottom : 0) - (paddingTop > 0 ? paddingTop : 0));

        var validRect = new Rectangle(0, 0, originMat.Width, originMat.Height);
        validRect.Intersect(copyRect);
        if (validRect.Width == 0 || validRect.Height == 0)
        {
            return true;
        }

        var roiLeft = int.Max(0, paddingLeft);
        var roiTop = int.Max(0, paddingTop);

        var originPixel = new Mat(originMat, new Rectangle(copyRect.Left, copyRect.Top, copyRect.Width, copyRect.Height));
        var roiPixel = new Mat(roiMat, new Rectangle(roiLeft, roiTop, copyRect.Width, copyRect.Height));

        // The weighted sum goes into a separate Mat and is then copied into the view, so the
        // result lands in originMat's memory.
        using var tempMat = new Mat();
        CvInvoke.AddWeighted(originPixel, originMatWeight, roiPixel, roiMatWeight, 0, tempMat);
        tempMat.CopyTo(originPixel);
        return true;
    }

    public static void FlipY(Mat mat)
    {
        // Reverses the row order in place, turning the image upside down.
        CvInvoke.Flip(mat, mat, FlipType.Vertical);
    }

    /// <summary>
    /// Letterboxes the image: it scales src to fit inside dstWidth x dstHeight without changing the
    /// aspect ratio, centres it, and fills the rest with zeros. Example: 200x100 into 100x100 gives
    /// srcRatio 0.5, below dstRatio 1, so width limits the scale to 0.5, the image becomes 100x50,
    /// and 25 rows are added at the top and at the bottom.
    /// </summary>
    public static Mat PaddingAndResize(this Mat src, int dstWidth, int dstHeight,  bool interpolation)
    {
        var srcRatio = (float)src.Height / src.Width;
        var dstRatio = (float)dstHeight / dstWidth;
        var scale = srcRatio > dstRatio ? (float)dstHeight / src.Height : (float)dstWidth / src.Width;

        var scaleWidth = (int)Math.Round(src.Width * scale);
        var scaleHeight = (int)Math.Round(src.Height * scale);

        var resizeMat = new Mat();
        CvInvoke.Resize(src, resizeMat, new Size(scaleWidth, scaleHeight), fx: 0, fy: 0, interpolation ? Inter.Linear : Inter.Nearest);

        var topBorder = (dstHeight - scaleHeight) / 2;
        // Integer halving sends any odd leftover row or column to the bottom or right; for
        // example, 7 spare rows give top 3 and bottom 4.
        var bottomBorder = dstHeight - scaleHeight - topBorder;
        var leftBorder = (dstWidth - scaleWidth) / 2;
        var rightBorder = dstWidth - scaleWidth - leftBorder;

        var paddingImage = new Mat();
        CvInvoke.CopyMakeBorder(resizeMat, paddingImage, topBorder, bottomBorder, leftBorder, rightBorder, BorderType.Constant, new
        MCvScalar(0));

        return paddingImage;
    }

    /// <summary>
    /// Draws the rectangle's outline after subtracting offset from every vertex, so a rectangle
    /// given in a larger image's coordinates can be drawn on a crop whose top-left corner sits at
    /// offset.
    /// </summary>
    public static void DrawRotatedRect(Mat mat, RotatedRect rotatedRect, MCvScalar color, int thickness, Point offset = default)
    {
        var vertices = rotatedRect.GetVertices();
        var offsetVertices = new List<Point>();
        foreach (var vertex in vertices)
        {
            offsetVertices.Add(new ((int)Math.Round(vertex.X - offset.X), (int)Math.Round(vertex.Y - offset.Y)));
        }

        CvInvoke.Polylines(mat, offsetVertices.ToArray(), isClosed: true, color, thickness: thickness);
    }

    /// <summary>
    /// Plain Euclidean distance, computed in double from float coordinates.
    /// </summary>
    public static double Distance(PointF p1, PointF p2)
    {
        double dx = p1.X - p2.X;
        double dy = p1.Y - p2.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Wraps the caller's raw sensor buffer for BayerFilter; it is reused across calls while the
    /// size and pointer stay the same.
    /// </summary>
    private static Mat PreallocatedMat { get; set; }
    /// <summary>
    /// Holds BayerFilter's converted output. It is shared by every call, so a Mat returned through
    /// matConverted is overwritten by the next call.
    /// </summary>
    private static Mat PreallocatedMatConverted { get; set; }

    /// <summary>
    /// The raw buffer is wrapped, not copied; PreallocatedMat is rebuilt when the width, height or
    /// rawImagePtr changes, and the caller must keep that buffer alive during the call.
    /// </summary>
    public static bool BayerFilter(nint rawImagePtr, int width, int height, BayerType bayerType, int outputChannel, byte[] outputImage, out Mat matConverted)
    {
        matConverted = null;
        // Created once with the first call's size and channel count; CvtColor reallocates it
        // whenever a later call needs a different size or type.
        PreallocatedMatConverted ??= new Mat(new Size(width, height), DepthType.Cv8U, outputChannel);

        if (PreallocatedMat == null || PreallocatedMat.Width != width || PreallocatedMat.Height != height || PreallocatedMat.DataPointer != rawImagePtr)
        {
            // Wraps rawImagePtr as a single-channel 8-bit height x width Mat without copying, so
            // the buffer must hold at least width * height bytes.
            PreallocatedMat = new Mat([height, width], DepthType.Cv8U, rawImagePtr);
        }

        if (outputChannel == 1)
        {
            switch (bayerType)
            {
                case BayerType.None:
                    // Raw data that is already grey is copied straight into outputImage, and
                    // matConverted stays null on this path.
                    return MatToByteArray(PreallocatedMat, outputImage,taskCount:4);
                // OpenCV names a Bayer code after the second row's second and third pixels, so
                // each pattern takes the shifted code, as in the colour branch below.
                case BayerType.GB:
                    CvInvoke.CvtColor(PreallocatedMat, PreallocatedMatConverted, ColorConversion.BayerGr2Gray);
                    break;
                case BayerType.BG:
                    CvInvoke.CvtColor(PreallocatedMat, PreallocatedMatConverted, ColorConversion.BayerRg2Gray);
                    break;
                case BayerType.RG:
                    CvInvoke.CvtColor(PreallocatedMat, PreallocatedMatConverted, ColorConversion.BayerBg2Gray);
                    break;
                case BayerType.GR:
                    CvInvoke.CvtColor(PreallocatedMat, PreallocatedMatConverted, ColorConversion.BayerGb2Gray);
                    break;
                default:
                    var msg = $"미구현 BayerType: {bayerType}";
                    var exception = new Exception(msg);
                    LogHelper.Fatal(msg, exception);
                    throw exception;
            }
        }
        else if (outputChannel == 3)
        {
            switch (bayerType)
            {
                // Replicates the grey value into all three BGR channels.
                case BayerType.None:
                    CvInvoke.CvtColor(PreallocatedMat, PreallocatedMatConverted, ColorConversion.Gray2Bgr);
                    break;
                case BayerType.GB:
                    CvInvoke.CvtColor(PreallocatedMat, PreallocatedMatConverted, ColorConversion.BayerGr2Bgr);
                    break;
                case BayerType.BG:
                    CvInvoke.CvtColor(PreallocatedMat, PreallocatedMatConverted, ColorConversion.BayerRg2Bgr);
                    break;
                case BayerType.RG:
                    CvInvoke.CvtColor(PreallocatedMat, PreallocatedMatConverted, ColorConversion.BayerBg2Bgr);
                    break;
                case BayerType.GR:
                    CvInvoke.CvtColor(PreallocatedMat, PreallocatedMatConverted, ColorConversion.BayerGb2Bgr);
                    break;
                default:
                    var msg = $"미구현 BayerType: {bayerType}";
                    var exception = new Exception(msg);
                    LogHelper.Fatal(msg, exception);
                    throw exception;
            }
        }
        else
        {
            // Channel counts other than 1 and 3 are logged and throw, before any conversion takes
            // place.
            var msg = $"미구현 채널: {outputChannel}";
            var exception = new Exception(msg);
            LogHelper.Fatal(msg, exception);
            throw exception;
        }

        matConverted = PreallocatedMatConverted;
        // outputImage must hold exactly width * height * outputChannel bytes; otherwise
        // MatToByteArray logs the mismatch and this returns false.
        return MatToByteArray(PreallocatedMatConverted, outputImage, taskCount:4);
    }

    public static VectorOfMat SplitChannels(Mat image)
    {
        // Returns one single-channel Mat per input channel, in the source's channel order.
        var channels = new VectorOfMat();
        CvInvoke.Split(image, channels);
        return channels;
    }

    /// <summary>
    /// Grows the rectangle by margin on every side, clamping the left and top at 0 and the right
    /// and bottom at maxX and maxY. Example: (5, 5, 10, 10) with margin 8 and maxima 20 gives left
    /// 0, top 0, and width min(26, 20) = 20.
    /// </summary>
    public static Rectangle MarginRect(Rectangle orgRect, int margin, int maxX, int maxY)
    {
        var left = Math.Max(orgRect.X - margin, 0);
        var top = Math.Max(orgRect.Y - margin, 0);
        var width = Math.Min(orgRect.Width + 2 * margin, maxX - left);
        var height = Math.Min(orgRect.Height + 2 * margin, maxY - top);
        return new Rectangle(left, top, width, height);
    }

    /// <summary>
    /// Finds outer and hole contours, which Ccomp arranges in a two-level hierarchy, and fits a
    /// minimum-area rectangle to each. A contour is kept only if its rectangle's width exceeds minW
    /// and its height exceeds minH. Each kept contour gets its own mask, filled with
    /// backgroundColor and with the contour area in labeledColor. rects[i] matches labeledMat[i],
    /// but contours keeps every contour found, including rejected ones.
    /// </summary>
    public static List<RotatedRect> Labeling(Mat thImage, int minW, int minH, out List<Mat> labeledMat, out VectorOfVectorOfPoint contours, int backgroundColor = 1, int labeledColor = 2)
    {
        var rects = new List<RotatedRect>();
        contours = new VectorOfVectorOfPoint();
        var hierarchy = new Mat();

        labeledMat = new List<Mat>();
        CvInvoke.FindContours(thImage, contours, hierarchy, RetrType.Ccomp, ChainApproxMethod.ChainApproxSimple);
        for (var i = 0; i < contours.Size; i++)
        {
            var rect = CvInvoke.MinAreaRect(contours[i]);
            if (rect.Size.Width > minW && rect.Size.Height > minH)
            {
                rects.Add(rect);

                var lable = new Mat(thImage.Size, DepthType.Cv8U, 1);
                lable.SetTo(new MCvScalar(backgroundColor));
                // A thickness of -1 fills the contour's interior instead of drawing only its
                // outline.
                CvInvoke.DrawContours(lable, contours, i, new MCvScalar(labeledColor), -1);
                labeledMat.Add(lable);
            }
        }

        return rects;
    }
    
    /// <summary>
    /// Scales values into alpha..beta, by default a 0..255 min-max stretch, and writes them at
    /// outputType depth. A three-channel image is normalised channel by channel, so each channel
    /// gets its own minimum and maximum.
    /// </summary>
    public static Mat Normalize(Mat mat, double alpha = 0, double beta = 255, NormType normType = NormType.MinMax, DepthType outputType = DepthType.Cv8U)
    {
        var output = new Mat(mat.Size, outputType, mat.NumberOfChannels);
        if (mat.NumberOfChannels == 3)
        {
            var channels = SplitChannels(mat);
            for (var i = 0; i < channels.Size; i++)
            {
                CvInvoke.Normalize(channels[i], channels[i], alpha, beta, normType, outputType);
                CvInvoke.Merge(channels, output);
            }
        }
        else
        {
            CvInvoke.Normalize(mat, output, alpha, beta, normType, outputType);
        }

        return output;
    }

    /// <summary>
    /// Copies the image and converts it to HSV only when it has three channels; any other image is
    /// returned as an unchanged copy.
    /// </summary>
    public static Mat Bgr2Hsv(Mat mat, DepthType outputType = DepthType.Cv8U)
    {
        var output = mat.Clone();
        if (mat.NumberOfChannels == 3)
        {
            CvInvoke.CvtColor(output, output, ColorConversion.Bgr2Hsv);
        }

        return output;
    }

    /// <summary>
    /// Three-channel images are equalised channel by channel. A single-channel float image is not
    /// equalised at all: it is min-max stretched to 0..255 bytes. Other single-channel depths go to
    /// OpenCV's EqualizeHist, which expects 8-bit input.
    /// </summary>
    public static Mat EqualizeHist(Mat mat, DepthType outputType = DepthType.Cv8U)
    {
        var output = new Mat(mat.Size, outputType, mat.NumberOfChannels);
        if (mat.NumberOfChannels == 3)
        {
            var channels = SplitChannels(mat);
            for (var i = 0; i < channels.Size; i++)
            {
                CvInvoke.EqualizeHist(channels[i], channels[i]);
                CvInvoke.Merge(channels, output);
            }
        }
        else
        {
            if (mat.Depth == DepthType.Cv32F)
            {
                var w = mat.Width;
                var h = mat.Height;
                var min = float.MaxValue;
                var max = float.MinValue;
                var len = w * h;
                var normData = new float[len];
                // The whole buffer is read, but only the first width * height values, one per
                // pixel, are used below.
                var srcData = new float[mat.Width * mat.Height * mat.NumberOfChannels];
                mat.CopyTo(srcData);
                for (int y = 0; y < h; y++)
                {
                    var yOffset = y * w;
                    for (int x = 0; x < w; x++)
                    {
                        var index = yOffset + x;
                        normData[index] = srcData[index] / 16f;
                        if (normData[index] < min) min = normData[index];
                        if (normData[index] > max) max = normData[index];
                    }
                }

                if (outputType == DepthType.Cv8U)
                {
                    var outData = new byte[len];
                    var range = max - min;
                    // Example: inputs 0, 800 and 1600 become 0, 50 and 100 after division by 16,
                    // and then 0, 128 and 255; Convert.ToByte rounds 127.5 to the even value 128.
                    for (int index = 0; index < len; index++)
                    {
                        // A flat image has no range and maps to 0, as OpenCV's min-max normalize does.
                        outData[index] = range == 0 ? (byte)0 : Convert.ToByte((normData[index] - min) / range * 255);
                    }

                    output.SetTo(outData);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            else
            {
                CvInvoke.EqualizeHist(mat, output);
            }
        }

        return output;
    }

    /// <summary>
    /// Reads width * height unsigned 16-bit values from the start of the file, little-endian as
    /// BinaryReader reads them, into a single-channel float Mat, dividing each value by scale. A
    /// scale of -1 means no division; for example, 4095 with scale 16 becomes about 255.94. A file
    /// that is too short makes BinaryReader throw, and any bit depth other than 16 is not
    /// supported.
    /// </summary>
    public static Mat RawFileToMat(string fileName, int width, int height, int bit,int scale = -1)
    {
        if (bit == 16)
        {
            var realscale = 1;
            if (scale != -1)
            {
                realscale = scale;
            }
            var resultMat = new Mat(height, width, DepthType.Cv32F, 1);
            var resulyData = new float[width * height];
            using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                using (var reader = new BinaryReader(file))
                {
                    for (int i = 0; i < resulyData.Length; i++)
                    {
                        resulyData[i] = (float)reader.ReadUInt16() / realscale;
                    }
                }
            }

            resultMat.SetTo(resulyData);
            return resultMat;
        }
        else
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Takes the contour's bounding box, widens it by margin, clamps it to 0..maxW and 0..maxH, and
    /// then moves both edges by padding, which leaves the size unchanged. Example: X from 10 to 50
    /// with margin 5, maxW 52 and padding 2 gives left 7, right 54 and width 47. An empty contour
    /// makes Min throw.
    /// </summary>
    public static Rectangle MarginRectangle(List<Vector2d> contour, int maxW, int maxH, int margin = 0, int padding = 0)
    {
        var left = (int)Math.Max(contour.Min(point => point.X) - margin, 0) + padding;
        var right = (int)Math.Min(contour.Max(point => point.X) + margin, maxW) + padding;
        var top = (int)Math.Max(contour.Min(point => point.Y) - margin, 0) + padding;
        var bottom = (int)Math.Min(contour.Max(point => point.Y) + margin, maxH) + padding;
        return new Rectangle(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Same as the overload above, with separate horizontal and vertical margins.
    /// </summary>
    public static Rectangle MarginRectangle(List<Vector2d> contour, int maxW, int maxH, int marginX, int marginY, int padding = 0)
    {
        var left = (int)Math.Max(contour.Min(point => point.X) - marginX, 0) + padding;
        var right = (int)Math.Min(contour.Max(point => point.X) + marginX, maxW) + padding;
        var top = (int)Math.Max(contour.Min(point => point.Y) - marginY, 0) + padding;
        var bottom = (int)Math.Min(contour.Max(point => point.Y) + marginY, maxH) + padding;
        return new Rectangle(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Adds center to each point and stores it by the signs of the point's own coordinates:
    /// negative X and Y go to lu, positive X with negative Y to ru, both positive to rd, and
    /// negative X with positive Y to ld. Points with a zero coordinate are skipped, a later point
    /// overwrites an earlier one in the same quadrant, and a quadrant with no point stays at the
    /// default value.
    /// </summary>
    public static void RelToAbsPos(List<Vector2d> positions, Vector2d center, out Vector2d lu, out Vector2d ru, out Vector2d ld, out Vector2d rd)
    {
        lu = new Vector2d();
        ru = new Vector2d();
        ld = new Vector2d();
        rd = new Vector2d();

        foreach (var point in positions)
        {
            var offsetX = point.X + center.X;
            var offsetY = point.Y + center.Y;
            if (point.X < 0 && point.Y < 0)
            {
                lu.X = offsetX;
                lu.Y = offsetY;
            }
            else if (point.X > 0 && point.Y < 0)
            {
                ru.X = offsetX;
                ru.Y = offsetY;
            }
            else if (point.X > 0 && point.Y > 0)
            {
                rd.X = offsetX;
                rd.Y = offsetY;
            }
            else if (point.X < 0 && point.Y > 0)
            {
                ld.X = offsetX;
                ld.Y = offsetY;
            }
        }
    }

    public static Mat Morphology(Mat src, int kernel, ElementShape elementShape, MorphOp morphOp, BorderType borderType = BorderType.Replicate, int iter = 1)
    {
        // A kernel x kernel element with anchor (-1, -1) is centred on each pixel.
        var structureElement = CvInvoke.GetStructuringElement(elementShape, new Size(kernel, kernel), new Point(-1, -1));
        var dst = new Mat();
        // Applies morphOp iter times. The border value 255 is used only when borderType is
        // Constant.
        CvInvoke.MorphologyEx(src, dst, morphOp, structureElement, new Point(-1, -1), iter, borderType, new MCvScalar(255));
        return dst;
    }

    /// <summary>
    /// Returns a new Mat with padingSize zero pixels added on every side and src copied into the
    /// middle; for example, a 10x10 source with a size of 2 becomes 14x14.
    /// </summary>
    public static Mat Padding(Mat src, int padingSize)
    {
        var paddingWidth = src.Width + padingSize * 2;
        var paddingHeight = src.Height + padingSize * 2;

        var paddingMat = new Mat(paddingHeight, paddingWidth, src.Depth, src.NumberOfChannels);
        // Zeroes every channel, since the scalar's unset fourth component is also 0.
        paddingMat.SetTo(new MCvScalar(0, 0, 0));
        var rect = new Rectangle(padingSize, padingSize, src.Width, src.Height);
        var roiMat = new Mat(paddingMat, rect);
        src.CopyTo(roiMat);

        return paddingMat;
    }

    /// <summary>
    /// Selects the algorithm used by Threshold; invalid has no branch of its own and takes the
    /// error path there.
    /// </summary>
    public enum ThresholdType
    {
        invalid = -1,
        Intermodes = 0,
        Triangle = 1
    }

    /// <summary>
    /// Returns a threshold value rather than a thresholded image. Intermodes works on a histogram
    /// of the first channel, and Triangle asks OpenCV for its triangle threshold and discards the
    /// binarised image. Any other type logs and returns 0, and Intermodes returns -1 when its
    /// smoothing does not converge.
    /// </summary>
    public static double Threshold(Mat src, ThresholdType type)
    {
        // 256 bins over [0, 256) give one bin per 8-bit grey level.
        var dims = new[] { 256 };
        var ranges = new[] { 0.0f, 256.0f };

        // accumulate
        var uniform = false;
        // A zeroed one-element array selects only channel 0 of the source.
        var channels = new int[1];

        var hist = new Mat();
        if (type == ThresholdType.Intermodes)
        {
            CvInvoke.CalcHist(new VectorOfMat(src), channels, null, hist, dims, ranges, uniform);
            // The histogram is a 256x1 float Mat, so this yields one count per grey level.
            var histFloatData = new float[hist.Width * hist.Height * hist.NumberOfChannels];
            hist.CopyTo(histFloatData);
            return Intermodes(histFloatData);
        }
        else if (type == ThresholdType.Triangle)
        {
            var dstMat = new Mat();
            return CvInvoke.Threshold(src, dstMat, 0, 255, Emgu.CV.CvEnum.ThresholdType.Triangle);
        }
        else
        {
            LogHelper.Error($"MatHelper.Threshold: 다른 경우는 구현 필요");
            return 0;
        }
    }

    /// <summary>
    /// Smooths the histogram with a three-point mean until exactly two strict peaks remain, then
    /// returns the floor of the mean of the two peak positions. Example: peaks at 60 and 181 give
    /// floor(241 / 2) = 120. After more than 10000 rounds it gives up and returns -1.
    /// </summary>
    private static int Intermodes(float[] hist)
    {
        int k = 0;
        int result = -1;
        float[] src = new float[256];
        float[] dst = new float[256];

        // The histogram must have at most 256 bins, because src and dst are fixed at that length.
        Array.Copy(hist, src, hist.Length);
        Array.Copy(hist, dst, hist.Length);
        while (!BimodalTest(ref dst))
        {
            for (int i = 1; i < 255; i += 1)
            {
                // Each inner bin becomes the mean of itself and its two neighbours.
                src[i] = ((dst[i - 1] + dst[i]) + dst[i + 1]) / 3;
            }

            src[0] = (dst[0] + dst[1]) / 3;
            src[255] = (dst[254] + dst[255]) / 3;

            dst = src;
            k++;
            if (k > 10000)
            {
                result = -1;
                return result;
            }
        }

        var peakIndexSum = 0;
        // Once BimodalTest has passed, exactly two indices meet this test, so the sum is the sum
        // of the two peak positions.
        for (int i = 1; i < 255; i += 1)
        {
            if (((dst[i - 1] < dst[i]) && (dst[i + 1] < dst[i])))
            {
                peakIndexSum += i;
            }
        }

        result = (int)Math.Floor(peakIndexSum / 2.0);
        return result;
    }

    /// <summary>
    /// Counts strict local maxima, meaning bins higher than both neighbours, among the inner bins,
    /// and stops at the third. A flat-topped peak is not counted, and the result is true only for
    /// exactly two peaks.
    /// </summary>
    private static bool BimodalTest(ref float[] hist)
    {
        int count = hist.Length;
        bool result = false;
        int peakCount = 0;
        for (int i = 1; i < (count - 1); i += 1)
        {
            if (((hist[i - 1] < hist[i]) && (hist[i + 1] < hist[i])))
            {
                peakCount++;
                if (peakCount > 2)
                {
                    return false;
                }
            }
        }

        if (peakCount == 2) result = true;
        return result;
    }

    /// <summary>
    /// Fills the image white and stamps black anti-aliased dots every dotStep / micrometerPerPixel
    /// pixels in both directions, starting at (0, 0). Each stamp is cut from one large template at
    /// a subpixel-shifted centre, so the dot's centre lands on the fractional grid position.
    /// Example: 100 over 3.5 gives a step of about 28.571; the second column has left 28 and
    /// remainX 0.571, so its dot centre falls at x + 28 in the image.
    /// </summary>
    public static bool GenerateDotPattern(int width, int height, double dotStep, double micrometerPerPixel, out Mat mat)
    {
        mat = new Mat(height, width, DepthType.Cv8U, 1);

        CvInvoke.Rectangle(mat, new Rectangle(0, 0, mat.Width, mat.Height), new MCvScalar(255), -1);

        var templateSize = 251;
        var dotRadius = 25;

        var template = new Mat(templateSize, templateSize, DepthType.Cv8U, 1);
        CvInvoke.Rectangle(template, new Rectangle(0, 0, template.Width, template.Height), new MCvScalar(255), -1);
        CvInvoke.Circle(template, new Point(template.Width / 2, template.Height / 2), dotRadius, new MCvScalar(0), -1, LineType.AntiAlias);

        var dotStepPixel = dotStep / micrometerPerPixel;

        // With a radius of 25, the stamp is 57 pixels square and the dot sits at index 28 when the
        // remainder is 0.
        var cropSize = (dotRadius + 3) * 2 + 1;

        for (double y = 0; y < mat.Height; y += dotStepPixel)
        {
            int top = (int)y;
            double remainY = y - top;
            // A stamp that would reach the bottom or right edge is skipped, so no partial dots are
            // drawn at those edges.
            if ((y + cropSize) >= mat.Height)
            {
                continue;
            }

            for (double x = 0; x < mat.Width; x += dotStepPixel)
            {
                int left = (int)x;
                double remainX = x - left;
                if ((x + cropSize) >= mat.Width)
                {
                    continue;
                }

                // Shifting the sampling centre left and up by the remainder moves the dot right
                // and down by the same amount within the stamp.
                CropRoi(template, new RotatedRect(new PointF((template.Width / 2f) - (float)remainX, (template.Height / 2f) - (float)remainY), new SizeF(cropSize, cropSize), 0), true, out var roi);
                if (roi == null)
                {
                    continue;
                }

                try
                {
                    var targetView = new Mat(mat, new Rectangle(left, top, roi.Width, roi.Height));
                    // The whole square is copied, white surroundings included, so where stamps
                    // overlap the later one overwrites the earlier one.
                    roi.CopyTo(targetView);
                }
                catch (Exception e)
                {
                    // A failed copy is only logged; the loop continues, and the method still
                    // returns true.
                    LogHelper.Fatal($"MatHelper.GenerateDotPattern: RoiMat 생성 후 복사 중 예외 발생", e);
                }

                roi.Dispose();
            }
        }

        return true;
    }

    /// <summary>
    /// Returns a zero-filled copy with the same size, depth and channel count; only one- and
    /// three-channel images are handled.
    /// </summary>
    public static Mat Zero(Mat src)
    {
        var output = src.Clone();
        if (src.NumberOfChannels == 1)
        {
            output.SetTo(new MCvScalar(0));
            return output;
        }
        else if (src.NumberOfChannels == 3)
        {
            output.SetTo(new MCvScalar(0, 0, 0));
            return output;
        }
        else
        {
            throw new NotImplementedException($"다른 채널 0으로 초기화는 구현해야됨");
        }
    }

    public static MCvScalar ColorToScalar(Color color)
    {
        // Orders the components B, G, R, A to match OpenCV's BGR(A) channel layout.
        return new MCvScalar(color.B, color.G, color.R, color.A);
    }

    /// <summary>
    /// Copies the image when it is already in the requested format and otherwise converts it with
    /// CvtColor. An unsupported combination is logged and yields an empty Mat, and so does a
    /// channel count other than 1, 3 or 4.
    /// </summary>
    public static Mat ConvertColor(this Mat mat, ColorFormat colorFormat)
    {
        var output = new Mat();

        if (mat.NumberOfChannels == 1 && colorFormat == ColorFormat.Gray)
        {
            mat.CopyTo(output);
            return output;
        }

        if (mat.NumberOfChannels == 3 && colorFormat == ColorFormat.BGR)
        {
            mat.CopyTo(output);
            return output;
        }

        if (mat.NumberOfChannels == 4 && colorFormat == ColorFormat.BGRA)
        {
            mat.CopyTo(output);
            return output;
        }

        if (mat.NumberOfChannels == 1)
        {
            if (colorFormat == ColorFormat.BGR)
            {
                CvInvoke.CvtColor(mat, output, ColorConversion.Gray2Bgr);
            }
            else if (colorFormat == ColorFormat.BGRA)
            {
                CvInvoke.CvtColor(mat, output, ColorConversion.Gray2Bgra);
            }
            else
            {
                LogHelper.Fatal($"{nameof(MatHelper)}.{nameof(ConvertColor)}: 미구현 변환. Channel: {mat.NumberOfChannels}, Target Color: {colorFormat}");
            }
        }
        else if (mat.NumberOfChannels == 3)
        {
            if (colorFormat == ColorFormat.Gray)
            {
                CvInvoke.CvtColor(mat, output, ColorConversion.Bgr2Gray);
            }
            else if (colorFormat == ColorFormat.BGRA)
            {
                CvInvoke.CvtColor(mat, output, ColorConversion.Bgr2Bgra);
            }
            else
            {
                LogHelper.Fatal($"{nameof(MatHelper)}.{nameof(ConvertColor)}: 미구현 변환. Channel: {mat.NumberOfChannels}, Target Color: {colorFormat}");
            }
        }
        else if (mat.NumberOfChannels == 4)
        {
            if (colorFormat == ColorFormat.Gray)
            {
                CvInvoke.CvtColor(mat, output, ColorConversion.Bgra2Gray);
            }
            else if (colorFormat == ColorFormat.BGR)
            {
                CvInvoke.CvtColor(mat, output, ColorConversion.Bgra2Bgr);
            }
            else
            {
                LogHelper.Fatal($"{nameof(MatHelper)}.{nameof(ConvertColor)}: 미구현 변환. Channel: {mat.NumberOfChannels}, Target Color: {colorFormat}");
            }
        }

        return output;
    }

    public static Mat FromStream(Stream stream)
    {
        // The whole stream is buffered in memory, because Imdecode needs the complete encoded
        // bytes.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);

        var output = new Mat();
        // Unchanged keeps the file's bit depth and any alpha channel; data that cannot be decoded
        // leaves output empty.
        CvInvoke.Imdecode(ms.ToArray(), Emgu.CV.CvEnum.ImreadModes.Unchanged, output);
        return output;
    }

    /// <summary>
    /// Optionally zeroes srcImage, resizes copyImage in place to roi.Size (which replaces the
    /// caller's copyImage contents), and pastes it at roi. The same srcImage object is returned.
    /// The roi must lie inside srcImage, and an empty roi throws.
    /// </summary>
    public static Mat RoiResize(Mat srcImage, Mat copyImage, Rectangle roi, bool srcZero = true)
    {
        if (srcZero)
        {
            srcImage.SetTo(new MCvScalar(0));
        }

        if (!roi.IsEmpty)
        {
            CvInvoke.Resize(copyImage, copyImage, roi.Size);
            copyImage.CopyTo(new Mat(srcImage, roi));

            return srcImage;
        }
        else
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Rounds the points to pixels and fills the polygon they form with 255 in a single-channel
    /// mask. BitwiseAnd of mat with itself under that mask then copies mat's pixels inside the
    /// polygon into a new Mat.
    /// </summary>
    public static bool Mask(Mat mat, IEnumerable<DoublePoint> maskOnLocalPixel, out Mat maskedMat)
    {
        maskedMat = null;

        // Count enumerates the whole sequence; fewer than three points cannot enclose an area.
        if (maskOnLocalPixel.Count() < 3)
        {
            LogHelper.Error($"MatHelper.Mask: 3개 미만의 점으로 마스크할 수 없음");
            return false;
        }

        using var pointVector = new VectorOfPoint(maskOnLocalPixel.Select(p => new Point((int)Math.Round(p.X), (int)Math.Round(p.Y))).ToArray());
        using var contoursVector = new VectorOfVectorOfPoint(pointVector);
        using var pointMask = Mat.Zeros(mat.Rows, mat.Cols, DepthType.Cv8U, 1);
        CvInvoke.DrawContours(pointMask, contoursVector, -1, new MCvScalar(255), -1);

        maskedMat = new Mat();
        CvInvoke.BitwiseAnd(mat, mat, maskedMat, pointMask);
        return true;
    }
}
