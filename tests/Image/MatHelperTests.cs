/*
 * Checks MatHelper's image operations on small made images against hand-worked pixels: colour
 * conversion, aspect-keeping resize with padding, shift and turn, component labelling, crops that
 * fill outside the source with zeros, polygon and perspective warps, 8-bit normalisation, typed
 * pixel writes and Bayer demosaicing into caller buffers. GetValue takes row then column and
 * returns the channel bytes of one pixel.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using SolviTra.Core.Image.Enum;
using SolviTra.Core.Image.Helpers;
using Xunit;

namespace SolviTra.Tests.Image;

public class MatHelperTests
{
    [Fact]
    public void ConvertColor_MapsBetweenGrayBgrAndBgra()
    {
        using var gray = ImageTestData.GradientMat(4, 3);

        using var bgr = gray.ConvertColor(ColorFormat.BGR);
        using var bgra = gray.ConvertColor(ColorFormat.BGRA);
        using var back = ImageTestData.Filled(2, 2, 3, 0, 0, 255).ConvertColor(ColorFormat.Gray);

        // (2, 3) is row 2, column 3 of the gradient: 10 * 3 + 2 = 32, copied to each colour
        // channel.
        Assert.Equal(new byte[] { 32, 32, 32 }, bgr.GetValue(2, 3));
        Assert.Equal(new byte[] { 32, 32, 32, 255 }, bgra.GetValue(2, 3));
        // Pure red (B 0, G 0, R 255) gives gray 0.299 * 255 = 76.2, stored as 76.
        Assert.Equal(new byte[] { 76 }, back.GetValue(1, 1));
    }

    [Fact]
    public void PaddingAndResize_KeepsTheAspectRatioAndCentres()
    {
        using var src = ImageTestData.Filled(400, 200, 1, 100);

        // 400 x 200 scaled by 0.75 to fit 300 wide is 300 x 150, centred with 75 padded rows above
        // and below.
        using var result = src.PaddingAndResize(300, 300, true);

        Assert.Equal(new Size(300, 300), result.Size);
        // Row 74 is the last top padding row and row 75 the first image row; rows 224 and 225 mark
        // the bottom edge the same way.
        Assert.Equal(0, result.GetValue(74, 150)[0]);
        Assert.Equal(100, result.GetValue(75, 150)[0]);
        Assert.Equal(100, result.GetValue(224, 0)[0]);
        Assert.Equal(0, result.GetValue(225, 150)[0]);
    }

    [Fact]
    public void Transform_ShiftsAndTurnsAboutTheCentre()
    {
        using var mat = ImageTestData.GradientMat(10, 8);

        using var shifted = MatHelper.Transform(mat, 2, 1, 0, false);
        using var turned = MatHelper.Transform(mat, 0, 0, 180, false);

        // Shift by (2, 1): output column 4, row 3 takes source (2, 2), value 22; row 0 has no
        // source and stays 0.
        Assert.Equal(22, shifted.GetValue(3, 4)[0]);
        Assert.Equal(0, shifted.GetValue(0, 1)[0]);
        // A 180° turn about the centre (4.5, 3.5) sends source (9, 7), value 97, to (0, 0).
        Assert.Equal(97, turned.GetValue(0, 0)[0]);
    }

    [Fact]
    public void Labeling_FindsADrawnRectangle()
    {
        using var image = ImageTestData.Filled(64, 64, 1, 0);
        CvInvoke.Rectangle(image, new Rectangle(10, 20, 20, 15), new MCvScalar(255), -1);

        // The same image is labelled with size arguments of 5 and of 20; only the first must keep
        // the 20 x 15 rectangle.
        var rects = MatHelper.Labeling(image, 5, 5, out List<Mat> labeled, out var contours);
        var none = MatHelper.Labeling(image, 20, 20, out List<Mat> _, out var _);

        var rect = Assert.Single(rects);
        Assert.Equal(1, contours.Size);
        // The rectangle's pixels run from x 10 to 29 and y 20 to 34, so the fitted rectangle is
        // centred at (19.5, 27) and spans 19 x 14.
        Assert.Equal(19.5f, rect.Center.X, 0.01f);
        Assert.Equal(27f, rect.Center.Y, 0.01f);
        Assert.Equal(19f * 14f, rect.Size.Width * rect.Size.Height, 0.01f);
        // In the label image the background reads 1 and the rectangle 2.
        Assert.Equal(2, labeled[0].GetValue(27, 19)[0]);
        Assert.Equal(1, labeled[0].GetValue(0, 0)[0]);
        Assert.Empty(none);
    }

    [Fact]
    public void CropRoi_PadsWhatLiesOutsideWithZeros()
    {
        using var mat = ImageTestData.GradientMat(10, 8);

        // The rectangle covers x -2 to 1 and y 6 to 9, so only its top-right 2 x 2 lies on the 10
        // x 8 source.
        Assert.True(MatHelper.CropRoi(mat, new Rectangle(-2, 6, 4, 4), out Mat cropped));

        Assert.Equal(new Size(4, 4), cropped.Size);
        // Crop column 1, row 0 is source x -1 and reads 0; column 2, row 0 is source (0, 6) = 6;
        // column 3, row 1 is (1, 7) = 17; row 2 is source y 8, past the last row.
        Assert.Equal(0, cropped.GetValue(0, 1)[0]);
        Assert.Equal(6, cropped.GetValue(0, 2)[0]);
        Assert.Equal(17, cropped.GetValue(1, 3)[0]);
        Assert.Equal(0, cropped.GetValue(2, 3)[0]);
        // A zero-width rectangle is refused, while one wholly outside the source still succeeds
        // and gives all zeros.
        Assert.False(MatHelper.CropRoi(mat, new Rectangle(0, 0, 0, 3), out _));
        Assert.True(MatHelper.CropRoi(mat, new Rectangle(40, 40, 64, 64), out Mat outside));
        Assert.True(MatHelper.CropRoi(mat, new RotatedRect(new PointF(80, 80), new SizeF(64, 64), 0), true, out Mat turnedOutside));
        Assert.Equal(new byte[64 * 64], outside.MatToByteArray());
        Assert.Equal(new byte[64 * 64], turnedOutside.MatToByteArray());
    }

    [Fact]
    public void CropRoi_SamplesBetweenPixelsAtFractionalPositions()
    {
        using var mat = ImageTestData.GradientMat(10, 8);

        Assert.True(MatHelper.CropRoi(mat, new RotatedRect(new PointF(4.25f, 3f), new SizeF(4, 2), 0), true, out Mat cropped));
        Assert.True(MatHelper.CropRoi(mat, new RotatedRect(new PointF(5f, 4f), new SizeF(4, 2), 90), true, out Mat turned));

        // Pixel i of the upright crop samples the source at x = 2.25 + i, y = 2 + j; the turned
        // crop runs down the source's columns 5 and 4.
        Assert.Equal(new byte[] { 25, 35, 45, 55, 26, 36, 46, 56 }, cropped.MatToByteArray());
        Assert.Equal(new byte[] { 52, 53, 54, 55, 42, 43, 44, 45 }, turned.MatToByteArray());
    }

    /// <summary>A four-channel polygon crop keeps every channel, alpha included, inside the polygon.</summary>
    [Fact]
    public void CropRoi_PolygonKeepsAllFourChannels()
    {
        using var mat = new Mat(6, 6, DepthType.Cv8U, 4);
        mat.SetTo(new MCvScalar(10, 20, 30, 40));

        using var cropped = MatHelper.CropRoi(mat, new List<Point> { new(1, 1), new(4, 1), new(4, 4), new(1, 4) });

        Assert.Equal(new byte[] { 10, 20, 30, 40 }, cropped.GetValue(1, 1));
    }

    /// <summary>image2 shows the scene shifted by (3, 1), so its block at (8, 6) lands at (5, 5) of image1.</summary>
    [Fact]
    public void PerspectiveTransform_MapsImage2OntoImage1()
    {
        using var image1 = ImageTestData.Filled(20, 20, 1, 0);
        using var image2 = ImageTestData.Filled(20, 20, 1, 0);
        CvInvoke.Rectangle(image2, new Rectangle(8, 6, 2, 2), new MCvScalar(255), -1);
        PointF[] points1 = [new(2, 2), new(12, 2), new(12, 12), new(2, 12)];
        // Each image2 point is its image1 point moved by (3, 1), so the mapping is a plain
        // translation.
        PointF[] points2 = points1.Select(p => new PointF(p.X + 3, p.Y + 1)).ToArray();

        using var warped = MatHelper.PerspectiveTransform(image1, image2, points1, points2);

        // The block covering (8, 6) to (9, 7) in image2 moves back by (3, 1) to (5, 5) to (6, 6).
        Assert.Equal(255, warped.GetValue(5, 5)[0]);
    }

    [Fact]
    public void NormalizeAndEqualizeHist_GiveTheRequested8BitOutputForFloatImages()
    {
        using var ramp = MatHelper.FloatArrayToMat([0f, 1f, 2f, 4f], 2, 2, 1);
        using var flat = MatHelper.FloatArrayToMat([3f, 3f, 3f, 3f], 2, 2, 1);

        // Min-max scaling of 0..4 onto 0..255: 1 gives 63.75 and 2 gives 127.5, rounded to 64 and
        // 128.
        using var normalized = MatHelper.Normalize(ramp);
        using var equalized = MatHelper.EqualizeHist(flat);

        Assert.Equal(DepthType.Cv8U, normalized.Depth);
        Assert.Equal(new byte[] { 0, 64, 128, 255 }, normalized.MatToByteArray());
        // A flat float image equalises to all zeros in 8 bits.
        Assert.Equal(new byte[4], equalized.MatToByteArray());
    }

    [Fact]
    public void SetValue_WritesAValueOfTheMatDepth()
    {
        using var bytes = Mat.Zeros(2, 3, DepthType.Cv8U, 1);
        using var words = Mat.Zeros(2, 3, DepthType.Cv16U, 1);
        using var signed = Mat.Zeros(2, 3, DepthType.Cv8S, 1);

        bytes.SetValue(1, 2, (byte)7);
        words.SetValue(1, 2, (ushort)500);
        signed.SetValue(1, 2, (sbyte)-3);

        Assert.Equal(7, bytes.GetValue(1, 2)[0]);
        // The 16-bit and signed 8-bit values are read through GetData as typed 2D arrays, since
        // GetValue returns bytes.
        Assert.Equal((ushort)500, ((ushort[,])words.GetData())[1, 2]);
        Assert.Equal((sbyte)-3, ((sbyte[,])signed.GetData())[1, 2]);
    }

    /// <summary>
    /// An RGGB mosaic of one colour (B 50, G 100, R 200): the gray branch must give the gray of
    /// the colour branch's result.
    /// </summary>
    [Fact]
    public void BayerFilter_GrayAndColourAgree()
    {
        const int w = 12, h = 10;
        var raw = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                raw[y * w + x] = (byte)((y % 2, x % 2) switch { (0, 0) => 200, (1, 1) => 50, _ => 100 });
        var gray = new byte[w * h];
        var bgr = new byte[w * h * 3];
        // Pinned so the address passed to BayerFilter stays valid until Free.
        var handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
        try
        {
            Assert.True(MatHelper.BayerFilter(handle.AddrOfPinnedObject(), w, h, BayerType.RG, 1, gray, out _));
            Assert.True(MatHelper.BayerFilter(handle.AddrOfPinnedObject(), w, h, BayerType.RG, 3, bgr, out _));
        }
        finally
        {
            handle.Free();
        }

        int centre = 5 * w + 6;
        // Pixel (6, 5) lies away from the border; the colour output is in B, G, R order.
        Assert.Equal(new byte[] { 50, 100, 200 }, bgr[(centre * 3)..(centre * 3 + 3)]);
        // Gray of (B 50, G 100, R 200) is 0.114 * 50 + 0.587 * 100 + 0.299 * 200 ≈ 124.2; the
        // range allows for rounding.
        Assert.InRange(gray[centre], 122, 126);

        // A second frame of the same size in another buffer is the one read.
        var next = Enumerable.Repeat((byte)7, w * h).ToArray();
        handle = GCHandle.Alloc(next, GCHandleType.Pinned);
        try
        {
            // With BayerType.None the one-channel output is the raw bytes unchanged.
            Assert.True(MatHelper.BayerFilter(handle.AddrOfPinnedObject(), w, h, BayerType.None, 1, gray, out _));
        }
        finally
        {
            handle.Free();
        }
        Assert.Equal(next, gray);
    }
}
