// Replacement for the unserved Emgu.CV package (Emgu.CV.CvInvoke), written from the calls in
// this repository: each function hands its work to the OpenCvSharp4 function of the same job.
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using OCV = OpenCvSharp;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        private static OCV.Point P(Point p) => new(p.X, p.Y);
        private static OCV.Point2f P(PointF p) => new(p.X, p.Y);
        private static OCV.Size S(Size s) => new(s.Width, s.Height);
        private static OCV.Rect R(Rectangle r) => new(r.X, r.Y, r.Width, r.Height);
        private static OCV.Point[] P(Point[] points) => Array.ConvertAll(points, P);
        private static OCV.Point2f[] P(PointF[] points) => Array.ConvertAll(points, P);
        private static PointF[] P(OCV.Point2f[] points) => Array.ConvertAll(points, p => new PointF(p.X, p.Y));
        private static OCV.Mat[] M(VectorOfMat mats) => mats.Items.Select(m => m.Cv).ToArray();
        private static OCV.InputArray? In(IInputArray? array) => array is null ? null : (OCV.InputArray)array.Cv;

        #region Image processing

        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code)
        {
            OCV.Cv2.CvtColor(src.Cv, dst.Cv, (OCV.ColorConversionCodes)code);
            dst.Written();
        }

        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx = 0, double fy = 0, Inter interpolation = Inter.Linear)
        {
            OCV.Cv2.Resize(src.Cv, dst.Cv, S(dsize), fx, fy, (OCV.InterpolationFlags)interpolation);
            dst.Written();
        }

        public static void WarpAffine(IInputArray src, IOutputArray dst, IInputArray mapMatrix, Size dsize, Inter interpMethod = Inter.Linear)
        {
            OCV.Cv2.WarpAffine(src.Cv, dst.Cv, mapMatrix.Cv, S(dsize), (OCV.InterpolationFlags)interpMethod);
            dst.Written();
        }

        public static void WarpPerspective(IInputArray src, IOutputArray dst, IInputArray mapMatrix, Size dsize, Inter interpolationType = Inter.Linear)
        {
            OCV.Cv2.WarpPerspective(src.Cv, dst.Cv, mapMatrix.Cv, S(dsize), (OCV.InterpolationFlags)interpolationType);
            dst.Written();
        }

        /// <summary>Writes the 2x3 matrix that turns by angle degrees (counter-clockwise) about center and scales.</summary>
        public static void GetRotationMatrix2D(PointF center, double angle, double scale, IOutputArray mapMatrix)
        {
            using var result = OCV.Cv2.GetRotationMatrix2D(P(center), angle, scale);
            result.CopyTo(mapMatrix.Cv);
            mapMatrix.Written();
        }

        public static Mat GetPerspectiveTransform(PointF[] src, PointF[] dest) => new(OCV.Cv2.GetPerspectiveTransform(P(src), P(dest)));

        public static void Flip(IInputArray src, IOutputArray dst, FlipType flipType)
        {
            OCV.Cv2.Flip(src.Cv, dst.Cv, (OCV.FlipMode)flipType);
            dst.Written();
        }

        public static double Threshold(IInputArray src, IOutputArray dst, double threshold, double maxValue, ThresholdType thresholdType)
        {
            double result = OCV.Cv2.Threshold(src.Cv, dst.Cv, threshold, maxValue, (OCV.ThresholdTypes)thresholdType);
            dst.Written();
            return result;
        }

        public static void GaussianBlur(IInputArray src, IOutputArray dst, Size ksize, double sigmaX, double sigmaY = 0, BorderType borderType = BorderType.Reflect101)
        {
            OCV.Cv2.GaussianBlur(src.Cv, dst.Cv, S(ksize), sigmaX, sigmaY, (OCV.BorderTypes)borderType);
            dst.Written();
        }

        public static void CopyMakeBorder(IInputArray src, IOutputArray dst, int top, int bottom, int left, int right, BorderType bordertype, MCvScalar value = default)
        {
            OCV.Cv2.CopyMakeBorder(src.Cv, dst.Cv, top, bottom, left, right, (OCV.BorderTypes)bordertype, value.ToCv());
            dst.Written();
        }

        public static void GetRectSubPix(IInputArray image, Size patchSize, PointF center, IOutputArray patch)
        {
            OCV.Cv2.GetRectSubPix(image.Cv, S(patchSize), P(center), patch.Cv);
            patch.Written();
        }

        public static void Erode(IInputArray src, IOutputArray dst, IInputArray? element, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
        {
            OCV.Cv2.Erode(src.Cv, dst.Cv, In(element), P(anchor), iterations, (OCV.BorderTypes)borderType, borderValue.ToCv());
            dst.Written();
        }

        public static Mat GetStructuringElement(ElementShape shape, Size ksize, Point anchor) =>
            new(OCV.Cv2.GetStructuringElement((OCV.MorphShapes)shape, S(ksize), P(anchor)));

        public static void MorphologyEx(IInputArray src, IOutputArray dst, MorphOp operation, IInputArray kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
        {
            OCV.Cv2.MorphologyEx(src.Cv, dst.Cv, (OCV.MorphTypes)operation, kernel.Cv, P(anchor), iterations, (OCV.BorderTypes)borderType, borderValue.ToCv());
            dst.Written();
        }

        public static void EqualizeHist(IInputArray src, IOutputArray dst)
        {
            OCV.Cv2.EqualizeHist(src.Cv, dst.Cv);
            dst.Written();
        }

        public static void Normalize(IInputArray src, IOutputArray dst, double alpha, double beta, NormType normType, DepthType dType)
        {
            OCV.Cv2.Normalize(src.Cv, dst.Cv, alpha, beta, (OCV.NormTypes)normType, (int)dType);
            dst.Written();
        }

        /// <summary>ranges holds a lower and an upper bound for each dimension; bins are uniform.</summary>
        public static void CalcHist(VectorOfMat images, int[] channels, IInputArray? mask, IOutputArray hist, int[] histSize, float[] ranges, bool accumulate)
        {
            var rangePairs = Enumerable.Range(0, ranges.Length / 2).Select(i => new OCV.Rangef(ranges[2 * i], ranges[2 * i + 1])).ToArray();
            OCV.Cv2.CalcHist(M(images), channels, In(mask), hist.Cv, histSize.Length, histSize, rangePairs, true, accumulate);
            hist.Written();
        }

        #endregion

        #region Arithmetic and channels

        public static void BitwiseAnd(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray? mask = null)
        {
            OCV.Cv2.BitwiseAnd(src1.Cv, src2.Cv, dst.Cv, In(mask));
            dst.Written();
        }

        public static void BitwiseNot(IInputArray src, IOutputArray dst)
        {
            OCV.Cv2.BitwiseNot(src.Cv, dst.Cv);
            dst.Written();
        }

        public static void AddWeighted(IInputArray src1, double alpha, IInputArray src2, double beta, double gamma, IOutputArray dst)
        {
            OCV.Cv2.AddWeighted(src1.Cv, alpha, src2.Cv, beta, gamma, dst.Cv);
            dst.Written();
        }

        /// <summary>dst = src1 * weights1 + src2 * weights2 per pixel, the weights being one-channel 32-bit float.</summary>
        public static void BlendLinear(IInputArray src1, IInputArray src2, IInputArray weights1, IInputArray weights2, IOutputArray dst)
        {
            OCV.Cv2.BlendLinear(src1.Cv, src2.Cv, weights1.Cv, weights2.Cv, dst.Cv);
            dst.Written();
        }

        public static MCvScalar Mean(IInputArray src) => MCvScalar.FromCv(OCV.Cv2.Mean(src.Cv));

        public static void MeanStdDev(IInputArray arr, ref MCvScalar mean, ref MCvScalar stdDev)
        {
            OCV.Cv2.MeanStdDev(arr.Cv, out OCV.Scalar m, out OCV.Scalar s);
            mean = MCvScalar.FromCv(m);
            stdDev = MCvScalar.FromCv(s);
        }

        public static void Split(IInputArray src, VectorOfMat mv)
        {
            mv.Items.Clear();
            mv.Items.AddRange(OCV.Cv2.Split(src.Cv).Select(m => new Mat(m)));
        }

        public static void Merge(VectorOfMat mv, IOutputArray dst)
        {
            OCV.Cv2.Merge(M(mv), dst.Cv);
            dst.Written();
        }

        #endregion

        #region Drawing

        public static void Line(IInputOutputArray img, Point pt1, Point pt2, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected) =>
            OCV.Cv2.Line(img.Cv, P(pt1), P(pt2), color.ToCv(), thickness, (OCV.LineTypes)lineType);

        public static void Rectangle(IInputOutputArray img, Rectangle rect, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected) =>
            OCV.Cv2.Rectangle(img.Cv, R(rect), color.ToCv(), thickness, (OCV.LineTypes)lineType);

        public static void Circle(IInputOutputArray img, Point center, int radius, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected) =>
            OCV.Cv2.Circle(img.Cv, P(center), radius, color.ToCv(), thickness, (OCV.LineTypes)lineType);

        /// <summary>The ellipse inscribed in box.</summary>
        public static void Ellipse(IInputOutputArray img, RotatedRect box, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected) =>
            OCV.Cv2.Ellipse(img.Cv, box.ToCv(), color.ToCv(), thickness, (OCV.LineTypes)lineType);

        public static void Polylines(IInputOutputArray img, Point[] pts, bool isClosed, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected) =>
            OCV.Cv2.Polylines(((IInputArray)img).Cv, [P(pts)], isClosed, color.ToCv(), thickness, (OCV.LineTypes)lineType);

        /// <summary>Fills the one polygon that points outlines.</summary>
        public static void FillPoly(IInputOutputArray img, VectorOfPoint points, MCvScalar color, LineType lineType = LineType.EightConnected) =>
            OCV.Cv2.FillPoly(((IInputArray)img).Cv, [P(points.Items)], color.ToCv(), (OCV.LineTypes)lineType);

        /// <summary>Draws contour contourIdx, or all of them for a negative index; a negative thickness fills.</summary>
        public static void DrawContours(IInputOutputArray image, VectorOfVectorOfPoint contours, int contourIdx, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected) =>
            OCV.Cv2.DrawContours(image.Cv, contours.Items.Select(P), contourIdx, color.ToCv(), thickness, (OCV.LineTypes)lineType);

        #endregion

        #region Contours

        /// <summary>
        /// Fills contours and writes hierarchy as a 1 x N CV_32SC4 Mat holding next, previous,
        /// first child and parent of each contour (-1 for none).
        /// </summary>
        public static void FindContours(IInputOutputArray image, VectorOfVectorOfPoint contours, IOutputArray hierarchy, RetrType mode, ChainApproxMethod method)
        {
            OCV.Cv2.FindContours(image.Cv, out OCV.Point[][] found, out OCV.HierarchyIndex[] links, (OCV.RetrievalModes)mode, (OCV.ContourApproximationModes)method);
            contours.Items.Clear();
            contours.Items.AddRange(found.Select(c => Array.ConvertAll(c, p => new Point(p.X, p.Y))));
            if (hierarchy is null)
                return;
            int[] values = links.SelectMany(h => new[] { h.Next, h.Previous, h.Child, h.Parent }).ToArray();
            if (values.Length == 0)
            {
                hierarchy.Cv.Release();
            }
            else
            {
                using var header = OCV.Mat.FromPixelData(1, links.Length, OCV.MatType.CV_32SC4, values);
                header.CopyTo(hierarchy.Cv);
            }
            hierarchy.Written();
        }

        public static double ContourArea(VectorOfPoint contour, bool oriented = false) => OCV.Cv2.ContourArea(P(contour.Items), oriented);

        public static Rectangle BoundingRectangle(VectorOfPoint points)
        {
            OCV.Rect r = OCV.Cv2.BoundingRect(P(points.Items));
            return new Rectangle(r.X, r.Y, r.Width, r.Height);
        }

        public static RotatedRect MinAreaRect(VectorOfPoint points) => RotatedRect.FromCv(OCV.Cv2.MinAreaRect(P(points.Items)));

        #endregion

        #region Files

        public static bool Imwrite(string filename, IInputArray image) => OCV.Cv2.ImWrite(filename, image.Cv);

        public static void Imdecode(byte[] buf, ImreadModes loadType, Mat dst)
        {
            using var decoded = OCV.Cv2.ImDecode(buf, (OCV.ImreadModes)loadType);
            decoded.CopyTo(dst.Cv);
        }

        #endregion

        #region Calibration and geometry

        /// <summary>Least-squares homography (3 x 3, CV_64F) mapping srcPoints onto dstPoints.</summary>
        public static Mat FindHomography(PointF[] srcPoints, PointF[] dstPoints, RobustEstimationAlgorithm method = RobustEstimationAlgorithm.Default, double ransacReprojThreshold = 3)
        {
            using var src = OCV.InputArray.Create(P(srcPoints));
            using var dst = OCV.InputArray.Create(P(dstPoints));
            return new Mat(OCV.Cv2.FindHomography(src, dst, (OCV.HomographyMethods)method, ransacReprojThreshold));
        }

        public static bool FindChessboardCornersSB(IInputArray image, Size patternSize, VectorOfPointF corners, CalibCbType flags = CalibCbType.Default)
        {
            bool found = OCV.Cv2.FindChessboardCornersSB(image.Cv, S(patternSize), out OCV.Point2f[] points, (OCV.ChessboardFlags)flags);
            corners.Items = P(points ?? []);
            return found;
        }

        /// <summary>Refines corners in place.</summary>
        public static void CornerSubPix(IInputArray image, VectorOfPointF corners, Size win, Size zeroZone, MCvTermCriteria criteria) =>
            corners.Items = P(OCV.Cv2.CornerSubPix(image.Cv, P(corners.Items), S(win), S(zeroZone), criteria.ToCv()));

        /// <summary>Writes normalized (undistorted) coordinates into dst unless R or P are given.</summary>
        public static void UndistortPoints(VectorOfPointF src, VectorOfPointF dst, IInputArray cameraMatrix, IInputArray distCoeffs, IInputArray? R = null, IInputArray? P = null)
        {
            using var input = OCV.Mat.FromPixelData(src.Size, 1, OCV.MatType.CV_32FC2, CvInvoke.P(src.Items));
            using var output = new OCV.Mat();
            OCV.Cv2.UndistortPoints(input, output, cameraMatrix.Cv, distCoeffs.Cv, In(R), In(P));
            output.GetArray(out OCV.Point2f[] points);
            dst.Items = CvInvoke.P(points);
        }

        public static void TriangulatePoints(IInputArray projMat1, IInputArray projMat2, IInputArray projPoints1, IInputArray projPoints2, IOutputArray points4D)
        {
            OCV.Cv2.TriangulatePoints(projMat1.Cv, projMat2.Cv, projPoints1.Cv, projPoints2.Cv, points4D.Cv);
            points4D.Written();
        }

        public static void Rodrigues(IInputArray src, IOutputArray dst, IOutputArray? jacobian = null)
        {
            OCV.Cv2.Rodrigues(src.Cv, dst.Cv, jacobian is null ? null : (OCV.OutputArray)jacobian.Cv);
            dst.Written();
            jacobian?.Written();
        }

        #endregion
    }
}
