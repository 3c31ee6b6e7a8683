/*
 * Applies random augmentation to one segmentation sample, made of an input image and a label image
 * taken from a data map, and writes the results back into the same data objects. Run first may
 * paste erosion, dot and dent noise onto the input only. Each of these steps is wrapped so that an
 * exception is logged and the step is skipped. Run then gives both images the same flip and
 * rotation, shifts brightness and contrast on each image whose Interpolation flag is set, and may
 * crop both around one label region. Every random choice draws from one shared Random, so the
 * order of the draws shapes each result.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using MathNet.Numerics.Distributions;
using Newtonsoft.Json;
using System.Drawing;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Nets.Common;
using Size = System.Drawing.Size;

namespace SolviTra.Core.NN.Trainer
{
    /// <summary>
    /// Initialize does nothing, so a new instance is ready to use. Each call to Run augments one
    /// sample in place.
    /// </summary>
    public class SegmentationAugmentor : IAugmentable
    {
        /// <summary>
        /// Every random step in the class draws from this one instance. It is private and has no
        /// JsonProperty, so it is not part of the serialized settings.
        /// </summary>
        Random UniformRandom { get; set; } = new Random();

        /// <summary>
        /// Run draws the angle uniformly in [MinRotationAngle, MaxRotationAngle). With the defaults
        /// that is -5 up to 5.
        /// </summary>
        [JsonProperty]
        public double MinRotationAngle { get; set; } = -5;

        [JsonProperty]
        public double MaxRotationAngle { get; set; } = 5;

        /// <summary>
        /// Even when this is true, a flip happens only on a coin draw in Run, so about half of the
        /// samples are flipped.
        /// </summary>
        [JsonProperty]
        public bool UseFlip { get; set; } = false;

        /// <summary>
        /// Contrast is a percentage that Run divides by 100. The default range of -40 to 0 gives a
        /// pixel scale factor (1 + contrast) between 0.6 and 1.0.
        /// </summary>
        [JsonProperty]
        public double MinContrast { get; set; } = -40;

        [JsonProperty]
        public double MaxContrast { get; set; } = 0;

        /// <summary>
        /// Run adds the brightness offset to pixel values before the contrast scaling. Offsets are
        /// drawn uniformly between the minimum and the maximum.
        /// </summary>
        [JsonProperty]
        public double MinBrightness { get; set; } = -48;

        [JsonProperty]
        public double MaxBrightness { get; set; } = 16;

        [JsonProperty]
        public bool UseRandomCrop { get; set; } = true;

        /// <summary>
        /// This is a percentage. The crop is skipped when a uniform draw in [0, 1) is above this
        /// value divided by 100, so 50 crops about half of the samples.
        /// </summary>
        [JsonProperty]
        public double RandomCropGenerationProbability { get; set; } = 50;

        /// <summary>
        /// MinCropMargin must not exceed MaxCropMargin, or the size draw in
        /// RandomCropWithoutIntersection gets a lower bound above its upper bound and throws. A
        /// value above 100 asks for a crop larger than the image, and RandomInflate then throws.
        /// </summary>
        [JsonProperty]
        public double MinCropMargin { get; set; } = 95; // 크롭 범위 : 원본 이미지의 %

        [JsonProperty]
        public double MaxCropMargin { get; set; } = 100;

        [JsonProperty]
        public bool UseErosionNoise { get; set; } = false;

        /// <summary>
        /// Percentage chance, used in the same way as the crop probability.
        /// </summary>
        [JsonProperty]
        public double ErosionGenerationProbability { get; set; } = 25;

        /// <summary>
        /// The erosion count is drawn with Next(min, max + 1), so both ends are included. The
        /// defaults give 1, 2 or 3 patches.
        /// </summary>
        [JsonProperty]
        public int ErosionNumberMin { get; set; } = 1;

        [JsonProperty]
        public int ErosionNumberMax { get; set; } = 3;

        /// <summary>
        /// The size percentage is drawn with Next(min, max), so the maximum itself is never drawn.
        /// The drawn value is halved and applied as a percentage scale, so a draw of 14 scales the
        /// patch by 1.07.
        /// </summary>
        [JsonProperty]
        public int ErosionPatchSizeMin { get; set; } = 10; // 10 ~ 20(%)

        [JsonProperty]
        public int ErosionPatchSizeMax { get; set; } = 20; // 10 ~ 20(%)

        /// <summary>
        /// Both ends of the level range are included. Level 3 gives a 7 by 7 blur kernel, and the
        /// odd size meets the GaussianBlur requirement.
        /// </summary>
        [JsonProperty]
        public int ErosionGaussianLevelMin { get; set; } = 1; // n => n*2 + 1

        [JsonProperty]
        public int ErosionGaussianLevelMax { get; set; } = 3;

        [JsonProperty]
        public bool UseDotNoise { get; set; } = false;

        [JsonProperty]
        public double DotGenerationProbability { get; set; } = 25;

        /// <summary>
        /// Dot count, both ends included.
        /// </summary>
        [JsonProperty]
        public int DotNumberMin { get; set; } = 5;

        [JsonProperty]
        public int DotNumberMax { get; set; } = 10;

        /// <summary>
        /// These are the two axis lengths of each elliptical dot in pixels, each drawn as a real
        /// number in [min, max).
        /// </summary>
        [JsonProperty]
        public int DotPatchSizeMin { get; set; } = 1;

        [JsonProperty]
        public int DotPatchSizeMax { get; set; } = 10;

        [JsonProperty]
        public int DotGaussianLevelMin { get; set; } = 1; // n => n*2 + 1

        [JsonProperty]
        public int DotGaussianLevelMax { get; set; } = 3;

        /// <summary>
        /// Each coordinate is the image size times (0.5 plus a normal sample with this deviation).
        /// With 0.2 and a width of 512, a sample of 0.1 puts the dot at x 307.2. Large samples can
        /// put a dot outside the image, where it leaves no mark.
        /// </summary>
        [JsonProperty]
        public double DotPositionStddev { get; set; } = 0.2; // _uniformRandom를 0.5 평균에서 표준편차

        [JsonProperty]
        public bool UseDentNoise { get; set; } = false;

        [JsonProperty]
        public double DentGenerationProbability { get; set; } = 25;

        /// <summary>
        /// Both ends are included, so the defaults of 1 and 1 always place exactly one dent.
        /// </summary>
        [JsonProperty]
        public int DentNumberMin { get; set; } = 1;

        [JsonProperty]
        public int DentNumberMax { get; set; } = 1;

        /// <summary>
        /// Each side of a dent patch is capped at this many pixels independently, so a 40 by 10
        /// patch becomes 20 by 10.
        /// </summary>
        [JsonProperty]
        public int DentPatchSizeMax { get; set; } = 20; // 위 두개에 비해 극단적으로 크게 나오면 안되서 단일 배율로

        [JsonProperty]
        public double DentPositionStddev { get; set; } = 0.3;

        [JsonProperty]
        public string DentNoiseResourcesDir { get; set; } = string.Empty;

        /// <summary>
        /// AddDentNoise reads each path with ImreadModes.Unchanged and throws when the image does
        /// not split into four channels. With an empty list the index lookup throws, and Run logs
        /// the exception and skips dent noise.
        /// </summary>
        List<string> DentNoiseResourcePaths { get; set; } = new List<string>();

        public void Initialize()
        {

        }

        /// <summary>
        /// Throws unless the map holds exactly two ImageData values and exactly one of them
        /// implements IImageLabel. The noise steps run before the flip, rotation and crop, so their
        /// positions come from label contours in the untransformed frame. Only the input gets
        /// noise; the label is changed only by the geometric steps and the brightness step.
        /// </summary>
        public void Run(Dictionary<string, IData> dataMap)
        {
            // Target만 뽑아낸다
            var imageList = dataMap.Select(x => x.Value).Where(x => x is ImageData).Cast<ImageData>();
            // Values that are not ImageData are ignored, so the map can hold other data alongside
            // the pair.
            if (imageList.Count() != 2) throw new Exception("Segmentation 문제는 Input, Label 한 쌍이 필요함");

            var labelList = imageList.Where(x => x is IImageLabel);
            if (labelList.Count() != 1) throw new Exception("Segmentation 문제는 Input, Label 한 쌍이 필요함");

            // Target들 꺼낸다
            var inputData = imageList.First(x => x is not IImageLabel);
            var labelData = labelList.First();

            var inputMat = inputData.OriginImage; // Mat을 반환하지만 참조값이 돌아온다
            var labelMat = labelData.OriginImage;

            // Erosion 노이즈 생성
            try
            {
                // A noise step replaces inputMat only when it returns true. If a step throws,
                // inputMat keeps its earlier value and the next step still runs.
                if (UseErosionNoise)
                {
                    if (AddErosionNoise(inputMat, labelMat, out Mat noisedInputMat))
                    {
                        inputMat = noisedInputMat;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Fatal($"SegmentationAugmentor: Run: Erosion 노이즈 생성 중 예외 발생.\n{ex}");
            }

            // Dot 노이즈 생성
            try
            {
                if (UseDotNoise)
                {
                    if (AddDotNoise(inputMat, labelMat, out Mat noisedInputMat))
                    {
                        inputMat = noisedInputMat;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Fatal($"SegmentationAugmentor: Run: Dot 노이즈 생성 중 예외 발생.\n{ex}");
            }

            // Dent 노이즈 생성
            try
            {
                if (UseDentNoise)
                {
                    if (AddDentNoise(inputMat, labelMat, out Mat noisedInputMat))
                    {
                        inputMat = noisedInputMat;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Fatal($"SegmentationAugmentor: Run: Dent 노이즈 생성 중 예외 발생.\n{ex}");
            }

            // 회전값 설정
            var angleRange = MaxRotationAngle - MinRotationAngle;
            // Example with the defaults: a draw of 0.75 gives -5 + 0.75 * 10 = 2.5.
            var angle = MinRotationAngle + UniformRandom.NextDouble() * angleRange;

            // The coin is drawn even when UseFlip is false, so the later draws take the same
            // positions in the sequence either way.
            var isFlipH = UniformRandom.Next(0, 2) == 1;

            var brightness = MinBrightness + UniformRandom.NextDouble() * (MaxBrightness - MinBrightness);

            // 대비 [-1, 1]로 스케일 조정:
            var contrast = (MinContrast + UniformRandom.NextDouble() * (MaxContrast - MinContrast)) / 100d;
            
            // Flip
            if (isFlipH && UseFlip)
            {
                // The flip writes in place. When no noise step succeeded, inputMat is still the
                // stored OriginImage, so that stored image is changed directly. Flipping the label
                // as well keeps its pixels aligned with the input.
                CvInvoke.Flip(inputMat, inputMat, FlipType.Horizontal);
                CvInvoke.Flip(labelMat, labelMat, FlipType.Horizontal);
            }

            // 회전
            if (angle != 0)
            {
                // The same angle is given to both images so that the label stays registered with
                // the input. Each image passes its own Interpolation flag.
                inputMat = MatHelper.Transform(inputMat, 0, 0, angle, inputData.Interpolation);
                labelMat = MatHelper.Transform(labelMat, 0, 0, angle, labelData.Interpolation);
            }

            // 명암, 대비
            if (inputData.Interpolation)
                inputMat = (1 + contrast) * (inputMat + brightness) - 128 * contrast;

            // The same brightness and contrast are used for both images, and each image is
            // adjusted only when its flag is set. The formula keeps 128 fixed when brightness is
            // 0. With contrast -0.2 and brightness -16, a pixel of 200 becomes 0.8 * 184 + 25.6 =
            // 172.8.
            if (labelData.Interpolation)
                labelMat = (1 + contrast) * (labelMat + brightness) - 128 * contrast;

            // 랜덤 크롭
            if (UseRandomCrop)
            {
                // When the crop is not taken, both images keep their current size, and the else
                // branch below writes them back unchanged.
                if (RandomCropWithoutIntersection(inputMat, labelMat, out Mat croppedInputMat, out Mat croppedLabelMat))
                {
                    inputMat = croppedInputMat;
                    labelMat = croppedLabelMat;
                }
            }

            // A cropped result is written back centred. For example, an original width of 512 and
            // a result width of 400 give startX 56 and width 400.
            if (inputData.OriginImage.Size != inputMat.Size)
            {
                var remainX = inputData.OriginImage.Width - inputMat.Width;
                var remainY = inputData.OriginImage.Height - inputMat.Height;

                var startX = Math.Max(0, remainX / 2);
                var startY = Math.Max(0, remainY / 2);
                var width = Math.Max(0, Math.Min(inputData.OriginImage.Width, inputMat.Width));
                var height = Math.Max(0, Math.Min(inputData.OriginImage.Height, inputMat.Height));

                var interestArea = new Rectangle(startX, startY, width, height);

                // A crop is never larger than the current image, so both lengths are positive here
                // unless the crop came out empty.
                if (interestArea.Width > 0 && interestArea.Height > 0)
                {
                    // relativeRect 부분을 originInputMat에 대입
                    inputData.OriginImage = MatHelper.RoiResize(inputData.OriginImage, inputMat, interestArea, true);
                    labelData.OriginImage = MatHelper.RoiResize(labelData.OriginImage, labelMat, interestArea, true);
                }
            }
            else
            {
                // Without a crop the size is unchanged and the results are written back as they
                // are.
                inputData.OriginImage = inputMat;
                labelData.OriginImage = labelMat;
            }
        }

        /// <summary>
        /// Copies the darkest of the four corner windows of the input and pastes rotated copies of
        /// it onto the input. Each copy is centred on a random point of the largest outer label
        /// contour and blended through a blurred rectangular weight. Returns false with an empty
        /// output when the image has more than 1024 * 1024 pixels, the probability draw fails, or
        /// the label has no outer contour.
        /// </summary>
        private bool AddErosionNoise(Mat inputMat, Mat labelMat, out Mat noisedInputMat)
        {
            noisedInputMat = new Mat();

            // 큰 이미지는 패스
            if (inputMat.Width * inputMat.Height > 1024 * 1024) return false;

            if (UniformRandom.NextDouble() > ErosionGenerationProbability / 100d) return false;

            // Label에서 벽 Contour 가져오기
            var labelContours = Array.Empty<Point>();
            RotatedRect labelRect = default;

            using var labelContourVec = new VectorOfVectorOfPoint();
            using var labelHierarchyMat = new Mat();
            // CCOMP gives a two-level hierarchy. ChainApproxSimple reduces straight runs to their
            // end points, so the patch centres drawn from this contour fall on its vertices rather
            // than along its edges.
            CvInvoke.FindContours(
                labelMat,
                labelContourVec,
                labelHierarchyMat,
                RetrType.Ccomp,
                ChainApproxMethod.ChainApproxSimple);

            if (labelContourVec.Size == 0)
            {
                return false;
            }

            // 계층 정보를 float[] 타입으로 읽어옴
            var hierarchyData = MatHelper.MatToFloatArray(labelHierarchyMat);

            // OpenCV stores four values per contour in the hierarchy: next, previous, first child
            // and parent. Parent -1 marks an outer contour, and the test against -0.5 reads that
            // from the float copy. Of the outer contours, the one with the largest area is kept.
            double maxContourArea = 0;
            for (int i = 0; i < labelContourVec.Size; i++)
            {
                // parent(next는 기준이 컨투어리스트 내부라 필요없음)가 없는 녀석이 외곽 컨투어
                if (hierarchyData[i * 4 + 3] > -0.5) continue;

                var contour = labelContourVec[i];
                var area = CvInvoke.ContourArea(contour, false);

                if (area > maxContourArea)
                {
                    maxContourArea = area;
                    labelContours = contour.ToArray();
                    // The rotated bounding box of that contour sets the patch size below.
                    labelRect = CvInvoke.MinAreaRect(contour);
                }
            }

            // Array.Empty returns one shared instance, so this reference test is true when no
            // outer contour had an area above zero.
            if (labelContours == Array.Empty<Point>())
            {
                LogHelper.Error("SegmentationAugmentor: AddErosionNoise: 레이블을 Contour로 변환하는데 실패");
                return false;
            }

            if (labelContours.Length == 0)
            {
                LogHelper.Error("SegmentationAugmentor: AddErosionNoise: 레이블의 Contour가 비어있음");
                return false;
            }

            // patch 노이즈 마스크 생성
            Mat accumulateErosionNoiseMask = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv8U, inputMat.NumberOfChannels);

            // Smooth 노이즈 마스크 생성
            Mat accumulateSmoothNoiseMask = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv32F, 1);

            // Smooth 노이즈 패치 반경 결정
            var sizeScale = 1 + (UniformRandom.Next(ErosionPatchSizeMin, ErosionPatchSizeMax) * 0.5) / 100d;

            // Example: a box 200 wide and a size draw of 14 give a scale of 1.07, a minimum of
            // round(17.12) = 17 and a maximum of round(25.68) = 26. Next then picks a width from
            // 17 to 25.
            var minPatchWidth = (int)Math.Round(labelRect.Size.Width * 0.08 * sizeScale);
            var maxPatchWidth = (int)Math.Round(labelRect.Size.Width * 0.12 * sizeScale);

            var minPatchHeight = (int)Math.Round(labelRect.Size.Height * 0.08 * sizeScale);
            var maxPatchHeight = (int)Math.Round(labelRect.Size.Height * 0.12 * sizeScale);

            var smoothNoiseRectWidth = UniformRandom.Next(minPatchWidth, maxPatchWidth);
            var smoothNoiseRectHeight = UniformRandom.Next(minPatchHeight, maxPatchHeight);

            // 패치 및 패치 마스크 복사는 Left Top 기준으로 복사하고 처리는 중앙 기준으로 한다
            var srcRect = new Rectangle(0, 0, smoothNoiseRectWidth, smoothNoiseRectHeight);
            // The sampled window is twice the patch size on each axis.
            var roiRect = new Rectangle(0, 0, smoothNoiseRectWidth * 2, smoothNoiseRectHeight * 2);

            // 어두운 곳에 생성하도록
            var lightAverage = 255d;
            // The loop tests the four corner windows in the order top-left, top-right,
            // bottom-right and bottom-left. It keeps the window whose first-channel mean is
            // lowest. If no window averages below 255, roiRect keeps its top-left default.
            for (int k = 0; k < 4; k++)
            {
                var samplingRect = new Rectangle(0, 0, smoothNoiseRectWidth * 2, smoothNoiseRectHeight * 2);
                switch (k)
                {
                    case 1:
                        samplingRect.X = inputMat.Width - samplingRect.Width;
                        break;
                    case 2:
                        samplingRect.X = inputMat.Width - samplingRect.Width;
                        samplingRect.Y = inputMat.Height - samplingRect.Height;
                        break;
                    case 3:
                        samplingRect.Y = inputMat.Height - samplingRect.Height;
                        break;
                }

                var samplingMat = new Mat(inputMat, samplingRect);

                var sampleLevel = CvInvoke.Mean(samplingMat).V0;
                if (sampleLevel < lightAverage)
                {
                    lightAverage = sampleLevel;
                    roiRect = samplingRect;
                }

                samplingMat.Dispose();
            }

            // The dark window is cloned and copied into the top-left corner of a zeroed image the
            // size of the input, so that image carries texture only there.
            var rectNoisedInputMat = new Mat(inputMat, roiRect).Clone();
            var roiErosionNoiseMask = new Mat(accumulateErosionNoiseMask,
                new Rectangle(0, 0, roiRect.Width, roiRect.Height));
            // The weight mask then gets 1 inside the patch-sized rectangle at its top-left, which
            // is half the window on each axis, and 0 elsewhere.
            rectNoisedInputMat.CopyTo(roiErosionNoiseMask);

            // 사각형 노이즈 마스크 그리기
            CvInvoke.Rectangle(accumulateSmoothNoiseMask, srcRect, new MCvScalar(1), -1, LineType.EightConnected);

            rectNoisedInputMat.Dispose();
            roiErosionNoiseMask.Dispose();

            // The clone keeps inputMat itself unchanged. Each patch blends onto the result of the
            // one before, so patches can overlap.
            noisedInputMat = inputMat.Clone();

            var erosionNumber = UniformRandom.Next(ErosionNumberMin, ErosionNumberMax + 1);
            for (int i = 0; i < erosionNumber; i++)
            {
                Mat repositionedWallNoiseMask = new Mat();
                Mat repositionedSmoothNoiseMask = new Mat();

                // OpenCV reads this angle in degrees, and whole values from 0 to 359 are drawn.
                double angle = UniformRandom.Next(0, 360); // 0 ~ 360도 회전
                var randomSamplePos = labelContours[UniformRandom.Next(0, labelContours.Length)];

                // Patch를 라벨 영역 안쪽에 생성
                using (var matrix = new Matrix<double>(2, 3))
                {
                    // A rotation about the window centre leaves that centre in place. The added
                    // offsets then move the centre onto the sampled point. For a 40 by 30 window
                    // and the point (100, 80), the centre (20, 15) lands on (100, 80).
                    CvInvoke.GetRotationMatrix2D(new PointF(roiRect.Width / 2f, roiRect.Height / 2f), angle, 1, matrix);
                    matrix[0, 2] += randomSamplePos.X - roiRect.Width / 2f;
                    matrix[1, 2] += randomSamplePos.Y - roiRect.Height / 2f;
                    // Nearest interpolation copies the texture pixels without mixing them.
                    CvInvoke.WarpAffine(accumulateErosionNoiseMask, repositionedWallNoiseMask, matrix,
                        new System.Drawing.Size(inputMat.Width, inputMat.Height), Inter.Nearest);
                }

                using (var smoothNoiseMaskMatrix = new Matrix<double>(2, 3))
                {
                    // The weight rectangle is centred on its own middle and moved to the same
                    // point, so it lands over the central half of the texture window. Linear
                    // interpolation and the blur that follows soften its edges.
                    CvInvoke.GetRotationMatrix2D(new PointF(srcRect.Width / 2f, srcRect.Height / 2f), angle, 1, smoothNoiseMaskMatrix);
                    smoothNoiseMaskMatrix[0, 2] += randomSamplePos.X - srcRect.Width / 2f;
                    smoothNoiseMaskMatrix[1, 2] += randomSamplePos.Y - srcRect.Height / 2f;
                    CvInvoke.WarpAffine(accumulateSmoothNoiseMask, repositionedSmoothNoiseMask, smoothNoiseMaskMatrix,
                        new System.Drawing.Size(inputMat.Width, inputMat.Height), Inter.Linear);

                    // 기우시안 블러 추가
                    var blurKernelLevel = UniformRandom.Next(ErosionGaussianLevelMin, ErosionGaussianLevelMax + 1);
                    // A sigma of 0 lets OpenCV derive the sigma from the kernel size.
                    var blurKernelSize = blurKernelLevel * 2 + 1;

                    CvInvoke.GaussianBlur(repositionedSmoothNoiseMask, repositionedSmoothNoiseMask,
                        new System.Drawing.Size(blurKernelSize, blurKernelSize), 0);
                }

                Mat noiseMaskInverse = 1 - repositionedSmoothNoiseMask;
                // BlendLinear computes (texture * w + image * (1 - w)) / 1. A weight of 1 replaces
                // the pixel and a weight of 0 keeps it.
                CvInvoke.BlendLinear(repositionedWallNoiseMask, noisedInputMat, repositionedSmoothNoiseMask,
                    noiseMaskInverse, noisedInputMat);

                repositionedWallNoiseMask.Dispose();
                repositionedSmoothNoiseMask.Dispose();
                noiseMaskInverse.Dispose();
            }

            accumulateErosionNoiseMask.Dispose();
            accumulateSmoothNoiseMask.Dispose();
            return true;
        }

        /// <summary>
        /// 교차하는 라벨을 포함하지 않는 라벨 단위 크롭
        /// </summary>
        private bool RandomCropWithoutIntersection(Mat inputMat, Mat labelMat, out Mat croppedInputMat, out Mat croppedLabelMat)
        {
            // Both outputs start empty and stay empty when the method returns false. That happens
            // on a failed probability draw or when the label has no outer contour.
            croppedInputMat = new Mat();
            croppedLabelMat = new Mat();

            if (UniformRandom.NextDouble() > RandomCropGenerationProbability / 100d)
            {
                return false;
            }

            var labelRectList = new List<Rectangle>();
            using var contourVec = new VectorOfVectorOfPoint();
            using var hierarchyMat = new Mat();
            // Find컨투어는 이미지를 변형하니까 새로 만들어서 Find
            using var contourFindableLabelMat = labelMat.Clone();

            // FindContours needs a single-channel image, so colour labels are converted to grey,
            // in the clone only.
            if (labelMat.NumberOfChannels != 1)
            {
                CvInvoke.CvtColor(contourFindableLabelMat, contourFindableLabelMat, ColorConversion.Bgr2Gray);
            }

            CvInvoke.FindContours(
                contourFindableLabelMat,
                contourVec,
                hierarchyMat,
                RetrType.Ccomp,
                ChainApproxMethod.ChainApproxSimple);

            if (contourVec.Size > 0)
            {
                // 계층 정보를 float[] 타입으로 읽어옴
                var hierarchyData = MatHelper.MatToFloatArray(hierarchyMat);

                // Each outer contour contributes its upright bounding box, and one of these boxes
                // is then chosen uniformly.
                for (int i = 0; i < contourVec.Size; i++)
                {
                    // parent(next는 기준이 컨투어리스트 내부라 필요없음)가 없는 녀석이 외곽 컨투어
                    if (hierarchyData[i * 4 + 3] > -0.5) continue;

                    var contour = contourVec[i];
                    var boundingRect = CvInvoke.BoundingRectangle(contour);
                    labelRectList.Add(boundingRect);
                }
            }

            if (labelRectList.Count == 0) return false;

            var selectedRect = labelRectList[UniformRandom.Next(0, labelRectList.Count)];

            // 크롭하고자 하는 사이즈
            var remainSizeX = labelMat.Width - selectedRect.Width;
            // This is the free space outside the chosen box on each axis.
            var remainSizeY = labelMat.Height - selectedRect.Height;

            // 크롭 비율
            var cropRatio = MinCropMargin + (MaxCropMargin - MinCropMargin) * UniformRandom.NextDouble();

            // 크롭 사이즈
            var useMarginX = UniformRandom.Next(0, 2) == 1;
            int cropSizeX, cropSizeY;
            // One axis gets exactly the box size plus cropRatio percent of its free space. The
            // other axis gets a random size between the MinCropMargin share and the cropRatio
            // share. Example: image 512 square, box 100 by 80, cropRatio 97.5 and useMarginX true.
            // Then X is 100 + round(401.7) = 502 and Y is drawn from 490 to 500.
            if (useMarginX)
            {
                var CropSizeMarginMin = (int)Math.Round(remainSizeY * (MinCropMargin / 100d));
                var CropSizeMarginMax = (int)Math.Round(remainSizeY * (cropRatio / 100d));

                cropSizeX = selectedRect.Width + (int)Math.Round(remainSizeX * (cropRatio / 100d));
                cropSizeY = UniformRandom.Next(selectedRect.Height + CropSizeMarginMin, selectedRect.Height + CropSizeMarginMax);
            }
            else
            {
                var CropSizeMarginMin = (int)Math.Round(remainSizeX * (MinCropMargin / 100d));
                var CropSizeMarginMax = (int)Math.Round(remainSizeX * (cropRatio / 100d));

                cropSizeX = UniformRandom.Next(selectedRect.Width + CropSizeMarginMin, selectedRect.Width + CropSizeMarginMax);
                cropSizeY = selectedRect.Height + (int)Math.Round(remainSizeY * (cropRatio / 100d));
            }

            // RandomInflate places the crop so that it contains the chosen box and stays within
            // the image.
            var limitedRect = RandomInflate(selectedRect, cropSizeX, cropSizeY, labelMat.Width, labelMat.Height);

            // The clones make both crops independent of the source images.
            croppedInputMat = new Mat(inputMat, limitedRect).Clone();
            croppedLabelMat = new Mat(labelMat, limitedRect).Clone();

            var color = new MCvScalar(0);
            // Other label boxes that cross the crop border are painted 0 in both crops, only where
            // they overlap the crop. Boxes that lie fully inside the crop are kept, and a box
            // equal to the chosen one is skipped.
            foreach (var rect in labelRectList)
            {
                // 선택한 영역의 레이블인 경우 그리지 않기
                if (rect == selectedRect) continue;

                // 인터섹트가 아니지만 부분적 포함인 경우 경계에 교차하는 곳만 인터섹트 영역으로 계산하고 해당 영역만 칠하기
                if (limitedRect.IntersectsWith(rect) && !limitedRect.Contains(rect))
                {
                    var intersectRect = Rectangle.Intersect(limitedRect, rect);
                    // This shifts the box into crop coordinates. With the crop at (30, 20), the
                    // box (50, 20, 10, 40) becomes (20, 0, 10, 40).
                    intersectRect = new Rectangle(intersectRect.X - limitedRect.X, intersectRect.Y - limitedRect.Y,
                        intersectRect.Width, intersectRect.Height);

                    CvInvoke.Rectangle(croppedInputMat, intersectRect, color, -1, LineType.EightConnected);
                    CvInvoke.Rectangle(croppedLabelMat, intersectRect, color, -1, LineType.EightConnected);
                }
            }

            // The outer pixel frame of both crops is set to 0 as well.
            FillBorder(croppedInputMat, color);
            FillBorder(croppedLabelMat, color);

            return true;
        }

        /// <summary>
        /// Draws four one-pixel lines along the edges of the image in the given colour.
        /// </summary>
        private static void FillBorder(Mat mat, MCvScalar color)
        {
            CvInvoke.Line(mat, new Point(0, 0), new Point(mat.Width - 1, 0), color);
            CvInvoke.Line(mat, new Point(mat.Width - 1, 0), new Point(mat.Width - 1, mat.Height - 1), color);
            CvInvoke.Line(mat, new Point(mat.Width - 1, mat.Height - 1), new Point(0, mat.Height - 1), color);
            CvInvoke.Line(mat, new Point(0, mat.Height - 1), new Point(0, 0), color);
        }

        /// <summary>
        /// 주어진 사각형을 무작위로 확장하되, 최대 확장 영역을 설정
        /// </summary>
        /// <param name="rect">원본 사각형</param>
        /// <param name="targetWidth">확장 후 최소 너비</param>
        /// <param name="targetHeight">확장 후 최소 높이</param>
        private Rectangle RandomInflate(Rectangle rect, int targetWidth, int targetHeight, int limitWidth, int limitHeight)
        {
            // When either side of rect already reaches its target, rect is returned unchanged even
            // if the other side is smaller. Otherwise the left and top edges move back by random
            // amounts below the growth, are clamped to [0, limit - target], and the method throws
            // if the target exceeds the limit. The result always contains rect. Example: x 200,
            // width 100, target 300, limit 512, draw 150 gives left 50, so the result spans 50 to
            // 350.
            if (rect.Width >= targetWidth || rect.Height >= targetHeight)
                return rect; // 이미 충분히 큰 경우 그대로 반환

            // 확장 범위 계산
            int randomLeft = rect.Left - UniformRandom.Next(0, targetWidth - rect.Width);
            int randomTop = rect.Top - UniformRandom.Next(0, targetHeight - rect.Height);

            // 0보다 작지 않게 제한
            randomLeft = Math.Max(randomLeft, 0);
            randomTop = Math.Max(randomTop, 0);

            // limitWidth와 limitHeight를 넘지 않게 제한
            randomLeft = Math.Min(randomLeft, limitWidth - targetWidth);
            randomTop = Math.Min(randomTop, limitHeight - targetHeight);

            if (randomLeft < 0 || randomTop < 0) throw new Exception("Target보다 작은 Limit");

            return new Rectangle(randomLeft, randomTop, targetWidth, targetHeight);
        }

        /// <summary>
        /// Draws blurred filled ellipses into a float weight mask, then blends the input toward the
        /// constant values of a Mat.Ones image through that mask. It has the same size and
        /// probability guards as erosion noise, and the label is not used.
        /// </summary>
        private bool AddDotNoise(Mat inputMat, Mat labelMat, out Mat noisedInputMat)
        {
            noisedInputMat = new Mat();

            // 큰 이미지는 패스
            if (inputMat.Width * inputMat.Height > 1024 * 1024) return false;

            if (UniformRandom.NextDouble() > DotGenerationProbability / 100d) return false;

            // 노이즈 마스크, 패치마스크
            Mat noisePatch = Mat.Ones(inputMat.Rows, inputMat.Cols, DepthType.Cv8U, inputMat.NumberOfChannels);
            Mat PatchMask = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv32F, 1);

            // 패치 생성 개수
            var numDots = UniformRandom.Next(DotNumberMin, DotNumberMax + 1);

            // 패치 생성 위치는 랜덤하게
            var normalRandom = new Normal(0, DotPositionStddev, UniformRandom);

            for (int i = 0; i < numDots; i++)
            {
                // Positions are spread around the image centre rather than along the label.
                var posX = (0.5 + normalRandom.Sample()) * inputMat.Cols;
                var posY = (0.5 + normalRandom.Sample()) * inputMat.Rows;

                // 점의 크기를 범위 내에서 랜덤하게 설정
                var sizeWidth = DotPatchSizeMin + (DotPatchSizeMax - DotPatchSizeMin) * UniformRandom.NextDouble();
                var sizeHeight = DotPatchSizeMin + (DotPatchSizeMax - DotPatchSizeMin) * UniformRandom.NextDouble();

                double angle = Math.PI * UniformRandom.NextDouble();

                // 원하는 사각형 영역을 정의합니다.
                var rotatedRect = new RotatedRect(new PointF((float)posX, (float)posY), new SizeF((float)sizeWidth, (float)sizeHeight), (float)angle);

                // 가우시안 블러 커널
                var blurKernelLevel = UniformRandom.Next(DotGaussianLevelMin, DotGaussianLevelMax + 1);
                var blurKernelSize = blurKernelLevel * 2 + 1;

                // 노이즈 마스크 그리기
                CvInvoke.Ellipse(PatchMask, rotatedRect, new MCvScalar(1), -1);
                CvInvoke.GaussianBlur(PatchMask, PatchMask, new System.Drawing.Size(blurKernelSize, blurKernelSize), 0);
            }

            noisedInputMat = inputMat.Clone();
            Mat noiseMaskInverse = 1 - PatchMask;
            // Weights near 1 take the pixel to the Ones value, and weights near 0 leave the input
            // pixel as it is.
            CvInvoke.BlendLinear(noisePatch, noisedInputMat, PatchMask, noiseMaskInverse, noisedInputMat);

            noisePatch.Dispose();
            PatchMask.Dispose();
            noiseMaskInverse.Dispose();

            return true;
        }

        /// <summary>
        /// Loads the dent images first. From each one it crops the first channel and the alpha
        /// channel to the box of the largest opaque region and caps the size. It then pastes each
        /// dent, rotated, on a random point of the largest outer label contour, with an eroded
        /// alpha scaled by 0.75. It returns false on the size or probability guards, when the label
        /// has no outer contour, or when blending throws.
        /// </summary>
        private bool AddDentNoise(Mat inputMat, Mat labelMat, out Mat noisedInputMat)
        {
            noisedInputMat = new Mat();

            // 큰 이미지는 패스
            if (inputMat.Width * inputMat.Height > 1024 * 1024) return false;

            if (UniformRandom.NextDouble() > DentGenerationProbability / 100d) return false;

            // Dent 타겟 미리 뽑기
            var dentMatList = new List<Tuple<Mat, Mat>>();
            // Dent count, both ends included.
            var dentNumber = UniformRandom.Next(DentNumberMin, DentNumberMax + 1);
            for (int i = 0; i < dentNumber; i++)
            {
                // 전체 소스 배치 경로 뽑기
                var resourcePath = DentNoiseResourcePaths[UniformRandom.Next(0, DentNoiseResourcePaths.Count)];

                // 이미지에 있는 알파채널 가져오기
                var target = new Mat(resourcePath, ImreadModes.Unchanged);
                // OpenCV reads channels in BGRA order, so index 3 is alpha. Only channel 0 is used
                // as patch content below.
                var splitted = target.Split();

                if (splitted.Length != 4) throw new Exception("알파 채널 없음");

                // 가져온 알파채널로 컨투어 뽑기
                var alphaContourVec = new VectorOfVectorOfPoint();
                var alphaHierarchyMat = new Mat();

                using (var binaryAlphaMat = new Mat())
                {
                    // Alpha values above 128 become opaque for the contour search.
                    CvInvoke.Threshold(splitted[3], binaryAlphaMat, 128, 255, ThresholdType.Binary);

                    CvInvoke.FindContours(
                        binaryAlphaMat,
                        alphaContourVec,
                        alphaHierarchyMat,
                        RetrType.Ccomp,
                        ChainApproxMethod.ChainApproxNone);
                }

                // 알파 채널에서 찾은 컨투어의 바운딩 렉트로 이미지들 리사이징
                if (alphaContourVec.Size == 0)
                {
                    // This draw adds no patch, so fewer dents than dentNumber may be placed.
                    noisedInputMat.Dispose();
                    target.Dispose();
                    foreach (var ch in splitted)
                        ch.Dispose();
                    alphaHierarchyMat.Dispose();
                }
                else
                {
                    var alphaContours = new VectorOfPoint();

                    // 계층 정보를 float[] 타입으로 읽어옴
                    var alphaHierarchyData = MatHelper.MatToFloatArray(alphaHierarchyMat);
                    alphaHierarchyMat.Dispose();

                    // Keeps the outer alpha contour with the largest area, using the same parent
                    // test as the label contours.
                    var maxAlphaContourArea = 0d;
                    for (int j = 0; j < alphaContourVec.Size; j++)
                    {
                        // parent(next는 기준이 컨투어리스트 내부라 필요없음)가 없는 녀석이 외곽 컨투어
                        if (alphaHierarchyData[j * 4 + 3] > -0.5) continue;

                        var contour = alphaContourVec[j];
                        var area = CvInvoke.ContourArea(contour, false);

                        if (area > maxAlphaContourArea)
                        {
                            maxAlphaContourArea = area;
                            alphaContours = contour;
                        }
                    }

                    if (alphaContours == null)
                    {
                        target.Dispose();
                        foreach (var ch in splitted)
                            ch.Dispose();
                    }
                    else
                    {
                        // Both the patch and its alpha are cut to the box of that contour. The
                        // alpha is scaled from 0–255 to the 0–1 range.
                        var interestArea = CvInvoke.BoundingRectangle(alphaContours);
                        var patch = new Mat(splitted[0], interestArea);
                        var alphaMat = new Mat();
                        using (var cuttedMat = new Mat(splitted[3], interestArea))
                            cuttedMat.ConvertTo(alphaMat, DepthType.Cv32F, 1 / 255d);

                        var resizeTo = new Size(Math.Min(patch.Width, DentPatchSizeMax), Math.Min(patch.Height, DentPatchSizeMax));
                        if (resizeTo.Width != patch.Width || resizeTo.Height != patch.Height)
                        {
                            CvInvoke.Resize(patch, patch, resizeTo, 0, 0, Inter.Linear);
                            CvInvoke.Resize(alphaMat, alphaMat, resizeTo, 0, 0, Inter.Linear);
                        }

                        dentMatList.Add(new Tuple<Mat, Mat>(patch, alphaMat));

                        target.Dispose();
                        foreach (var ch in splitted)
                            ch.Dispose();
                    }
                }
            }

            // 라벨 컨투어 가져오기
            var labelContours = Array.Empty<Point>();
            using var contourVec = new VectorOfVectorOfPoint();
            using var hierarchyMat = new Mat();

            // ChainApproxNone keeps every boundary pixel, so a dent can be centred anywhere along
            // the label outline.
            CvInvoke.FindContours(
                labelMat,
                contourVec,
                hierarchyMat,
                RetrType.Ccomp,
                ChainApproxMethod.ChainApproxNone);

            if (contourVec.Size == 0)
            {
                return false;
            }

            // 계층 정보를 float[] 타입으로 읽어옴
            var hierarchyData = MatHelper.MatToFloatArray(hierarchyMat);

            double maxContourArea = 0;
            for (int i = 0; i < contourVec.Size; i++)
            {
                // parent(next는 기준이 컨투어리스트 내부라 필요없음)가 없는 녀석이 외곽 컨투어
                if (hierarchyData[i * 4 + 3] > -0.5) continue;

                var contour = contourVec[i];
                var area = CvInvoke.ContourArea(contour, false);

                if (area > maxContourArea)
                {
                    maxContourArea = area;
                    labelContours = contour.ToArray();
                }
            }

            if (labelContours == Array.Empty<Point>())
            {
                LogHelper.Error("SegmentationAugmentor: AddDentNoise: 레이블을 Contour로 변환하는데 실패");
                return false;
            }

            if (labelContours.Length == 0)
            {
                LogHelper.Error("SegmentationAugmentor: AddDentNoise: 레이블의 Contour가 비어있음");
                return false;
            }

            // 캐시된 Dent 이미지에 대해 반복
            try
            {
                // 원본이 그대로 복사되지 않도록 Clone
                noisedInputMat = inputMat.Clone();

                foreach (var dentPair in dentMatList)
                {
                    // The patch and its alpha go into the top-left corner of zeroed full-size
                    // images and are then moved by the same transform.
                    var patchMask = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv8U, inputMat.NumberOfChannels);
                    var alphaMask = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv32F, 1);

                    var patchWidth = dentPair.Item1.Width;
                    var patchHeight = dentPair.Item1.Height;

                    // 패치 및 패치 마스크 복사는 Left Top 기준으로 복사하고 처리는 중앙 기준으로 한다
                    using (var roiPatchMask = new Mat(patchMask, new Rectangle(0, 0, patchWidth, patchHeight)))
                    {
                        dentPair.Item1.CopyTo(roiPatchMask);
                    }

                    using (var roiAlphaMask = new Mat(alphaMask, new Rectangle(0, 0, patchWidth, patchHeight)))
                    {
                        dentPair.Item2.CopyTo(roiAlphaMask);
                    }
                    
                    var randomSamplePos = labelContours[UniformRandom.Next(0, labelContours.Length)];
                    var angle = UniformRandom.Next(0, 360);
                    // 노이즈를 이미지 안쪽에 생성
                    using (var matrix = new Matrix<double>(2, 3)) // 원하는 각도로 패치 마스크 회전
                    {
                        // As with erosion, the rotation about the patch centre plus the offsets
                        // puts the patch centre on the sampled point.
                        CvInvoke.GetRotationMatrix2D(new PointF(dentPair.Item1.Width / 2f, dentPair.Item1.Height / 2f), angle, 1, matrix);
                        matrix[0, 2] += randomSamplePos.X - dentPair.Item1.Width / 2f;
                        matrix[1, 2] += randomSamplePos.Y - dentPair.Item1.Height / 2f;
                        CvInvoke.WarpAffine(patchMask, patchMask, matrix,
                            new Size(inputMat.Width, inputMat.Height), Inter.Nearest);
                    }

                    using (var alphaMaskMatrix = new Matrix<double>(2, 3)) // 원하는 각도로 알파 마스크 회전
                    {
                        CvInvoke.GetRotationMatrix2D(new PointF(dentPair.Item1.Width / 2f, dentPair.Item1.Height / 2f), angle, 1, alphaMaskMatrix);
                        alphaMaskMatrix[0, 2] += randomSamplePos.X - dentPair.Item1.Width / 2f;
                        alphaMaskMatrix[1, 2] += randomSamplePos.Y - dentPair.Item1.Height / 2f;
                        CvInvoke.WarpAffine(alphaMask, alphaMask, alphaMaskMatrix,
                            new Size(inputMat.Width, inputMat.Height), Inter.Linear);

                        // With a null kernel the erosion uses a 3 by 3 neighbourhood minimum once,
                        // which pulls the alpha in by about one pixel so the dent edge does not
                        // show a hard rim.
                        CvInvoke.Erode(alphaMask, alphaMask, null, new Point(-1, -1), 1, BorderType.Reflect101, new MCvScalar(0));
                    }

                    // Scaling by 0.75 lowers the patch weight: alpha 1 gives 0.75, and alpha 0
                    // outside the patch stays 0, so the image there is kept as it is.
                    alphaMask = 0.75 * alphaMask;

                    using (var converted = 1d - alphaMask)
                    {
                        // The result is 0.75 * alpha * patch + (1 - 0.75 * alpha) * image. For
                        // alpha 1, patch 40 and image 200, that is 30 + 50 = 80.
                        CvInvoke.BlendLinear(patchMask, noisedInputMat, alphaMask, converted, noisedInputMat);
                    }

                    patchMask.Dispose();
                    alphaMask.Dispose();
                }
            }
            catch (Exception ex)
            {
                // The partly blended clone is discarded, and Run keeps the input it had before
                // this step.
                LogHelper.Fatal($"SegmentationAugmentor: AddDentNoise: 블렌딩 중 예외 발생.\n{ex}");
                return false;
            }

            return true;
        }
    }
}
