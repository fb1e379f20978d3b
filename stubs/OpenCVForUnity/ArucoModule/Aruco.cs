// Stand-in for OpenCV for Unity's ArUco module (the contrib-style API: Dictionary.get,
// DetectorParameters.create, GridBoard, drawMarker, calibrateCameraAruco, refineDetectedMarkers),
// written on OpenCvSharp's ArucoDetector, marker generation, drawing and calibration calls.
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCVForUnity.CoreModule;
using OpenCvSharp;
using CvAr = OpenCvSharp.Aruco;
using Cv2Mat = OpenCvSharp.Mat;
using DisposableObject = OpenCVForUnity.CoreModule.DisposableObject;
using Mat = OpenCVForUnity.CoreModule.Mat;
using Scalar = OpenCVForUnity.CoreModule.Scalar;
using Size = OpenCVForUnity.CoreModule.Size;

namespace OpenCVForUnity.ArucoModule
{
    public class Dictionary : DisposableObject
    {
        internal readonly CvAr.Dictionary d;

        internal Dictionary(CvAr.Dictionary d) { this.d = d; }

        public static Dictionary get(int dict) => Aruco.getPredefinedDictionary(dict);

        protected override void DisposeNative() => d.Dispose();
    }

    public class DetectorParameters : DisposableObject
    {
        private CvAr.DetectorParameters p = new CvAr.DetectorParameters();

        private DetectorParameters() { }

        public int cornerRefinementMethod { get => (int)p.CornerRefinementMethod; set => p.CornerRefinementMethod = (CvAr.CornerRefineMethod)value; }
        public double cornerRefinementMinAccuracy { get => p.CornerRefinementMinAccuracy; set => p.CornerRefinementMinAccuracy = value; }
        public int cornerRefinementMaxIterations { get => p.CornerRefinementMaxIterations; set => p.CornerRefinementMaxIterations = value; }

        public static DetectorParameters create() => new DetectorParameters();

        internal CvAr.DetectorParameters ToCv() => p;
    }

    public class Board : DisposableObject
    {
        public Dictionary dictionary;
        internal int[] ids;
        /// <summary>Per marker: its four corners (top-left, top-right, bottom-right, bottom-left), in board units.</summary>
        internal Point3f[][] objPoints;

        internal Board() { }
    }

    public class GridBoard : Board
    {
        private int markersX, markersY;
        private float markerLength, markerSeparation;

        private GridBoard() { }

        /// <summary>Markers row by row from the top left, ids 0..n-1; marker (x, y) starts at (x, y) * (length + separation).</summary>
        public static GridBoard create(int markersX, int markersY, float markerLength, float markerSeparation, Dictionary dictionary)
        {
            var b = new GridBoard { markersX = markersX, markersY = markersY, markerLength = markerLength, markerSeparation = markerSeparation, dictionary = dictionary };
            b.ids = Enumerable.Range(0, markersX * markersY).ToArray();
            float step = markerLength + markerSeparation;
            b.objPoints = b.ids.Select(id =>
            {
                // Here y grows downward from the top row. OpenCV's GridBoard puts marker corners
                // with y growing upward from the bottom row, so poses against this board are
                // mirrored in y relative to the library's.
                float x0 = id % markersX * step, y0 = id / markersX * step;
                return new[] { new Point3f(x0, y0, 0), new Point3f(x0 + markerLength, y0, 0), new Point3f(x0 + markerLength, y0 + markerLength, 0), new Point3f(x0, y0 + markerLength, 0) };
            }).ToArray();
            return b;
        }

        /// <summary>Draws the board on white, fitted into outSize less the margin, keeping its aspect ratio.</summary>
        public void draw(Size outSize, Mat img, int marginSize) => Cv.Run(() => Draw(outSize, img, marginSize, 1));

        private void Draw(Size outSize, Mat img, int marginSize, int borderBits)
        {
            var size = outSize.ToCv();
            img.Swap(new Cv2Mat(size, MatType.CV_8UC1, OpenCvSharp.Scalar.All(255)));
            double boardW = markersX * markerLength + (markersX - 1) * markerSeparation;
            double boardH = markersY * markerLength + (markersY - 1) * markerSeparation;
            double scale = Math.Min((size.Width - 2 * marginSize) / boardW, (size.Height - 2 * marginSize) / boardH);
            double offX = (size.Width - boardW * scale) / 2, offY = (size.Height - boardH * scale) / 2;
            int side = (int)Math.Round(markerLength * scale);
            using var tile = new Cv2Mat();
            for (int i = 0; i < ids.Length; i++)
            {
                dictionary.d.GenerateImageMarker(ids[i], side, tile, borderBits);
                var roi = new OpenCvSharp.Rect((int)Math.Round(offX + objPoints[i][0].X * scale), (int)Math.Round(offY + objPoints[i][0].Y * scale), side, side);
                using var dst = new Cv2Mat(img.m, roi);
                tile.CopyTo(dst);
            }
        }
    }

