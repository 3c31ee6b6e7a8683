/*
 * Finds the grid cells of side cellLength that a segment or rectangle touches, each cell being the
 * floor of coordinate over cellLength. LineIntersection walks a segment cell by cell.
 * RectangleIntersection fills an unrotated rectangle from two corners, and traces a rotated one's
 * edges into a smaller-X chain and a larger-X chain, filling each row between them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using SolviTra.Core.Infrastructure.Spatials;

namespace SolviTra.Core.Infrastructure.Helpers
{
    public static class RayCastingHelper
    {
        public static void RectangleIntersection(double cellLength, DoubleRotatedRect rect, out List<Point> intersectionCells)
        {
            intersectionCells = new List<Point>();
            var points = rect.Points;

            // Near-zero rotation takes points[0] and points[2] as opposite corners and adds every
            // cell between them. With cellLength 10, corners (5,5) and (25,15) give columns 0 to 2
            // and rows 0 to 1, which is six cells.
            if (Math.Abs(rect.Rotation) < 1e-6)
            {
                var p1 = points[0];
                var p2 = points[2];

                int xStart = (int)Math.Floor(p1.X / cellLength);
                int yStart = (int)Math.Floor(p1.Y / cellLength);
                int xEnd = (int)Math.Floor(p2.X / cellLength);
                int yEnd = (int)Math.Floor(p2.Y / cellLength);

                for (int y = yStart; y <= yEnd; y++)
                {
                    for (int x = xStart; x <= xEnd; x++)
                    {
                        intersectionCells.Add(new Point(x, y));
                    }
                }
                return;
            }

            var topMost = new DoublePoint(double.MaxValue, 0);
            var leftMost = new DoublePoint(0, double.MaxValue);
            var bottomMost = new DoublePoint(double.MinValue, 0);
            var rightMost = new DoublePoint(0, double.MinValue);

            // Despite the names, topMost keeps the corner with the smallest X, leftMost the
            // smallest Y, bottomMost the largest X and rightMost the largest Y.
            foreach (var point in points)
            {
                if (point.X < topMost.X) { topMost = point; };
                if (point.Y < leftMost.Y) { leftMost = point; };
                if (point.X > bottomMost.X) { bottomMost = point; };
                if (point.Y > rightMost.Y) { rightMost = point; };
            }

            LineIntersection(cellLength, leftMost, topMost, out var leftLine);
            LineIntersection(cellLength, topMost, rightMost, out var topLine);
            LineIntersection(cellLength, leftMost, bottomMost, out var bottomLine);
            LineIntersection(cellLength, bottomMost, rightMost, out var rightLine);

            // Both chains run from the smallest-Y corner to the largest-Y corner, one through the
            // smallest-X corner and the other through the largest-X corner. Their cells therefore
            // come in nondecreasing Y order.
            var minXCells = leftLine.Concat(topLine).ToList();    
            var maxXCells = bottomLine.Concat(rightLine).ToList();

            var first = minXCells.First();
            var last = minXCells.Last();
            var minXIndex = 0;
            var maxXIndex = 0;
            // For each row, the while loops consume that row's run of cells from each chain,
            // taking the least X on one side and the greatest X on the other, and the span between
            // them is filled.
            for (int y = first.Y; y <= last.Y; y++)
            {
                var minX = int.MaxValue;
                var maxX = int.MinValue;
                var p = minXCells[minXIndex];
                while (y == p.Y)
                {
                    if (p.X < minX)
                    {
                        minX = p.X;
                    }

                    minXIndex++;
                    if (minXIndex >= minXCells.Count)
                    {
                        break;
                    }

                    p = minXCells[minXIndex];
                }

                p = maxXCells[maxXIndex];
                while (y == p.Y)
                {
                    if (p.X > maxX)
                    {
                        maxX = p.X;
                    }

                    maxXIndex++;
                    if (maxXIndex >= maxXCells.Count)
                    {
                        break;
                    }

                    p = maxXCells[maxXIndex];
                }

                for (int x = minX; x <= maxX; x++)
                {
                    intersectionCells.Add(new Point(x, y));
                }
            }
        }

        /// <summary>
        /// Works in cell units and adds dt + 1 cells: the start plus one per grid line crossed.
        /// Each step goes along the axis with the nearer next boundary, so (5,5) to (25,5) with
        /// cellLength 10 yields (0,0), (1,0) and (2,0).
        /// </summary>
        public static void LineIntersection(double cellLength, DoublePoint startPoint, DoublePoint endPoint, out List<Point> intersectionCells)
        {
            intersectionCells = new List<Point>();


            double rStartX = startPoint.X / cellLength;
            double rStartY = startPoint.Y / cellLength;
            double rEndX = endPoint.X / cellLength;
            double rEndY = endPoint.Y / cellLength;

            double x = Math.Floor(rStartX);
            double y = Math.Floor(rStartY);

            double dx = rEndX - rStartX;
            double dy = rEndY - rStartY;

            double stepX = Math.Sign(dx);
            double stepY = Math.Sign(dy);

            double tMaxX = rEndX >= rStartX
                ? (Math.Floor(rStartX) + 1 - rStartX)
                : (rStartX - Math.Floor(rStartX));
            double tMaxY = rEndY >= rStartY
                ? (Math.Floor(rStartY) + 1 - rStartY)
                : (rStartY - Math.Floor(rStartY));

            double angle = Math.Atan2(-dy, dx);
            double cosTheta = Math.Cos(angle);
            double sinTheta = Math.Sin(angle);

            // tDeltaX and tDeltaY hold the distance to the next vertical or horizontal grid line
            // and grow by 1/cos or 1/sin per crossing. Only absolute values are compared, so the
            // negated dy in the angle doesn't change which axis steps.
            double tDeltaX = tMaxX / cosTheta;
            double tDeltaY = tMaxY / sinTheta;

            double invCosTheta = 1.0 / cosTheta;
            double invSinTheta = 1.0 / sinTheta;

            double dt = Math.Abs(Math.Floor(rEndX) - Math.Floor(rStartX)) + 
                        Math.Abs(Math.Floor(rEndY) - Math.Floor(rStartY));

            for (double t = 0; t <= dt; t ++)
            {
                intersectionCells.Add(new Point((int)x, (int)y));                

                if (Math.Abs(tDeltaX) < Math.Abs(tDeltaY))
                {
                    tDeltaX += invCosTheta;
                    x += stepX;
                }
                else
                {
                    tDeltaY += invSinTheta;
                    y += stepY;
                }
            }
        }
    }
}
