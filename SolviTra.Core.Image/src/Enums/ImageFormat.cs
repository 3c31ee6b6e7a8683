/*
 * Lists the file encodings Bmp, Png, JpgLossless and Jpg.
 */
namespace SolviTra.Core.Image.Enums
{
    public enum ImageFormat
    {
        Bmp,
        Png,
        JpgLossless,
        Jpg
    }
}
