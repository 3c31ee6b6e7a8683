using System.Drawing;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Infrastructure.Helpers
{
    public static class MathHelper
    {
        public static double DegToRad(double degree) => degree * Math.PI / 180.0;

        /// <summary>
        /// Rotates point about center by angle in radians.
        /// </summary>
        public static DoublePoint Rotate(DoublePoint point, DoublePoint center, double angle)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            double dx = point.X - center.X, dy = point.Y - center.Y;
            return new DoublePoint(center.X + cos * dx - sin * dy, center.Y + sin * dx + cos * dy);
        }

        public static double GetLength(DoublePoint point1, DoublePoint point2) =>
            Math.Sqrt((point1.X - point2.X) * (point1.X - point2.X) + (point1.Y - point2.Y) * (point1.Y - point2.Y));

        public static Point RountPoint(double x, double y) => new Point((int)Math.Round(x), (int)Math.Round(y));

        public static Size RoundSize(double width, double height) => new Size((int)Math.Round(width), (int)Math.Round(height));

        /// <summary>
        /// Rounds value to the nearest multiple of divisor (at least divisor), going one step up
        /// when rounding down would lose more than 10 %: 30 with divisor 8 gives 32, 36 gives 40.
        /// </summary>
        public static long MakeDivisible(double value, long divisor)
        {
            long result = Math.Max(divisor, (long)(value + divisor / 2.0) / divisor * divisor);
            if (result < 0.9 * value)
                result += divisor;
            return result;
        }
    }
}
