using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SolviTra.Core.Image;

namespace SolviTra.Avalonia.Infrastructure.Common.Helpers;

public static class BitmapHelper
{
    /// <summary>
    /// Copies the image's display form (BGRA) into a new Avalonia bitmap.
    /// </summary>
    public static bool ImageToBitmap(IImage image, out Bitmap bitmap)
    {
        using var displayMat = image.DisplayMat;
        bitmap = new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Unpremul, displayMat.DataPointer,
            new PixelSize(displayMat.Width, displayMat.Height), new Vector(96, 96), displayMat.Step);
        return true;
    }
}
