/*
 * Builds rectangles from a center point and maps points through a rotated region's frame.
 */
using System.Drawing;
using SolviTra.Core.Infrastructure.Helpers;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Infrastructure.DataStructures
{
    public static class DrawingHelper
    {
        /// <summary>
        /// Center (10,10) with size (4,6) gives a rectangle at (8,7), 4 wide and 6 high.
        /// </summary>
        public static RectangleF FromCenterSize(PointF centerPt, SizeF size)
        {
            return new RectangleF(centerPt.X - size.Width / 2, centerPt.Y - size.Height / 2, size.Width, size.Height);
        }

        /// <summary>
        /// Rotates about the region center, subtracts half the size, then adds the center. If
        /// Rotate returns (12,10) for center (10,10) and size (4,2), the result is (20,19).
        /// </summary>
        public static DoublePoint ClipToFov(DoubleRotatedRect clipRegion, DoublePoint point)
        {
            DoublePoint rotCenter = clipRegion.Center;
            DoublePoint rotatedPt = MathHelper.Rotate(point, rotCenter, clipRegion.Rotation);
            rotatedPt = new DoublePoint(rotatedPt.X - clipRegion.Size.Width / 2, rotatedPt.Y - clipRegion.Size.Height / 2);

            return new DoublePoint(rotatedPt.X + clipRegion.Center.X, rotatedPt.Y + clipRegion.Center.Y);
        }
    }
}
