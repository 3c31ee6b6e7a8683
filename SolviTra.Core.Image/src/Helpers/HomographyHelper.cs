/*
 * Estimates a planar homography from a chessboard image to physical board coordinates, and applies
 * a stored homography to points. ComputeHomographyMatrix finds and refines the inner corners,
 * pairs them with an ideal grid spaced by patternLength, and flattens the 3x3 result row by row
 * into a serializable HomographyMatrix. Transform rebuilds the matrix from those nine values.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;
using Newtonsoft.Json;
using System.Drawing;

namespace SolviTra.Core.Image.Helpers
{
    public static class HomographyHelper
    {
        /// <summary>
        /// Holds nine doubles in row-major order, h00 through h22. Transform rejects any other
        /// count.
        /// </summary>
        public class HomographyMatrix
        {
            [JsonProperty]
            public List<double> H { get; set; } = new();
        }

        public static bool ComputeHomographyMatrix(Mat mat, Size patternSize, double patternLength, out HomographyMatrix homographyMatrix)
        {
            homographyMatrix = null;

            VectorOfPointF srcPoints = new VectorOfPointF();
            // Corners come back row by row, which is the order the target grid below is built in.
            if (false == CvInvoke.FindChessboardCornersSB(mat, patternSize, srcPoints, CalibCbType.Default))
            {
                LogHelper.Warning($"체스 보드에서 코너를 찾을 수 없음. 패턴 사이즈: {patternSize.Width}x{patternSize.Height}");
                return false;
            }

            var termCriteria = new Emgu.CV.Structure.MCvTermCriteria(30, 0.1);
            // Refines each corner to sub-pixel accuracy in place, so the refined points are the
            // ones passed to FindHomography.
            CvInvoke.CornerSubPix(mat, srcPoints, new Size(13, 13), new Size(-1, -1), termCriteria);

            List<PointF> dstPointFs = new List<PointF>();
            // Builds the ideal grid in board units. For a 3x2 pattern with patternLength 10, the
            // targets are (0,0), (10,0), (20,0), (0,10), (10,10), (20,10).
            for (int y = 0; y < patternSize.Height; y++)
                for (int x = 0; x < patternSize.Width; x++)
                    dstPointFs.Add(new PointF((float)(x * patternLength), (float)(y * patternLength)));

            var H = CvInvoke.FindHomography(srcPoints.ToArray(), dstPointFs.ToArray(), RobustEstimationAlgorithm.Default, 3);
            // H is a 3x3 CV_64F Mat, so its elements are read as doubles.
            var h = (double[,])H.GetData();
            homographyMatrix = new HomographyMatrix();
            homographyMatrix.H = new List<double>(9)
            {
                h[0,0],
                h[0,1],
                h[0,2],
                h[1,0],
                h[1,1],
                h[1,2],
                h[2,0],
                h[2,1],
                h[2,2]
            };
            return true;
        }

        /// <summary>
        /// Returns false with an empty list when the matrix does not hold nine values. Otherwise
        /// each input point yields one output point, in the same order.
        /// </summary>
        public static bool Transform(IEnumerable<DoublePoint> sourcePoints, HomographyMatrix sourceToTargetHomographyMatrix, out List<DoublePoint> targetPoints)
        {
            targetPoints = new List<DoublePoint>();

            if (sourceToTargetHomographyMatrix.H.Count != 9)
                return false;

            var H = new Matrix<double>(3, 3);

            H[0, 0] = sourceToTargetHomographyMatrix.H[0]; H[0, 1] = sourceToTargetHomographyMatrix.H[1]; H[0, 2] = sourceToTargetHomographyMatrix.H[2];
            H[1, 0] = sourceToTargetHomographyMatrix.H[3]; H[1, 1] = sourceToTargetHomographyMatrix.H[4]; H[1, 2] = sourceToTargetHomographyMatrix.H[5];
            H[2, 0] = sourceToTargetHomographyMatrix.H[6]; H[2, 1] = sourceToTargetHomographyMatrix.H[7]; H[2, 2] = sourceToTargetHomographyMatrix.H[8];

            foreach (var sourcePoint in sourcePoints)
            {
                var sourcePointM = new Matrix<double>(3, 1);
                sourcePointM[0, 0] = sourcePoint.X;
                sourcePointM[1, 0] = sourcePoint.Y;
                sourcePointM[2, 0] = 1;

                var targetPointM = H * sourcePointM;

                // Divides by the third homogeneous coordinate. A point whose d is zero gives
                // infinite or NaN coordinates instead of failing.
                var d = targetPointM[2, 0];
                targetPoints.Add(new DoublePoint(targetPointM[0, 0] / d, targetPointM[1, 0] / d));
            }

            return true;
        }
     
    }
}
