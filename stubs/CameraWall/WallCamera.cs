// Stand-in for the camera device of the camera-and-wall stand-in: the controls a webcam driver
// offers (exposure, gain, brightness, automatic exposure; no focus or white-balance control) and
// its frames, each the wall as it is when the frame is read.
using System;
using OpenCVForUnity.VideoioModule;

namespace CameraWall
{
    internal sealed class WallCamera
    {
        private double exposure = -6, gain, brightness = 128;
        private bool automaticExposure = true;

        public bool Set(int propId, double value)
        {
            switch (propId)
            {
                case Videoio.CAP_PROP_EXPOSURE: exposure = Math.Clamp(value, -13, -1); return true;
                case Videoio.CAP_PROP_GAIN: gain = Math.Clamp(value, 0, 255); return true;
                case Videoio.CAP_PROP_BRIGHTNESS: brightness = Math.Clamp(value, 0, 255); return true;
                // 0.75 selects automatic exposure, 0.25 manual.
                case Videoio.CAP_PROP_AUTO_EXPOSURE: automaticExposure = value >= 0.5; return true;
                default: return false;
            }
        }

        public double Get(int propId)
        {
            switch (propId)
            {
                case Videoio.CAP_PROP_EXPOSURE: return exposure;
                case Videoio.CAP_PROP_GAIN: return gain;
                case Videoio.CAP_PROP_BRIGHTNESS: return brightness;
                case Videoio.CAP_PROP_AUTO_EXPOSURE: return automaticExposure ? 0.75 : 0.25;
                case Videoio.CAP_PROP_FPS: return 30;
                case Videoio.CAP_PROP_FRAME_WIDTH: return Wall.FrameWidth;
                case Videoio.CAP_PROP_FRAME_HEIGHT: return Wall.FrameHeight;
                default: return -1;
            }
        }

        /// <summary>Automatic exposure meters a white wall to about 80 %; manual exposure doubles the
        /// light per step, gain adds 1 dB per 20.</summary>
        public bool Read(OpenCvSharp.Mat image)
        {
            double light = automaticExposure ? 0.8 : 0.8 * Math.Pow(2, exposure + 6);
            Wall.Render(image, light * Math.Pow(10, gain / 400), (brightness - 128) * 0.5);
            return true;
        }
    }
}
