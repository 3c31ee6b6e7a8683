/*
 * Wraps an Emgu CV Mat as an IImage, so every size property and operation reads that one Mat, and
 * it carries a micrometer-per-pixel scale alongside it. Constructors allocate a Mat, wrap one,
 * copy one or read one from a file. Cropping, colour conversion and deep copy each return a new
 * CVImage. Isolated serialization writes the pixels to a PNG named after the Guid under
 * SerializationDirectory, while JSON keeps only the scale, the directory and the Guid.
 * DeserializeIsolated then reloads the pixels through LoadFromFileSystem, and Dispose releases the
 * Mat.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using global::SolviTra.Core.Image.Enum;
using global::SolviTra.Core.Image.Enums;
using global::SolviTra.Core.Image.Helpers;
using global::SolviTra.Core.Infrastructure.Logging;
using global::SolviTra.Core.Infrastructure.Serialization;
using global::SolviTra.Core.Infrastructure.Spatials;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;

namespace SolviTra.Core.Image.OpenCV
{
    public class CVImage : IImage
    {
        [JsonProperty]
        public double MicrometerPerPixel { get; set; } = 1.0;

        #region Constructors

        public CVImage()
        {
            Mat = new Mat();
        }

        public CVImage(int width, int height, int numberOfChannels)
        {
            // A zero or negative size gives an empty Mat instead of throwing. Otherwise each
            // channel is 8-bit unsigned, and Mat takes rows (height) before columns (width).
            if (width <= 0 || height <= 0 || numberOfChannels <= 0)
                Mat = new Mat();
            else
                Mat = new Mat(height, width, DepthType.Cv8U, numberOfChannels);
        }

        public CVImage(Mat mat, bool copy = false)
        {
            // With copy false the instance holds the caller's Mat itself, so disposing this
            // CVImage also disposes that Mat.
            Mat = copy ? mat.Clone() : mat;
        }

        public CVImage(string imagePath)
        {
            // Unchanged keeps the stored channel count and bit depth, so an alpha channel or
            // 16-bit data survives the read.
            Mat = new Mat(imagePath, ImreadModes.Unchanged);
        }

        /// <summary>
        /// 인터페이스로부터 복사 생성자
        /// </summary>
        public CVImage(IImage image)
        {
            Mat = new Mat();
            // The pixels are copied into a new Mat so the new instance owns its own buffer. The
            // Guid is not copied, so the copy gets a fresh Guid and therefore a different
            // FileName.
            image.Mat.CopyTo(Mat);
            MicrometerPerPixel = image.MicrometerPerPixel;
            // The directory is taken only when it exists on disk. Otherwise the copy keeps the
            // empty default.
            if (Directory.Exists(image.SerializationDirectory))
            {
                try
                {
                    SerializationDirectory = Path.GetFullPath(image.SerializationDirectory);
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"{ nameof(CVImage) }.{ nameof(CVImage) }: Path.GetFullPath 수행 중 예외 발생", ex);
                }
            }
        }

        #endregion

        #region Properties

        public int Width => Mat.Width;

        public int Height => Mat.Height;

        /// <summary>
        /// Step is the byte stride of one row. For a view made by GetChild it is the parent's row
        /// stride, so it can exceed Width times the bytes per pixel.
        /// </summary>
        public int Pitch => Mat.Step;

        public int NumberOfChannels => Mat.NumberOfChannels;

        public Mat Mat { get; private set; }

        public Mat DisplayMat
        {
            get
            {
                return Mat.ConvertColor(ColorFormat.BGRA);
            }
        }
        #endregion

        #region Methods

        public bool Save(string filePath)
        {
            Debug.Assert(Mat != null);

            try
            {
                // OpenCV chooses the encoder from the file extension, so an unknown extension
                // raises an exception, which is logged here and reported as false.
                Mat.Save(filePath);
            }
            catch(Exception ex)
            {
                LogHelper.Fatal($"{ nameof(CVImage) }.{ nameof(Save) }: 예외 발생", ex);
                return false;
            }
            return true;
        }

        public bool Save(string filePathWithoutExt, ImageFormat saveImageFormat)
        {
            // The enum member's name becomes the extension as written. JpgLossless has no
            // extension of its own, so it is written to a .jpg file.
            string ext = saveImageFormat.ToString();
            if (saveImageFormat == ImageFormat.JpgLossless)
                ext = "jpg";

            try
            {
                Mat.Save(filePathWithoutExt + '.' + ext);
            }
            catch (Exception ex)
            {
                LogHelper.Fatal($"{ nameof(CVImage) }.{ nameof(Save) }: 예외 발생", ex);
                return false;
            }
            return true;
        }

        public bool Load(string filePath)
        {
            // A missing file returns false without logging; only exceptions are logged.
            if (!File.Exists(filePath))
                return false;

            try
            {
                using Mat mat = new Mat(filePath, ImreadModes.Unchanged);
                // CopyTo reallocates the existing Mat to the loaded size and type, so the Mat
                // property keeps the same object. The temporary is then released by the using
                // declaration.
                mat.CopyTo(Mat);
            }
            catch (Exception ex)
            {
                LogHelper.Fatal($"{ nameof(CVImage) }.{ nameof(Load) }: 예외 발생", ex);
                return false;
            }
            return true;
        }

        public bool CropRoi(Rectangle roi, out IImage croppedImage)
        {
            croppedImage = null;

            // On failure, or when no Mat comes back, the out parameter stays null. On success the
            // scale is carried over to the crop.
            if (!MatHelper.CropRoi(Mat, roi, out Mat cropped) || cropped == null)
                return false;

            croppedImage = new CVImage(cropped, false)
            {
                MicrometerPerPixel = MicrometerPerPixel
            };
            return true;
        }

        public bool CropRoi(DoubleRotatedRect roi, bool interpolation, out IImage croppedImage)
        {
            croppedImage = null;

            // The double-precision rotated rectangle is first converted to an Emgu RotatedRect,
            // and the interpolation flag is passed through unchanged.
            if (!MatHelper.CropRoi(Mat, IImageOperationService.DoubleRotatedRectToRotatedRect(roi), interpolation, out Mat cropped) || cropped == null)
                return false;

            croppedImage = new CVImage(cropped, false)
            {
                MicrometerPerPixel = MicrometerPerPixel
            };
            return true;
        }

        public string ToBase64String()
        {
            Debug.Assert(Mat != null);

            // ElementSize bytes per pixel, so 640 x 480 x 3 at 8 bits gives 921,600 bytes and
            // 1,228,800 Base64 characters; a 16-bit image gives twice as many bytes.
            byte[] bytes = new byte[Width * Height * Mat.ElementSize];
            // Only raw pixel bytes are encoded, with no width, height, channel or depth
            // information, so the string cannot be turned back into an image on its own.
            Mat.CopyTo(bytes);
            return Convert.ToBase64String(bytes);
        }

        public IImage GetChild(Rectangle rectangle)
        {
            // The ROI constructor makes a view over the parent's pixel buffer, so writes through
            // the child change this image. The child keeps the default scale of 1.0 instead of
            // this image's scale.
            return new CVImage(new Mat(Mat, rectangle), false);
        }

        public bool ConvertColor(ColorFormat colorFormat, out IImage convertedImage)
        {
            convertedImage = null;

            // src mat과 dst mat 채널 수가 같으면 복사해서 반환
            if (NumberOfChannels == 1 && colorFormat == ColorFormat.Gray)
            {
                convertedImage = DeepCopy();
                return true;
            }
            if (NumberOfChannels == 3 && colorFormat == ColorFormat.BGR)
            {
                convertedImage = DeepCopy();
                return true;
            }
            if (NumberOfChannels == 4 && colorFormat == ColorFormat.BGRA)
            {
                convertedImage = DeepCopy();
                return true;
            }

            // src mat과 dst mat 채널 수가 다르면 수행
            Mat convertedMat = new Mat();
            if (NumberOfChannels == 1)
            {
                if (colorFormat == ColorFormat.BGR)
                {
                    CvInvoke.CvtColor(Mat, convertedMat, global::Emgu.CV.CvEnum.ColorConversion.Gray2Bgr);
                }
                else if (colorFormat == ColorFormat.BGRA)
                {
                    CvInvoke.CvtColor(Mat, convertedMat, global::Emgu.CV.CvEnum.ColorConversion.Gray2Bgra);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            else if (NumberOfChannels == 3)
            {
                if (colorFormat == ColorFormat.Gray)
                {
                    CvInvoke.CvtColor(Mat, convertedMat, global::Emgu.CV.CvEnum.ColorConversion.Bgr2Gray);
                }
                else if (colorFormat == ColorFormat.BGRA)
                {
                    CvInvoke.CvtColor(Mat, convertedMat, global::Emgu.CV.CvEnum.ColorConversion.Bgr2Bgra);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }
            else if (NumberOfChannels == 4)
            {
                if (colorFormat == ColorFormat.Gray)
                {
                    CvInvoke.CvtColor(Mat, convertedMat, global::Emgu.CV.CvEnum.ColorConversion.Bgra2Gray);
                }
                else if (colorFormat == ColorFormat.BGR)
                {
                    CvInvoke.CvtColor(Mat, convertedMat, global::Emgu.CV.CvEnum.ColorConversion.Bgra2Bgr);
                }
                else
                {
                    throw new NotImplementedException();
                }
            }

            // The new image wraps convertedMat directly and keeps the default scale of 1.0, unlike
            // the DeepCopy branches above, which carry the scale over.
            convertedImage = new CVImage(convertedMat, false);
            return true;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Guards against disposing the Mat twice when Dispose is called more than once.
        /// </summary>
        private bool DisposedValue { get; set; } = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!DisposedValue)
            {
                // The Mat is released only on the disposing path.
                if (disposing)
                {
                    Mat?.Dispose();
                }

                DisposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region IIsolatedSerializable implementation

        [JsonProperty]
        public string SerializationDirectory { get; set; } = string.Empty;

        [JsonProperty]
        public Guid Guid { get; private set; } = Guid.NewGuid();

        /// <summary>
        /// Guid format D is 32 hex digits in hyphenated groups, giving a name like
        /// CVImage.&lt;guid&gt;.png.
        /// </summary>
        public string FileName => $"{ nameof(CVImage) }.{ Guid:D}.png";

        /// <summary>
        /// With an empty SerializationDirectory this is just the file name, resolved against the
        /// current working directory.
        /// </summary>
        public string FilePath => Path.Combine(SerializationDirectory, FileName);

        public bool IsLoaded { get; private set; } = false;

        public void SerializeIsolated()
        {
            if (string.IsNullOrWhiteSpace(FilePath))
            {
                LogHelper.Error($"{ nameof(CVImage) }.{ nameof(SerializeIsolated) }: 경로 문자열이 비어있음");
                return;
            }

            // The .png extension selects a lossless encoder, so the pixels round-trip through
            // DeserializeIsolated.
            if (!Save(FilePath))
                LogHelper.Error($"{ nameof(CVImage) }.{ nameof(SerializeIsolated) }: 저장 실패");
        }

        public void DeserializeIsolated()
        {
            // Resetting the flag first makes LoadFromFileSystem reload from disk even if this
            // instance had already loaded once.
            IsLoaded = false;
            if (string.IsNullOrWhiteSpace(FilePath))
            {
                LogHelper.Error($"{ nameof(CVImage) }.{ nameof(SerializeIsolated) }: 경로 문자열이 비어있음.");
                return;
            }

            if (!File.Exists(FilePath))
            {
                LogHelper.Error($"{ nameof(CVImage) }.{ nameof(SerializeIsolated) }: 경로 { FilePath } 에 이미지를 찾을 수 없음.");
                return;
            }

            LoadFromFileSystem();
        }

        public void LoadFromFileSystem()
        {
            // Once loaded, later calls do nothing, so pixels changed in memory are not overwritten
            // from disk.
            if (IsLoaded)
                return;

            if (!Load(FilePath))
                return;

            IsLoaded = true;
        }

        public void RemoveFromFileSystem()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return;

                // Only the file is deleted. The Mat in memory and IsLoaded are left as they are.
                File.Delete(FilePath);
                LogHelper.Verbose($"이미지 파일 삭제 완료. 경로 { FilePath }");
            }
            catch (Exception ex)
            {
                LogHelper.Fatal($"{ nameof(CVImage) }.{ nameof(RemoveFromFileSystem) }: 예외 발생", ex);
            }
        }
        #endregion

        #region DeepCopy

        public IImage DeepCopy()
        {
            // Clone gives an independent buffer. SerializationDirectory and the Guid are not
            // copied, so the copy has its own file name and an empty directory.
            CVImage copied = new CVImage(Mat, true)
            {
                MicrometerPerPixel = MicrometerPerPixel,
            };

            return copied;
        }

        public bool DeepCopyFrom(IImage source)
        {
            // Only the pixels are replaced. MicrometerPerPixel, the Guid and the directory stay as
            // they were, and the old Mat is released before the new one is made.
            Mat.Dispose();

            Mat = new Mat();
            source.Mat.CopyTo(Mat);

            return true;
        }
        #endregion
    }
}
