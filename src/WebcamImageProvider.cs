using System;
using System.Collections.Generic;
using System.Linq;
using OpenCVForUnity.Calib3dModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.VideoioModule;
using UnityEngine;

/// <summary>
/// A camera opened through OpenCV's VideoCapture. Frames are read on demand in getImage; each
/// control the camera refuses is remembered as unsupported.
/// </summary>
public class WebcamImageProvider : IImageProvider {

    // CAP_PROP_AUTO_EXPOSURE values for automatic and manual exposure.
    const double AutoExposureOn = 0.75, AutoExposureOff = 0.25;

    readonly VideoCapture capture = new VideoCapture();
    readonly Mat frame = new Mat();
    readonly Mat undistorted = new Mat();
    // Control name -> whether the camera accepted the last attempt to set it, in attempt order.
    readonly Dictionary<string, bool> controls = new Dictionary<string, bool>();
    int expectedWidth, expectedHeight;
    bool automaticExposure;
    Mat camMatrix, camMatrixDistCoeffs;

    public bool LastFrameReadSucceeded { get; private set; }
    public bool LastFrameDimensionsValid { get; private set; }

    public int Fps => (int)Math.Round(capture.get(Videoio.CAP_PROP_FPS));
    public int BackendId => (int)capture.get(Videoio.CAP_PROP_BACKEND);
    public bool UsesAutomaticExposure => automaticExposure;
    public string CameraControlSummary =>
        string.Join(" ", controls.Select(c => c.Key + "=" + (c.Value ? "yes" : "no")));
    /// <summary>
    /// No grabbing runs between getImage calls, so pausing it changes nothing; the flag is kept
    /// for the callers that pause and resume.
    /// </summary>
    public bool PauseGrabbing { get; set; }

    /// <summary>
    /// controlMode 1 selects automatic exposure, 0 manual; any other value keeps the camera's own
    /// mode. The exposure is applied only without automatic exposure. Throws a CvException when
    /// deviceId is not one of the cameraCount cameras or the camera does not open.
    /// </summary>
    public WebcamImageProvider(int deviceId, int exposure, int gain, int brightness, int controlMode, string cameraName, int cameraCount) {
        if (deviceId < 0 || deviceId >= cameraCount)
            throw new CvException($"Camera {deviceId} ({cameraName}) is not one of the {cameraCount} cameras");
        if (!capture.open(deviceId, Videoio.CAP_ANY)) {
            capture.release();
            throw new CvException($"Camera {deviceId} ({cameraName}) could not be opened");
        }
        if (controlMode == 0 || controlMode == 1)
            SetAutoExposure(controlMode == 1);
        else
            automaticExposure = capture.get(Videoio.CAP_PROP_AUTO_EXPOSURE) == AutoExposureOn;
        if (!automaticExposure) SetExposure(exposure);
        SetGain(gain);
        SetBrightness(brightness);
        expectedWidth = (int)capture.get(Videoio.CAP_PROP_FRAME_WIDTH);
        expectedHeight = (int)capture.get(Videoio.CAP_PROP_FRAME_HEIGHT);
        Debug.Log($"Camera {deviceId} ({cameraName}) opened: backend={BackendId} fps={Fps} size={expectedWidth}x{expectedHeight} controls: {CameraControlSummary}");
    }

    /// <summary>
    /// Drops up to skipFrames frames the camera has buffered, then reads one. Every call returns
    /// the same Mat (the undistorted one once a camera matrix is set), overwritten by the next call.
    /// </summary>
    public Mat getImage(int skipFrames = 2) {
        for (int i = 0; i < skipFrames; i++) capture.grab();
        LastFrameReadSucceeded = capture.read(frame) && !frame.empty();
        // A camera that does not report its frame size is held to the size of its first frame.
        if (LastFrameReadSucceeded && (expectedWidth <= 0 || expectedHeight <= 0)) {
            expectedWidth = frame.cols();
            expectedHeight = frame.rows();
        }
        LastFrameDimensionsValid = LastFrameReadSucceeded && frame.cols() == expectedWidth && frame.rows() == expectedHeight;
        if (!LastFrameReadSucceeded || camMatrix == null) return frame;
        Calib3d.undistort(frame, undistorted, camMatrix, camMatrixDistCoeffs);
        return undistorted;
    }

