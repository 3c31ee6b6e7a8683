/*
 * Unit tests of CVImageOperationService and CVImage on Emgu CV mats, with no app started.
 * ImageTestData supplies filled and gradient mats and temporary file paths. The tests cover
 * reading a file back, copying of pixels on create, rejecting mats that are not 8-bit, the row
 * stride of child images, base64 of 16-bit data and colour conversion.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using SolviTra.Core.Image;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Image.OpenCV;
using Xunit;

namespace SolviTra.Tests.Image;

public class CVImageTests
{
    private readonly CVImageOperationService _service = new();

    [Fact]
    public void Create_FromFile_ReadsThePixelsBack()
    {
        string path = ImageTestData.TempFile(".png");
        using (var mat = ImageTestData.Filled(6, 4, 3, 10, 20, 30))
        {
            // A thickness of -1 fills the 1 by 1 rectangle, so one corner pixel turns black and
            // the read-back can tell pixels apart.
            CvInvoke.Rectangle(mat, new Rectangle(0, 0, 1, 1), new Emgu.CV.Structure.MCvScalar(0), -1);
            mat.Save(path);
        }
        try
        {
            using IImage image = _service.Create(path);

            Assert.Equal((6, 4, 3), (image.Width, image.Height, image.NumberOfChannels));
            Assert.Equal(new byte[] { 10, 20, 30 }, image.Mat.GetValue(3, 5));
            Assert.Equal(new byte[] { 0, 0, 0 }, image.Mat.GetValue(0, 0));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Create_FromMatAndBytes_CopiesThePixels()
    {
        using var source = ImageTestData.GradientMat(5, 3);
        using IImage fromMat = _service.Create(source);
        // Clearing the source after create, and changing bytes[7], must leave both images as they
        // were, which shows the pixels were copied.
        source.SetTo(new Emgu.CV.Structure.MCvScalar(0));
        byte[] bytes = ImageTestData.Gradient(5, 3);
        using IImage fromBytes = _service.Create(5, 3, 1, bytes);
        bytes[7] = 0;

        Assert.Equal(ImageTestData.Gradient(5, 3), fromMat.Mat.MatToByteArray());
        Assert.Equal(ImageTestData.Gradient(5, 3), fromBytes.Mat.MatToByteArray());
    }

    [Fact]
    public void Create_RejectsMatsThatAreNot8Bit()
    {
        using var mat = new Mat(2, 2, DepthType.Cv32F, 1);

        Assert.ThrowsAny<Exception>(() => _service.Create(mat));
        // Load returns null rather than throwing for a path where no image was saved.
        Assert.Null(_service.Load(ImageTestData.TempFile(".png")));
    }

    [Fact]
    public void Pitch_IsTheRowStrideOfTheSharedPixels()
    {
        using var image = new CVImage(10, 4, 3);
        using var child = image.GetChild(new Rectangle(2, 1, 4, 2));

        // 10 pixels by 3 channels give 30 bytes a row. The 4-pixel-wide child shares the parent's
        // rows, so its stride is also 30 and not 12.
        Assert.Equal(30, image.Pitch);
        Assert.Equal(30, child.Pitch);
    }

    [Fact]
    public void ToBase64String_TakesEveryByteOf16BitPixels()
    {
        var mat = new Mat(1, 2, DepthType.Cv16U, 1);
        mat.SetTo(new Emgu.CV.Structure.MCvScalar(258));
        using var image = new CVImage(mat);

        // 258 is 0x0102, stored low byte first on a little-endian machine as 2, 1. Two pixels give
        // 2, 1, 2, 1.
        Assert.Equal(Convert.ToBase64String(new byte[] { 2, 1, 2, 1 }), image.ToBase64String());
    }

    [Fact]
    public void ConvertColor_ChangesTheChannelCount()
    {
        using var image = new CVImage(ImageTestData.Filled(3, 2, 3, 0, 0, 255));

        Assert.True(image.ConvertColor(SolviTra.Core.Image.Enum.ColorFormat.Gray, out IImage gray));
        Assert.Equal(1, gray.NumberOfChannels);
        // Pure red in BGR order gives gray 0.299 × 255 ≈ 76.
        Assert.Equal(new byte[] { 76 }, gray.Mat.GetValue(1, 2));
        // The source image's display form carries 4 channels.
        Assert.Equal(4, image.DisplayMat.NumberOfChannels);
    }
}
