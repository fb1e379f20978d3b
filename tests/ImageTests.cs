using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCVForUnity.ArucoModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UtilsModule;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ImageTests
    {
        // The texture's red channel as a top-down gray Mat.
        private static Mat ToGray(Texture2D t)
        {
            // GetPixels32 rows start at the bottom, while Mat rows start at the top, hence row
            // height - 1 - y. Only red is read, which holds for gray images.
            var px = t.GetPixels32();
            var mat = new Mat(t.height, t.width, CvType.CV_8UC1);
            for (int y = 0; y < t.height; y++)
                mat.put(t.height - 1 - y, 0, Enumerable.Range(0, t.width).Select(x => px[y * t.width + x].r).ToArray());
            return mat;
        }

        private static (List<int> ids, List<Mat> corners) Detect(Mat gray, Dictionary dictionary)
        {
            var corners = new List<Mat>();
            var ids = new MatOfInt();
            // Default detector parameters, with no tuning.
            Aruco.detectMarkers(gray, dictionary, corners, ids, DetectorParameters.create());
            var list = new List<int>();
            Converters.Mat_to_vector_int(ids, list);
            return (list, corners);
        }

        [Fact]
        public void ArucoImageMarkersAreFoundWithTheirIdsInTheirCorners()
        {
            var (ids, corners) = Detect(ToGray(ImageGenerator.GenerateArucoImage(1280, 720)), Aruco.getPredefinedDictionary(Aruco.DICT_4X4_50));
            var expected = new Dictionary<int, (double x, double y)> {
                // Expected marker centres, the mean of the four corners, within ±2 px. The layout
                // is symmetric: 1280 - 110 = 1170 and 720 - 110 = 610.
                [ImageGenerator.ARUCO_TOP_LEFT_ID] = (110, 110), [ImageGenerator.ARUCO_TOP_RIGHT_ID] = (1170, 110),
                [ImageGenerator.ARUCO_BOTTOM_LEFT_ID] = (110, 610), [ImageGenerator.ARUCO_BOTTOM_RIGHT_ID] = (1170, 610) };
            Assert.Equal(expected.Keys.OrderBy(i => i), ids.OrderBy(i => i));
            for (int i = 0; i < ids.Count; i++)
            {
                var pts = new List<Point>();
                Converters.Mat_to_vector_Point2f(corners[i], pts);
                Assert.InRange(pts.Average(p => p.x), expected[ids[i]].x - 2, expected[ids[i]].x + 2);
                Assert.InRange(pts.Average(p => p.y), expected[ids[i]].y - 2, expected[ids[i]].y + 2);
            }
        }

        [Fact]
        public void ArucoBoardShowsAllSixtyFourMarkers()
        {
            var texture = ImageGenerator.GenerateArucoBoard(800, out GridBoard board);
            var (ids, _) = Detect(ToGray(texture), board.dictionary);
            // The board must show exactly the ids 0 to 63.
            Assert.Equal(Enumerable.Range(0, 64), ids.OrderBy(i => i));
        }

        [Fact]
        public void FiveCrossImageHasDarkCrossesAtTheTuningShapes()
        {
            var texture = ImageGenerator.GenerateFiveCrossCalibrationImage(1280, 720);
            var shapes = ImageGenerator.GetCalibrationTuningReferenceShapes(1280, 720);
            Assert.Equal(5, shapes.Count);
            foreach (var s in shapes)
            {
                // GetPixel counts y from the bottom, so the shape's y is mirrored about row 719 of
                // the 720-high texture.
                int x = (int)s.Position.x, y = 719 - (int)s.Position.y;
                // The arm is cut 2 px short so the probes land inside the cross. The diagonal
                // (arm, arm) lies off the cross and must be white.
                int arm = (int)s.Length - 2;
                foreach (var (dx, dy) in new[] { (0, 0), (arm, 0), (-arm, 0), (0, arm), (0, -arm) })
                    Assert.Equal(0, texture.GetPixel(x + dx, y + dy).r);
                Assert.Equal(1f, texture.GetPixel(x + arm, y + arm).r);
            }
            Assert.Equal(1f, texture.GetPixel(640, 200).r);
        }

        [Fact]
        public void ArucoImageNeedsRoomForItsCornerMarkers()
        {
            // At 200x200 the four corner markers do not fit, and generation throws.
            Assert.Throws<CvException>(() => ImageGenerator.GenerateArucoImage(200, 200));
        }

        [Fact]
        public void OneImageProviderReturnsThePictureAndUndistortsOnceCalibrated()
        {
            string path = Path.Combine(Path.GetTempPath(), "oneimage-" + System.Guid.NewGuid() + ".png");
            // A white 640x480 BGR image with a black dot of radius 4 at (560, 400), far enough
            // from the centre for the distortion to move it.
            var picture = new Mat(480, 640, CvType.CV_8UC3, new Scalar(255, 255, 255));
            Imgproc.circle(picture, new Point(560, 400), 4, new Scalar(0, 0, 0), -1);
            Assert.True(Imgcodecs.imwrite(path, picture));

            var provider = new OneImageProvider(path);
            Mat raw = provider.getImage();
            using (var diff = new Mat())
            {
                Core.absdiff(raw, picture, diff);
                // PNG is lossless, so the reloaded image must match exactly.
                Assert.Equal(0, Core.sumElems(diff).val.Sum());
            }

            var k = new Mat(3, 3, CvType.CV_64FC1);
            // fx = fy = 500, principal point (320, 240), and only k1 = -0.3 as distortion.
            k.put(0, 0, 500, 0, 320, 0, 500, 240, 0, 0, 1);
            var dist = new Mat(1, 5, CvType.CV_64FC1);
            dist.put(0, 0, -0.3, 0, 0, 0, 0);
            provider.SetCameraMatrix(k, dist);
            // Setting the calibration leaves an image already loaded as it was. Undistortion shows
            // only after setImage reloads the file.
            Assert.Same(raw, provider.getImage());
            provider.setImage(path);
            File.Delete(path);

            // The dot now sits where the lens model sends it back to (560, 400).
            using var gray = new Mat();
            Imgproc.cvtColor(provider.getImage(), gray, Imgproc.COLOR_BGR2GRAY);
            // Inverted so the dark dot becomes 255, and the binary moments give its centroid.
            Imgproc.threshold(gray, gray, 128, 255, Imgproc.THRESH_BINARY_INV);
            var m = Imgproc.moments(gray, true);
            // Re-distorts the centroid with f = 1 + k1·r². E.g. ux 0.55 and uy 0.367 give f ≈
            // 0.869 and map back to about (559, 399.5), while the centroid itself sits near x 595.
            double ux = (m.m10 / m.m00 - 320) / 500, uy = (m.m01 / m.m00 - 240) / 500;
            double f = 1 - 0.3 * (ux * ux + uy * uy);
            Assert.InRange(320 + 500 * ux * f, 558.5, 561.5);
            Assert.InRange(240 + 500 * uy * f, 398.5, 401.5);
            Assert.True(m.m10 / m.m00 > 580);
        }
    }
}
