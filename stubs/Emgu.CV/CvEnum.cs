// Replacement for the unserved Emgu.CV package (namespace Emgu.CV.CvEnum), written from the
// calls in this repository: only the members they name, each with OpenCV's own numeric value so
// that it casts straight to the matching OpenCvSharp4 enum.
namespace Emgu.CV.CvEnum
{
    /// <summary>Element depth of a Mat (OpenCV CV_8U ... CV_64F).</summary>
    public enum DepthType
    {
        Cv8U = 0,
        Cv8S = 1,
        Cv16U = 2,
        Cv16S = 3,
        Cv32S = 4,
        Cv32F = 5,
        Cv64F = 6
    }

    public enum ImreadModes
    {
        Unchanged = -1,
        Grayscale = 0,
        Color = 1
    }

    public enum Inter
    {
        Nearest = 0,
        Linear = 1
    }

    public enum BorderType
    {
        Constant = 0,
        Replicate = 1,
        Reflect101 = 4
    }

    /// <summary>OpenCV flip codes: Vertical turns the image upside down, Horizontal mirrors it.</summary>
    public enum FlipType
    {
        Vertical = 0,
        Horizontal = 1
    }

    public enum ColorConversion
    {
        Bgr2Bgra = 0,
        Bgra2Bgr = 1,
        Bgr2Gray = 6,
        Gray2Bgr = 8,
        Gray2Bgra = 9,
        Bgra2Gray = 10,
        Bgr2Hsv = 40,
        BayerBg2Bgr = 46,
        BayerGb2Bgr = 47,
        BayerRg2Bgr = 48,
        BayerGr2Bgr = 49,
        BayerBg2Gray = 86,
        BayerGb2Gray = 87,
        BayerRg2Gray = 88,
        BayerGr2Gray = 89
    }

    public enum RetrType
    {
        External = 0,
        Ccomp = 2
    }

    public enum ChainApproxMethod
    {
        ChainApproxNone = 1,
        ChainApproxSimple = 2
    }

    public enum ThresholdType
    {
        Binary = 0,
        Triangle = 16
    }

    public enum NormType
    {
        MinMax = 32
    }

    /// <summary>Structuring element shape (OpenCV MORPH_RECT = 0, MORPH_CROSS = 1, MORPH_ELLIPSE = 2); no member is named by the callers.</summary>
    public enum ElementShape
    {
    }

    /// <summary>Morphology operation (OpenCV MORPH_ERODE = 0 ... MORPH_HITMISS = 7); no member is named by the callers.</summary>
    public enum MorphOp
    {
    }

    public enum LineType
    {
        EightConnected = 8,
        AntiAlias = 16
    }

    public enum CalibCbType
    {
        Default = 0
    }

    /// <summary>Default (0) is the plain least-squares fit over all points.</summary>
    public enum RobustEstimationAlgorithm
    {
        Default = 0
    }
}
