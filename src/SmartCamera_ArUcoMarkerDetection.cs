/*
 * Tunes and checks the camera for projected-marker calibration, and finds the projected ArUco
 * markers in a grayscale frame. The validation and tuning methods are coroutines: each applies
 * camera parameters and steps nested settling coroutines by hand, one frame per step, then reads
 * the settling verdict from a shared field. Both hand a caller-owned frameGray to those settling
 * waits and then read it back. The validation loop also overwrites it with its median reference.
 * Marker finding runs the detector over image variants and keeps one detection per expected ID.
 * Missing IDs are then recovered from a clean-base difference image or by a further search, and
 * corners can be refined in place.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.UtilsModule;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;
using Rect = OpenCVForUnity.CoreModule.Rect;
using Range = OpenCVForUnity.CoreModule.Range;
using Point = OpenCVForUnity.CoreModule.Point;
using Imgproc = OpenCVForUnity.ImgprocModule.Imgproc;
using Core = OpenCVForUnity.CoreModule.Core;
using Aruco = OpenCVForUnity.ArucoModule.Aruco;
using Dictionary = OpenCVForUnity.ArucoModule.Dictionary;
using DetectorParameters = OpenCVForUnity.ArucoModule.DetectorParameters;
using Board = OpenCVForUnity.ArucoModule.Board;
using GridBoard = OpenCVForUnity.ArucoModule.GridBoard;
using IntPtr = System.IntPtr;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Re-checks one chosen candidate over repeated captures and writes the tally into the caller's
    /// state. Only captures whose pattern stays usable count as decisions, so unusable captures are
    /// retried until the capture limit. The loop stops early once two decisions succeed, or once
    /// two successes can no longer be reached.
    /// </summary>
    private IEnumerator ValidateProjectedMarkerCandidateRepeated(
        ProjectedMarkerCandidateResult candidateResult,
        int candidateRank,
        string imageBaseName,
        string selectionReason,
        Mat frameGray,
        Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern,
        ProjectedMarkerValidationState state)
    {
        // Up to 3 usable decisions are taken, but no more than 6 captures in all, so a run of
        // unusable captures still ends.
        int decisionSuccessTarget = 3;
        int maxCaptureAttempts = 6;
        while (state.Attempts < decisionSuccessTarget && state.CaptureAttempts < maxCaptureAttempts)
        {
            // Both counters are turned into 1-based numbers, which appear only in log text and
            // file names.
            int captureNumber = state.CaptureAttempts + 1;
            int decisionNumber = state.Attempts + 1;
            // After switching to the clean base pattern, two frames are yielded before the camera
            // parameters are reapplied and settled.
            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.CleanBase);
            for (int basePatternFrame = 0; basePatternFrame < 2; basePatternFrame++)
            {
                yield return null;
            }
            ApplyCalibrationCameraParameters(candidateResult.Parameters);
            string settlingContext = string.Format("validation rank {0} capture {1}/{2} decision {3}/{4} projected {5}", candidateRank, captureNumber, maxCaptureAttempts, decisionNumber, decisionSuccessTarget, candidateResult.Parameters);
            // The settling coroutine is stepped by hand, and each of its steps costs one frame
            // here. Its result is read from lastCameraParameterSettlingSucceeded afterwards, not
            // from the enumerator.
            IEnumerator settling = WaitForCameraParameterSettling(frameGray, settlingContext, 2, CalibrationSettlingMaxFrames);
            while (settling.MoveNext())
            {
                yield return null;
            }
            bool cameraStable = lastCameraParameterSettlingSucceeded;
            // Base frame A is copied from the buffer the settling wait just used. B and C are
            // taken fresh from provider image 0, one frame apart, and converted from BGR to
            // grayscale.
            Mat validationBaseFrameA = frameGray.clone();
            yield return null;
            Mat validationBaseFrameB = new Mat();
            Imgproc.cvtColor(imageProvider.getImage(0), validationBaseFrameB, Imgproc.COLOR_BGR2GRAY);
            yield return null;
            Mat validationBaseFrameC = new Mat();
            Imgproc.cvtColor(imageProvider.getImage(0), validationBaseFrameC, Imgproc.COLOR_BGR2GRAY);
            // The five-cross pattern is shown, and its settling is judged against base frame C,
            // the latest frame without the pattern.
            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.FiveCrosses);
            IEnumerator patternSettling = WaitForProjectedPatternSettling(validationBaseFrameC, frameGray, string.Format("capture {0}/{1} decision {2}/{3} five-cross reference {4}", captureNumber, maxCaptureAttempts, decisionNumber, decisionSuccessTarget, candidateResult.Parameters), 2, 9, 0.01);
            while (patternSettling.MoveNext())
            {
                yield return null;
            }
            // A capture counts as stable only when both the camera wait and the pattern wait
            // succeeded.
            bool patternStable = cameraStable && lastProjectedPatternSettlingSucceeded;

            // Three fresh five-cross captures are combined into a temporal median reference.
            List<Mat> validationReferenceFrames = new List<Mat>(3);
            // Three frames are converted, with a yield only between them, so exactly two frames
            // pass here.
            for (int referenceFrame = 0; referenceFrame < 3; referenceFrame++)
            {
                Mat referenceFrameGray = new Mat();
                Imgproc.cvtColor(imageProvider.getImage(0), referenceFrameGray, Imgproc.COLOR_BGR2GRAY);
                validationReferenceFrames.Add(referenceFrameGray);
                if (referenceFrame + 1 < 3)
                {
                    yield return null;
                }
            }
            // The median image belongs to this method and is released at the end of the iteration.
            // The three source frames are released at once.
            Mat validationReferenceFrame = BuildTemporalMedianImpactImage(validationReferenceFrames);
            foreach (Mat referenceFrame in validationReferenceFrames)
            {
                referenceFrame.release();
            }
            validationReferenceFrames.Clear();

            // The median reference overwrites the caller's frameGray. The next iteration's
            // settling wait therefore starts from it.
            validationReferenceFrame.copyTo(frameGray);
            Mat captureDifferenceDebug;
            Mat thresholdDifferenceDebug;
            // All three base frames are compared against the median reference. Both debug outputs
            // may come back null, which later steps check before use.
            ProjectileVisibilityMetrics metrics = GetFiveCrossCalibrationChangeVisibilityMetrics(validationBaseFrameA, validationBaseFrameB, validationBaseFrameC, validationReferenceFrame, null, null, out captureDifferenceDebug, out thresholdDifferenceDebug);
            // The verdict may mark the pattern unstable. Usability is read from the metrics after
            // the verdict, so a failed settling wait alone does not make a capture unusable.
            ApplyCalibrationSettlingVerdict(ref metrics, patternStable);
            bool patternUsable = !metrics.IsPatternUnstable;

            ImageQualityMetrics baselineQuality = GetImageQualityMetrics(validationBaseFrameC);
            // The score uses image quality from base frame C. Acceptance also requires a usable
            // pattern, so an unusable capture is never counted as a success.
            double score = ScoreProjectedMarkerCandidate(0, candidateResult.Parameters, baselineQuality, metrics);
            bool accepted = patternUsable && IsProjectedMarkerValidationAcceptable(0, baselineQuality, metrics, false, false);

            // CaptureAttempts grows every iteration. Attempts and Successes grow only on usable
            // captures. UnstableCaptures counts failed settling whether or not the capture was
            // usable.
            state.CaptureAttempts++;
            if (patternUsable)
            {
                state.Attempts++;
                if (accepted) state.Successes++;
            }
            if (!patternStable) state.UnstableCaptures++;
            state.LastScore = score;
            state.LastMetrics = metrics;
            if (!patternStable && patternUsable)
            {
                UnityEngine.Debug.Log(string.Format("Projected marker validation rank={0}: settling warning only; complete usable reference counts as a confirmation when all image-quality checks pass; accepted={1}", candidateRank, accepted));
            }
            // The decision field is logged as "retry" for an unusable capture, because that
            // capture does not use up a decision number.
            UnityEngine.Debug.Log(string.Format(
                "Selected projected marker validation rank={0} capture={1}/{2} decision={3}/{4}: {5} accepted={6} confirmations={7}/{8} unstableCaptures={9} reason={10} refs={11}/{12} fixedRefs={13}/5 dynamicRefs={14}/5 confirmedRefs={15}/5 dynamicCanny={16}/{17} noiseGradient={18:0.0} areaTotal={19:0.0}/500 uniformity={20:0.0}% areaQuality={21:0.0}/500 weakestArea={22:0.0}% precision={23:0.0}% weakestPrecision={24:0.0}% excessMax={25:0.0}% blackScore={26:0.0} diffMin={27:0.0} diff={28:0.0} false={29:0.00}% noise={30:0.00}% bgWeak={31:0.00} bgRange={32:0.00} stripe={33:0.00} whiteClip={34:0.00}% patternStable={35} class={36} score={37:0.00} {38}",
                candidateRank, captureNumber, maxCaptureAttempts, patternUsable ? state.Attempts.ToString() : "retry", decisionSuccessTarget, candidateResult.Parameters, accepted, state.Successes, state.Attempts, state.UnstableCaptures, selectionReason,
                metrics.ReferenceShapeCount, 5, metrics.ReferenceShapeFixedDetectorCount, metrics.ReferenceShapeDynamicDetectorCount, metrics.ReferenceShapeConfirmedDetectorCount, metrics.DynamicCannyLowThreshold, metrics.DynamicCannyHighThreshold, metrics.DynamicCannyNoiseGradient, metrics.ReferenceShapeAreaScore, metrics.ReferenceShapeUniformityScore, metrics.ReferenceShapeScore, metrics.WeakestZoneRecallPercent, metrics.ReferenceShapePrecisionScore, metrics.ReferenceShapeWeakestPrecisionScore, metrics.ReferenceShapeWorstExcessAreaPercent, metrics.ReferenceShapeBlackScore, metrics.ReferenceShapeWeakestDiffScore, metrics.ReferenceShapeDiffScore, metrics.FalseChangePercent, metrics.ChangeNoisePercent, metrics.WeakestBackgroundMean, metrics.BackgroundRange, metrics.ProfileStripeScore, metrics.ClippedRoiPercent, patternStable, metrics.HardRejectReason, score, CalibrationQualitySummary(metrics)));
            if (!patternUsable && state.CaptureAttempts < maxCaptureAttempts)
            {
                UnityEngine.Debug.Log(string.Format("Projected marker validation rank={0}: unstable capture is not counted as a failed confirmation; recapturing the same candidate", candidateRank));
            }

            // The first capture keeps the plain base name. Later ones get a suffix, so capture 3
            // is saved as name_confirm_3.
            string annotationBaseName = captureNumber == 1
                ? imageBaseName
                : string.Format("{0}_confirm_{1}", imageBaseName, captureNumber);
            // The annotated difference image is saved only when debug writing is on and a
            // difference image exists. The absolute-difference save below is called on every
            // iteration.
            if (WriteDebugImages && captureDifferenceDebug != null)
            {
                SaveImageWithAnnotations(annotationBaseName, false, captureDifferenceDebug, BuildCalibrationDebugAnnotationsV2(candidateResult.Parameters, string.Format("rank={0}", candidateRank), score, 0, metrics, patternUsable ? string.Format("{0}; Bestaetigung {1}/{2}", selectionReason, state.Successes, state.Attempts) : selectionReason + "; instabile Aufnahme, gleicher Kandidat wird wiederholt"), true);
            }
            SaveCalibrationAbsDiffDebugImage(annotationBaseName, thresholdDifferenceDebug, candidateResult.Parameters, string.Format("rank={0}", candidateRank), score, 0, metrics, selectionReason);

            // All per-capture Mats are released before the continue below, so retried captures
            // also free them.
            validationBaseFrameA.release();
            validationBaseFrameB.release();
            validationBaseFrameC.release();
            validationReferenceFrame.release();
            captureDifferenceDebug?.release();
            thresholdDifferenceDebug?.release();

            // Unusable captures skip the early-stop check. Only the loop condition's capture limit
            // then ends the retries.
            if (!patternUsable)
            {
                continue;
            }
            // With 0 successes after 2 decisions, 1 decision remains and 0 + 1 < 2, so the loop
            // stops. With 2 successes it stops as confirmed.
            int remainingDecisionAttempts = decisionSuccessTarget - state.Attempts;
            if (state.Successes >= 2 || state.Successes + remainingDecisionAttempts < 2) break;
        }
        // state.Confirmed is only logged here; this method never sets it.
        UnityEngine.Debug.Log(string.Format("Projected marker validation rank={0} completed: {1} confirmed={2} successes={3}/{4} captures={5} unstableCaptures={6}", candidateRank, candidateResult.Parameters, state.Confirmed, state.Successes, state.Attempts, state.CaptureAttempts, state.UnstableCaptures));
    }

    /// <summary>
    /// Picks intrinsic camera settings by trying candidates in turn. For each one it counts the
    /// board's detected markers and measures image quality on the settled frame, keeping the
    /// highest score. Grabbing is paused and autofocus is turned off for the whole run. Grabbing is
    /// resumed only after the best candidate has been applied and settled, so a caller that stops
    /// this coroutine early leaves grabbing paused.
    /// </summary>
    public IEnumerator AutoTuneIntrinsicMatrixCameraParameters(GridBoard board, float timeoutSeconds)
    {
    int settlingMaximumFrames = Math.Max(CalibrationSettlingAbsoluteMaxFrames, imageProvider.Fps);
        List<CalibrationCameraParameters> candidates = buildCalibrationCameraParameterCandidates();
        // The current parameters are the fallback result. Any candidate scoring above -1 replaces
        // them.
        CalibrationCameraParameters bestParameters = GetCurrentCalibrationCameraParameters();
        double bestScore = -1;
        // The trial count is the smaller of the candidate count and four per timeout second, but
        // at least 1. For example, 20 candidates and 3 s give 12 trials, and 0 s gives 1. With at
        // least one candidate, no candidate is tried twice.
        int framesLeft = Math.Max(1, Math.Min(candidates.Count, (int)(timeoutSeconds * 4f))); // Try at most a few combinations so a failed run does not block startup forever.
        int candidateIndex = 0;
        Mat frameGray = new Mat();

        imageProvider.PauseGrabbing = true;
        // Calibration must see a stable image; turn camera autofocus off before the stability checks and intrinsic/extrinsic measurements.
        imageProvider.SetAutoFocus(false);
        UnityEngine.Debug.Log("Start intrinsic camera parameter tuning");
        UnityEngine.Debug.Log(string.Format("Intrinsic marker tuning starts from fixed parameters: {0}", CalibrationStartParameters));
        // The fixed start parameters are applied and settled once before the first candidate, so
        // every candidate starts from the same state.
        ApplyCalibrationCameraParameters(CalibrationStartParameters);
        IEnumerator initialSettling = WaitForCameraParameterSettling(frameGray, string.Format("initial intrinsic {0}", CalibrationStartParameters), 2, CalibrationSettlingMaxFrames);
        while (initialSettling.MoveNext())
        {
            yield return null;
        }

        while (framesLeft-- > 0)
        {
            // Candidates are taken in list order. Each is applied and settled before its frame is
            // examined.
            CalibrationCameraParameters candidate = candidates[candidateIndex];
            ApplyCalibrationCameraParameters(candidate);
            IEnumerator settling = WaitForCameraParameterSettling(frameGray, string.Format("intrinsic {0}", candidate), 2, CalibrationSettlingMaxFrames);
            while (settling.MoveNext())
            {
                yield return null;
            }

            // Detection reads frameGray, which only the settling wait receives between trials.
            // Corner refinement mode 1 is OpenCV's subpixel refinement.
            List<Mat> corners = new List<Mat>();
            MatOfInt ids = new MatOfInt();
            List<Mat> rejected = new List<Mat>();
            DetectorParameters detectorParameters = DetectorParameters.create();
            detectorParameters.cornerRefinementMethod = 1;
            detectorParameters.cornerRefinementMinAccuracy = 0.01;
            detectorParameters.cornerRefinementMaxIterations = 80;
            Aruco.detectMarkers(frameGray, board.dictionary, corners, ids, detectorParameters, rejected);
            // Board-aware refinement can recover rejected candidates that match the grid layout.
            // The marker count is then the row count of ids after refinement.
            Aruco.refineDetectedMarkers(frameGray, board, corners, ids, rejected);
            int detectedMarkerCount = ids.height();
            ImageQualityMetrics quality = GetImageQualityMetrics(frameGray);
            double score = ScoreIntrinsicMarkerCandidate(detectedMarkerCount, candidate, quality);
            UnityEngine.Debug.Log(string.Format("Intrinsic marker tuning: {0} markers={1} mean={2:0.00} contrast={3:0.00} clipped={4:0.00}% score={5:0.00}", candidate, detectedMarkerCount, quality.Mean, quality.Contrast, quality.ClippedPercent, score));

            // The comparison is strict, so on a tie the earlier candidate is kept.
            if (score > bestScore)
            {
                bestScore = score;
                bestParameters = candidate;
            }
            // The index wraps modulo the candidate count, but with the trial limit above it never
            // actually wraps.
            candidateIndex = (candidateIndex + 1) % candidates.Count;
        }

        // Deliberately do not measure external-parameter marker consistency while intrinsic camera settings are being
        // selected. That second score depends on depth, the projected marker scale, and the board pose. A camera can
        // reproduce a close enough pose with the wrong focus distance, so it must not be allowed to override the
        // measured intrinsic result.
        ApplyCalibrationCameraParameters(bestParameters);
        // The winner is applied again and settled, because the last candidate tried is usually not
        // the best one.
        IEnumerator bestSettling = WaitForCameraParameterSettling(frameGray, string.Format("selected intrinsic {0}", bestParameters), 2, CalibrationSettlingMaxFrames);
        while (bestSettling.MoveNext())
        {
            yield return null;
        }
        UnityEngine.Debug.Log(string.Format("Selected intrinsic camera parameters: {0} score={1:0.00}", bestParameters, bestScore));
        imageProvider.PauseGrabbing = false;
    }

    /// <summary>
    /// Convenience overload without a clean base frame. It discards the difference debug image that
    /// the full overload may return.
    /// </summary>
    private bool FindArUcoMarkers(Mat frame, out List<Mat> corners, out Mat ids, bool geometryAcquisition = false)
    {
        Mat ignored;
        bool found = FindArUcoMarkers(frame, out corners, out ids, null, null, out ignored, geometryAcquisition);
        ignored?.release();
        return found;
    }
    /// <summary>
    /// Finds the projected markers in a grayscale frame and returns their corners and IDs, ordered
    /// as in ProjectedArUcoMarkerIds. Detections are collected per expected ID from several image
    /// variants. Missing IDs are then searched for, first in the clean-base difference, then by the
    /// general recovery. In geometry mode the corners are also subpixel-refined. The result is true
    /// only when IsExpectedProjectedMarkerSet accepts the final IDs.
    /// </summary>
    private bool FindArUcoMarkers(Mat frame, out List<Mat> corners, out Mat ids, Mat cleanBaseFrame, Mat baseTemporalNoise, out Mat differenceDebug, bool geometryAcquisition = false)
    {
        // The 4x4, 50-marker dictionary and subpixel refinement settings are created on every
        // call.
        Dictionary arucoDict = Dictionary.get(Aruco.DICT_4X4_50);
        DetectorParameters arucoDetectorParameters = DetectorParameters.create();
        arucoDetectorParameters.cornerRefinementMethod = 1;
        arucoDetectorParameters.cornerRefinementMinAccuracy = 0.01;
        arucoDetectorParameters.cornerRefinementMaxIterations = 80;
        corners = null;
        ids = null;
        differenceDebug = null;
        Dictionary<int, ProjectedArucoDetection> detectionsById = new Dictionary<int, ProjectedArucoDetection>();
        HashSet<int> unexpectedIds = new HashSet<int>();
        HashSet<int> distinctDetectedIds = new HashSet<int>();
        // A clean base frame is used only if it is present, not empty and the same size as the
        // frame. Otherwise difference recovery is skipped.
        bool hasCleanBaseFrame = cleanBaseFrame != null
            && !cleanBaseFrame.empty()
            && cleanBaseFrame.rows() == frame.rows()
            && cleanBaseFrame.cols() == frame.cols();
        // The faster variant set is used when a clean base exists or during geometry acquisition.
        List<Mat> detectionFrames = hasCleanBaseFrame || geometryAcquisition
            ? BuildFastArucoDetectionVariants(frame)
            : BuildArUcoDetectionVariants(frame);
        int fastVariantsRun = 0;
        foreach (Mat detectionFrame in detectionFrames)
        {
            // Outside geometry acquisition, a larger detection of the same ID replaces a smaller
            // one. In geometry mode the first detection of each ID is kept.
            CollectProjectedArucoDetections(detectionFrame, frame.size(), arucoDict, arucoDetectorParameters, detectionsById, unexpectedIds, distinctDetectedIds, 0, 0, 1, 1, -1, !geometryAcquisition);
            fastVariantsRun++;
            // During geometry acquisition, stop as soon as every expected marker ID has been found.
            if (geometryAcquisition && detectionsById.Count == ProjectedArUcoMarkerIds.Length)
            {
                break;
            }
        }
        // Every variant except the first is released here.
        for (int detectionFrameIndex = 1; detectionFrameIndex < detectionFrames.Count; detectionFrameIndex++)
            detectionFrames[detectionFrameIndex].release();

        if (hasCleanBaseFrame)
        {
            TryRecoverMissingProjectedArucoMarkersFromDifference(frame, cleanBaseFrame, baseTemporalNoise, arucoDict, arucoDetectorParameters, detectionsById, unexpectedIds, distinctDetectedIds, out differenceDebug);
        }
        // General recovery runs only while some expected ID is still missing, including after
        // difference recovery.
        if (detectionsById.Count < ProjectedArUcoMarkerIds.Length)
        {
            TryRecoverMissingProjectedArucoMarkers(frame, arucoDict, arucoDetectorParameters, detectionsById, unexpectedIds, distinctDetectedIds);
        }

        if (geometryAcquisition)
        {
            // Refinement works on the original grayscale frame and changes each detection's corner
            // Mat in place.
            foreach (ProjectedArucoDetection geometricDetection in detectionsById.Values)
            {
                RefineProjectedArucoCorners(frame, geometricDetection);
            }
            UnityEngine.Debug.Log(string.Format("ArUco field acquisition: fastVariants={0}/4 markers={1}/{2}; recovery only for missing IDs; corners refined on original grayscale", fastVariantsRun, detectionsById.Count, ProjectedArUcoMarkerIds.Length));
        }

        // The output list holds the detections' own corner Mats, not copies. Its order follows
        // ProjectedArUcoMarkerIds, whatever order the detections were found in.
        corners = new List<Mat>();
        List<int> detectedIds = new List<int>();
        List<string> cornerSources = new List<string>();
        bool recoveredAnyCorners = false;
        foreach (int expectedId in ProjectedArUcoMarkerIds)
        {
            ProjectedArucoDetection detection;
            if (detectionsById.TryGetValue(expectedId, out detection))
            {
                corners.Add(detection.Corners);
                detectedIds.Add(expectedId);
                cornerSources.Add(string.Format("id={0}:{1}", expectedId, detection.IsGeometricallyRecovered ? "geometrically-recovered" : "decoded"));
                recoveredAnyCorners |= detection.IsGeometricallyRecovered;
            }
        }
        if (recoveredAnyCorners) UnityEngine.Debug.Log("Projected ArUco corner sources: " + String.Join(" ", cornerSources));

        // ids is a MatOfInt when any marker was found, and an empty Mat otherwise.
        if (detectedIds.Count > 0)
        {
            MatOfInt idsMat = new MatOfInt();
            idsMat.fromList(detectedIds);
            ids = idsMat;
        }
        else
        {
            ids = new Mat();
        }

        // The summary gets the expected IDs found, every distinct ID seen in any variant, and the
        // number of unexpected IDs.
        UpdateLastArucoDetectionSummary(detectedIds, distinctDetectedIds, unexpectedIds.Count);
        return IsExpectedProjectedMarkerSet(ids);
    }

    /// <summary>
    /// Detects markers in one image, maps their corners back to full-frame coordinates and merges
    /// them into expectedDetections. All decoded IDs go into distinctDetectedIds. IDs outside the
    /// expected set go into unexpectedIds and are dropped. When requiredMarkerId is 0 or more,
    /// every other ID is ignored.
    /// </summary>
    private void CollectProjectedArucoDetections(Mat image, OpenCVForUnity.CoreModule.Size originalFrameSize, Dictionary arucoDict, DetectorParameters detectorParameters, Dictionary<int, ProjectedArucoDetection> expectedDetections, HashSet<int> unexpectedIds, HashSet<int> distinctDetectedIds, double offsetX, double offsetY, double scaleX = 1.0, double scaleY = 1.0, int requiredMarkerId = -1, bool replaceExisting = true)
    {
        List<Mat> markerCorners = new List<Mat>();
        Mat markerIds = new Mat();
        Aruco.detectMarkers(image, arucoDict, markerCorners, markerIds, detectorParameters);

        List<int> detectedIds = new List<int>();
        if (markerIds != null && markerIds.total() > 0L)
        {
            Converters.Mat_to_vector_int(markerIds, detectedIds);
        }

        // The loop runs only over indexes present in both the ID list and the corner list.
        for (int detectedIndex = 0; detectedIndex < detectedIds.Count && detectedIndex < markerCorners.Count; detectedIndex++)
        {
            int detectedMarkerId = detectedIds[detectedIndex];
            distinctDetectedIds.Add(detectedMarkerId);
            Mat correctedCorners = ShiftArucoCorners(markerCorners[detectedIndex], offsetX, offsetY, scaleX, scaleY);
            if (!IsExpectedProjectedMarkerId(detectedMarkerId))
            {
                unexpectedIds.Add(detectedMarkerId);
                correctedCorners.release();
                continue;
            }
            if (requiredMarkerId >= 0 && detectedMarkerId != requiredMarkerId)
            {
                correctedCorners.release();
                continue;
            }

            // The area percent is measured against the full frame size, so crops and enlarged
            // images are compared on the same scale.
            OpenCVForUnity.CoreModule.Size candidateFrameSize = originalFrameSize;
            List<Mat> candidateCorners = new List<Mat> { correctedCorners };
            // Full projected-marker size, not the area of the sparse four-corner evidence detected inside the ROI.
            double currentCornerPercent = CalculateArUcoMarkerAreaPercent(candidateFrameSize, candidateCorners);
            ProjectedArucoDetection existingDetection;
            // On a tie the existing detection wins. For example, an existing 1.2 % detection is
            // replaced by a new 1.5 % one when replaceExisting is true, and never when it is
            // false.
            if (expectedDetections.TryGetValue(detectedMarkerId, out existingDetection) && (!replaceExisting || existingDetection.AreaPercent >= currentCornerPercent))
            {
                correctedCorners.release();
                continue;
            }

            // The dictionary owns each stored corner Mat, so the one being replaced is released
            // first.
            if (expectedDetections.ContainsKey(detectedMarkerId))
            {
                expectedDetections[detectedMarkerId].Corners.release();
            }
            expectedDetections[detectedMarkerId] = new ProjectedArucoDetection
            {
                MarkerId = detectedMarkerId,
                Corners = correctedCorners,
                AreaPercent = currentCornerPercent,
                IsGeometricallyRecovered = false
            };
        }

        // The detector's own corner Mats can be released, because kept corners are the copies
        // returned by ShiftArucoCorners.
        ReleaseMatList(markerCorners);
        markerIds.release();
    }

    /// <summary>
    /// Refines the four corners with cornerSubPix and writes them back into the detection only if
    /// all four pass. Any failed check returns and leaves the old corners unchanged.
    /// </summary>
    private static void RefineProjectedArucoCorners(Mat gray, ProjectedArucoDetection detection)
    {
        List<Point> previousCorners = GetMarkerCornerPoints(detection.Corners);
        if (previousCorners.Count != 4) return;
        double shortestCornerDistance = double.MaxValue;
        for (int cornerIndex = 0; cornerIndex < previousCorners.Count; cornerIndex++)
        {
            shortestCornerDistance = Math.Min(shortestCornerDistance, Distance(previousCorners[cornerIndex], previousCorners[(cornerIndex + 1) % 4]));
        }
        // The search radius is the shortest side divided by 8, clamped to 2 to 5 pixels. A 30 px
        // side gives 3, a 12 px side gives 2 and an 80 px side gives 5.
        int refinementRadius = Math.Max(2, Math.Min(5, (int)(shortestCornerDistance / 8.0)));
        foreach (Point point in previousCorners)
        {
            // If any corner lies within the radius of the image border, no refinement is done, so
            // the cornerSubPix window always stays inside the image.
            if (point.x < refinementRadius || point.y < refinementRadius || point.x >= gray.cols() - refinementRadius || point.y >= gray.rows() - refinementRadius)
            {
                return;
            }
        }

        MatOfPoint2f cornerMat = new MatOfPoint2f();
        try
        {
            cornerMat.fromList(previousCorners);
            // The window half-size equals the radius, with no dead zone in the middle. Iteration
            // stops after 40 steps or once a step moves less than 0.01.
            Imgproc.cornerSubPix(gray, cornerMat, new OpenCVForUnity.CoreModule.Size(refinementRadius, refinementRadius), new OpenCVForUnity.CoreModule.Size(-1, -1), new OpenCVForUnity.CoreModule.TermCriteria(OpenCVForUnity.CoreModule.TermCriteria.COUNT | OpenCVForUnity.CoreModule.TermCriteria.EPS, 40, 0.01));
            List<Point> refinedCorners = cornerMat.toList();
            for (int index = 0; index < refinedCorners.Count; index++)
            {
                // Nothing inside this window should jump more than its own support radius. Rejecting that case avoids
                // replacing a plausible ArUco cell with an adjacent high-contrast cell in textured images.
                if (double.IsNaN(refinedCorners[index].x) || double.IsNaN(refinedCorners[index].y) || Distance(previousCorners[index], refinedCorners[index]) > refinementRadius)
                {
                    return;
                }
            }
            // The result is copied into the existing corner Mat, so lists that already hold that
            // Mat, such as the output corner list, see the refined values.
            using (Mat correctedCorners = BuildArucoCornerMatrix(refinedCorners))
                correctedCorners.copyTo(detection.Corners);
        }
        finally
        {
            // The point Mat is disposed on every return path, including the early returns inside
            // the try block.
            cornerMat?.Dispose();
        }
    }

    // Maps corners detected in a cropped or scaled image back to full-frame coordinates; an identity mapping returns a plain copy.
    private OpenCVForUnity.CoreModule.Mat ShiftArucoCorners(OpenCVForUnity.CoreModule.Mat sourceCorners, double offsetX, double offsetY, double scaleX = 1.0, double scaleY = 1.0)
    {
        OpenCVForUnity.CoreModule.Mat shiftedCorners = sourceCorners.clone();
        // Scales are clamped to at least 0.0001, so the division below never divides by zero.
        scaleX = Math.Max(0.0001, scaleX);
        scaleY = Math.Max(0.0001, scaleY);
        // Offsets and scales within 0.001 of the identity count as the identity, and the copy is
        // returned unchanged.
        if (Math.Abs(offsetX) < 0.001 && Math.Abs(offsetY) < 0.001 && Math.Abs(scaleX - 1.0) < 0.001 && Math.Abs(scaleY - 1.0) < 0.001)
            return shiftedCorners;
        for (int row = 0; row < shiftedCorners.rows(); row++)
        {
            for (int col = 0; col < shiftedCorners.cols(); col++)
            {
                double[] point = shiftedCorners.get(row, col);
                if (point != null && point.Length >= 2)
                {
                    // A corner found at x = 50 in a crop at x = 100 that was enlarged 2 times maps
                    // to 50 / 2 + 100 = 125.
                    point[0] = point[0] / scaleX + offsetX;
                    point[1] = point[1] / scaleY + offsetY;
                    shiftedCorners.put(row, col, point);
                }
            }
        }

        return shiftedCorners;
    }

    /// <summary>
    /// Recovers expected IDs that are still missing by locating changed regions in the absolute
    /// difference between the clean base and the marker frame. For each such region, the original
    /// grayscale crop is decoded, and if that fails, geometric recovery is tried. Returns true if
    /// any ID was added. differenceDebug is always created and belongs to the caller.
    /// </summary>
    private bool TryRecoverMissingProjectedArucoMarkersFromDifference(
        OpenCVForUnity.CoreModule.Mat markerFrame,
        OpenCVForUnity.CoreModule.Mat cleanBaseFrame,
        OpenCVForUnity.CoreModule.Mat baseTemporalNoise,
        Dictionary arucoDict,
        DetectorParameters detectorParameters,
        Dictionary<int, ProjectedArucoDetection> expectedDetections,
        HashSet<int> unexpectedIds,
        HashSet<int> distinctDetectedIds,
        out OpenCVForUnity.CoreModule.Mat differenceDebug)
    {
        Mat difference = new Mat();
        Core.absdiff(cleanBaseFrame, markerFrame, difference);
        // The mask covers the whole frame, so the dynamic Canny thresholds are derived from noise
        // across the entire image.
        Mat singleMarkerMask = new Mat(markerFrame.size(), CvType.CV_8UC1, new Scalar(255));
        // Missing or wrongly sized base noise is replaced by an all-zero image. temporaryBaseNoise
        // records that this method created it, so only that copy is released at the end.
        Mat effectiveBaseTemporalNoise = baseTemporalNoise != null && !baseTemporalNoise.empty() && baseTemporalNoise.rows() == markerFrame.rows() && baseTemporalNoise.cols() == markerFrame.cols() ? baseTemporalNoise : Mat.zeros(markerFrame.size(), CvType.CV_8UC1);
        bool temporaryBaseNoise = effectiveBaseTemporalNoise != baseTemporalNoise;
        CalibrationCannySettings dynamicCanny = BuildCalibrationDynamicCannySettings(effectiveBaseTemporalNoise, singleMarkerMask);
        Mat fixedChangeEdges = new Mat();
        Mat dynamicChangeEdges = new Mat();
        Mat fixedArucoEdges = new Mat();
        Mat differenceArucoEdges = new Mat();
        // The three edge maps differ only in their thresholds. Their union is the edge input for
        // region search, so a region found by any one of them counts.
        Imgproc.Canny(difference, fixedChangeEdges, CannyThresholdA, CannyThresholdB, CannyApertureSize, CannyUseL2Gradient);
        Imgproc.Canny(difference, dynamicChangeEdges, dynamicCanny.Low, dynamicCanny.High, CannyApertureSize, CannyUseL2Gradient);
        Imgproc.Canny(difference, fixedArucoEdges, ArucoRecoveryCannyThresholdA, ArucoRecoveryCannyThresholdB, CannyApertureSize, CannyUseL2Gradient);
        Core.bitwise_or(fixedChangeEdges, dynamicChangeEdges, differenceArucoEdges);
        Core.bitwise_or(differenceArucoEdges, fixedArucoEdges, differenceArucoEdges);

        // The debug image is the difference in RGB. Later setTo calls overwrite earlier ones where
        // edges overlap, so magenta recovery edges cover yellow dynamic edges, which cover red
        // fixed ones.
        differenceDebug = new Mat();
        Imgproc.cvtColor(difference, differenceDebug, Imgproc.COLOR_GRAY2RGB);
        // Mark fixed, dynamic and recovery Canny edges in distinct colours.
        differenceDebug.setTo(new Scalar(255, 0, 0), fixedChangeEdges);
        differenceDebug.setTo(new Scalar(255, 255, 0), dynamicChangeEdges);
        differenceDebug.setTo(new Scalar(255, 0, 255), fixedArucoEdges);
        bool recoveredAny = false;
        foreach (int expectedId in ProjectedArUcoMarkerIds)
        {
            if (!expectedDetections.ContainsKey(expectedId))
            {
                // The search is limited to this ID's expected rectangle, and IDs already detected
                // are skipped.
                OpenCVForUnity.CoreModule.Rect searchRect = GetProjectedMarkerSearchRect(markerFrame, expectedId);
                Rect changedRect;
                OpenCVForUnity.CoreModule.Mat recoveredCorners;
                if (TryFindChangedArucoRegion(difference, differenceArucoEdges, searchRect, expectedId, out changedRect, out recoveredCorners))
                {
                    Imgproc.rectangle(differenceDebug, new OpenCVForUnity.CoreModule.Point(changedRect.x, changedRect.y), new OpenCVForUnity.CoreModule.Point(changedRect.x + changedRect.width, changedRect.y + changedRect.height), new Scalar(0, 255, 0), 1);
                    // The crop is cloned from the original frame, not from the difference, so it
                    // is independent of the frame's memory.
                    Mat roiFrame = markerFrame.submat(changedRect);
                    Mat roiFrameGray = roiFrame.clone();
                    roiFrame.release();

                    // The changed region only constrains the search: the original grayscale crop and its focused variants
                    // are run through the detector, first at native size and then enlarged.
                    List<Mat> focusedVariants = BuildFocusedArucoRecoveryVariants(roiFrameGray);
                    roiFrameGray.release();
                    foreach (Mat focusedVariant in focusedVariants)
                    {
                        // requiredMarkerId restricts this pass to the ID being recovered. Other
                        // IDs in the crop are still recorded as seen.
                        CollectProjectedArucoDetections(focusedVariant, markerFrame.size(), arucoDict, detectorParameters, expectedDetections, unexpectedIds, distinctDetectedIds, changedRect.x, changedRect.y, 1, 1, expectedId, true);
                        if (expectedDetections.ContainsKey(expectedId))
                        {
                            recoveredAny = true;
                            break;
                        }
                        // Each variant is also tried enlarged, 3 times when either side is under
                        // 90 px and 2 times otherwise. A 70x120 crop becomes 210x360, and corners
                        // are mapped back by dividing by 3 and adding the crop offset.
                        double focusedVariantScale = focusedVariant.width() < 90 || focusedVariant.height() < 90 ? 3.0 : 2.0;
                        Mat enlargedFocusedVariant = new Mat();
                        Imgproc.resize(focusedVariant, enlargedFocusedVariant, new OpenCVForUnity.CoreModule.Size(), focusedVariantScale, focusedVariantScale, Imgproc.INTER_CUBIC);
                        CollectProjectedArucoDetections(enlargedFocusedVariant, markerFrame.size(), arucoDict, detectorParameters, expectedDetections, unexpectedIds, distinctDetectedIds, changedRect.x, changedRect.y, focusedVariantScale, focusedVariantScale, expectedId, true);
                        enlargedFocusedVariant.release();
                        if (expectedDetections.ContainsKey(expectedId))
                        {
                            recoveredAny = true;
                            break;
                        }
                    }
                    foreach (Mat focusedVariant in focusedVariants)
                    {
                        focusedVariant.release();
                    }
                    // The geometric fallback runs only if decoding failed. In both other outcomes
                    // recoveredCorners is released here; when the fallback accepts it, it is not
                    // released here.
                    if (!expectedDetections.ContainsKey(expectedId) && TryAcceptGeometricProjectedArucoRecovery(expectedId, recoveredCorners, markerFrame.size(), expectedDetections, differenceDebug))
                    {
                        recoveredAny = true;
                    }
                    else if (!expectedDetections.ContainsKey(expectedId))
                    {
                        if (recoveredCorners != null) recoveredCorners.release();
                    }
                    else
                    {
                        if (recoveredCorners != null) recoveredCorners.release();
                    }

                    if (expectedDetections.ContainsKey(expectedId))
                    {
                        UnityEngine.Debug.Log(string.Format("Projected ArUco recovered missing id={0} from clean-base ABS diff localization; fixedCanny={1}/{2} recoveryCanny={3}/{4} dynamicCanny={5}/{6} N={7:0.0}", expectedId, CannyThresholdA, CannyThresholdB, ArucoRecoveryCannyThresholdA, ArucoRecoveryCannyThresholdB, dynamicCanny.Low, dynamicCanny.High, dynamicCanny.NoiseGradient));
                    }
                }
            }
        }

        // Every local Mat is released, but the caller's base noise is left alone and
        // differenceDebug is kept for the caller.
        difference.release();
        singleMarkerMask.release();
        if (temporaryBaseNoise) effectiveBaseTemporalNoise.release();
        fixedChangeEdges.release();
        dynamicChangeEdges.release();
        fixedArucoEdges.release();
        differenceArucoEdges.release();
        return recoveredAny;
    }
}
