using Emgu.CV;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SolviTra.Core.Image.Calibrations
{
    // 핀홀 카메라 모델
    public class CameraIntrinsicMatrix
    {
        /// <summary>
        /// Image size in pixels; it plays no part in building the matrix.
        /// </summary>
        [JsonProperty]
        public int Width { get; private set; }
        
        [JsonProperty]
        public int Height { get; private set; }

        /// <summary>
        /// focal length x
        /// </summary>
        [JsonProperty]
        public double FocalLengthX { get; private set; }

        /// <summary>
        /// focal length y
        /// </summary>
        [JsonProperty]
        public double FocalLengthY { get; private set; }

        /// <summary>
        /// principal point x
        /// </summary>
        [JsonProperty]
        public double PrincipalPointX { get; private set; }

        /// <summary>
        /// principal point y
        /// </summary>
        [JsonProperty]
        public double PrincipalPointY { get; private set; }

        /// <summary>
        /// Emgu의 왜곡보정 모델 k1, k2, p1, p2
        /// </summary>
        [JsonProperty]
        private List<double> DistortionCoefs { get; set; }

        /// <summary>
        /// Emgu의 왜곡보정 모델 k1, k2, p1, p2
        /// k: 방사왜곡
        /// p: 접선왜곡
        /// </summary>
        public ReadOnlyCollection<double> ReadOnlyDistortionCoefs => DistortionCoefs.AsReadOnly();

        /// <summary>
        /// The matrix is built lazily and cached, and Newtonsoft does not serialize it because it
        /// is private and has no JsonProperty.
        /// </summary>
        private Matrix<double> CameraMatrix { get; set; }

        /// <summary>
        /// 내부 파라미터 행렬
        /// 3X3
        /// </summary>
        /// <returns></returns>
        public Matrix<double> GetMatrix()
        {
            // The cache is built once, so later changes to the parameters would not show.
            if (CameraMatrix == null)
            {
                CameraMatrix = new Matrix<double>(3, 3);
                CameraMatrix.SetZero();
                CameraMatrix.Data[0, 0] = FocalLengthX;
                CameraMatrix.Data[1, 1] = FocalLengthY;
                CameraMatrix.Data[0, 2] = PrincipalPointX; 
                CameraMatrix.Data[1, 2] = PrincipalPointY;  
                CameraMatrix.Data[2, 2] = 1;
            }

            // Returns a clone so callers cannot change the cached matrix.
            return CameraMatrix.Clone();
        }
    }
}
