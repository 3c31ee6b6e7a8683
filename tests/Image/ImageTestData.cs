/*
 * Builds small images for the image tests: a byte gradient, the same gradient as a Mat, a Mat
 * filled with one value per channel, and a unique temp file path.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using SolviTra.Core.Image.Helpers;

namespace SolviTra.Tests.Image;

/// <summary>Images the tests make themselves.</summary>
internal static class ImageTestData
{
    /// <summary>One-channel image whose pixel (x, y) is 10 * x + y.</summary>
    public static byte[] Gradient(int width, int height)
    {
        var data = new byte[width * height];
        // Row-major; the byte cast wraps for any pixel where 10 * x + y exceeds 255.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                data[y * width + x] = (byte)(10 * x + y);
        return data;
    }

    public static Mat GradientMat(int width, int height) => MatHelper.ByteArrayToMat(Gradient(width, height), width, height, 1);

    public static Mat Filled(int width, int height, int channels, params double[] value)
    {
        var mat = new Mat(height, width, DepthType.Cv8U, channels);
        // The first value must be given; channels not given, a fourth included, are set to 0.
        mat.SetTo(new Emgu.CV.Structure.MCvScalar(value[0], value.Length > 1 ? value[1] : 0, value.Length > 2 ? value[2] : 0));
        return mat;
    }

    /// <summary>
    /// Only a name is made; the file itself is not created here.
    /// </summary>
    public static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), $"solvitra-image-{Guid.NewGuid():N}{extension}");
}
