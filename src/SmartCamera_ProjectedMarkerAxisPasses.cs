/*
 * Calibrates camera controls for a projected marker pattern by searching one parameter axis at a
 * time and scoring each tested setting. The strict pass and the bracket search build lists of
 * candidate parameters and pass them to EvaluateProjectedMarkerCandidates. That method applies
 * each setting to the camera, captures base and pattern frames, scores them and appends a result
 * to the shared results list. After each stage the searches re-read that list through
 * GetAxisResults to choose the next integer midpoint. All three are coroutines: nested stages are
 * pumped with MoveNext and a yield of null per step, so camera frames advance between steps.
 * BuildArUcoFieldSearchCandidates separately produces a deduplicated grid of exposure, gain and
 * brightness combinations reduced to what the camera can actually set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;

public partial class SmartCamera : Singleton<SmartCamera> {     
    /// <summary>
    /// Runs a strict search along one axis with every other control held at fixedParameters,
    /// reporting its winner only in the log. It seeds the low, middle and high values, then
    /// repeatedly splits the integer gap next to the current best result until no gap can be split.
    /// The results list collects every evaluation, and the caller reads its outcome from there.
    /// Adjacent entries of the list from GetAxisResults are treated as neighboring axis values, so
    /// widths are computed from their order.
    /// </summary>
    private IEnumerator RunStrictProjectedMarkerAxisPass(CalibrationSearchAxis axis, CalibrationCameraParameters fixedParameters, int low, int middle, int high, string passLabel, int fps, Mat frameGray, Mat lockedScoringMask, List<ProjectedMarkerCandidateResult> results, Action<ImageGenerator.CalibrationProjectionPattern>? showCalibrationPattern) {
        string axisLabel = CalibrationAxisLabel(axis);
        // An uncontrollable axis ends the pass before any candidate is evaluated, so nothing is
        // added to results.
        if (IsCalibrationAxisUnsupported(axis)) {
            UnityEngine.Debug.Log("Projected marker strict " + passLabel + " " + axisLabel + " skipped: property is not controllable; fixed=" + fixedParameters);
            yield break;
        }
        CalibrationCameraParameters lowerBoundaryParameters = WithCalibrationAxisValue(fixedParameters, axis, low);
        // For gain and brightness the lowest value is tested alone first: if even that is
        // overexposed, raising the value cannot help, and the rest of the pass is skipped.
        bool testLowerBrightnessBoundaryFirst = axis == CalibrationSearchAxis.Gain ||
                                               axis == CalibrationSearchAxis.Brightness;
        UnityEngine.Debug.Log("Projected marker strict " + passLabel + " " + axisLabel + " begin: left=" + low + " middle=" + middle + " right=" + high + " fixed=" + fixedParameters);

        if (testLowerBrightnessBoundaryFirst) {
            var lowerBoundaryCandidate = new List<CalibrationCameraParameters>();
            lowerBoundaryCandidate.Add(lowerBoundaryParameters);
            IEnumerator lowerBoundaryStage = EvaluateProjectedMarkerCandidates(lowerBoundaryCandidate,
                "strict " + passLabel + " " + axisLabel + " lower boundary", fps, frameGray, lockedScoringMask,
                results, showCalibrationPattern);
            // Each MoveNext advances the nested stage by one step, and yielding null here lets a
            // frame pass. The stage appends to results, which the lookup below reads.
            while (lowerBoundaryStage.MoveNext())
                yield return null;
            if (TryGetProjectedMarkerResult(results, lowerBoundaryParameters, out ProjectedMarkerCandidateResult lowerBoundaryResult) &&
                IsOverexposedAtMonotonicBrightnessFloor(lowerBoundaryResult)) {
                UnityEngine.Debug.Log("Projected marker strict " + passLabel + " " + axisLabel +
                    " stops at lower boundary " + low + ": even the lowest value is overexposed (class=" +
                    lowerBoundaryResult.ProjectileMetrics.HardRejectReason +
                    ", whiteClip=" + lowerBoundaryResult.ProjectileMetrics.ClippedRoiPercent.ToString("0.00") +
                    "%, frameMean=" + lowerBoundaryResult.Metrics.Mean.ToString("0.00") +
                    "). Higher " + axisLabel + " values cannot improve overexposure; retaining " +
                    lowerBoundaryResult.Parameters);
                // Stopping here keeps the lower-boundary result in results as the only evaluation
                // for this axis.
                yield break;
            }
        }

        var candidates = new List<CalibrationCameraParameters>();
        // Keys drop duplicate settings, so when middle equals high only one of them is evaluated.
        var candidateKeys = new HashSet<string>();
        // The low value is queued here only when the boundary stage above has not already
        // evaluated it.
        if (!testLowerBrightnessBoundaryFirst)
            AddCalibrationCandidate(candidates, candidateKeys, lowerBoundaryParameters.Exposure, lowerBoundaryParameters.Gain, lowerBoundaryParameters.Brightness);
        AddCalibrationCandidate(candidates, candidateKeys, WithCalibrationAxisValue(fixedParameters, axis, middle).Exposure, WithCalibrationAxisValue(fixedParameters, axis, middle).Gain, WithCalibrationAxisValue(fixedParameters, axis, middle).Brightness);
        AddCalibrationCandidate(candidates, candidateKeys, WithCalibrationAxisValue(fixedParameters, axis, high).Exposure, WithCalibrationAxisValue(fixedParameters, axis, high).Gain, WithCalibrationAxisValue(fixedParameters, axis, high).Brightness);
        IEnumerator initialStage = EvaluateProjectedMarkerCandidates(candidates, "strict " + passLabel + " " + axisLabel + " init", fps, frameGray, lockedScoringMask, results, showCalibrationPattern);
        while (initialStage.MoveNext())
            yield return null;

        // Only numbers the stage labels ("... 1", "... 2"); it never limits the loop.
        int probesUsed = 0;
        while (true) {
            // Re-read on every iteration, because each probe appends to results and can change the
            // winner or its neighbors.
            List<ProjectedMarkerCandidateResult> axisResults = GetAxisResults(results, axis, fixedParameters, low, high);
            ProjectedMarkerCandidateResult bestAxisResult;
            // With no eligible winner the loop ends, and the final log block below finds nothing
            // to report either.
            if (!TrySelectBestStrictAxisResult(axisResults, out bestAxisResult))
                break;
            // Checked again on each iteration, in case the axis has become unsupported since the
            // pass began.
            if (IsCalibrationAxisUnsupported(axis)) {
                UnityEngine.Debug.Log("Projected marker strict " + passLabel + " " + axisLabel + " stops: property unsupported");
                break;
            }

            // If the winner cannot be found in the list, the index is -1. Both neighbor flags are
            // then false, both widths are 0, and the search completes below.
            int bestIndex = axisResults.IndexOf(bestAxisResult);
            bool hasLeftNeighbor = bestIndex > 0;
            bool hasRightNeighbor = bestIndex >= 0 && bestIndex < axisResults.Count - 1;
            ProjectedMarkerCandidateResult leftNeighborResult = default(ProjectedMarkerCandidateResult);
            ProjectedMarkerCandidateResult rightNeighborResult = default(ProjectedMarkerCandidateResult);
            if (hasLeftNeighbor)
                leftNeighborResult = axisResults[bestIndex - 1];
            if (hasRightNeighbor)
                rightNeighborResult = axisResults[bestIndex + 1];
            int bestValue = GetCalibrationAxisValue(bestAxisResult.Parameters, axis);
            int nextMiddle = bestValue;
            string nextDirection = "";
            // A width of 1 means the neighbor is the next integer, so there is nothing between
            // them to test. Example: winner 48 with left neighbor 40 gives leftWidth 8, so the
            // left side can be probed.
            int leftWidth = hasLeftNeighbor ? bestValue - GetCalibrationAxisValue(leftNeighborResult.Parameters, axis) : 0;
            int rightWidth = hasRightNeighbor ? GetCalibrationAxisValue(rightNeighborResult.Parameters, axis) - bestValue : 0;
            bool canProbeLeft = leftWidth > 1;
            bool canProbeRight = rightWidth > 1;

            // Once the known neighbors are separated by at least two integer values,
            // test the immediate integer midpoint on the adjacent side of the winner.
            // If neither neighboring interval can be split, the search is complete.
            if (!canProbeLeft && !canProbeRight) {
                UnityEngine.Debug.Log("Projected marker strict " + passLabel + " " + axisLabel + " complete: winner " + bestValue + " has no untested integer midpoint");
                break;
            }

            // When both sides can be split, the neighbor comparison picks the side. A negative
            // result, or a tie where the left gap is at least as wide, goes left. Example: winner
            // 48, neighbors 40 and 52, tie: leftWidth 8 >= rightWidth 4, so the probe is
            // AxisMidpoint(40, 48).
            if (canProbeLeft && canProbeRight) {
                int leftComparison = CompareProjectedMarkerTableResults(leftNeighborResult, rightNeighborResult);
                if (leftComparison < 0 || (leftComparison == 0 && leftWidth >= rightWidth)) {
                    nextMiddle = AxisMidpoint(GetCalibrationAxisValue(leftNeighborResult.Parameters, axis), bestValue);
                    nextDirection = "left";
                } else {
                    nextMiddle = AxisMidpoint(bestValue, GetCalibrationAxisValue(rightNeighborResult.Parameters, axis));
                    nextDirection = "right";
                }
            } else if (canProbeLeft) {
                nextMiddle = AxisMidpoint(GetCalibrationAxisValue(leftNeighborResult.Parameters, axis), bestValue);
                nextDirection = "left";
            } else {
                nextMiddle = AxisMidpoint(bestValue, GetCalibrationAxisValue(rightNeighborResult.Parameters, axis));
                nextDirection = "right";
            }

            // Only the searched axis changes; the other controls stay at their fixed values.
            CalibrationCameraParameters nextParameters = WithCalibrationAxisValue(fixedParameters, axis, nextMiddle);
            ProjectedMarkerCandidateResult existingNextResult;
            // The loop has no probe cap; probesUsed only numbers the stage labels. It ends only
            // when no winner is found, the axis turns unsupported, neither gap can be split,
            // this midpoint is already among the axis results, or a probe adds no new result.
            if (TryGetProjectedMarkerResult(axisResults, nextParameters, out existingNextResult)) {
                // This stop prevents the same midpoint from being probed again and again.
                UnityEngine.Debug.Log("Projected marker strict " + passLabel + " " + axisLabel + " complete: midpoint " + nextMiddle + " was already tested");
                break;
            }

            UnityEngine.Debug.Log("Projected marker strict " + passLabel + " " + axisLabel + " next direct " + nextDirection + " midpoint=" + nextMiddle +
                " between winner=" + bestValue + " and neighbor=" +
                (nextDirection == "left"
                    ? GetCalibrationAxisValue(leftNeighborResult.Parameters, axis)
                    : GetCalibrationAxisValue(rightNeighborResult.Parameters, axis)));

            var nextCandidates = new List<CalibrationCameraParameters>();
            nextCandidates.Add(nextParameters);
            // Evaluation may skip the probe when normalization or camera readback maps it onto
            // controls that were already evaluated. An unchanged result count reveals that case.
            int resultCountBeforeProbe = results.Count;
            IEnumerator nextStage = EvaluateProjectedMarkerCandidates(nextCandidates, "strict " + passLabel + " " + axisLabel + " " + (probesUsed + 1), fps, frameGray, lockedScoringMask, results, showCalibrationPattern);
            while (nextStage.MoveNext())
                yield return null;
            probesUsed++;
            // Without this exit, a midpoint that maps onto evaluated controls would be chosen
            // again on every iteration.
            if (results.Count == resultCountBeforeProbe) {
                UnityEngine.Debug.Log("Projected marker strict " + passLabel + " " + axisLabel + " complete: midpoint " + nextMiddle + " maps to already evaluated controls");
                break;
            }
        }

        // Recomputed after the loop so the logged winner includes the last probe, whichever exit
        // was taken.
        List<ProjectedMarkerCandidateResult> finalResults = GetAxisResults(results, axis, fixedParameters, low, high);
        ProjectedMarkerCandidateResult axisBest;
        if (TrySelectBestStrictAxisResult(finalResults, out axisBest))
            UnityEngine.Debug.Log("Projected marker strict " + passLabel + " " + axisLabel + " winner: " +
                axisBest.Parameters + "; " + ProjectedMarkerTableReason(axisBest) +
                " score=" + axisBest.Score.ToString("0.00"));
    }

    /// <summary>
    /// Runs a bracket search along one axis starting from startParameters. It evaluates both ends
    /// and the clamped start value, then spends at most maxNewProbes single-candidate stages on
    /// midpoints proposed by TryFindNextAxisProbe. After the initial stage and after each probe,
    /// the best eligible axis result (winners in rejectedWinners are taken into account) goes to
    /// the caller through rememberBest, together with the stage label.
    /// </summary>
    private IEnumerator RunProjectedMarkerAxisSearch(CalibrationSearchAxis axis, CalibrationCameraParameters startParameters, int low, int high, int maxNewProbes, int fps, Mat frameGray, Mat lockedScoringMask, List<ProjectedMarkerCandidateResult> results, List<CalibrationCameraParameters> rejectedWinners, Action<ImageGenerator.CalibrationProjectionPattern>? showCalibrationPattern, Action<CalibrationCameraParameters, double, string> rememberBest) {
        string axisLabel = CalibrationAxisLabel(axis);
        List<int> axisValues = new List<int>();
        // low and high may arrive in either order; Min and Max normalize them. Example: low 200,
        // high 50 and a start of 300 give the values 50, 200, 200, and the key set drops the
        // repeated 200.
        axisValues.Add(Math.Min(low, high));
        axisValues.Add(Math.Max(low, high));
        axisValues.Add(Math.Max(Math.Min(GetCalibrationAxisValue(startParameters, axis), Math.Max(low, high)), Math.Min(low, high)));
        var candidates = new List<CalibrationCameraParameters>();
        var candidateKeys = new HashSet<string>();
        foreach (int value in axisValues) {
            CalibrationCameraParameters parameters = WithCalibrationAxisValue(startParameters, axis, value);
            AddCalibrationCandidate(candidates, candidateKeys, parameters.Exposure, parameters.Gain, parameters.Brightness);
        }
        IEnumerator initialStage = EvaluateProjectedMarkerCandidates(candidates, axisLabel + " bracket init", fps, frameGray, lockedScoringMask, results, showCalibrationPattern);
        while (initialStage.MoveNext())
            yield return null;
        List<ProjectedMarkerCandidateResult> axisResults = GetAxisResults(results, axis, startParameters, low, high);
        ProjectedMarkerCandidateResult axisBest;
        if (TrySelectBestAxisResult(axisResults, rejectedWinners, out axisBest))
            rememberBest(axisBest.Parameters, axisBest.Score, axisLabel + " bracket init");

        int probe = 0;
        // A maxNewProbes of zero or less skips probing and keeps only the bracket-init result.
        while (probe < maxNewProbes) {
            axisResults = GetAxisResults(results, axis, startParameters, low, high);
            CalibrationCameraParameters nextParameters;
            string description;
            // The search ends early once TryFindNextAxisProbe has no useful midpoint left to
            // propose.
            if (!TryFindNextAxisProbe(axisResults, axis, startParameters, rejectedWinners, out nextParameters, out description)) {
                UnityEngine.Debug.Log("Projected marker " + axisLabel + " bracket complete: no useful midpoint remains");
                break;
            }
            UnityEngine.Debug.Log("Projected marker " + axisLabel + " bracket -> next " + nextParameters + "; " + description);
            string stageLabel = axisLabel + " bracket " + (probe + 1);
            List<CalibrationCameraParameters> stageCandidates = new List<CalibrationCameraParameters>();
            stageCandidates.Add(nextParameters);
            IEnumerator stage = EvaluateProjectedMarkerCandidates(stageCandidates, stageLabel, fps, frameGray, lockedScoringMask, results, showCalibrationPattern);
            while (stage.MoveNext())
                yield return null;
            axisResults = GetAxisResults(results, axis, startParameters, low, high);
            if (TrySelectBestAxisResult(axisResults, rejectedWinners, out axisBest)) {
                rememberBest(axisBest.Parameters, axisBest.Score, stageLabel);
                UnityEngine.Debug.Log("Projected marker " + stageLabel + ": axis best " + axisBest.Parameters + " score=" + axisBest.Score.ToString("0.00") +
                    " refs=" + axisBest.ProjectileMetrics.ReferenceShapeCount + "/" + 5 +
                    " class=" + axisBest.ProjectileMetrics.HardRejectReason);
            }
            // The budget is spent even when the stage skipped its candidate as a duplicate of
            // controls already evaluated.
            probe++;
        }
    }

    /// <summary>
    /// Evaluates each candidate in turn. It normalizes and applies the controls, waits for them to
    /// settle, captures base frames and a temporal median of the pattern frames, scores the result
    /// and appends one entry to results. Candidates whose requested or read-back controls already
    /// have a result are skipped, so the list holds at most one entry per set of actual controls.
    /// As a side effect, frameGray is overwritten with each candidate's median image.
    /// </summary>
    private IEnumerator EvaluateProjectedMarkerCandidates(List<CalibrationCameraParameters> candidates, string stageLabel, int fps, Mat frameGray, Mat lockedScoringMask, List<ProjectedMarkerCandidateResult> results, Action<ImageGenerator.CalibrationProjectionPattern>? showCalibrationPattern) {
        foreach (CalibrationCameraParameters requestedCandidate in candidates) {
            CalibrationCameraParameters candidate =
                NormalizeCalibrationParametersForCameraCapabilities(requestedCandidate);
            // The first duplicate check uses the normalized request and avoids showing the pattern
            // and changing the camera at all.
            if (HasProjectedMarkerResult(results, candidate)) {
                if (!SameCalibrationParameters(requestedCandidate, candidate)) {
                    UnityEngine.Debug.Log("Projected marker " + stageLabel + ": requested " + requestedCandidate +
                        " maps to already evaluated actual controls " + candidate + "; duplicate skipped");
                }
                continue;
            }
            // Use clean image for calibration base candidates
            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.CleanBase);
            // Holds the clean base image for CalibrationBasePatternFrames frames before the
            // controls change, so later base captures do not show the earlier pattern.
            int basePatternFrame = 0;
            while (basePatternFrame < CalibrationBasePatternFrames) {
                yield return null;
                basePatternFrame++;
            }
            ApplyCalibrationCameraParameters(candidate);
            // The camera may not honor the request exactly. From here on the read-back values
            // identify the candidate, so results are keyed by what was actually applied.
            CalibrationCameraParameters actualCandidate =
                GetAppliedCalibrationCameraParameters(candidate);
            if (!SameCalibrationParameters(candidate, actualCandidate)) {
                UnityEngine.Debug.Log("Projected marker " + stageLabel + ": requested controls " + candidate +
                    " read back as " + actualCandidate);
                candidate = actualCandidate;
            }
            // The second duplicate check catches different requests that the camera resolves to
            // the same actual controls.
            if (HasProjectedMarkerResult(results, candidate)) {
                UnityEngine.Debug.Log("Projected marker " + stageLabel + ": actual controls " + candidate +
                    " were already evaluated; duplicate image capture skipped");
                continue;
            }
            // Each identified candidate is a distinct, short-lived camera state.
            // Allow slightly more frames for the new gain/exposure to become
            // visible in this feed before the shutter gate opens.
            string attemptLabel = "";
            {
                // The outcome comes back through the field lastCameraParameterSettlingSucceeded,
                // which must be read right after this coroutine finishes and before another
                // settling run replaces it.
                IEnumerator settling = WaitForCameraParameterSettling(frameGray,
                    "projected " + stageLabel + attemptLabel + " " + candidate, 2, CalibrationSettlingMaxFrames);
                while (settling.MoveNext())
                    yield return null;
            }
            bool cameraStable = lastCameraParameterSettlingSucceeded;
            // The three base frames are taken one frame apart: A is a copy of frameGray, while B
            // and C are converted from the provider's current BGR image. They feed the five-cross
            // change metrics below.
            Mat baseFrameA = frameGray.clone();
            yield return null;
            Mat baseFrameB = new Mat();
            Imgproc.cvtColor(imageProvider.getImage(0), baseFrameB, Imgproc.COLOR_BGR2GRAY);
            yield return null;
            Mat baseFrameC = new Mat();
            Imgproc.cvtColor(imageProvider.getImage(0), baseFrameC, Imgproc.COLOR_BGR2GRAY);
            // Show five-cross pattern
            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.FiveCrosses);
            {
                // Pattern settling is measured against baseFrameC, the last frame captured before
                // the five-cross pattern appeared.
                IEnumerator patternSettling = WaitForProjectedPatternSettling(baseFrameC, frameGray,
                    "projected reference " + stageLabel + attemptLabel + " " + candidate,
                    2, 9, 0.01);
                while (patternSettling.MoveNext())
                    yield return null;
            }
            // The pattern counts as stable only when the camera settled as well.
            bool patternStable = cameraStable && lastProjectedPatternSettlingSucceeded;
            List<Mat> referenceFrames = new List<Mat>(3);
            basePatternFrame = 0;
            // There is no yield after the last capture, so N frames cost N-1 frame waits; three
            // frames take two.
            while (basePatternFrame < CalibrationReferenceMedianFrames) {
                Mat patternFrame = new Mat();
                Imgproc.cvtColor(imageProvider.getImage(0), patternFrame, Imgproc.COLOR_BGR2GRAY);
                referenceFrames.Add(patternFrame);
                if (basePatternFrame + 1 < CalibrationReferenceMedianFrames)
                    yield return null;
                basePatternFrame++;
            }
            // The median reduces frame-to-frame flicker. The source frames are released right
            // after it is built, and the median is copied into frameGray, so the caller sees it.
            Mat frameMed = BuildTemporalMedianImpactImage(referenceFrames);
            foreach (Mat referenceFrame in referenceFrames)
                referenceFrame.release();
            referenceFrames.Clear();
            frameMed.copyTo(frameGray);

            List<Mat>? corners = null;
            Mat? visualMarkerIds = null;
            int visualMarkerCount = 0;
            // Generic marker detection only runs when no calibration pattern is shown.
            if (showCalibrationPattern == null) {
                bool visualMarkerFound = FindArUcoMarkers(frameMed, out corners,
                    out visualMarkerIds, false);
                // When detection reports failure, the count is capped at 3, whatever number of ids
                // came back.
                visualMarkerCount = visualMarkerIds == null ? 0 : (int)visualMarkerIds.total();
                if (!visualMarkerFound)
                    visualMarkerCount = Math.Min(visualMarkerCount, 3);
            }
            // Global image quality is measured on baseFrameB, a frame of the clean base image, not
            // the pattern.
            ImageQualityMetrics metrics = GetImageQualityMetrics(baseFrameB, null);
            Mat? diffImage = null;
            Mat? detectorImage;
            // When a pattern is shown, the change metrics compare the base frames with the median
            // and also produce diffImage. Without a pattern, the median is scored against the
            // locked scoring mask and diffImage stays null.
            ProjectileVisibilityMetrics projectileMetrics = (showCalibrationPattern != null)
                ? GetFiveCrossCalibrationChangeVisibilityMetrics(baseFrameA, baseFrameB, baseFrameC, frameMed,
                    corners, visualMarkerIds, out detectorImage, out diffImage)
                : GetProjectileVisibilityMetrics(frameMed, corners, visualMarkerIds,
                    lockedScoringMask, out detectorImage);
            // The verdict is written into projectileMetrics by reference before scoring, so the
            // score and the stored result both reflect stability.
            ApplyCalibrationSettlingVerdict(ref projectileMetrics, patternStable);
            if (!patternStable) {
                UnityEngine.Debug.Log("Projected marker " + stageLabel + attemptLabel +
                    ": settling warning; temporalDefect=" + projectileMetrics.IsPatternUnstable +
                    "; usable five-cross image is not penalized for temporal variation alone " +
                    CalibrationQualitySummary(projectileMetrics));
            }

            double metricScore = ScoreProjectedMarkerCandidate(visualMarkerCount, candidate, metrics, projectileMetrics);
            UnityEngine.Debug.Log("Projected marker " + stageLabel + attemptLabel + ": " + candidate +
                " markers=" + visualMarkerCount +
                " refs=" + projectileMetrics.ReferenceShapeCount + "/" + 5 +
                " fixedRefs=" + projectileMetrics.ReferenceShapeFixedDetectorCount + "/5" +
                " dynamicRefs=" + projectileMetrics.ReferenceShapeDynamicDetectorCount + "/5" +
                " confirmedRefs=" + projectileMetrics.ReferenceShapeConfirmedDetectorCount + "/5" +
                " dynamicCanny=" + projectileMetrics.DynamicCannyLowThreshold + "/" + projectileMetrics.DynamicCannyHighThreshold +
                " noiseGradient=" + projectileMetrics.DynamicCannyNoiseGradient.ToString("0.0") +
                " areaTotal=" + projectileMetrics.ReferenceShapeAreaScore.ToString("0.0") +
                " plausibleArea=" + projectileMetrics.ReferenceShapePlausibleAreaScore.ToString("0.0") + "/500" +
                " uniformity=" + projectileMetrics.ReferenceShapeUniformityScore.ToString("0.0") + "%" +
                " areaQuality=" + projectileMetrics.ReferenceShapeScore.ToString("0.0") + "/500" +
                " weakestArea=" + projectileMetrics.WeakestZoneRecallPercent.ToString("0.0") + "%" +
                " precision=" + projectileMetrics.ReferenceShapePrecisionScore.ToString("0.0") + "%" +
                " weakestPrecision=" + projectileMetrics.ReferenceShapeWeakestPrecisionScore.ToString("0.0") + "%" +
                " excessMax=" + projectileMetrics.ReferenceShapeWorstExcessAreaPercent.ToString("0.0") + "%" +
                " blackCore=" + projectileMetrics.ReferenceShapeBlackScore.ToString("0.0") +
                " localReject=" + projectileMetrics.ReferenceShapeLocalRejectCount +
                " contrastMin=" + projectileMetrics.ReferenceShapeWeakestLocalContrastScore.ToString("0.0") +
                " contrast=" + projectileMetrics.ReferenceShapeLocalContrastScore.ToString("0.0") +
                " diffMin=" + projectileMetrics.ReferenceShapeWeakestDiffScore.ToString("0.0") +
                " diff=" + projectileMetrics.ReferenceShapeDiffScore.ToString("0.0") +
                " false=" + projectileMetrics.FalseChangePercent.ToString("0.00") + "%" +
                " noise=" + projectileMetrics.ChangeNoisePercent.ToString("0.00") + "%" +
                " bgArtifacts=" + projectileMetrics.BackgroundArtifactCount +
                " bgArtifactMax=" + projectileMetrics.BackgroundArtifactMaxArea.ToString("0.0") +
                " bgRepeated=" + projectileMetrics.BackgroundRepeatedChangePercent.ToString("0.000") + "%" +
                " bgWeak=" + projectileMetrics.WeakestBackgroundMean.ToString("0.00") +
                " bgRatio=" + (projectileMetrics.WeakestBackgroundMean * 100.0 / Math.Max(1.0, projectileMetrics.BackgroundMean)).ToString("0.0") + "%" +
                " bgTier=" + (projectileMetrics.IsBackgroundWeak ? "strong" : (projectileMetrics.IsBackgroundWeakSoft ? "soft" : "ok")) +
                " bgRange=" + projectileMetrics.BackgroundRange.ToString("0.00") +
                " stripeLevel=" + projectileMetrics.TrueStripeLevel +
                " stripeDiag=" + projectileMetrics.ProfileStripeScore.ToString("0.00") +
                " stripeSignalRatio=" + projectileMetrics.StripeSignalToReferenceRatio.ToString("0.00") +
                " stripeLines=" + projectileMetrics.StripeContourCount +
                " stripeFragments=" + projectileMetrics.StripeLineFragmentCount +
                " stripeBands=" + projectileMetrics.StripeBandCount +
                " whiteClip=" + projectileMetrics.ClippedRoiPercent.ToString("0.00") + "%" +
                " patternStable=" + patternStable +
                " class=" + projectileMetrics.HardRejectReason +
                " frameMean=" + metrics.Mean.ToString("0.00") +
                " score=" + metricScore.ToString("0.00") +
                " " + CalibrationQualitySummary(projectileMetrics));

            // Taken before Add, so it is the index of the new entry. It numbers the debug files
            // with three digits, for example 7 becomes "007".
            int candidateResultIndex = results.Count;
            results.Add(new ProjectedMarkerCandidateResult {
                Parameters = candidate,
                MarkerCount = visualMarkerCount,
                Metrics = metrics,
                ProjectileMetrics = projectileMetrics,
                Score = metricScore,
                SearchStage = stageLabel
            });
            // Debug images are written only when enabled and when a detector image exists. The
            // abs-diff save receives diffImage even when it is null.
            if (WriteDebugImages && detectorImage != null) {
                string debugPrefix = "calibration_03_candidate_" + candidateResultIndex.ToString("D3");
                SaveImageWithAnnotations(debugPrefix + "_00_detection", false, detectorImage,
                    BuildCalibrationDebugAnnotationsV2(candidate, stageLabel, metricScore,
                        visualMarkerCount, projectileMetrics, attemptLabel), true);
                SaveCalibrationAbsDiffDebugImage(debugPrefix + "_01", diffImage, candidate,
                    stageLabel, metricScore, visualMarkerCount, projectileMetrics, attemptLabel);
            }

            // The per-candidate Mats are released at the end of each iteration. The median has
            // already been copied into frameGray, so releasing it does not affect the caller.
            baseFrameA.release();
            baseFrameB.release();
            baseFrameC.release();
            frameMed.release();
            detectorImage?.release();
            diffImage?.release();
        }
    }

    /// <summary>
    /// Builds the candidate list for the ArUco field search. It starts with the current and start
    /// settings, then crosses a deduplicated list of exposures with six gain and brightness pairs.
    /// Finally it maps everything through the camera's capabilities and keeps the first occurrence
    /// of each distinct effective setting.
    /// </summary>
    private List<CalibrationCameraParameters> BuildArUcoFieldSearchCandidates(CalibrationCameraParameters currentParameters) {
        List<CalibrationCameraParameters> candidates = new List<CalibrationCameraParameters>();
        HashSet<string> candidateKeys = new HashSet<string>();
        AddCalibrationCandidate(candidates, candidateKeys, currentParameters.Exposure, currentParameters.Gain, currentParameters.Brightness);
        AddCalibrationCandidate(candidates, candidateKeys, CalibrationStartParameters.Exposure, CalibrationStartParameters.Gain, CalibrationStartParameters.Brightness);

        var exposures = new List<int>();
        var exposureSeen = new HashSet<int>();
        void AddExposure(int exposure) {
            // Exposure is clamped to [-11, -1] before deduplication. For example, -12 becomes -11
            // and 0 becomes -1, so out-of-range neighbors collapse onto the ends.
            exposure = Math.Max(-11, Math.Min(-1, exposure));
            if (exposureSeen.Add(exposure))
                exposures.Add(exposure);
        }

        // Insertion order sets the order of evaluation: current and start values first, then their
        // ±1 neighbors, then the fixed spread.
        AddExposure(currentParameters.Exposure);
        AddExposure(CalibrationStartParameters.Exposure);
        AddExposure(CalibrationStartParameters.Exposure + 1);
        AddExposure(CalibrationStartParameters.Exposure - 1);
        AddExposure(currentParameters.Exposure + 1);
        AddExposure(currentParameters.Exposure - 1);
        foreach (int exposure in new[] { -4, -8, -3, -9 })
            AddExposure(exposure);

        // The first pair keeps the current gain and brightness. The others use gain 0 with
        // brightness spread around 128.
        int[][] balancedControls = new[] {
            new[] { currentParameters.Gain, currentParameters.Brightness },
            new[] { 0, 128 },
            new[] { 0, 96 },
            new[] { 0, 160 },
            new[] { 0, 64 },
            new[] { 0, 192 }
        };
        foreach (int exposure in exposures) {
            foreach (int[] control in balancedControls)
                AddCalibrationCandidate(candidates, candidateKeys, exposure, control[0], control[1]);
        }

        // Normalization can merge requests that differ only in controls the camera cannot change.
        // Deduplicating again after normalization keeps one candidate per effective setting, which
        // the logged counts compare.
        var effectiveCandidates = new List<CalibrationCameraParameters>();
        var effectiveKeys = new HashSet<string>();
        foreach (CalibrationCameraParameters candidate in candidates) {
            CalibrationCameraParameters effective =
                NormalizeCalibrationParametersForCameraCapabilities(candidate);
            if (effectiveKeys.Add(CalibrationCandidateKey(effective)))
                effectiveCandidates.Add(effective);
        }
        UnityEngine.Debug.Log("Projected ArUco field candidates reduced by camera capabilities: requested=" +
            candidates.Count + " actualDistinct=" + effectiveCandidates.Count +
            " capabilities=" + imageProvider.CameraControlSummary);
        return effectiveCandidates;
    }
}
