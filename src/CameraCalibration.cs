/*
 * Runs a camera setup and calibration flow as a sequence of step panels. StartCalibration opens
 * the webcam through a new image provider, using either stored settings (quick mode, at least
 * three stored values) or fixed defaults (full mode), and shows the live preview and parameter
 * sliders. From the positioning step, a coroutine steps through SmartCamera's
 * perspective-correction enumerator and hands it callbacks: one swaps the projected pattern
 * texture, one runs the on-screen ArUco board sweep for intrinsic geometry, and one draws the
 * measured impact points. Every path that ends a session clears the stored CameraCalibrationDone
 * callback before invoking it, so a later click cannot report a second result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using OpenCVForUnity.ArucoModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Child objects are found by path at run time: StepPosition, StepParameters, StepIntrinsicMatrix,
/// StepAruco, StepConfirmation and CameraTexture. A parent must carry a CanvasScaler. Renaming any
/// of these in the scene breaks the lookups that dereference them directly.
/// </summary>
public class CameraCalibration : MonoBehaviour
{
    /// <summary>
    /// On success the message is an empty string. On failure it is either a user-facing reason or
    /// the message of a CvException raised while opening the camera.
    /// </summary>
    public delegate void CameraCalibrationDone(bool success, string error);
    /// <summary>
    /// Pending result receiver. A null value means no session is waiting for a result. It is
    /// cleared before each invocation and by PrepareForSetupRestart.
    /// </summary>
    private CameraCalibrationDone cameraCalibrationDoneCallback;

    /// <summary>
    /// Resolved lazily under StepParameters. Their current values are what UpdateCameraParameters
    /// sends to the camera and what the positioning coroutine passes on as the starting parameters.
    /// </summary>
    private Slider brightnessSlider;
    private Slider exposureSlider;
    private Slider gainSlider;

    /// <summary>
    /// Kept so that OnConfirmationRestart can start again with the same camera and orientation.
    /// </summary>
    private int deviceId;
    private bool flipImage;

    /// <summary>
    /// All pattern textures are generated once in Awake at the screen size of that moment.
    /// ShowCalibrationProjectionPattern selects among them for the StepAruco image.
    /// </summary>
    private Texture2D calibrationBaseTexture;
    private Texture2D calibrationReferenceTexture;
    private Texture2D calibrationCleanBaseTexture;
    private Texture2D calibrationFiveCrossTexture;
    private Texture2D calibrationOutputControlTexture;
    private Texture2D calibrationGeometryValidationTexture;
    /// <summary>
    /// The last requested pattern. ShowCalibrationImpactPositions uses it to choose between the
    /// geometry validation texture and the output control texture.
    /// </summary>
    private ImageGenerator.CalibrationProjectionPattern currentPattern;
    /// <summary>
    /// Created only on the fallback path that has no detector. The previous instance is destroyed
    /// before a new one is generated.
    /// </summary>
    private Texture2D calibrationOutputResponseTexture;
    private Texture2D calibrationFocusTexture;
    private Texture2D calibrationNeutralGrayTexture;
    private ArrowDetectionController arrowDetectionController;

    /// <summary>
    /// Holds entries 3 and 4 of the stored parameter list, or null when that list has fewer than
    /// five entries. Entries of -1 are still copied, because only the list length decides. The two
    /// values are appended to the parameters passed to setupPerspectiveCorrection.
    /// </summary>
    private List<int> storedOpticalParameters;
    /// <summary>
    /// Private clones owned by this component. They are disposed at the next StartCalibration. In
    /// quick mode they are offered to TryRestoreIntrinsicGeometry before any board sweep.
    /// </summary>
    private Mat storedGeometryMatrix;
    private Mat storedGeometryDistortion;

    /// <summary>
    /// Both strings capture the scene's original text on first use. Later rewrites start from that
    /// original instead of piling onto the previous replacement.
    /// </summary>
    private string defaultConfirmationText;
    private string fullCalibrationDescription;
    private const string QuickSetupDescription =
        "Quick setup uses your saved camera settings. Check the preview and adjust the available settings if necessary. Use full calibration if the setup or lighting conditions have changed significantly.";

    // These match the accepted full-calibration camera state. Do not chain the best exposure found by
    // the search into the next start; that start would no longer reproduce the default procedure.
    private const int DefaultExposure = -6;
    /// <summary>
    /// Together with DefaultExposure, these are also what GetCalibrationSliderValues returns when
    /// the sliders cannot be resolved.
    /// </summary>
    private const int DefaultGain = 0;
    private const int DefaultBrightness = 128;
    /// <summary>
    /// Two single-bit flags, so AllExposureNeighborMasks is 3 and masking with it discards every
    /// other bit.
    /// </summary>
    private const int BrighterExposureNeighborMask = 1;
    private const int DarkerExposureNeighborMask = 2;
    private const int AllExposureNeighborMasks = BrighterExposureNeighborMask | DarkerExposureNeighborMask;

    /// <summary>
    /// True when StartCalibration received at least three stored values. It switches the first
    /// page, the instruction text and the intrinsic-geometry shortcut.
    /// </summary>
    private bool quickMode;
    /// <summary>
    /// Always 0 in quick mode. It is passed by value to setupPerspectiveCorrection when the
    /// positioning coroutine starts, so requests made after that do not affect a running search.
    /// </summary>
    private int automaticExposureNeighborMask;

    /// <summary>
    /// Runs before any StartCalibration. It also shows the base pattern, so the StepAruco image has
    /// a texture from the start.
    /// </summary>
    public void Awake()
    {
        EnsureSliderReferences();
        // May be null. Every later use is guarded by a null-conditional call or an explicit check,
        // and without it impact points go through the fallback texture.
        arrowDetectionController = GetComponentInParent<ArrowDetectionController>();

        // Calculate the image for marker position calibration
        int width = Screen.width;
        int height = Screen.height;
        Debug.Log($"Screen size: {width}x{height}");
        calibrationBaseTexture = ImageGenerator.GenerateArucoBaseImage(width, height);
        calibrationReferenceTexture = ImageGenerator.GenerateArucoImage(width, height);
        calibrationCleanBaseTexture = ImageGenerator.GenerateCleanCalibrationBaseImage(width, height);
        calibrationFiveCrossTexture = ImageGenerator.GenerateFiveCrossCalibrationImage(width, height);
        calibrationOutputControlTexture = ImageGenerator.GenerateArucoOutputControlImage(width, height);
        calibrationGeometryValidationTexture = ImageGenerator.GenerateGeometryValidationImage(width, height);
        calibrationFocusTexture = ImageGenerator.GenerateFocusCalibrationImage(width, height);
        calibrationNeutralGrayTexture = ImageGenerator.GenerateNeutralGrayCalibrationImage(width, height);
        ShowCalibrationProjectionPattern(ImageGenerator.CalibrationProjectionPattern.Base);
    }


    /// <summary>
    /// Keeps existing references through the early return, and otherwise looks up all three sliders
    /// again. Returns true only if every slider is present afterwards.
    /// </summary>
    private bool EnsureSliderReferences() 
    {
        if (brightnessSlider != null && exposureSlider != null && gainSlider != null) return true;
        brightnessSlider = transform.Find("StepParameters/BrightnessSlider").GetComponent<Slider>();
        exposureSlider = transform.Find("StepParameters/ExposureSlider").GetComponent<Slider>();
        gainSlider = transform.Find("StepParameters/GainSlider").GetComponent<Slider>();
        return brightnessSlider != null && exposureSlider != null && gainSlider != null;
    }


    /// <summary>
    /// Drops the pending callback without invoking it, so the caller receives no result for the
    /// abandoned session.
    /// </summary>
    public void PrepareForSetupRestart()
    {
        StopCalibrationWorkAndPreview();
        cameraCalibrationDoneCallback = null;
    }

    /// <summary>
    /// Stops every coroutine on this component, including the positioning loop and any board sweep
    /// it is running. Then it clears the detector's control markers and detaches and hides the
    /// preview.
    /// </summary>
    private void StopCalibrationWorkAndPreview()
    {
        StopAllCoroutines();
        arrowDetectionController?.ClearCalibrationOutputControlMarkers();

        Transform previewTransform = transform.Find("CameraTexture");
        // The markers are cleared even when no preview child exists.
        if (previewTransform == null) return;
        // WebCamTexture.Pause() can leave the preview's Unity wrapper alive on Android.
        // Detaching the provider also prevents stale frame updates without stopping Vuplex WebGL.
        previewTransform.GetComponent<CameraTexture>()?.ClearImageProvider();
        previewTransform.gameObject.SetActive(false);
    }


    /// <summary>
    /// The calibrated list has eight entries, in the layout StartCalibration reads back: exposure,
    /// gain, brightness, J, B, control mode, first and second Canny threshold. Missing optional
    /// values become -1. Example: calibrated without optical values or thresholds gives {E, G, B,
    /// -1, -1, mode, -1, -1}. When not calibrated, only the three slider values are returned, or
    /// {-6, 0, 128} without sliders. Feeding either list back into StartCalibration selects quick
    /// mode.
    /// </summary>
    public List<int> GetCalibrationSliderValues()
    {
        if (Singleton<SmartCamera>.Instance.IsCalibrated)
        {
            // Restore the settings that actually passed final validation. The automatic search may leave
            // the camera on another accepted pose until full startup measures the impact again.
            if (!Singleton<SmartCamera>.Instance.TryGetSelectedCalibrationParameters(out int exposure, out int gain, out int brightness))
            {
                // When no selection was recorded, the camera's current readback is used instead.
                Singleton<SmartCamera>.Instance.GetCurrentParameters(out exposure, out gain, out brightness);
            }

            List<int> values = new List<int> { exposure, gain, brightness };
            if (Singleton<SmartCamera>.Instance.TryGetSelectedOpticalParameters(out int j, out int b))
            {
                values.Add(j);
                values.Add(b);
            }
            else
            {
                values.Add(-1);
                values.Add(-1);
            }
            values.Add(Singleton<SmartCamera>.Instance.CameraControlMode);
            bool hasCannyThresholds = Singleton<SmartCamera>.Instance.TryGetCalibratedImpactCannyThresholds(out int firstCannyThreshold, out int secondCannyThreshold);
            values.Add(hasCannyThresholds ? firstCannyThreshold : -1);
            values.Add(hasCannyThresholds ? secondCannyThreshold : -1);
            return values;
        }

        if (!EnsureSliderReferences())
            return new List<int> { DefaultExposure, DefaultGain, DefaultBrightness };

        return new List<int>
        {
            (int) exposureSlider.value,
            (int) gainSlider.value,
            (int) brightnessSlider.value
        };
    }

    /// <summary>
    /// The order matters. Previous work stops first, then the stored geometry is replaced, the
    /// Canny thresholds are restored, and only then is the camera opened. Only a CvException from
    /// opening the camera is caught. In that case the camera is reset and the callback receives
    /// false before the panel is activated, and any other exception type leaves the callback
    /// stored.
    /// </summary>
    public void StartCalibration(
        int deviceId,
        bool flipImage,
        CameraCalibrationDone callback,
        List<int> storedParameters = null,
        Mat storedCamMatrix = null,
        Mat storedDistCoeff = null,
        int additionalExposureNeighborMask = 0
    )
    {
        StopCalibrationWorkAndPreview();
        this.deviceId = deviceId;
        this.flipImage = flipImage;
        // The old clones are disposed before being replaced. Cloning means the caller keeps
        // ownership of the Mats it passed in.
        storedGeometryMatrix?.Dispose();
        storedGeometryDistortion?.Dispose();
        storedGeometryMatrix = storedCamMatrix?.clone();
        storedGeometryDistortion = storedDistCoeff?.clone();
        cameraCalibrationDoneCallback = callback;
        Singleton<SmartCamera>.Instance.RotateDebugImages180 = flipImage;

        // Example: a five-entry list enables quick mode and restores J/B. The control mode is then
        // -1, and -1 is passed for both Canny thresholds, because those need at least six and
        // eight entries respectively.
        bool hasStoredOpticalParameters = storedParameters != null && storedParameters.Count >= 3;
        Singleton<SmartCamera>.Instance.RestoreImpactSecondaryCannyThresholds(
            hasStoredOpticalParameters && storedParameters.Count >= 8 ? storedParameters[6] : -1,
            hasStoredOpticalParameters && storedParameters.Count >= 8 ? storedParameters[7] : -1);
        int exposure = hasStoredOpticalParameters ? storedParameters[0] : DefaultExposure;
        int gain = hasStoredOpticalParameters ? storedParameters[1] : DefaultGain;
        int brightness = hasStoredOpticalParameters ? storedParameters[2] : DefaultBrightness;
        int storedControlMode = hasStoredOpticalParameters && storedParameters.Count >= 6 ? storedParameters[5] : -1;
        WebCamDevice[] availableCameras = WebCamTexture.devices;
        // An out-of-range deviceId gives the storage context the name "unknown", while the
        // provider still receives the raw deviceId.
        string cameraName = deviceId >= 0 && deviceId < availableCameras.Length ? availableCameras[deviceId].name : "unknown";
        Singleton<SmartCamera>.Instance.SetPerspectiveOutputCorrectionStorageContext(cameraName, flipImage);
        IImageProvider imageProvider = null;
        try
        {
            Singleton<SmartCamera>.Instance.ReleaseImageProvider();
            imageProvider = new WebcamImageProvider(deviceId, exposure, gain, brightness, storedControlMode, cameraName, availableCameras.Length);
            Singleton<SmartCamera>.Instance.SetImageProvider(imageProvider);
        }
        catch (CvException ex)
        {
            // Camera setting failed, skip...
            Singleton<SmartCamera>.Instance.ResetCamera();
            cameraCalibrationDoneCallback = null;
            callback(false, ex.Message);
            return;
        }

        if (brightnessSlider == null || exposureSlider == null || gainSlider == null)
        {
            brightnessSlider = transform.Find("StepParameters/BrightnessSlider").GetComponent<Slider>();
            exposureSlider = transform.Find("StepParameters/ExposureSlider").GetComponent<Slider>();
            gainSlider = transform.Find("StepParameters/GainSlider").GetComponent<Slider>();
        }

        // Disables sliders and relabels them for properties that SmartCamera reports as
        // unsupported. It runs after the new provider has been set.
        UpdateCameraControlAvailability();
        storedOpticalParameters = hasStoredOpticalParameters && storedParameters.Count >= 5
            ? new List<int> { storedParameters[3], storedParameters[4] }
            : null;
        if (hasStoredOpticalParameters)
        {
            // Quick setup restores the stored exposure, gain and brightness with automatic exposure locked.
            Singleton<SmartCamera>.Instance.SetAutoExposure(false);
            // The values are written to the sliders first because UpdateCameraParameters reads the
            // sliders, not these locals.
            exposureSlider.value = storedParameters[0];
            gainSlider.value = storedParameters[1];
            brightnessSlider.value = storedParameters[2];
            UpdateCameraParameters();
            Debug.Log($"Quick camera setup loaded stored parameters: exposure={storedParameters[0]} gain={storedParameters[1]} brightness={storedParameters[2]} storedMode={CameraControlModeLabel(storedControlMode)} activeMode={CameraControlModeLabel(Singleton<SmartCamera>.Instance.CameraControlMode)}");
        }
        else
        {
            // Full calibration deliberately uses one fixed optical state. Do not aggregate J/B
            // margins or automatic autofocus/focal updates from an earlier normal detection. A
            // local parameter search may later shift one setting by one step, but the complete
            // procedure must still be reproducible and must not drift across repeated sessions.
            Singleton<SmartCamera>.Instance.SetAutoExposure(false);
            exposureSlider.value = DefaultExposure;
            gainSlider.value = DefaultGain;
            brightnessSlider.value = DefaultBrightness;
            UpdateCameraParameters();
            Debug.Log($"Full camera setup loaded fixed start parameters: exposure={DefaultExposure} gain={DefaultGain} brightness={DefaultBrightness}");
        }

        quickMode = hasStoredOpticalParameters;
        UpdateCalibrationInstructions();
        // Example: an additional mask of 7 normalizes to 3 (both neighbors) and a mask of 4
        // normalizes to 0. Quick mode ignores the argument entirely.
        automaticExposureNeighborMask = quickMode
            ? 0
            : NormalizeExposureNeighborMask(additionalExposureNeighborMask);
        if (quickMode) Debug.Log("Quick camera setup requested: stored geometry will be checked after optical settings are restored");
        else if (automaticExposureNeighborMask != 0)
            Debug.Log($"Full automatic calibration will include requested exposure neighbors: J-={HasExposureNeighborMask(BrighterExposureNeighborMask)} J+={HasExposureNeighborMask(DarkerExposureNeighborMask)}");

        gameObject.SetActive(true);
        setScaleMode(CanvasScaler.ScaleMode.ScaleWithScreenSize);

        if (quickMode)
        {
            // This is the dedicated camera-controls page used from the startup/debug menu.
            // It deliberately does not run the full camera calibration procedure.
            transform.Find("StepPosition").gameObject.SetActive(false);
            transform.Find("StepParameters").gameObject.SetActive(true);
        }
        else
        {
            // The accepted state is not known yet: run the original automatic procedure.
            transform.Find("StepPosition").gameObject.SetActive(true);
            transform.Find("StepParameters").gameObject.SetActive(false);
        }
        // Steps that belong to later stages are hidden, so only the first page chosen above is
        // visible at start.
        transform.Find("StepIntrinsicMatrix").gameObject.SetActive(false);
        transform.Find("StepAruco").gameObject.SetActive(false);
        transform.Find("StepConfirmation").gameObject.SetActive(false);

        GameObject cameraTextureObj = transform.Find("CameraTexture").gameObject;
        cameraTextureObj.gameObject.SetActive(true);

        // The preview displays the same provider instance that was handed to SmartCamera.
        CameraTexture cameraTex = cameraTextureObj.GetComponent<CameraTexture>();
        cameraTex.SetImageProvider(imageProvider);
        cameraTex.FlipImage = flipImage;
        cameraTex.gameObject.SetActive(true);
    }

    /// <summary>
    /// Moves from the positioning page to the parameters page. It reapplies the current slider
    /// values with automatic exposure switched off.
    /// </summary>
    public void StartParametersConfiguration()
    {
        Singleton<SmartCamera>.Instance.SetAutoExposure(false);
        UpdateCameraParameters();

        transform.Find("StepPosition").gameObject.SetActive(false);
        transform.Find("StepParameters").gameObject.SetActive(true);
    }


    /// <summary>
    /// Anchors the board to one screen point. Anchor min, anchor max and pivot are equal and the
    /// offset is zero, so the board sits flush in that corner, edge or centre. The two flags
    /// request extra captures at other board sizes.
    /// </summary>
    private struct ChessboardPosition
    {
        private Vector2 anchorMin;
        private Vector2 anchorMax;
        private Vector2 pivot;
        private Vector2 offset;
        public bool UseBigBoard;
        public bool UseSmallBoard;

        public ChessboardPosition(float anchorMinX, float anchorMinY, float anchorMaxX, float anchorMaxY, float pivotX, float pivotY, int offsetX, int offsetY,
                                  bool useSmallBoard, bool useBigBoard)
        {
            this.anchorMin = new Vector2(anchorMinX, anchorMinY);
            this.anchorMax = new Vector2(anchorMaxX, anchorMaxY);
            this.pivot = new Vector2(pivotX, pivotY);
            this.offset = new Vector2(offsetX, offsetY);
            this.UseSmallBoard = useSmallBoard;
            this.UseBigBoard = useBigBoard;
        }

        public void ApplyTo(RectTransform rt)
        {
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = offset;
        }
    }
    /// <summary>
    /// Hides the preview and goes straight to the projection step. The board sweep itself runs only
    /// when setupPerspectiveCorrection invokes intrinsicMatrixCoroutine.
    /// </summary>
    public void StartIntrinsicMatrixCalibration()
    {
        Singleton<SmartCamera>.Instance.SetAutoFocus(false);
        Singleton<SmartCamera>.Instance.SetAutoExposure(false);
        UpdateCameraParameters();

        transform.Find("StepParameters").gameObject.SetActive(false);
        GetComponentInChildren<CameraTexture>().gameObject.SetActive(false);
        StartArucoImage();
    }

    /// <summary>
    /// ConstantPixelSize keeps the canvas from rescaling the screen-sized pattern textures. The
    /// positioning coroutine begins only after the base pattern is shown.
    /// </summary>
    public void StartArucoImage()  // call to start using gameobject CalibrationImage in Step 2
    {
        Singleton<SmartCamera>.Instance.SetAutoFocus(false);

        transform.Find("StepIntrinsicMatrix").gameObject.SetActive(false);
        transform.Find("StepAruco").gameObject.SetActive(true);         // setting Arcuo status true
        ShowCalibrationProjectionPattern(ImageGenerator.CalibrationProjectionPattern.Base); // Initial frame: white target plus references, before the usable rectangle is known.
        setScaleMode(CanvasScaler.ScaleMode.ConstantPixelSize);
        StartCoroutine(calibrateScreenPositionCoroutine());
    }

    /// <summary>
    /// Turns SmartCamera's preview Mat into a texture for the confirmation page and prepends any
    /// geometry summary and warning to the original text.
    /// </summary>
    public void StartConfirmation()
    {
        transform.Find("StepAruco").gameObject.SetActive(false);
        setScaleMode(CanvasScaler.ScaleMode.ScaleWithScreenSize);
        GameObject confirmationObj = transform.Find("StepConfirmation").gameObject;

        RawImage rawImage = confirmationObj.transform.Find("CalibrationPreview").GetComponent<RawImage>();
        Mat img = Singleton<SmartCamera>.Instance.CalibrationPreviewImage;

        Texture2D resultImg = new Texture2D(img.width(), img.height(), TextureFormat.RGB24, false);
        // The conversion is in place, so the Mat held by SmartCamera is left in RGB order
        // afterwards.
        Imgproc.cvtColor(img, img, Imgproc.COLOR_BGR2RGB);
        OpenCVForUnity.UnityUtils.Utils.fastMatToTexture2D(img, resultImg);

        rawImage.texture = resultImg;
        TMP_Text confirmationText = confirmationObj.transform.Find("Text (TMP)")?.GetComponent<TMP_Text>();
        if (confirmationText != null)
        {
            // Captured only once, so repeated confirmations prefix the original text and not an
            // earlier summary.
            if (defaultConfirmationText == null) defaultConfirmationText = confirmationText.text;
            confirmationText.text = BuildConfirmationDescription(
                defaultConfirmationText,
                Singleton<SmartCamera>.Instance.CalibrationGeometrySummary,
                Singleton<SmartCamera>.Instance.CalibrationWarning);
            confirmationText.enableAutoSizing = true;
            confirmationText.fontSizeMin = 18;
            confirmationText.fontSizeMax = 24;
        }

        confirmationObj.SetActive(true);
    }

    /// <summary>
    /// Only the presence of a warning is shown, not its text. Example: warning "w", geometry "G"
    /// and default "D" give the bold warning line, then "G", then "D", each on its own line. If
    /// both are empty, the default text is returned unchanged.
    /// </summary>
    private static string BuildConfirmationDescription(string defaultText, string geometry, string warning)
    {
        if (string.IsNullOrEmpty(geometry) && string.IsNullOrEmpty(warning)) return defaultText;
        return (string.IsNullOrEmpty(warning) ? "" : "<b>Calibration completed with a warning.</b>\n") +
            (string.IsNullOrEmpty(geometry) ? "" : geometry + "\n") +
            defaultText;
    }


    /// <summary>
    /// Stores the scene's full-calibration text before the first overwrite, so switching from quick
    /// back to full restores it.
    /// </summary>
    private void UpdateCalibrationInstructions()
    {
        TMP_Text parameterText = transform.Find("StepParameters/Text (TMP)")?.GetComponent<TMP_Text>();
        if (parameterText != null)
        {
            if (fullCalibrationDescription == null) fullCalibrationDescription = parameterText.text;
            parameterText.text = quickMode ? QuickSetupDescription : fullCalibrationDescription;
        }

        foreach (string stepName in new[] { "StepPosition", "StepParameters" })
        {
            TMP_Text text = transform.Find(stepName + "/Text (TMP)")?.GetComponent<TMP_Text>();
            if (text == null) continue;
            text.enableAutoSizing = true;
            text.fontSizeMin = 18;
            text.fontSizeMax = 24;
        }
    }

    public void CancelCalibration()
    {
        cancelCalibrationInternal("User cancelled");
    }

    /// <summary>
    /// The callback is taken and cleared before the camera is reset. Any re-entrant cancel or
    /// confirm therefore sees null, and the receiver runs only after the camera has been reset.
    /// </summary>
    void cancelCalibrationInternal(string error)
    {
        // Just in case. Doesn't seem to make a difference.
        Cursor.visible = true;
        CameraCalibrationDone callback = cameraCalibrationDoneCallback;
        cameraCalibrationDoneCallback = null;
        StopCalibrationWorkAndPreview();
        Singleton<SmartCamera>.Instance.ResetCamera();
        callback?.Invoke(false, error);
    }

    /// <summary>
    /// Passed to setupPerspectiveCorrection, which decides when to run it. In quick mode, a
    /// successful restore of the stored geometry ends it at once without projecting anything.
    /// </summary>
    IEnumerator intrinsicMatrixCoroutine()
    {
        if (quickMode && Singleton<SmartCamera>.Instance.TryRestoreIntrinsicGeometry(storedGeometryMatrix, storedGeometryDistortion))
        {
            yield break;
        }

        Transform step2 = transform.Find("StepAruco").transform;
        Transform step3 = transform.Find("StepIntrinsicMatrix").transform;

        step2.gameObject.SetActive(false);
        step3.gameObject.SetActive(true);

        // Calculate the board for intrinsic matrix calibration
        int smallBoardSize = (int)(Screen.height * 0.66);
        int smallBoardHalfSize = smallBoardSize / 2;
        int bigBoardSize = Screen.height;

        GridBoard board;
        Texture2D boardImg = ImageGenerator.GenerateArucoBoard(bigBoardSize, out board);

        GameObject boardObj = step3.Find("Chessboard").gameObject;
        RectTransform boardRt = boardObj.GetComponent<RectTransform>();
        boardRt.sizeDelta = new Vector2(smallBoardSize, smallBoardSize);
        boardObj.GetComponent<RawImage>().texture = boardImg;

        // Calculate the step for chessboard positions to calibrate distortion for intrinsic matrix
        List<ChessboardPosition> positions = new List<ChessboardPosition>();
        // Nine anchors: the four corners, the left and right edge midpoints, the top and bottom
        // midpoints, and the centre. Every one uses the small board, and only the three in the
        // middle row also use the big board.
        positions.Add(new ChessboardPosition(0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0, 0, true, false));
        positions.Add(new ChessboardPosition(0.0f, 0.5f, 0.0f, 0.5f, 0.0f, 0.5f, 0, 0, true, true));
        positions.Add(new ChessboardPosition(0.0f, 1.0f, 0.0f, 1.0f, 0.0f, 1.0f, 0, 0, true, false));
        positions.Add(new ChessboardPosition(1.0f, 0.0f, 1.0f, 0.0f, 1.0f, 0.0f, 0, 0, true, false));
        positions.Add(new ChessboardPosition(1.0f, 0.5f, 1.0f, 0.5f, 1.0f, 0.5f, 0, 0, true, true));
        positions.Add(new ChessboardPosition(1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 0, 0, true, false));
        positions.Add(new ChessboardPosition(0.5f, 1.0f, 0.5f, 1.0f, 0.5f, 1.0f, 0, 0, true, false));
        positions.Add(new ChessboardPosition(0.5f, 0.0f, 0.5f, 0.0f, 0.5f, 0.0f, 0, 0, true, false));
        positions.Add(new ChessboardPosition(0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0, 0, true, true));

        // This is the same RectTransform as boardRt. The size is reset at each position because
        // the previous position may have left it at the half or big size.
        RectTransform parentRt = boardObj.GetComponent<RectTransform>();

        // Every position captures at the small and half sizes, and the three middle-row positions
        // add a full-height capture. That makes 21 captures, each after a one-second real-time
        // wait. The finally block runs on completion, on an exception, or when the iterator is
        // disposed while suspended in here.
        try
        {
            // Must precede any IntrinsicMatrixImage call, and IntrinsicMatrixEnd must follow the
            // last one. It sits inside the try, so a failure here still restores the step panels.
            Singleton<SmartCamera>.Instance.IntrinsicMatrixStart(board);
            float waitTime = 1.0f;
            foreach (ChessboardPosition pos in positions)
            {
                pos.ApplyTo(parentRt);
                parentRt.sizeDelta = new Vector2(smallBoardSize, smallBoardSize);

                // Real-time waits are unaffected by Time.timeScale and give the display time to
                // show the moved board before the frame is grabbed.
                yield return new WaitForSecondsRealtime(waitTime);
                Singleton<SmartCamera>.Instance.IntrinsicMatrixImage();

                if (pos.UseSmallBoard)
                {
                    // add a small step, so we can handle CDistortionSpots for small board
                    parentRt.sizeDelta = new Vector2(smallBoardHalfSize, smallBoardHalfSize);
                    yield return new WaitForSecondsRealtime(waitTime);
                    Singleton<SmartCamera>.Instance.IntrinsicMatrixImage();
                }

                if (pos.UseBigBoard)
                {
                    // add a big step, so we can handle CDistortionSpots for big board
                    parentRt.sizeDelta = new Vector2(bigBoardSize, bigBoardSize);
                    yield return new WaitForSecondsRealtime(waitTime);
                    Singleton<SmartCamera>.Instance.IntrinsicMatrixImage();
                }
            }
            double rms = Singleton<SmartCamera>.Instance.IntrinsicMatrixEnd();
            // Platform-agnostic ArUco ladder only: camera parameters and marker impacts are unchanged.
            Debug.Log($"Distributed ArUco geometry completed: RMS={rms:0.000}; camera parameters unchanged");
        }
        finally
        {
            // Returns to StepAruco with the base pattern and frees the board texture and
            // GridBoard, so the outer procedure can continue projecting patterns.
            step3.gameObject.SetActive(false);
            step2.gameObject.SetActive(true);
            ShowCalibrationProjectionPattern(ImageGenerator.CalibrationProjectionPattern.Base);
            boardObj.GetComponent<RawImage>().texture = null;
            Destroy(boardImg);
            board.Dispose();
        }
    }

    /// <summary>
    /// Steps the SmartCamera enumerator by hand so its exceptions can be caught, then reports
    /// success, a calibration error or a generic failure through the callback.
    /// </summary>
    IEnumerator calibrateScreenPositionCoroutine()
    {
        Cursor.visible = false;
        // Starts from the three slider values and appends the two stored optical values when they
        // are known. Full mode therefore passes three entries unless stored optical values exist.
        var currentParameters = new List<int> { (int)exposureSlider.value, (int)gainSlider.value, (int)brightnessSlider.value };
        if (storedOpticalParameters != null && storedOpticalParameters.Count >= 2)
        {
            currentParameters.Add(storedOpticalParameters[0]);
            currentParameters.Add(storedOpticalParameters[1]);
        }
        IEnumerator calib = Singleton<SmartCamera>.Instance.setupPerspectiveCorrection(ShowCalibrationProjectionPattern, Screen.width, Screen.height, !quickMode,
            intrinsicMatrixCoroutine, currentParameters, automaticExposureNeighborMask, ShowCalibrationImpactPositions);
        Exception calibrationFailure = null;
        try
        {
            while (true)
            {
                object yieldedValue;
                try
                {
                    // Both MoveNext and Current are read inside the try, so exceptions thrown by
                    // nested steps surface here and end the loop.
                    if (!calib.MoveNext()) break;
                    yieldedValue = calib.Current;
                }
                catch (Exception ex)
                {
                    // Keep this outside the enumerator-resume yield. A coroutine cannot yield
                    // from inside a try block that has a catch clause.
                    calibrationFailure = ex;
                    break;
                }
                // Whatever the inner enumerator yields is passed on unchanged for Unity to handle.
                yield return yieldedValue;
            }
        }
        finally
        {
            // Some framework exceptions can surface from dispose while a failed camera search is
            // already unwinding. Preserve the first error if the provider is still blocked.
            try { (calib as IDisposable)?.Dispose(); }
            catch (Exception ex)
            {
                if (calibrationFailure == null) calibrationFailure = ex;
                else Debug.LogException(ex);
            }
            // The cursor is shown again whenever the loop ends, whether normally or through an
            // exception.
            Cursor.visible = true;
        }
        // The failure is reported only after the finally block has disposed the enumerator and
        // restored the cursor.
        if (calibrationFailure != null)
        {
            Debug.LogException(calibrationFailure);
            cancelCalibrationInternal("Camera calibration could not finish. See the log for details.");
            yield break;
        }
        try
        {
            // IsCalibrated alone decides success. The sliders are synced before the confirmation
            // page opens, so the visible values match the selected parameters.
            if (Singleton<SmartCamera>.Instance.IsCalibrated) {
                SyncSlidersFromCamera();
                StartConfirmation();
            }
            else {
                // When SmartCamera provides no error text, a fixed alignment hint is used instead.
                cancelCalibrationInternal(string.IsNullOrEmpty(Singleton<SmartCamera>.Instance.CalibrationError)
                    ? "Shooting area not detected. Check camera alignment and corner-marker visibility."
                    : Singleton<SmartCamera>.Instance.CalibrationError);
            }
        }
        catch (Exception ex)
        {
            // Covers failures while building the confirmation page, such as a missing child object
            // or an unavailable preview Mat.
            Debug.LogException(ex);
            cancelCalibrationInternal("Camera calibration could not finish. See the log for details.");
        }
    }

    /// <summary>
    /// Assumes a CanvasScaler on this object or a parent. It switches between screen-size scaling
    /// for the forms and constant pixel size for projection.
    /// </summary>
    void setScaleMode(CanvasScaler.ScaleMode scaleMode)
    {
        CanvasScaler scaler = GetComponentInParent<CanvasScaler>();
        scaler.uiScaleMode = scaleMode;
    }

    /// <summary>
    /// Clearing before invoking makes a second click report nothing.
    /// </summary>
    public void OnConfirmationOk()
    {
        CameraCalibrationDone callback = cameraCalibrationDoneCallback;
        cameraCalibrationDoneCallback = null;
        callback?.Invoke(true, "");
    }

    public void OnConfirmationRestart()
    {
        // Restart from the full setup/calibration page. This intentionally does not
        // resume the quick-start page, because the user explicitly rejected the result.
        CameraCalibrationDone callback = cameraCalibrationDoneCallback;
        // Passing no stored parameters forces full mode with the default values, a zero neighbor
        // mask and no stored geometry. The callback stays stored and nothing is reported yet.
        if (callback != null) StartCalibration(deviceId, flipImage, callback);
    }

    // Requested exposure neighbors are joined with those already requested for the next full calibration.
    public void AddAutomaticExposureNeighborRequest(int neighborMask)
    {
        // Full mode only. The request is combined with the pending mask, so if bit 1 is already
        // set, requesting 2 gives 3. StartCalibration overwrites this mask, so only requests made
        // between that call and the start of the positioning coroutine take effect.
        if (quickMode)
        {
            Debug.Log("Ignoring J exposure neighbor request because Quick Setup must remain unchanged");
            return;
        }
        automaticExposureNeighborMask |= NormalizeExposureNeighborMask(neighborMask);
        Debug.Log($"Automatic calibration exposure neighbors updated before calibration: J-={HasExposureNeighborMask(BrighterExposureNeighborMask)} J+={HasExposureNeighborMask(DarkerExposureNeighborMask)} mask={automaticExposureNeighborMask}");
    }

    private static int NormalizeExposureNeighborMask(int mask)
    {
        // Keeps only bits 1 and 2. Example: 6 becomes 2.
        return mask & AllExposureNeighborMasks;
    }

    private bool HasExposureNeighborMask(int mask)
    {
        return (automaticExposureNeighborMask & mask) != 0;
    }

    /// <summary>
    /// Public so the UI can call it. It requires resolved sliders and applies brightness, then
    /// exposure, then gain. The set results and the readback are only logged, and nothing is
    /// retried or corrected.
    /// </summary>
    public void UpdateCameraParameters()
    {
        int exposure = (int) exposureSlider.value;
        int gain = (int) gainSlider.value;
        int brightness = (int) brightnessSlider.value;

        // Sliders deliberately apply one exact OpenCV/Unity value at a time. Range clamping or
        // immediate grab retries hid platform readback quantization from the automatic procedure:
        // a manually reachable state could then be measured several times and judged with a
        // mixture of target values and a neighboring camera readback.
        bool brightnessResult = Singleton<SmartCamera>.Instance.SetBrightness(brightness);
        bool exposureResult    = Singleton<SmartCamera>.Instance.SetExposure(exposure);
        bool gainResult = Singleton<SmartCamera>.Instance.SetGain(gain);
        Singleton<SmartCamera>.Instance.GetCurrentParameters(out int actualExposure, out int actualGain, out int actualBrightness);
        Debug.Log($"Camera slider parameters: requested=exposure={exposure} gain={gain} brightness={brightness} setResult=E:{exposureResult}/G:{gainResult}/B:{brightnessResult} actual=exposure={actualExposure} gain={actualGain} brightness={actualBrightness} mode={CameraControlModeLabel(Singleton<SmartCamera>.Instance.CameraControlMode)}");
    }

    /// <summary>
    /// Maps the integer control mode to a log label. Every value other than 0 and 1 is reported as
    /// unknown.
    /// </summary>
    private static string CameraControlModeLabel(int mode)
    {
        if (mode == 0) return "manual";
        if (mode == 1) return "automatic";
        return "unknown";
    }

    /// <summary>
    /// SetValueWithoutNotify avoids slider change events, so nothing is sent back to the camera.
    /// Sliders for unsupported properties keep their old values.
    /// </summary>
    private void SyncSlidersFromCamera()
    {
        // Keep the visible controls identical to the measured/accepted state. On devices where the
        // driver applies an immediate automatic adjustment after manual locking, the preview and
        // results must not remain on stale slider values.
        if (!Singleton<SmartCamera>.Instance.TryGetSelectedCalibrationParameters(out int exposure, out int gain, out int brightness))
        {
            Singleton<SmartCamera>.Instance.GetCurrentParameters(out exposure, out gain, out brightness);
        }
        UpdateCameraControlAvailability();
        if (exposureSlider.interactable) exposureSlider.SetValueWithoutNotify(exposure);
        if (gainSlider.interactable) gainSlider.SetValueWithoutNotify(gain);
        if (brightnessSlider.interactable) brightnessSlider.SetValueWithoutNotify(brightness);
    }

    private void UpdateCameraControlAvailability()
    {
        // Unsupported properties get a non-interactable slider and a label ending in ": not
        // adjustable". A missing label only skips the text update.
        void UpdateControl(Slider slider, string property, string labelName, string title)
        {
            bool supported = Singleton<SmartCamera>.Instance.IsCameraParameterSupported(property);
            slider.interactable = supported;
            TMP_Text label = transform.Find("StepParameters/" + labelName)?.GetComponent<TMP_Text>();
            if (label == null) return;
            label.text = supported ? title : title + ": not adjustable";
            label.enableAutoSizing = true;
        }
        UpdateControl(exposureSlider, "exposure", "TextExposure", "Exposure");
        UpdateControl(gainSlider, "gain", "TextGain", "Gain");
        UpdateControl(brightnessSlider, "brightness", "TextBrightness", "Brightness");
    }

    /// <summary>
    /// Passed to setupPerspectiveCorrection as the pattern switcher. Base and any value not listed
    /// fall through to the base texture.
    /// </summary>
    void ShowCalibrationProjectionPattern(ImageGenerator.CalibrationProjectionPattern pattern)
    {
        currentPattern = pattern;
        // A request to another pattern cancels the previous impact-control experiment before its
        // results arrive. Applying the measured board points below repopulates the control layer.
        arrowDetectionController?.ClearCalibrationOutputControlMarkers();
        RawImage previewImage = transform.Find("StepAruco/CalibrationImage").GetComponent<RawImage>();
        switch (pattern)
        {
            case ImageGenerator.CalibrationProjectionPattern.GeometryValidation: previewImage.texture = calibrationGeometryValidationTexture; break;
            case ImageGenerator.CalibrationProjectionPattern.OutputControl: previewImage.texture = calibrationOutputControlTexture; break;
            case ImageGenerator.CalibrationProjectionPattern.FiveCrosses: previewImage.texture = calibrationFiveCrossTexture; break;
            case ImageGenerator.CalibrationProjectionPattern.Focus: previewImage.texture = calibrationFocusTexture; break;
            case ImageGenerator.CalibrationProjectionPattern.NeutralGray: previewImage.texture = calibrationNeutralGrayTexture; break;
            case ImageGenerator.CalibrationProjectionPattern.CleanBase: previewImage.texture = calibrationCleanBaseTexture; break;
            case ImageGenerator.CalibrationProjectionPattern.References: previewImage.texture = calibrationReferenceTexture; break;
            default: previewImage.texture = calibrationBaseTexture; break;
        }
    }

    /// <summary>
    /// Passed to setupPerspectiveCorrection to display measured impact positions. Example on a
    /// 1080-pixel-high screen: an OpenCV point (200, 100) is drawn at (200, 980), and x never
    /// changes.
    /// </summary>
    void ShowCalibrationImpactPositions(List<Vector2> openCvImpactPositions)
    {
        List<Vector2> displayImpactPositions = new List<Vector2>();
        foreach (Vector2 openCvImpactPosition in openCvImpactPositions)
        {
            // OpenCV detects from the top-left corner. Unity's ImpactAvg/aruco_output_control.png
            // coordinate space is bottom-left, so flip Y exactly once here.
            displayImpactPositions.Add(new Vector2(openCvImpactPosition.x, Screen.height - openCvImpactPosition.y));
        }

        // Use the same mark/detector drawing path as normal use, but without synthetic lines or
        // impact dots and without scoring. The base and OutputControl are requested independently;
        // do not draw impact dots here because they would contaminate the clean base image.
        if (arrowDetectionController != null)
        {
            // The background is reset to the clean validation or output control texture before the
            // detector draws its markers over it.
            transform.Find("StepAruco/CalibrationImage").GetComponent<RawImage>().texture =
                currentPattern == ImageGenerator.CalibrationProjectionPattern.GeometryValidation
                    ? calibrationGeometryValidationTexture
                    : calibrationOutputControlTexture;
            arrowDetectionController.ShowCalibrationOutputControlMarkers(displayImpactPositions);
            return;
        }

        // Fallback for an unavailable detector: draw the reported points into a temporary preview.
        if (calibrationOutputResponseTexture != null) Destroy(calibrationOutputResponseTexture);
        calibrationOutputResponseTexture = ImageGenerator.GenerateOutputResponseControlImage(
            Screen.width,
            Screen.height,
            displayImpactPositions,
            currentPattern == ImageGenerator.CalibrationProjectionPattern.GeometryValidation
                ? ImageGenerator.GetGeometryValidationPoints(Screen.width, Screen.height)
                : null);
        transform.Find("StepAruco/CalibrationImage").GetComponent<RawImage>().texture = calibrationOutputResponseTexture;
        Debug.Log($"Calibration projected {displayImpactPositions.Count} real output control markers using ImpactAt coordinates");
    }
}
