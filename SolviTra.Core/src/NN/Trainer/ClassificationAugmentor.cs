/*
 * Augments one training pair of an input image and its label image. Run takes exactly one
 * non-label and one label ImageData from the map. It may paint erosion, dot and dent noise onto
 * the input only, then applies the same random horizontal flip and rotation to both images, a
 * brightness/contrast change to whichever has Interpolation set, and an optional random crop, and
 * writes the results back to OriginImage. Every random draw comes from the one shared
 * System.Random, so the order of calls fixes which values each step gets. The noise steps place
 * their marks on the largest outer contour of the label, skipping holes by the CCOMP hierarchy
 * parent index. Each noise step returns false and leaves the input as it was when the image has
 * more than 1024×1024 pixels, when its percentage roll fails or when it finds no contour to use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using MathNet.Numerics.Distributions;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Nets.Common;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.NN.Trainer
{
    /// <summary>
    /// The probabilities below are percentages. Each step runs when NextDouble() is at most the
    /// value divided by 100, so 25 means about one call in four.
    /// </summary>
    public class ClassificationAugmentor : IAugmentable
    {
        /// <summary>
        /// The single random source for every draw in this class, including the Normal distribution
        /// built in AddDotNoise. Sharing it means adding or removing a draw anywhere shifts the
        /// values every later step receives.
        /// </summary>
        private System.Random UniformRandom { get; set; } = new System.Random();

        /// <summary>
        /// Run draws the angle uniformly from [MinRotationAngle, MaxRotationAngle) in degrees. An
        /// angle of exactly 0 skips the rotation.
        /// </summary>
        [JsonProperty] public double MinRotationAngle { get; set; } = -10;
        [JsonProperty] public double MaxRotationAngle { get; set; } = 10;
        [JsonProperty] public bool UseFlip { get; set; } = true;
        /// <summary>
        /// Contrast is in percent and Run divides it by 100. For example, -40 becomes c = -0.4,
        /// which scales pixel values by 0.6 around the midpoint 128.
        /// </summary>
        [JsonProperty] public double MinContrast { get; set; } = -40;
        [JsonProperty] public double MaxContrast { get; set; } = 0;
        /// <summary>
        /// Brightness is added to pixel values before the contrast factor is applied.
        /// </summary>
        [JsonProperty] public double MinBrightness { get; set; } = -48;
        [JsonProperty] public double MaxBrightness { get; set; } = 16;
        [JsonProperty] public bool UseRandomCrop { get; set; } = true;
        [JsonProperty] public double RandomCropGenerationProbability { get; set; } = 50;
        /// <summary>
        /// These are the percentage of the free space around the chosen label bounding box that the
        /// crop keeps. 95..100 makes crops that keep almost the whole image.
        /// </summary>
        [JsonProperty] public double MinCropMargin { get; set; } = 95;
        [JsonProperty] public double MaxCropMargin { get; set; } = 100;
        [JsonProperty] public bool UseErosionNoise { get; set; } = false;
        [JsonProperty] public double ErosionGenerationProbability { get; set; } = 25;
        [JsonProperty] public int ErosionNumberMin { get; set; } = 1;
        [JsonProperty] public int ErosionNumberMax { get; set; } = 3;
        /// <summary>
        /// The patch size value is drawn with Random.Next, whose upper bound is exclusive, and
        /// becomes a scale of 1 + value*0.5/100. For example, 10 gives 1.05.
        /// </summary>
        [JsonProperty] public int ErosionPatchSizeMin { get; set; } = 10;
        [JsonProperty] public int ErosionPatchSizeMax { get; set; } = 20;
        /// <summary>
        /// A Gaussian level n becomes a kernel of 2n+1. Both ends are inclusive, so 1..3 gives
        /// kernels 3, 5 or 7.
        /// </summary>
        [JsonProperty] public int ErosionGaussianLevelMin { get; set; } = 1;
        [JsonProperty] public int ErosionGaussianLevelMax { get; set; } = 3;
        [JsonProperty] public bool UseDotNoise { get; set; } = false;
        [JsonProperty] public double DotGenerationProbability { get; set; } = 25;
        [JsonProperty] public int DotNumberMin { get; set; } = 5;
        [JsonProperty] public int DotNumberMax { get; set; } = 10;
        /// <summary>
        /// Dot sizes are the ellipse axis lengths in pixels, drawn as real numbers between min and
        /// max.
        /// </summary>
        [JsonProperty] public int DotPatchSizeMin { get; set; } = 1;
        [JsonProperty] public int DotPatchSizeMax { get; set; } = 10;
        [JsonProperty] public int DotGaussianLevelMin { get; set; } = 1;
        [JsonProperty] public int DotGaussianLevelMax { get; set; } = 3;
        /// <summary>
        /// The standard deviation is a fraction of the image width or height. A sample of 0.2 moves
        /// a dot 0.2*Cols from the centre.
        /// </summary>
        [JsonProperty] public double DotPositionStddev { get; set; } = 0.2; // 전체 사이즈 기준 (%)
        [JsonProperty] public bool UseDentNoise { get; set; } = false;
        [JsonProperty] public double DentGenerationProbability { get; set; } = 25;
        [JsonProperty] public int DentNumberMin { get; set; } = 1;
        [JsonProperty] public int DentNumberMax { get; set; } = 1;
        /// <summary>
        /// Each side of a loaded dent patch is clamped to this many pixels. Aspect ratio is not
        /// preserved.
        /// </summary>
        [JsonProperty] public int DentPatchSizeMax { get; set; } = 20;
        [JsonProperty] public double DentPositionStddev { get; set; } = 0.3; // 전체 사이즈 기준 (%)
        [JsonProperty] public string DentNoiseResourcesDir { get; set; } = string.Empty;

        /// <summary>
        /// AddDentNoise picks one path from this list per dent. Each image must load with four
        /// channels, the fourth being alpha.
        /// </summary>
        List<string> DentNoiseResourcePaths { get; set; } = new List<string>();

        public void Initialize()
        {
        }
        /// <summary>
        /// The steps run in a fixed order. Noise is applied to the input alone. Then flip,
        /// rotation, brightness/contrast and crop are applied, with flip and rotation shared by
        /// both images so pixels still line up with the label. Exceptions from the pair checks are
        /// thrown. Exceptions from the noise steps are logged and swallowed.
        /// </summary>
        public void Run(Dictionary<string, IData> dataMap)
        {
            // Only values of type ImageData count, and there must be exactly two of them.
            var imageDataList = dataMap.Select(x => x.Value).Where(x => x is ImageData).Cast<ImageData>();
            if (imageDataList.Count() != 2) throw new Exception("Segmentation 문제는 Input, Label 한 쌍이 필요함");
            var imageLabelDataList = imageDataList.Where(x => x is IImageLabel);
            // Exactly one of the two must implement IImageLabel. That makes the other one the
            // input whatever order the dictionary gives them in.
            if (imageLabelDataList.Count() != 1) throw new Exception("Segmentation 문제는 Input, Label 한 쌍이 필요함");
            // The input is the image entry that is not the label, whichever order the map gives.
            var imageData = imageDataList.First(x => x is not IImageLabel);
            var imageLabelData = imageLabelDataList.First();
            // These start as the same Mat objects held by OriginImage. A step that writes in
            // place, such as Flip, therefore changes the original Mat until some step replaces the
            // reference.
            var newInputMat = imageData.OriginImage;
            var newLabelMat = imageLabelData.OriginImage;

            // 기존 데이터 증폭
            try
            {
                // Each noise step has its own try block. A throw in one step is logged and the
                // next step still runs on the last good input.
                if (UseErosionNoise)
                {
                    if (AddErosionNoise(newInputMat, newLabelMat, out Mat noisedInputMat))
                        newInputMat = noisedInputMat;
                }
            }
            catch (Exception ex)
            {
                // Fatal is only logged and never rethrown, so augmentation continues without this
                // noise.
                LogHelper.Fatal($"SegmentationAugmentor: Run: Erosion 노이즈 생성 중 예외 발생.\n{ex}");
            }
            try
            {
                if (UseDotNoise)
                {
                    if (AddDotNoise(newInputMat, newLabelMat, out Mat noisedInputMat))
                        newInputMat = noisedInputMat;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Fatal($"SegmentationAugmentor: Run: Dot 노이즈 생성 중 예외 발생.\n{ex}");
            }
            try
            {
                if (UseDentNoise)
                {
                    if (AddDentNoise(newInputMat, newLabelMat, out Mat noisedInputMat))
                        newInputMat = noisedInputMat;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Fatal($"SegmentationAugmentor: Run: Dent 노이즈 생성 중 예외 발생.\n{ex}");
            }

            // 데이터 증폭
            double rotateAngle = MaxRotationAngle - MinRotationAngle;
            // For example, with -10..10 and NextDouble 0.25, the angle is -10 + 0.25*20 = -5
            // degrees.
            double desiredAngle = MinRotationAngle + UniformRandom.NextDouble() * rotateAngle;
            // Next(0, 2) returns 0 or 1, so the flip happens about half the time when UseFlip is
            // on. The draw is made even when UseFlip is off, which keeps later draws aligned.
            bool flipXAxis = UniformRandom.Next(0, 2) == 1;
            double desiredBrightness = MinBrightness + UniformRandom.NextDouble() * (MaxBrightness - MinBrightness);
            // For example, with MinContrast -40, MaxContrast 0 and NextDouble 0.5, this gives
            // -20/100 = -0.2.
            double desiredContrastChange = (MinContrast + UniformRandom.NextDouble() * (MaxContrast - MinContrast)) / 100;

            // 뒤집기
            if (flipXAxis && UseFlip)
            {
                // Both images are flipped the same way so label pixels stay over the matching
                // input pixels.
                CvInvoke.Flip(newInputMat, newInputMat, FlipType.Horizontal);
                CvInvoke.Flip(newLabelMat, newLabelMat, FlipType.Horizontal);
            }

            // 회전
            if (desiredAngle != 0.0)
            {
                // Both images use the same angle with zero translation. Each passes its own
                // Interpolation flag to MatHelper.Transform.
                newInputMat = MatHelper.Transform(newInputMat, 0, 0, desiredAngle, imageData.Interpolation);
                newLabelMat = MatHelper.Transform(newLabelMat, 0, 0, desiredAngle, imageLabelData.Interpolation);
            }

            // 밝기 및 대비 조절
            if (imageData.Interpolation)
                newInputMat = (1 + desiredContrastChange) * (newInputMat + desiredBrightness) - (128 * desiredContrastChange);
            // This is the same formula as for the input: out = (1+c)(p+b) - 128c. For example, c =
            // -0.2, b = 10 and p = 100 give 0.8*110 + 25.6 = 113.6. The label gets it only when
            // its Interpolation flag is set.
            if (imageLabelData.Interpolation)
                newLabelMat = (1 + desiredContrastChange) * (newLabelMat + desiredBrightness) - (128 * desiredContrastChange);

            // 크롭
            if (UseRandomCrop)
            {
                // Both images are replaced together, and only when the crop succeeded. On false
                // the two output Mats are empty and are ignored.
                if (RandomCropWithoutIntersection(newInputMat, newLabelMat, out Mat croppedInputMat, out Mat croppedLabelMat))
                {
                    newInputMat = croppedInputMat;
                    newLabelMat = croppedLabelMat;
                }
            }

            // The augmented Mats replace the originals on the data objects that were passed in the
            // map.
            imageData.OriginImage = newInputMat;
            imageLabelData.OriginImage = newLabelMat;
        }

        /// <summary>
        /// Copies the darkest image corner, a region twice the patch size, and blends rotated
        /// copies of it onto random points of the label's largest outer contour. A blurred alpha of
        /// the patch size controls the blend, so the patch looks like it is gnawing into the
        /// object's edge. Only noisedInputMat changes, and it is returned as a clone.
        /// </summary>
        private bool AddErosionNoise(Mat inputMat, Mat labelMat, out Mat noisedInputMat)
        {
            noisedInputMat = new Mat();

            // 사이즈가 큰 이미지는 퍼포먼스가 저하됨
            if (inputMat.Width * inputMat.Height > 1024 * 1024) return false;
            // Returns false on a failed roll so Run keeps the current input.
            if (UniformRandom.NextDouble() > ErosionGenerationProbability / 100) return false;
            Point[] contour = Array.Empty<Point>();
            var rect = default(RotatedRect);

            // 레이블의 컨투어 찾기
            using (var contourVV = new VectorOfVectorOfPoint())
            using (var hierarchy = new Mat())
            {
                // With RetrType.Ccomp, OpenCV builds a two-level hierarchy. Each contour gets four
                // entries: next, previous, first child and parent.
                CvInvoke.FindContours(labelMat, contourVV, hierarchy, RetrType.Ccomp, ChainApproxMethod.ChainApproxSimple);
                if (contourVV.Size == 0) return false;

                // 그중 가장 큰것을 찾음
                var hierarchyArray = MatHelper.MatToFloatArray(hierarchy);
                double maxArea = 0;
                // A parent index of 0 or more marks a hole. The hierarchy is read as floats, so
                // the test is against -0.5 and only contours whose parent is -1 are kept.
                for (int i = 0; i < contourVV.Size; i++)
                {
                    // Hole인 경우 Skip. CCOMP로 바꿔 쓰면 Hole 구분 가능
                    if (hierarchyArray[i * 4 + 3] > -0.5) continue;

                    var vp = contourVV[i];
                    double newArea = CvInvoke.ContourArea(vp);
                    if (newArea > maxArea)
                    {
                        maxArea = newArea;
                        contour = vp.ToArray();
                        // The minimum-area rectangle of the largest contour sets the patch size
                        // below.
                        rect = CvInvoke.MinAreaRect(vp);
                    }
                }
            }

            // The contour still holds the initial empty array when no outer contour had an area
            // above 0.
            if (contour == Array.Empty<Point>())
            {
                LogHelper.Error($"SegmentationAugmentor: AddErosionNoise: 레이블을 Contour로 변환하는데 실패");
                return false;
            }
            if (contour.Length == 0)
            {
                LogHelper.Error($"SegmentationAugmentor: AddErosionNoise: 레이블의 Contour가 비어있음");
                return false;
            }

            // These are full-size canvases that start at zero. Everything outside the pasted patch
            // therefore contributes nothing after warping.
            Mat patchMat = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv8U, inputMat.NumberOfChannels);
            Mat patchAlphaMat = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv32F, 1);

            // 갉아낼 생성할 패치 좌표를 정함
            double patchSizeScale = 1 + UniformRandom.Next(ErosionPatchSizeMin, ErosionPatchSizeMax) * 0.5 / 100;
            // For example, a rect 200 wide with scale 1.05 gives round(16.8) = 17 and round(25.2)
            // = 25. The patch width is then drawn from [17, 25).
            int minCropWidth = (int)Math.Round(rect.Size.Width * 0.08 * patchSizeScale);
            int maxCropWidth = (int)Math.Round(rect.Size.Width * 0.12 * patchSizeScale);
            int minCropHeight = (int)Math.Round(rect.Size.Height * 0.08 * patchSizeScale);
            int maxCropHeight = (int)Math.Round(rect.Size.Height * 0.12 * patchSizeScale);
            int patchWidth = UniformRandom.Next(minCropWidth, maxCropWidth);
            int patchHeight = UniformRandom.Next(minCropHeight, maxCropHeight);
            Rectangle singlePatch = new Rectangle(0, 0, patchWidth, patchHeight);
            // This region is twice the patch size and stays at the top-left corner unless a corner
            // below the starting mean of 255 is found.
            Rectangle doublePatch = new Rectangle(0, 0, patchWidth * 2, patchHeight * 2);

            // 패치의 절반이 닿지 않도록 하면서 평균 밝기가 가장 어두운 부분을 찾음
            double minMean = 255;
            // Corners are checked in order: i=0 top-left, 1 top-right, 2 bottom-right and 3
            // bottom-left. Only the first channel's mean (V0) is compared, and the darkest corner
            // wins.
            for (int i = 0; i < 4; i++)
            {
                var rectangle = new Rectangle(0, 0, patchWidth * 2, patchHeight * 2);
                if (i == 1) rectangle.X = inputMat.Width - rectangle.Width;
                if (i == 2)
                {
                    rectangle.X = inputMat.Width - rectangle.Width;
                    rectangle.Y = inputMat.Height - rectangle.Height;
                }
                if (i == 3) rectangle.Y = inputMat.Height - rectangle.Height;
                var croppedArea = new Mat(inputMat, rectangle);
                double mean = CvInvoke.Mean(croppedArea).V0;
                if (mean < minMean)
                {
                    minMean = mean;
                    doublePatch = rectangle;
                }
                croppedArea.Dispose();
            };

            // 갉아 냄
            var patch = new Mat(inputMat, doublePatch).Clone();
            var patchArea = new Mat(patchMat, new Rectangle(0, 0, doublePatch.Width, doublePatch.Height));
            patch.CopyTo(patchArea);
            // The alpha is 1 only over the top-left patchWidth×patchHeight area. It is centred
            // separately in the warp below.
            CvInvoke.Rectangle(patchAlphaMat, singlePatch, new MCvScalar(1), -1);
            patch.Dispose();
            patchArea.Dispose();

            noisedInputMat = inputMat.Clone();
            // Next's upper bound is exclusive, so +1 makes ErosionNumberMax inclusive.
            int numPatch = UniformRandom.Next(ErosionNumberMin, ErosionNumberMax + 1);
            for (int i = 0; i < numPatch; i++)
            {
                Mat newImage = new Mat();
                Mat newAlpaImage = new Mat();

                // 회전 후 중심을 찾을 수 없으니 회전 후 측정할 수 있도록 미리 중심으로부터 이동시킴
                double angle = UniformRandom.Next(0, 360);
                // A random contour vertex becomes the point where both rotated patches are
                // centred.
                var movedCenter = contour[UniformRandom.Next(0, contour.Length)];

                // 패치를 회전, 보정
                using (var rot = new Matrix<double>(2, 3))
                {
                    // Rotating about the double patch's own centre and then adding a translation
                    // moves that centre onto the contour point. For example, a 40×30 patch and
                    // point (100, 80) add (80, 65), so the centre (20, 15) lands at (100, 80).
                    CvInvoke.GetRotationMatrix2D(new PointF(doublePatch.Width / 2f, doublePatch.Height / 2f), angle, 1, rot);
                    rot[0, 2] += movedCenter.X - (doublePatch.Width / 2f);
                    rot[1, 2] += movedCenter.Y - (doublePatch.Height / 2f);
                    // The colour patch is warped with nearest-neighbour interpolation. The soft
                    // edge comes from the alpha, not from this warp.
                    CvInvoke.WarpAffine(patchMat, newImage, rot, new Size(inputMat.Width, inputMat.Height), Inter.Nearest);
                }
                using (var rot = new Matrix<double>(2, 3))
                {
                    // The alpha is rotated about its own smaller centre and moved to the same
                    // point. Its window therefore covers only the middle half of the colour patch
                    // and never reaches the copied region's edges.
                    CvInvoke.GetRotationMatrix2D(new PointF(singlePatch.Width / 2f, singlePatch.Height / 2f), angle, 1, rot);
                    rot[0, 2] += movedCenter.X - (singlePatch.Width / 2f);
                    rot[1, 2] += movedCenter.Y - (singlePatch.Height / 2f);
                    CvInvoke.WarpAffine(patchAlphaMat, newAlpaImage, rot, new Size(inputMat.Width, inputMat.Height), Inter.Linear);
                    // Gives an odd kernel size, 2n+1, as GaussianBlur requires. The blur feathers
                    // the alpha's edges.
                    int gaussianLevel = UniformRandom.Next(ErosionGaussianLevelMin, ErosionGaussianLevelMax + 1) * 2 + 1;
                    CvInvoke.GaussianBlur(newAlpaImage, newAlpaImage, new Size(gaussianLevel, gaussianLevel), 0, 0, BorderType.Reflect101);
                }

                // 새로운 이미지 생성
                using (var reverseAlpha = (1 - newAlpaImage))
                {
                    // BlendLinear computes (alpha*patch + (1-alpha)*current)/(alpha + 1 - alpha),
                    // which is a plain alpha blend. Writing into noisedInputMat lets each patch
                    // build on the previous ones.
                    CvInvoke.BlendLinear(newImage, noisedInputMat, newAlpaImage, reverseAlpha, noisedInputMat);
                }

                newImage.Dispose();
                newAlpaImage.Dispose();
            }

            patchMat.Dispose();
            patchAlphaMat.Dispose();
            return true;
        }
        /// <summary>
        /// Picks one outer-contour bounding box of the label at random. It grows the box into a
        /// crop region on both axes, crops both images, then zeroes the parts of other boxes that
        /// the crop cuts through and draws a one-pixel zero border. Returns false when the roll
        /// fails or the label has no outer contour.
        /// </summary>
        private bool RandomCropWithoutIntersection(Mat inputMat, Mat labelMat, out Mat croppedInputMat, out Mat croppedLabelMat)
        {
            croppedInputMat = new Mat();
            croppedLabelMat = new Mat();
            if (UniformRandom.NextDouble() > RandomCropGenerationProbability / 100) return false;

            // 컨투어 찾기
            List<Rectangle> boundings = new List<Rectangle>();
            using (var contourVV = new VectorOfVectorOfPoint())
            using (var hierarchy = new Mat())
            {
                // The label is cloned so the grayscale conversion does not change labelMat.
                // FindContours needs a single-channel image.
                var ccompInputMat = labelMat.Clone();
                if (labelMat.NumberOfChannels != 1)
                {
                    CvInvoke.CvtColor(ccompInputMat, ccompInputMat, ColorConversion.Bgr2Gray);
                }
                CvInvoke.FindContours(ccompInputMat, contourVV, hierarchy, RetrType.Ccomp, ChainApproxMethod.ChainApproxSimple);
                if (contourVV.Size > 0)
                {
                    // 계층 정보를 추출한 다음 Hole이 아니면 바운딩 박스를 추가
                    var hierarchyArray = MatHelper.MatToFloatArray(hierarchy);
                    // As in AddErosionNoise, contours with a parent index are holes and are
                    // skipped, so only outer boxes are collected.
                    for (int i = 0; i < contourVV.Size; i++)
                    {
                        // Hole인 경우 Skip
                        if (hierarchyArray[i * 4 + 3] > -0.5) continue;

                        var vp = contourVV[i];
                        Rectangle bounding = CvInvoke.BoundingRectangle(vp);
                        boundings.Add(bounding);
                    }
                }
            }

            // Without an outer contour there is nothing to crop around, so both images stay
            // unchanged.
            if (boundings.Count == 0) return false;

            // Bounding 중 하나를 뽑아서 Crop 크기 계산
            var boundingToCrop = boundings[UniformRandom.Next(0, boundings.Count)];
            // This is the free space around the box on each axis. For example, a label 500 wide
            // with a box 100 wide gives 400.
            int cropMarginX = labelMat.Width - boundingToCrop.Width;
            int cropMarginY = labelMat.Height - boundingToCrop.Height;
            // One percentage drawn from [MinCropMargin, MaxCropMargin) is used for both axes.
            double cropMarignPercent = MinCropMargin + (MaxCropMargin - MinCropMargin) * UniformRandom.NextDouble();
            // Picks which axis gets the fixed margin share. The other axis gets a random size
            // between the MinCropMargin share and the drawn share.
            bool onlyShiftX = UniformRandom.Next(0, 2) == 1 ? true : false;

            int sumOfWidth;
            int sumOfHeight;
            if (onlyShiftX)
            {
                int minShift = (int)Math.Round(cropMarginY * (MinCropMargin / 100));
                int maxShift = (int)Math.Round(cropMarginY * (cropMarignPercent / 100));
                sumOfWidth = boundingToCrop.Width + (int)Math.Round(cropMarginX * (cropMarignPercent / 100));
                sumOfHeight = UniformRandom.Next(boundingToCrop.Height + minShift, boundingToCrop.Height + maxShift);
            }
            else
            {
                // For example, with cropMarginX 400, MinCropMargin 95 and a drawn percentage of
                // 97.5, the shifts are 380 and 390. A box 100 wide then gets a width drawn from
                // [480, 490).
                int minShift = (int)Math.Round(cropMarginX * (MinCropMargin / 100));
                int maxShift = (int)Math.Round(cropMarginX * (cropMarignPercent / 100));
                sumOfWidth = UniformRandom.Next(boundingToCrop.Width + minShift, boundingToCrop.Width + maxShift);
                sumOfHeight = boundingToCrop.Height + (int)Math.Round(cropMarginY * (cropMarignPercent / 100));
            }
            // RandomInflate places a rectangle of the computed size that contains the box and
            // stays inside the label.
            var cropArea = RandomInflate(boundingToCrop, sumOfWidth, sumOfHeight, labelMat.Width, labelMat.Height);

            // Crop
            croppedInputMat = new Mat(inputMat, cropArea).Clone();
            croppedLabelMat = new Mat(labelMat, cropArea).Clone();

            // Crop하여서 관심영역이 잘려진 경우 value 0 으로 패치
            MCvScalar backgroundValue = new MCvScalar(0);
            foreach (var bounding in boundings)
            {
                // Rectangles compare by value, so any other box identical to the chosen one is
                // skipped too.
                if (bounding == boundingToCrop) continue;

                // Only boxes the crop cuts through are blanked. A box fully inside the crop, or
                // fully outside it, is kept as is.
                if (cropArea.IntersectsWith(bounding) && !cropArea.Contains(bounding))
                {
                    var intersect = Rectangle.Intersect(cropArea, bounding);
                    // Moves the intersection into the cropped image's coordinates before filling
                    // it with 0.
                    intersect.Offset(-cropArea.Left, -cropArea.Top);
                    CvInvoke.Rectangle(croppedInputMat, intersect, backgroundValue, -1);
                    CvInvoke.Rectangle(croppedLabelMat, intersect, backgroundValue, -1);
                }
            }
            // The edge pixels of both crops are set to the background value as well.
            FillBorder(croppedInputMat, backgroundValue);
            FillBorder(croppedLabelMat, backgroundValue);

            return true;
        }
        /// <summary>
        /// Draws one-pixel lines, the default thickness, along all four edges, clockwise from the
        /// top-left.
        /// </summary>
        private static void FillBorder(Mat mat, MCvScalar color)
        {
            CvInvoke.Line(mat, new Point(0, 0), new Point(mat.Width - 1, 0), color);
            CvInvoke.Line(mat, new Point(mat.Width - 1, 0), new Point(mat.Width - 1, mat.Height - 1), color);
            CvInvoke.Line(mat, new Point(mat.Width - 1, mat.Height - 1), new Point(0, mat.Height - 1), color);
            CvInvoke.Line(mat, new Point(0, mat.Height - 1), new Point(0, 0), color);
        }
        /// <summary>
        /// Returns a rectangle of exactly targetWidth×targetHeight that contains rect, shifted by a
        /// random amount and clamped to the limits. If rect is already at least as wide or as tall
        /// as the target, rect itself is returned unchanged.
        /// </summary>
        private Rectangle RandomInflate(Rectangle rect, int targetWidth, int targetHeight, int limitWidth, int limitHeight)
        {
            // Resize는 Target = Crop * Zoom ratio임
            // 가로세로비가 맞지 않는 Crop을 만들어야 Dataseed가 다양해짐

            // width와 height가 target보다 크면 그대로 반환
            if (rect.Width >= targetWidth || rect.Height >= targetHeight) return rect;

            // 초과한 width, height만큼 랜덤 지점에 대해 뻗어나감
            int overWidth = rect.Left - UniformRandom.Next(0, targetWidth - rect.Width);
            // The left edge moves left by a random amount in [0, extra). For example, Left 50,
            // width 100 and target 180 give 50 - Next(0, 80), which lies in -29..50.
            int overHeight = rect.Top - UniformRandom.Next(0, targetHeight - rect.Height);

            // RetBounding이 Source Image Range에 걸치면 조절
            overWidth = Math.Max(overWidth, 0);
            overHeight = Math.Max(overHeight, 0);
            // Clamping keeps the region inside the image. With limit 500 and target 480, the left
            // edge can be at most 20.
            overWidth = Math.Min(overWidth, limitWidth - targetWidth);
            overHeight = Math.Min(overHeight, limitHeight - targetHeight);

            // A negative value here means the target is larger than the limit on that axis.
            if (overWidth < 0 || overHeight < 0) throw new Exception("Target보다 작은 Limit");

            return new Rectangle(overWidth, overHeight, targetWidth, targetHeight);
        }
        /// <summary>
        /// Draws several randomly placed, rotated ellipses into one float alpha mask. It then
        /// blends the Mat.Ones canvas, whose values are at most 1, into a clone of the input, so
        /// the dots come out nearly black. The label is not used.
        /// </summary>
        private bool AddDotNoise(Mat inputMat, Mat labelMat, out Mat noisedInputMat)
        {
            noisedInputMat = new Mat();

            // 사이즈가 큰 이미지는 퍼포먼스가 저하됨
            if (inputMat.Width * inputMat.Height > 1024 * 1024) return false;
            if (UniformRandom.NextDouble() > DotGenerationProbability / 100) return false;

            // Dot 패치 생성
            Mat dotPatchMat = Mat.Ones(inputMat.Rows, inputMat.Cols, DepthType.Cv8U, inputMat.NumberOfChannels);
            Mat alphaMat = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv32F, 1);
            int numDots = UniformRandom.Next(DotNumberMin, DotNumberMax + 1);
            // A Normal distribution with mean 0 and the configured standard deviation, fed by the
            // shared random source.
            var dotPositionDistribution = new MathNet.Numerics.Distributions.Normal(0, DotPositionStddev, UniformRandom);
            for (int i = 0; i < numDots; i++)
            {
                // For example, a sample of 0.1 with 400 columns gives (0.5 + 0.1)*400 = 240.
                // Samples beyond ±0.5 put a centre outside the image.
                double randomX = (0.5 + dotPositionDistribution.Sample()) * inputMat.Cols;
                double randomY = (0.5 + dotPositionDistribution.Sample()) * inputMat.Rows;
                double widthRatio = DotPatchSizeMin + (DotPatchSizeMax - DotPatchSizeMin) * UniformRandom.NextDouble();
                double heightRatio = DotPatchSizeMin + (DotPatchSizeMax - DotPatchSizeMin) * UniformRandom.NextDouble();
                double angle = Math.PI * UniformRandom.NextDouble();
                var randomDot = new RotatedRect(new PointF((float)randomX, (float)randomY), new SizeF((float)widthRatio, (float)heightRatio), (float)angle);
                int blurKernelSize = UniformRandom.Next(DotGaussianLevelMin, DotGaussianLevelMax + 1) * 2 + 1;

                // Fills the ellipse with alpha 1 on top of any earlier dots.
                CvInvoke.Ellipse(alphaMat, randomDot, new MCvScalar(1), -1);
                // The whole mask is blurred after every dot. Dots drawn earlier are blurred again
                // with each later dot, so they end up softer.
                CvInvoke.GaussianBlur(alphaMat, alphaMat, new Size(blurKernelSize, blurKernelSize), 0, 0, BorderType.Reflect101);
            }

            noisedInputMat = inputMat.Clone();
            using (var reverseAlpha = 1 - alphaMat)
            {
                // With the weights alpha and 1-alpha, each pixel moves toward the dark canvas in
                // proportion to the mask.
                CvInvoke.BlendLinear(dotPatchMat, noisedInputMat, alphaMat, reverseAlpha, noisedInputMat);
            }
            dotPatchMat.Dispose();
            alphaMat.Dispose();

            return true;
        }

        /// <summary>
        /// Loads random alpha-channel images from DentNoiseResourcePaths and cuts out each one's
        /// largest opaque region, limited to DentPatchSizeMax. It then blends each cut-out at a
        /// random point on the label's largest outer contour, with random rotation and at most 0.75
        /// opacity. Exceptions thrown before the blending block reach Run's catch.
        /// </summary>
        private bool AddDentNoise(Mat inputMat, Mat labelMat, out Mat noisedInputMat)
        {
            noisedInputMat = new Mat();
            // 사이즈가 큰 이미지는 퍼포먼스가 저하됨
            if (inputMat.Width * inputMat.Height > 1024 * 1024) return false;
            if (UniformRandom.NextDouble() > DentGenerationProbability / 100) return false;

            // Dent 패치들을 준비해 둠
            List<Tuple<Mat, Mat>> patches = new List<Tuple<Mat, Mat>>();
            // Both ends are inclusive. With the defaults of 1 and 1, exactly one dent is made.
            int numDents = UniformRandom.Next(DentNumberMin, DentNumberMax + 1);
            for (int i = 0; i < numDents; i++)
            {
                // 노이즈 소스 로드
                // 이미지 크기는 미리 20보다 작다는 사실을 확인했어야 함
                var noise = new Mat(DentNoiseResourcePaths[UniformRandom.Next(0, DentNoiseResourcePaths.Count)], ImreadModes.Unchanged);
                // 알파 채널 있는 Reference 이미지만 사용하도록
                var noiseSplited = noise.Split();
                // Only four-channel images are accepted. The fourth plane, index 3, is treated as
                // alpha.
                if (noiseSplited.Length != 4) throw new Exception("알파 채널 없음");

                // 외곽선 찾기
                var contourVV = new VectorOfVectorOfPoint();
                var hierarchy = new Mat();
                using (var binaryAlphaMat = new Mat())
                {
                    // Alpha values above 128 become 255 and the rest become 0, giving the binary
                    // mask that FindContours needs.
                    CvInvoke.Threshold(noiseSplited[3], binaryAlphaMat, 128, 255, ThresholdType.Binary);
                    CvInvoke.FindContours(binaryAlphaMat, contourVV, hierarchy, RetrType.Ccomp, ChainApproxMethod.ChainApproxNone);
                }

                // A source with no opaque region produces no patch, so this dent is skipped after
                // its Mats are released.
                if (contourVV.Size == 0)
                {
                    noisedInputMat.Dispose();
                    noise.Dispose();
                    foreach (var mat in noiseSplited) mat.Dispose();
                    hierarchy.Dispose();
                    continue;
                }

                VectorOfPoint externalContour = new VectorOfPoint();
                // The hierarchy is read into an array first, so its Mat can be released right
                // away.
                var hierarchyArray = MatHelper.MatToFloatArray(hierarchy);
                hierarchy.Dispose();
                double maxArea = 0;
                for (int j = 0; j < contourVV.Size; j++)
                {
                    // Hole인 경우 Skip. CCOMP로 바꿔 쓰면 Hole 구분 가능
                    if (hierarchyArray[j * 4 + 3] > -0.5) continue;

                    var vp = contourVV[j];
                    double newArea = CvInvoke.ContourArea(vp);
                    if (newArea > maxArea)
                    {
                        maxArea = newArea;
                        externalContour = vp;
                    }
                }
                if (externalContour == null)
                {
                    noise.Dispose();
                    foreach (var mat in noiseSplited) mat.Dispose();
                    continue;
                }

                // 경계상자 찾기
                Rectangle externalBoundnig = CvInvoke.BoundingRectangle(externalContour);

                // RGB, Alpha 클립 및 Float 스케일로 변환
                var clippedRgb = new Mat(noiseSplited[0], externalBoundnig);
                Mat clippedAlpha = new Mat();
                using (var clippedFakeAlpha = new Mat(noiseSplited[3], externalBoundnig))
                {
                    // Alpha becomes float in 0..1 so it can be used directly as a blend weight.
                    clippedFakeAlpha.ConvertTo(clippedAlpha, DepthType.Cv32F, 1.0 / 255.0);
                }

                // 사이즈 제한을 넘겼다면 리사이징
                Size resizeSize = new Size(Math.Min(clippedRgb.Width, DentPatchSizeMax), Math.Min(clippedRgb.Height, DentPatchSizeMax));
                if (resizeSize.Width != clippedRgb.Width || resizeSize.Height != clippedRgb.Height)
                {
                    CvInvoke.Resize(clippedRgb, clippedRgb, resizeSize, 0, 0, Inter.Linear);
                    CvInvoke.Resize(clippedAlpha, clippedAlpha, resizeSize, 0, 0, Inter.Linear);
                }

                // Item1 is the content and Item2 is the matching float alpha, always the same
                // size.
                patches.Add(new Tuple<Mat, Mat>(clippedRgb, clippedAlpha));

                noise.Dispose();
                foreach (var mat in noiseSplited) mat.Dispose();
            }

            // 라벨로 외곽선을 구함
            Point[] labelContour = Array.Empty<Point>();
            using (var contourVV = new VectorOfVectorOfPoint())
            using (var hierarchy = new Mat())
            {
                // ChainApproxNone keeps every boundary pixel, so dent positions spread evenly
                // along the outline.
                CvInvoke.FindContours(labelMat, contourVV, hierarchy, RetrType.Ccomp, ChainApproxMethod.ChainApproxNone);
                if (contourVV.Size == 0) return false;

                // 그중 가장 큰것을 찾음
                var hierarchyArray = MatHelper.MatToFloatArray(hierarchy);
                double maxArea = 0;
                for (int i = 0; i < contourVV.Size; i++)
                {
                    // Hole인 경우 Skip. CCOMP로 바꿔 쓰면 Hole 구분 가능
                    if (hierarchyArray[i * 4 + 3] > -0.5) continue;

                    var vp = contourVV[i];
                    double newArea = CvInvoke.ContourArea(vp);
                    if (newArea > maxArea)
                    {
                        maxArea = newArea;
                        labelContour = vp.ToArray();
                    }
                }
            }

            // Still the initial empty array when no outer contour had an area above 0.
            if (labelContour == Array.Empty<Point>())
            {
                LogHelper.Error($"SegmentationAugmentor: AddDentNoise: 레이블을 Contour로 변환하는데 실패");
                return false;
            }
            if (labelContour.Length == 0)
            {
                LogHelper.Error($"SegmentationAugmentor: AddDentNoise: 레이블의 Contour가 비어있음");
                return false;
            }

            // 블렌딩 수행
            try
            {
                // Blending goes into a clone, so inputMat itself is never changed.
                noisedInputMat = inputMat.Clone();
                foreach (var pair in patches)
                {
                    // Each patch gets its own zeroed full-size canvases. Pixels outside the patch
                    // therefore have alpha 0 and leave the image unchanged.
                    Mat patchMat = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv8U, inputMat.NumberOfChannels);
                    Mat patchAlphaMat = Mat.Zeros(inputMat.Rows, inputMat.Cols, DepthType.Cv32F, 1);
                    int patchWidth = pair.Item1.Width;
                    int patchHeight = pair.Item1.Height;
                    using (var patchArea = new Mat(patchMat, new Rectangle(0, 0, patchWidth, patchHeight)))
                    {
                        pair.Item1.CopyTo(patchArea);
                    }
                    using (var patchAlphaArea = new Mat(patchAlphaMat, new Rectangle(0, 0, patchWidth, patchHeight)))
                    {
                        pair.Item2.CopyTo(patchAlphaArea);
                    }

                    // The centre is a random label contour pixel, and the angle is a whole number
                    // of degrees from 0 to 359.
                    var movedCenter = labelContour[UniformRandom.Next(0, labelContour.Length)];
                    double angle = UniformRandom.Next(0, 360);
                    using (var rot = new Matrix<double>(2, 3))
                    {
                        CvInvoke.GetRotationMatrix2D(new PointF(patchWidth / 2f, patchHeight / 2f), angle, 1, rot);
                        // The same pivot-then-translate as in AddErosionNoise. The patch centre
                        // lands exactly on the chosen contour pixel.
                        rot[0, 2] += movedCenter.X - (patchWidth / 2f);
                        rot[1, 2] += movedCenter.Y - (patchHeight / 2f);
                        CvInvoke.WarpAffine(patchMat, patchMat, rot, new Size(inputMat.Width, inputMat.Height), Inter.Nearest);
                    }
                    using (var rot = new Matrix<double>(2, 3))
                    {
                        CvInvoke.GetRotationMatrix2D(new PointF(patchWidth / 2f, patchHeight / 2f), angle, 1, rot);
                        rot[0, 2] += movedCenter.X - (patchWidth / 2f);
                        rot[1, 2] += movedCenter.Y - (patchHeight / 2f);
                        // The alpha is warped with the same matrix as the content, so the two stay
                        // aligned.
                        CvInvoke.WarpAffine(patchAlphaMat, patchAlphaMat, rot, new Size(inputMat.Width, inputMat.Height), Inter.Linear);
                        // Erosion with the default 3×3 kernel shrinks the alpha by about one
                        // pixel. This trims the edge that the linear warp blurred.
                        CvInvoke.Erode(patchAlphaMat, patchAlphaMat, null, new Point(-1, -1), 1, BorderType.Reflect101, new MCvScalar(0));
                    }
                    // Scaling the alpha by 0.75 caps the opacity of a fully opaque pixel at 0.75 and
                    // keeps it zero outside the patch, where the image stays as it is.
                    patchAlphaMat = 0.75 * patchAlphaMat;

                    using (var reverseAlpha = 1 - patchAlphaMat)
                    {
                        // Each dent is blended onto the result of the previous ones.
                        CvInvoke.BlendLinear(patchMat, noisedInputMat, patchAlphaMat, reverseAlpha, noisedInputMat);
                    }
                    patchMat.Dispose();
                    patchAlphaMat.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Returning false makes Run ignore noisedInputMat, even if some patches were
                // already blended into it.
                LogHelper.Fatal($"SegmentationAugmentor: AddDentNoise: 블렌딩 중 예외 발생.\n{ex}");
                return false;
            }

            return true;
        }
    }
}
