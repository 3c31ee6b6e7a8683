/*
 * Each Mat row is copied from DataPointer at its Step stride into a managed buffer and widened to
 * four bytes per pixel. It is then copied into the locked bitmap at its RowBytes stride, so row
 * padding on either side is skipped.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Emgu.CV;

namespace SolviTra.Avalonia.VisualTree.Controls
{
    /// <summary>
    /// Copies an 8-bit gray, BGR or BGRA Mat into a BGRA bitmap, optionally with inverted colours.
    /// </summary>
    internal static class MatBitmap
    {
        public static WriteableBitmap ToBitmap(Mat mat, bool invert)
        {
            int width = mat.Width, height = mat.Height, channels = mat.NumberOfChannels;
            var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
            var source = new byte[width * channels];
            var row = new byte[width * 4];
            // XOR with 255 gives 255 minus the byte (40 becomes 215); XOR with 0 leaves it
            // unchanged.
            byte flip = invert ? (byte)255 : (byte)0;

            using var buffer = bitmap.Lock();
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(mat.DataPointer + y * (nint)mat.Step, source, 0, source.Length);
                for (int x = 0, s = 0, d = 0; x < width; x++, s += channels, d += 4)
                {
                    row[d] = (byte)(source[s] ^ flip);
                    // With fewer than three channels the first byte of the pixel fills blue, green
                    // and red alike.
                    row[d + 1] = (byte)(source[channels >= 3 ? s + 1 : s] ^ flip);
                    row[d + 2] = (byte)(source[channels >= 3 ? s + 2 : s] ^ flip);
                    // Alpha is not inverted, and is opaque 255 when the Mat has no fourth channel.
                    row[d + 3] = channels == 4 ? source[s + 3] : (byte)255;
                }
                Marshal.Copy(row, 0, buffer.Address + y * buffer.RowBytes, row.Length);
            }

            return bitmap;
        }
    }
}
