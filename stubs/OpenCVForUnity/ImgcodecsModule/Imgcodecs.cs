// Stand-in for OpenCV for Unity's Imgcodecs: image files read and written through OpenCvSharp
// (colour images in BGR order).
using OpenCVForUnity.CoreModule;
using OpenCvSharp;
using Mat = OpenCVForUnity.CoreModule.Mat;

namespace OpenCVForUnity.ImgcodecsModule
{
    public static class Imgcodecs
    {
        /// <summary>An empty Mat when the file cannot be read.</summary>
        public static Mat imread(string filename) => new Mat(Cv.Run(() => Cv2.ImRead(filename)));

        public static bool imwrite(string filename, Mat img) => Cv.Run(() => Cv2.ImWrite(filename, img.m));
    }
}