    public void close() {
        capture.release();
        frame.release();
        undistorted.release();
    }

    public bool SetAutoFocus(bool value) => SetControl("autoFocus", Videoio.CAP_PROP_AUTOFOCUS, value ? 1 : 0);

    public bool SetAutoExposure(bool value) {
        bool accepted = SetControl("autoExposure", Videoio.CAP_PROP_AUTO_EXPOSURE, value ? AutoExposureOn : AutoExposureOff);
        if (accepted) automaticExposure = value;
        return accepted;
    }

    public bool SetAutoWhiteBalance(bool value) => SetControl("autoWhiteBalance", Videoio.CAP_PROP_AUTO_WB, value ? 1 : 0);
    public bool SetBrightness(int value) => SetControl("brightness", Videoio.CAP_PROP_BRIGHTNESS, value);
    public bool SetExposure(int value) => SetControl("exposure", Videoio.CAP_PROP_EXPOSURE, value);
    public bool SetGain(int value) => SetControl("gain", Videoio.CAP_PROP_GAIN, value);
    public bool SetFocus(int value) => SetControl("focus", Videoio.CAP_PROP_FOCUS, value);
    public bool SetWhiteBalance(int value) => SetControl("whiteBalance", Videoio.CAP_PROP_WB_TEMPERATURE, value);

    bool SetControl(string name, int property, double value) {
        bool accepted = capture.set(property, value);
        controls[name] = accepted;
        return accepted;
    }

    public void GetCurrentParameters(out int exposure, out int gain, out int brightness) {
        exposure = (int)Math.Round(capture.get(Videoio.CAP_PROP_EXPOSURE));
        gain = (int)Math.Round(capture.get(Videoio.CAP_PROP_GAIN));
        brightness = (int)Math.Round(capture.get(Videoio.CAP_PROP_BRIGHTNESS));
    }

    /// <summary>-1 marks a control the camera refused.</summary>
    public void GetCurrentOpticalParameters(out int focus, out int whiteBalance) {
        focus = IsCameraPropertyUnsupported("focus") ? -1 : (int)Math.Round(capture.get(Videoio.CAP_PROP_FOCUS));
        whiteBalance = IsCameraPropertyUnsupported("whiteBalance") ? -1 : (int)Math.Round(capture.get(Videoio.CAP_PROP_WB_TEMPERATURE));
    }

    public void GetCurrentAutomaticOpticalStates(out double autoFocus, out double autoWhiteBalance) {
        autoFocus = IsCameraPropertyUnsupported("autoFocus") ? -1 : capture.get(Videoio.CAP_PROP_AUTOFOCUS);
        autoWhiteBalance = IsCameraPropertyUnsupported("autoWhiteBalance") ? -1 : capture.get(Videoio.CAP_PROP_AUTO_WB);
    }

    /// <summary>
    /// True only for a control the camera refused when it was last set; one never set counts as
    /// supported.
    /// </summary>
    public bool IsCameraPropertyUnsupported(string propertyName) {
        return controls.TryGetValue(propertyName, out bool accepted) && !accepted;
    }

    /// <summary>
    /// Copies of the set Mats, or null when none is set (handed back to SetCameraMatrix, null
    /// keeps the frames raw).
    /// </summary>
    public void GetCameraMatrix(out Mat camMatrix, out Mat distCoeff) {
        camMatrix = this.camMatrix?.clone();
        distCoeff = camMatrixDistCoeffs?.clone();
    }

    /// <summary>
    /// Copies are kept; null for either clears the correction, and getImage returns raw frames.
    /// </summary>
    public void SetCameraMatrix(Mat camMatrix, Mat distCoeffs) {
        this.camMatrix?.release();
        camMatrixDistCoeffs?.release();
        bool set = camMatrix != null && distCoeffs != null;
        this.camMatrix = set ? camMatrix.clone() : null;
        camMatrixDistCoeffs = set ? distCoeffs.clone() : null;
    }
}
