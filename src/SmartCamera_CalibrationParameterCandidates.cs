/*
 * Picks camera exposure, gain and brightness for calibration and waits until the camera image or a
 * projected pattern is steady enough to measure. The candidate builders each return an ordered
 * list that is clamped to the camera ranges and has duplicates removed, and the search code tries
 * them in that order through ApplyCalibrationCameraParameters. The applied values are then read
 * back and chosen between reported and requested values. Image statistics (mean, standard
 * deviation as contrast, clipped share) and a detail score feed the ArUco field score and solidity
 * test, and also the stability checks in the two settling coroutines. Those coroutines keep frame
 * budgets in fields that grow after unstable runs, so later calls wait longer.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UtilsModule;
using DG.Tweening;
using System.Xml.Serialization;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Decides between base and refined geometry in strict priority: completeness first, then
    /// whether each meets the accuracy targets at this scale, then Quality, where lower is better.
    /// The reason is set on every path. Example: base quality 1.00 and refined 0.97 keeps base,
    /// because 0.97 + 0.05 = 1.02 is not below 1.00; refined 0.90 wins, because 0.95 &lt; 1.00.
    /// </summary>
    private static bool PreferRefinedGeometry(GeometryValidationResult baseline, GeometryValidationResult refined, double scale, out string reason)
    {
        if (!refined.Complete)
        {
            reason = "refined geometry has no complete finite cross/ring measurement; retain base";
            return false;
        }
        if (!baseline.Complete)
        {
            reason = "only refined geometry has a complete finite cross/ring measurement";
            return true;
        }
        // When exactly one side meets the targets, the result is simply whether that side is the
        // refined one.
        if (baseline.MeetsTargets(scale) != refined.MeetsTargets(scale))
        {
            reason = "prefer the geometry meeting both cross and ring accuracy targets";
            return refined.MeetsTargets(scale);
        }
        // Refined must improve by more than 0.05, so ties and near-ties stay with the base
        // geometry.
        bool refinedIsBetter = refined.Quality(scale) + 0.05 < baseline.Quality(scale);
        reason = refinedIsBetter
            ? "refined improves the worst normalized mean/maximum error across crosses and rings"
            : "base has the better or equivalent worst normalized cross/ring error";
        return refinedIsBetter;
    }

    /// <summary>
    /// Coroutine. frameGray is only a scratch buffer for the settling wait. With no callback it
    /// ends at once and leaves the stored reference and cached white metrics unchanged.
    /// </summary>
    IEnumerator CaptureCalibrationOperatingWhiteReference(Mat frameGray, System.Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern)
    {
        if (showCalibrationPattern == null)
        {
            yield break;
        }
        showCalibrationPattern(ImageGenerator.CalibrationProjectionPattern.CleanBase);
        // Gives the newly shown pattern two rendered frames before the settling measurement
        // starts.
        for (int frame = 0; frame < 2; frame++)
        {
            yield return null;
        }
        // Drives the settling coroutine by hand with MoveNext, yielding once per step, so it runs
        // inside this one. Its success flag is not read here, so capture goes on either way.
        IEnumerator settlingWait = WaitForCameraParameterSettling(frameGray, "final clean operating-white reference", 3, CalibrationSettlingMaxFrames);
        while (settlingWait.MoveNext())
        {
            yield return null;
        }
        // Takes three fresh frames, one yield apart, with no yield after the last one so the
        // reference is built in the same frame.
        List<Mat> stableSamples = new List<Mat>(3);
        for (int frame = 0; frame < 3; frame++)
        {
            Mat gray = new Mat();
            Mat processed = new Mat();
            Imgproc.cvtColor(imageProvider.getImage(0), gray, Imgproc.COLOR_BGR2GRAY);
            blurWrapper(gray, processed);
            // Only the blurred copy is kept; the list owns it until the loop below releases it.
            gray.release();
            stableSamples.Add(processed);
            if (frame + 1 < 3)
            {
                yield return null;
            }
        }
        // The field owns the reference Mat, so the old one is released before it is replaced.
        calibrationOperatingWhiteReference?.release();
        calibrationOperatingWhiteReference = BuildTemporalMedianImpactImage(stableSamples);
        // The samples are released right after the build, so the field keeps only what
        // BuildTemporalMedianImpactImage returned.
        foreach (Mat sample in stableSamples)
        {
            sample.release();
        }
        // Measured over the whole image with no mask. The mean and clipped share are cached in
        // fields for later calibration steps.
        ImageQualityMetrics whiteMetrics = GetImageQualityMetrics(calibrationOperatingWhiteReference);
        calibrationOperatingWhiteMean = whiteMetrics.Mean;
        calibrationOperatingWhiteClippedPercent = whiteMetrics.ClippedPercent;
        UnityEngine.Debug.Log($"Calibration operating-white reference captured: mean={whiteMetrics.Mean:0.00} contrast={whiteMetrics.Contrast:0.00} clipped={whiteMetrics.ClippedPercent:0.00}% parameters={GetCurrentCalibrationCameraParameters()}");
        GaltedorLog.Essential($"Calibration operating-white reference: mean={whiteMetrics.Mean:0.00} contrast={whiteMetrics.Contrast:0.00} clipped={whiteMetrics.ClippedPercent:0.00}%");
        if (WriteDebugImages)
        {
            // The grey reference is converted to BGR so the annotated debug image can be saved as
            // a colour picture.
            Mat whiteReferenceBGR = new Mat();
            Imgproc.cvtColor(calibrationOperatingWhiteReference, whiteReferenceBGR, Imgproc.COLOR_GRAY2BGR);
            SaveImageWithAnnotations(
                "calibration_06_transition_white",
                false,
                whiteReferenceBGR,
                new List<DebugTextAnnotation>
                {
                    DebugText($"Kalibrierungs-Weissbild  Mean={whiteMetrics.Mean:0.00}  Clip={whiteMetrics.ClippedPercent:0.00}%", x: CalibrationReferenceUsableCoverage, y: 72d, fontScale: 0.72d, keepPositionAfterRotation: true, thickness: 2),
                    DebugText($"{GetCurrentCalibrationCameraParameters()}", x: CalibrationReferenceUsableCoverage, y: 108d, fontScale: 0.62d, keepPositionAfterRotation: true, thickness: 2)
                });
            whiteReferenceBGR.release();
        }
    }

    private List<CalibrationCameraParameters> buildCalibrationCameraParameterCandidates()
    {
        // Uses CalibrationStartParameters as the first exposure to try.
        return buildCalibrationCameraParameterCandidates(CalibrationStartParameters);
    }

    /// <summary>
    /// Clamps exposure to -11..-1, gain to 0..100 and brightness to 0..205, then removes duplicates
    /// by the clamped triple. Two inputs that clamp to the same values yield one candidate, and the
    /// first one keeps its place. Example: exposure -14 becomes -11, and a later -11 is then
    /// dropped.
    /// </summary>
    private static void AddCalibrationCandidate(
        List<CalibrationCameraParameters> candidates,
        HashSet<string> seen,
        int exposure,
        int gain,
        int brightness)
    {
        exposure = Math.Max(-11, Math.Min(-1, exposure));
        gain = Math.Max(0, Math.Min(100, gain));
        brightness = Math.Max(0, Math.Min(205, brightness));
        // The key is built after clamping, so duplicates are judged on the values the camera will
        // actually get.
        string key = $"{exposure}:{gain}:{brightness}";
        if (seen.Contains(key))
        {
            return;
        }
        seen.Add(key);
        candidates.Add(new CalibrationCameraParameters(exposure, gain, brightness));
    }

    /// <summary>
    /// Sweeps exposure only, at gain 0 and brightness 128; the start's own gain and brightness are
    /// ignored. The start exposure comes first, then values spread outward from -5. Example: start
    /// -5 repeats the second entry and gives 10 candidates; start -6 adds one and gives 11.
    /// </summary>
    private List<CalibrationCameraParameters> buildCalibrationCameraParameterCandidates(CalibrationCameraParameters startParameters)
    {
        List<CalibrationCameraParameters> candidates = new List<CalibrationCameraParameters>();
        HashSet<string> seen = new HashSet<string>();
        int[] exposureOrder = new[] { startParameters.Exposure, -5, -7, -4, -8, -3, -9, -2, -10, -1, -11 };
        foreach (int exposure in exposureOrder)
        {
            AddCalibrationCandidate(candidates, seen, exposure, 0, 128);
        }
        return candidates;
    }

    private List<CalibrationCameraParameters> buildBrightnessCalibrationCameraParameterCandidates(
        CalibrationCameraParameters center)
    {
        List<CalibrationCameraParameters> candidates = new List<CalibrationCameraParameters>();
        HashSet<string> seen = new HashSet<string>();
        // Center brightness first, then coarse steps spreading from 128, then finer steps, then
        // the extremes. A center value already in the list is not repeated; a center of 300 clamps
        // to 205, and the later 205 is dropped.
        int[] brightnessOrder = new[]
        {
            center.Brightness,
            128, 96, 160, 64, 192, 112, 144, 80, 176,
            120, 136, 48, 205, 32
        };
        foreach (int brightness in brightnessOrder)
        {
            AddCalibrationCandidate(candidates, seen, center.Exposure, center.Gain, brightness);
        }
        return candidates;
    }

    private List<CalibrationCameraParameters> buildGainCalibrationCameraParameterCandidates(
        CalibrationCameraParameters center)
    {
        List<CalibrationCameraParameters> candidates = new List<CalibrationCameraParameters>();
        HashSet<string> seen = new HashSet<string>();
        // Center gain first, then quarter steps from 0 to 100, then the midpoints between them.
        int[] gainOrder = new[] { center.Gain, 0, 25, 50, 75, 100, 12, 37, 62, 87 };
        foreach (int gain in gainOrder)
        {
            AddCalibrationCandidate(candidates, seen, center.Exposure, gain, center.Brightness);
        }
        return candidates;
    }

    /// <summary>
    /// Local search around a chosen point: the center, then single-axis steps (brightness ±8, gain
    /// ±5, exposure ±1), then four gain/brightness diagonals, so at most 11 entries. At a range
    /// edge clamping collapses entries. Example: with gain 0, gain-5 clamps back to the center and
    /// is dropped, and the gain-5 diagonals repeat the brightness-only steps.
    /// </summary>
    private List<CalibrationCameraParameters> buildFineCalibrationCameraParameterCandidates(
        CalibrationCameraParameters center)
    {
        List<CalibrationCameraParameters> candidates = new List<CalibrationCameraParameters>();
        HashSet<string> seen = new HashSet<string>();

        // Same clamping and key rule as AddCalibrationCandidate, writing into this method's lists.
        void AddCandidate(int exposure, int gain, int brightness)
        {
            exposure = Math.Max(-11, Math.Min(-1, exposure));
            gain = Math.Max(0, Math.Min(100, gain));
            brightness = Math.Max(0, Math.Min(205, brightness));
            string key = $"{exposure}:{gain}:{brightness}";
            if (seen.Contains(key))
            {
                return;
            }
            seen.Add(key);
            candidates.Add(new CalibrationCameraParameters(exposure, gain, brightness));
        }

        AddCandidate(center.Exposure, center.Gain, center.Brightness);
        AddCandidate(center.Exposure, center.Gain, center.Brightness - 8);
        AddCandidate(center.Exposure, center.Gain, center.Brightness + 8);
        AddCandidate(center.Exposure, center.Gain - 5, center.Brightness);
        AddCandidate(center.Exposure, center.Gain + 5, center.Brightness);
        AddCandidate(center.Exposure - 1, center.Gain, center.Brightness);
        AddCandidate(center.Exposure + 1, center.Gain, center.Brightness);
        AddCandidate(center.Exposure, center.Gain - 5, center.Brightness - 8);
        AddCandidate(center.Exposure, center.Gain - 5, center.Brightness + 8);
        AddCandidate(center.Exposure, center.Gain + 5, center.Brightness - 8);
        AddCandidate(center.Exposure, center.Gain + 5, center.Brightness + 8);
        return candidates;
    }

    /// <summary>
    /// Normalizes first, so unsupported properties carry the camera's current value. Auto exposure
    /// is switched on only when manual exposure is unsupported. The &amp;&amp; short-circuit skips
    /// the setter for each unsupported property. Set results are only logged: a failed set neither
    /// throws nor retries.
    /// </summary>
    private void ApplyCalibrationCameraParameters(CalibrationCameraParameters parameters)
    {
        parameters = NormalizeCalibrationParametersForCameraCapabilities(parameters);
        bool exposureSupported = !imageProvider.IsCameraPropertyUnsupported("exposure");
        bool gainSupported = !imageProvider.IsCameraPropertyUnsupported("gain");
        bool brightnessSupported = !imageProvider.IsCameraPropertyUnsupported("brightness");
        bool autoExposureSet = imageProvider.SetAutoExposure(!exposureSupported);
        bool exposureSet = exposureSupported && imageProvider.SetExposure(parameters.Exposure);
        bool gainSet = gainSupported && imageProvider.SetGain(parameters.Gain);
        bool brightnessSet = brightnessSupported && imageProvider.SetBrightness(parameters.Brightness);
        // Reads the values back after setting, so the log shows what the camera reports next to
        // what was requested.
        imageProvider.GetCurrentParameters(out int actualExposure, out int actualGain, out int actualBrightness);
        UnityEngine.Debug.Log($"Camera parameter application: requested={parameters} actual=exposure={actualExposure} gain={actualGain} brightness={actualBrightness} mode={(imageProvider.UsesAutomaticExposure ? "automatic" : "manual")} supported=E:{exposureSupported}/G:{gainSupported}/B:{brightnessSupported} setResult=AE:{autoExposureSet}/E:{exposureSet}/G:{gainSet}/B:{brightnessSet}");
    }

    /// <summary>
    /// Keeps the requested value for each supported property and puts in the currently reported
    /// value for each unsupported one.
    /// </summary>
    private CalibrationCameraParameters NormalizeCalibrationParametersForCameraCapabilities(CalibrationCameraParameters requestedParameters)
    {
        imageProvider.GetCurrentParameters(out int exposure, out int gain, out int brightness);
        return new CalibrationCameraParameters(
            imageProvider.IsCameraPropertyUnsupported("exposure") ? exposure : requestedParameters.Exposure,
            imageProvider.IsCameraPropertyUnsupported("gain") ? gain : requestedParameters.Gain,
            imageProvider.IsCameraPropertyUnsupported("brightness") ? brightness : requestedParameters.Brightness);
    }

    private CalibrationCameraParameters GetCurrentCalibrationCameraParameters()
    {
        imageProvider.GetCurrentParameters(out int exposure, out int gain, out int brightness);
        return new CalibrationCameraParameters(exposure, gain, brightness);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a reported value is used when the property is
    /// unsupported or the value lies in its calibration range; otherwise the requested value is
    /// kept. Example: a camera that supports exposure but reports 0 (outside -11..-1) keeps the
    /// requested exposure.
    /// </summary>
    private CalibrationCameraParameters GetAppliedCalibrationCameraParameters(CalibrationCameraParameters requestedParameters)
    {
        imageProvider.GetCurrentParameters(out int reportedExposure, out int reportedGain, out int reportedBrightness);
        CalibrationCameraParameters actualParameters = new CalibrationCameraParameters(
            imageProvider.IsCameraPropertyUnsupported("exposure") || reportedExposure >= -11 && reportedExposure <= -1
                ? reportedExposure
                : requestedParameters.Exposure,
            imageProvider.IsCameraPropertyUnsupported("gain") || reportedGain >= 0 && reportedGain <= 100
                ? reportedGain
                : requestedParameters.Gain,
            imageProvider.IsCameraPropertyUnsupported("brightness") || reportedBrightness >= 0 && reportedBrightness <= 205
                ? reportedBrightness
                : requestedParameters.Brightness);
        UnityEngine.Debug.Log($"Camera parameter readback selected for persistence: requested={requestedParameters} actual={actualParameters} mode={(imageProvider.UsesAutomaticExposure ? "automatic" : "manual")}");
        return actualParameters;
    }

    /// <summary>
    /// Reads entries 0, 1 and 2 as exposure, gain and brightness and ignores any extras. A null
    /// list or one with fewer than three entries falls back to the camera's current values.
    /// </summary>
    private CalibrationCameraParameters GetRequestedOrCurrentCalibrationCameraParameters(List<int> requestedCameraParameters)
    {
        if (requestedCameraParameters != null && requestedCameraParameters.Count >= 3)
        {
            return new CalibrationCameraParameters(
                requestedCameraParameters[0],
                requestedCameraParameters[1],
                requestedCameraParameters[2]);
        }
        return GetCurrentCalibrationCameraParameters();
    }

    public bool TryGetSelectedCalibrationParameters(out int exposure, out int gain, out int brightness)
    {
        // With no selection the outputs are zero and the result is false, so callers must check
        // the return value.
        if (hasSelectedCalibrationParameters)
        {
            exposure = selectedCalibrationParameters.Exposure;
            gain = selectedCalibrationParameters.Gain;
            brightness = selectedCalibrationParameters.Brightness;
            return true;
        }
        exposure = 0;
        gain = 0;
        brightness = 0;
        return false;
    }

    /// <summary>
    /// The fields are copied out even when the flag is false, so the values are meaningful only
    /// when this returns true.
    /// </summary>
    public bool TryGetSelectedOpticalParameters(out int focus, out int whiteBalance)
    {
        focus = selectedFocus;
        whiteBalance = selectedWhiteBalance;
        return hasSelectedOpticalParameters;
    }

    /// <summary>
    /// Outputs the thresholds in use, which are the defaults when no calibrated pair was set; the
    /// return value tells which case applies.
    /// </summary>
    public bool TryGetCalibratedImpactCannyThresholds(out int low, out int high)
    {
        low = ImpactSecondaryCannyThresholdA;
        high = ImpactSecondaryCannyThresholdB;
        return hasCalibratedImpactCannyThresholds;
    }

    public void RestoreImpactSecondaryCannyThresholds(int low, int high)
    {
        SetImpactSecondaryCannyThresholds(low, high, "stored camera profile");
    }

    /// <summary>
    /// Accepts a pair only when 0 &lt; low &lt; high &lt;= 255. Otherwise the flag is cleared and
    /// the defaults are used: low becomes CalibrationDynamicCannyMinimumHigh and high becomes 100.
    /// Example: (40, 120) is accepted; (120, 40) or (40, 300) falls back.
    /// </summary>
    private void SetImpactSecondaryCannyThresholds(int low, int high, string source)
    {
        hasCalibratedImpactCannyThresholds = low > 0 && high > low && high <= 255;
        ImpactSecondaryCannyThresholdA = hasCalibratedImpactCannyThresholds
            ? low
            : CalibrationDynamicCannyMinimumHigh;
        ImpactSecondaryCannyThresholdB = hasCalibratedImpactCannyThresholds ? high : 100;
        UnityEngine.Debug.Log(hasCalibratedImpactCannyThresholds
            ? $"Impact local Canny reserve: {ImpactSecondaryCannyLabel} from {source}; primary={CannyThresholdA}/{CannyThresholdB}"
            : $"Impact local Canny reserve: {ImpactSecondaryCannyLabel} legacy default; no calibrated pair in {source}; primary={CannyThresholdA}/{CannyThresholdB}");
    }

    /// <summary>
    /// Converts a marker's corner Mat into managed points through a transposed temporary. The
    /// temporary is released before returning, and the list holds plain Point objects.
    /// </summary>
    private static List<Point> GetMarkerCornerPoints(Mat markerCorners)
    {
        Mat markerCornersT = new Mat();
        Core.transpose(markerCorners, markerCornersT);
        List<Point> corners = new List<Point>();
        Converters.Mat_to_vector_Point2f(markerCornersT, corners);
        markerCornersT.release();
        return corners;
    }

    /// <summary>
    /// Deep copy: each Mat is cloned and null entries stay null at the same index. The caller owns
    /// the clones and must release them, for example with ReleaseMatList. A null list returns null.
    /// </summary>
    private static List<Mat> CloneMatList(List<Mat> source)
    {
        if (source == null)
        {
            return null;
        }
        List<Mat> clone = new List<Mat>(source.Count);
        foreach (Mat mat in source)
        {
            clone.Add(mat == null ? null : mat.clone());
        }
        return clone;
    }

    /// <summary>
    /// Releases every Mat but leaves the list's entries in place, so the list must not be used
    /// again afterwards.
    /// </summary>
    private static void ReleaseMatList(List<Mat> mats)
    {
        if (mats == null)
        {
            return;
        }
        foreach (Mat mat in mats)
        {
            mat?.release();
        }
    }

    /// <summary>
    /// Mean and standard deviation (reported as contrast) come from the first channel, limited to
    /// the mask when one is given. The clipped share is the count of highlight pixels over the
    /// measured pixels, at least 1 so an empty mask cannot divide by zero. Example: 500 highlights
    /// in a 10000-pixel mask gives 5%.
    /// </summary>
    private ImageQualityMetrics GetImageQualityMetrics(Mat frameGray, Mat scoringMask = null)
    {
        MatOfDouble mean = new MatOfDouble();
        MatOfDouble standardDeviation = new MatOfDouble();
        if (scoringMask != null)
        {
            Core.meanStdDev(frameGray, mean, standardDeviation, scoringMask);
        }
        else
        {
            Core.meanStdDev(frameGray, mean, standardDeviation);
        }
        double[] meanValues = mean.toArray();
        double[] deviationValues = standardDeviation.toArray();
        Mat highlights = new Mat();
        // THRESH_BINARY keeps values strictly above 244, so only 245..255 count as clipped.
        Imgproc.threshold(frameGray, highlights, 244d, 255, (int)Imgproc.THRESH_BINARY);
        if (scoringMask != null)
        {
            // The mask is applied to the highlights as well, so the numerator and denominator
            // cover the same pixels.
            Core.bitwise_and(highlights, scoringMask, highlights);
        }
        int clippedHighlights = Core.countNonZero(highlights);
        double measuredPixels = Math.Max(1.0, scoringMask != null ? Core.countNonZero(scoringMask) : frameGray.total());
        ImageQualityMetrics result = new ImageQualityMetrics
        {
            Mean = meanValues.Length > 0 ? meanValues[0] : 0.0d,
            Contrast = deviationValues.Length > 0 ? deviationValues[0] : 0.0d,
            ClippedPercent = clippedHighlights * 100.0d / measuredPixels
        };
        mean.release();
        standardDeviation.release();
        highlights.release();
        return result;
    }

    /// <summary>
    /// Score = 2 × mean absolute Laplacian + 8 × Canny edge-pixel percentage, and a null or empty
    /// frame scores 0. Example: a Laplacian mean of 6 and 2% edges gives 12 + 16 = 28.
    /// </summary>
    private double MeasureFrameDetailScore(Mat frameGray)
    {
        if (frameGray == null || frameGray.empty())
        {
            return 0.0d;
        }
        Mat blurred = new Mat();
        Mat laplacian = new Mat();
        Mat laplacian8U = new Mat();
        Mat edges = new Mat();
        // Both measures use the blurred image to damp single-pixel noise. The signed 16-bit
        // Laplacian keeps negative responses until convertScaleAbs takes their magnitude.
        Imgproc.GaussianBlur(frameGray, blurred, new Size(3.0d, 3.0d), 0.0d);
        Imgproc.Laplacian(blurred, laplacian, CvType.CV_16S, 3);
        Core.convertScaleAbs(laplacian, laplacian8U);
        Imgproc.Canny(blurred, edges, 30.0d, 110.0d, 3, false);
        double focus = Core.mean(laplacian8U).val[0];
        double edgeDensity = Core.countNonZero(edges) * 100.0d / Math.Max(1.0d, frameGray.width() * frameGray.height());
        double score = focus * 2.0d + edgeDensity * 8.0d;
        blurred.release();
        laplacian.release();
        laplacian8U.release();
        edges.release();
        return score;
    }

    /// <summary>
    /// Starts at 1000 and adds a detail bonus capped at 160 (reached at detail 32). It subtracts
    /// 1.2 per level of distance from mean 135, 12 per point of contrast below 45, 1.6 per gain
    /// step above 25, and 35 per clipped percent up to 20%. Above 20% clipping the penalty jumps to
    /// 700 plus 220 per further percent. Example: mean 150, contrast 40, gain 0, 2% clipped, detail
    /// 20 gives 1000 + 100 - 18 - 60 - 0 - 70 = 952.
    /// </summary>
    private static double CalculateArUcoFieldQualityScore(
        CalibrationCameraParameters parameters,
        ImageQualityMetrics metrics,
        double detailScore)
    {
        double meanError = Math.Abs(metrics.Mean - 135.0d) * 1.2d;
        double contrastShortfall = Math.Max(0.0d, 45.0d - metrics.Contrast) * 12.0d;
        double gainPenalty = Math.Max(0, parameters.Gain - 25) * 1.6d;
        double clippingPenalty = metrics.ClippedPercent <= 20.0d
            ? metrics.ClippedPercent * 35.0d
            : 700.0d + (metrics.ClippedPercent - 20.0d) * 220.0d;
        double boundedDetailBonus = Math.Min(160.0d, detailScore * 5.0d);
        return 1000.0d + boundedDetailBonus - meanError - contrastShortfall - gainPenalty - clippingPenalty;
    }

    private static bool IsSolidArUcoFieldCandidate(
        ArUcoFieldCandidateResult result)
    {
        // Fewer than four expected markers can never count as a solid field.
        if (result.ExpectedMarkerCount < 4)
        {
            return false;
        }
        if (result.ClippedPercent >= CalibrationHardClippedPercent)
        {
            return false;
        }
        // Rejects a bright, flat, low-detail frame taken at high gain, even when its score would
        // pass.
        if (result.Parameters.Gain >= 75 &&
            result.FrameMean >= 185.0d &&
            result.FrameContrast < 52.0d &&
            result.DetailScore < 18.0d)
        {
            return false;
        }
        // && binds tighter than ||, so the frame passes on a score of at least 690, or when all
        // three conditions of the second group hold together.
        return result.QualityScore >= 690.0d ||
            result.FrameContrast >= ImpactElongatedFieldSpanningRunPercent &&
            result.DetailScore >= 10.0d &&
            result.ClippedPercent < CalibrationReferenceUsableCoverage;
    }

    /// <summary>
    /// Stable only when all four differences are within tolerance: brightness 1.5, mean 2.5,
    /// clipped share 2.0 points, contrast 5.0.
    /// </summary>
    private static bool AreImageMetricsStable(
        ImageQualityMetrics previousMetrics,
        ImageQualityMetrics currentMetrics,
        double previousBrightness,
        double currentBrightness)
    {
        return Math.Abs(previousBrightness - currentBrightness) <= 1.5d &&
            Math.Abs(previousMetrics.Mean - currentMetrics.Mean) <= 2.5d &&
            Math.Abs(previousMetrics.ClippedPercent - currentMetrics.ClippedPercent) <= 2.0d &&
            Math.Abs(previousMetrics.Contrast - currentMetrics.Contrast) <= 5.0d;
    }

    /// <summary>
    /// Coroutine that reads one camera frame per step into the caller's frameGray, which holds the
    /// last frame afterwards. The success flag is cleared first, so a failed or interrupted run
    /// reads false. The first discardFrames frames are ignored, then consecutive stable frames are
    /// counted until the required number is reached.
    /// </summary>
    private IEnumerator WaitForCameraParameterSettling(
        Mat frameGray,
        string context,
        int minStableFrames,
        int maxFrames)
    {
        lastCameraParameterSettlingSucceeded = false;
        int requiredStableFrames = Math.Max(
            CalibrationSettlingMinimumStableFrames,
            minStableFrames);
        int discardFrames = Math.Max(
            CalibrationSettlingMinimumDiscardFrames,
            calibrationSettlingDiscardFrames);
        // The cap is at least enough to discard, seed a predecessor (+1) and reach the required
        // run. It is also at least the larger of maxFrames and the learned budget, and never above
        // the absolute maximum. Example: discard 2, required 3, maxFrames 10, budget 12 and
        // absolute 30 give max(6, 12) = 12.
        int effectiveMaxFrames = Math.Min(
            CalibrationSettlingAbsoluteMaxFrames,
            Math.Max(
                discardFrames + requiredStableFrames + 1,
                Math.Max(maxFrames, calibrationSettlingFrameBudget)));
        int stableFrames = 0;
        bool hasPreviousMetrics = false;
        double previousBrightness = -1d;
        ImageQualityMetrics previousMetrics = default;
        ImageQualityMetrics lastMetrics = default;
        double lastBrightness = -1d;
        int frameCount = 0;
        int lateResets = 0;
        for (int i = 0; i < effectiveMaxFrames; i++)
        {
            Imgproc.cvtColor(imageProvider.getImage(0), frameGray, Imgproc.COLOR_BGR2GRAY);
            lastMetrics = GetImageQualityMetrics(frameGray);
            // A negative white reading is treated as no measurement, and the frame mean is used in
            // its place.
            lastBrightness = getAverageWhiteColor(frameGray, 1);
            if (lastBrightness < 0)
            {
                lastBrightness = lastMetrics.Mean;
            }
            ++frameCount;
            // Discarded frames also clear the predecessor, so the first kept frame only seeds the
            // comparison.
            if (frameCount <= discardFrames)
            {
                hasPreviousMetrics = false;
                stableFrames = 0;
                yield return null;
                continue;
            }
            if (hasPreviousMetrics && AreImageMetricsStable(previousMetrics, lastMetrics, previousBrightness, lastBrightness))
            {
                ++stableFrames;
                if (stableFrames >= requiredStableFrames)
                {
                    break;
                }
            }
            else
            {
                // Counts only breaks of a run that had already started, which then make the budget
                // grow below.
                if (stableFrames > 0)
                {
                    ++lateResets;
                }
                stableFrames = 0;
            }
            hasPreviousMetrics = true;
            previousBrightness = lastBrightness;
            previousMetrics = lastMetrics;
            yield return null;
        }
        // After a failed run or any late reset, the shared budget becomes at least this run's cap
        // plus 3, limited by the absolute maximum. It never shrinks here.
        if (stableFrames < requiredStableFrames || lateResets > 0)
        {
            calibrationSettlingFrameBudget = Math.Min(
                CalibrationSettlingAbsoluteMaxFrames,
                Math.Max(calibrationSettlingFrameBudget, effectiveMaxFrames + 3));
        }
        lastCameraParameterSettlingSucceeded = stableFrames >= requiredStableFrames;
        UnityEngine.Debug.Log($"Camera settling {context}: frames={frameCount} discarded={discardFrames} stableFrames={stableFrames}/{requiredStableFrames} accepted={lastCameraParameterSettlingSucceeded} lateResets={lateResets} budget={effectiveMaxFrames}->{calibrationSettlingFrameBudget} col={lastBrightness:0.00} mean={lastMetrics.Mean:0.00} contrast={lastMetrics.Contrast:0.00} clipped={lastMetrics.ClippedPercent:0.00}%");
    }

    /// <summary>
    /// Same discard, run-count and budget scheme as WaitForCameraParameterSettling, but with its
    /// own budget field. A frame counts as stable when its share of pixels differing from baseFrame
    /// is large enough and steady, and its image metrics are stable.
    /// </summary>
    private IEnumerator WaitForProjectedPatternSettling(
        Mat baseFrame,
        Mat frameGray,
        string context,
        int minStableFrames,
        int maxFrames,
        double minimumDifferencePercent = 0.01)
    {
        lastProjectedPatternSettlingSucceeded = false;
        int requiredStableFrames = Math.Max(
            CalibrationSettlingMinimumStableFrames,
            minStableFrames);
        int discardFrames = Math.Max(
            CalibrationSettlingMinimumDiscardFrames,
            calibrationSettlingDiscardFrames);
        int effectiveMaxFrames = Math.Min(
            CalibrationSettlingAbsoluteMaxFrames,
            Math.Max(
                discardFrames + requiredStableFrames + 1,
                Math.Max(maxFrames, calibrationPatternSettlingFrameBudget)));
        Mat baseGray = new Mat();
        // The base is brought to one channel so absdiff compares it with the grey frame.
        if (baseFrame.channels() == 1)
        {
            baseFrame.copyTo(baseGray);
        }
        else
        {
            Imgproc.cvtColor(baseFrame, baseGray, Imgproc.COLOR_BGR2GRAY);
        }
        Mat difference = new Mat();
        Mat differenceMask = new Mat();
        double previousDifferencePercent = -1d;
        ImageQualityMetrics previousMetrics = default;
        bool hasPrevious = false;
        int stableFrames = 0;
        int frameCount = 0;
        double lastDifferencePercent = 0d;
        ImageQualityMetrics lastMetrics = default;
        int lateResets = 0;
        for (int i = 0; i < effectiveMaxFrames; i++)
        {
            Imgproc.cvtColor(imageProvider.getImage(0), frameGray, Imgproc.COLOR_BGR2GRAY);
            Core.absdiff(baseGray, frameGray, difference);
            // A pixel counts as changed only when it differs from the base by more than 1 grey
            // level.
            Imgproc.threshold(difference, differenceMask, 1d, 255, (int)Imgproc.THRESH_BINARY);
            lastDifferencePercent = Core.countNonZero(differenceMask) * 100.0d / Math.Max(1.0d, differenceMask.total());
            lastMetrics = GetImageQualityMetrics(frameGray);
            ++frameCount;
            if (frameCount <= discardFrames)
            {
                hasPrevious = false;
                stableFrames = 0;
                yield return null;
                continue;
            }
            // The allowed change is 12% of the previous difference share, but never below 0.01
            // points. Example: a previous 5% allows 0.6, so 5.4% still counts as stable.
            double allowedDifference = Math.Max(
                0.01d,
                Math.Abs(previousDifferencePercent) * 0.12d);
            // The minimum difference makes sure the pattern is actually visible against the base.
            // Passing the means as the brightness pair tightens the mean tolerance to 1.5.
            if (lastDifferencePercent >= minimumDifferencePercent &&
                hasPrevious &&
                Math.Abs(lastDifferencePercent - previousDifferencePercent) <= allowedDifference &&
                AreImageMetricsStable(previousMetrics, lastMetrics, previousMetrics.Mean, lastMetrics.Mean))
            {
                ++stableFrames;
                if (stableFrames >= requiredStableFrames)
                {
                    break;
                }
            }
            else
            {
                if (stableFrames > 0)
                {
                    ++lateResets;
                }
                stableFrames = 0;
            }
            hasPrevious = true;
            previousDifferencePercent = lastDifferencePercent;
            previousMetrics = lastMetrics;
            yield return null;
        }
        // Widens calibrationPatternSettlingFrameBudget by the same rule as the camera settling
        // budget.
        if (stableFrames < requiredStableFrames || lateResets > 0)
        {
            calibrationPatternSettlingFrameBudget = Math.Min(
                CalibrationSettlingAbsoluteMaxFrames,
                Math.Max(calibrationPatternSettlingFrameBudget, effectiveMaxFrames + 3));
        }
        lastProjectedPatternSettlingSucceeded = stableFrames >= requiredStableFrames;
        UnityEngine.Debug.Log($"Projected pattern settling {context}: frames={frameCount} discarded={discardFrames} stableFrames={stableFrames}/{requiredStableFrames} accepted={lastProjectedPatternSettlingSucceeded} lateResets={lateResets} budget={effectiveMaxFrames}->{calibrationPatternSettlingFrameBudget} difference={lastDifferencePercent:0.000}% minimum={minimumDifferencePercent:0.000}%");
        // The grey base and difference buffers belong to this coroutine and are released after the
        // final log.
        baseGray.release();
        difference.release();
        differenceMask.release();
    }
}
