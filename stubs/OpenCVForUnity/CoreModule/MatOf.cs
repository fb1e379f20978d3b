// Stand-in for OpenCV for Unity's MatOf* classes: N x 1 Mats of one element type with
// toArray/toList/fromArray/fromList conversions.
using System.Collections.Generic;
using System.Linq;
using Cv2 = OpenCvSharp;
using Cv2Mat = OpenCvSharp.Mat;

namespace OpenCVForUnity.CoreModule
{
    /// <summary>Contour points: CV_32SC2, N x 1.</summary>
    public class MatOfPoint : Mat
    {
        public MatOfPoint() { }
        public MatOfPoint(params Point[] a) { fromArray(a); }
        internal MatOfPoint(Cv2Mat inner) : base(inner) { }

        public void fromArray(params Point[] a) => Swap(Cv2Mat.FromArray(a.Select(p => p.ToCv()).ToArray()));
        public void fromList(List<Point> l) => fromArray(l.ToArray());
        public Point[] toArray() => ToCv().Select(p => new Point(p.X, p.Y)).ToArray();
        public List<Point> toList() => toArray().ToList();

        internal Cv2.Point[] ToCv() => m.Empty() ? new Cv2.Point[0] : (m.GetArray(out Cv2.Point[] a) ? a : a);
    }

    /// <summary>Sub-pixel points: CV_32FC2, N x 1.</summary>
    public class MatOfPoint2f : Mat
    {
        public MatOfPoint2f() { }
        public MatOfPoint2f(params Point[] a) { fromArray(a); }

        public void fromArray(params Point[] a) => Swap(Cv2Mat.FromArray(a.Select(p => p.ToCv2f()).ToArray()));
        public void fromList(List<Point> l) => fromArray(l.ToArray());
        public Point[] toArray() => ToCv().Select(Point.From).ToArray();
        public List<Point> toList() => toArray().ToList();

        internal Cv2.Point2f[] ToCv() => m.Empty() ? new Cv2.Point2f[0] : (m.GetArray(out Cv2.Point2f[] a) ? a : a);
    }

    /// <summary>CV_32SC1, N x 1.</summary>
    public class MatOfInt : Mat
    {
        public MatOfInt() { }
        public MatOfInt(params int[] a) { fromArray(a); }

        /// <summary>
        /// In this stub fromArray and toArray are internal, whereas the library's MatOfInt makes
        /// them public.
        /// </summary>
        internal void fromArray(params int[] a) => Swap(Cv2Mat.FromArray(a));
        public void fromList(List<int> l) => fromArray(l.ToArray());
        internal int[] toArray() => m.Empty() ? new int[0] : (m.GetArray(out int[] a) ? a : a);
        public List<int> toList() => toArray().ToList();
    }

    /// <summary>CV_64FC1, N x 1.</summary>
    public class MatOfDouble : Mat
    {
        public MatOfDouble() { }
        /// <summary>
        /// This stub does not check the Mat's type or shape, whereas the library throws on an
        /// incompatible Mat.
        /// </summary>
        public MatOfDouble(Mat m) : base(new Cv2Mat(m.m, Cv2.Range.All)) { }

        public double[] toArray() => m.Empty() ? new double[0] : (m.GetArray(out double[] a) ? a : a);
        public List<double> toList() => toArray().ToList();
    }

    /// <summary>CV_32FC1, N x 1.</summary>
    public class MatOfFloat : Mat
    {
        public MatOfFloat(params float[] a) : base(Cv2Mat.FromArray(a)) { }

        internal float[] toArray() => m.Empty() ? new float[0] : (m.GetArray(out float[] a) ? a : a);
    }
}
