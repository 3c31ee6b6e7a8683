/*
 * Checks the two world-placed image kinds against the 12 x 8 gradient: a LargeImage that keeps its
 * pixels in a file behind a header and reads or writes regions by world rectangle, and a
 * LocalImage that holds its pixels in memory. Each LargeImage test takes a fresh temp path, lets
 * Initialize write the file, needs LoadHeader before any region read, and deletes the file in
 * finally. World positions are micrometres; a pixel is found by subtracting the image's origin and
 * dividing by 10.
 */
using SolviTra.Core.Image;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Image.ImageManagements;
using SolviTra.Core.Image.OpenCV;
using SolviTra.Core.Infrastructure.Spatials;
using Xunit;

namespace SolviTra.Tests.Image;

/// <summary>Images laid on a world plane of 10 µm per pixel, with pixel (x, y) = 10 * x + y.</summary>
public class ImageOnWorldTests
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own service.
    /// </summary>
    private readonly CVImageOperationService _service = new();

    [Fact]
    public void LargeImage_ReadsARegionOfTheFile()
    {
        using var large = new LargeImage { Path = ImageTestData.TempFile(".li") };
        try
        {
            // Origin (100, 200) and 120 x 80 µm at 10 µm per pixel give 12 x 8 pixels, the size of
            // the gradient passed in.
            Assert.True(large.Initialize(new DoubleRect(100, 200, 120, 80), 10, 1, ImageTestData.Gradient(12, 8)));
            Assert.True(large.LoadHeader());

            // Worked: x (120 - 100) / 10 = 2, y (210 - 200) / 10 = 1, and 40 x 20 µm is 4 x 2
            // pixels, so the bytes are columns 2 to 5 of row 1 and then of row 2.
            Assert.True(large.ReadRoiImage(_service, new DoubleRect(120, 210, 40, 20), out IImage? roi));

            Assert.Equal((4, 2), (roi!.Width, roi.Height));
            Assert.Equal(new byte[] { 21, 31, 41, 51, 22, 32, 42, 52 }, roi.Mat.MatToByteArray());
        }
        finally
        {
            File.Delete(large.Path);
        }
    }

    [Fact]
    public void LargeImage_RefusesReadsUntilAHeaderIsLoaded()
    {
        using var large = new LargeImage { Path = ImageTestData.TempFile(".li") };
        try
        {
            // Nothing has been written at the path yet, so there is no header to load.
            Assert.False(large.LoadHeader());
            // Width, height and channel only: the rest of the header is missing.
            File.WriteAllBytes(large.Path, [4, 0, 0, 0, 4, 0, 0, 0, 1, 0, 0, 0]);

            Assert.False(large.LoadHeader());
            // The failed load leaves the image unloaded, and that is what refuses the read below.
            Assert.False(large.IsLoaded);
            Assert.False(large.ReadRoiImage(_service, new DoubleRect(0, 0, 1, 1), out _));
        }
        finally
        {
            File.Delete(large.Path);
        }
    }

    [Fact]
    public void LargeImage_FailsToReadRowsBeyondATruncatedFile()
    {
        using var large = new LargeImage { Path = ImageTestData.TempFile(".li") };
        try
        {
            Assert.True(large.Initialize(new DoubleRect(100, 200, 120, 80), 10, 1, ImageTestData.Gradient(12, 8)));
            Assert.True(large.LoadHeader());
            // The header and four of the eight rows.
            using (var fs = new FileStream(large.Path, FileMode.Open))
                fs.SetLength(60 + 4 * 12);

            // The rectangle spans pixel rows 1 to 6, past the four rows left after the 60-byte
            // header, so the read must fail.
            Assert.False(large.ReadRoiImage(_service, new DoubleRect(120, 210, 40, 60), out _));
            // The same rows given by corners (120, 210) and (160, 270) with no rotation; the
            // rotated-rectangle read must fail too.
            Assert.False(large.ReadRoiImage(_service, new DoubleRotatedRect(120, 210, 160, 270, 0), out _));
        }
        finally
        {
            File.Delete(large.Path);
        }
    }

    /// <summary>Each call fails while another handle holds the file, and leaves the lock free for the next call on another thread.</summary>
    [Fact]
    public void LargeImage_ReleasesItsLockWhenTheFileCannotBeOpened()
    {
        using var large = new LargeImage { Path = ImageTestData.TempFile(".li") };
        try
        {
            Assert.True(large.Initialize(new DoubleRect(0, 0, 40, 40), 10, 1));
            Assert.True(large.LoadHeader());
            using IImage patch = _service.CreateZeros(2, 2, 1);
            using (new FileStream(large.Path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.ThrowsAny<IOException>(() => large.LoadHeader());
                Assert.ThrowsAny<IOException>(() => large.ReadRoiImage(_service, new DoubleRect(0, 0, 20, 20), out _));
                Assert.ThrowsAny<IOException>(() => large.ReadRoiImage(_service, new DoubleRotatedRect(0, 0, 20, 20, 0), out _));
                Assert.ThrowsAny<IOException>(() => large.WriteRoiImage(new DoubleRect(0, 0, 20, 20), patch));
            }

            // Run on another thread so that a lock left held by the failed calls would block it
            // and the 10 s wait would time out.
            Assert.True(Task.Run(large.LoadHeader).Wait(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            File.Delete(large.Path);
        }
    }

    /// <summary>The read is resampled for display, so each value is checked to within a pixel's step.</summary>
    [Fact]
    public void LocalImage_ReadsARegionOfItsImage()
    {
        using var local = new LocalImage(_service.Create(ImageTestData.GradientMat(12, 8)), new DoubleRect(100, 200, 120, 80), new DoubleSize(10, 10));

        Assert.True(local.ReadRoiImage(_service, new DoubleRotatedRect(120, 210, 160, 230, 0), out IImage? roi));

        Assert.Equal((4, 2), (roi!.Width, roi.Height));
        byte[] expected = [21, 31, 41, 51, 22, 32, 42, 52];
        // The ±9 bound stays under the step of 10 between neighbouring columns, so a read shifted
        // by one column fails.
        Assert.All(roi.Mat.MatToByteArray().Zip(expected), p => Assert.InRange(p.First, p.Second - 9, p.Second + 9));
    }

    /// <summary>
    /// A 4 x 4 patch of 200 written 10.25 pixels in on a black image: the written weight per column
    /// must centre on the patch, at 10.25 + 1.5.
    /// </summary>
    [Fact]
    public void LocalImage_WritesAtAFractionalOffset()
    {
        IImage image = _service.CreateZeros(24, 24, 1);
        using var local = new LocalImage(image, new DoubleRect(0, 0, 240, 240), new DoubleSize(10, 10));
        using IImage patch = _service.Create(4, 4, 1, Enumerable.Repeat((byte)200, 16).ToArray());
        patch.MicrometerPerPixel = 10;

        // 102.5 µm at 10 µm per pixel is pixel 10.25, so the patch covers columns and rows 10.25
        // to 14.25.
        Assert.True(local.WriteRoiImage(_service, patch, new DoublePoint(102.5, 102.5)));

        // Row 12 lies wholly inside the patch's rows; the slice is its 24 bytes.
        byte[] values = image.Mat.MatToByteArray()[(12 * 24)..(13 * 24)];
        // Column centroid: the sum of column index times value over the sum of values.
        double centre = values.Select((v, x) => v * (double)x).Sum() / values.Sum(v => (double)v);
        Assert.Equal(11.75, centre, 0.05);
        // Column 12 is fully covered, so it takes the full 200.
        Assert.Equal(200, values[12]);
    }

    [Fact]
    public void LocalImage_RejectsAPatchOfAnotherScaleOrChannelCount()
    {
        using var local = new LocalImage(_service.CreateZeros(8, 8, 1), new DoubleRect(0, 0, 80, 80), new DoubleSize(10, 10));
        using IImage patch = _service.CreateZeros(2, 2, 1);
        using IImage colour = _service.CreateZeros(2, 2, 3);
        colour.MicrometerPerPixel = 10;

        // This patch's MicrometerPerPixel was never set to the image's 10, so it is refused.
        Assert.False(local.WriteRoiImage(_service, patch, new DoublePoint(10, 10)));
        // Right scale, but three channels against the image's one.
        Assert.False(local.WriteRoiImage(_service, colour, new DoublePoint(10, 10)));
    }
}
