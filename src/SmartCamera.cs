/*
 * Holds the camera-side state of a projector-and-camera setup and the lifecycle around it. The
 * setup covers the frame source, the perspective transform from camera to screen, background and
 * white references, leftover masks from earlier impacts, and state for an impact output
 * diagnostic. SetImageProvider attaches a frame source. ReleaseImageProvider and ResetCamera
 * detach it and clear or reallocate the calibration state that depends on it. Four projected ArUco
 * markers with ids 1, 3, 5 and 7 are paired, in top-left, top-right, bottom-left, bottom-right
 * order, with fixed screen points that sit 10 px inside the projected image. Hard camera errors
 * are written as annotated PNGs to a folder beside the application data. The impact output
 * diagnostic must be prepared first, by snapshotting the current background, before its scene
 * check and raw-frame save do anything.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using OpenCVForUnity.UtilsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.CoreModule;
using Rect = OpenCVForUnity.CoreModule.Rect;
using OpenCVForUnity.ArucoModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnity.UnityUtils.Helper;
using OpenCVForUnity.Calib3dModule;
using System.IO;
using Debug = UnityEngine.Debug;

/// <summary>
///     Singleton class responsible for controlling the camera. Provides access to the calibrated camera.
/// </summary>
public partial class SmartCamera : Singleton<SmartCamera> {
    /// <summary>
    /// Source of camera frames; null until SetImageProvider and again after ReleaseImageProvider,
    /// which is why the capability queries and diagnostics test it before use.
    /// </summary>
    private IImageProvider? imageProvider;
    public bool IsCalibrated;
    public Mat PerspectiveTransform;
    /// <summary>
    /// The initial transform, the correction model and the flag below are always cleared together
    /// by ClearPerspectiveOutputCorrection, so after ResetCamera no output correction is applied.
    /// </summary>
    private Mat? initialPerspectiveTransform;
    private PerspectiveOutputCorrectionModel? correctedPerspectiveOutputModel;
    private bool useCorrectedPerspectiveTransform;
    public bool HasIntrinsicGeometry { get; private set; }
    /// <summary>
    /// Cleared together with HasIntrinsicGeometry whenever the image provider is released, so
    /// intrinsic geometry never outlives the camera it was measured with.
    /// </summary>
    private string? intrinsicGeometryStorageKey;
    
    // Calibration components
    // De-cluttering negligible remnants of previous markers
    private Mat backgroundImage = null!;
    /// <summary>
    /// ResetCamera releases this and the settled noise Mat and replaces both with empty Mats rather
    /// than null.
    /// </summary>
    private Mat? backgroundTemporalNoise;
    private Mat? lastSettledTemporalNoise;
    public bool LastImpactRequiresBackgroundRefresh { get; private set; }

    // White calibration state. The white reference is primarily
    // described by its coverage and intensity distribution: at least
    // 85 % of the image must have a bounded positive difference to the
    // chosen local operating base. Canny is merely a confirmation step;
    // clipping percentages describe quality, but do not replace the base.
    private Mat? calibrationOperatingWhiteReference;

    /// <summary>
    /// These three masks are non-nullable but may still be null before the first ResetCamera, hence
    /// the null-conditional release there before each is replaced by an empty Mat.
    /// </summary>
    private Mat oldArrowMask;
    private Mat oldArrowWobbleMask;
    private Mat oldArrowCannyContourMask;

    // IMPORTANT: Following variables are valid after TakeImage (and all following functions)
    //      and invalid after ProcessImage (and all following functions)

    // Impact detection components:
    private Mat impactRankingFrame;
    private bool impactDifferenceBodiesReady;
    private bool measureImpactTiming;
    private double impactPngMilliseconds;
    private double impactCameraMilliseconds;
    private double impactWhiteMilliseconds;
    private double impactGeometryMilliseconds;
    /// <summary>
    /// Clone of backgroundImage taken by PrepareImpactOutputDiagnostic; this class owns it and
    /// releases it in ClearImpactOutputDiagnostic.
    /// </summary>
    private Mat impactOutputDiagnosticWhiteReference;
    /// <summary>
    /// Rectified copy of the last diagnostic raw frame; each successful
    /// TrySaveImpactOutputDiagnosticRawFrame releases the previous copy before storing a new clone.
    /// </summary>
    private Mat impactOutputDiagnosticRawRectifiedReference;
    /// <summary>
    /// Camera-space impact point of the current diagnostic; reset to (0,0) when the diagnostic is
    /// cleared.
    /// </summary>
    private Point impactOutputDiagnosticExpectedWorldPoint;
    /// <summary>
    /// Gate for TryConfirmImpactOutputDiagnosticScene: set only at the end of a successful
    /// PrepareImpactOutputDiagnostic and cleared by ClearImpactOutputDiagnostic.
    /// </summary>
    private bool impactOutputDiagnosticPrepared;
    
    // Debugging functionality
    public bool WriteDebugImages = false;
    public bool RotateDebugImages180 = false;
    /// <summary>
    /// Screen size used for the phase-ring layout; TryGetImpactOutputDiagnosticPhaseRingScreenPoint
    /// refuses to place rings while either value is zero or negative.
    /// </summary>
    private int screenWidth;
    private int screenHeight;
    /// <summary>
    /// TrySaveImpactOutputDiagnosticRawFrame derives its file sequence from this minus one, clamped
    /// at zero and padded to four digits, e.g. a counter of 12 gives "0011".
    /// </summary>
    private int impactCounter;
    private int whiteDebugAttemptCounter;

    /// <summary>
    /// Relative path, so it resolves against the process working directory, as the logged full path
    /// shows.
    /// </summary>
    private const string DEBUG_IMAGE_PATH = "debug_images";
    private const string PERSPECTIVE_OUTPUT_CORRECTION_FILE = "perspective_output_correction.txt";
    private const string PERSPECTIVE_OUTPUT_CORRECTION_PREFS_PREFIX = "Galtedor.PerspectiveOutputCorrection.v1.";
    /// <summary>
    /// Folder name placed under the parent of the Unity data path by
    /// GetPersistentCameraErrorDirectory, unlike the debug images, which are relative to the
    /// working directory.
    /// </summary>
    private const string ERROR_LOG_DIRECTORY_NAME = "ErrorLog";
    /// <summary>
    /// Static, so it would survive between editor play sessions when domain reload is disabled; the
    /// SubsystemRegistration hook below resets it at the start of each run so the folder is cleared
    /// once per run.
    /// </summary>
    private static bool debugImageDirectoryInitializedForApplicationRun;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetDebugImageDirectoryInitialization() {
        debugImageDirectoryInitializedForApplicationRun = false;
    }
    /// <summary>
    /// The flag is set before any file work, so even a failed deletion is not retried by later
    /// calls in the same run. A successful run deletes the whole folder recursively and recreates
    /// it empty.
    /// </summary>
    public void InitializeDebugImageDirectoryForApplicationRun() {
        if (debugImageDirectoryInitializedForApplicationRun) {
            return;
        }
        debugImageDirectoryInitializedForApplicationRun = true;
        try {
            if (Directory.Exists(DEBUG_IMAGE_PATH)) {
                Directory.Delete(DEBUG_IMAGE_PATH, true);
            }
            Directory.CreateDirectory(DEBUG_IMAGE_PATH);
            Debug.Log($"Debug image directory initialized for this application run: {Path.GetFullPath(DEBUG_IMAGE_PATH)}");
        } catch (Exception e) {
            // Deletion can fail partway, for example on a locked file; the fallback only ensures
            // the folder exists, so whatever files remain are kept.
            Debug.LogWarning($"Could not fully initialize the debug image directory; locked existing files will be retained: {e.Message}");
            try {
                Directory.CreateDirectory(DEBUG_IMAGE_PATH);
            } catch (Exception createException) {
                Debug.LogError($"Could not create the debug image directory '{Path.GetFullPath(DEBUG_IMAGE_PATH)}': {createException.Message}");
            }
        }
    }
    public bool CannyUseL2Gradient = false;
    private bool hasCalibratedImpactCannyThresholds;
    private const int ArucoRecoveryCannyThresholdA = 10;
    private const int ArucoRecoveryCannyThresholdB = 200;
    private const double ProjectileEdgePairMaximumParallelAngle = 14.0;
    private const double ProjectileEdgePairMaximumVAngle = 48.0;
    private const double ProjectileEdgePairMinimumParallelOverlap = 0.60;
    private const double ProjectileEdgePairMinimumVOverlap = 0.40;
    /// <summary>
    /// Set by SetImageProvider from the height of one grayscale frame: 2160 rows gives true, 1080
    /// rows gives false.
    /// </summary>
    public bool is4KCamera;

    /// <summary>
    /// Formats the two secondary Canny thresholds as "A/B" for log output, e.g. thresholds 30 and
    /// 90 give "30/90".
    /// </summary>
    private string ImpactSecondaryCannyLabel => $"{ImpactSecondaryCannyThresholdA}/{ImpactSecondaryCannyThresholdB}";

    // More refined background support mask adapted to the mostly constant
    // scene. Positive and negative masks describe resting exposure-induced
    // side lobes near bright/dark projectile bodies. They do not
    // correspond one-to-one to the Canny primary/secondary thresholds,
    // which classify gradient strength rather than signed lobe direction.
    private const int BrighterExposureNeighborMask = 1;
    /// <summary>
    /// The two lobe masks are separate bits, so they can be tested independently; the combined
    /// value 3 selects both signed directions.
    /// </summary>
    private const int DarkerExposureNeighborMask = 2;
    private const int AllExposureNeighborMasks = BrighterExposureNeighborMask | DarkerExposureNeighborMask;
    // Used for temporal/spatial white-image settling. The hard
    // upper limit prevents a camera with unexpected constant
    // background noise from blocking the start screen indefinitely.
    private const double WhiteImageSettlingTimeoutSeconds = 5.0;
    private const double OperatingWhiteBackgroundPercentile = 0.65;
    private const double OperatingWhiteMinimumCoveragePercent = 85.0;
    private const double OperatingWhiteAbsoluteTolerance = 24.0;
    private const double OperatingWhiteRelativeTolerance = 0.18;
    private const double WhiteImageStructuralDifferenceThreshold = 16.0;
    private const double WhiteImageStructuralChangedPercentLimit = 8.0;
    private const double WhiteImageStructuralMeanDifferenceLimit = 10.0;
    private const int ImpactOutputDiagnosticMarkerEvidenceHalfSize = 38;
    private const int ImpactOutputDiagnosticMarkerCenterHalfSize = 72;
    private const double ImpactOutputDiagnosticMarkerDifferenceThreshold = 16.0;
    private const double ImpactOutputDiagnosticMarkerChangedPercentMinimum = 1.2;
    private const int ImpactOutputDiagnosticMarkerChangedPixelsMinimum = 48;
    private const int ImpactOutputDiagnosticPhaseRingCameraSkipFrames = 5;
    private const double CalibrationHardClippedPercent = 35.0;
    private const double CalibrationSoftClippedPercent = 55.0;
    private const double CalibrationExtremeClippedPercent = 85.0;
    private const double CalibrationHardStripePercent = 70.0;
    private const double CalibrationHardLargeAreaPercent = 8.0;
    private const double CalibrationHardBackgroundMeanMinimum = 90.0;
    private const double CalibrationHardFrameMeanMinimum = 60.0;
    private const double GainOnlyOperatingWhiteMeanIncreaseLimit = 15.0;
    private const double GainOnlyOperatingWhiteClipIncreaseLimit = 10.0;
    private const double CalibrationStripeAngleLimitDegrees = 28.0;
    private const double CalibrationStripeRunPercentMinimum = 15.0;
    private const double CalibrationStripeProfileSoftScore = 16.0;
    private const double CalibrationStripeProfileHardScore = 28.0;
    private const double CalibrationReferenceMinimumRingMean = 62.0;
    private const double CalibrationReferenceMinimumLocalContrast = 9.0;
    private const double CalibrationReferenceMinimumDiffContrast = 4.0;
    private const double CalibrationReferenceUsableCoverage = 20.0;
    private const double CalibrationQualityCoverageSaturation = 90.0;
    private const double CalibrationQualityRankingStep = 0.5;
    private const double CalibrationDynamicCannyNoisePercentile = 0.995;
    private const int CalibrationDynamicCannyMinimumLow = 6;
    private const int CalibrationDynamicCannyMaximumLow = 40;
    private const int CalibrationDynamicCannyMinimumHigh = 20;
    private const int CalibrationDynamicCannyMaximumHigh = 120;
    private const double CalibrationBackgroundWeakAbsolute = 40.0;
    private const double CalibrationBackgroundWeakRatio = 0.40;
    private const double CalibrationBackgroundSoftAbsolute = 55.0;
    private const double CalibrationBackgroundSoftRatio = 0.55;
    private const int CalibrationSettlingMaxFrames = 9;
    private const int CalibrationSettlingAbsoluteMaxFrames = 15;
    private const int CalibrationSettlingMinimumDiscardFrames = 3;
    private const int CalibrationSettlingMinimumStableFrames = 3;
    private const int CalibrationBasePatternFrames = 2;
    private const int CalibrationReferenceMedianFrames = 3;
    private const int CalibrationExpectedReferenceCount = 5;
    private const int PerspectiveControlMaxIterations = 10;
    private const string PerspectiveOutputCorrectionArgument = "--impact-position-correction";
    private const string PerspectiveOutputRefinementArgument = "--tx-io-refine-3c7a91e4";
    private const int PerspectiveOutputMeasurementFrames = 3;
    private const int PerspectiveControlStagnationLimit = 3;
    private const double PerspectiveControlMinimumImprovement = 0.08;
    /// <summary>
    /// True only when maintenance mode is on and the exact refinement argument appears among the
    /// command-line arguments; the arguments are re-read on every access.
    /// </summary>
    public static bool PerspectiveOutputDebugControlsEnabled =>
        GaltedorLog.MaintenanceModeEnabled &&
        Array.IndexOf(Environment.GetCommandLineArgs(), PerspectiveOutputRefinementArgument) >= 0;
    /// <summary>
    /// Output correction is enabled by its own command-line argument, or implicitly whenever the
    /// debug controls above are enabled.
    /// </summary>
    private static bool EnablePerspectiveOutputCorrection =>
        Array.IndexOf(Environment.GetCommandLineArgs(), PerspectiveOutputCorrectionArgument) >= 0
        || PerspectiveOutputDebugControlsEnabled;
    private bool perspectiveControlSucceeded;
    private bool lastCameraParameterSettlingSucceeded;
    private bool lastProjectedPatternSettlingSucceeded;
    private bool lastWhiteImageSettlingSucceeded;
    private bool projectedMarkerTuningSucceeded;
    
    // Impact detection components
    private const int ImpactTemporalMedianFrames = 3;
    private const int ImpactMediumGrowthRadius = 6;
    private const int ImpactWeakLocalGrowthRadius = 3;
    private const double ImpactNoiseScale = 2.0;
    private const double ImpactWeakNoiseMargin = 1.0;
    private const double ImpactMediumNoiseMargin = 3.0;
    private const double ImpactStrongNoiseMargin = 5.0;
    // A compact anomaly must be either clearly above the local
    // operating-noise quantile or belong to a local spatial cluster.
    // This protects the weak-visible rescue path against isolated
    // per-pixel camera noise while still allowing marginal real dots
    // to enter the ranking through compact spatial growth.
    private const double ImpactCompactNoisePercentile = 0.995;
    private const double ImpactCompactThresholdMargin = 3.0;
    // Adaptive compact gates: small fields allow larger relative
    // compact regions, large fields keep small marker fragments from
    // passing through an unnecessarily broad starting filter.
    private const double ImpactCompactMaximumAreaPercent = 0.002;
    private const double ImpactCompactMaximumDimensionPercent = 0.08;
    private const double ImpactCompactMaximumAspectRatio = 6.0;
    private const int ImpactCompactMinimumPixels = 4;
    private const double ImpactElongatedMinimumAspectRatio = 2.25;
    private const double ImpactElongatedMaximumAreaPercent = 0.012;
    private const double ImpactElongatedMaximumSpanPercent = 0.45;
    private const double ImpactElongatedMaximumThicknessPercent = 0.045;
    private const double ImpactElongatedHorizontalRunPercent = 15.0;
    private const double ImpactElongatedFieldSpanningRunPercent = 45.0;
    private const int ImpactElongatedStripeFamilyMinimum = 3;
    private const double ImpactWeakMaximumWholeComponentPercent = 0.06;
    private const double ImpactWeakMinimumSeedCoverage = 0.20;

    // Marker detection components
    // World space refers to a coordinate system in which OpenCV calibration parameters
    //      are valid (eg. origin in camera, in shooting area, etc.). The actual scale does not matter much
    // Screen space refers to OpenGL screen space, which is just the target screen used to
    //      generate the test image. In this space, standard dimensions and spatial values are used

    private const int CalibrationDebugHeaderHeight = 500;
    private const int IoControlDebugHeaderHeight = 140;
    private bool hasSelectedCalibrationParameters;
    private CalibrationCameraParameters selectedCalibrationParameters;
    private bool hasSelectedOpticalParameters;
    private int lastArucoDistinctRawMarkerCount;
    // Detected marker IDs and their corners.
    private GridBoard? arucoBoard;
    private List<Mat> detectedCorners = null!;
    private List<int> detectedIds = null!;
    private List<int> markerCounters = null!;
    private Size imageSize = null!;
    private int arucoCount;
    // Calibration area is simulated by projecting white screen with ArUco calibration markers (same as with calibration objects).
    // Calibration preview: shows the warped calibration view in color.
    // If test_environment is accepted, it is also used for the Unity
    // background image / detection baseline.
    public Mat? CalibrationPreviewImage; // OpenCV BGR format; can be read by Imgcodecs.imwrite
    // Our shooting area is trapezoid, while detectable area should be a symmetric 'hat-like' area.
    // Shooting area coordinates are in screen space
    private Mat shootingAreaMask = null!;
    private Point[]? shootingAreaCorners;
    private Mat? recognitionAreaMask;
    private Point[]? recognitionAreaCorners;
    private int recognitionAreaBorder;
    private int recognitionScreenWidth;
    private int recognitionScreenHeight;

    /// <summary>
    /// The field is nulled before close() is called, so the instance no longer points at the
    /// provider even if close throws. White reference statistics go back to the -1 sentinel and the
    /// shooting-area mask is reset. IsCalibrated and the perspective transform are left alone;
    /// ResetCamera handles those.
    /// </summary>
    public void ReleaseImageProvider() {
        HasIntrinsicGeometry = false;
        intrinsicGeometryStorageKey = null;
        IImageProvider? provider = imageProvider;
        imageProvider = null;
        if (provider != null) {
            Debug.Log($"Closing camera image provider: {provider.GetType().Name}");
            provider.close();
            Debug.Log("Camera image provider closed");
        }
        backgroundImageAverageColor = -1.0;
        ResetShootingAreaMask();
        calibrationOperatingWhiteReference?.release();
        calibrationOperatingWhiteReference = null;
        calibrationOperatingWhiteMean = -1.0;
        calibrationOperatingWhiteClippedPercent = -1.0;
    }

    /// <summary>
    /// Reads one grayscale frame at once to classify the camera as 4K, so the provider must already
    /// be able to deliver a non-null image when passed in.
    /// </summary>
    public void SetImageProvider(IImageProvider imageProvider) {
        this.imageProvider = imageProvider;
        Mat image = this.imageProvider.getImage(CameraColorFormat.FA_GRAY8);
        is4KCamera = image.height() >= 2000;
        GaltedorLog.Essential($"Camera control capabilities: {this.imageProvider.CameraControlSummary}");
    }

    public void SetPerspectiveOutputCorrectionStorageContext(string cameraName, bool ceilingMounted) {
        // Blank or whitespace names collapse to "unknown-camera", and mount orientation is part of
        // the key: camera " Cam A " mounted on the ceiling gives "Cam A|ceiling=True".
        string cameraKey = string.IsNullOrWhiteSpace(cameraName) ? "unknown-camera" : cameraName.Trim();
        perspectiveOutputCorrectionStorageContext = $"{cameraKey}|ceiling={ceilingMounted}";
    }

    /// <summary>
    /// 1 only when a provider is attached and reports automatic exposure; no provider, or manual
    /// exposure, yields 0.
    /// </summary>
    public int CameraControlMode {
        get {
            if (imageProvider == null || !imageProvider.UsesAutomaticExposure) {
                return 0;
            }
            return 1;
        }
    }

    /// <summary>
    /// Without a provider every parameter counts as unsupported.
    /// </summary>
    public bool IsCameraParameterSupported(string name) {
        return imageProvider != null && !imageProvider.IsCameraPropertyUnsupported(name);
    }

    /// <summary>
    /// The local helper substitutes a fixed text for each parameter the camera cannot control. When
    /// none of exposure, gain and brightness is controllable, one combined notice replaces the
    /// per-parameter list.
    /// </summary>
    private string CameraParameterDisplay(int exposure, int gain, int brightness) {
        string Value(string name, int value) {
            if (!IsCameraParameterSupported(name)) {
                return "nicht steuerbar";
            }
            return value.ToString();
        }
        if (!IsCameraParameterSupported("exposure") && !IsCameraParameterSupported("gain") && !IsCameraParameterSupported("brightness")) {
            return "Kameraregler nicht verfuegbar; externe Kameraautomatik, keine Parametersuche";
        }
        return $"Belichtung={Value("exposure", exposure)}  Verstaerkung={Value("gain", gain)}  Helligkeit={Value("brightness", brightness)}";
    }

    /// <summary>
    /// The provider is released first, which also resets the white reference statistics. After that
    /// the calibration flag, output correction and diagnostic are cleared, and the image Mats are
    /// replaced with empty ones rather than null, so later code can test them with empty(). The
    /// earlier impacts list is emptied last.
    /// </summary>
    public void ResetCamera() {
        ReleaseImageProvider();
        IsCalibrated = false;
        ClearPerspectiveOutputCorrection();
        ClearImpactOutputDiagnostic();
        PerspectiveTransform = new Mat();
        backgroundImage = new Mat();
        backgroundTemporalNoise?.release();
        backgroundTemporalNoise = new Mat();
        lastSettledTemporalNoise?.release();
        lastSettledTemporalNoise = new Mat();
        backgroundImageAverageColor = -1.0;
        calibrationOperatingWhiteReference?.release();
        calibrationOperatingWhiteReference = null;
        calibrationOperatingWhiteMean = -1.0;
        calibrationOperatingWhiteClippedPercent = -1.0;
        oldArrowMask?.release();
        oldArrowMask = new Mat();
        oldArrowWobbleMask?.release();
        oldArrowWobbleMask = new Mat();
        oldArrowCannyContourMask?.release();
        oldArrowCannyContourMask = new Mat();
        oldImpactsWorldSpace.Clear();
    }

    private void ClearPerspectiveOutputCorrection() {
        initialPerspectiveTransform?.release();
        initialPerspectiveTransform = null;
        correctedPerspectiveOutputModel = null;
        useCorrectedPerspectiveTransform = false;
    }

    /// <summary>
    /// The order top-left, top-right, bottom-left, bottom-right matches the slots used by
    /// ProjectedArUcoCornerIndex and getMarkerPositionsWorldSpace. A 1920x1080 projection gives
    /// (10,10), (1910,10), (10,1070), (1910,1070).
    /// </summary>
    private static MatOfPoint2f getMarkerPositionsScreenSpace(int projectedWidth, int projectedHeight) {
        // Marker positions in screen space: top left, top right, bottom left, bottom right
        // 10 px margin for marker  
        return new MatOfPoint2f(new[] { new Point(10, 10), new Point(projectedWidth - 10, 10), new Point(10, projectedHeight - 10), new Point(projectedWidth - 10, projectedHeight - 10) });
    }

    /// <summary>
    /// Linear scan of ProjectedArUcoMarkerIds; returns false for any id not listed there.
    /// </summary>
    private static bool IsExpectedProjectedMarkerId(int markerId) {
        foreach (int expectedId in ProjectedArUcoMarkerIds) {
            if (markerId == expectedId) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Maps each projected marker id to its slot in the screen-point order above; any other id
    /// yields -1.
    /// </summary>
    private static int ProjectedArUcoCornerIndex(int markerId) {
        switch (markerId) {
            case 1:
                return 0;
            case 3:
                return 1;
            case 5:
                return 2;
            case 7:
                return 3;
            default:
                return -1;
        }
    }

    // World space is OpenCV coordinate system that is centered on camera through calibration
    private static MatOfPoint2f getMarkerPositionsWorldSpace(List<int> ids, List<Mat> corners) {
        // Only the first four ids and corner Mats are read, so callers must pass at least four
        // detections. Each must be one of 1, 3, 5 and 7; a repeated id overwrites its slot and
        // leaves another slot unset.
        var points = new Point[4];

        for (int i = 0; i < 4; ++i) {
            int markerId = ids[i];

            // Marker corners are stored inverted...
            var temp = new Mat();
            // Transposing turns the marker's row of four 2-channel points into the single-column
            // layout that the OpenCV Converters helper reads as a point vector.
            Core.transpose(corners[i], temp);
            var tempCorners = new List<Point>();
            Converters.Mat_to_vector_Point2f(temp, tempCorners);
            temp.release();

            // ...and have to be retrieved in right order. This is exact order that ChAruco
            // projector uses, except that inner marker corners are used instead of outer, as
            // with standard ArUco marker.
            switch (markerId) {
                // ArUco corners run clockwise from the marker's own top-left (0 top-left, 1
                // top-right, 2 bottom-right, 3 bottom-left), while the slots run top-left,
                // top-right, bottom-left, bottom-right; this is why the last two markers take
                // corners 3 and 2.
                case 1:
                    points[0] = tempCorners[0];                    
                    break;
                case 3:
                    points[1] = tempCorners[1];
                    break;
                case 5:
                    points[2] = tempCorners[3];
                    break;
                case 7:
                    points[3] = tempCorners[2];
                    break;
                default:
                    // Any id outside 1, 3, 5 and 7 aborts the whole conversion, so detections must
                    // be filtered to the expected ids first.
                    throw new CvException("Invalid ArUco marker detected");
            }
        }

        var markerPositions = new MatOfPoint2f();

        markerPositions.fromArray(points);

        return markerPositions;
    }
    
    // Save an image with the given name. Debugging only
    public void SaveImage(string name, bool appendImpactCounter, Mat image) {
        // Passes no annotations; all debug saves share SaveImageWithAnnotations.
        SaveImageWithAnnotations(name, appendImpactCounter, image, null, true);
    }

    /// <summary>
    /// Writes the annotated frame, plus the stored reference when one is comparable, and always
    /// logs an error line. Returns the frame path, or null when the frame could not be written.
    /// </summary>
    private string SavePersistentCameraErrorFrame(
        string reason,
        Mat frame,
        string details,
        Mat? comparisonReference = null)
    {
        string baseDirectory = GetPersistentCameraErrorDirectory();
        DateTime capturedAt = DateTime.Now;
        // This placeholder stays in the file annotation and the log when there is no provider or
        // reading the parameters throws.
        string parameters = "exposure=unknown gain=unknown brightness=unknown";
        try {
            if (imageProvider != null) {
                imageProvider.GetCurrentParameters(out int exposure, out int gain, out int brightness);
                parameters = $"exposure={exposure} gain={gain} brightness={brightness}";
            }
        } catch (Exception e) {
            Debug.LogWarning($"Could not read camera parameters for error log: {e.Message}");
        }

        // One decision controls three things: the file name suffix, the image role text, and
        // whether a second reference image is written.
        bool isBackgroundTimeout = IsComparableWhiteReference(comparisonReference);
        string? imagePath = null;
        string? referencePath = null;
        try {
            Directory.CreateDirectory(baseDirectory);
            string safeReason = SanitizeFileNamePart(reason);
            // Timestamp down to milliseconds followed by the sanitized reason, so repeated errors
            // in the same second still get distinct names.
            string fileBase = $"{capturedAt:yyyyMMdd_HHmmss_fff}_{safeReason}";
            string imageFileName = isBackgroundTimeout
                ? $"{fileBase}_timeout-frame.png"
                : $"{fileBase}.png";
            imagePath = Path.Combine(baseDirectory, imageFileName);
            using (Mat annotatedFrame = CreatePersistentCameraErrorImage(
                       frame,
                       capturedAt,
                       reason,
                       parameters,
                       details,
                       isBackgroundTimeout ? "Timeout camera frame" : "Camera frame")) {
                // imwrite reports failure by returning false; converting that into an exception
                // lets the shared catch below log it, while the summary message is still emitted
                // afterwards.
                if (!Imgcodecs.imwrite(imagePath, annotatedFrame)) {
                    throw new IOException($"OpenCV could not write '{imagePath}'");
                }
            }
            if (isBackgroundTimeout) {
                string referenceFileName = $"{fileBase}_background-reference.png";
                referencePath = Path.Combine(baseDirectory, referenceFileName);
                using (Mat annotatedReference = CreatePersistentCameraErrorImage(
                           comparisonReference!,
                           capturedAt,
                           reason,
                           parameters,
                           details,
                           "Stored background reference used for comparison")) {
                    if (!Imgcodecs.imwrite(referencePath, annotatedReference)) {
                        throw new IOException($"OpenCV could not write '{referencePath}'");
                    }
                }
            }
        }
        catch (Exception e) {
            Debug.LogError($"Could not write persistent camera error image: {e.Message}");
        }

        string imageDescription = imagePath ?? "<unavailable>";
        // The reference is reported as not applicable when no comparison was made, and as
        // unavailable when one was attempted but not written.
        string referenceDescription = isBackgroundTimeout ? referencePath ?? "<unavailable>" : "<not-applicable>";
        string message = $"Hard camera error: reason={reason} {parameters} image=\"{imageDescription}\" referenceImage=\"{referenceDescription}\" details=\"{details}\"";
        Debug.LogError(message);
        GaltedorLog.Essential(message);
        return imagePath;
    }

    /// <summary>
    /// The output has a 145-row black header above the frame and is at least 900 columns wide. It
    /// uses the frame's type, so a grayscale frame yields a single-channel image. A 640x480 frame
    /// gives a 900x625 image with the frame in the left 640 columns. With no frame the body is
    /// 900x180 three-channel and carries a red notice.
    /// </summary>
    private static Mat CreatePersistentCameraErrorImage(
        Mat? frame,
        DateTime capturedAt,
        string reason,
        string parameters,
        string details,
        string imageRole)
    {
        bool hasFrame = frame != null && !frame.empty();
        int contentWidth = hasFrame ? frame.cols() : 900;
        int contentHeight = hasFrame ? frame.rows() : 180;
        int contentType = hasFrame ? frame.type() : CvType.CV_8UC3;
        int headerWidth = Math.Max(contentWidth, 900);
        Mat annotated = new Mat(
            contentHeight + 145,
            headerWidth,
            contentType,
            new Scalar(0, 0, 0, 255));
        if (hasFrame) {
            using (Mat destination = annotated.submat(new Rect(0, 145, frame.cols(), frame.rows()))) {
                frame.copyTo(destination);
            }
        } else {
            // Baseline 197 lies 52 rows into the body area below the 145-row header.
            Imgproc.putText(
                annotated,
                "No camera frame available",
                new Point(12, 197),
                Imgproc.FONT_HERSHEY_SIMPLEX,
                0.85,
                new Scalar(0, 0, 255, 255),
                2,
                Imgproc.LINE_AA,
                false);
        }

        Scalar textColor = new Scalar(255, 255, 255, 255);
        // Five lines drawn at baselines 24, 51, 78, 105 and 132, all inside the 145-row header.
        string[] lines = {
            $"Captured at: {capturedAt:yyyy-MM-dd HH:mm:ss.fff}",
            $"Error: {GetCameraErrorReasonDescription(reason)} [{reason}]",
            $"Image role: {imageRole}",
            $"Camera settings: {parameters}",
            $"Details: {NormalizeCameraErrorAnnotation(details)}"
        };
        for (int i = 0; i < lines.Length; i++) {
            Imgproc.putText(
                annotated,
                lines[i],
                new Point(12, 24 + i * 27),
                Imgproc.FONT_HERSHEY_SIMPLEX,
                0.58,
                textColor,
                1,
                Imgproc.LINE_AA,
                false);
        }

        return annotated;
    }

    /// <summary>
    /// Maps the known reason codes to readable text; any unrecognized code falls back to a generic
    /// description while the raw code is still shown in brackets.
    /// </summary>
    private static string GetCameraErrorReasonDescription(string reason)
    {
        switch (reason) {
            case "background-white-timeout":
                return "New background white image was not sufficiently visible";
            case "impact-white-timeout":
                return "Impact white image was not sufficiently visible";
            case "gain-reset-white-timeout":
                return "White image after gain correction was not sufficiently visible";
            case "camera-read-exception":
                return "Exception while reading the camera frame";
            case "camera-read-failed":
                return "Camera frame could not be read";
            case "camera-frame-size-invalid":
                return "Unexpected camera frame size";
            case "camera-frame-shift":
                return "Camera frame repeatedly shifted globally";
            case "camera-safe-frame-invalid":
                return "Additional safety frame was invalid";
            default:
                return "Hard camera error";
        }
    }

    /// <summary>
    /// Line breaks become spaces because putText draws a single line. Text longer than 180
    /// characters is cut to 177 plus "...", exactly 180.
    /// </summary>
    private static string NormalizeCameraErrorAnnotation(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) {
            return "<no additional details>";
        }
        string normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return normalized.Length <= 180 ? normalized : normalized.Substring(0, 177) + "...";
    }

    /// <summary>
    /// In the editor the data path is the project's Assets folder, so the error folder lands in the
    /// project root; in a player build it lands beside the executable's data folder.
    /// </summary>
    private static string GetPersistentCameraErrorDirectory()
    {
        // The error images are stored in the parent folder of the Unity
        // data path, outside the Unity assets.
        try {
            DirectoryInfo? repositoryDirectory = Directory.GetParent(Application.dataPath);
            if (repositoryDirectory != null) {
                return Path.Combine(repositoryDirectory.FullName, ERROR_LOG_DIRECTORY_NAME);
            }
        }
        catch (Exception) {
            // Falling back to the current working directory.
        }
        return Path.Combine(Environment.CurrentDirectory, ERROR_LOG_DIRECTORY_NAME);
    }

    /// <summary>
    /// Blank input becomes "camera-error". Invalid file-name characters and spaces become '-', so
    /// "white timeout" gives "white-timeout".
    /// </summary>
    private static string SanitizeFileNamePart(string value)
    {
        string result = string.IsNullOrWhiteSpace(value) ? "camera-error" : value;
        foreach (char invalidChar in Path.GetInvalidFileNameChars()) {
            result = result.Replace(invalidChar, '-');
        }
        return result.Replace(' ', '-');
    }

    // Save the current camera frame without changing impact numbering.
    // Used to document impacts that are rejected after detection, for
    // example additional impacts on the same trajectory. Debugging only.
    public void SaveCurrentDebugFrame(string name) {
        // Does nothing unless debug images are enabled, so the camera is not read at all in normal
        // operation.
        if (!WriteDebugImages) {
            return;
        }
        Mat image = imageProvider.getImage(CameraColorFormat.FA_BGR8);
        if (image == null || image.empty()) {
            Debug.Log($"Could not save debug frame '{name}': camera frame unavailable");
            return;
        }
        // SaveImage(...) only borrows its Mat, so clone before release.
        Mat frameCopy = image.clone();
        SaveImage(name, true, frameCopy);
        frameCopy.release();
    }

    /// <summary>
    /// Any previous diagnostic is cleared first, so a rejected call leaves nothing prepared. It
    /// succeeds only with debug images enabled, a provider attached and a non-empty background.
    /// When no known impact points are given, or the list is null or empty, the expected point
    /// alone becomes the known set.
    /// </summary>
    public bool PrepareImpactOutputDiagnostic(
        Vector2 cameraImpactPoint,
        List<Vector2> knownImpactCameraPoints,
        Vector2 handoffScreenPoint)
    {
        ClearImpactOutputDiagnostic();

        // The diagnostic must compare one point and its red target in the same
        // corrected output image.  A fresh white frame would contain the
        // projectiles and every earlier target, so in addition to the refreshed
        // calibration reference, keep the exact verified white reference for the
        // current impact presentation.  Every later diagnosis frame has this
        // same projection state and the same outer projected ArUco geometry.
        if (!WriteDebugImages || imageProvider == null
            || backgroundImage == null || backgroundImage.empty()) {
            Debug.LogWarning("Impact output diagnostic preparation rejected because no verified white reference exists");
            return false;
        }

        impactOutputDiagnosticWhiteReference = backgroundImage.clone();
        impactOutputDiagnosticExpectedWorldPoint = new Point(cameraImpactPoint.x, cameraImpactPoint.y);
        impactOutputDiagnosticKnownWorldPoints.Clear();
        if (knownImpactCameraPoints != null) {
            foreach (Vector2 knownPoint in knownImpactCameraPoints) {
                impactOutputDiagnosticKnownWorldPoints.Add(new Point(knownPoint.x, knownPoint.y));
            }
        }
        if (impactOutputDiagnosticKnownWorldPoints.Count == 0) {
            impactOutputDiagnosticKnownWorldPoints.Add(impactOutputDiagnosticExpectedWorldPoint);
        }
        impactOutputDiagnosticPrepared = true;
        Debug.Log($"Impact output diagnostic prepared with white transition reference: camera=({cameraImpactPoint.x:0.0},{cameraImpactPoint.y:0.0}) handoff=({handoffScreenPoint.x:0.0},{handoffScreenPoint.y:0.0}) knownMarkers={impactOutputDiagnosticKnownWorldPoints.Count} outputMode={(UsesCorrectedPerspectiveOutput ? "corrected" : "original")}");
        return true;
    }

    public void ClearImpactOutputDiagnostic()
    {
        impactOutputDiagnosticWhiteReference?.release();
        impactOutputDiagnosticWhiteReference = null;
        impactOutputDiagnosticRawRectifiedReference?.release();
        impactOutputDiagnosticRawRectifiedReference = null;
        impactOutputDiagnosticPrepared = false;
        impactOutputDiagnosticExpectedWorldPoint = new Point();
        impactOutputDiagnosticKnownWorldPoints.Clear();
    }

    /// <summary>
    /// Ring 1 to 6 only. For 1920x1080: the preferred diameter is clamp(1080/13, 56, 110) = 83.08,
    /// and six-ring fit 1382.4/8.1 = 170.67, so the diameter is 83.08. The gap is 34.89 and the
    /// occupied width 672.92, so ring 1 lies at x 665.08 and each further ring adds 117.97. Ring 3
    /// lies at about x 901.0; y is clamp(151.2, 62.31, 302.4) = 151.2. Diameters under 40 px, e.g.
    /// a 300 px wide screen giving 26.7, are refused.
    /// </summary>
    public bool TryGetImpactOutputDiagnosticPhaseRingScreenPoint(int phaseRing, out Vector2 outputScreenPoint, out float ringDiameter)
    {
        outputScreenPoint = Vector2.zero;
        ringDiameter = 0.0f;
        if (phaseRing < 1 || phaseRing > 6 || screenWidth <= 0 || screenHeight <= 0) {
            return false;
        }

        int shortestScreenSide = Math.Min(screenWidth, screenHeight);
        float availableWidth = screenWidth * 0.72f;
        float preferredDiameter = Mathf.Clamp(shortestScreenSide / 13.0f, 56.0f, 110.0f);
        float fitsSixRings = availableWidth / 8.1f; // 6 diameters + 5 gaps (= 2.1 diameters) = 8.1 diameters.
        ringDiameter = Math.Min(preferredDiameter, fitsSixRings);
        if (ringDiameter < 40.0f) {
            return false;
        }
        float ringGap = ringDiameter * 0.42f;
        float occupiedWidth = 6.0f * ringDiameter + 5.0f * ringGap;
        float leftRingX = (screenWidth - occupiedWidth) * 0.5f + ringDiameter * 0.50f;
        float ringCenterY = Math.Max(ringDiameter * 0.75f, 44.0f);
        float topMargin = Mathf.Clamp(screenHeight * 0.14f, ringCenterY, screenHeight * 0.28f);

        outputScreenPoint = new Vector2(
            leftRingX + (phaseRing - 1) * (ringDiameter + ringGap),
            topMargin
        );

        return true;
    }

    public bool TryConfirmImpactOutputDiagnosticScene(out double changedPercent, out double meanDifference)
    {
        // -1 marks that no comparison ran, as opposed to a measured zero difference.
        changedPercent = -1.0;
        meanDifference = -1.0;
        if (!WriteDebugImages || imageProvider == null || !impactOutputDiagnosticPrepared) {
            return false;
        }
        Mat? image = imageProvider.getImage(CameraColorFormat.FA_BGR8);
        if (image == null || image.empty()) {
            return false;
        }
        // The check runs on a private clone, which is released afterwards whatever the result.
        Mat frame = image.clone();
        bool isSceneFrame = IsImpactOutputDiagnosticSceneFrame(frame, out changedPercent, out meanDifference);
        frame.release();
        return isSceneFrame;
    }

    /// <summary>
    /// Reads the scene frame through TryGetImpactOutputDiagnosticSceneFrame and rectifies that same
    /// frame with the stable diagnostic transform. It keeps a rectified clone as the new raw
    /// reference and saves it without impact numbering under a name like
    /// "0011-16-impact-output-control-raw". Both local Mats are released before it returns true.
    /// </summary>
    public bool TrySaveImpactOutputDiagnosticRawFrame(out double changedPercent, out double meanDifference)
    {
        Mat? rawFrame;
        if (!TryGetImpactOutputDiagnosticSceneFrame(out rawFrame, out changedPercent, out meanDifference)) {
            return false;
        }

        string sequence = Math.Max(0, impactCounter - 1).ToString("D4");

        // Rectify this same raw frame instead of doing a second blocking
        // camera read here.
        Mat stableTransform = GetStableOutputDiagnosticTransform();
        Mat rectifiedDiagnosticFrame = CreateProjectionRectifiedDebugImage(rawFrame, stableTransform);
        impactOutputDiagnosticRawRectifiedReference?.release();
        impactOutputDiagnosticRawRectifiedReference = rectifiedDiagnosticFrame.clone();
        SaveImageWithAnnotations(
            sequence + "-16-impact-output-control-raw",
            false,
            rectifiedDiagnosticFrame,
            null,
            false);
        rectifiedDiagnosticFrame.release();
        rawFrame.release();
        return true;
    }
}
