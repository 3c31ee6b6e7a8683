/*
 * Declares direction, manual threshold mode and projection aggregation choices for image
 * processing.
 */
using Emgu.CV.CvEnum;

namespace SolviTra.Core.Image
{
    public enum TwoWayDirection
    {
        Horizontal,
        Vertical
    }

    public enum ManualThresholdType
    {
        Fixed,
        Percent
    }

    public enum ProjectionType
    {
        Sum,
        Mean
    }

}
