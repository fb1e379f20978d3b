// Stand-in for OpenCV for Unity's VideoCapture and Videoio constants: a camera index is handed on
// to OpenCvSharp's VideoCapture, or to the camera-and-wall stand-in (stubs/CameraWall) when the
// index is the one it registered.
using CameraWall;
using OpenCVForUnity.CoreModule;
using Cv2 = OpenCvSharp;

namespace OpenCVForUnity.VideoioModule
{
    public static class Videoio
    {
        public const int CAP_ANY = 0;
        public const int CAP_PROP_FRAME_WIDTH = 3, CAP_PROP_FRAME_HEIGHT = 4, CAP_PROP_FPS = 5,
            CAP_PROP_BRIGHTNESS = 10, CAP_PROP_GAIN = 14, CAP_PROP_EXPOSURE = 15, CAP_PROP_AUTO_EXPOSURE = 21,
            CAP_PROP_FOCUS = 28, CAP_PROP_AUTOFOCUS = 39, CAP_PROP_BACKEND = 42, CAP_PROP_AUTO_WB = 44,
            CAP_PROP_WB_TEMPERATURE = 45;
    }

    public class VideoCapture : DisposableObject
    {
        private Cv2.VideoCapture camera;
        private WallCamera wall;

        public bool open(int index, int apiPreference)
        {
            release();
            if (Wall.IsDevice(index))
            {
                wall = new WallCamera();
                return true;
            }
            camera = Cv.Run(() => new Cv2.VideoCapture(index, (Cv2.VideoCaptureAPIs)apiPreference));
            return camera.IsOpened();
        }

        public bool set(int propId, double value) =>
            wall != null ? wall.Set(propId, value) : camera != null && Cv.Run(() => camera.Set((Cv2.VideoCaptureProperties)propId, value));

        public double get(int propId) =>
            wall != null ? wall.Get(propId) : camera != null ? Cv.Run(() => camera.Get((Cv2.VideoCaptureProperties)propId)) : 0;

        public bool grab() => wall != null || camera != null && Cv.Run(() => camera.Grab());

        public bool read(Mat image) => wall != null ? wall.Read(image.m) : camera != null && Cv.Run(() => camera.Read(image.m));

        public void release()
        {
            camera?.Dispose();
            camera = null;
            wall = null;
        }

        protected override void DisposeNative() => release();
    }
}
