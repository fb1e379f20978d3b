// Stand-in for OpenCV for Unity's Converters: Mats of ids and points read into the caller's lists.
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCvSharp;
using Mat = OpenCVForUnity.CoreModule.Mat;
using Point = OpenCVForUnity.CoreModule.Point;

namespace OpenCVForUnity.UtilsModule
{
    public static class Converters
    {
        /// <summary>Clears the list and fills it with the Mat's CV_32SC1 values.</summary>
        public static void Mat_to_vector_int(Mat m, List<int> ints)
        {
            ints.Clear();
            if (m.empty()) return;
            using var flat = Cv.Run(() => m.m.Reshape(1, (int)m.m.Total() * m.m.Channels()));
            ints.AddRange(flat.GetArray(out int[] a) ? a : a);
        }

        /// <summary>Clears the list and fills it with the Mat's CV_32FC2 points.</summary>
        public static void Mat_to_vector_Point2f(Mat m, List<Point> pts)
        {
            pts.Clear();
            if (m.empty()) return;
            using var flat = Cv.Run(() => m.m.Reshape(2, (int)m.m.Total()));
            foreach (var p in flat.GetArray(out Point2f[] a) ? a : a) pts.Add(new Point(p.X, p.Y));
        }
    }
}
