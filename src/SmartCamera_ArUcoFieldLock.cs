/*
 * Searches camera exposure, gain and brightness control candidates for a setting under which the
 * four projected ArUco field markers can be found, then locks a shooting-field scoring mask from
 * them. The coroutine LockProjectedFieldFromArucoMarkers drives the search. For each candidate it
 * applies the controls and reads them back, builds a clean reference and a noise image from three
 * unmarked projector frames, then switches to the Base pattern. It detects markers against that
 * reference and feeds the corners both to a single-frame lock and to a cross-candidate
 * accumulator. EvaluateArUcoFieldCandidate scores each attempt and CompareArUcoFieldCandidates
 * ranks them, so the best one is logged and imaged when nothing locks; the result is written into
 * the shared ArUcoFieldSearchState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OpenCVForUnity.ArucoModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ObjdetectModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnity.UtilsModule;
using UnityEngine;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Coroutine: the caller must keep advancing it, because it yields between captures. frameGray
    /// is read as the current frame after each settling wait and is overwritten in place during
    /// retries. On exit, state.Succeeded tells whether LockedParameters and LockedScoringMask
    /// describe a lock.
    /// </summary>
    private IEnumerator LockProjectedFieldFromArucoMarkers(CalibrationCameraParameters currentParameters, Mat frameGray,
        Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern,
        ArUcoFieldSearchState state)
    {
        // The state is reset first, so a failed search ends with Succeeded false and a null mask
        // whatever the object held before.
        state.Succeeded = false;
        state.LockedScoringMask = null;
        // The ArUco stage is an independent field locator. Never inherit its optional prepare-phase controls and
        // never copy its selected controls into the default E/G/B authority.
        state.LockedParameters = CalibrationStartParameters;

        // The list is mutable and the for loop re-reads Count, so the gain rescue entries appended
        // further down are visited by this same loop.
        var candidates = BuildArUcoFieldSearchCandidates(currentParameters);
        var accumulatedCorners = new Dictionary<int, List<ArUcoCornerObservation>>();
        // Holds keys of the controls as read back, so two requests that the camera maps to the
        // same actual state are measured only once.
        var evaluatedActualControls = new HashSet<string>();
        // A clone of the most recent detection frame, kept only to draw the accumulated-field
        // debug image. Each attempt releases the old clone before storing a new one.
        Mat lastAccumulationFrame = null;
        Debug.Log($"Start projected ArUco field acquisition: candidates={candidates.Count} current={currentParameters} fixed={CalibrationStartParameters}");

        ArUcoFieldCandidateResult bestResult = default;
        bool hasBest = false;

        for (var i = 0; i < candidates.Count; i++)
        {
            var requested = candidates[i];
            var candidate = requested;

            // Apply and read back. Some UVC properties ignore the first set() while auto-exposure is engaged;
            // reporting requested vs actual makes that visible without mutating later E/G/B controls.
            ApplyCalibrationCameraParameters(candidate);
            // Deduplication and any lock use the read-back values, so LockedParameters reports the
            // state the camera actually runs at.
            candidate = GetAppliedCalibrationCameraParameters(candidate);
            if (!SameCalibrationParameters(requested, candidate))
            {
                Debug.Log($"Projected ArUco field {i:D3}: requested controls {requested} read back as {candidate}");
            }

            // HashSet.Add returns false when the key is already present, which marks a duplicate
            // actual control state.
            if (!evaluatedActualControls.Add(CalibrationCandidateKey(candidate)))
            {
                Debug.Log($"Projected ArUco field {i:D3}: actual controls {candidate} were already evaluated; duplicate skipped");
                continue;
            }

            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.CleanBase);
            // Send one full-resolution black base frame before the NEXT capture. WaitForCalibrationProjectionShot
            // returns immediately after Overlay.UpdateRender, so waiting here guarantees the clean reference is
            // actually the Base pattern rather than the neutral mid-gray prepare frame.
            for (var basePatternFrame = 0; basePatternFrame < 2; basePatternFrame++)
                yield return null;
            // After settling, frame A is cloned from frameGray. Frames B and C are fetched
            // straight from the provider one yield apart and converted from BGR to gray.
            var cleanBaseSettling = WaitForCameraParameterSettling(frameGray, $"field aruco clean base {candidate}", 2, CalibrationSettlingMaxFrames);
            while (cleanBaseSettling.MoveNext()) yield return null;
            var cleanBaseA = frameGray.clone();
            yield return null;
            var cleanBaseB = new Mat();
            Imgproc.cvtColor(imageProvider.getImage(0), cleanBaseB, Imgproc.COLOR_BGR2GRAY);
            // Capture a third Base frame immediately before switching to markers. Without this, only one
            // inter-base interval was estimated and the Base-to-marker transition supplied all required noise.
            yield return null;
            var cleanBaseC = new Mat();
            Imgproc.cvtColor(imageProvider.getImage(0), cleanBaseC, Imgproc.COLOR_BGR2GRAY);
            var cleanBaseFrames = new List<Mat> { cleanBaseA, cleanBaseB, cleanBaseC };
            // The per-pixel median of three frames suppresses one odd frame. The noise image is
            // the per-pixel max of the two consecutive differences: pixel values 20, 26, 22 give
            // diffs 6 and 4, so noise 6 and median 22.
            var cleanBaseFrame = BuildTemporalMedianImpactImage(cleanBaseFrames);
            var absDiffBaseA = new Mat();
            var absDiffBaseB = new Mat();
            var baseTemporalNoise = new Mat();
            Core.absdiff(cleanBaseA, cleanBaseB, absDiffBaseA);
            Core.absdiff(cleanBaseB, cleanBaseC, absDiffBaseB);
            Core.max(absDiffBaseA, absDiffBaseB, baseTemporalNoise);
            // Only the inputs are released here. cleanBaseFrame and baseTemporalNoise live until
            // this candidate ends and are released on every exit path below.
            cleanBaseA.release();
            cleanBaseB.release();
            cleanBaseC.release();
            absDiffBaseA.release();
            absDiffBaseB.release();

            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.Base);
            // Waits, measured against the clean reference, for the switch to the Base pattern to
            // reach frameGray before any detection runs.
            var markerPatternSettling = WaitForProjectedPatternSettling(
                cleanBaseFrame,
                frameGray,
                $"field aruco markers {candidate}",
                2,
                9,
                0.01);
            while (markerPatternSettling.MoveNext()) yield return null;

            // The field search evaluated arbitrary E/G/B controls. Ambient camera acceleration in the
            // first capture after each new control block can make its padded threshold mask erase the
            // corner marker IDs even though every SET is read back as requested. A handful of failures
            // on only the first field candidate are therefore not a legitimate reason to advance/stop.
            var temporalAttempts = candidates.Count == 1 ? 3 : 1;
            // Holds the metrics of the last attempt, not the best one, for the dark-frame rescue
            // check after the attempt loop.
            ArUcoFieldCandidateResult latestCandidateResult = default;
            for (var basePatternFrame = 0; basePatternFrame < temporalAttempts; basePatternFrame++)
            {
                // Only retries wait. The first attempt uses the frame left in frameGray by the
                // pattern settling.
                if (basePatternFrame > 0)
                {
                    // Look for IDs 1/3/5/7 only a few video frames apart. Never let camera/projector
                    // acceleration accumulate for 5 seconds before the enclosing calibration retry.
                    for (var retryFrame = 0; retryFrame < 2; retryFrame++)
                    {
                        yield return null;
                        // frameGray is refreshed on each of the two frames, so the retry detects
                        // on the newer of them.
                        Imgproc.cvtColor(imageProvider.getImage(0), frameGray, Imgproc.COLOR_BGR2GRAY);
                    }
                }

                // The clean reference and noise image are passed so detection works on the change
                // from the unmarked projection. The returned difference image is used for debug
                // output and released below.
                var foundMarkers = FindArUcoMarkers(frameGray, out var corners, out var ids, cleanBaseFrame, baseTemporalNoise, out var difference, false);
                // The stride of 3 equals the largest attempt count, so indices never collide
                // across candidates: candidate 2, retry 3 gives 2*3+2 = 8.
                var frameIndex = i * 3 + basePatternFrame;
                // Every attempt is accumulated even when it locks nothing, so corners seen under
                // different controls can later combine into one field.
                AccumulateProjectedArucoCorners(accumulatedCorners, corners, ids, candidate, frameIndex, frameGray.size());
                lastAccumulationFrame?.release();
                // A clone is needed because frameGray is overwritten by the next retry or settling
                // wait.
                lastAccumulationFrame = frameGray.clone();

                var stageName = basePatternFrame == 0
                    ? $"field {i:D3}"
                    : $"field {i:D3} temporal retry {basePatternFrame + 1}/{temporalAttempts}";
                var candidateResult = EvaluateArUcoFieldCandidate(candidate, frameGray, corners, ids, stageName);
                latestCandidateResult = candidateResult;
                Debug.Log(
                    $"Projected ArUco field {i:D3} frame={basePatternFrame + 1}/{temporalAttempts}: {candidateResult.Parameters} " +
                    $"expectedMarkers={candidateResult.ExpectedMarkerCount}/4 rawMarkers={candidateResult.DetectedMarkerCount} seen={candidateResult.SeenIds} missing={candidateResult.MissingIds} unexpected={candidateResult.UnexpectedIds} " +
                    $"area={candidateResult.MarkerAreaPercent:0.000}% " +
                    $"mean={candidateResult.FrameMean:0.0} contrast={candidateResult.FrameContrast:0.0} " +
                    $"detail={candidateResult.DetailScore:0.0} quality={candidateResult.QualityScore:0.0} " +
                    $"clip={candidateResult.ClippedPercent:0.00}% solid={IsSolidArUcoFieldCandidate(candidateResult)} score={candidateResult.Score:0.00}");

                if (WriteDebugImages)
                {
                    var imageName = basePatternFrame == 0
                        ? $"calibration_01_field_candidate_{i:D3}"
                        : $"calibration_01_field_candidate_{i:D3}_retry_{basePatternFrame + 1}";
                    SaveImage(imageName + "_00_base", false, cleanBaseFrame);
                    SaveArUcoFieldDebugImage(imageName + "_01_detection", frameGray, corners, ids, candidateResult, false);
                    if (difference != null && !difference.empty())
                    {
                        SaveImageWithAnnotations(imageName + "_02_AbsDiff", false, difference, new List<DebugTextAnnotation>
                        {
                            // Blue is the operating Canny threshold A. Cyan is the equalized image actually
                            // returned to ArUco tier 3. Magenta is the separately chosen edge-preserving tier 4.
                            DebugText($"Blau=Canny {CannyThresholdA}/{CannyThresholdB}  Cyan=dynamisch  Magenta=lokal {ArucoRecoveryCannyThresholdA}/{ArucoRecoveryCannyThresholdB}", 20, 28, 0.52),
                            DebugText("Gruen=Suchbereich  Rot=geometrisch ergaenzter ArUco  Gelb=verwendete Aussenecke", 20, 52, 0.52)
                        });
                    }
                }

                // A positive compare means the left result ranks higher. On a tie the earlier
                // result stays best.
                if (!hasBest || CompareArUcoFieldCandidates(candidateResult, bestResult) > 0)
                {
                    bestResult = candidateResult;
                    hasBest = true;
                }

                // The first attempt whose own markers yield a lock wins outright; image quality
                // and score play no part in the choice.
                if (foundMarkers && TryLockProjectedAreaFromMarkers(frameGray.size(), corners, ids, out var fullFieldScoringMask))
                {
                    state.Succeeded = true;
                    state.LockedParameters = candidate;
                    state.LockedScoringMask = fullFieldScoringMask;
                    if (WriteDebugImages)
                    {
                        SaveArUcoFieldDebugImage("calibration_02_field_selected", frameGray, corners, ids, candidateResult, true);
                    }
                    Debug.Log($"Projected ArUco field locked using first complete 4/4 candidate {candidate}; image quality is debug-only for field acquisition");
                    GaltedorLog.Essential($"Projected ArUco field locked: method=single-frame markers=4/4");
                    // Everything owned by this candidate is released here, because yield break
                    // skips the cleanup after the attempt loop.
                    ReleaseMatList(corners);
                    ids?.release();
                    difference?.release();
                    // cleanBaseFrame/baseTemporalNoise were created before this searched control candidate. Release
                    // once and leave the candidate loop instead of reaching the end-of-candidate cleanup below.
                    cleanBaseFrame.release();
                    baseTemporalNoise.release();
                    lastAccumulationFrame?.release();
                    yield break;
                }

                ReleaseMatList(corners);
                ids?.release();
                difference?.release();

                // After a single-frame miss, a lock is tried from corners gathered over all
                // attempts so far, including earlier candidates. LockedParameters then names the
                // current candidate even though corners may come from others, which the Sources
                // list shows.
                if (TryLockProjectedAreaFromAccumulatedCorners(
                        frameGray.size(),
                        accumulatedCorners,
                        out var accumulatedScoringMask,
                        out var accumulatedPoints,
                        out var accumulatedSources))
                {
                    state.Succeeded = true;
                    state.LockedParameters = candidate;
                    state.LockedScoringMask = accumulatedScoringMask;
                    Debug.Log($"Projected ArUco field locked from temporal accumulation at {candidate}. Sources: {string.Join(" | ", accumulatedSources)}");
                    GaltedorLog.Essential($"Projected ArUco field locked: method=temporal-accumulation markers=4/4");
                    if (WriteDebugImages && lastAccumulationFrame != null)
                    {
                        SaveAccumulatedArUcoFieldDebugImage(lastAccumulationFrame, accumulatedPoints, accumulatedSources);
                    }
                    cleanBaseFrame.release();
                    baseTemporalNoise.release();
                    lastAccumulationFrame?.release();
                    yield break;
                }
            }

            // Each candidate builds its own clean reference and noise image, so both are released
            // before moving on.
            cleanBaseFrame.release();
            baseTemporalNoise.release();

            // The rescue runs only after the first and only candidate, with gain supported and the
            // last attempt dark but mostly unclipped. For example, mean 70 with 2% clipped adds
            // gains 50 and 100 at the same exposure and brightness.
            if (i == 0 && candidates.Count == 1 &&
                !imageProvider.IsCameraPropertyUnsupported("gain") &&
                latestCandidateResult.FrameMean < 90.0 &&
                latestCandidateResult.ClippedPercent < 10.0)
            {
                foreach (var rescueGain in new[] { 50, 100 })
                {
                    // Normalizing first makes the key match what the camera can represent. A later
                    // read-back that still differs is caught by the duplicate check in the loop.
                    var rescueParameters = NormalizeCalibrationParametersForCameraCapabilities(new CalibrationCameraParameters(
                        candidate.Exposure,
                        rescueGain,
                        candidate.Brightness));
                    var rescueActualKey = CalibrationCandidateKey(rescueParameters);
                    // A gain is skipped when its key was already measured or is already queued.
                    if (!evaluatedActualControls.Contains(rescueActualKey) &&
                        !candidates.Exists(existing => CalibrationCandidateKey(existing) == rescueActualKey))
                    {
                        // Appending makes Count greater than 1, so each rescue candidate gets a
                        // single attempt and no further rescue is added.
                        candidates.Add(rescueParameters);
                    }
                }

                Debug.Log($"Projected ArUco field is dark with only one actual control state; added gain-only rescue candidates. candidates={candidates.Count}");
            }
        }

        // A final accumulation attempt after all candidates. When no candidate ran, the
        // accumulator is empty.
        if (TryLockProjectedAreaFromAccumulatedCorners(
                frameGray.size(),
                accumulatedCorners,
                out var finalAccumulatedMask,
                out var finalAccumulatedPoints,
                out var finalAccumulatedSources))
        {
            state.Succeeded = true;
            // Uses the top-ranked candidate, or the caller's currentParameters when nothing was
            // evaluated.
            state.LockedParameters = hasBest ? bestResult.Parameters : currentParameters;
            state.LockedScoringMask = finalAccumulatedMask;
            Debug.Log($"Projected ArUco field locked from accumulated IDs 1/3/5/7 across frames; parameters are field-only and final E/G/B ranking remains independent. Sources: {string.Join(" | ", finalAccumulatedSources)}");
            GaltedorLog.Essential($"Projected ArUco field locked: method=multi-frame-accumulation markers=4/4");
            if (WriteDebugImages && lastAccumulationFrame != null)
            {
                SaveAccumulatedArUcoFieldDebugImage(lastAccumulationFrame, finalAccumulatedPoints, finalAccumulatedSources);
            }
            lastAccumulationFrame?.release();
            yield break;
        }

        // Debug-only re-capture: reapplies the best controls, settles, and detects without a clean
        // reference so the failure can be inspected as an image.
        if (hasBest && WriteDebugImages)
        {
            ApplyCalibrationCameraParameters(bestResult.Parameters);
            var failedBestSettling = WaitForCameraParameterSettling(
                frameGray,
                $"field aruco failed best {bestResult.Parameters}",
                2,
                CalibrationSettlingMaxFrames);
            while (failedBestSettling.MoveNext()) yield return null;

            FindArUcoMarkers(frameGray, out var corners, out var ids, false);
            var failedResult = EvaluateArUcoFieldCandidate(bestResult.Parameters, frameGray, corners, ids, "failed best");
            SaveArUcoFieldDebugImage("calibration_02_field_failed_best", frameGray, corners, ids, failedResult, false);
        }

        if (hasBest)
        {
            Debug.Log(
                $"Projected ArUco field acquisition failed: best={bestResult.Parameters} expectedMarkers={bestResult.ExpectedMarkerCount}/4 rawMarkers={bestResult.DetectedMarkerCount} seen={bestResult.SeenIds} missing={bestResult.MissingIds} unexpected={bestResult.UnexpectedIds} " +
                $"area={bestResult.MarkerAreaPercent:0.000}% score={bestResult.Score:0.00}");
            GaltedorLog.Essential($"Projected ArUco field acquisition failed: expectedMarkers={bestResult.ExpectedMarkerCount}/4 rawMarkers={bestResult.DetectedMarkerCount} seen={bestResult.SeenIds} missing={bestResult.MissingIds} unexpected={bestResult.UnexpectedIds} area={bestResult.MarkerAreaPercent:0.000}%");
        }
        else
        {
            GaltedorLog.Essential("Projected ArUco field acquisition failed: no candidates were tested");
        }

        // Releases the last frame clone on both failure paths; the success paths release it before
        // their yield break.
        lastAccumulationFrame?.release();
    }

    /// <summary>
    /// Combines image metrics and marker findings into one result. The marker counts and ID lists
    /// are taken from the shared lastAruco fields, not from ids. Both callers here invoke it
    /// directly after FindArUcoMarkers on the same frame.
    /// </summary>
    private ArUcoFieldCandidateResult EvaluateArUcoFieldCandidate(
        CalibrationCameraParameters parameters,
        Mat frameGray,
        List<Mat> corners,
        Mat ids,
        string stage)
    {
        var imageQuality = GetImageQualityMetrics(frameGray, null);
        var frameDetailScore = MeasureFrameDetailScore(frameGray);
        var qualityScore = CalculateArUcoFieldQualityScore(parameters, imageQuality, frameDetailScore);
        var expectedMarkerCount = CountExpectedProjectedMarkers(ids);
        // The raw count comes from shared state rather than from the ids argument.
        var rawMarkerCount = lastArucoDistinctRawMarkerCount;
        var markerAreaPercent = CalculateArUcoMarkerAreaPercent(frameGray.size(), corners);

        // The penalty is piecewise. Up to CalibrationReferenceUsableCoverage it grows linearly
        // with the clipped percentage. Above that it starts at 1200 and adds 350 per excess
        // percent.
        var clipPenalty = imageQuality.ClippedPercent <= CalibrationReferenceUsableCoverage
            ? imageQuality.ClippedPercent * CalibrationHardFrameMeanMinimum
            : 1200.0 + (imageQuality.ClippedPercent - CalibrationReferenceUsableCoverage) * 350.0;
        // Penalizes distance from a mean gray of 145: mean 120 costs 25*5 = 125.
        var meanPenalty = Math.Abs(imageQuality.Mean - 145.0) * 5.0;

        // Weights make marker count dominate. With 3 expected, 5 raw, 2.5% area, quality 40, mean
        // 120 and no clipping: 300000+5000+2000+3200-0-125 = 310075.
        var score = expectedMarkerCount * 100000.0 +
                    rawMarkerCount * 1000.0 +
                    markerAreaPercent * 800.0 +
                    qualityScore * 80.0 -
                    clipPenalty -
                    meanPenalty;

        return new ArUcoFieldCandidateResult
        {
            Parameters = parameters,
            ExpectedMarkerCount = expectedMarkerCount,
            DetectedMarkerCount = rawMarkerCount,
            MarkerAreaPercent = markerAreaPercent,
            FrameMean = imageQuality.Mean,
            FrameContrast = imageQuality.Contrast,
            ClippedPercent = imageQuality.ClippedPercent,
            DetailScore = frameDetailScore,
            QualityScore = qualityScore,
            Score = score,
            SeenIds = lastArucoSeenIds,
            MissingIds = lastArucoMissingIds,
            UnexpectedIds = lastArucoUnexpectedIds,
            Stage = stage
        };
    }

    /// <summary>
    /// Lexicographic ranking; a positive result means left is better. Expected markers come first,
    /// then raw markers, then solidity (true beats false), then score, quality and area.
    /// </summary>
    private static int CompareArUcoFieldCandidates(ArUcoFieldCandidateResult left, ArUcoFieldCandidateResult right)
    {
        var byExpectedMarkers = left.ExpectedMarkerCount.CompareTo(right.ExpectedMarkerCount);
        if (byExpectedMarkers != 0) return byExpectedMarkers;

        var byRawMarkers = left.DetectedMarkerCount.CompareTo(right.DetectedMarkerCount);
        if (byRawMarkers != 0) return byRawMarkers;

        // Prefer complete, non-clipped fields. A first searched gain can still be dark even when its ambient
        // image has low contour amplitude; using amplitude as the third key lets that artifact advance because
        // the first gain-only rescue displaces it despite being more saturated and less recognizable.
        var byFrameSolidity = IsSolidArUcoFieldCandidate(left).CompareTo(IsSolidArUcoFieldCandidate(right));
        if (byFrameSolidity != 0) return byFrameSolidity;

        var byScore = left.Score.CompareTo(right.Score);
        if (byScore != 0) return byScore;

        var byQuality = left.QualityScore.CompareTo(right.QualityScore);
        if (byQuality != 0) return byQuality;

        var byArea = left.MarkerAreaPercent.CompareTo(right.MarkerAreaPercent);
        if (byArea != 0) return byArea;

        // Operands are swapped so that the lower clipped percentage wins the last tie-break.
        return right.ClippedPercent.CompareTo(left.ClippedPercent);
    }

    /// <summary>
    /// Returns the summed area of all detected marker quadrilaterals as a percentage of the image.
    /// It returns 0 for null or empty corners or a degenerate image size.
    /// </summary>
    private double CalculateArUcoMarkerAreaPercent(Size imageSize, List<Mat> corners)
    {
        if (corners == null || corners.Count == 0 || imageSize.width <= 0 || imageSize.height <= 0)
        {
            return 0.0;
        }

        double markerArea = 0.0;
        foreach (var corner in corners)
        {
            var points = GetMarkerCornerPoints(corner);
            // Markers with fewer than four points are left out of the sum.
            if (points.Count < 4)
            {
                continue;
            }

            markerArea += Math.Abs(PolygonArea(points));
        }

        // Example: one 100x100 px marker in a 1920x1080 frame gives 10000*100/2073600, about
        // 0.482%.
        return markerArea * 100.0 / Math.Max(1.0, imageSize.width * imageSize.height);
    }

    /// <summary>
    /// Shoelace formula. The sign follows the winding order, so the caller takes the absolute
    /// value. A 10x10 square listed counter-clockwise gives (0+100+100+0)*0.5 = 100.
    /// </summary>
    private static double PolygonArea(List<Point> points)
    {
        double area = 0.0;
        for (var i = 0; i < points.Count; i++)
        {
            // The modulo wraps the last vertex back to the first, closing the polygon.
            var next = points[(i + 1) % points.Count];
            area += points[i].x * next.y - next.x * points[i].y;
        }

        return area * 0.5;
    }

    /// <summary>
    /// Builds one text row per metric, 32 px apart starting at y=72, so rows do not overlap the
    /// annotations drawn above them.
    /// </summary>
    private List<DebugTextAnnotation> BuildArUcoFieldDebugAnnotations(ArUcoFieldCandidateResult result, bool selected)
    {
        return new List<DebugTextAnnotation>
        {
            DebugText($"{(selected ? "selected" : "field search")} {result.Parameters}", 20, 72),
            DebugText($"markers expected={result.ExpectedMarkerCount}/4 raw={result.DetectedMarkerCount} area={result.MarkerAreaPercent:0.000}%", 20, 104),
            DebugText($"seen={result.SeenIds} missing={result.MissingIds} unexpected={result.UnexpectedIds}", 20, 136),
            DebugText($"mean={result.FrameMean:0.0} contrast={result.FrameContrast:0.0} detail={result.DetailScore:0.0}", 20, 168),
            DebugText($"quality={result.QualityScore:0.0} clip={result.ClippedPercent:0.00}% solid={IsSolidArUcoFieldCandidate(result)} score={result.Score:0.0}", 20, 200),
            DebugText($"stage={result.Stage}", 20, 232),
            DebugText($"green polygon = locked shooting field from outer ArUco corners", 20, 264, 0.65)
        };
    }

    /// <summary>
    /// Draws the detection on a BGR copy of the gray frame and saves it with the result's
    /// annotations. The copy is released afterwards; the inputs are not.
    /// </summary>
    private void SaveArUcoFieldDebugImage(
        string imageName,
        Mat frameGray,
        List<Mat> corners,
        Mat ids,
        ArUcoFieldCandidateResult result,
        bool selected)
    {
        var debugImage = new Mat();
        Imgproc.cvtColor(frameGray, debugImage, Imgproc.COLOR_GRAY2BGR);

        if (corners != null && ids != null && ids.total() > 0)
        {
            // Selected results draw in green; search results draw in orange, since OpenCV scalars
            // are in BGR order.
            Aruco.drawDetectedMarkers(debugImage, corners, ids,
                selected ? new Scalar(0, 255, 0) : new Scalar(0, 165, 255));
        }

        // The field outline is drawn only when the ids form the expected projected set, so the
        // point list has the four field corners.
        if (corners != null && ids != null && IsExpectedProjectedMarkerSet(ids))
        {
            var idInts = new List<int>();
            Converters.Mat_to_vector_int(ids, idInts);
            var markerPoints = getMarkerPositionsWorldSpace(idInts, corners).toList();
            DrawProjectedFieldPolygon(debugImage, markerPoints, new Scalar(0, 255, 0));
        }

        SaveImageWithAnnotations(imageName, false, debugImage, BuildArUcoFieldDebugAnnotations(result, selected));
        debugImage.release();
    }

    /// <summary>
    /// Outlines the field built from accumulated corner clusters and lists each source description
    /// as its own annotation row.
    /// </summary>
    private void SaveAccumulatedArUcoFieldDebugImage(Mat frameGray, List<Point> accumulatedPoints, List<string> sourceDescriptions)
    {
        var debugImage = new Mat();
        Imgproc.cvtColor(frameGray, debugImage, Imgproc.COLOR_GRAY2BGR);
        DrawProjectedFieldPolygon(debugImage, accumulatedPoints, new Scalar(0, 255, 0));

        var annotations = new List<DebugTextAnnotation>
        {
            DebugText("selected accumulated ArUco field (IDs 1/3/5/7)", 20, 72),
            DebugText("each corner is a stable cluster; parameters below are source frames only", 20, 104, 0.65)
        };

        for (var i = 0; i < sourceDescriptions.Count; i++)
        {
            // Source rows start at y=136, below the two header rows, and are spaced 30 px apart.
            annotations.Add(DebugText(sourceDescriptions[i], 20, 136 + i * 30, 0.62));
        }

        SaveImageWithAnnotations("calibration_02_field_selected_accumulated", false, debugImage, annotations);
        debugImage.release();
    }

    /// <summary>
    /// Draws nothing when fewer than four points are given. Any points beyond four get a cross but
    /// are not part of the outline.
    /// </summary>
    private static void DrawProjectedFieldPolygon(Mat image, List<Point> markerPoints, Scalar color)
    {
        if (markerPoints == null || markerPoints.Count < 4) return;

        // The edge order 0→1→3→2→0 forms an outline only if the points come two per row (for
        // example top-left, top-right, bottom-left, bottom-right); 0→1→2→3 would draw crossing
        // diagonals.
        Imgproc.line(image, markerPoints[0], markerPoints[1], color, 2);
        Imgproc.line(image, markerPoints[1], markerPoints[3], color, 2);
        Imgproc.line(image, markerPoints[3], markerPoints[2], color, 2);
        Imgproc.line(image, markerPoints[2], markerPoints[0], color, 2);

        foreach (var point in markerPoints)
        {
            // Marks every point with a 24 px cross, including any beyond the first four.
            Imgproc.drawMarker(image, point, color, Imgproc.MARKER_CROSS, 24, 2);
        }
    }
}