    public static class Aruco
    {
        public const int DICT_4X4_50 = 0, DICT_5X5_100 = 5, CORNER_REFINE_SUBPIX = 1;

        public static Dictionary getPredefinedDictionary(int dict) => new Dictionary(Cv.Run(() => CvAr.CvAruco.GetPredefinedDictionary((CvAr.PredefinedDictionaryType)dict)));

        /// <summary>Draws marker id of the dictionary, sidePixels square, into img.</summary>
        public static void drawMarker(Dictionary dictionary, int id, int sidePixels, Mat img, int borderBits) =>
            Cv.Run(() => dictionary.d.GenerateImageMarker(id, sidePixels, img.m, borderBits));

        /// <summary>Each found marker becomes a 1 x 4 CV_32FC2 Mat of its corners; ids an N x 1 CV_32SC1 Mat.</summary>
        public static void detectMarkers(Mat image, Dictionary dictionary, List<Mat> corners, Mat ids, DetectorParameters parameters, List<Mat> rejectedImgPoints = null)
        {
            Point2f[][] found = null, rejected = null;
            int[] foundIds = null;
            Cv.Run(() =>
            {
                using var detector = new CvAr.ArucoDetector(dictionary.d, parameters.ToCv(), new CvAr.RefineParameters());
                detector.DetectMarkers(image.m, out found, out foundIds, out rejected);
            });
            Fill(corners, found);
            if (rejectedImgPoints != null) Fill(rejectedImgPoints, rejected);
            ids.Swap(foundIds.Length == 0 ? new Cv2Mat() : Cv2Mat.FromArray(foundIds));
        }

        public static void drawDetectedMarkers(Mat image, List<Mat> corners, Mat ids, Scalar borderColor) =>
            Cv.Run(() => CvAr.CvAruco.DrawDetectedMarkers(image.m, ToPoints(corners), IdsOf(ids), borderColor.ToCv()));

        /// <summary>
        /// Looks for the board's missing markers among the rejected candidates: the found markers
        /// give the board's homography, and a candidate whose corners lie within 10 px of a missing
        /// marker's projected corners and whose bits match that id (within the dictionary's
        /// correction) is moved from rejected to the detections.
        /// </summary>
        public static void refineDetectedMarkers(Mat image, Board board, List<Mat> detectedCorners, Mat detectedIds, List<Mat> rejectedCorners)
        {
            var ids = IdsOf(detectedIds).ToList();
            var known = ids.Select(id => Array.IndexOf(board.ids, id)).ToList();
            if (known.Count(i => i >= 0) == 0 || rejectedCorners.Count == 0) return;
            var objPts = new List<Point2f>();
            var imgPts = new List<Point2f>();
            for (int i = 0; i < ids.Count; i++)
            {
                if (known[i] < 0) continue;
                objPts.AddRange(board.objPoints[known[i]].Select(p => new Point2f(p.X, p.Y)));
                imgPts.AddRange(ToPoints(detectedCorners[i]));
            }
            using var h = Cv.Run(() => Cv2.FindHomography(InputArray.Create(objPts), InputArray.Create(imgPts)));
            if (h.Empty()) return;
            var rejected = ToPoints(rejectedCorners);
            var used = new bool[rejected.Length];
            var dict = board.dictionary.d;
            for (int b = 0; b < board.ids.Length; b++)
            {
                if (ids.Contains(board.ids[b])) continue;
                var expected = Cv2.PerspectiveTransform(board.objPoints[b].Select(p => new Point2f(p.X, p.Y)), h);
                for (int r = 0; r < rejected.Length; r++)
                {
                    if (used[r] || rejected[r].Length != 4) continue;
                    for (int rot = 0; rot < 4; rot++)
                    {
                        var cand = Enumerable.Range(0, 4).Select(k => rejected[r][(k + rot) % 4]).ToArray();
                        if (Enumerable.Range(0, 4).Max(k => cand[k].DistanceTo(expected[k])) > 10) continue;
                        using var bits = ReadBits(image.m, cand, dict.MarkerSize);
                        if (dict.GetDistanceToId(bits, board.ids[b], false) > dict.MaxCorrectionBits) continue;
                        used[r] = true;
                        detectedCorners.Add(new Mat(Corners(cand)));
                        ids.Add(board.ids[b]);
                        break;
                    }
                    if (used[r]) break;
                }
            }
            for (int r = rejected.Length - 1; r >= 0; r--)
            {
                if (!used[r]) continue;
                rejectedCorners[r].Dispose();
                rejectedCorners.RemoveAt(r);
            }
            detectedIds.Swap(Cv2Mat.FromArray(ids.ToArray()));
        }

