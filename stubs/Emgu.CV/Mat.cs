// Replacement for the unserved Emgu.CV package (namespace Emgu.CV: Mat, Matrix<T> and the array
// interfaces), written from the calls in this repository. Each object wraps an OpenCvSharp4 Mat,
// which does the work.
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using OCV = OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>An array that CvInvoke can read: a Mat or a Matrix.</summary>
    public interface IInputArray : IDisposable
    {
        internal OCV.Mat Cv { get; }

        /// <summary>Called after OpenCV wrote into the array.</summary>
        internal void Written() { }
    }

    /// <summary>An array that CvInvoke writes; OpenCV reallocates it when the size or type differs.</summary>
    public interface IOutputArray : IInputArray { }

    public interface IInputOutputArray : IOutputArray { }

    public class Mat : IInputOutputArray
    {
        internal OCV.Mat Cv { get; }

        OCV.Mat IInputArray.Cv => Cv;

        internal Mat(OCV.Mat cv) => Cv = cv;

        public Mat() : this(new OCV.Mat()) { }

        /// <summary>A view of roi inside mat: both share the pixels.</summary>
        public Mat(Mat mat, Rectangle roi) : this(new OCV.Mat(mat.Cv, new OCV.Rect(roi.X, roi.Y, roi.Width, roi.Height))) { }

        /// <summary>Reads an image file; an unreadable file gives an empty Mat.</summary>
        public Mat(string fileName, ImreadModes loadType) : this(OCV.Cv2.ImRead(fileName, (OCV.ImreadModes)loadType)) { }

        public Mat(int rows, int cols, DepthType type, int channels) : this(new OCV.Mat(rows, cols, MakeType(type, channels))) { }

        public Mat(Size size, DepthType type, int channels) : this(size.Height, size.Width, type, channels) { }

        /// <summary>A header over the caller's memory, which must outlive the Mat.</summary>
        public Mat(Size size, DepthType type, int channels, IntPtr data, int step)
            : this(OCV.Mat.FromPixelData(size.Height, size.Width, MakeType(type, channels), data, step)) { }

        /// <summary>A one-channel header over the caller's memory with the given dimension sizes.</summary>
        public Mat(int[] sizes, DepthType type, IntPtr data) : this(OCV.Mat.FromPixelData(sizes, MakeType(type, 1), data)) { }

        internal static OCV.MatType MakeType(DepthType depth, int channels) => OCV.MatType.MakeType((int)depth, channels);

        public static Mat Zeros(int rows, int cols, DepthType type, int channels) => new(OCV.Mat.ZerosMat(rows, cols, MakeType(type, channels)));

        /// <summary>As in OpenCV, only the first channel is 1; the others are 0.</summary>
        public static Mat Ones(int rows, int cols, DepthType type, int channels) => new(OCV.Mat.OnesMat(rows, cols, MakeType(type, channels)));

        public int Rows => Cv.Rows;
        public int Cols => Cv.Cols;
        public int Width => Cv.Cols;
        public int Height => Cv.Rows;
        public Size Size => new(Cv.Cols, Cv.Rows);
        public int NumberOfChannels => Cv.Channels();
        public DepthType Depth => (DepthType)Cv.Depth();
        public IntPtr DataPointer => Cv.Data;
        /// <summary>Bytes per row, padding included.</summary>
        public int Step => (int)Cv.Step();
        /// <summary>Bytes per pixel, all channels together.</summary>
        public int ElementSize => (int)Cv.ElemSize();
        public bool IsEmpty => Cv.Empty();

        public Mat Clone() => new(Cv.Clone());

        public void CopyTo(IOutputArray dst) { Cv.CopyTo(dst.Cv); dst.Written(); }

        public void ConvertTo(IOutputArray dst, DepthType type, double scale = 1.0, double shift = 0)
        {
            Cv.ConvertTo(dst.Cv, MakeType(type, NumberOfChannels), scale, shift);
            dst.Written();
        }

        public void SetTo(MCvScalar value) => Cv.SetTo(value.ToCv());

        /// <summary>Copies the pixels row by row into data, which must hold Rows x Cols x channels elements of the Mat's depth.</summary>
        public void CopyTo<T>(T[] data) where T : struct => WithArrayHeader(data, header => Cv.CopyTo(header));

        /// <summary>Fills the pixels row by row from data, laid out as CopyTo&lt;T&gt; gives it.</summary>
        public void SetTo<T>(T[] data) where T : struct => WithArrayHeader(data, header => header.CopyTo(Cv));

        private void WithArrayHeader(Array data, Action<OCV.Mat> copy)
        {
            long bytes = (long)Rows * Cols * ElementSize;
            if ((long)data.Length * Marshal.SizeOf(data.GetType().GetElementType()!) < bytes)
                throw new ArgumentException($"The array holds fewer than the {bytes} bytes of the Mat.", nameof(data));
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                using var header = OCV.Mat.FromPixelData(Rows, Cols, Cv.Type(), handle.AddrOfPinnedObject());
                copy(header);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// The pixels as a [rows, cols] array (one channel) or [rows, cols, channels] array of the
        /// Mat's element type; null for an empty Mat.
        /// </summary>
        public Array GetData(bool jagged = true)
        {
            if (IsEmpty)
                return null;
            Type type = Depth switch
            {
                DepthType.Cv8U => typeof(byte),
                DepthType.Cv8S => typeof(sbyte),
                DepthType.Cv16U => typeof(ushort),
                DepthType.Cv16S => typeof(short),
                DepthType.Cv32S => typeof(int),
                DepthType.Cv32F => typeof(float),
                _ => typeof(double)
            };
            Array data = NumberOfChannels == 1
                ? Array.CreateInstance(type, Rows, Cols)
                : Array.CreateInstance(type, Rows, Cols, NumberOfChannels);
            WithArrayHeader(data, header => Cv.CopyTo(header));
            return data;
        }

        /// <summary>All pixel bytes, rows packed one after another.</summary>
        public byte[] GetRawData()
        {
            var data = new byte[(long)Rows * Cols * ElementSize];
            CopyTo(data);
            return data;
        }

        public Mat[] Split() => Array.ConvertAll(OCV.Cv2.Split(Cv), m => new Mat(m));

        /// <summary>Writes an image file, the format taken from the extension; throws when it cannot be written.</summary>
        public void Save(string fileName)
        {
            if (!OCV.Cv2.ImWrite(fileName, Cv))
                throw new IOException($"The image could not be written to {fileName}.");
        }

        public static Mat operator -(double value, Mat mat)
        {
            var result = new OCV.Mat();
            OCV.Cv2.Subtract(new OCV.Scalar(value), mat.Cv, result);
            return new Mat(result);
        }

        public static Mat operator -(Mat mat, double value)
        {
            var result = new OCV.Mat();
            OCV.Cv2.Subtract(mat.Cv, new OCV.Scalar(value), result);
            return new Mat(result);
        }

        public void Dispose() => Cv.Dispose();
    }

    /// <summary>
    /// A one-channel matrix whose elements live in the managed Data array; OpenCV reads and
    /// writes that array through a pinned header.
    /// </summary>
    public class Matrix<TDepth> : IInputOutputArray where TDepth : struct
    {
        private OCV.Mat _header;

        public Matrix(int rows, int cols) : this(new TDepth[rows, cols]) { }

        public Matrix(TDepth[,] data)
        {
            Data = data;
            _header = CreateHeader(data);
        }

        public TDepth[,] Data { get; private set; }

        public int Rows => Data.GetLength(0);
        public int Cols => Data.GetLength(1);

        public TDepth this[int row, int col]
        {
            get => Data[row, col];
            set => Data[row, col] = value;
        }

        OCV.Mat IInputArray.Cv => _header;

        private static readonly OCV.MatType ElementType =
            typeof(TDepth) == typeof(double) ? OCV.MatType.CV_64FC1 :
            typeof(TDepth) == typeof(float) ? OCV.MatType.CV_32FC1 :
            typeof(TDepth) == typeof(int) ? OCV.MatType.CV_32SC1 :
            typeof(TDepth) == typeof(byte) ? OCV.MatType.CV_8UC1 :
            throw new NotSupportedException($"Matrix<{typeof(TDepth).Name}>");

        // FromPixelData over a managed array keeps the array pinned for the header's lifetime.
        private static OCV.Mat CreateHeader(TDepth[,] data) => OCV.Mat.FromPixelData(data.GetLength(0), data.GetLength(1), ElementType, data);

        /// <summary>When OpenCV reallocated the header for another size, the result becomes the new Data.</summary>
        void IInputArray.Written()
        {
            if (_header.Rows == Rows && _header.Cols == Cols && _header.Type() == ElementType)
                return;
            OCV.Mat result = _header;
            Data = new TDepth[result.Rows, result.Cols];
            _header = CreateHeader(Data);
            result.ConvertTo(_header, ElementType);
            result.Dispose();
        }

        public void SetZero() => Array.Clear(Data);

        public Matrix<TDepth> Clone() => new((TDepth[,])Data.Clone());

        /// <summary>This matrix with the columns of other appended on the right.</summary>
        public Matrix<TDepth> ConcateHorizontal(Matrix<TDepth> other)
        {
            var result = new Matrix<TDepth>(Rows, Cols + other.Cols);
            OCV.Cv2.HConcat(_header, other._header, result._header);
            return result;
        }

        public static Matrix<TDepth> operator *(Matrix<TDepth> a, Matrix<TDepth> b)
        {
            var result = new Matrix<TDepth>(a.Rows, b.Cols);
            OCV.Cv2.Gemm(a._header, b._header, 1, null, 0, result._header);
            return result;
        }

        public void Dispose() => _header.Dispose();
    }
}
