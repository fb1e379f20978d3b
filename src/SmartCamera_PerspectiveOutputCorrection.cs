/*
 * Saves and restores the camera-to-screen perspective mapping and an optional point-based output
 * correction, maps camera points into screen output space, and tunes the camera optics during
 * calibration. The correction model is written as versioned text lines, both to a debug file next
 * to the 3×3 transform and to PlayerPrefs under a key that includes the screen size.
 * TryParsePerspectiveOutputCorrection reads both of these stores. Impact points go through
 * PerspectiveTransform first, then through the correction model only while corrected mode is on
 * and a valid model and an initial transform exist. PrepareCameraOptics is a coroutine that
 * switches projected patterns and yields frames to let focus and white balance settle, then
 * applies the requested exposure, gain and brightness and reads the actual values back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;
using Point = OpenCVForUnity.CoreModule.Point;

/**
* Provides a camera with detection software to detect impact positions on a screen
*
* The Autocalibrate procedure must be called at least once before the first Update cycle to set the camera-screen transformation
* up properly. It is possible to call it more often (e.g. to account for environmental changes that alter the transformation).
*/
public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Keeps a debug text anchor inside the image: x stays between 8 and width−8, and y stays
    /// between 18 and height−8. For example, with a 640×480 image, (−5, 700) becomes (8, 472). If
    /// the image is narrower than 16 pixels, Math.Max wins and x is 8.
    /// </summary>
    private static Point ClampDebugTextPosition(Point position, int width, int height)
    {
        const double margin = 8.0;
        double x = Math.Max(margin, Math.Min(width - margin, position.x));
        double y = Math.Max(18.0, Math.Min(height - margin, position.y));
        return new Point(x, y);
    }

    /**
     * Saves the current perspective transform to a file
     *
     */
    private void savePerspectiveMatrix()
    {
        // The debug folder is created on demand so the writes below cannot fail on a missing
        // directory.
        if (!Directory.Exists(DEBUG_IMAGE_PATH))
        {
            Directory.CreateDirectory(DEBUG_IMAGE_PATH);
        }

        var path = Path.Combine(DEBUG_IMAGE_PATH, "perspective_transform.txt");

        var lines = new List<string>();

        // Writes the nine matrix entries in row-major order, one value per line. Only channel 0 of
        // each element is read.
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                // Each value is written with exactly 21 fixed decimal places. No culture is
                // passed, so the current culture decides the decimal separator.
                lines.Add(string.Format("{0:0.000000000000000000000}", this.PerspectiveTransform.get(i, j)[0]));
            }
        }

        File.WriteAllLines(path, lines);

        // The correction file is written on every save. When no valid model exists, it holds only
        // the version and "valid=0" lines.
        SavePerspectiveOutputCorrection(Path.Combine(DEBUG_IMAGE_PATH,
            PERSPECTIVE_OUTPUT_CORRECTION_FILE));
    }

    /// <summary>
    /// Saves the optional output-space correction.
    /// Persisted version 2 uses exact round-trip decimal formatting.
    /// </summary>
    private void SavePerspectiveOutputCorrection(string path)
    {
        // Uses the same line list that SavePersistedPerspectiveOutputCorrection joins for
        // PlayerPrefs, so the file and the stored string share one format.
        File.WriteAllLines(path, GetPerspectiveOutputCorrectionLines());
    }

    private List<string> GetPerspectiveOutputCorrectionLines()
    {
        // The "version=2" line must appear for TryParsePerspectiveOutputCorrection to accept the
        // data. The parser matches it exactly, so leading or trailing spaces make it invalid.
        var lines = new List<string> { "version=2" };
        if (correctedPerspectiveOutputModel == null || !correctedPerspectiveOutputModel.IsValid)
        {
            // An invalid or missing model still produces two lines. The parser rejects this output
            // because no "valid=1" line is present.
            lines.Add("valid=0");
            return lines;
        }

        lines.Add("valid=1");
        // Writes one line per label in PointLabels order. Each line holds the camera point
        // followed by its output point.
        for (int index = 0; index < PerspectiveOutputCorrectionModel.PointLabels.Length; index++)
        {
            Point camera = correctedPerspectiveOutputModel.CameraPoints[index];
            Point output = correctedPerspectiveOutputModel.OutputPoints[index];
            // The R format round-trips each double exactly, and the invariant culture keeps the
            // decimal point from clashing with the comma separator. A line looks like
            // "label=12.5,30,100.25,40".
            lines.Add(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0}={1:R},{2:R},{3:R},{4:R}",
                PerspectiveOutputCorrectionModel.PointLabels[index],
                camera.x, camera.y, output.x, output.y));
        }
        return lines;
    }

    private bool TryLoadPerspectiveOutputCorrection(string path,
        out PerspectiveOutputCorrectionModel model)
    {
        model = null;
        // A missing file is a normal "no correction" result, not an error.
        if (!File.Exists(path))
        {
            return false;
        }
        return TryParsePerspectiveOutputCorrection(File.ReadAllLines(path), out model);
    }

    /// <summary>
    /// Order-independent parser. The version and valid markers can appear on any line, and for a
    /// repeated label the last well-formed line wins. Lines without exactly four comma-separated
    /// numbers are skipped silently instead of failing the whole parse.
    /// </summary>
    private bool TryParsePerspectiveOutputCorrection(IEnumerable<string> lines,
        out PerspectiveOutputCorrectionModel model)
    {
        model = null;
        Dictionary<string, double[]> values = new Dictionary<string, double[]>();
        bool valid = false;
        bool version2 = false;
        foreach (string rawLine in lines)
        {
            if (string.Equals(rawLine, "version=2", StringComparison.Ordinal))
            {
                version2 = true;
                continue;
            }
            if (string.Equals(rawLine, "valid=1", StringComparison.Ordinal))
            {
                valid = true;
                continue;
            }
            // A separator at index 0 or no '=' at all leaves no usable key, so the line is
            // ignored. The "valid=0" line reaches this point and is dropped by the four-part
            // check.
            int separator = rawLine.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }
            string key = rawLine.Substring(0, separator);
            string[] parts = rawLine.Substring(separator + 1).Split(',');
            if (parts.Length != 4)
            {
                continue;
            }
            double[] numbers = new double[4];
            bool allNumbers = true;
            for (int index = 0; index < numbers.Length; index++)
            {
                // NumberStyles.Float accepts signs, exponents and surrounding whitespace, but not
                // thousands separators. One bad field discards the whole line.
                if (!double.TryParse(parts[index],
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out numbers[index]))
                {
                    allNumbers = false;
                    break;
                }
            }
            if (allNumbers)
            {
                values[key] = numbers;
            }
        }

        // This count is only a quick precheck, because unknown keys also count toward it. The
        // label loop below is what guarantees every required label is present.
        if (!version2 || !valid || values.Count < PerspectiveOutputCorrectionModel.PointLabels.Length)
        {
            return false;
        }

        Point[] camera = new Point[PerspectiveOutputCorrectionModel.PointLabels.Length];
        Point[] output = new Point[PerspectiveOutputCorrectionModel.PointLabels.Length];
        for (int index = 0; index < PerspectiveOutputCorrectionModel.PointLabels.Length; index++)
        {
            string label = PerspectiveOutputCorrectionModel.PointLabels[index];
            // Any label missing from the parsed keys rejects the whole model. Partial corrections
            // are never built.
            if (!values.TryGetValue(label, out double[] coordinates))
            {
                return false;
            }
            camera[index] = new Point(coordinates[0], coordinates[1]);
            output[index] = new Point(coordinates[2], coordinates[3]);
        }

        PerspectiveOutputCorrectionModel candidate =
            new PerspectiveOutputCorrectionModel(camera, output);
        // Validity is decided by the model itself. The out parameter stays null unless the
        // candidate passes.
        if (!candidate.IsValid)
        {
            return false;
        }
        model = candidate;
        return true;
    }

    private string GetPerspectiveOutputCorrectionPlayerPrefsKey()
    {
        // The key ends with the current screen size, for example "|screen=1920x1080". A correction
        // saved at one resolution is therefore not found at another, and each storage context
        // keeps its own entry.
        return PERSPECTIVE_OUTPUT_CORRECTION_PREFS_PREFIX
            + perspectiveOutputCorrectionStorageContext
            + string.Format("|screen={0}x{1}", screenWidth, screenHeight);
    }

    private void SavePersistedPerspectiveOutputCorrection()
    {
        // Nothing is written or removed when the model is missing or invalid, so any earlier
        // stored entry for this key stays in place.
        if (correctedPerspectiveOutputModel == null || !correctedPerspectiveOutputModel.IsValid)
        {
            return;
        }
        PlayerPrefs.SetString(GetPerspectiveOutputCorrectionPlayerPrefsKey(),
            string.Join("\n", GetPerspectiveOutputCorrectionLines()));
        // Forces PlayerPrefs to disk right away instead of waiting for the application to quit.
        PlayerPrefs.Save();
    }

    private bool TryLoadPersistedPerspectiveOutputCorrection(
        out PerspectiveOutputCorrectionModel model)
    {
        model = null;
        string key = GetPerspectiveOutputCorrectionPlayerPrefsKey();
        if (!PlayerPrefs.HasKey(key))
        {
            return false;
        }
        string serialized = PlayerPrefs.GetString(key, string.Empty);
        return !string.IsNullOrEmpty(serialized)
            && TryParsePerspectiveOutputCorrection(
                serialized.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries),
                out model);
    }

    /// <summary>
    /// Saves the used camera parameters to a file for debugging purposes
    /// </summary>
    private void saveCameraParameters()
    {
        // Same on-demand folder creation as in savePerspectiveMatrix.
        if (!Directory.Exists(DEBUG_IMAGE_PATH))
        {
            Directory.CreateDirectory(DEBUG_IMAGE_PATH);
        }

        var path = Path.Combine(DEBUG_IMAGE_PATH, "camera_parameters.txt");

        // The camera matrix and distortion outputs are requested here but not written to the file.
        this.imageProvider.GetCameraMatrix(out Mat cameraMatrix, out Mat distCoeffs);
        int usedExposure;
        int usedGain;
        int usedBrightness;
        imageProvider.GetCurrentParameters(out usedExposure, out usedGain, out usedBrightness);
        int usedFocus;
        int usedWhiteBalance;
        imageProvider.GetCurrentOpticalParameters(out usedFocus, out usedWhiteBalance);

        // Writes plain key=value lines. The Canny source is "calibration_winner" only when
        // calibrated thresholds exist.
        File.WriteAllLines(path, new string[] {
            string.Format("backend={0}", imageProvider.BackendId),
            "camera_control_mode=" + (imageProvider.UsesAutomaticExposure ? "automatic" : "manual"),
            "camera_control_capabilities=" + imageProvider.CameraControlSummary,
            string.Format("exposure={0}", usedExposure),
            string.Format("gain={0}", usedGain),
            string.Format("brightness={0}", usedBrightness),
            string.Format("focus={0}", usedFocus),
            string.Format("white_balance={0}", usedWhiteBalance),
            string.Format("impact_secondary_canny_low={0}", ImpactSecondaryCannyThresholdA),
            string.Format("impact_secondary_canny_high={0}", ImpactSecondaryCannyThresholdB),
            "impact_secondary_canny_source=" + (hasCalibratedImpactCannyThresholds ? "calibration_winner" : "legacy_default"),
            "winner_reason=" + selectedCalibrationReason,
        });
    }

    /**
     * Transforms points from one coordinate space to another using a transform matrix
     * https://stackoverflow.com/questions/22392025/apply-perspectivetransform-on-points-collection-using-opencv-in-c
     */
    private List<Point> transformPoints(List<Point> pointsIn, Mat matrix)
    {
        // Core.perspectiveTransform treats the matrix as a 3×3 homography: each point (x, y) maps
        // to ((m00·x+m01·y+m02)/w, (m10·x+m11·y+m12)/w) with w = m20·x+m21·y+m22. The points pass
        // through 32-bit float storage, so precision drops to float.
        var latticeMat = new MatOfPoint2f();
        latticeMat.fromList(pointsIn);
        var outputLatticeMat = new MatOfPoint2f();
        Core.perspectiveTransform(latticeMat, outputLatticeMat, matrix);

        return outputLatticeMat.toList();
    }

    /**
     * Transforms a point from normalized space to screen space (where 0,0 is the top left of the screen)
     */
    // coordinate space of normalized checkerboard image - suited for UI in Unity
    private Point transformPointToScreenSpace(Point pointsIn)
    {
        // Wraps the single point in a list because transformPoints works only on lists. The result
        // is the first and only element.
        var list = new List<Point>();
        list.Add(pointsIn);

        return transformPoints(list, this.PerspectiveTransform)[0];
    }

    /// <summary>
    /// Applies the given camera-to-output mapping (or the current perspective transform)
    /// and, when present and valid, the output correction.
    /// </summary>
    private Point TransformCameraPointToOutput(Point cameraPoint,
        Mat baseTransform, PerspectiveOutputCorrectionModel correctionModel)
    {
        // A null or empty base transform falls back to the current PerspectiveTransform, so
        // callers may pass null.
        Mat activeBase = baseTransform != null && !baseTransform.empty()
            ? baseTransform : PerspectiveTransform;
        Point arucoOutput = transformPoints(new List<Point> { cameraPoint }, activeBase)[0];
        // If the correction exists but TryTransform fails for this point, the uncorrected base
        // output is returned instead of an error.
        if (correctionModel != null
            && correctionModel.IsValid
            && correctionModel.TryTransform(arucoOutput, out Point corrected))
        {
            return corrected;
        }
        return arucoOutput;
    }

    /// <summary>
    /// Transforms an impact point from camera space with the initial or,
    /// when enabled, the corrected output mapping.
    /// </summary>
    private Point transformImpactPointToScreenSpace(Point pointIn)
    {
        // The correction model is passed only while UsesCorrectedPerspectiveOutput is true.
        // Otherwise null selects the plain perspective mapping.
        return TransformCameraPointToOutput(pointIn, PerspectiveTransform,
            UsesCorrectedPerspectiveOutput ? correctedPerspectiveOutputModel : null);
    }

    /// <summary>
    /// True when an initial transform and a valid output correction are loaded.
    /// </summary>
    public bool HasPerspectiveOutputCorrection
    {
        get
        {
            // Requires both a non-empty initial transform and a valid model. Mapping itself uses
            // PerspectiveTransform, so this only gates the corrected mode.
            return initialPerspectiveTransform != null && !initialPerspectiveTransform.empty()
                && correctedPerspectiveOutputModel != null
                && correctedPerspectiveOutputModel.IsValid;
        }
    }

    /// <summary>
    /// True while the corrected output mapping is enabled and available.
    /// </summary>
    public bool UsesCorrectedPerspectiveOutput
    {
        get
        {
            // The stored flag alone is not enough. If the correction becomes unavailable, this
            // returns false even while the flag is still set.
            return useCorrectedPerspectiveTransform && HasPerspectiveOutputCorrection;
        }
    }

    /// <summary>
    /// Selects the used-corrected (true) or initial ArUco (false)
    /// output space. It is rejected while no verified complete correction exists. The ArUco marker
    /// rectification, camera image and shot-field geometry are never modified.
    /// </summary>
    public bool SetCorrectedPerspectiveOutputEnabled(bool enabled)
    {
        // Rejects the change and leaves useCorrectedPerspectiveTransform untouched when no
        // complete correction is loaded.
        if (!HasPerspectiveOutputCorrection)
        {
            UnityEngine.Debug.Log(
                "Perspective Initial/Used mode cannot be changed because no verified five-point output correction exists");
            return false;
        }

        useCorrectedPerspectiveTransform = enabled;
        // The mode is read back through UsesCorrectedPerspectiveOutput after the assignment, so
        // the log shows the effective mode, not only the requested one.
        UnityEngine.Debug.Log("Perspective output mode changed to "
            + (UsesCorrectedPerspectiveOutput ? "Used corrected" : "Initial ArUco")
            + "; ArUco image rectification and shot-field geometry remain unchanged");
        return true;
    }

    /// <summary>
    /// Transforms a camera point with the active (initial or corrected) output mapping.
    /// </summary>
    public bool TryTransformCameraPointToActiveOutput(Vector2 cameraPoint, out Vector2 openCvScreenPoint)
    {
        openCvScreenPoint = Vector2.zero;
        // Without a usable PerspectiveTransform no mapping is possible, so the output stays
        // Vector2.zero and false is returned.
        if (PerspectiveTransform == null || PerspectiveTransform.empty())
        {
            return false;
        }
        Point screenPoint = transformImpactPointToScreenSpace(new Point(cameraPoint.x, cameraPoint.y));
        // Narrows the double result to float for Unity's Vector2.
        openCvScreenPoint = new Vector2((float)screenPoint.x, (float)screenPoint.y);
        return true;
    }

    /// <summary>
    /// Current accepted impact camera point, when one exists.
    /// </summary>
    public bool TryGetLatestAcceptedImpactCameraPoint(out Vector2 cameraPoint)
    {
        cameraPoint = Vector2.zero;
        // An empty impact list yields false and a zero vector.
        if (oldImpactsWorldSpace.Count == 0)
        {
            return false;
        }
        // Returns the most recently appended entry of oldImpactsWorldSpace, converted to float.
        Point latest = oldImpactsWorldSpace[oldImpactsWorldSpace.Count - 1];
        cameraPoint = new Vector2((float)latest.x, (float)latest.y);
        return true;
    }

    private List<Point> transformPointsToWorldSpace(List<Point> pointsIn)
    {
        // Maps in the opposite direction by inverting PerspectiveTransform. A new inverse is
        // computed on every call.
        return transformPoints(pointsIn, PerspectiveTransform.inv());
    }

    private IEnumerator PrepareCameraOptics(
        Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern,
        List<int> requestedCameraParameters, bool quickSetup)
    {
        CalibrationCameraParameters requestedParameters =
            GetRequestedOrCurrentCalibrationCameraParameters(requestedCameraParameters);
        // Focus (index 3) and white balance (index 4) are taken only from lists with at least five
        // entries. −1 means no stored value.
        int requestedFocus = requestedCameraParameters != null && requestedCameraParameters.Count >= 5
            ? requestedCameraParameters[3] : -1;
        int requestedWhiteBalance = requestedCameraParameters != null && requestedCameraParameters.Count >= 5
            ? requestedCameraParameters[4] : -1;
        bool autoFocusAttempted = false, autoFocusAvailable = false, autoFocusDisableAccepted = false;
        bool autoWhiteBalanceAttempted = false, autoWhiteBalanceAvailable = false;
        bool autoWhiteBalanceDisableAccepted = false;
        UnityEngine.Debug.Log(string.Format(
            "Camera optical preparation begin: backend={0} quick={1} storedFocus={2} storedWhiteBalance={3}",
            imageProvider.BackendId, quickSetup, requestedFocus, requestedWhiteBalance));

        // Quick setup reapplies stored optics instead of searching, but only when at least one
        // stored value exists. Otherwise the full search below runs.
        if (quickSetup && (requestedFocus >= 0 || requestedWhiteBalance >= 0))
        {
            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.Focus);
            yield return null;
            autoFocusAttempted = true;
            // Auto focus and auto white balance are turned off before the manual values are set,
            // so the automatic controls do not override them.
            autoFocusDisableAccepted = imageProvider.SetAutoFocus(false);
            bool focusApplied = requestedFocus >= 0 && imageProvider.SetFocus(requestedFocus);
            autoWhiteBalanceAttempted = true;
            autoWhiteBalanceDisableAccepted = imageProvider.SetAutoWhiteBalance(false);
            bool whiteBalanceApplied = requestedWhiteBalance >= 0
                && imageProvider.SetWhiteBalance(requestedWhiteBalance);
            // Four frames are grabbed and yielded so the camera can apply the new settings before
            // they are read back.
            for (int frame = 0; frame < 4; frame++)
            {
                imageProvider.getImage(0);
                yield return null;
            }
            imageProvider.GetCurrentOpticalParameters(out selectedFocus, out selectedWhiteBalance);
            // A focus mismatch triggers exactly one retry with four more frames. A second mismatch
            // is only logged, and the camera's value is kept.
            if (requestedFocus >= 0
                && selectedFocus != requestedFocus)
            {
                UnityEngine.Debug.LogWarning(string.Format(
                    "Quick Setup focus readback differs after first application: requested={0} actual={1}; retrying once without aborting calibration",
                    requestedFocus, selectedFocus));
                autoFocusDisableAccepted |= imageProvider.SetAutoFocus(false);
                focusApplied |= imageProvider.SetFocus(requestedFocus);
                for (int frame = 0; frame < 4; frame++)
                {
                    imageProvider.getImage(0);
                    yield return null;
                }
                imageProvider.GetCurrentOpticalParameters(out selectedFocus, out selectedWhiteBalance);
                if (selectedFocus != requestedFocus)
                {
                    UnityEngine.Debug.LogWarning(string.Format(
                        "Quick Setup focus remains different after retry: requested={0} actual={1}; continuing with the camera's actual stable value",
                        requestedFocus, selectedFocus));
                }
            }
            // Records whether any stored value was accepted by the hardware, not whether readback
            // matched.
            hasSelectedOpticalParameters = focusApplied || whiteBalanceApplied;
            UnityEngine.Debug.Log(string.Format(
                "Quick Setup optical profile applied: focus requested={0} actual={1} applied={2}; whiteBalance requested={3} actual={4} applied={5}",
                requestedFocus, selectedFocus, focusApplied,
                requestedWhiteBalance, selectedWhiteBalance, whiteBalanceApplied));
        }
        else
        {
        // Full search path, which runs until the end of the white-balance step: auto exposure on,
        // then a focus search, then a white-balance settle on a neutral gray pattern.
        showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.Focus);
        yield return null;

        this.imageProvider.SetAutoExposure(true);

        autoFocusAttempted = true;
        autoFocusAvailable = this.imageProvider.SetAutoFocus(true);
        if (autoFocusAvailable)
        {
            using (Mat focusGray = new Mat())
            {
                double bestDetail = 0.0;
                double previousDetail = -1.0;
                int stableFrames = 0;
                int autoFocusFrames = 0;
                // Watches up to 30 frames while autofocus runs. A frame counts as stable when its
                // detail changed by at most max(0.35, 2.5% of the best so far) and reaches at
                // least 92% of the best. Four stable frames in a row end the wait. Example: with
                // best 20, the tolerance is 0.5, so 19.6 after 19.4 is stable because 19.6 ≥ 18.4.
                for (int frame = 0; frame < 30; frame++)
                {
                    Imgproc.cvtColor(this.imageProvider.getImage(0), focusGray, Imgproc.COLOR_BGR2GRAY);
                    double detail = MeasureFrameDetailScore(focusGray);
                    bestDetail = Math.Max(bestDetail, detail);
                    autoFocusFrames++;
                    double tolerance = Math.Max(0.35, bestDetail * 0.025);
                    if (previousDetail >= 0.0 && Math.Abs(detail - previousDetail) <= tolerance
                        && detail >= bestDetail * 0.92)
                    {
                        stableFrames++;
                    }
                    else
                    {
                        stableFrames = 0;
                    }
                    previousDetail = detail;
                    if (stableFrames >= 4)
                    {
                        break;
                    }
                    // The break above exits before this yield, so the frame that completes
                    // stability is not followed by a wait.
                    yield return null;
                }
                // Autofocus is frozen, then three frames settle before the frozen hardware value
                // is read.
                autoFocusDisableAccepted = imageProvider.SetAutoFocus(false);
                for (int frame = 0; frame < 3; frame++)
                {
                    imageProvider.getImage(0);
                    yield return null;
                }
                int plateauFocus;
                int unusedWhiteBalance;
                imageProvider.GetCurrentOpticalParameters(out plateauFocus, out unusedWhiteBalance);
                // The frozen autofocus value is only a starting point: it and
                // neighbouring hardware values are verified by measured detail.
                HashSet<int> testedFocusValues = new HashSet<int>();
                // Tests the frozen value first, then ±16 and ±8, clamped to 0–255. For example, a
                // plateau of 5 gives 5, 0, 21, 0, 13, and the second 0 is skipped by the HashSet.
                // A negative readback means no candidates.
                int[] focusCandidates = plateauFocus < 0 ? new int[0]
                    : new[] { plateauFocus, Math.Max(0, plateauFocus - 16), Math.Min(255, plateauFocus + 16),
                              Math.Max(0, plateauFocus - 8), Math.Min(255, plateauFocus + 8) };
                int bestVerifiedFocus = -1;
                double bestVerifiedDetail = -1.0;
                foreach (int focusValue in focusCandidates)
                {
                    if (!testedFocusValues.Add(focusValue))
                    {
                        continue;
                    }
                    autoFocusDisableAccepted |= imageProvider.SetAutoFocus(false);
                    // Values the driver refuses are skipped without a measurement.
                    if (!imageProvider.SetFocus(focusValue))
                    {
                        continue;
                    }
                    for (int settle = 0; settle < 3; settle++)
                    {
                        imageProvider.getImage(0);
                        yield return null;
                    }
                    // Three samples are averaged after three settle frames to smooth
                    // frame-to-frame noise in the detail score.
                    double detailSum = 0.0;
                    for (int sample = 0; sample < 3; sample++)
                    {
                        Imgproc.cvtColor(imageProvider.getImage(0), focusGray, Imgproc.COLOR_BGR2GRAY);
                        detailSum += MeasureFrameDetailScore(focusGray);
                        yield return null;
                    }
                    double candidateDetail = detailSum / 3.0;
                    UnityEngine.Debug.Log(string.Format(
                        "Autofocus local verification candidate value={0} detailAverage={1:0.00}",
                        focusValue, candidateDetail));
                    // A strict comparison means ties keep the earlier candidate, which favors the
                    // frozen plateau value.
                    if (candidateDetail > bestVerifiedDetail)
                    {
                        bestVerifiedDetail = candidateDetail;
                        bestVerifiedFocus = focusValue;
                    }
                }
                // The best candidate is set again because the last tested value may differ from
                // it. If every candidate was refused, focus stays at the last accepted value.
                if (bestVerifiedFocus >= 0)
                {
                    autoFocusDisableAccepted |= imageProvider.SetAutoFocus(false);
                    imageProvider.SetFocus(bestVerifiedFocus);
                    for (int frame = 0; frame < 3; frame++)
                    {
                        imageProvider.getImage(0);
                        yield return null;
                    }
                    UnityEngine.Debug.Log(string.Format(
                        "Autofocus local verification selected value={0} detail={1:0.00}; calibration continues even when autofocus-off readback is not confirmed",
                        bestVerifiedFocus, bestVerifiedDetail));
                }
                UnityEngine.Debug.Log(string.Format(
                    "Autofocus plateau: frames={0} stable={1} bestDetail={2:0.00}",
                    autoFocusFrames, stableFrames, bestDetail));
            }
        }
        else
        {
            autoFocusDisableAccepted = imageProvider.SetAutoFocus(false);
            // Without autofocus, a coarse sweep over five values is followed by up to two narrower
            // passes around the best value found so far.
            List<int> manualFocusCandidates = new List<int> { 0, 64, 128, 192, 255 };
            int bestVerifiedFocus = -1;
            double bestVerifiedDetail = -1.0;
            for (int manualFocusIteration = 0; manualFocusIteration < 3; manualFocusIteration++)
            {
                foreach (int focusValue in manualFocusCandidates)
                {
                    if (!imageProvider.SetFocus(focusValue))
                    {
                        continue;
                    }
                    for (int settle = 0; settle < 3; settle++)
                    {
                        imageProvider.getImage(0);
                        yield return null;
                    }
                    using (Mat focusGray = new Mat())
                    {
                        Imgproc.cvtColor(imageProvider.getImage(0), focusGray, Imgproc.COLOR_BGR2GRAY);
                        double detail = MeasureFrameDetailScore(focusGray);
                        UnityEngine.Debug.Log(string.Format(
                            "Manual focus candidate value={0} detail={1:0.00}", focusValue, detail));
                        // The best value carries over across passes, so a refinement pass can only
                        // replace it with a higher measured detail.
                        if (detail > bestVerifiedDetail)
                        {
                            bestVerifiedDetail = detail;
                            bestVerifiedFocus = focusValue;
                        }
                    }
                }
                // Stops after the third pass, or after the first pass when no focus value was
                // accepted at all.
                if (bestVerifiedFocus < 0 || manualFocusIteration >= 2)
                {
                    break;
                }
                // Refine around the current best hardware value.
                int localRadius = manualFocusIteration == 0 ? 32 : 16;
                // Example: a coarse best of 128 gives 96, 128, 160. If 160 then wins, the last
                // pass tests 144, 160, 176.
                manualFocusCandidates = new List<int>
                {
                    Math.Max(0, bestVerifiedFocus - localRadius),
                    bestVerifiedFocus,
                    Math.Min(255, bestVerifiedFocus + localRadius)
                };
            }
            if (bestVerifiedFocus >= 0)
            {
                imageProvider.SetFocus(bestVerifiedFocus);
                UnityEngine.Debug.Log(string.Format(
                    "Manual focus search selected value={0} detail={1:0.00}",
                    bestVerifiedFocus, bestVerifiedDetail));
            }
            else
            {
                UnityEngine.Debug.Log("Camera exposes neither usable autofocus nor manual focus control");
            }
        }

        // The gray pattern is shown so the white balance settles on a neutral scene.
        showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.NeutralGray);
        yield return null;

        autoWhiteBalanceAttempted = true;
        autoWhiteBalanceAvailable = this.imageProvider.SetAutoWhiteBalance(true);
        if (autoWhiteBalanceAvailable)
        {
            // whiteBalanceApplied here only marks that previousRatios holds a real earlier frame,
            // so the first frame can never count as stable.
            double[] previousRatios = new double[3];
            bool whiteBalanceApplied = false;
            int stableWhiteBalanceFrames = 0;
            int whiteBalanceFrames = 0;
            for (int frame = 0; frame < 24; frame++)
            {
                Scalar measuredMean = Core.mean(this.imageProvider.getImage(0));
                // The sum is floored at 1 so a black frame cannot divide by zero. Example: BGR
                // means 100, 120, 80 give ratios 0.333, 0.400, 0.267.
                double channelSum = Math.Max(1.0, measuredMean.val[0] + measuredMean.val[1]
                    + measuredMean.val[2]);
                double[] ratios = new[]
                {
                    measuredMean.val[0] / channelSum,
                    measuredMean.val[1] / channelSum,
                    measuredMean.val[2] / channelSum
                };
                whiteBalanceFrames++;
                // Stable means each normalized channel changed by at most 0.006 from the previous
                // frame. Four consecutive stable frames, or 24 frames in total, end the wait.
                bool stable = whiteBalanceApplied
                    && Math.Abs(ratios[0] - previousRatios[0]) <= 0.006
                    && Math.Abs(ratios[1] - previousRatios[1]) <= 0.006
                    && Math.Abs(ratios[2] - previousRatios[2]) <= 0.006;
                stableWhiteBalanceFrames = stable ? stableWhiteBalanceFrames + 1 : 0;
                previousRatios = ratios;
                whiteBalanceApplied = true;
                if (stableWhiteBalanceFrames >= 4)
                {
                    break;
                }
                yield return null;
            }
            // Auto white balance is frozen at the settled value whether or not the plateau was
            // reached.
            autoWhiteBalanceDisableAccepted = imageProvider.SetAutoWhiteBalance(false);
            UnityEngine.Debug.Log(string.Format(
                "Auto white balance plateau: frames={0} stable={1} ratios=B{2:0.000}/G{3:0.000}/R{4:0.000}",
                whiteBalanceFrames, stableWhiteBalanceFrames,
                previousRatios[0], previousRatios[1], previousRatios[2]));
        }
        else
        {
            UnityEngine.Debug.Log("Camera does not expose usable automatic white balance control");
        }

        // Reads back whatever optics the camera ended up with. A non-negative value in either one
        // counts as a selection.
        imageProvider.GetCurrentOpticalParameters(out selectedFocus, out selectedWhiteBalance);
        hasSelectedOpticalParameters = selectedFocus >= 0 || selectedWhiteBalance >= 0;
        }

        // Restores the configured exposure mode after the search, which forced auto exposure on.
        bool autoExposureConfigured =
            imageProvider.UsesAutomaticExposure
                ? imageProvider.SetAutoExposure(true)
                : imageProvider.SetAutoExposure(false);
        // Requested exposure, gain and brightness are applied only after the optics have settled.
        // The readbacks that follow report the actual hardware state.
        ApplyCalibrationCameraParameters(requestedParameters);
        int actualExposure, actualGain, actualBrightness;
        imageProvider.GetCurrentParameters(out actualExposure, out actualGain, out actualBrightness);
        int actualFocus, actualWhiteBalance;
        imageProvider.GetCurrentOpticalParameters(out actualFocus, out actualWhiteBalance);
        double actualAutoFocus, actualAutoWhiteBalance;
        imageProvider.GetCurrentAutomaticOpticalStates(
            out actualAutoFocus, out actualAutoWhiteBalance);
        // The selected optics are overwritten with the final readback, so later code sees the
        // camera's real values, not the requested ones.
        selectedFocus = actualFocus;
        selectedWhiteBalance = actualWhiteBalance;
        hasSelectedOpticalParameters = hasSelectedOpticalParameters || actualFocus >= 0
            || actualWhiteBalance >= 0;
        UnityEngine.Debug.Log(string.Format(
            "Camera optical preparation complete: exposureMode={0} autoExposureConfigured={1} requested={2} actual=exposure={3} gain={4} brightness={5} focus={6} whiteBalance={7} autoFocus={8:0.###} autoWhiteBalance={9:0.###} capabilities={10}",
            imageProvider.UsesAutomaticExposure ? "automatic" : "manual", autoExposureConfigured,
            requestedParameters,
            actualExposure, actualGain, actualBrightness, actualFocus, actualWhiteBalance,
            actualAutoFocus, actualAutoWhiteBalance, imageProvider.CameraControlSummary));
        GaltedorLog.Essential(
            $"Camera optical controls prepared: exposureMode={(imageProvider.UsesAutomaticExposure ? "automatic" : "manual")} focus={actualFocus} whiteBalance={actualWhiteBalance}");

        // The debug capture shows the focus pattern again and skips three frames so the saved
        // image shows that pattern at the final settings.
        if (WriteDebugImages)
        {
            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.Focus);
            yield return null;
            for (int frame = 0; frame < 3; frame++)
            {
                imageProvider.getImage(0);
                yield return null;
            }

            // Clones the frame so the saved copy keeps its pixels after later grabs.
            Mat debugFrame = imageProvider.getImage(0).clone();
            Mat debugGray = new Mat();
            Imgproc.cvtColor(debugFrame, debugGray, Imgproc.COLOR_BGR2GRAY);
            double debugDetailScore = MeasureFrameDetailScore(debugGray);
            Scalar color = Core.mean(debugFrame);
            // A readback between 0 and 0.1 counts as confirmed off. A negative readback is never
            // treated as confirmed.
            bool afFrozen = actualAutoFocus >= 0.0 && Math.Abs(actualAutoFocus) <= 0.1;
            bool awbFrozen = actualAutoWhiteBalance >= 0.0 && Math.Abs(actualAutoWhiteBalance) <= 0.1;
            // Six annotation lines are stacked from y = 72 to 232 in steps of 32 and labeled in
            // German.
            List<DebugTextAnnotation> cameraOpticsAnnotations = new List<DebugTextAnnotation>
            {
                DebugText(
                    $"Fokus={actualFocus}  Detailwert={debugDetailScore:0.00}  Autofokus-Rücklesewert={actualAutoFocus:0.###}",
                    CalibrationReferenceUsableCoverage, 72.0, 0.62, true),
                DebugText(
                    $"Autofokus: versucht={autoFocusAttempted} verfügbar={autoFocusAvailable} Abschalten akzeptiert={autoFocusDisableAccepted} eingefroren bestätigt={afFrozen}",
                    CalibrationReferenceUsableCoverage, 104.0, 0.56, true),
                DebugText(
                    $"Weißabgleich={actualWhiteBalance}  Automatik-Rücklesewert={actualAutoWhiteBalance:0.###}",
                    CalibrationReferenceUsableCoverage, 136.0, 0.62, true),
                DebugText(
                    $"Weißabgleich: versucht={autoWhiteBalanceAttempted} verfügbar={autoWhiteBalanceAvailable} Abschalten akzeptiert={autoWhiteBalanceDisableAccepted} eingefroren bestätigt={awbFrozen}",
                    CalibrationReferenceUsableCoverage, 168.0, 0.56, true),
                DebugText(
                    $"Farbmittel Kamera: Blau={color.val[0]:0.0} Grün={color.val[1]:0.0} Rot={color.val[2]:0.0}",
                    CalibrationReferenceUsableCoverage, 200.0, 0.58, true),
                DebugText(
                    CameraParameterDisplay(actualExposure, actualGain, actualBrightness),
                    CalibrationReferenceUsableCoverage, 232.0, 0.58, true)
            };
            SaveImageWithAnnotations("calibration_00_camera_optics_final", false,
                debugFrame, cameraOpticsAnnotations, true);
            // Both Mats are released manually because they are not in using blocks.
            debugGray.release();
            debugFrame.release();
        }
    }
}
