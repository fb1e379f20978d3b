using System.Collections.Generic;
using OpenCVForUnity.Calib3dModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.VideoioModule;

/// <summary>
/// Frames of one camera through OpenCV's VideoCapture. Control mode 1 leaves exposure automatic;
/// 0 (manual) and -1 (unknown) set the given exposure. Every frame is checked against the size of
/// the first one, and undistorted while a camera matrix is set.
/// </summary>
public class WebcamImageProvider : IImageProvider {

    readonly VideoCapture capture;
    readonly string cameraName;
    readonly Mat rawFrame = new Mat();
    readonly Mat frame = new Mat();
    readonly int frameWidth, frameHeight;
    readonly HashSet<string> unsupportedProperties = new HashSet<string>();
    Mat camMatrix, distCoeffs;
    bool automaticExposure;

    public bool LastFrameReadSucceeded { get; private set; }
    public bool LastFrameDimensionsValid { get; private set; }
    /// <summary>
    /// Frames are read only inside getImage, so nothing grabs in the background; the flag is kept
    /// for callers that hold the camera for a series of reads.
    /// </summary>
    public bool PauseGrabbing { get; set; }

    public int Fps => (int)System.Math.Round(capture.get(Videoio.CAP_PROP_FPS));
    public int BackendId => (int)capture.get(Videoio.CAP_PROP_BACKEND);
    public bool UsesAutomaticExposure => automaticExposure;
    public string CameraControlSummary => cameraName + ": exposure " + (automaticExposure ? "automatic" : "manual") +
        (unsupportedProperties.Count == 0 ? ", all controls accepted" : ", unsupported " + string.Join("/", unsupportedProperties));

    /// <summary>
    /// Throws a CvException when the device id is not among the cameras or the camera gives no
    /// first frame.
    /// </summary>
    public WebcamImageProvider(int deviceId, int exposure, int gain, int brightness, int controlMode, string cameraName, int cameraCount) {
        this.cameraName = cameraName;
        if (deviceId < 0 || deviceId >= cameraCount) {
            throw new CvException($"Camera {deviceId} ({cameraName}) is not one of the {cameraCount} cameras");
        }
        capture = new VideoCapture(deviceId);
        if (!capture.isOpened()) {
            throw new CvException($"Camera {deviceId} ({cameraName}) could not be opened");
        }
        automaticExposure = controlMode == 1;
        SetAutoExposure(automaticExposure);
        if (!automaticExposure) {
            SetExposure(exposure);
        }
        SetGain(gain);
        SetBrightness(brightness);
        if (!capture.read(rawFrame) || rawFrame.empty()) {
            capture.release();
            throw new CvException($"Camera {deviceId} ({cameraName}) delivers no frame");
        }
        frameWidth = rawFrame.cols();
        frameHeight = rawFrame.rows();
    }

    /// <summary>
    /// Drops up to skipFrames queued frames and returns the next one. The returned Mat is reused by
    /// the next call; a failed read leaves the previous frame in it.
    /// </summary>
    public Mat getImage(int skipFrames = 2) {
        for (int i = 0; i < skipFrames && capture.grab(); i++) { }
        LastFrameReadSucceeded = capture.read(rawFrame) && !rawFrame.empty();
        LastFrameDimensionsValid = LastFrameReadSucceeded && rawFrame.cols() == frameWidth && rawFrame.rows() == frameHeight;
        if (LastFrameReadSucceeded) {
            if (camMatrix != null && !camMatrix.empty()) {
                Calib3d.undistort(rawFrame, frame, camMatrix, distCoeffs);
            } else {
                rawFrame.copyTo(frame);
            }
        }
        return frame;
    }

    public void close() {
        capture.release();
    }

    bool SetProperty(string name, int propId, double value) {
        bool accepted = capture.set(propId, value);
        if (accepted) {
            unsupportedProperties.Remove(name);
        } else {
            unsupportedProperties.Add(name);
        }
        return accepted;
    }

    public bool SetAutoFocus(bool value) => SetProperty("autofocus", Videoio.CAP_PROP_AUTOFOCUS, value ? 1 : 0);
    public bool SetAutoWhiteBalance(bool value) => SetProperty("autoWhiteBalance", Videoio.CAP_PROP_AUTO_WB, value ? 1 : 0);
    public bool SetBrightness(int value) => SetProperty("brightness", Videoio.CAP_PROP_BRIGHTNESS, value);
    public bool SetExposure(int value) => SetProperty("exposure", Videoio.CAP_PROP_EXPOSURE, value);
    public bool SetGain(int value) => SetProperty("gain", Videoio.CAP_PROP_GAIN, value);
    public bool SetFocus(int value) => SetProperty("focus", Videoio.CAP_PROP_FOCUS, value);
    public bool SetWhiteBalance(int value) => SetProperty("whiteBalance", Videoio.CAP_PROP_WB_TEMPERATURE, value);

    /// <summary>
    /// 0.75 asks the driver for automatic exposure and 0.25 for manual.
    /// </summary>
    public bool SetAutoExposure(bool value) {
        bool accepted = SetProperty("autoExposure", Videoio.CAP_PROP_AUTO_EXPOSURE, value ? 0.75 : 0.25);
        if (accepted) {
            automaticExposure = value;
        }
        return accepted;
    }

    public bool IsCameraPropertyUnsupported(string propertyName) {
        return unsupportedProperties.Contains(propertyName);
    }

    public void GetCurrentParameters(out int exposure, out int gain, out int brightness) {
        exposure = (int)System.Math.Round(capture.get(Videoio.CAP_PROP_EXPOSURE));
        gain = (int)System.Math.Round(capture.get(Videoio.CAP_PROP_GAIN));
        brightness = (int)System.Math.Round(capture.get(Videoio.CAP_PROP_BRIGHTNESS));
    }

    public void GetCurrentOpticalParameters(out int focus, out int whiteBalance) {
        focus = unsupportedProperties.Contains("focus") ? -1 : (int)System.Math.Round(capture.get(Videoio.CAP_PROP_FOCUS));
        whiteBalance = unsupportedProperties.Contains("whiteBalance") ? -1 : (int)System.Math.Round(capture.get(Videoio.CAP_PROP_WB_TEMPERATURE));
    }

    public void GetCurrentAutomaticOpticalStates(out double autoFocus, out double autoWhiteBalance) {
        autoFocus = capture.get(Videoio.CAP_PROP_AUTOFOCUS);
        autoWhiteBalance = capture.get(Videoio.CAP_PROP_AUTO_WB);
    }

    /// <summary>
    /// Null when no camera matrix is set.
    /// </summary>
    public void GetCameraMatrix(out Mat camMatrix, out Mat distCoeff) {
        camMatrix = this.camMatrix;
        distCoeff = distCoeffs;
    }

    /// <summary>
    /// Copies are kept; null clears the matrix, and frames are no longer undistorted.
    /// </summary>
    public void SetCameraMatrix(Mat camMatrix, Mat distCoeffs) {
        Mat oldMatrix = this.camMatrix, oldDistCoeffs = this.distCoeffs;
        this.camMatrix = camMatrix?.clone();
        this.distCoeffs = distCoeffs?.clone();
        oldMatrix?.release();
        oldDistCoeffs?.release();
    }
}
