/*
 * Extension methods that read and write single pixels of an Emgu Mat directly through its data
 * pointer with Marshal.Copy. GetValue returns the raw bytes of a pixel, while SetValue converts a
 * value to the element type of the Mat's depth and writes that element's bytes.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using System;
using System.Runtime.InteropServices;

namespace SolviTra.Core.Image.Helpers
{
    /// <summary>
    /// Mat에 값을 빠르게 읽기 위한 확장 메서드 클래스
    /// </summary>
    public static class MatExtension
    {
        public static byte[] GetValue(this Mat mat, int row, int col)
        {
            if (mat.IsEmpty || mat.DataPointer == IntPtr.Zero)
            {
                throw new ObjectDisposedException(nameof(mat), "Mat 객체가 이미 해제되었습니다.");
            }
            int elementsize = mat.NumberOfChannels;
            byte[] buf = new byte[elementsize];
            // The offset and byte count treat each channel as one byte, so a read covers a whole
            // pixel only for 8-bit depths; a 3-channel read at row 2, col 5 starts at 2 * Step +
            // 15.
            IntPtr addr = IntPtr.Add(mat.DataPointer, row * mat.Step + col * elementsize);
            Marshal.Copy(addr, buf, 0, elementsize);

            return buf;
        }

        public static void SetValue(this Mat mat, int row, int col, object value)
        {
            // The value must convert implicitly to the depth's element type at run time; an int
            // stored into a Cv8U Mat throws a binder exception.
            dynamic element = CreateElement(mat.Depth, value);
            // Marshal.Copy has no sbyte or ushort overload, so the element goes through its bytes.
            byte[] bytes = new byte[Buffer.ByteLength(element)];
            Buffer.BlockCopy(element, 0, bytes, 0, bytes.Length);
            // The offset uses Cols rather than Step, so it assumes unpadded rows, and it writes
            // only one channel's worth of bytes at the pixel's start.
            Marshal.Copy(bytes, 0, mat.DataPointer + (row * mat.Cols + col) * mat.ElementSize, bytes.Length);
        }

        private static dynamic CreateElement(DepthType depthType, object value)
        {
            var element = CreateElement(depthType);
            // Cast to dynamic so the store binds with the value's run-time type.
            element[0] = (dynamic)value;
            return element;
        }

        private static dynamic CreateElement(DepthType depthType)
        {
            if (depthType == DepthType.Cv8S)
                return new sbyte[1];
            if (depthType == DepthType.Cv8U)
                return new byte[1];
            if (depthType == DepthType.Cv16S)
                return new short[1];
            if (depthType == DepthType.Cv16U)
                return new ushort[1];
            if (depthType == DepthType.Cv32S)
                return new int[1];
            if (depthType == DepthType.Cv32F)
                return new float[1];
            if (depthType == DepthType.Cv64F)
                return new double[1];
            // Any other depth falls back to a one-element float array.
            return new float[1];
        }

    }
}
