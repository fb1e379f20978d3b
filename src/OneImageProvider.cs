/*
 * Serves one still image, read from disk with OpenCV, through the camera provider interface. Every
 * camera control setter reports failure and the parameter getters return fixed 0 or -1 values.
 * Undistortion uses the matrices stored by SetCameraMatrix, so it applies only to images loaded by
 * setImage after that call, never to the constructor's load.
 */
using OpenCVForUnity.Calib3dModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;

public class OneImageProvider : IImageProvider {

    Mat image;
    Mat camMatrix, camMatrixDistCoeffs;

    public int Fps => 30;
    public int BackendId => -1;
    public bool UsesAutomaticExposure => false;
    public string CameraControlSummary => "single image; camera controls unavailable";
    public bool PauseGrabbing {
        get => false;
        set { }
    }

    public OneImageProvider(string path) {
        setImage(path);
    }
    /// <summary>
    /// skipFrames is ignored; every caller gets the same stored Mat, so releasing it affects later
    /// calls.
    /// </summary>
    public Mat getImage(int skipFrames = 2) {
        return image;
    }

    public void close() { }

    public bool SetAutoFocus(bool value) => false;
    public bool SetAutoExposure(bool value) => false;
    public bool SetAutoWhiteBalance(bool value) => false;

    public void setImage(string path) {
        image = Imgcodecs.imread(path);
        if (camMatrix != null) {
            Mat undistorted = new Mat();
            Calib3d.undistort(image, undistorted, camMatrix, camMatrixDistCoeffs);
            // The raw decoded Mat is freed here because image is reassigned to the corrected copy
            // on the next line.
            image.release();
            image = undistorted;
        }
    }

    public void GetCameraMatrix(out Mat camMatrix, out Mat distCoeff) {
        // Returns fresh empty Mats rather than the matrices stored by SetCameraMatrix.
        camMatrix = new Mat();
        distCoeff = new Mat();
    }

    public bool SetBrightness(int value) => false;
    public bool SetExposure(int value) => false;
    public bool SetGain(int value) => false;
    public bool SetFocus(int value) => false;
    public bool SetWhiteBalance(int value) => false;

    public void GetCurrentParameters(out int exposure, out int gain, out int brightness) {
        exposure = 0;
        gain = 0;
        brightness = 0;
    }

    public void GetCurrentOpticalParameters(out int focus, out int whiteBalance) {
        focus = -1;
        whiteBalance = -1;
    }

    public void GetCurrentAutomaticOpticalStates(out double autoFocus, out double autoWhiteBalance) {
        autoFocus = -1;
        autoWhiteBalance = -1;
    }

    public bool IsCameraPropertyUnsupported(string propertyName) {
        return false;
    }

    /// <summary>
    /// Stores references only; the current image is not reprocessed until setImage runs again.
    /// </summary>
    public void SetCameraMatrix(Mat camMatrix, Mat distCoeffs) {
        this.camMatrix = camMatrix;
        camMatrixDistCoeffs = distCoeffs;
    }
}
