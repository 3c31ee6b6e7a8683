/*
 * Removes lens distortion from pixel points and triangulates matched point pairs from two
 * calibrated cameras into 3D points. TriangulatePoints splits each pair into two ordered lists,
 * runs UndistortPoints on each list with that camera's intrinsics, and passes the resulting pixel
 * points, with both cameras' projection matrices, to OpenCV triangulation. Index i in every
 * intermediate list refers to the same input pair, so the pairing order is kept from input to
 * output.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Image.Calibrations
{
    /// <summary>
    /// 스테레오 카메라 영상을 3차원 가상공간에 반영하기 위한 보정 및 삼각측량 도우미
    /// </summary>
    public static class CalibrationHelper
    {
        /// <summary>
        /// 이미지 좌표계
        /// 2차원
        /// 픽셀 단위
        /// ux, uy
        /// 정규화된 이미지 좌표계
        /// 2차원
        /// (0, 0)이 이미지 중심
        /// x, y
        /// 단, 반환 값은 왜곡이 제거된 원래 이미지 좌표계 값
        /// </summary>
        /// <param name="sourcePoints"></param>
        /// <param name="cameraIntrinsicMatrix"></param>
        /// <param name="undistoredPoints"></param>
        /// <returns></returns>
        public static bool UndistortPoints(
            IEnumerable<DoublePoint> sourcePoints,
            CameraIntrinsicMatrix cameraIntrinsicMatrix,
            out List<DoublePoint> undistoredPoints)
        {
            // Only the four-coefficient k1, k2, p1, p2 model is handled; any other count returns
            // false and hands back the input points unchanged as a new list.
            if(cameraIntrinsicMatrix.ReadOnlyDistortionCoefs.Count != 4)
            {
                undistoredPoints = sourcePoints.ToList();
                return false;
            }            

            var focalLengthX = cameraIntrinsicMatrix.FocalLengthX;
            var focalLengthY = cameraIntrinsicMatrix.FocalLengthY;
            var principalPointX = cameraIntrinsicMatrix.PrincipalPointX;
            var principalPointY = cameraIntrinsicMatrix.PrincipalPointY;
            var distortionCoefs = cameraIntrinsicMatrix.ReadOnlyDistortionCoefs;

            // Coordinates are narrowed to float for the OpenCV vector, so the result carries
            // single precision.
            VectorOfPointF srcPoints = new VectorOfPointF(sourcePoints.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray());
            VectorOfPointF dstPoints = new VectorOfPointF(srcPoints.Size);
            Matrix<double> cameraMatrix = new Matrix<double>(3, 3)
            {
                [0, 0] = focalLengthX,
                [1, 1] = focalLengthY,
                [0, 2] = principalPointX,
                [1, 2] = principalPointY,
                [2, 2] = 1
            };

            Matrix<double> distCoeffs = new Matrix<double>(4, 1) 
            { 
                [0, 0] = distortionCoefs[0],
                [1, 0] = distortionCoefs[1],
                [2, 0] = distortionCoefs[2],
                [3, 0] = distortionCoefs[3]
            };

            // With no rectification and no new projection matrix passed, OpenCV returns normalized
            // coordinates, roughly (u - cx) / fx once distortion is removed, rather than pixels.
            CvInvoke.UndistortPoints(srcPoints, dstPoints, cameraMatrix, distCoeffs, null, null);
            

            var normalizedPoints = dstPoints.ToArray().Select(p => new DoublePoint(p.X, p.Y)).ToList();
            // Maps the normalized points back to pixels so they fit projection matrices that
            // already include the intrinsics; for example fx = 1000, cx = 640 and x = 0.1 give u =
            // 740.
            undistoredPoints = normalizedPoints.Select(p => new DoublePoint(focalLengthX * p.X + principalPointX , focalLengthY * p.Y + principalPointY)).ToList();
            return true;
        }

        /// <summary>
        /// 이미지 좌표계를 사용
        /// 왜곡이 제거된 좌표계를 사용
        /// 핀홀카메라
        /// 투영행렬 P1, P2
        /// 
        /// 스테레오 카메라간 대응점의 순서가 보장되어야 하므로 Pair 방식으로 전달
        /// </summary>
        /// <param name="pointPairs"></param>
        /// <param name="cameraProjectionMatrixA"></param>
        /// <param name="cameraProjectionMatrixB"></param>
        /// <param name="pointsOnA"></param>
        /// <returns></returns>
        public static bool TriangulatePoints(
            List<(DoublePoint pointOnA, DoublePoint pointOnB)> pointPairs,
            CameraProjectionMatrix cameraProjectionMatrixA,
            CameraProjectionMatrix cameraProjectionMatrixB,
            out List<Vector3d> pointsOnA)
        {
            pointsOnA = [];
            // These matrices are built before the try, so an exception while building them reaches
            // the caller instead of being logged.
            Matrix<double> projectionMatrixOfA = cameraProjectionMatrixA.GetMatrix();
            Matrix<double> projectionMatrixOfB = cameraProjectionMatrixB.GetMatrix();

            try
            {
                List<DoublePoint> pointsOfA = [];
                List<DoublePoint> pointsOfB = [];
                for (int i = 0; i < pointPairs.Count; i++)
                {
                    pointsOfA.Add(pointPairs[i].pointOnA);
                    pointsOfB.Add(pointPairs[i].pointOnB);
                }

                // The boolean result is ignored, so a camera without exactly four coefficients
                // contributes its raw, still-distorted points.
                UndistortPoints(pointsOfA, cameraProjectionMatrixA.CameraIntrinsicMatrix, out List<DoublePoint> undistoredPointsOfA);
                UndistortPoints(pointsOfB, cameraProjectionMatrixB.CameraIntrinsicMatrix, out List<DoublePoint> undistoredPointsOfB); 

                // OpenCV takes 2 x N arrays with one column per point, and column i of both arrays
                // comes from pair i.
                double[,] pointsDataA = new double[2, pointPairs.Count];
                double[,] pointsDataB = new double[2, pointPairs.Count];
                for (int i = 0; i < pointPairs.Count; i++)
                {
                    var pointA = undistoredPointsOfA[i];
                    var pointB = undistoredPointsOfB[i];
                    pointsDataA[0, i] = pointA.X;
                    pointsDataA[1, i] = pointA.Y;
                    pointsDataB[0, i] = pointB.X;
                    pointsDataB[1, i] = pointB.Y;
                }

                Mat matPointCloud = new Mat();
                CvInvoke.TriangulatePoints(
                    projectionMatrixOfA,
                    projectionMatrixOfB,
                    new Matrix<double>(pointsDataA),
                    new Matrix<double>(pointsDataB),
                    matPointCloud);

                double[,] triangulatedPoints = (double[,])matPointCloud.GetData(true);
                for (int i = 0; i < triangulatedPoints.GetLength(1); i++)
                {
                    // The output is 4 x N homogeneous coordinates; each column is divided by its
                    // fourth row, so (2, 4, 6, 2) becomes (1, 2, 3).
                    double w = triangulatedPoints[3, i];
                    double x = triangulatedPoints[0, i] / w;
                    double y = triangulatedPoints[1, i] / w;
                    double z = triangulatedPoints[2, i] / w;
                    pointsOnA.Add(new Vector3d(x, y, z));
                }                

            }
            catch (Exception e)
            {
                // Any exception inside the try is logged and reported as false; pointsOnA was
                // assigned before the try, so it keeps any points already added.
                LogHelper.Fatal($"{nameof(CalibrationHelper)}.{nameof(TriangulatePoints)}: 예외 발생", e);
                return false;
            }

            return true;
        }

    }
}
