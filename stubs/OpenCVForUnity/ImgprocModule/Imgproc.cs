// Stand-in for OpenCV for Unity's Imgproc: image processing and drawing handed on to OpenCvSharp's
// Cv2, with the Java-style container conventions (caller-supplied lists and Mats are filled).
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCVForUnity.CoreModule;
using OpenCvSharp;
using Cv2Mat = OpenCvSharp.Mat;
using Mat = OpenCVForUnity.CoreModule.Mat;
using Point = OpenCVForUnity.CoreModule.Point;
using Rect = OpenCVForUnity.CoreModule.Rect;
using RotatedRect = OpenCVForUnity.CoreModule.RotatedRect;
using Scalar = OpenCVForUnity.CoreModule.Scalar;
using Size = OpenCVForUnity.CoreModule.Size;
using TermCriteria = OpenCVForUnity.CoreModule.TermCriteria;

namespace OpenCVForUnity.ImgprocModule
{
    public class Moments
    {
        public double m00, m10, m01;

        internal Moments(OpenCvSharp.Moments m) { m00 = m.M00; m10 = m.M10; m01 = m.M01; }
    }

    public static class Imgproc
    {
        public const int THRESH_BINARY = 0, THRESH_BINARY_INV = 1, THRESH_TOZERO = 3, THRESH_OTSU = 8;
        public const int RETR_EXTERNAL = 0, RETR_LIST = 1, CHAIN_APPROX_NONE = 1, CHAIN_APPROX_SIMPLE = 2;
        public const int COLOR_BGR2RGB = 4, COLOR_RGB2BGR = 4, COLOR_BGR2GRAY = 6, COLOR_GRAY2BGR = 8, COLOR_GRAY2RGB = 8;
        public const int MORPH_RECT = 0, MORPH_ELLIPSE = 2, MORPH_OPEN = 2, MORPH_CLOSE = 3, MORPH_BLACKHAT = 6;
        public const int LINE_8 = 8, LINE_AA = 16, MARKER_CROSS = 0, FONT_HERSHEY_SIMPLEX = 0;
        public const int INTER_NEAREST = 0, INTER_LINEAR = 1, INTER_CUBIC = 2, INTER_AREA = 3;
        public const int ADAPTIVE_THRESH_GAUSSIAN_C = 1, DIST_HUBER = 7;

        public static void cvtColor(Mat src, Mat dst, int code) => Cv.Run(() => Cv2.CvtColor(src.m, dst.m, (ColorConversionCodes)code));
        public static Mat getStructuringElement(int shape, Size ksize) => new Mat(Cv.Run(() => Cv2.GetStructuringElement((MorphShapes)shape, ksize.ToCv())));
        public static double threshold(Mat src, Mat dst, double thresh, double maxval, int type) =>
            Cv.Run(() => Cv2.Threshold(src.m, dst.m, thresh, maxval, (ThresholdTypes)type));
        public static void adaptiveThreshold(Mat src, Mat dst, double maxValue, int method, int type, int blockSize, double c) =>
            Cv.Run(() => Cv2.AdaptiveThreshold(src.m, dst.m, maxValue, (AdaptiveThresholdTypes)method, (ThresholdTypes)type, blockSize, c));
        public static void dilate(Mat src, Mat dst, Mat kernel) => Cv.Run(() => Cv2.Dilate(src.m, dst.m, kernel.m));
        public static void erode(Mat src, Mat dst, Mat kernel) => Cv.Run(() => Cv2.Erode(src.m, dst.m, kernel.m));
        public static void morphologyEx(Mat src, Mat dst, int op, Mat kernel) => Cv.Run(() => Cv2.MorphologyEx(src.m, dst.m, (MorphTypes)op, kernel.m));
        public static void Canny(Mat image, Mat edges, double t1, double t2, int apertureSize = 3, bool L2gradient = false) =>
            Cv.Run(() => Cv2.Canny(image.m, edges.m, t1, t2, apertureSize, L2gradient));
        public static void Sobel(Mat src, Mat dst, int ddepth, int dx, int dy, int ksize) => Cv.Run(() => Cv2.Sobel(src.m, dst.m, ddepth, dx, dy, ksize));
        public static void Laplacian(Mat src, Mat dst, int ddepth, int ksize) => Cv.Run(() => Cv2.Laplacian(src.m, dst.m, ddepth, ksize));
        public static void GaussianBlur(Mat src, Mat dst, Size ksize, double sigmaX, double sigmaY = 0) =>
            Cv.Run(() => Cv2.GaussianBlur(src.m, dst.m, ksize.ToCv(), sigmaX, sigmaY));
        public static void equalizeHist(Mat src, Mat dst) => Cv.Run(() => Cv2.EqualizeHist(src.m, dst.m));
        public static void accumulate(Mat src, Mat dst) => Cv.Run(() => Cv2.Accumulate(src.m, dst.m, null));
        public static void resize(Mat src, Mat dst, Size dsize, double fx = 0, double fy = 0, int interpolation = INTER_LINEAR) =>
            Cv.Run(() => Cv2.Resize(src.m, dst.m, dsize.ToCv(), fx, fy, (InterpolationFlags)interpolation));
        public static void warpPerspective(Mat src, Mat dst, Mat M, Size dsize) => Cv.Run(() => Cv2.WarpPerspective(src.m, dst.m, M.m, dsize.ToCv()));
        public static void warpPerspective(Mat src, Mat dst, Mat M, Size dsize, int flags, int borderMode, Scalar borderValue) =>
            Cv.Run(() => Cv2.WarpPerspective(src.m, dst.m, M.m, dsize.ToCv(), (InterpolationFlags)flags, (BorderTypes)borderMode, borderValue.ToCv()));
        public static Mat getPerspectiveTransform(Mat src, Mat dst) => new Mat(Cv.Run(() => Cv2.GetPerspectiveTransform(src.m, dst.m)));

