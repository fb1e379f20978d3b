// Stand-in for OpenCV for Unity's Mat (Java-style surface) over an OpenCvSharp.Mat that release()
// can swap for an empty one, so the wrapper stays usable.
using System;
using System.Runtime.InteropServices;
using Cv2Mat = OpenCvSharp.Mat;

namespace OpenCVForUnity.CoreModule
{
    public abstract class DisposableObject : IDisposable
    {
        public bool IsDisposed { get; protected set; }

        /// <summary>
        /// This stub has no finalizer, unlike the library's DisposableObject. A wrapper that is
        /// never disposed leaves its native data to the OpenCvSharp Mat's own finalizer.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            DisposeNative();
            GC.SuppressFinalize(this);
        }

        protected virtual void DisposeNative() { }
    }

    public class CvException : Exception
    {
        public CvException(string msg) : base(msg) { }
        internal CvException(OpenCvSharp.OpenCVException e) : base(e.Message, e) { }
    }

    /// <summary>
    /// This stub's Range has no fields, while the library's holds a start and an end.
    /// </summary>
    public class Range { }

    public static class CvType
    {
        public const int CV_16S = 3, CV_64F = 6;
        public static readonly int CV_8UC1 = 0, CV_8UC3 = 16, CV_32FC1 = 5, CV_64FC1 = 6;
    }

    public class Mat : DisposableObject
    {
        internal Cv2Mat m;

        internal Mat(Cv2Mat inner) { m = inner; }
        public Mat() : this(new Cv2Mat()) { }
        public Mat(int rows, int cols, int type) : this(new Cv2Mat(rows, cols, type)) { }
        public Mat(int rows, int cols, int type, Scalar s) : this(new Cv2Mat(rows, cols, type, s.ToCv())) { }
        public Mat(Size size, int type, Scalar s) : this(new Cv2Mat(size.ToCv(), type, s.ToCv())) { }
        public Mat(Mat m, Rect roi) : this(Cv.Run(() => new Cv2Mat(m.m, roi.ToCv()))) { }

        /// <summary>Replaces the data with that of another OpenCvSharp Mat (takes ownership).</summary>
        internal void Swap(Cv2Mat inner)
        {
            if (!ReferenceEquals(inner, m)) m.Dispose();
            m = inner;
        }

        protected override void DisposeNative() => m.Dispose();

        public void release() => Swap(new Cv2Mat());

        public static Mat zeros(Size size, int type) => new Mat(new Cv2Mat(size.ToCv(), type, OpenCvSharp.Scalar.All(0)));
        public static Mat zeros(int rows, int cols, int type) => new Mat(new Cv2Mat(rows, cols, type, OpenCvSharp.Scalar.All(0)));

        public bool empty() => m.Empty();
        public Size size() => new Size(m.Cols, m.Rows);
        public int cols() => m.Cols;
        public int rows() => m.Rows;
        public int width() => m.Cols;
        public int height() => m.Rows;
        public long total() => m.Total();
        public int channels() => m.Channels();
        public int type() => (int)m.Type();
        public Mat clone() => new Mat(m.Clone());
        public Mat submat(Rect roi) => new Mat(this, roi);
        public Mat submat(int rowStart, int rowEnd, int colStart, int colEnd) =>
            new Mat(Cv.Run(() => m.SubMat(rowStart, rowEnd, colStart, colEnd)));
        public Mat setTo(Scalar s) { Cv.Run(() => m.SetTo(s.ToCv())); return this; }
        public Mat setTo(Scalar s, Mat mask) { Cv.Run(() => m.SetTo(s.ToCv(), mask.m)); return this; }
        public void copyTo(Mat dst) => Cv.Run(() => m.CopyTo(dst.m));
        public void copyTo(Mat dst, Mat mask) => Cv.Run(() => m.CopyTo(dst.m, mask.m));
        public void create(Size size, int type) => Cv.Run(() => m.Create(size.ToCv(), type));
        public void convertTo(Mat dst, int rtype) => Cv.Run(() => m.ConvertTo(dst.m, rtype));
        public void convertTo(Mat dst, int rtype, double alpha, double beta) => Cv.Run(() => m.ConvertTo(dst.m, rtype, alpha, beta));
        public Mat inv() => new Mat(Cv.Run(() => { using var e = m.Inv(); return e.ToMat(); }));
        public Mat reshape(int cn, int rows) => new Mat(Cv.Run(() => m.Reshape(cn, rows)));
        public string dump() => m.Dump();

        public static Mat operator /(Mat a, double s) => new Mat(Cv.Run(() => { using var e = a.m / s; return e.ToMat(); }));

        // ---- element access (Java-style get/put) ----

        /// <summary>The channel values of one element, as doubles.</summary>
        public double[] get(int row, int col)
        {
            if (row < 0 || row >= m.Rows || col < 0 || col >= m.Cols) return null;
            int cn = m.Channels();
            var res = new double[cn];
            IntPtr p = m.Ptr(row, col);
            int depth = m.Depth();
            for (int i = 0; i < cn; i++) res[i] = ReadValue(p, depth, i);
            return res;
        }

        public int get(int row, int col, byte[] data) => Bulk(row, col, data, data.Length, 1, (p, o, n) => Marshal.Copy(p, data, o, n));
        public int get(int row, int col, int[] data) => Bulk(row, col, data, data.Length, 4, (p, o, n) => Marshal.Copy(p, data, o, n));
        public int get(int row, int col, float[] data) => Bulk(row, col, data, data.Length, 4, (p, o, n) => Marshal.Copy(p, data, o, n));
        public int get(int row, int col, double[] data) => Bulk(row, col, data, data.Length, 8, (p, o, n) => Marshal.Copy(p, data, o, n));
        public int put(int row, int col, byte[] data) => Bulk(row, col, data, data.Length, 1, (p, o, n) => Marshal.Copy(data, o, p, n));

        /// <summary>Writes the values from (row, col) on, converted to the Mat's depth.</summary>
        public int put(int row, int col, params double[] data)
        {
            int depth = m.Depth(), es = (int)m.ElemSize1();
            return Rows(row, col, data.Length, (p, o, n) =>
            {
                for (int i = 0; i < n; i++) WriteValue(p + i * es, depth, data[o + i]);
            });
        }

        private int Bulk(int row, int col, Array data, int count, int elemSize, Action<IntPtr, int, int> copy)
        {
            // This check does not reject an array whose length is not a multiple of the channel
            // count, as the library does. Such a length copies part of the last element.
            if ((int)m.ElemSize1() != elemSize || (elemSize == 4 && (m.Depth() == 5) != (data is float[])))
                throw new CvException($"Mat data type is not compatible: {m.Type()}");
            return Rows(row, col, count, copy);
        }

        // Walks the values from (row, col) in row-major order a row at a time, so submats work.
        private int Rows(int row, int col, int count, Action<IntPtr, int, int> chunk)
        {
            int cn = m.Channels(), rows = m.Rows, cols = m.Cols, done = 0;
            while (done < count && row < rows)
            {
                int n = Math.Min(count - done, (cols - col) * cn);
                chunk(m.Ptr(row, col), done, n);
                done += n;
                row++;
                col = 0;
            }
            return done;
        }

        private static double ReadValue(IntPtr p, int depth, int i) => depth switch
        {
            0 => Marshal.ReadByte(p, i),
            1 => (sbyte)Marshal.ReadByte(p, i),
            2 => (ushort)Marshal.ReadInt16(p, 2 * i),
            3 => Marshal.ReadInt16(p, 2 * i),
            4 => Marshal.ReadInt32(p, 4 * i),
            5 => BitConverter.Int32BitsToSingle(Marshal.ReadInt32(p, 4 * i)),
            _ => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p, 8 * i)),
        };

        private static void WriteValue(IntPtr p, int depth, double v)
        {
            switch (depth)
            {
                case 0: Marshal.WriteByte(p, (byte)Math.Clamp(Math.Round(v), 0, 255)); break;
                case 1: Marshal.WriteByte(p, (byte)(sbyte)Math.Clamp(Math.Round(v), -128, 127)); break;
                case 2: Marshal.WriteInt16(p, (short)(ushort)Math.Clamp(Math.Round(v), 0, 65535)); break;
                case 3: Marshal.WriteInt16(p, (short)Math.Clamp(Math.Round(v), -32768, 32767)); break;
                case 4: Marshal.WriteInt32(p, (int)Math.Clamp(Math.Round(v), int.MinValue, int.MaxValue)); break;
                case 5: Marshal.WriteInt32(p, BitConverter.SingleToInt32Bits((float)v)); break;
                default: Marshal.WriteInt64(p, BitConverter.DoubleToInt64Bits(v)); break;
            }
        }
    }
}
