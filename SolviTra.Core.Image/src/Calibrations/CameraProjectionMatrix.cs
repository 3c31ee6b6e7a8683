using Emgu.CV;
using Newtonsoft.Json;

namespace SolviTra.Core.Image.Calibrations
{
    // Camera Center 기준 좌표계 (3차원 가상 공간)
    // 2차원 이미지 좌표계 = 투영행렬 * 월드 좌표계의 점

    // world center -> local center transformation
    public class CameraProjectionMatrix
    {
        // 카메라 초점을 원점(0, 0, 0)으로 놓고, 그 위치(0, 0, 0)에서 이미지 center 점(0, 0, z)까지의 축을 -z 방향으로 가정
        // camera internal matrix의 focal length 파라메터로 -z 축이 지나가는 이미지 평면의 중심

        [JsonProperty]
        public CameraIntrinsicMatrix CameraIntrinsicMatrix { get; private set; } = new();

        /// <summary>
        /// Translation t of the [R|t] extrinsic, used as the fourth column.
        /// </summary>
        [JsonProperty]
        public double TranslationX { get; private set; } = 0;

        [JsonProperty]
        public double TranslationY { get; private set; } = 0;

        [JsonProperty]
        public double TranslationZ { get; private set; } = 0;

        /// <summary>
        /// The rotation is a Rodrigues vector in radians whose length is the angle, e.g. (0, 0,
        /// π/2) means a 90° turn about z.
        /// </summary>
        [JsonProperty]
        public double RotationX { get; private set; } = 0;

        [JsonProperty]
        public double RotationY { get; private set; } = 0;

        [JsonProperty]
        public double RotationZ { get; private set; } = 0;

        /// <summary>
        /// P is cached on first GetMatrix call and not serialized.
        /// </summary>
        private Matrix<double> ProjectionMatrix {  get; set; } = null;

        /// <summary>
        /// Parameterless constructor for JSON deserialization.
        /// </summary>
        private CameraProjectionMatrix() { }

        public CameraProjectionMatrix(
            CameraIntrinsicMatrix cameraIntrinsicMatrix,
            double translationX,
            double translationY,
            double translationZ,
            double rotationX,
            double rotationY,
            double rotationZ)
        {
            CameraIntrinsicMatrix = cameraIntrinsicMatrix;
            TranslationX = translationX;
            TranslationY = translationY;
            TranslationZ = translationZ;
            RotationX = rotationX;
            RotationY = rotationY;
            RotationZ = rotationZ;
        }

        /// <summary>
        /// 투영행렬 P 전체 내용
        /// 1. 로컬 회전보정, 로컬 이동보정 매트릭스 R|T
        /// 2. 내부 매트릭스와 곱하여 투영행렬 계산
        /// 
        /// 투영행렬 P 사용법
        /// P 행렬은 3D 공간의 점을 사영하여 2D 이미지 좌표로 변환할 때 사용하는 행렬
        /// </summary>
        /// <returns></returns>
        public Matrix<double> GetMatrix()
        {
            // 투영행렬은 월드 좌표계가 아닌 카메라 로컬 좌표계의 원점으로 옮겨와서 계산됨
            if (ProjectionMatrix == null)
            {
                // Rodrigues turns the 3×1 rotation vector into a 3×3 rotation matrix.
                Matrix<double> rotationMat = new Matrix<double>(3, 3);
                CvInvoke.Rodrigues(new Matrix<double>(
                    new double[,] {
                    {RotationX},
                    {RotationY},
                    {RotationZ} }
                    ), rotationMat, null);  // rotationMat_to_world

                // Appending t gives the 3×4 [R|t].
                rotationMat = rotationMat.ConcateHorizontal(new Matrix<double>(new double[,]
                { { TranslationX },
                  { TranslationY },
                  { TranslationZ } }
                )); // [R|t]_to_world

                // P = K·[R|t], a 3×4 matrix; K comes from the intrinsic cache.
                ProjectionMatrix = CameraIntrinsicMatrix.GetMatrix() * rotationMat;
            }

            // Clone keeps the cached P unchanged.
            return ProjectionMatrix.Clone();
        }
    }
}
