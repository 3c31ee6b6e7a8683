using System.Drawing;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Image.ImageManagements
{
    /// <summary>
    /// IImage 에 좌표 정보를 추가한 이미지
    /// </summary>
    public class LocalImage : IImageOnWorld, IDisposable
    {
        private bool DisposedValue { get; set; } = false;

        /// <summary>
        /// Takes ownership of image. Dispose disposes it, so the caller must not dispose it
        /// separately.
        /// </summary>
        public LocalImage(IImage image, DoubleRect boundOnWorld, DoubleSize micrometerPerPixel)
        {
            Image = image;
            BoundOnWorld = boundOnWorld;
            MicrometerPerPixel = micrometerPerPixel;
        }

        public DoubleRect BoundOnWorld { get; }
        public DoubleSize MicrometerPerPixel { get; }
        private IImage Image { get; }

        /// <summary>
        /// UI에서 잠깐 보여주기만 할 때 사용
        /// </summary>
        public bool ReadRoiImage(IImageOperationService imageOperationService, DoubleRotatedRect roiOnWorld, out IImage? roiImage)
        {
            // Only the X scale is passed, so pixels are treated as square.
            if (!ImageRoiHelper.GetRoiImage(imageOperationService, Image, MicrometerPerPixel.Width, BoundOnWorld, roiOnWorld, out roiImage)
                || roiImage == null)
            {
                return false;
            }
            return true;
        }

        public bool WriteRoiImage(IImageOperationService imageOperationService, IImage roiImage, DoublePoint roiOffsetOnWorld)
        {
            if (roiImage.Mat == null)
            {
                LogHelper.Warning($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: 초기화 실패한 이미지");
                return false;
            }
            if (roiImage.Width <= 0 || roiImage.Height <= 0)
            {
                LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: 영역의 가로, 세로는 양수여야함");
                return false;
            }
            if (roiImage.NumberOfChannels != Image.NumberOfChannels)
            {
                LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: 이미지 채널 수 불일치");
                return false;
            }
            // The X scale must match exactly as a double. No conversion between scales is done
            // here.
            if (MicrometerPerPixel.Width != roiImage.MicrometerPerPixel)
            {
                LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: 이미지 {nameof(MicrometerPerPixel)} 불일치");
                return false;
            }

            double offsetX = (roiOffsetOnWorld.X - BoundOnWorld.X) / MicrometerPerPixel.Width;
            double offsetY = (roiOffsetOnWorld.Y - BoundOnWorld.Y) / MicrometerPerPixel.Height;
            // Offsets within 1e-5 of whole pixels are pasted directly, without resampling.
            bool isIntegerOffset = Math.Abs(offsetX - Math.Round(offsetX)) < 1e-5 && Math.Abs(offsetY - Math.Round(offsetY)) < 1e-5;
            if (isIntegerOffset)
            {
                try
                {
                    if (!imageOperationService.CopyRoi(Image, roiImage, new Point((int)Math.Round(offsetX), (int)Math.Round(offsetY))))
                    {
                        LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: {nameof(imageOperationService)}.CopyRoi 메서드가 false 를 반환함");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: 정수 Roi 이미지 쓰기 중 예외 발생", ex);
                    return false;
                }
                return true;
            }

            /*
            이미지의 픽셀은 왼쪽위 -0.5 가 0, 오른쪽아래 0.5가 1 이다. 
            bound에서 미리 -0.5를 더하여 0.5 를 0 으로 바꿔서 계산하는 방식인데,
            이러면 여기서는 -> 원본 이미지에서 해당 ROI 가 0.5에서 시작해야함
            Paste의 경우 이미지가 [0 1] 사이의 상대값, Roi는 [-0.5 0.5] 사이의 상대값이다.
            그래서, 먼저 원본 이미지를 인덱스 0, 타겟 이미지를 인덱스 1로 해서 Crop 문제로 바꿔서 생각함
            다시 말해, 먼저 crop 이 가능하도록 일단 원본 이미지를 0-1 로 잘라서 임시 이미지로 확보하고,
            필요한 영역의 타겟 이미지를 [0.5 1.5) 로 잘라서 임시 이미지로 확보하고, 이 둘을 Paste 한 다음 다시 원본 이미지의 해당 영역에 Paste 하는 방식임
            */
            IImage? tempOriginImage = null;
            IImage? tempTargetImage = null;
            try
            {
                // The window starts one pixel before the offset and is two pixels larger than the
                // ROI. Pasting the ROI at (1, 1) puts its origin at the offset.
                double roiTopLeftX = offsetX - 1;
                double roiTopLeftY = offsetY - 1;
                if (!imageOperationService.CropRoi(
                    Image,
                    new DoubleRotatedRect(roiTopLeftX, roiTopLeftY, roiTopLeftX + roiImage.Width + 2, roiTopLeftY + roiImage.Height + 2, 0),
                    true,
                    out tempOriginImage) || tempOriginImage == null)
                {
                    LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: {nameof(imageOperationService)}.{nameof(imageOperationService.CropRoi)} 메서드가 false 를 반환함");
                    return false;
                }
                if (!imageOperationService.CopyRoi(tempOriginImage, roiImage, new Point(1, 1)))
                {
                    LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: {nameof(imageOperationService)}.{nameof(imageOperationService.CopyRoi)} 메서드가 false 를 반환함");
                    return false;
                }

                // Whole-pixel part of the offset, with the remainder in [0, 1). Offset 10.3 gives
                // roiX 10 and tempOffsetX 0.3.
                int roiX = (int)Math.Floor(offsetX);
                int roiY = (int)Math.Floor(offsetY);
                double tempOffsetX = offsetX - roiX;
                double tempOffsetY = offsetY - roiY;
                // The window starts at offsetX - 1, so image pixel roiX lies at 1 - tempOffsetX in
                // it (0.7 for offset 10.3). Resampling from there, one pixel wider than the ROI,
                // puts the ROI and its partial last pixel back on the image's whole pixels.
                if (!imageOperationService.CropRoi(
                    tempOriginImage,
                    new DoubleRotatedRect(1 - tempOffsetX, 1 - tempOffsetY, 1 - tempOffsetX + roiImage.Width + 1, 1 - tempOffsetY + roiImage.Height + 1, 0),
                    true,
                    out tempTargetImage) || tempTargetImage == null)
                {
                    LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: {nameof(imageOperationService)}.{nameof(imageOperationService.CropRoi)} 메서드가 false 를 반환함");
                    return false;
                }
                // Pasted back at whole-pixel coordinates, so all resampling happens in the
                // temporary images.
                if (!imageOperationService.CopyRoi(
                    Image, tempTargetImage, new Point(roiX, roiY)))
                {
                    LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: {nameof(imageOperationService)}.{nameof(imageOperationService.CopyRoi)} 메서드가 false 를 반환함");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"{nameof(LocalImage)}.{nameof(WriteRoiImage)}: 소수점 Roi 이미지 쓰기 중 예외 발생", ex);
                return false;
            }
            finally
            {
                // Temporaries are disposed on every path, while Image itself is kept.
                tempOriginImage?.Dispose();
                tempTargetImage?.Dispose();
            }
            return true;
        }

        #region IDisposable

        protected virtual void Dispose(bool disposing)
        {
            if (!DisposedValue)
            {
                if (disposing)
                {
                    Image.Dispose();
                }

                DisposedValue = true;
            }
        }

        public void Dispose()
        {
            // 이 코드를 변경하지 마세요. 'Dispose(bool disposing)' 메서드에 정리 코드를 입력합니다.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable
    }
}
