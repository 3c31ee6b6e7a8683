// Replacement for the unserved Emgu.CV package (namespace Emgu.CV.Util), written from the calls
// in this repository: managed lists that CvInvoke turns into OpenCvSharp4 arrays at each call.
using System.Drawing;

namespace Emgu.CV.Util
{
    public class VectorOfPoint : IDisposable
    {
        internal Point[] Items;

        public VectorOfPoint() => Items = [];

        public VectorOfPoint(Point[] values) => Items = (Point[])values.Clone();

        public int Size => Items.Length;

        public Point this[int index] => Items[index];

        public Point[] ToArray() => (Point[])Items.Clone();

        public void Dispose() { }
    }

    public class VectorOfPointF : IDisposable
    {
        internal PointF[] Items;

        public VectorOfPointF() => Items = [];

        /// <summary>Holds size points at (0, 0).</summary>
        public VectorOfPointF(int size) => Items = new PointF[size];

        public VectorOfPointF(PointF[] values) => Items = (PointF[])values.Clone();

        public int Size => Items.Length;

        public PointF[] ToArray() => (PointF[])Items.Clone();

        public void Dispose() { }
    }

    public class VectorOfVectorOfPoint : IDisposable
    {
        internal List<Point[]> Items = [];

        public VectorOfVectorOfPoint() { }

        public VectorOfVectorOfPoint(params VectorOfPoint[] values) => Items.AddRange(values.Select(v => v.ToArray()));

        public int Size => Items.Count;

        /// <summary>A copy of the index-th point list.</summary>
        public VectorOfPoint this[int index] => new(Items[index]);

        public void Push(VectorOfPoint value) => Items.Add(value.ToArray());

        public void Dispose() { }
    }

    /// <summary>Holds the Mat objects themselves, so a Mat taken by index and changed in place changes the vector's element.</summary>
    public class VectorOfMat : IDisposable
    {
        internal List<Mat> Items = [];

        public VectorOfMat() { }

        public VectorOfMat(params Mat[] values) => Items.AddRange(values);

        public int Size => Items.Count;

        public Mat this[int index] => Items[index];

        /// <summary>The Mats stay usable; they are disposed on their own.</summary>
        public void Dispose() { }
    }

    public class VectorOfByte : IDisposable
    {
        internal byte[] Items;

        public VectorOfByte(byte[] values) => Items = (byte[])values.Clone();

        public void Dispose() { }
    }
}
