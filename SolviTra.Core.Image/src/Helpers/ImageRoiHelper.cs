/*
 * Converts rotated regions between world and image-pixel coordinates and crops them out of images.
 * World coordinates are scaled by micrometerPerPixel relative to the image's top-left world
 * corner, and half a pixel is subtracted so that pixel centres sit on integer coordinates.
 * LocalPixelToWorld undoes exactly that conversion.
 */
using SolviTra.Core.Image.ImageManagements;
using SolviTra.Core.Infrastructure.Logging;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Image.Helpers
{
    public static class ImageRoiHelper
    {
        /// <summary>
        /// With micrometerPerPixel 2 and an image Left of 100, a centre X of 110 maps to
        /// (110-100)/2-0.5 = 4.5. The size is divided by the same scale, and the rotation passes
        /// through unchanged.
        /// </summary>
        public static DoubleRotatedRect WorldToLocalPixel(double micrometerPerPixel, DoubleRect imageBoundOnWorld, DoubleRotatedRect roiOnWorld)
        {
            return new DoubleRotatedRect(new DoublePoint((roiOnWorld.Center.X - imageBoundOnWorld.Left) / micrometerPerPixel - .5f,
                                                         (roiOnWorld.Center.Y - imageBoundOnWorld.Top) / micrometerPerPixel - .5f),
                                         new DoubleSize(roiOnWorld.Size.Width / micrometerPerPixel, roiOnWorld.Size.Height / micrometerPerPixel), roiOnWorld.Rotation);
        }

        /// <summary>
        /// Inverse of the scaled WorldToLocalPixel: pixel X 4.5 gives (4.5+0.5)*2+100 = 110.
        /// </summary>
        public static DoublePoint LocalPixelToWorld(double micrometerPerPixel, DoubleRect imageBoundOnWorld, DoublePoint pointOnLocalPixel)
        {
            return new DoublePoint((pointOnLocalPixel.X + .5) * micrometerPerPixel + imageBoundOnWorld.Left,
                                    ((pointOnLocalPixel.Y + .5) * micrometerPerPixel) + imageBoundOnWorld.Top);
        }

        /// <summary>
        /// Treats the region as already in pixel units with its origin at the image corner, so only
        /// the half-pixel centre shift is applied.
        /// </summary>
        public static DoubleRotatedRect WorldToLocalPixel(DoubleRotatedRect roiOnWorld)
        {
            return new DoubleRotatedRect(new DoublePoint(roiOnWorld.Center.X - .5, roiOnWorld.Center.Y - .5),
                                         new DoubleSize(roiOnWorld.Size.Width, roiOnWorld.Size.Height), roiOnWorld.Rotation);
        }

        public static bool GetRoiImage(IImageOperationService imageOperationService, IImage image, double micrometerPerPixel, DoubleRect imageBoundOnWorld, DoubleRotatedRect roiOnWorld, out IImage roiImage)
        {
            try
            {
                if (false == imageOperationService.CropRoi(image, WorldToLocalPixel(micrometerPerPixel, imageBoundOnWorld, roiOnWorld), true, out roiImage))
                    return false;
            }
            catch (Exception err)
            {
                // An exception from the crop is logged and returned as false with a null image. A
                // plain false from CropRoi leaves roiImage as CropRoi set it.
                roiImage = null;
                LogHelper.Fatal("ImageRoiHelper.GetRoiImage: 예외 발생", err);
                return false;
            }
            return true;
            

        }

        public static bool GetRoiImage(IImageOperationService imageOperationService, IImageOnWorld imageOnWorld, DoubleRotatedRect roiOnWorld, out IImage roiImage)
        {
            // A null image counts as failure even when ReadRoiImage reports success.
            if (false == imageOnWorld.ReadRoiImage(imageOperationService, roiOnWorld, out roiImage) || null == roiImage)
                return false;

            return true;
        }
    }
}
