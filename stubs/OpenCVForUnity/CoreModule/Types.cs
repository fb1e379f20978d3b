// Stand-in for OpenCV for Unity's value classes (Point, Size, Rect, Scalar, RotatedRect,
// TermCriteria): reference types with public fields, converted to OpenCvSharp's structs per call.
using System;
using Cv2 = OpenCvSharp;

namespace OpenCVForUnity.CoreModule
{
    public class Point
    {
        public double x, y;

        public Point() { }
        public Point(double x, double y) { this.x = x; this.y = y; }

        public static Point operator +(Point a, Point b) => new Point(a.x + b.x, a.y + b.y);
        public static Point operator /(Point a, double d) => new Point(a.x / d, a.y / d);

        public override string ToString() => "{" + x + ", " + y + "}";

        internal Cv2.Point ToCv() => new Cv2.Point((int)x, (int)y);
        internal Cv2.Point2f ToCv2f() => new Cv2.Point2f((float)x, (float)y);
        internal static Point From(Cv2.Point2f p) => new Point(p.X, p.Y);
    }

    public class Size
    {
        public double width, height;

        public Size() { }
        public Size(double width, double height) { this.width = width; this.height = height; }


        internal Cv2.Size ToCv() => new Cv2.Size((int)width, (int)height);
    }

    public class Rect
    {
        public int x, y, width, height;

        public Rect() { }
        public Rect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public Point tl() => new Point(x, y);
        public Point br() => new Point(x + width, y + height);
        public Size size() => new Size(width, height);
        public override string ToString() => "{" + x + ", " + y + ", " + width + "x" + height + "}";

        internal Cv2.Rect ToCv() => new Cv2.Rect(x, y, width, height);
        internal static Rect From(Cv2.Rect r) => new Rect(r.X, r.Y, r.Width, r.Height);
    }

    public class Scalar
    {
        public double[] val;

        public Scalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0) { val = new[] { v0, v1, v2, v3 }; }

        internal Cv2.Scalar ToCv() => new Cv2.Scalar(val[0], val[1], val[2], val[3]);
        internal static Scalar From(Cv2.Scalar s) => new Scalar(s.Val0, s.Val1, s.Val2, s.Val3);
    }

    public class RotatedRect
    {
        public Point center;
        public Size size;
        public double angle;

        public RotatedRect(Point c, Size s, double a) { center = c; size = s; angle = a; }

        /// <summary>Writes the four corners into the caller's array.</summary>
        public void points(Point[] pt)
        {
            var ps = ToCv().Points();
            for (int i = 0; i < 4; i++)
            {
                pt[i] ??= new Point();
                pt[i].x = ps[i].X;
                pt[i].y = ps[i].Y;
            }
        }

        internal Cv2.RotatedRect ToCv() => new Cv2.RotatedRect(center.ToCv2f(), new Cv2.Size2f(size.width, size.height), (float)angle);
        internal static RotatedRect From(Cv2.RotatedRect r) => new RotatedRect(Point.From(r.Center), new Size(r.Size.Width, r.Size.Height), r.Angle);
    }

    public class TermCriteria
    {
        public const int COUNT = 1, EPS = 2;
        private readonly int type, maxCount;
        private readonly double epsilon;

        public TermCriteria(int type, int maxCount, double epsilon) { this.type = type; this.maxCount = maxCount; this.epsilon = epsilon; }

        internal Cv2.TermCriteria ToCv() => new Cv2.TermCriteria((Cv2.CriteriaTypes)type, maxCount, epsilon);
    }

    /// <summary>Helpers: run an OpenCvSharp call and turn its exception into CvException.</summary>
    internal static class Cv
    {
        public static void Run(Action a)
        {
            try { a(); }
            catch (Cv2.OpenCVException e) { throw new CvException(e); }
        }

        public static T Run<T>(Func<T> f)
        {
            try { return f(); }
            catch (Cv2.OpenCVException e) { throw new CvException(e); }
        }
    }
}
