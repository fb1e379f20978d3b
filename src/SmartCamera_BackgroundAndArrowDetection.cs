/*
 * Builds and keeps the baseline that arrow detection compares against, and runs the
 * impact-detection path that uses it. SaveBackgroundImage pauses grabbing and waits for a settled
 * white frame that is checked against a verified white reference. If gain is the only controllable
 * setting and the game white is notably brighter than the calibration operating white, it retries
 * once at gain 0. It then stores the frame as backgroundImage with its temporal noise and resets
 * old-arrow state. SetBackgroundImage and SetPerspectiveTransform set the same state from files.
 * DetectArrows times DetectArrowsCore, which captures a settled impact frame and hands it to
 * ProcessImpactImage. waitForWhiteImage reports success only through
 * lastWhiteImageSettlingSucceeded, so each caller reads that field right after its own call.
 */
using UnityEngine;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.UnityUtils;
using System.IO;
using System.Linq;
using System;

using DG.Tweening;
using OpenCVForUnity.UnityIntegration;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SimpleFileBrowser;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Returns false and leaves backgroundImage, temporal noise, old impacts and masks untouched
    /// when there is no comparable reference or no settled frame. Grabbing stays paused for the
    /// whole capture, and each exit path turns it back on.
    /// </summary>
    public bool SaveBackgroundImage()
    {
        imageProvider.PauseGrabbing = true;

        // The reference is only passed to comparisons and waitForWhiteImage; it is not released or
        // replaced here.
        Mat referenceWhite = GetTrustedWhiteReference(false);
        if (!IsComparableWhiteReference(referenceWhite))
        {
            imageProvider.PauseGrabbing = false;
            Debug.LogError(
                "Initial game background rejected because no verified calibration " +
                "white reference is available");
            GaltedorLog.Essential(
                "Initial game background rejected: no verified calibration white reference");
            return false;
        }

        // The attempt number only names debug images; see BeginWhiteDebugAttempt for how it
        // restarts per impact.
        int backgroundWhiteDebugAttempt = BeginWhiteDebugAttempt();
        Mat temporalNoise = new Mat();
        Mat background = waitForWhiteImage(
            temporalNoise,
            referenceWhite,
            "background-white-timeout",
            backgroundWhiteDebugAttempt,
            "game background");
        // Copied at once, because the possible gain-reset call below overwrites the same field.
        bool backgroundWhiteSettled = lastWhiteImageSettlingSucceeded;
        // This Mat only receives output from the wait; the noise that is stored later comes from
        // lastSettledTemporalNoise instead.
        temporalNoise.release();
        if (!backgroundWhiteSettled)
        {
            // The wait may return null when settling fails, hence the null-conditional release.
            background?.release();
            imageProvider.PauseGrabbing = false;
            Debug.LogError(
                "Initial game white background was not sufficiently visible in " +
                "three exposures; previous background and masks remain unchanged");
            return false;
        }

        // The first settled image is the game-white background. The cached
        // 30/35/40 calibration white remains immutable and is only compared.
        Mat whiteImage = background;

        // The mask matches the camera frame size, so the same mask works for the game frame and
        // the calibration operating white.
        Mat latestShootingAreaMask =
            GetShootingAreaMask(whiteImage.size());
        ImageQualityMetrics gameImageQualityMetrics =
            GetImageQualityMetrics(whiteImage, latestShootingAreaMask);

        imageProvider.GetCurrentParameters(
            out int gameExposure,
            out int gameGain,
            out int gameBrightness);

        // True only when exposure and brightness are unsupported but gain is supported, which
        // leaves gain as the one brightness control this method can lower.
        bool canResetGain = imageProvider.IsCameraPropertyUnsupported("exposure") &&
                            !imageProvider.IsCameraPropertyUnsupported("gain") &&
                            imageProvider.IsCameraPropertyUnsupported("brightness");
        // The calibration operating white counts only if it exists, matches the game frame size,
        // and has a non-negative stored mean and clipped percent.
        bool hasOperatingReference = calibrationOperatingWhiteReference != null &&
                                      !calibrationOperatingWhiteReference.empty() &&
                                      calibrationOperatingWhiteReference.width() == whiteImage.width() &&
                                      calibrationOperatingWhiteReference.height() == whiteImage.height() &&
                                      calibrationOperatingWhiteMean >= 0.0 &&
                                      calibrationOperatingWhiteClippedPercent >= 0.0;
        ImageQualityMetrics operatingWhiteQuality = hasOperatingReference
            ? GetImageQualityMetrics(calibrationOperatingWhiteReference, latestShootingAreaMask)
            : new ImageQualityMetrics();
        // Positive deltas mean the game white is brighter than calibration. For example, a
        // calibration mean of 180 and a game mean of 195 give meanDelta 15. That alone triggers
        // the retry once 15 reaches GainOnlyOperatingWhiteMeanIncreaseLimit.
        double meanDelta = hasOperatingReference
            ? gameImageQualityMetrics.Mean - operatingWhiteQuality.Mean
            : 0.0;
        double clippedDelta = hasOperatingReference
            ? gameImageQualityMetrics.ClippedPercent -
              operatingWhiteQuality.ClippedPercent
            : 0.0;
        // Hard clipping in the game frame is enough on its own, with no delta needed. The retry
        // also needs gain above 0, since gain 0 is the lowest value that can be set.
        bool requiresGainOnlyWhiteReset = canResetGain &&
                                          gameGain > 0 &&
                                          hasOperatingReference &&
                                          (gameImageQualityMetrics.ClippedPercent >=
                                              CalibrationHardClippedPercent ||
                                           meanDelta >= GainOnlyOperatingWhiteMeanIncreaseLimit ||
                                           clippedDelta >= GainOnlyOperatingWhiteClipIncreaseLimit);
        bool gainWhiteRetrySucceeded = false;
        int effectiveWhiteDebugAttempt = backgroundWhiteDebugAttempt;

        // Retry path: lower gain to 0, capture again, and keep whichever verified frame survives.
        if (requiresGainOnlyWhiteReset)
        {
            GaltedorLog.Essential(
                $"Gain-only operating-white transition is brighter than calibration: " +
                $"calibrationMean={operatingWhiteQuality.Mean:0.00} " +
                $"operatingMean={gameImageQualityMetrics.Mean:0.00} " +
                $"meanDelta={meanDelta:0.00} " +
                $"calibrationClip={operatingWhiteQuality.ClippedPercent:0.00}% " +
                $"operatingClip={gameImageQualityMetrics.ClippedPercent:0.00}% " +
                $"clipDelta={clippedDelta:0.00}%; retrying with gain=0");
            // Saved so the original settings can be restored if the gain-0 capture does not
            // settle.
            var selectedParameters = new CalibrationCameraParameters(
                gameExposure,
                gameGain,
                gameBrightness);
            // Only gain changes, and exposure and brightness are passed back unchanged.
            ApplyCalibrationCameraParameters(new CalibrationCameraParameters(
                gameExposure,
                0,
                gameBrightness));
            int gainResetDebugAttempt = BeginWhiteDebugAttempt();
            Mat gainResetTemporalNoise = new Mat();
            Mat gainResetWhiteImage = waitForWhiteImage(
                gainResetTemporalNoise,
                referenceWhite,
                "gain-reset-white-timeout",
                gainResetDebugAttempt,
                "gain reset");
            // Read straight after this wait, for the same overwrite reason as the first capture.
            bool gainResetWhiteSettled = lastWhiteImageSettlingSucceeded;
            gainResetTemporalNoise.release();
            if (gainResetWhiteSettled)
            {
                // The original frame is written to debug under the first attempt number, marked
                // rejected, before it is released.
                SaveOperatingWhiteTransitionDebug(
                    backgroundWhiteDebugAttempt,
                    whiteImage,
                    gameImageQualityMetrics,
                    gameExposure,
                    gameGain,
                    gameBrightness,
                    $"abgelehnt vor Gain-Reset: MeanDelta={meanDelta:0.0}, ClipDelta={clippedDelta:0.0}%",
                    false);
                whiteImage.release();
                whiteImage = gainResetWhiteImage;
                // Parameters are read back from the provider, so the logs and debug output show
                // what the camera reports after the change rather than what was requested.
                imageProvider.GetCurrentParameters(
                    out gameExposure,
                    out gameGain,
                    out gameBrightness);
                // The gain-0 choice is recorded as the selected calibration parameters, and the
                // reason is extended rather than replaced.
                selectedCalibrationParameters = GetAppliedCalibrationCameraParameters(
                    new CalibrationCameraParameters(
                        gameExposure,
                        0,
                        gameBrightness));
                selectedCalibrationReason +=
                    "; gain-only operating-white transition corrected to gain=0";
                hasSelectedCalibrationParameters = true;
                gainWhiteRetrySucceeded = true;
                effectiveWhiteDebugAttempt = gainResetDebugAttempt;
            }
            else
            {
                // On failure the gain-0 frame is dropped, the first verified frame is kept, and
                // the earlier settings are restored and read back.
                gainResetWhiteImage?.release();
                ApplyCalibrationCameraParameters(selectedParameters);
                imageProvider.GetCurrentParameters(
                    out gameExposure,
                    out gameGain,
                    out gameBrightness);
                Debug.LogWarning(
                    "Gain-only game-white retry did not provide three verified white " +
                    "exposures; restored the previous camera parameters and retained " +
                    "the verified white image");
                DetectionPerformanceLog.Add(
                    "unverified gain-only white retry rejected; previous parameters restored");
            }
        }
        else if (canResetGain && gameGain == 0 && hasOperatingReference &&
                 (meanDelta >= GainOnlyOperatingWhiteMeanIncreaseLimit ||
                  clippedDelta >= GainOnlyOperatingWhiteClipIncreaseLimit))
        {
            // Gain is already 0, so nothing lower can be set. The brighter frame is accepted and
            // the case is only logged.
            GaltedorLog.Essential(
                $"Gain-only operating-white transition remains brighter at minimum " +
                $"gain: calibrationMean={operatingWhiteQuality.Mean:0.00} " +
                $"operatingMean={gameImageQualityMetrics.Mean:0.00} " +
                $"calibrationClip={operatingWhiteQuality.ClippedPercent:0.00}% " +
                $"operatingClip={gameImageQualityMetrics.ClippedPercent:0.00}%; " +
                $"hardware has no lower controllable brightness value");
        }

        // Recomputed because whiteImage may now be the gain-reset frame. Its mean becomes
        // backgroundImageAverageColor.
        ImageQualityMetrics finalBackgroundQuality =
            GetImageQualityMetrics(whiteImage, latestShootingAreaMask);
        backgroundImageAverageColor = finalBackgroundQuality.Mean;
        // The debug label is chosen in this order: the retry succeeded, the retry was needed but
        // failed, or no correction was needed.
        SaveOperatingWhiteTransitionDebug(
            effectiveWhiteDebugAttempt,
            whiteImage,
            finalBackgroundQuality,
            gameExposure,
            gameGain,
            gameBrightness,
            gainWhiteRetrySucceeded
                ? "angenommen nach Gain-only Korrektur auf Gain=0"
                : requiresGainOnlyWhiteReset
                    ? "angenommen: urspruengliches Bild nach abgelehntem Gain-Reset beibehalten"
                    : "angenommen ohne Uebergangskorrektur",
            true);
        // The previous background is released, and the field now owns whiteImage, so it must not
        // be released here afterwards.
        backgroundImage?.release();
        backgroundImage = whiteImage;

        // The shooting-area mask is camera-pixel space and overlapping-shot
        // fading uses it directly. Do not redefine it from the solved screen
        // corners: runtime capture resolution and the five-point perspective
        // geometry must not change the static coordinate contract.

        backgroundTemporalNoise?.release();
        // A clone, so releasing lastSettledTemporalNoise later cannot affect the stored copy.
        // Without it, a zero single-channel 8-bit Mat of the background size is used.
        backgroundTemporalNoise = lastSettledTemporalNoise != null &&
                                  !lastSettledTemporalNoise.empty()
            ? lastSettledTemporalNoise.clone()
            : Mat.zeros(backgroundImage.size(), CvType.CV_8UC1);

        // Old impacts and old-arrow masks belong to the previous background, so both start over
        // together with the new one.
        oldImpactsWorldSpace.Clear();
        ResetOldArrowMasks(backgroundImage.size());

        Debug.Log(
            "Initial arrow-detection background stored: " +
            $"exposure={gameExposure} gain={gameGain} brightness={gameBrightness} " +
            $"mean={finalBackgroundQuality.Mean:0.00} contrast={finalBackgroundQuality.Contrast:0.00} " +
            $"clipped={finalBackgroundQuality.ClippedPercent:0.00}% gainReset={gainWhiteRetrySucceeded}");
        GaltedorLog.Essential(
            "Initial arrow-detection background stored: " +
            $"mean={finalBackgroundQuality.Mean:0.00} contrast={finalBackgroundQuality.Contrast:0.00} " +
            $"clipped={finalBackgroundQuality.ClippedPercent:0.00}% gainReset={gainWhiteRetrySucceeded}");

        imageProvider.PauseGrabbing = false;

        return true;
    }

    /// <summary>
    /// Restarts numbering whenever impactCounter has moved since the last call. Three calls during
    /// one impact give 1, 2 and 3, and the first call after impactCounter increments gives 1 again.
    /// </summary>
    private int BeginWhiteDebugAttempt()
    {
        if (whiteDebugImpactCounter != impactCounter)
        {
            whiteDebugImpactCounter = impactCounter;
            whiteDebugAttemptCounter = 0;
        }
        return ++whiteDebugAttemptCounter;
    }

    /// <summary>
    /// Does nothing unless WriteDebugImages is set and the frame is non-empty. It can write an
    /// annotated copy, an absolute difference against the calibration operating white, and the raw
    /// frame. The caller's Mat is only read and never released.
    /// </summary>
    private void SaveOperatingWhiteTransitionDebug(
        int debugAttempt,
        Mat operatingWhite,
        ImageQualityMetrics metrics,
        int exposure,
        int gain,
        int brightness,
        string result,
        bool accepted)
    {
        if (!WriteDebugImages || operatingWhite == null || operatingWhite.empty())
        {
            return;
        }

        // Attempt 3 gives the prefix "00-W03", so files from the same attempt sort together.
        string prefix = $"00-W{debugAttempt:D2}";
        Mat operatingWhiteColor = new Mat();
        // Converted to three channels so the annotations can be drawn without touching the
        // grayscale source; the copy is released after saving.
        Imgproc.cvtColor(operatingWhite, operatingWhiteColor,
            Imgproc.COLOR_GRAY2BGR);
        SaveImageWithAnnotations(
            prefix + "-01-game-white",
            true,
            operatingWhiteColor,
            new List<DebugTextAnnotation>
            {
                DebugText(
                    $"Spiel-Weissbild  Mean={metrics.Mean:0.00}  Clip={metrics.ClippedPercent:0.00}%",
                    20,
                    72,
                    0.72),
                DebugText(
                    CameraParameterDisplay(exposure, gain, brightness),
                    20,
                    108,
                    0.70),
                DebugText(
                    $"Kalibrierung Mean={calibrationOperatingWhiteMean:0.00}  " +
                    $"Clip={calibrationOperatingWhiteClippedPercent:0.00}%",
                    20,
                    144,
                    0.62),
                DebugText(result, 20, 180, 0.62)
            });
        operatingWhiteColor.release();

        // Core.absdiff needs matching sizes, so the difference image is skipped when the reference
        // is missing or sized differently.
        if (calibrationOperatingWhiteReference != null &&
            !calibrationOperatingWhiteReference.empty() &&
            calibrationOperatingWhiteReference.width() == operatingWhite.width() &&
            calibrationOperatingWhiteReference.height() == operatingWhite.height())
        {
            Mat difference = new Mat();
            Core.absdiff(
                calibrationOperatingWhiteReference,
                operatingWhite,
                difference);
            Mat differenceColor = new Mat();
            Imgproc.cvtColor(difference, differenceColor,
                Imgproc.COLOR_GRAY2BGR);
            SaveImageWithAnnotations(
                prefix + "-02-game-white-AbsDiff",
                true,
                differenceColor,
                new List<DebugTextAnnotation>
                {
                    DebugText(
                        "AbsDiff: Kalibrierungs-Weissbild gegen Spiel-Weissbild",
                        20,
                        72,
                        0.72),
                    DebugText(
                        CameraParameterDisplay(exposure, gain, brightness),
                        20,
                        108,
                        0.70)
                });
            differenceColor.release();
            difference.release();
        }

        // The raw frame's name tells whether it became the background or was rejected before the
        // gain reset.
        SaveImage(
            prefix + "-03-" + (accepted
                ? "impact-initial-background"
                : "background-rejected"),
            true,
            operatingWhite);
    }

    /// <summary>
    /// Loads a background from disk and converts it to grayscale. Temporal noise becomes an
    /// all-zero Mat of the same size, and old impacts and masks are reset as in
    /// SaveBackgroundImage.
    /// </summary>
    public void SetBackgroundImage(string path)
    {

        Mat backgroundImageColor = Imgcodecs.imread(path);
        backgroundImage = new Mat();
        Imgproc.cvtColor(backgroundImageColor, backgroundImage, Imgproc.COLOR_BGR2GRAY);
        backgroundTemporalNoise?.release();
        backgroundTemporalNoise = Mat.zeros(backgroundImage.size(),
            CvType.CV_8UC1);


        oldImpactsWorldSpace.Clear();
        ResetOldArrowMasks(backgroundImage.size());
    }

    /// <summary>
    /// The old-arrow and wobble masks start with every pixel set to 255, while the Canny contour
    /// mask starts empty. Any previous masks are released first.
    /// </summary>
    private void ResetOldArrowMasks(Size size)
    {
        oldArrowMask?.release();
        oldArrowWobbleMask?.release();
        oldArrowCannyContourMask?.release();
        oldArrowMask = new Mat(size, CvType.CV_8UC1,
            new Scalar(255));
        oldArrowWobbleMask = new Mat(size, CvType.CV_8UC1,
            new Scalar(255));
        oldArrowCannyContourMask = new Mat();
    }

    /// <summary>
    /// The first nine lines of the file are parsed as doubles and laid out row-major into a 3x3
    /// matrix, so line index 5 goes to row 1, column 2. A file with fewer than nine lines throws
    /// before any state changes except the two clears.
    /// </summary>
    public void SetPerspectiveTransform(string path, int screenWidth, int screenHeight)
    {
        // Cleared first so an output correction from an earlier file cannot outlive a new file
        // that has none.
        ClearPerspectiveOutputCorrection();
        ClearImpactOutputDiagnostic();

        string[] lines = File.ReadAllLines(path);
        double[] temp = new double[9];

        for (int i = 0; i < temp.Length; i++)
        {
            temp[i] = double.Parse(lines[i]);
        }

        PerspectiveTransform?.release();
        PerspectiveTransform = Mat.zeros(3, 3, CvType.CV_64FC1);
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                PerspectiveTransform.put(i,j,temp[i * 3 + j]);
            }
        }

        this.screenWidth = screenWidth;
        this.screenHeight = screenHeight;

        // Keeps an uncorrected copy of the matrix that was just loaded.
        initialPerspectiveTransform = PerspectiveTransform.clone();
        // The correction file is looked for next to the matrix file. A null directory becomes an
        // empty string, which makes the file name relative.
        string correctionPath = Path.Combine(
            Path.GetDirectoryName(path) ?? string.Empty,
            PERSPECTIVE_OUTPUT_CORRECTION_FILE);
        if (TryLoadPerspectiveOutputCorrection(
            correctionPath,
            out PerspectiveOutputCorrectionModel correctedModel))
        {
            correctedPerspectiveOutputModel = correctedModel;
            // The loaded model is always kept, but it is used only when
            // EnablePerspectiveOutputCorrection is set.
            useCorrectedPerspectiveTransform = EnablePerspectiveOutputCorrection;
            Debug.Log(
                $"Loaded five-point perspective output correction from " +
                $"{correctionPath}; active={useCorrectedPerspectiveTransform}");
        }

        IsCalibrated = true;
        
        // Maps the four screen corners in the order (0,0), (w,0), (0,h), (w,h). It runs after the
        // screen size fields are set, because it reads them.
        cornersWorldSpace = transformPointsToWorldSpace(new List<Point>
        {
            new Point(0, 0),
            new Point(screenWidth, 0),
            new Point(0, screenHeight),
            new Point(screenWidth, screenHeight)
        });
        ResetShootingAreaMask();

        Debug.Log("Set PerspectiveTransform from file");
        Debug.Log(PerspectiveTransform);
        Debug.Log(PerspectiveTransform.dump());

    }

   


    /// <summary>
    /// Resets the per-impact status and timing fields, then delegates. The finally block turns
    /// grabbing back on and logs timing even when the core throws. The time without debug PNG
    /// writes is clamped at 0.
    /// </summary>
    public bool DetectArrows(out List<Vector2> impactPoints, bool safeMode)
    {
        LastImpactRequiresBackgroundRefresh = false;
        LastImpactAbortReason = "";
        impactPngMilliseconds = 0;
        impactCameraMilliseconds = 0;
        impactWhiteMilliseconds = 0;
        impactGeometryMilliseconds = 0;
        measureImpactTiming = true;
        System.Diagnostics.Stopwatch totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            return DetectArrowsCore(out impactPoints, safeMode);
        }
        finally
        {
            imageProvider.PauseGrabbing = false;
            totalStopwatch.Stop();
            measureImpactTiming = false;
            Debug.Log($"Arrow detection timing: total={totalStopwatch.Elapsed.TotalMilliseconds:0.0}ms " +
                      $"cameraReads={impactCameraMilliseconds:0.0}ms " +
                      $"primaryWhiteStage={impactWhiteMilliseconds:0.0}ms " +
                      $"geometry={impactGeometryMilliseconds:0.0}ms " +
                      $"debugPngWrites={impactPngMilliseconds:0.0}ms " +
                      $"totalWithoutDebugPng={Math.Max(0, totalStopwatch.Elapsed.TotalMilliseconds - impactPngMilliseconds):0.0}ms " +
                      $"debugPreparationIncluded={WriteDebugImages}");
        }
    }

    /// <summary>
    /// Owns the captured frame until ProcessImpactImage returns true. On every other exit it
    /// releases the frame itself.
    /// </summary>
    private bool DetectArrowsCore(out List<Vector2> impactPoints, bool safeMode)
    {
        imageProvider.PauseGrabbing = true;
        Mat backgroundWhiteReference = GetTrustedWhiteReference(true);
        if (!IsComparableWhiteReference(backgroundWhiteReference))
        {
            imageProvider.PauseGrabbing = false;
            impactPoints = new List<Vector2>();
            Debug.LogError(
                "Arrow detection rejected because no verified white/background " +
                "reference is available");
            GaltedorLog.Essential(
                "Arrow detection rejected: no verified white/background reference");
            return false;
        }

        // The noise Mat only receives output and is released in finally, even if the wait throws.
        Mat temporalNoise = new Mat();
        Mat impactFrame;
        DetectionPerformanceLog.Add("Pre wait for white image");
        try
        {
            var whiteWaitStopwatch = System.Diagnostics.Stopwatch.StartNew();
            impactFrame = waitForWhiteImage(
                temporalNoise,
                backgroundWhiteReference,
                "impact-white-timeout",
                BeginWhiteDebugAttempt(),
                "impact");
            // Accumulated rather than assigned, matching the other impact timers that DetectArrows
            // zeroes.
            impactWhiteMilliseconds += whiteWaitStopwatch.Elapsed.TotalMilliseconds;
            DetectionPerformanceLog.Add("Post wait for white image");
        }
        finally
        {
            temporalNoise.release();
        }

        // A capture that does not settle ends detection with an empty list. There is no retry, and
        // the background and masks are not touched.
        if (!lastWhiteImageSettlingSucceeded)
        {
            impactFrame?.release();
            imageProvider.PauseGrabbing = false;
            impactPoints = new List<Vector2>();
            Debug.LogWarning(
                "Arrow detection rejected: no verified white-background capture; " +
                "no automatic second timeout; previous background and projectile " +
                "masks remain unchanged");
            DetectionPerformanceLog.Add(
                "unverified impact white rejected without retry or state update");
            return false;
        }
        DetectionPerformanceLog.Add("Post temporal median impact capture");

        SaveImage("05-impact", true, impactFrame);

        // Grabbing resumes before processing, because the frame needed is already captured.
        imageProvider.PauseGrabbing = false;

        // Stays false if processing returns false or throws, so the frame is released in those
        // cases.
        bool handedOff = false;
        try
        {
            handedOff = ProcessImpactImage(
                impactFrame,
                null,
                true,
                out impactPoints);
            return handedOff;
        }
        finally
        {
            if (!handedOff)
            {
                impactFrame.release(); // Release captured frame
            }
        }
    }

    /// <summary>
    /// Public overload for a frame supplied by the caller. It uses the same frame for confirmation
    /// and turns off the live fallback confirmation.
    /// </summary>
    public bool ProcessImpactImage(
        Mat impactFrame,
        out List<Vector2> impactPoints)
    {
        return ProcessImpactImage(
            impactFrame,
            impactFrame,
            false,
            out impactPoints);
    }

    private bool ProcessImpactImage(
        Mat impactFrame,
        Mat confirmationFrame,
        bool allowLiveFallbackConfirmation,
        out List<Vector2> impactPoints)
    {
        // Reset here as well, because the public overload can be called without going through
        // DetectArrows.
        LastImpactRequiresBackgroundRefresh = false;
        LastImpactAbortReason = "";
        using var impactProcessingScope = new ImpactProcessingScope(
            () => impactPngMilliseconds,
            5000.0);
        try
        {
            // An obstruction found in the recognition area is thrown as an abort, so it takes the
            // same exit as aborts raised deeper in processing.
            if (ImpactFrameGuard.TryDescribeObstruction(
                backgroundImage,
                impactFrame,
                GetRecognitionAreaMask(impactFrame.size()),
                out string obstruction))
            {
                throw new ImpactProcessingAbortedException(obstruction);
            }

            return ProcessImpactImageCore(
                impactFrame,
                confirmationFrame,
                allowLiveFallbackConfirmation,
                out impactPoints);
        }
        catch (ImpactProcessingAbortedException exception)
        {
            // A recognition of any age may stop recognition safely. It must
            // not necessarily change the last saved game-white baseline.
            LastImpactRequiresBackgroundRefresh = true;
            // The abort message is exposed, the list is empty, and the result is false. The
            // background and old masks are left as they were.
            LastImpactAbortReason = exception.Message;
            impactPoints = new List<Vector2>();
            GaltedorLog.Essential(
                "Arrow detection safely aborted: " + exception.Message +
                "; no hit, background and old masks unchanged; pause required");
            return false;
        }
        finally
        {
            // Increment the counter to ensure unique file names
            impactCounter++;

            // Runs on every outcome, so the next impact never inherits this impact's ranking
            // frame, object evidence or difference bodies.
            impactRankingFrame = null;
            impactObjectEvidence.Clear();
            impactLocalObjectEvidence.Clear();
            ClearDifferenceBodies();
        }
    }
}