        /// <summary>Clears the caller's list and fills it with one N x 1 CV_32SC2 Mat per contour.</summary>
        public static void findContours(Mat image, List<MatOfPoint> contours, Mat hierarchy, int mode, int method, Point offset = null)
        {
            Cv2Mat[] found = null;
            Cv.Run(() => Cv2.FindContours(image.m, out found, hierarchy.m, (RetrievalModes)mode, (ContourApproximationModes)method, offset?.ToCv()));
            contours.Clear();
            foreach (var c in found) contours.Add(new MatOfPoint(c));
        }

        public static void drawContours(Mat image, List<MatOfPoint> contours, int idx, Scalar color, int thickness, int lineType = LINE_8) =>
            Cv.Run(() => Cv2.DrawContours(image.m, contours.Select(c => c.m), idx, color.ToCv(), thickness, (LineTypes)lineType));
        public static void fillPoly(Mat img, List<MatOfPoint> pts, Scalar color) => Cv.Run(() => Cv2.FillPoly(img.m, pts.Select(p => p.ToCv()), color.ToCv()));
        public static void polylines(Mat img, List<MatOfPoint> pts, bool isClosed, Scalar color, int thickness) =>
            Cv.Run(() => Cv2.Polylines(img.m, pts.Select(p => p.ToCv()), isClosed, color.ToCv(), thickness));
        public static void fillConvexPoly(Mat img, MatOfPoint points, Scalar color) => Cv.Run(() => Cv2.FillConvexPoly(img.m, points.m, color.ToCv()));
        public static void line(Mat img, Point a, Point b, Scalar color, int thickness, int lineType = LINE_8) =>
            Cv.Run(() => Cv2.Line(img.m, a.ToCv(), b.ToCv(), color.ToCv(), thickness, (LineTypes)lineType));
        public static void rectangle(Mat img, Point a, Point b, Scalar color, int thickness) =>
            Cv.Run(() => Cv2.Rectangle(img.m, a.ToCv(), b.ToCv(), color.ToCv(), thickness));
        public static void circle(Mat img, Point center, int radius, Scalar color, int thickness = 1, int lineType = LINE_8, int shift = 0) =>
            Cv.Run(() => Cv2.Circle(img.m, center.ToCv(), radius, color.ToCv(), thickness, (LineTypes)lineType, shift));
        public static void drawMarker(Mat img, Point position, Scalar color, int markerType = MARKER_CROSS, int markerSize = 20, int thickness = 1) =>
            Cv.Run(() => Cv2.DrawMarker(img.m, position.ToCv(), color.ToCv(), (MarkerTypes)markerType, markerSize, thickness));
        public static void putText(Mat img, string text, Point org, int fontFace, double fontScale, Scalar color, int thickness, int lineType, bool bottomLeftOrigin = false) =>
            Cv.Run(() => Cv2.PutText(img.m, text, org.ToCv(), (HersheyFonts)fontFace, fontScale, color.ToCv(), thickness, (LineTypes)lineType, bottomLeftOrigin));

