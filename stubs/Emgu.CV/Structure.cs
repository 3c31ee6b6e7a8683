// Replacement for the unserved Emgu.CV package (namespace Emgu.CV.Structure), written from the
// calls in this repository; each value converts to its OpenCvSharp4 counterpart.
using System.Drawing;
using OCV = OpenCvSharp;

namespace Emgu.CV.Structure
{
    /// <summary>Up to four channel values; unused ones are 0.</summary>
    public struct MCvScalar
    {
        public double V0;
        public double V1;
        public double V2;
        public double V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        internal OCV.Scalar ToCv() => new(V0, V1, V2, V3);

        internal static MCvScalar FromCv(OCV.Scalar s) => new(s.Val0, s.Val1, s.Val2, s.Val3);
    }

    /// <summary>Stops an iterative search after MaxIter iterations or once it moves less than Epsilon.</summary>
    public struct MCvTermCriteria
    {
        public int MaxIter;
        public double Epsilon;

        public MCvTermCriteria(int maxIteration, double eps)
        {
            MaxIter = maxIteration;
            Epsilon = eps;
        }

        internal OCV.TermCriteria ToCv() => new(OCV.CriteriaTypes.Count | OCV.CriteriaTypes.Eps, MaxIter, Epsilon);
    }

    /// <summary>A rectangle turned by Angle degrees about its Center.</summary>
    public struct RotatedRect
    {
        public PointF Center;
        public SizeF Size;
        public float Angle;

        public RotatedRect(PointF center, SizeF size, float angle)
        {
            Center = center;
            Size = size;
            Angle = angle;
        }

        /// <summary>The four corners in OpenCV's order (bottom-left, top-left, top-right, bottom-right for angle 0).</summary>
        public PointF[] GetVertices() => Array.ConvertAll(ToCv().Points(), p => new PointF(p.X, p.Y));

        internal OCV.RotatedRect ToCv() => new(new OCV.Point2f(Center.X, Center.Y), new OCV.Size2f(Size.Width, Size.Height), Angle);

        internal static RotatedRect FromCv(OCV.RotatedRect r) => new(new PointF(r.Center.X, r.Center.Y), new SizeF(r.Size.Width, r.Size.Height), r.Angle);
    }
}
