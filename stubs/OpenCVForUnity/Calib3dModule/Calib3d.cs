// Stand-in for OpenCV for Unity's Calib3d: undistortion through OpenCvSharp, and the calibration
// flag values.
using OpenCVForUnity.CoreModule;
using OpenCvSharp;
using Mat = OpenCVForUnity.CoreModule.Mat;

namespace OpenCVForUnity.Calib3dModule
{
    public static class Calib3d
    {
        public const int CALIB_RATIONAL_MODEL = 16384, CALIB_THIN_PRISM_MODEL = 32768, CALIB_TILTED_MODEL = 262144;

        public static void undistort(Mat src, Mat dst, Mat cameraMatrix, Mat distCoeffs) =>
            Cv.Run(() => Cv2.Undistort(src.m, dst.m, cameraMatrix.m, distCoeffs.m));
    }
}
