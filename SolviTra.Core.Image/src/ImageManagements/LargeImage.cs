/*
 * Stores a raster image in a file that begins with a 60-byte header (width, height and channel
 * count as Int32, then the world bound X, Y, width and height and the X and Y micrometers per
 * pixel as doubles), followed by uncompressed row-major pixel bytes with channels interleaved.
 * Regions given in world coordinates can be read or written without loading the whole image.
 * Initialize creates the file, LoadHeader fills the size and calibration properties and sets
 * IsLoaded, and only after that do ReadRoiImage and WriteRoiImage accept work. Both read and write
 * turn the world region into fractional pixel coordinates and use GetPaddedRectangle to choose the
 * integer pixel block, then seek row by row from BodyOffset, resampling through MatHelper.CropRoi
 * when the region is not pixel-aligned. Initialize, LoadHeader and the region methods hold the
 * instance's Lock while the file is open.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
using System.IO;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Image.ImageManagements
{
    /// <summary>
    /// LargeImage를 Partial Read 하기 위한 이미지
    /// </summary>
    public class LargeImage : IImageOnWorld, IDisposable
    {
        /// <summary>
        /// World-space rectangle covered by the image, in the same units as MicrometerPerPixel's
        /// numerator; it is set only by LoadHeader, from the file header.
        /// </summary>
        public DoubleRect BoundOnWorld { get; private set; } = new DoubleRect();
        /// <summary>
        /// Pixel pitch on X (Width) and Y (Height); every world-to-pixel conversion divides a world
        /// offset or length by these.
        /// </summary>
        public DoubleSize MicrometerPerPixel { get; private set; } = new DoubleSize();
        /// <summary>
        /// The default is a relative file name, so it resolves against the process's current
        /// directory; Initialize, LoadHeader, CopyFrom and the region methods all use whatever
        /// value Path has when they are called.
        /// </summary>
        public string Path { get; set; } = @"temp.li";
        public int Width { get; private set; } = 0;
        public int Height { get; private set; } = 0;
        public int Channel { get; private set; } = 0;
        /// <summary>
        /// Serializes file access within this instance: OpenLocked enters it, and each caller exits
        /// it in a finally block once the stream is closed.
        /// </summary>
        private object Lock { get; } = new object();
        public bool IsLoaded { get; private set; } = false;
        /// <summary>
        /// True whenever any of the three header dimensions is zero, which includes the state
        /// before LoadHeader has run.
        /// </summary>
        public bool IsEmpty => Width * Height * Channel == 0;
        private bool DisposedValue { get; set; } = false;

        public LargeImage()
        {
        }

        /// <summary>
        /// Writes a new file containing a header and a pixel body; it does not set Width, Height or
        /// Channel on this object, so LoadHeader must be called afterwards.
        /// </summary>
        public bool Initialize(DoubleRect boundOnWorld, double micrometerPerPixel, int channel, byte[]? byteArray = null)
        {
            // Pixel counts are rounded up, so a 1005 µm bound at 10 µm/px gives 100.5, which
            // becomes 101 pixels; the bound is stored unchanged, so the pixel grid can extend
            // slightly past it.
            int imageWidth = (int)Math.Ceiling(boundOnWorld.Width / micrometerPerPixel);
            int imageHeight = (int)Math.Ceiling(boundOnWorld.Height / micrometerPerPixel);

            if (byteArray == null)
            {
                // With no data supplied, the body is all zero bytes, which gives a blank image of
                // the computed size.
                byteArray = new byte[imageWidth * imageHeight * channel];
            }
            else if (byteArray.Length != imageWidth * imageHeight * channel)
            {
                // A supplied array must match width × height × channel exactly; otherwise nothing
                // is written and false is returned.
                LogHelper.Error($"{nameof(LargeImage)}.{nameof(Initialize)}: 배열 크기 {byteArray.Length} 와 이미지 차원(가로: {imageWidth}, 세로: {imageHeight}, 채널: {channel})의 곱이 다름");
                return false;
            }
            try
            {
                Monitor.Enter(Lock);
                using (FileStream fs = new FileStream(Path, FileMode.Create))
                {
                    using (BinaryWriter writer = new BinaryWriter(fs))
                    {
                        // The order of these writes is the header layout: three Int32 values (12
                        // bytes) and six doubles (48 bytes) make up the 60 bytes that BodyOffset
                        // skips; LoadHeader reads back in the same order.
                        writer.Write(imageWidth);
                        writer.Write(imageHeight);
                        writer.Write(channel);
                        writer.Write(boundOnWorld.X);
                        writer.Write(boundOnWorld.Y);
                        writer.Write(boundOnWorld.Width);
                        writer.Write(boundOnWorld.Height);
                        // One scalar pitch is stored for both axes, so files made here always have
                        // square pixels, while LoadHeader still reads X and Y separately.
                        writer.Write(micrometerPerPixel); // X
                        writer.Write(micrometerPerPixel); // Y
                        // The body follows the header directly, row by row, with Channel bytes per
                        // pixel.
                        writer.Write(byteArray);
                        writer.Close();
                        fs.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"{nameof(LargeImage)}.{nameof(Initialize)}: 예외 발생", ex);
                return false;
            }
            finally
            {
                // IsLoaded is cleared whether or not the write succeeded, because the file on disk
                // may no longer match any previously loaded header.
                IsLoaded = false;
                Monitor.Exit(Lock);
            }
            return true;
        }

        /// <summary>
        /// 외부 파일의 헤더 읽기
        /// </summary>
        public bool LoadHeader()
        {
            // Checked before OpenLocked so that a missing file returns false with a log entry
            // instead of throwing.
            if (!File.Exists(Path))
            {
                LogHelper.Error($"{nameof(LargeImage)}.{nameof(LoadHeader)}: 경로 {Path} 에 파일이 존재하지 않음");
                return false;
            }

            // OpenLocked returns holding Lock; the finally below releases it.
            FileStream fs = OpenLocked();
            using (BinaryReader reader = new BinaryReader(fs))
            {
                try
                {
                    reader.BaseStream.Position = 0;
                    // Reads the fields in the order Initialize wrote them; a file shorter than 60
                    // bytes makes ReadInt32 or ReadDouble throw, which is logged and returns
                    // false.
                    Width = reader.ReadInt32();
                    Height = reader.ReadInt32();
                    Channel = reader.ReadInt32();
                    double x = reader.ReadDouble();
                    double y = reader.ReadDouble();
                    double w = reader.ReadDouble();
                    double h = reader.ReadDouble();
                    BoundOnWorld = new DoubleRect(x, y, w, h);
                    double px = reader.ReadDouble();
                    double py = reader.ReadDouble();
                    MicrometerPerPixel = new DoubleSize(px, py);
                    // Set only after every header field has been read, so a partial read leaves
                    // IsLoaded unchanged.
                    IsLoaded = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"{nameof(LargeImage)}.{nameof(LoadHeader)}: 예외 발생", ex);
                    return false;
                }
                finally
                {
                    fs.Close();
                    reader.Close();
                    Monitor.Exit(Lock);
                }
            }
            return true;
        }

        /// <summary>
        /// Reads an axis-aligned world rectangle into a new image. Pixels that fall outside the
        /// stored image come back as zero. The result is pixel-exact when the rectangle lies on the
        /// pixel grid and is resampled otherwise.
        /// </summary>
        public bool ReadRoiImage(IImageOperationService imageOperationService, DoubleRect roiOnWorld, out IImage? roiImage)
        {
            roiImage = null;
            // Uses <= 0 rather than == 0 so that negative dimensions from a corrupt header are
            // also rejected.
            if (Width * Height * Channel <= 0 || !IsLoaded)
            {
                LogHelper.Warning($"{nameof(LargeImage)}.{nameof(ReadRoiImage)}: 빈 이미지. 이미지 헤더를 먼저 가져와야함");
                return false;
            }
            if (!(roiOnWorld.Width > 0 && roiOnWorld.Height > 0))
            {
                LogHelper.Error($"{nameof(LargeImage)}.{nameof(ReadRoiImage)}: 잘라낼 영역의 가로, 세로는 양수여야함");
                return false;
            }

            // World to pixel: with bound X 1000, region X 1103 and 10 µm/px, the offset is 10.3
            // pixels. Fractional values are kept for GetPaddedRectangle.
            Vector2d roiOffsetPixel = new Vector2d((roiOnWorld.X - BoundOnWorld.X) / MicrometerPerPixel.Width, (roiOnWorld.Y - BoundOnWorld.Y) / MicrometerPerPixel.Height);
            DoubleSize roiSizePixel = new DoubleSize(roiOnWorld.Width / MicrometerPerPixel.Width, roiOnWorld.Height / MicrometerPerPixel.Height);
            // A one-pixel margin on every side of a non-aligned block gives CropRoi neighbouring
            // pixels to interpolate from.
            int padSize = 1;
            GetPaddedRectangle(
                roiOffsetPixel.X, roiOffsetPixel.Y, roiSizePixel.Width, roiSizePixel.Height, padSize,
                out int padLeft, out int padTop, out int padRight, out int padBottom, out int padWidth, out int padHeight, out bool isIntegerRect);

            FileStream fs = OpenLocked();
            using (BinaryReader reader = new BinaryReader(fs))
            {
                Mat? roiMat = null;
                try
                {
                    // The buffer is sized to the whole padded block, and new arrays are
                    // zero-filled, so any part of the block outside the image stays zero.
                    byte[] roiRectImageArr = new byte[padWidth * padHeight * Channel];

                    // Clips the padded block to the image, because the region may start left of or
                    // above pixel 0, or extend past Width or Height.
                    int clippedPadLeft = Math.Max(0, padLeft);
                    int clippedPadRight = Math.Min(Width, padRight);
                    int clippedPadTop = Math.Max(0, padTop);
                    int clippedPadBottom = Math.Min(Height, padBottom);

                    int relaventWidth = clippedPadRight - clippedPadLeft;
                    int relaventHeight = clippedPadBottom - clippedPadTop;
                    // If the region lies entirely outside the image, a zero image of the rounded
                    // region size is returned as a success.
                    if (relaventWidth <= 0 || relaventHeight <= 0)
                    {
                        roiImage = imageOperationService.CreateZeros((int)Math.Round(roiSizePixel.Width), (int)Math.Round(roiSizePixel.Height), Channel);
                        return true;
                    }

                    // r walks file rows and ro walks buffer rows; ro starts above 0 only when
                    // padTop is negative. For example, padTop = -2 means buffer rows 0 and 1 stay
                    // zero.
                    for (long r = clippedPadTop, ro = Math.Max(0, clippedPadTop - padTop); r < clippedPadBottom; r++, ro++)
                    {
                        // Row r, column clippedPadLeft starts at the 60-byte header plus (r ×
                        // Width + column) × Channel bytes.
                        long filePosition = BodyOffset + (r * Width + clippedPadLeft) * Channel;
                        long byteSize = relaventWidth * Channel;
                        // Buffer columns skipped on the left when the block starts before column
                        // 0. For example, padLeft = -3 gives pro = 3.
                        int pro = Math.Max(0, clippedPadLeft - padLeft);
                        long oDataOffset = (ro * padWidth + pro) * Channel;
                        reader.BaseStream.Position = filePosition;
                        byte[] rowData = reader.ReadBytes((int)byteSize);
                        Array.Copy(rowData, 0, roiRectImageArr, oDataOffset, byteSize);
                    }

                    Mat roiRectMat = MatHelper.ByteArrayToMat(roiRectImageArr, padWidth, padHeight, Channel);
                    try
                    {
                        // An aligned region needs no padding or resampling, so the buffer already
                        // is the result.
                        if (isIntegerRect)
                        {
                            roiMat = new Mat();
                            roiRectMat.CopyTo(roiMat);
                        }
                        else
                        {
                            // Region position inside the padded buffer: offset 10.3 with padLeft
                            // 10 gives X 0.3, and a width of 5 puts the centre at 2.8, which
                            // CropRoi samples around.
                            DoubleRect padRect = new DoubleRect(roiOffsetPixel.X - padLeft, roiOffsetPixel.Y - padTop, roiSizePixel.Width, roiSizePixel.Height);
                            double centerX = padRect.X + padRect.Width / 2;
                            double centerY = padRect.Y + padRect.Height / 2;
                            if (!MatHelper.CropRoi(roiRectMat, new RotatedRect(new PointF((float)centerX, (float)centerY), new SizeF((float)padRect.Width, (float)padRect.Height), 0), true, out roiMat) || roiMat == null)
                            {
                                LogHelper.Error($"{nameof(LargeImage)}.{nameof(ReadRoiImage)}: {nameof(MatHelper)}.CropRoi 메서드가 false 를 반환함");
                                return false;
                            }
                        }

                        // Copies the cropped pixels into a managed array before the Mat is
                        // disposed in the finally below.
                        byte[] roiBytes = new byte[roiMat.Width * roiMat.Height * roiMat.NumberOfChannels];
                        roiMat.CopyTo(roiBytes);
                        roiImage = imageOperationService.Create(roiMat.Width, roiMat.Height, roiMat.NumberOfChannels, roiBytes, true);
                    }
                    finally
                    {
                        roiRectMat?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"{nameof(LargeImage)}.{nameof(ReadRoiImage)}: 파일 읽기 중 예외 발생", ex);
                    return false;
                }
                finally
                {
                    roiMat?.Dispose();
                    fs.Close();
                    reader.Close();
                    Monitor.Exit(Lock);
                }
            }
            return true;
        }

        /// <summary>
        /// Same as the rectangle overload, but the region may be rotated: the axis-aligned bounding
        /// box of the rotated rectangle is read, then the rotated region is cut out of it.
        /// </summary>
        public bool ReadRoiImage(IImageOperationService imageOperationService, DoubleRotatedRect roiOnWorld, out IImage? roiImage)
        {
            roiImage = null;
            if (Width * Height * Channel <= 0 || !IsLoaded)
            {
                LogHelper.Warning($"{nameof(LargeImage)}.{nameof(ReadRoiImage)}: 빈 이미지. 이미지 헤더를 먼저 가져와야함.");
                return false;
            }
            if (!(roiOnWorld.Size.Width > 0 && roiOnWorld.Size.Height > 0))
            {
                LogHelper.Error($"{nameof(LargeImage)}.{nameof(ReadRoiImage)}: 잘라낼 영역의 가로, 세로는 양수여야함.");
                return false;
            }

            // Reads from the file are axis-aligned, so the block covers the rotated rectangle's
            // bounding box.
            DoubleRect roiOnWorldBound = roiOnWorld.GetMinRect();

            Vector2d roiOffsetPixel = new Vector2d(
                (roiOnWorldBound.X - BoundOnWorld.X) / MicrometerPerPixel.Width,
                (roiOnWorldBound.Y - BoundOnWorld.Y) / MicrometerPerPixel.Height);
            DoubleSize roiBoundSizePixel = new DoubleSize(
                roiOnWorldBound.Width / MicrometerPerPixel.Width,
                roiOnWorldBound.Height / MicrometerPerPixel.Height);
            // Output size: the rotated rectangle's own size in pixels, not the size of its
            // bounding box.
            DoubleSize roiSizePixel = new DoubleSize(
                roiOnWorld.Size.Width / MicrometerPerPixel.Width,
                roiOnWorld.Size.Height / MicrometerPerPixel.Height);
            int padSize = 1;
            GetPaddedRectangle(
                roiOffsetPixel.X, roiOffsetPixel.Y, roiBoundSizePixel.Width, roiBoundSizePixel.Height, padSize,
                out int padLeft, out int padTop, out int padRight, out int padBottom, out int padWidth, out int padHeight, out bool isIntegerRect);

            FileStream fs = OpenLocked();
            using (BinaryReader reader = new BinaryReader(fs))
            {
                Mat? roiMat = null;
                try
                {
                    byte[] roiRectImageArr = new byte[padWidth * padHeight * Channel];

                    int clippedPadLeft = Math.Max(0, padLeft);
                    int clippedPadRight = Math.Min(Width, padRight);
                    int clippedPadTop = Math.Max(0, padTop);
                    int clippedPadBottom = Math.Min(Height, padBottom);

                    int relaventWidth = clippedPadRight - clippedPadLeft;
                    int relaventHeight = clippedPadBottom - clippedPadTop;
                    if (relaventWidth <= 0 || relaventHeight <= 0)
                    {
                        // If nothing overlaps the image, the zero image has the bounding box's
                        // size, not the rotated rectangle's size.
                        roiImage = imageOperationService.CreateZeros((int)Math.Round(roiBoundSizePixel.Width), (int)Math.Round(roiBoundSizePixel.Height), Channel);
                        return true;
                    }

                    for (long r = clippedPadTop, ro = Math.Max(0, clippedPadTop - padTop); r < clippedPadBottom; r++, ro++)
                    {
                        long filePosition = BodyOffset + (r * Width + clippedPadLeft) * Channel;
                        long byteSize = relaventWidth * Channel;
                        int pro = Math.Max(0, clippedPadLeft - padLeft);
                        long oDataOffset = (ro * padWidth + pro) * Channel;
                        reader.BaseStream.Position = filePosition;
                        byte[] rowData = reader.ReadBytes((int)byteSize);
                        Array.Copy(rowData, 0, roiRectImageArr, oDataOffset, byteSize);
                    }

                    Mat roiRectMat = MatHelper.ByteArrayToMat(roiRectImageArr, padWidth, padHeight, Channel);
                    try
                    {
                        // The direct copy is used only when the block is pixel-aligned and the
                        // rotation is effectively zero; any rotation goes through CropRoi.
                        if (isIntegerRect && Math.Abs(roiOnWorld.Rotation) < 1e-5)
                        {
                            roiMat = new Mat();
                            roiRectMat.CopyTo(roiMat);
                        }
                        else
                        {
                            // The centre is taken from the bounding box inside the padded buffer,
                            // which is also the centre of the rotated rectangle.
                            DoubleRect padRect = new DoubleRect(roiOffsetPixel.X - padLeft, roiOffsetPixel.Y - padTop, roiBoundSizePixel.Width, roiBoundSizePixel.Height);
                            double centerX = padRect.X + padRect.Width / 2;
                            double centerY = padRect.Y + padRect.Height / 2;
                            // Rotation is treated as radians and converted to degrees for
                            // RotatedRect; for example, π/6 becomes 30.
                            if (!MatHelper.CropRoi(roiRectMat, new RotatedRect(new PointF((float)centerX, (float)centerY), new SizeF((float)roiSizePixel.Width, (float)roiSizePixel.Height), (float)(roiOnWorld.Rotation * 180 / Math.PI)), true, out roiMat) || roiMat == null)
                            {
                                LogHelper.Error($"{nameof(LargeImage)}.{nameof(ReadRoiImage)}: {nameof(MatHelper)}.CropRoi 메서드가 false 를 반환함");
                                return false;
                            }
                        }

                        byte[] roiBytes = new byte[roiMat.Width * roiMat.Height * roiMat.NumberOfChannels];
                        roiMat.CopyTo(roiBytes);
                        roiImage = imageOperationService.Create(roiMat.Width, roiMat.Height, roiMat.NumberOfChannels, roiBytes, true);
                    }
                    finally
                    {
                        roiRectMat?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"{nameof(LargeImage)}.{nameof(ReadRoiImage)}: 파일 읽기 중 예외 발생", ex);
                    return false;
                }
                finally
                {
                    roiMat?.Dispose();
                    fs.Close();
                    reader.Close();
                    Monitor.Exit(Lock);
                }
            }
            return true;
        }

        /// <summary>
        /// Writes an image into an axis-aligned world rectangle of the file. The image is resized
        /// to the rectangle's pixel size if needed, and only whole pixels that fall inside both the
        /// rectangle and the stored image are written.
        /// </summary>
        public bool WriteRoiImage(DoubleRect roiBoundOnWorld, IImage image)
        {
            if (image.Mat == null)
            {
                LogHelper.Warning($"{nameof(LargeImage)}.{nameof(WriteRoiImage)}: 초기화 실패한 이미지");
                return false;
            }
            if (Width * Height * Channel <= 0 || !IsLoaded)
            {
                LogHelper.Warning($"{nameof(LargeImage)}.{nameof(WriteRoiImage)}: 빈 이미지. 이미지 헤더를 먼저 가져와야함");
                return false;
            }
            if (!(roiBoundOnWorld.Width > 0 && roiBoundOnWorld.Height > 0))
            {
                LogHelper.Error($"{nameof(LargeImage)}.{nameof(WriteRoiImage)}: 영역의 가로, 세로는 양수여야함");
                return false;
            }
            // The file body has a fixed bytes-per-pixel count, so the source must have the same
            // number of channels.
            if (image.NumberOfChannels != Channel)
            {
                LogHelper.Error($"{nameof(LargeImage)}.{nameof(WriteRoiImage)}: 이미지 채널 수 불일치");
                return false;
            }

            Vector2d roiOffsetPixel = new Vector2d((roiBoundOnWorld.X - BoundOnWorld.X) / MicrometerPerPixel.Width, (roiBoundOnWorld.Y - BoundOnWorld.Y) / MicrometerPerPixel.Height);
            DoubleSize roiSizePixel = new DoubleSize(roiBoundOnWorld.Width / MicrometerPerPixel.Width, roiBoundOnWorld.Height / MicrometerPerPixel.Height);

            Mat imageMat = image.Mat;
            bool hasTempMat = false;
            // The comparison uses the rounded pixel size of the region; any difference triggers a
            // resize, which can change the aspect ratio.
            if ((int)Math.Round(roiSizePixel.Width) != image.Width || (int)Math.Round(roiSizePixel.Height) != image.Height)
            {
                hasTempMat = true;
                LogHelper.Warning($"이미지 크기({image.Width}, {image.Height})와 Roi 크기({roiSizePixel.Width:0}, {roiSizePixel.Height:0}) 불일치. 이미지가 찌그러질 수 있음");
                Mat newMat = new Mat();
                CvInvoke.Resize(image.Mat, newMat, new Size((int)Math.Round(roiSizePixel.Width), (int)Math.Round(roiSizePixel.Height)));
                imageMat = newMat;
            }

            // With zero padding, a non-aligned region shrinks to the whole pixels inside it. For
            // example, offset 10.3 with width 4.5 gives columns 11 up to 14. Boundary pixels that
            // are only partly covered are not written.
            GetPaddedRectangle(
                roiOffsetPixel.X, roiOffsetPixel.Y, roiSizePixel.Width, roiSizePixel.Height, pad: 0,
                out int padLeft, out int padTop, out int padRight, out int padBottom, out int padWidth, out int padHeight, out bool isIntegerRect);
            FileStream fs;
            try
            {
                // If opening throws, the resized temporary Mat would otherwise be leaked, so it is
                // disposed before the exception is rethrown.
                fs = OpenLocked();
            }
            catch
            {
                if (hasTempMat)
                {
                    imageMat.Dispose();
                }
                throw;
            }
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                Mat? roiMat = null;
                try
                {
                    // An aligned region maps image pixel (0,0) directly to file pixel (padLeft,
                    // padTop).
                    if (isIntegerRect)
                    {
                        roiMat = new Mat();
                        imageMat.CopyTo(roiMat);
                    }
                    else
                    {
                        // Converts the target block's centre into image coordinates. For example,
                        // offset 10.3, padLeft 11 and padWidth 5 give 11 − 10.3 + 2.5 = 3.2, so
                        // file column 11 receives image position 0.7, resampled.
                        double centerX = padLeft - roiOffsetPixel.X + padWidth / 2.0;
                        double centerY = padTop - roiOffsetPixel.Y + padHeight / 2.0;
                        if (!MatHelper.CropRoi(imageMat, new RotatedRect(new PointF((float)centerX, (float)centerY), new SizeF(padWidth, padHeight), 0), true, out roiMat) || roiMat == null)
                        {
                            LogHelper.Error($"{nameof(LargeImage)}.{nameof(WriteRoiImage)}: {nameof(MatHelper)}.{nameof(MatHelper.CropRoi)} 메서드가 false 를 반환함");
                            return false;
                        }
                    }

                    // The byte array is laid out with padWidth columns, which the row offsets
                    // below depend on.
                    byte[] roiRectByteArray = MatHelper.MatToByteArray(roiMat);

                    int clippedPadLeft = Math.Max(0, padLeft);
                    int clippedPadRight = Math.Min(Width, padRight);
                    int clippedPadTop = Math.Max(0, padTop);
                    int clippedPadBottom = Math.Min(Height, padBottom);

                    int relaventWidth = clippedPadRight - clippedPadLeft;
                    int relaventHeight = clippedPadBottom - clippedPadTop;
                    // A region wholly outside the image writes nothing and still reports success.
                    if (relaventWidth <= 0 || relaventHeight <= 0)
                    {
                        return true;
                    }

                    // The loop mirrors the read loop, copying each clipped row out of the block
                    // and seeking to its row position in the file.
                    for (long r = clippedPadTop, ro = Math.Max(0, clippedPadTop - padTop); r < clippedPadBottom; r++, ro++)
                    {
                        long filePosition = BodyOffset + (r * Width + clippedPadLeft) * Channel;
                        long byteSize = relaventWidth * Channel;
                        int pro = Math.Max(0, clippedPadLeft - padLeft);
                        long oDataOffset = (ro * padWidth + pro) * Channel;
                        writer.BaseStream.Position = filePosition;
                        byte[] rowData = new byte[byteSize];
                        Array.Copy(roiRectByteArray, oDataOffset, rowData, 0, byteSize);
                        writer.Write(rowData);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"{nameof(LargeImage)}.{nameof(WriteRoiImage)}: 파일 쓰기 중 예외 발생", ex);
                    return false;
                }
                finally
                {
                    // The resized Mat is owned here and disposed; the caller's image.Mat is never
                    // disposed by this method.
                    if (hasTempMat)
                    {
                        imageMat.Dispose();
                    }
                    roiMat?.Dispose();
                    fs.Close();
                    writer.Close();
                    Monitor.Exit(Lock);
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces this object's file with a byte copy of the other image's file, overwriting it,
        /// and then reloads this object's header from that copy.
        /// </summary>
        public bool CopyFrom(LargeImage largeImage)
        {
            try
            {
                File.Copy(largeImage.Path, Path, true);
                if (!LoadHeader())
                {
                    LogHelper.Error($"{nameof(LargeImage)}.{nameof(CopyFrom)}: 복사 실패");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"{nameof(LargeImage)}.{nameof(CopyFrom)}: 예외 발생", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the lock and opens the file; the lock is released again if the file cannot be
        /// opened, so a missing or locked file does not block later calls.
        /// </summary>
        private FileStream OpenLocked()
        {
            Monitor.Enter(Lock);
            try
            {
                return new FileStream(Path, FileMode.Open);
            }
            catch
            {
                Monitor.Exit(Lock);
                throw;
            }
        }

        /// <summary>
        /// Header size: 3 × 4 bytes + 6 × 8 bytes = 60, matching the layout written by Initialize.
        /// </summary>
        private static long BodyOffset { get; } = 60;

        /// <summary>
        /// Converts a fractional pixel rectangle into integer bounds [padLeft, padRight) × [padTop,
        /// padBottom). Values within 1e-5 of an integer are snapped to it; otherwise the bounds are
        /// pulled inward (ceiling on the near side, floor on the far side). If any bound differs
        /// from plain rounding, isIntegerRect is false and the bounds are widened by pad on every
        /// side.
        /// </summary>
        private static void GetPaddedRectangle(
            double realLeft, double realTop, double realWidth, double realHeight, int pad,
            out int padLeft, out int padTop, out int padRight, out int padBottom, out int padWidth, out int padHeight, out bool isIntegerRect)
        {
            double realRight = realLeft + realWidth;
            double realBottom = realTop + realHeight;

            // These are nearest integers. They serve as on-grid candidates and as the
            // reference for isIntegerRect.
            int roundedLeft = (int)Math.Round(realLeft);
            int roundedTop = (int)Math.Round(realTop);
            int roundedRight = (int)Math.Round(realRight);
            int roundedBottom = (int)Math.Round(realBottom);
            int roundedWidth = (int)Math.Round(realWidth);
            int roundedHeight = (int)Math.Round(realHeight);

            // Left 10.3 gives ceiling 11, while 10.000001 snaps to 10.
            padLeft = Math.Abs(realLeft - roundedLeft) < 1e-5 ? roundedLeft : (int)Math.Ceiling(realLeft);
            padTop = Math.Abs(realTop - roundedTop) < 1e-5 ? roundedTop : (int)Math.Ceiling(realTop);

            // An integral width is kept exactly from padLeft, so left 10.3 with width 5 gives
            // right 16, and the rectangle is not narrowed by flooring 15.3.
            if (Math.Abs(realWidth - roundedWidth) < 1e-5)
            {
                padRight = padLeft + roundedWidth;
            }
            else
            {
                padRight = Math.Abs(realRight - roundedRight) < 1e-5 ? roundedRight : (int)Math.Floor(realRight);
            }

            if (Math.Abs(realHeight - roundedHeight) < 1e-5)
            {
                padBottom = padTop + roundedHeight;
            }
            else
            {
                padBottom = Math.Abs(realBottom - roundedBottom) < 1e-5 ? roundedBottom : (int)Math.Floor(realBottom);
            }

            // For left 10.3 and width 5, padLeft 11 differs from the rounded 10, so the rectangle
            // is non-integer; with pad 1 it becomes [10, 17), width 7. For left 10 and width 5,
            // the result stays [10, 15) with no padding.
            isIntegerRect = (padLeft == roundedLeft && padTop == roundedTop && padRight == roundedRight && padBottom == roundedBottom);
            if (!isIntegerRect)
            {
                padLeft -= pad;
                padRight += pad;
                padTop -= pad;
                padBottom += pad;
            }

            padWidth = padRight - padLeft;
            padHeight = padBottom - padTop;
        }

        #region IDisposable

        /// <summary>
        /// The class holds no unmanaged resources or open streams between calls, so disposing only
        /// sets the flag; DisposedValue makes repeated calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!DisposedValue)
            {
                if (disposing)
                {
                }

                DisposedValue = true;
            }
        }

        public void Dispose()
        {
            // 이 코드를 변경하지 마세요. 'Dispose(bool disposing)' 메서드에 정리 코드를 입력합니다.
            Dispose(disposing: true);
            // Tells the garbage collector that no finalizer needs to run for this object.
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable
    }
}