        /// <summary>Returns the text size and writes the baseline into baseLine[0].</summary>
        public static Size getTextSize(string text, int fontFace, double fontScale, int thickness, int[] baseLine)
        {
            var s = Cv2.GetTextSize(text, (HersheyFonts)fontFace, fontScale, thickness, out int b);
            if (baseLine != null && baseLine.Length > 0) baseLine[0] = b;
            return new Size(s.Width, s.Height);
        }

        public static double contourArea(Mat contour) => Cv.Run(() => Cv2.ContourArea(contour.m));
        public static double arcLength(MatOfPoint2f curve, bool closed) => Cv.Run(() => Cv2.ArcLength(curve.m, closed));
        public static Rect boundingRect(Mat points) => Rect.From(Cv.Run(() => Cv2.BoundingRect(points.m)));
        public static RotatedRect minAreaRect(MatOfPoint2f points) => RotatedRect.From(Cv.Run(() => Cv2.MinAreaRect(points.m)));
        public static RotatedRect fitEllipse(MatOfPoint2f points) => RotatedRect.From(Cv.Run(() => Cv2.FitEllipse(points.m)));
        public static double pointPolygonTest(MatOfPoint2f contour, Point pt, bool measureDist) =>
            Cv.Run(() => Cv2.PointPolygonTest(contour.m, pt.ToCv2f(), measureDist));
        public static void approxPolyDP(MatOfPoint2f curve, MatOfPoint2f approx, double epsilon, bool closed) =>
            Cv.Run(() => Cv2.ApproxPolyDP(curve.m, approx.m, epsilon, closed));
        public static bool isContourConvex(MatOfPoint contour) => Cv.Run(() => Cv2.IsContourConvex(contour.m));
        public static void convexHull(MatOfPoint points, MatOfInt hull) => Cv.Run(() => Cv2.ConvexHull(points.m, hull.m, false, false));
        public static Moments moments(Mat array, bool binaryImage = false) => new Moments(Cv.Run(() => Cv2.Moments(array.m, binaryImage)));
        public static void fitLine(MatOfPoint2f points, Mat line, int distType, double param, double reps, double aeps) =>
            Cv.Run(() => Cv2.FitLine(points.m, line.m, (DistanceTypes)distType, param, reps, aeps));

        /// <summary>Moves the caller's center point and writes the radius into radius[0].</summary>
        public static void minEnclosingCircle(MatOfPoint2f points, Point center, float[] radius)
        {
            Point2f c = default;
            float r = 0;
            Cv.Run(() => Cv2.MinEnclosingCircle(points.m, out c, out r));
            center.x = c.X;
            center.y = c.Y;
            radius[0] = r;
        }

        /// <summary>Refines the corners in place.</summary>
        public static void cornerSubPix(Mat image, MatOfPoint2f corners, Size winSize, Size zeroZone, TermCriteria criteria)
        {
            var refined = Cv.Run(() => Cv2.CornerSubPix(image.m, corners.ToCv(), winSize.ToCv(), zeroZone.ToCv(), criteria.ToCv()));
            corners.fromArray(refined.Select(Point.From).ToArray());
        }

        /// <summary>Fills lines with an N x 1 CV_32SC4 Mat of (x1, y1, x2, y2).</summary>
        public static void HoughLinesP(Mat image, Mat lines, double rho, double theta, int threshold, double minLineLength, double maxLineGap)
        {
            var segs = Cv.Run(() => Cv2.HoughLinesP(image.m, rho, theta, threshold, minLineLength, maxLineGap));
            var quads = segs.Select(s => new Vec4i(s.P1.X, s.P1.Y, s.P2.X, s.P2.Y)).ToArray();
            lines.Swap(quads.Length == 0 ? new Cv2Mat() : Cv2Mat.FromArray(quads));
        }

        public static void calcHist(List<Mat> images, MatOfInt channels, Mat mask, Mat hist, MatOfInt histSize, MatOfFloat ranges)
        {
            float[] r = ranges.toArray();
            var pairs = Enumerable.Range(0, r.Length / 2).Select(i => new Rangef(r[2 * i], r[2 * i + 1])).ToArray();
            int[] sizes = histSize.toArray();
            Cv.Run(() => Cv2.CalcHist(images.Select(i => i.m).ToArray(), channels.toArray(), mask.m, hist.m, sizes.Length, sizes, pairs));
        }
    }
}
