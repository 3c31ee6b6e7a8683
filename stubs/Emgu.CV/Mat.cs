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

        // Arithmetic applies the value to every channel and saturates to the Mat's depth.
        public static Mat operator +(Mat mat, double value) => Arithmetic(result => OCV.Cv2.Add(mat.Cv, OCV.Scalar.All(value), result));

        public static Mat operator -(Mat mat, double value) => Arithmetic(result => OCV.Cv2.Subtract(mat.Cv, OCV.Scalar.All(value), result));

        public static Mat operator -(double value, Mat mat) => Arithmetic(result => OCV.Cv2.Subtract(OCV.Scalar.All(value), mat.Cv, result));

        public static Mat operator *(double scale, Mat mat) => Arithmetic(result => mat.Cv.ConvertTo(result, mat.Cv.Type(), scale));

        private static Mat Arithmetic(Action<OCV.Mat> compute)
        {
            var result = new OCV.Mat();
            compute(result);
            return new Mat(result);
        }

        public void Dispose() => Cv.Dispose();
    }

    /// <summary>
    /// A one-channel matrix whose elements live in the managed Data array. OpenCV works on a
    /// native copy: Data is copied in whenever OpenCV reads the matrix and copied back after it
    /// wrote into it.
    /// </summary>
    public class Matrix<TDepth> : IInputOutputArray where TDepth : struct
    {
        private OCV.Mat? _native;

        public Matrix(int rows, int cols) : this(new TDepth[rows, cols]) { }

        public Matrix(TDepth[,] data) => Data = data;

        public TDepth[,] Data { get; private set; }

        public int Rows => Data.GetLength(0);
        public int Cols => Data.GetLength(1);

        public TDepth this[int row, int col]
        {
            get => Data[row, col];
            set => Data[row, col] = value;
        }

        private static readonly OCV.MatType ElementType =
            typeof(TDepth) == typeof(double) ? OCV.MatType.CV_64FC1 :
            typeof(TDepth) == typeof(float) ? OCV.MatType.CV_32FC1 :
            typeof(TDepth) == typeof(int) ? OCV.MatType.CV_32SC1 :
            typeof(TDepth) == typeof(byte) ? OCV.MatType.CV_8UC1 :
            throw new NotSupportedException($"Matrix<{typeof(TDepth).Name}>");

        OCV.Mat IInputArray.Cv
        {
            get
            {
                _native ??= new OCV.Mat();
                Copy(Data, header => header.CopyTo(_native));
                return _native;
            }
        }

        /// <summary>OpenCV's result becomes Data, resized when OpenCV gave another size.</summary>
        void IInputArray.Written()
        {
            if (_native!.Rows != Rows || _native.Cols != Cols)
                Data = new TDepth[_native.Rows, _native.Cols];
            Copy(Data, header => _native.ConvertTo(header, ElementType));
        }

        private static void Copy(TDepth[,] data, Action<OCV.Mat> copy)
        {
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                using var header = OCV.Mat.FromPixelData(data.GetLength(0), data.GetLength(1), ElementType, handle.AddrOfPinnedObject());
                copy(header);
            }
            finally
            {
                handle.Free();
            }
        }

        public void SetZero() => Array.Clear(Data);

        public Matrix<TDepth> Clone() => new((TDepth[,])Data.Clone());

        /// <summary>This matrix with the columns of other appended on the right.</summary>
        public Matrix<TDepth> ConcateHorizontal(Matrix<TDepth> other)
        {
            IOutputArray result = new Matrix<TDepth>(Rows, Cols + other.Cols);
            OCV.Cv2.HConcat(((IInputArray)this).Cv, ((IInputArray)other).Cv, result.Cv);
            result.Written();
            return (Matrix<TDepth>)result;
        }

        public static Matrix<TDepth> operator *(Matrix<TDepth> a, Matrix<TDepth> b)
        {
            IOutputArray result = new Matrix<TDepth>(a.Rows, b.Cols);
            using var none = new OCV.Mat();
            OCV.Cv2.Gemm(((IInputArray)a).Cv, ((IInputArray)b).Cv, 1, none, 0, result.Cv);
            result.Written();
            return (Matrix<TDepth>)result;
        }

        public void Dispose() => _native?.Dispose();
    }
}
