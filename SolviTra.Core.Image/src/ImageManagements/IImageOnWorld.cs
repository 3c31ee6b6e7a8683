/*
 * Describes a disposable image placed by world bounds and scale, which reads rotated regions
 * through an operation service.
 */
using System;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Image.ImageManagements
{
    public interface IImageOnWorld : IDisposable
    {
        DoubleRect BoundOnWorld { get; }
        DoubleSize MicrometerPerPixel { get; }

        bool ReadRoiImage(IImageOperationService imageOperationService, DoubleRotatedRect roiOnWorld, out IImage roiImage);
    }
}
