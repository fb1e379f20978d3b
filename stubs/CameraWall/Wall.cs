// Stand-in for the camera, projector and wall of an installation, played together: a camera on the
// floor in front of the wall sees the projected screen, slightly off-axis and through a lens with a
// little barrel distortion, and the arrows in it.
// WebCamTexture.devices lists it after Install(); the VideoCapture stand-in opens it by that index.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using OpenCvSharp;
using UnityEngine;

namespace CameraWall
{
    public static class Wall
    {
        public const string DeviceName = "Wall camera (stand-in)";
        internal const int FrameWidth = 1920, FrameHeight = 1080;

        // Wall space in metres: x right, y up, z out of the wall; the screen is centred on the origin.
        private const double ScreenWidthMetres = 2.4, Focal = 2850;
        private static readonly double[] CameraPosition = { 0.15, -1.0, 4.0 };
        private static readonly double[] ArrowDirection = Normalize(new[] { 0.0, 0.12, 1.0 });

        private static readonly System.Random random = new System.Random();
        private static readonly Lazy<OpenCvSharp.Mat> noiseField = new Lazy<OpenCvSharp.Mat>(() =>
        {
            var field = new OpenCvSharp.Mat(FrameHeight + 64, FrameWidth + 64, MatType.CV_32FC3);
            Cv2.Randn(field, Scalar.All(0), Scalar.All(2));
            return field;
        });
        private static OpenCvSharp.Mat Noise => noiseField.Value;
        private static readonly List<UnityEngine.Vector2> arrows = new List<UnityEngine.Vector2>();
        // The lens: a slight barrel distortion (OpenCV's k1 at the focal length), as webcams have.
        // The map gives each frame pixel the point of the undistorted picture that it shows.
        private const double LensK1 = -0.15;
        private static readonly Lazy<OpenCvSharp.Mat> lensMap = new Lazy<OpenCvSharp.Mat>(() =>
        {
            var pixels = new Point2f[FrameWidth * FrameHeight];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Point2f(i % FrameWidth, i / FrameWidth);
            using var camera = OpenCvSharp.Mat.FromArray(new double[,] { { Focal, 0, FrameWidth / 2 }, { 0, Focal, FrameHeight / 2 }, { 0, 0, 1 } });
            using var lens = OpenCvSharp.Mat.FromArray(new double[] { LensK1, 0, 0, 0 });
            using OpenCvSharp.Mat distorted = OpenCvSharp.Mat.FromArray(pixels), ideal = new OpenCvSharp.Mat();
            Cv2.UndistortPoints(distorted, ideal, camera, lens, null, camera);
            return ideal.Reshape(2, FrameHeight).Clone();
        });

        /// <summary>The index of the device in WebCamTexture.devices; -1 before Install.</summary>
        public static int DeviceIndex { get; private set; } = -1;

        /// <summary>The picture the screen shows now (a new BGR Mat, top row first, disposed by the wall); by default the topmost
        /// active full-screen Image or RawImage, black when none.</summary>
        public static Func<OpenCvSharp.Mat> ScreenSource = ScreenPicture.Capture;

        /// <summary>True covers the projection: the wall shows nothing, the arrows stay.</summary>
        public static bool Covered { get; set; }

        /// <summary>Lists the device in WebCamTexture.devices (once).</summary>
        public static void Install()
        {
            if (DeviceIndex >= 0) return;
            DeviceIndex = WebCamTexture.devices.Length;
            EngineLoop.AddWebCamDevice(DeviceName);
        }

        internal static bool IsDevice(int index) => DeviceIndex >= 0 && index == DeviceIndex;

        /// <summary>An arrow hits the wall at screen pixel (x, y), origin bottom-left, and the impact
        /// sensor reports it: the datagram "impact" to 127.0.0.1:port.</summary>
        public static void Shoot(float x, float y, int port = 45454)
        {
            lock (arrows) arrows.Add(new UnityEngine.Vector2(x, y));
            using var udp = new UdpClient();
            byte[] datagram = Encoding.ASCII.GetBytes("impact");
            udp.Send(datagram, datagram.Length, "127.0.0.1", port);
        }

        /// <summary>All arrows are pulled out of the wall.</summary>
        public static void Pull()
        {
            lock (arrows) arrows.Clear();
        }