        /// <summary>
        /// Calibrates from board views: counter gives the number of markers of each view, in the
        /// order of corners and ids. Returns the RMS reprojection error.
        /// </summary>
        public static double calibrateCameraAruco(List<Mat> corners, Mat ids, Mat counter, Board board, Size imageSize, Mat cameraMatrix, Mat distCoeffs, List<Mat> rvecs, List<Mat> tvecs, int flags)
        {
            int[] allIds = IdsOf(ids), counts = IdsOf(counter);
            var objectPoints = new List<Cv2Mat>();
            var imagePoints = new List<Cv2Mat>();
            int at = 0;
            foreach (int n in counts)
            {
                var obj = new List<Point3f>();
                var img = new List<Point2f>();
                for (int i = at; i < at + n; i++)
                {
                    int b = Array.IndexOf(board.ids, allIds[i]);
                    if (b < 0) continue;
                    obj.AddRange(board.objPoints[b]);
                    img.AddRange(ToPoints(corners[i]));
                }
                at += n;
                objectPoints.Add(Cv2Mat.FromArray(obj.ToArray()));
                imagePoints.Add(Cv2Mat.FromArray(img.ToArray()));
            }
            Cv2Mat[] rv = null, tv = null;
            try
            {
                double rms = Cv.Run(() => Cv2.CalibrateCamera(objectPoints, imagePoints, imageSize.ToCv(), cameraMatrix.m, distCoeffs.m, out rv, out tv, (CalibrationFlags)flags));
                rvecs.Clear();
                tvecs.Clear();
                rvecs.AddRange(rv.Select(m => new Mat(m)));
                tvecs.AddRange(tv.Select(m => new Mat(m)));
                return rms;
            }
            finally
            {
                objectPoints.ForEach(m => m.Dispose());
                imagePoints.ForEach(m => m.Dispose());
            }
        }

        // Samples the marker cells (inside a one-cell border) of the quad, Otsu-thresholded.
        private static Cv2Mat ReadBits(Cv2Mat image, Point2f[] quad, int markerSize)
        {
            const int cell = 8;
            int cells = markerSize + 2, side = cells * cell;
            var dst = new[] { new Point2f(0, 0), new Point2f(side - 1, 0), new Point2f(side - 1, side - 1), new Point2f(0, side - 1) };
            using var gray = image.Channels() == 1 ? image.Clone() : image.CvtColor(ColorConversionCodes.BGR2GRAY);
            using var m = Cv2.GetPerspectiveTransform(quad, dst);
            using var warped = gray.WarpPerspective(m, new OpenCvSharp.Size(side, side));
            using var bin = warped.Threshold(125, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
            var bits = new Cv2Mat(markerSize, markerSize, MatType.CV_8UC1);
            for (int y = 0; y < markerSize; y++)
                for (int x = 0; x < markerSize; x++)
                {
                    using var c = new Cv2Mat(bin, new OpenCvSharp.Rect((x + 1) * cell + 2, (y + 1) * cell + 2, cell - 4, cell - 4));
                    bits.Set(y, x, (byte)(Cv2.CountNonZero(c) * 2 > c.Total() ? 1 : 0));
                }
            return bits;
        }

        // A 1 x 4 CV_32FC2 Mat of a marker's corners (column typed Mat: Mat<T>.Reshape would take dimensions).
        private static Cv2Mat Corners(Point2f[] q)
        {
            using Cv2Mat column = Cv2Mat.FromArray(q);
            using var row = column.Reshape(2, 1);
            return row.Clone();
        }

        private static void Fill(List<Mat> list, Point2f[][] quads)
        {
            list.Clear();
            foreach (var q in quads) list.Add(new Mat(Corners(q)));
        }

        private static Point2f[] ToPoints(Mat m)
        {
            using var flat = m.m.Reshape(2, (int)m.m.Total());
            return flat.GetArray(out Point2f[] a) ? a : a;
        }
        private static Point2f[][] ToPoints(List<Mat> list) => list.Select(ToPoints).ToArray();
        private static int[] IdsOf(Mat ids)
        {
            if (ids.empty()) return new int[0];
            using var flat = ids.m.Reshape(1, (int)ids.m.Total());
            return flat.GetArray(out int[] a) ? a : a;
        }
    }
}
