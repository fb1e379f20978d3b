// Stand-in for OpenCV for Unity's VideoCapture and Videoio property ids, handed on to
// OpenCvSharp's VideoCapture.
using OpenCVForUnity.CoreModule;
using Cv2Capture = OpenCvSharp.VideoCapture;
using CaptureProperty = OpenCvSharp.VideoCaptureProperties;

namespace OpenCVForUnity.VideoioModule
{
    public static class Videoio
    {
        public const int CAP_PROP_BRIGHTNESS = 10, CAP_PROP_GAIN = 14, CAP_PROP_EXPOSURE = 15, CAP_PROP_FPS = 5,
            CAP_PROP_AUTO_EXPOSURE = 21, CAP_PROP_FOCUS = 28, CAP_PROP_AUTOFOCUS = 39, CAP_PROP_BACKEND = 42,
            CAP_PROP_AUTO_WB = 44, CAP_PROP_WB_TEMPERATURE = 45;
    }

    public class VideoCapture
    {
        readonly Cv2Capture capture;

        public VideoCapture(int index) { capture = Cv.Run(() => new Cv2Capture(index)); }

        public bool isOpened() => capture.IsOpened();
        public bool grab() => Cv.Run(() => capture.Grab());
        public bool read(Mat image) => Cv.Run(() => capture.Read(image.m));
        public bool set(int propId, double value) => Cv.Run(() => capture.Set((CaptureProperty)propId, value));
        public double get(int propId) => Cv.Run(() => capture.Get((CaptureProperty)propId));
        public void release() => capture.Release();
    }
}
