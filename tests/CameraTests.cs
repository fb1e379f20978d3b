using System;
using CameraWall;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class CameraTests : SceneTest
    {
        /// <summary>
        /// The camera's BGR frame as 8-bit gray, row by row. Pixel i is at x = i % width, y = i /
        /// width, with y growing downward.
        /// </summary>
        private static byte[] Gray(IImageProvider camera, out int width)
        {
            Mat frame = camera.getImage(0), gray = new Mat();
            Imgproc.cvtColor(frame, gray, Imgproc.COLOR_BGR2GRAY);
            width = gray.cols();
            var pixels = new byte[gray.total()];
            gray.get(0, 0, pixels);
            return pixels;
        }

        [Fact]
        public void TheWallCameraSeesTheWhiteScreenAsABrightQuadAndAnArrowAtItsHitPoint()
        {
            Wall.Install();
            var canvas = new GameObject("Canvas", typeof(RectTransform));
            var white = new GameObject("White", typeof(RectTransform), typeof(Image));
            white.transform.SetParent(canvas.transform);
            var fill = (RectTransform)white.transform;
            // With anchors 0 to 1 and a sizeDelta of 0, the white image is exactly the size of the
            // canvas.
            fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one; fill.sizeDelta = Vector2.zero;

            var camera = new WebcamImageProvider(Wall.DeviceIndex, -6, 0, 128, 0, Wall.DeviceName, WebCamTexture.devices.Length);
            byte[] before = Gray(camera, out int w);
            Assert.True(camera.LastFrameReadSucceeded && camera.LastFrameDimensionsValid);
            // The quad's corners are the extreme bright pixels; its diagonals cross at the screen centre.
            double tl = double.MaxValue, br = double.MinValue, tr = double.MinValue, bl = double.MaxValue;
            (double x, double y) ptl = default, pbr = default, ptr = default, pbl = default;
            int bright = 0;
            for (int i = 0; i < before.Length; i++)
            {
                // Only pixels of 128 or more belong to the white quad.
                if (before[i] < 128) continue;
                bright++;
                double x = i % w, y = i / w;
                if (x + y < tl) { tl = x + y; ptl = (x, y); }
                if (x + y > br) { br = x + y; pbr = (x, y); }
                if (x - y > tr) { tr = x - y; ptr = (x, y); }
                if (x - y < bl) { bl = x - y; pbl = (x, y); }
            }
            // The quad must fill more than half of the frame.
            Assert.True(bright > before.Length / 2);
            double dx1 = pbr.x - ptl.x, dy1 = pbr.y - ptl.y, dx2 = pbl.x - ptr.x, dy2 = pbl.y - ptr.y;
            // Where the two diagonals cross. t is the fraction along the top-left to bottom-right
            // diagonal, from a 2D cross-product solution. The denominator is 0 only if the
            // diagonals are parallel.
            double t = ((ptr.x - ptl.x) * dy2 - (ptr.y - ptl.y) * dx2) / (dx1 * dy2 - dy1 * dx2);
            (double x, double y) centre = (ptl.x + t * dx1, ptl.y + t * dy1);

            // 960, 540 is the middle of the 1920 by 1080 screen, so the hit should appear at the
            // quad's centre.
            Wall.Shoot(960, 540);
            byte[] after = Gray(camera, out _);
            int darkened = 0, lowest = -1;
            for (int i = 0; i < after.Length; i++)
            {
                // A pixel belongs to the arrow only if it got at least 80 gray levels darker.
                if (before[i] - after[i] < 80) continue;
                darkened++;
                // The last such index has the largest y, so it is the bottommost pixel of the
                // shaft.
                lowest = i;
            }
            // A shaft, whose bottommost point is the hit point.
            Assert.True(darkened > 250);
            Assert.True(Math.Abs(lowest % w - centre.x) < 6 && Math.Abs(lowest / w - centre.y) < 6, $"tip {lowest % w},{lowest / w} centre {centre}");

            Wall.Pull();
            byte[] pulled = Gray(camera, out _);
            int left = 0;
            // After the pull, no pixel may remain 80 levels darker than before the shot.
            for (int i = 0; i < pulled.Length; i++) if (before[i] - pulled[i] >= 80) left++;
            Assert.Equal(0, left);
            camera.close();
        }

        [Fact]
        public void AnUnknownCameraIndexThrowsTheCvExceptionCalibrationCatches()
        {
            Wall.Install();
            int count = WebCamTexture.devices.Length;
            // Indices start at 0, so the device count itself is one past the last camera.
            Assert.Throws<CvException>(() => new WebcamImageProvider(count, -6, 0, 128, -1, "unknown", count));
        }
    }
}
