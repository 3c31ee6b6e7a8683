/*
 * Extensions computing rectangle centers and converting DoublePoint arrays to Vector2d arrays.
 */
using System.Drawing;
using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Infrastructure.DataStructures
{
    public static class DrawingExtension
    {
        /// <summary>
        /// Integer division truncates: X 0 with Width 5 gives center X 2.
        /// </summary>
        public static Point CenterPoint(this Rectangle rectangle)
        {
            return new Point()
            {
                X = rectangle.X + rectangle.Width / 2,
                Y = rectangle.Y + rectangle.Height / 2,
            };
        }

        /// <summary>
        /// Float division keeps the half: X 0 with Width 5 gives 2.5.
        /// </summary>
        public static PointF CenterPoint(this RectangleF rectangle)
        {
            return new PointF()
            {
                X = rectangle.X + rectangle.Width / 2,
                Y = rectangle.Y + rectangle.Height / 2,
            };
        }

        /// <summary>
        /// The output has the input's length and order, and each element goes through
        /// DoublePoint.ToVector2d.
        /// </summary>
        public static Vector2d[] ToVector2d(this DoublePoint[] doublePoints)
        {
            Vector2d[] vectors = new Vector2d[doublePoints.Length];

            for (int i = 0; i < doublePoints.Length; i++)
            {
                vectors[i] = doublePoints[i].ToVector2d();
            }

            return vectors;
        }
    }
}