        /// <summary>One camera frame (BGR) with the given light factor and brightness offset.</summary>
        internal static void Render(OpenCvSharp.Mat frame, double gainFactor, double brightnessOffset)
        {
            using var light = new OpenCvSharp.Mat(FrameHeight, FrameWidth, MatType.CV_8UC3, Scalar.All(0));
            double screenHeightMetres = ScreenWidthMetres * Screen.height / Screen.width;
            if (!Covered)
            {
                using OpenCvSharp.Mat screen = ScreenSource();
                if (screen != null && !screen.Empty())
                {
                    var from = new[] { new Point2f(0, 0), new Point2f(screen.Cols, 0), new Point2f(screen.Cols, screen.Rows), new Point2f(0, screen.Rows) };
                    double w = ScreenWidthMetres / 2, h = screenHeightMetres / 2;
                    var to = new[] { Project(-w, h, 0), Project(w, h, 0), Project(w, -h, 0), Project(-w, -h, 0) };
                    using var homography = Cv2.GetPerspectiveTransform(from, to);
                    Cv2.WarpPerspective(screen, light, homography, light.Size());
                }
            }
            lock (arrows)
            {
                foreach (var hit in arrows)
                {
                    double x = (hit.x / Screen.width - 0.5) * ScreenWidthMetres;
                    double y = (hit.y / Screen.height - 0.5) * screenHeightMetres;
                    // Shaft from the tip in the wall, fletching near the nock.
                    DrawArrowPart(light, x, y, 0.0, 0.6, 0.004, new Scalar(18, 18, 18));
                    DrawArrowPart(light, x, y, 0.45, 0.57, 0.022, new Scalar(40, 40, 170));
                }
            }
            // Through the lens; then the wall's ambient light, the camera's light factor, brightness
            // offset and sensor noise.
            using OpenCvSharp.Mat seen = new OpenCvSharp.Mat(), none = new OpenCvSharp.Mat();
            Cv2.Remap(light, seen, lensMap.Value, none, InterpolationFlags.Linear);
            using var exposed = new OpenCvSharp.Mat();
            seen.ConvertTo(exposed, MatType.CV_32FC3, 0.92 * gainFactor, 20 * gainFactor + brightnessOffset);
            // Each frame takes its noise from another place of one larger noise field.
            using var noise = new OpenCvSharp.Mat(Noise, new OpenCvSharp.Rect(random.Next(64), random.Next(64), FrameWidth, FrameHeight));
            Cv2.Add(exposed, noise, exposed);
            exposed.ConvertTo(frame, MatType.CV_8UC3);
        }

        private static void DrawArrowPart(OpenCvSharp.Mat image, double x, double y, double from, double to, double radius, Scalar color)
        {
            double[] a = { x + ArrowDirection[0] * from, y + ArrowDirection[1] * from, ArrowDirection[2] * from };
            double[] b = { x + ArrowDirection[0] * to, y + ArrowDirection[1] * to, ArrowDirection[2] * to };
            Point2f pa = Project(a[0], a[1], a[2]), pb = Project(b[0], b[1], b[2]);
            double length = Math.Max(1e-6, Math.Sqrt((pb.X - pa.X) * (pb.X - pa.X) + (pb.Y - pa.Y) * (pb.Y - pa.Y)));
            double nx = -(pb.Y - pa.Y) / length, ny = (pb.X - pa.X) / length;
            double ha = Focal * radius / Depth(a), hb = Focal * radius / Depth(b);
            var outline = new[]
            {
                new Point(pa.X + nx * ha, pa.Y + ny * ha), new Point(pb.X + nx * hb, pb.Y + ny * hb),
                new Point(pb.X - nx * hb, pb.Y - ny * hb), new Point(pa.X - nx * ha, pa.Y - ny * ha)
            };
            Cv2.FillConvexPoly(image, outline, color, LineTypes.AntiAlias);
        }

        // The camera looks at the screen centre; image x runs right, y down.
        private static Point2f Project(double x, double y, double z)
        {
            double[] d = { x - CameraPosition[0], y - CameraPosition[1], z - CameraPosition[2] };
            double[] forward = Normalize(new[] { -CameraPosition[0], -CameraPosition[1], -CameraPosition[2] });
            double[] right = Normalize(Cross(forward, new[] { 0.0, 1.0, 0.0 }));
            double[] down = Cross(forward, right);
            double depth = Dot(d, forward);
            return new Point2f((float)(Focal * Dot(d, right) / depth + FrameWidth / 2), (float)(Focal * Dot(d, down) / depth + FrameHeight / 2));
        }

        private static double Depth(double[] p) =>
            Dot(new[] { p[0] - CameraPosition[0], p[1] - CameraPosition[1], p[2] - CameraPosition[2] },
                Normalize(new[] { -CameraPosition[0], -CameraPosition[1], -CameraPosition[2] }));

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        private static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        private static double[] Normalize(double[] v)
        {
            double n = Math.Sqrt(Dot(v, v));
            return new[] { v[0] / n, v[1] / n, v[2] / n };
        }
    }
}
