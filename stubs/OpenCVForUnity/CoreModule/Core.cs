// Stand-in for OpenCV for Unity's Core: array operations handed on to OpenCvSharp's Cv2.
using System.Collections.Generic;
using OpenCvSharp;
using Cv2Mat = OpenCvSharp.Mat;

namespace OpenCVForUnity.CoreModule
{
    public static class Core
    {
        public const int CMP_GT = 1, NORM_INF = 1, NORM_MINMAX = 32, FILLED = -1, BORDER_CONSTANT = 0, DECOMP_SVD = 1;

        public static void bitwise_and(Mat a, Mat b, Mat dst) => Cv.Run(() => Cv2.BitwiseAnd(a.m, b.m, dst.m));
        public static void bitwise_or(Mat a, Mat b, Mat dst) => Cv.Run(() => Cv2.BitwiseOr(a.m, b.m, dst.m));
        public static void bitwise_not(Mat src, Mat dst) => Cv.Run(() => Cv2.BitwiseNot(src.m, dst.m));
        public static int countNonZero(Mat src) => Cv.Run(() => Cv2.CountNonZero(src.m));
        public static void absdiff(Mat a, Mat b, Mat dst) => Cv.Run(() => Cv2.Absdiff(a.m, b.m, dst.m));
        public static void subtract(Mat a, Mat b, Mat dst) => Cv.Run(() => Cv2.Subtract(a.m, b.m, dst.m));
        public static void add(Mat a, Mat b, Mat dst) => Cv.Run(() => Cv2.Add(a.m, b.m, dst.m));
        public static void add(Mat a, Scalar s, Mat dst) => Cv.Run(() => Cv2.Add(a.m, s.ToCv(), dst.m));
        public static void multiply(Mat a, Scalar s, Mat dst) => Cv.Run(() => Cv2.Multiply(a.m, s.ToCv(), dst.m));
        public static void max(Mat a, Mat b, Mat dst) => Cv.Run(() => Cv2.Max(a.m, b.m, dst.m));
        public static void min(Mat a, Mat b, Mat dst) => Cv.Run(() => Cv2.Min(a.m, b.m, dst.m));
        public static void compare(Mat a, Mat b, Mat dst, int cmpop) => Cv.Run(() => Cv2.Compare(a.m, b.m, dst.m, (CmpTypes)cmpop));
        public static void inRange(Mat src, Scalar lo, Scalar hi, Mat dst) => Cv.Run(() => Cv2.InRange(src.m, lo.ToCv(), hi.ToCv(), dst.m));
        public static Scalar mean(Mat src) => Scalar.From(Cv.Run(() => Cv2.Mean(src.m)));
        public static Scalar mean(Mat src, Mat mask) => Scalar.From(Cv.Run(() => Cv2.Mean(src.m, mask.m)));
        public static Scalar sumElems(Mat src) => Scalar.From(Cv.Run(() => Cv2.Sum(src.m)));
        public static void meanStdDev(Mat src, MatOfDouble mean, MatOfDouble stddev) => Cv.Run(() => Cv2.MeanStdDev(src.m, mean.m, stddev.m));
        public static void meanStdDev(Mat src, MatOfDouble mean, MatOfDouble stddev, Mat mask) => Cv.Run(() => Cv2.MeanStdDev(src.m, mean.m, stddev.m, mask.m));
        public static void addWeighted(Mat a, double alpha, Mat b, double beta, double gamma, Mat dst) =>
            Cv.Run(() => Cv2.AddWeighted(a.m, alpha, b.m, beta, gamma, dst.m));
        public static void transpose(Mat src, Mat dst) => Cv.Run(() => Cv2.Transpose(src.m, dst.m));
        public static void convertScaleAbs(Mat src, Mat dst) => Cv.Run(() => Cv2.ConvertScaleAbs(src.m, dst.m));
        public static void normalize(Mat src, Mat dst, double alpha, double beta, int normType) =>
            Cv.Run(() => Cv2.Normalize(src.m, dst.m, alpha, beta, (NormTypes)normType));
        public static double norm(Mat a, Mat b, int normType) => Cv.Run(() => Cv2.Norm(a.m, b.m, (NormTypes)normType));
        public static void flip(Mat src, Mat dst, int code) => Cv.Run(() => Cv2.Flip(src.m, dst.m, (FlipMode)code));
        public static bool solve(Mat a, Mat b, Mat dst, int flags) => Cv.Run(() => Cv2.Solve(a.m, b.m, dst.m, (DecompTypes)flags));
        public static void findNonZero(Mat src, Mat idx) => Cv.Run(() => Cv2.FindNonZero(src.m, idx.m));
        public static void perspectiveTransform(Mat src, Mat dst, Mat m) => Cv.Run(() => Cv2.PerspectiveTransform(src.m, dst.m, m.m));

        /// <summary>Fills the caller's list with one new Mat per channel.</summary>
        public static void split(Mat src, List<Mat> mv)
        {
            Cv2Mat[] parts = Cv.Run(() => Cv2.Split(src.m));
            mv.Clear();
            foreach (var p in parts) mv.Add(new Mat(p));
        }
    }
}
