using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using Newtonsoft.Json;
using SolviTra.Core.Image.Calibrations;
using SolviTra.Core.Image.Helpers;
using SolviTra.Core.Infrastructure.Spatials;
using Xunit;

namespace SolviTra.Tests.Image;

public class CalibrationTests
{
    /// <summary>
    /// A board of 8 x 6 squares of 20 px with a 40 px white margin: 7 x 5 inner corners, the
    /// board's centre at pixel (119.5, 99.5).
    /// </summary>
    private static Mat Chessboard()
    {
        var mat = ImageTestData.Filled(240, 200, 1, 255);
        for (int row = 0; row < 6; row++)
            for (int col = 0; col < 8; col++)
                if ((row + col) % 2 == 0)
                    CvInvoke.Rectangle(mat, new Rectangle(40 + col * 20, 40 + row * 20, 20, 20), new MCvScalar(0), -1);
        return mat;
    }

    [Fact]
    public void ComputeHomographyMatrix_MapsTheBoardOntoItsPlane()
    {
        using var board = Chessboard();

        Assert.True(HomographyHelper.ComputeHomographyMatrix(board, new Size(7, 5), 5, out var homography));
        Assert.True(HomographyHelper.Transform([new DoublePoint(119.5, 99.5), new DoublePoint(79.5, 79.5), new DoublePoint(99.5, 79.5)], homography, out var mapped));

        // The centre of the corner grid, (3 * 5, 2 * 5), whichever corner the detector starts at.
        Assert.Equal(15, mapped[0].X, 0.05);
        Assert.Equal(10, mapped[0].Y, 0.05);
        Assert.Equal(5, Math.Sqrt(Math.Pow(mapped[1].X - mapped[2].X, 2) + Math.Pow(mapped[1].Y - mapped[2].Y, 2)), 0.05);
    }

    [Fact]
    public void ComputeHomographyMatrix_FailsWithoutABoard()
    {
        using var blank = ImageTestData.Filled(240, 200, 1, 255);

        Assert.False(HomographyHelper.ComputeHomographyMatrix(blank, new Size(7, 5), 5, out var homography));
        Assert.Null(homography);
        Assert.False(HomographyHelper.Transform([new DoublePoint(1, 1)], new HomographyHelper.HomographyMatrix(), out _));
    }

    private static CameraIntrinsicMatrix Intrinsic(int distortionCount) => JsonConvert.DeserializeObject<CameraIntrinsicMatrix>(
        $"{{ Width: 640, Height: 480, FocalLengthX: 800, FocalLengthY: 820, PrincipalPointX: 320, PrincipalPointY: 240, DistortionCoefs: [{string.Join(",", new double[distortionCount])}] }}")!;

    /// <summary>
    /// Camera A sits at the origin; camera B is turned 0.1 rad about y and moved 100 along -x.
    /// Points projected into both are triangulated back to where they were.
    /// </summary>
    [Fact]
    public void TriangulatePoints_RecoversGeneratedPoints()
    {
        var a = new CameraProjectionMatrix(Intrinsic(4), 0, 0, 0, 0, 0, 0);
        var b = new CameraProjectionMatrix(Intrinsic(4), -100, 0, 0, 0, 0.1, 0);
        (double X, double Y, double Z)[] points = [(0, 0, 1000), (50, -30, 900), (-80, 40, 1200), (120, 60, 800)];
        double c = Math.Cos(0.1), s = Math.Sin(0.1);
        var pairs = points.Select(p =>
        {
            double bx = c * p.X + s * p.Z - 100, by = p.Y, bz = -s * p.X + c * p.Z;
            return (new DoublePoint(800 * p.X / p.Z + 320, 820 * p.Y / p.Z + 240), new DoublePoint(800 * bx / bz + 320, 820 * by / bz + 240));
        }).ToList();

        Assert.True(CalibrationHelper.TriangulatePoints(pairs, a, b, out var found));

        Assert.Equal(points.Length, found.Count);
        for (int i = 0; i < points.Length; i++)
        {
            Assert.Equal(points[i].X, found[i].X, 0.5);
            Assert.Equal(points[i].Y, found[i].Y, 0.5);
            Assert.Equal(points[i].Z, found[i].Z, 1.0);
        }
    }

    [Fact]
    public void UndistortPoints_NeedsFourCoefficients()
    {
        var points = new[] { new DoublePoint(400, 300) };

        Assert.True(CalibrationHelper.UndistortPoints(points, Intrinsic(4), out var undistorted));
        Assert.False(CalibrationHelper.UndistortPoints(points, Intrinsic(5), out var unchanged));

        Assert.Equal(400, undistorted[0].X, 1e-3);
        Assert.Equal(300, undistorted[0].Y, 1e-3);
        Assert.Equal(points, unchanged);
    }
}
