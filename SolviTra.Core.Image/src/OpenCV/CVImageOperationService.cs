/*
 * Implements the image service on Emgu CV, where every image is a CVImage wrapping a Mat. The
 * raw-memory factories wrap caller memory in an 8-bit Mat and pass it to the Mat overload of
 * Create, which rejects any other depth by logging and throwing. Save and Resize also throw when
 * given an image that is not a CVImage, while the crop and copy methods log and return false
 * instead. Cropping and copying are delegated to MatHelper, and crop results are wrapped in new
 * CVImage instances.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;

using System.Drawing;
using System.Runtime.InteropServices;

using SolviTra.Core.Image.Enums;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Image.OpenCV;

public class CVImageOperationService : IImageOperationService
{
    #region Constructors

    public CVImageOperationService()
    {

    }

    #endregion

    #region IImageOperationService 구현

    public IImage Create()
    {
        return new CVImage();
    }

    public IImage Create(int width, int height, int numberOfChannels, IntPtr dataPtr)
    {
        // The Mat wraps dataPtr without copying and assumes tightly packed rows, with a stride of
        // width * numberOfChannels bytes; for example, 640 pixels with 3 channels gives 1920 bytes
        // per row.
        Emgu.CV.Mat mat = new(new Size(width, height), DepthType.Cv8U, numberOfChannels, dataPtr, width * numberOfChannels);
        return Create(mat, false);
    }

    public IImage Create(int width, int height, int numberOfChannels, byte[] bytes, bool isPacked = false)
    {
        // Pinning stops the garbage collector from moving the array while the Mat points into it;
        // bytes must hold at least width * height * numberOfChannels values.
        GCHandle gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        IntPtr ptr = gch.AddrOfPinnedObject();

        Emgu.CV.Mat mat = new(new Size(width, height), DepthType.Cv8U, numberOfChannels, ptr, width * numberOfChannels);

        // Create copies the pixels, so the array is released only after that copy is made.
        IImage image = Create(mat);
        gch.Free();

        return image;
    }

    public IImage Create(Emgu.CV.Mat mat, bool isPacked = false)
    {
        // Only 8-bit unsigned depth is accepted, and the error is logged as fatal before it is
        // thrown, so it reaches the log even if a caller catches it.
        if (mat.Depth != DepthType.Cv8U)
        {
            string error = $"mat의 깊이 타입이 {DepthType.Cv8U}가 아님. 실제 깊이 타입: {mat.Depth}";
            Exception e = new Exception(error);
            LogHelper.Fatal(error, e);
            throw e;
        }

        return new CVImage(mat, true);
    }

    public IImage Create(string path)
    {
        return new CVImage(path);
    }

    public IImage CreateZeros(int width, int height, int numberOfChannels)
    {
        // Mat.Zeros takes rows before columns, which is why height is passed ahead of width.
        return new CVImage(Emgu.CV.Mat.Zeros(height, width, DepthType.Cv8U, numberOfChannels), false);
    }

    public IImage? Load(string imagePath)
    {
        // A missing file produces null rather than an exception, so callers must check the result.
        if (!File.Exists(imagePath))
            return null;

        // 이미지 읽기 (unchanged channels)
        Emgu.CV.Mat imageMat = new Emgu.CV.Mat(imagePath, ImreadModes.Unchanged);

        // The Mat was read in Unchanged mode, which keeps the file's own channel layout, including
        // any alpha channel, instead of converting it to three-channel colour.
        return new CVImage(imageMat, false);
    }

    public void Save(string imagePath, IImage image)
    {
        // The exact type comparison also rejects subclasses of CVImage, unlike the `is` checks in
        // CropRoi and CopyRoi.
        if (image.GetType() != typeof(CVImage))
        {
            string error = $"CVImage 타입 대신 {image.GetType().Name} 타입 이미지가 전달됨";
            Exception e = new Exception(error);
            LogHelper.Fatal(error, e);
            throw e;
        }
        CVImage cvImage = (CVImage)image;

        // Imwrite chooses the file format from the extension of imagePath.
        CvInvoke.Imwrite(imagePath, cvImage.Mat);
    }

    public IImage Resize(IImage source, System.Drawing.Size size, Interpolation interpolation)
    {
        if (source.GetType() != typeof(CVImage))
        {
            string error = $"CVImage 타입 대신 {source.GetType().Name} 타입 이미지가 전달됨";
            Exception e = new Exception(error);
            LogHelper.Fatal(error, e);
            throw e;
        }
        CVImage cvSource = (CVImage)source;
        CVImage cvResized = new();

        // Interpolation values other than Nearest all map to bilinear. Zero scale factors
        // make OpenCV use the given size as the output size.
        CvInvoke.Resize(cvSource.Mat, cvResized.Mat, size, 0, 0, interpolation == Interpolation.Nearest ? Emgu.CV.CvEnum.Inter.Nearest : Emgu.CV.CvEnum.Inter.Linear);

        return cvResized;
    }

    public bool CropRoi(IImage source, Rectangle roi, bool interpolation, out IImage croppedImage)
    {
        // The out parameter must be assigned on every path; it stays null whenever false is
        // returned, so callers should test the result first.
        croppedImage = default!;

        // Check type
        if (source is not CVImage)
        {
            LogHelper.Fatal($"{nameof(CVImageOperationService)}.{nameof(CropRoi)}: {nameof(CVImage)} 타입 대신 {source.GetType().Name} 타입 이미지가 전달됨.");
            return false;
        }

        CVImage cvSource = (CVImage)source;

        if (!MatHelper.CropRoi(cvSource.Mat, roi, out Emgu.CV.Mat matCroppedImage))
            return false;
        // A null Mat is treated as failure even when MatHelper reported success.
        if (matCroppedImage is null)
            return false;

        croppedImage = new CVImage(matCroppedImage, false);

        return true;
    }

    public bool CropRoi(IImage source, DoubleRotatedRect roi, bool interpolation, out IImage croppedImage)
    {
        croppedImage = default!;

        // Check type
        if (source is not CVImage)
        {
            LogHelper.Fatal($"{nameof(CVImageOperationService)}.{nameof(CropRoi)}: {nameof(CVImage)} 타입 대신 {source.GetType().Name} 타입 이미지가 전달됨.");
            return false;
        }

        CVImage cvSource = (CVImage)source;
        // Emgu expects the angle in degrees, so the radian-based rectangle is converted before the
        // crop.
        Emgu.CV.Structure.RotatedRect rect = IImageOperationService.DoubleRotatedRectToRotatedRect(roi);

        if (!MatHelper.CropRoi(cvSource.Mat, rect, interpolation, out Emgu.CV.Mat matCroppedImage))
            return false;
        if (matCroppedImage is null)
            return false;

        croppedImage = new CVImage(matCroppedImage, false);

        return true;
    }

    public bool CopyRoi(IImage originImage, IImage roiImage, Point roiOffset)
    {
        if (originImage is not CVImage)
        {
            LogHelper.Fatal($"{nameof(CVImageOperationService)}.{nameof(CopyRoi)}: {nameof(CVImage)} 타입 대신 {originImage.GetType().Name} 타입 이미지가 전달됨.");
            return false;
        }

        CVImage cvOriginImage = (CVImage)originImage;

        // The pattern test both checks the type and binds cvRoiImage, so no separate cast is
        // needed.
        if (roiImage is not CVImage cvRoiImage)
        {
            LogHelper.Fatal($"{nameof(CVImageOperationService)}.{nameof(CopyRoi)}: {nameof(CVImage)} 타입 대신 {roiImage.GetType().Name} 타입 이미지가 전달됨.");
            return false;
        }

        // Once both images are known to be CVImage, the outcome rests entirely on
        // MatHelper.CopyRoi, whose result is returned unchanged.
        return MatHelper.CopyRoi(cvOriginImage.Mat, cvRoiImage.Mat, roiOffset);
    }
    #endregion
}
