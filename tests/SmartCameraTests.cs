using System.Collections.Generic;
using System.IO;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SmartCameraTests
    {
        // A camera that sees the 640x480 screen pixel for pixel, on a clean light gray background.
        private static (SmartCamera camera, Mat background) CalibratedCamera()
        {
            // Resets the engine loop before any object is built.
            EngineLoop.Reset();
            string dir = Directory.CreateTempSubdirectory().FullName;
            string transform = Path.Combine(dir, "perspective_transform.txt");
            // A row-major 3x3 identity, so camera pixels map one to one onto the 640x480 screen.
            File.WriteAllLines(transform, new[] { "1", "0", "0", "0", "1", "0", "0", "0", "1" });
            Mat background = new Mat(480, 640, CvType.CV_8UC1, new Scalar(205));
            Imgcodecs.imwrite(Path.Combine(dir, "background.png"), background);
            SmartCamera camera = new GameObject("camera").AddComponent<SmartCamera>();
            camera.SetPerspectiveTransform(transform, 640, 480);
            camera.SetBackgroundImage(Path.Combine(dir, "background.png"));
            return (camera, background);
        }

        [Fact]
        public void DarkShaftOnTheBackgroundIsFoundWithItsTipNearTheDrawnTip()
        {
            var (camera, background) = CalibratedCamera();
            Mat shot = background.clone();
            // A dark line of width 6 on the 205 background. The tip is its end at (300, 260), and
            // the hit must lie within 10 px of it.
            Imgproc.line(shot, new Point(420, 130), new Point(300, 260), new Scalar(35), 6);
            Assert.True(camera.ProcessImpactImage(shot, out List<Vector2> hits));
            Assert.Single(hits);
            Assert.InRange(Vector2.Distance(hits[0], new Vector2(300, 260)), 0, 10);
        }

        [Fact]
        public void CleanBackgroundGivesNoArrow()
        {
            var (camera, background) = CalibratedCamera();
            // The return value is not checked; only the empty list matters.
            camera.ProcessImpactImage(background.clone(), out List<Vector2> hits);
            Assert.Empty(hits);
        }
    }
}
