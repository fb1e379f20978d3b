/*
 * Tunes the camera's exposure, gain and brightness until projected ArUco markers and a five-cross
 * pattern read reliably, then uses those settings to calibrate projector points, homography and
 * camera position. The tuning coroutine first locks a projected area from visible markers, then
 * runs staged candidate searches, each seeded from the best centers of the shared ranking built so
 * far. It then checks the chosen set again and again: two stable passes in a row are needed, and
 * failed sets are swapped for alternates. The geometry coroutine runs that tuning or walks
 * requested parameter sets, then detects corners, measures impacts and sets the final calibration
 * flags. Both depend on shared fields such as projectedMarkerTuningSucceeded and the settling
 * frame budgets.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ArucoModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils;
using Point = OpenCVForUnity.CoreModule.Point;
using Rect = OpenCVForUnity.CoreModule.Rect;
using Size = OpenCVForUnity.CoreModule.Size;
using Range = OpenCVForUnity.CoreModule.Range;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;


public partial class SmartCamera : Singleton<SmartCamera>
{
    // Final-stage search regions: first keep only high-scoring parameter centers,
    // then add neighboring combinations inside the exposure+gain+brightness cube.
    private IEnumerator TuneCameraParametersForProjectedMarkers(float timeoutSeconds, Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern)
    {
        // Caps how long each candidate may settle: the larger of the fixed absolute maximum and
        // the camera frame rate, so a 60 fps camera gets at least 60 frames.
        int calibrationParameterSettleMaxFrames = Mathf.Max(CalibrationSettlingAbsoluteMaxFrames, imageProvider.Fps);
        // Cleared at the start so success from an earlier run cannot carry over; it is set true
        // only after two stable validations, and DelegateCalibrateGeometry reads it afterwards.
        projectedMarkerTuningSucceeded = false;
        CalibrationCameraParameters startParameters = CalibrationStartParameters;

        // The same list serves as the order for the area-locking search below and as the first
        // scoring stage.
        List<CalibrationCameraParameters> parameterCandidates = buildCalibrationCameraParameterCandidates(startParameters);
        CalibrationCameraParameters winningParameters = startParameters;
        // A negative score means no usable candidate yet; the emergency stage below runs only
        // while the score is still below zero.
        double winningScore = -1;
        Mat calibrationParameterTuningImage = new Mat();
        List<ProjectedMarkerCandidateResult> projectedMarkerRanking = new List<ProjectedMarkerCandidateResult>();
        // Stays null until markers lock an area; each later lock releases the previous Mat before
        // replacing it, so only one is held at a time.
        Mat selectedProjectedArea = null;

        Debug.Log("Start projected marker camera parameter tuning");
        Debug.Log($"Projected marker tuning starts from fixed parameters: {startParameters}");
        ApplyCalibrationCameraParameters(startParameters);
        // Lets the start parameters settle for 2 to 9 frames so marker detection sees an image
        // taken with them and not with earlier settings.
        yield return WaitForCameraParameterSettling(calibrationParameterTuningImage, $"initial projected {startParameters}", settleMinFrames: 2, settleMaxFrames: 9);

        // When the start parameters already give markers and a locked area, the area search below
        // runs zero times.
        if (FindArUcoMarkers(calibrationParameterTuningImage, out List<Mat> candidateCorners, out Mat candidateIds, false) &&
            TryLockProjectedAreaFromMarkers(calibrationParameterTuningImage.size(), candidateCorners, candidateIds, out selectedProjectedArea))
        {
            Debug.Log($"Projected marker ROI and perspective locked using fixed start {startParameters}");
        }

        // Sets how many candidates to try for locking an area: none if one is locked, else
        // timeoutSeconds × 4, capped by the list size and at least 1; a 6 s timeout with 40
        // candidates tries 24, with 10 candidates tries 10.
        int roiReferenceCandidateCount = selectedProjectedArea == null
            ? Mathf.Max(1, Mathf.Min(parameterCandidates.Count, (int)(timeoutSeconds * 4)))
            : 0;
        for (int roiCandidateIndex = 0; roiCandidateIndex < roiReferenceCandidateCount; roiCandidateIndex++)
        {
            // Candidates are tried in list order and the loop stops at the first one that both
            // finds markers and locks an area.
            CalibrationCameraParameters roiCandidate = parameterCandidates[roiCandidateIndex];
            ApplyCalibrationCameraParameters(roiCandidate);
            yield return WaitForCameraParameterSettling(calibrationParameterTuningImage, $"roi search {roiCandidate}", settleMinFrames: 2, settleMaxFrames: 9);
            if (FindArUcoMarkers(calibrationParameterTuningImage, out List<Mat> roiCorners, out Mat roiIds, false) &&
                TryLockProjectedAreaFromMarkers(calibrationParameterTuningImage.size(), roiCorners, roiIds, out selectedProjectedArea))
            {
                Debug.Log($"Projected marker ROI and perspective locked using {roiCandidate}");
                break;
            }
        }
        if (selectedProjectedArea is null)
            Debug.Log("Projected marker ROI could not be locked before scoring; candidates with 4 visible markers will provide their own ROI");

        List<CalibrationCameraParameters> calibrationFailureParameters = new List<CalibrationCameraParameters>();
        // Fixed once here: when no area was locked before scoring, selection and validation let
        // each candidate use its own marker geometry, even if an area is locked later.
        bool allowCandidateMarkerGeometry = selectedProjectedArea is null;
        // The same ranking list goes to every stage, so each later selection and center query sees
        // the results of all earlier stages.
        yield return EvaluateProjectedMarkerCandidates(parameterCandidates, "exposure tuning", calibrationParameterSettleMaxFrames, calibrationParameterTuningImage, selectedProjectedArea, projectedMarkerRanking, showCalibrationPattern);
        LogProjectedMarkerRanking(projectedMarkerRanking, "after exposure");
        // Takes the current winner, its score and the failure list, and returns the new winner
        // with its score and a reason string through the out parameters.
        winningParameters = SelectProjectedMarkerWinner(
            projectedMarkerRanking,
            winningParameters,
            winningScore,
            calibrationFailureParameters,
            allowCandidateMarkerGeometry,
            out winningScore,
            out string winnerSelectionReason);
        Debug.Log($"Projected marker exposure stage winner rule: {winnerSelectionReason}; {winningParameters}");
        // No usable candidate yet: try one emergency exposure setting.
        if (winningScore < 0)
        {
            // Evaluates one fixed parameter set into the same ranking and then re-selects, since
            // the first stage gave no non-negative score.
            yield return EvaluateProjectedMarkerCandidates(
                new List<CalibrationCameraParameters> { new CalibrationCameraParameters(-1, 0, 128) },
                "emergency exposure tuning",
                calibrationParameterSettleMaxFrames,
                calibrationParameterTuningImage,
                selectedProjectedArea,
                projectedMarkerRanking,
                showCalibrationPattern);
            winningParameters = SelectProjectedMarkerWinner(
                projectedMarkerRanking,
                winningParameters,
                winningScore,
                calibrationFailureParameters,
                allowCandidateMarkerGeometry,
                out winningScore,
                out winnerSelectionReason);
            Debug.Log($"Projected marker emergency exposure winner rule: {winnerSelectionReason}; {winningParameters}");
        }

        // If no promising center comes back, the current winner is used, so the next stage always
        // has at least one center to expand.
        List<CalibrationCameraParameters> promisingExposureValues = GetPromisingProjectedMarkerCenters(
            projectedMarkerRanking,
            2,
            allowCandidateMarkerGeometry);
        if (promisingExposureValues.Count == 0)
            promisingExposureValues.Add(winningParameters);
        Debug.Log($"Projected marker deep search continues with {promisingExposureValues.Count} exposure regions");

        // Hands the centers and the brightness candidate builder to the merge; the stage logged as
        // brightness tuning evaluates the returned list.
        List<CalibrationCameraParameters> gainTuningCandidates = MergeCalibrationCandidateLists(
            promisingExposureValues,
            buildBrightnessCalibrationCameraParameterCandidates);
        yield return EvaluateProjectedMarkerCandidates(gainTuningCandidates, "brightness tuning", calibrationParameterSettleMaxFrames, calibrationParameterTuningImage, selectedProjectedArea, projectedMarkerRanking, showCalibrationPattern);
        LogProjectedMarkerRanking(projectedMarkerRanking, "after brightness");
        winningParameters = SelectProjectedMarkerWinner(
            projectedMarkerRanking,
            winningParameters,
            winningScore,
            calibrationFailureParameters,
            allowCandidateMarkerGeometry,
            out winningScore,
            out winnerSelectionReason);
        Debug.Log($"Projected marker brightness stage winner rule: {winnerSelectionReason}; {winningParameters}");

        List<CalibrationCameraParameters> promisingExposureGainBrightnessValues = GetPromisingProjectedMarkerCenters(
            projectedMarkerRanking,
            2,
            allowCandidateMarkerGeometry);
        if (promisingExposureGainBrightnessValues.Count == 0)
            promisingExposureGainBrightnessValues.Add(winningParameters);
        Debug.Log($"Projected marker deep search continues with {promisingExposureGainBrightnessValues.Count} brightness regions");

        // Same pattern as the previous stage, but the centers come from the ranking after
        // brightness and are expanded with the gain builder.
        List<CalibrationCameraParameters> focusTuningCandidates = MergeCalibrationCandidateLists(
            promisingExposureGainBrightnessValues,
            buildGainCalibrationCameraParameterCandidates);
        yield return EvaluateProjectedMarkerCandidates(focusTuningCandidates, "gain tuning", calibrationParameterSettleMaxFrames, calibrationParameterTuningImage, selectedProjectedArea, projectedMarkerRanking, showCalibrationPattern);
        LogProjectedMarkerRanking(projectedMarkerRanking, "after gain");
        winningParameters = SelectProjectedMarkerWinner(
            projectedMarkerRanking,
            winningParameters,
            winningScore,
            calibrationFailureParameters,
            allowCandidateMarkerGeometry,
            out winningScore,
            out winnerSelectionReason);
        Debug.Log($"Projected marker winner rule: {winnerSelectionReason}");

        List<CalibrationCameraParameters> promisingExposureGainBrightnessFocusValues = GetPromisingProjectedMarkerCenters(
            projectedMarkerRanking,
            2,
            allowCandidateMarkerGeometry);
        if (promisingExposureGainBrightnessFocusValues.Count == 0)
            promisingExposureGainBrightnessFocusValues.Add(winningParameters);
        Debug.Log($"Projected marker fine search continues with {promisingExposureGainBrightnessFocusValues.Count} three-parameter regions");

        // Applies the winner and lets it settle so the corners used for fine tuning come from the
        // parameters that fine tuning centers on.
        ApplyCalibrationCameraParameters(winningParameters);
        yield return WaitForCameraParameterSettling(calibrationParameterTuningImage, $"refresh projected corners before fine {winningParameters}", settleMinFrames: 2, settleMaxFrames: 9);
        if (FindArUcoMarkers(calibrationParameterTuningImage, out List<Mat> refreshedCorners, out Mat refreshedIds, false) &&
            TryLockProjectedAreaFromMarkers(calibrationParameterTuningImage.size(), refreshedCorners, refreshedIds, out Mat refreshedArea))
        {
            // Releases the old area Mat before replacing it; on failure the earlier area, or null,
            // stays in use for fine tuning.
            selectedProjectedArea?.release();
            selectedProjectedArea = refreshedArea;
            Debug.Log($"Projected marker corners refreshed before fine tuning using {winningParameters}");

            if (WriteDebugImages)
            {
                // Draws on a clone so the marker overlay never changes the provider's frame; the
                // clone is released once saved.
                Mat selectedMarkerDebug = imageProvider.getImage(0).clone();
                Aruco.drawDetectedMarkers(selectedMarkerDebug, refreshedCorners, refreshedIds, new Scalar(0, 255, 0));
                SaveImage("calibration_corners_before_fine", false, selectedMarkerDebug);
                    selectedMarkerDebug.release();
            }
        }
        else
        {
            Debug.Log($"Projected marker corners could not be refreshed before fine tuning using {winningParameters}");
        }

        List<CalibrationCameraParameters> fineParameterTuningCandidates = MergeCalibrationCandidateLists(
            promisingExposureGainBrightnessFocusValues,
            buildFineCalibrationCameraParameterCandidates);
        yield return EvaluateProjectedMarkerCandidates(fineParameterTuningCandidates, "fine tuning", calibrationParameterSettleMaxFrames, calibrationParameterTuningImage, selectedProjectedArea, projectedMarkerRanking, showCalibrationPattern);
        LogProjectedMarkerRanking(projectedMarkerRanking, "after fine");
        winningParameters = SelectProjectedMarkerWinner(
            projectedMarkerRanking,
            winningParameters,
            winningScore,
            calibrationFailureParameters,
            allowCandidateMarkerGeometry,
            out winningScore,
            out winnerSelectionReason);
        // A winner chosen by a rule whose reason contains "stripe" switches on edge dilution in
        // later validation; it is recomputed whenever a fallback is chosen.
        bool candidateMarkerEdgeDilution = winnerSelectionReason.Contains("stripe");
        Debug.Log($"Projected marker final winner rule: {winnerSelectionReason}; {winningParameters}");

        int finalValidationSuccessCount = 0;
        double lastFinalValidationScore = double.NaN;
        double lastFinalValidationShapeArea = double.NaN;
        HashSet<string> tuningRetryContexts = new HashSet<string>();
        Dictionary<string, int> selectedProjectionValidationCounts = new Dictionary<string, int>();
        // Caps validation attempts at 3 per ranked result, limited by
        // CalibrationDynamicCannyMaximumLow, with a floor of 12; 10 ranked results allow up to 30
        // if the constant allows.
        int maxCandidateFinalValidations = Mathf.Max(12, Mathf.Min(CalibrationDynamicCannyMaximumLow, projectedMarkerRanking.Count * 3));
        for (int finalValidationAttempt = 0; finalValidationAttempt < maxCandidateFinalValidations; finalValidationAttempt++)
        {
            // Ensure the retry has fresh camera frames (not consumed by a previous measurement pass)
            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.CleanBase);
            // Two plain frame yields after showing the clean base give the projector time to
            // change before the camera settles.
            for (int flushFrame = 0; flushFrame < 2; flushFrame++)
                yield return null;

            ApplyCalibrationCameraParameters(winningParameters);
            // Only the log text differs between the first attempt and later ones, so retries can
            // be told apart in the log.
            string settleReason = finalValidationAttempt == 0
                ? $"selected projected {winningParameters}"
                : $"alternate selected projected {winningParameters}";
            yield return WaitForCameraParameterSettling(calibrationParameterTuningImage, settleReason, settleMinFrames: 2, settleMaxFrames: 9);

            // Kept as the clean baseline for the five-cross change comparison, taken before the
            // pattern is switched.
            Mat selectedCleanImage = calibrationParameterTuningImage.clone();
            yield return null;

            // The reference is taken from the provider while the clean base is still shown;
            // pattern settling then waits until the view differs from it by the 0.01 threshold,
            // within 2 to 9 frames.
            Mat selectedReferenceImage = new Mat();
            Imgproc.cvtColor(imageProvider.getImage(0), selectedReferenceImage, Imgproc.COLOR_BGR2GRAY);
            showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.FiveCrosses);
            yield return WaitForProjectedPatternSettling(selectedReferenceImage, calibrationParameterTuningImage, $"selected projected reference {winningParameters}", 2, 9, 0.01);

            // Overwrites the tuning image with the grayscale view of the settled five-cross frame;
            // markers and visibility are measured on this image.
            Imgproc.cvtColor(imageProvider.getImage(0), calibrationParameterTuningImage, Imgproc.COLOR_BGR2GRAY);
            bool selectedMarkersFound = FindArUcoMarkers(calibrationParameterTuningImage, out List<Mat> selectedMarkerRefinedCorners, out Mat selectedMarkerCorners, false);
            // The count comes from the total of the second out Mat; a failed detection is capped
            // at 3, so it can never score as four markers.
            int selectedMarkerCount = selectedMarkerCorners is null ? 0 : (int)selectedMarkerCorners.total();
            if (!selectedMarkersFound)
                selectedMarkerCount = Mathf.Min(selectedMarkerCount, 3);
            // Image quality is measured on the clean reference frame, not on the frame showing the
            // pattern.
            ImageQualityMetrics selectedImageQuality = GetImageQualityMetrics(selectedReferenceImage, null);
            Mat selectedProjectionDebugImage = null;
            Mat selectedProjectionChangeImage = null;
            // Without a pattern callback, only the single current image and the locked area are
            // scored; with one, the clean, reference and pattern frames are compared, the
            // reference being passed twice.
            ProjectileVisibilityMetrics selectedProjectionValidation = showCalibrationPattern is null
                ? GetProjectileVisibilityMetrics(
                    calibrationParameterTuningImage,
                    selectedMarkerRefinedCorners,
                    selectedMarkerCorners,
                    selectedProjectedArea,
                    out selectedProjectionDebugImage)
                : GetFiveCrossCalibrationChangeVisibilityMetrics(
                    selectedCleanImage,
                    selectedReferenceImage,
                    selectedReferenceImage,
                    calibrationParameterTuningImage,
                    selectedMarkerRefinedCorners,
                    selectedMarkerCorners,
                    out selectedProjectionDebugImage,
                    out selectedProjectionChangeImage);
            // The change image is not used here beyond computing the metrics, so it is freed at
            // once.
            selectedProjectionChangeImage?.release();
            double selectedScore = ScoreProjectedMarkerCandidate(selectedMarkerCount, winningParameters, selectedImageQuality, selectedProjectionValidation);
            Debug.Log($"Selected projected marker validation: {winningParameters} markers={selectedMarkerCount} refs={selectedProjectionValidation.ReferenceShapeCount}/{FiveCrossCalibrationZoneCount} areaTotal={selectedProjectionValidation.ReferenceShapeAreaScore:0.0}/500 uniformity={selectedProjectionValidation.ReferenceShapeUniformityScore:0.0}% areaQuality={selectedProjectionValidation.ReferenceShapeScore:0.0}/500 weakestArea={selectedProjectionValidation.WeakestZoneRecallPercent:0.0}% precision={selectedProjectionValidation.ReferenceShapePrecisionScore:0.0}% weakestPrecision={selectedProjectionValidation.ReferenceShapeWeakestPrecisionScore:0.0}% excessMax={selectedProjectionValidation.ReferenceShapeWorstExcessAreaPercent:0.0}% blackScore={selectedProjectionValidation.ReferenceShapeBlackScore:0.0} noise={selectedProjectionValidation.ChangeNoisePercent:0.00}% bgWeak={selectedProjectionValidation.WeakestBackgroundMean:0.00} bgRange={selectedProjectionValidation.BackgroundRange:0.00} stripe={selectedProjectionValidation.ProfileStripeScore:0.00} whiteClip={selectedProjectionValidation.ClippedRoiPercent:0.00}% class={selectedProjectionValidation.HardRejectReason} score={selectedScore:0.00}");
            if (WriteDebugImages && selectedProjectionDebugImage is not null)
            {
                // The first attempt writes a fixed name and retries add the attempt index, so
                // retry images don't overwrite the first.
                string calibrationDebugName = finalValidationAttempt == 0
                    ? "calibration_04_selected_projected"
                    : $"calibration_04_selected_projected_retry_{finalValidationAttempt}";
                SaveImageWithAnnotations(
                    calibrationDebugName,
                    false,
                    selectedProjectionDebugImage,
                    BuildCalibrationDebugAnnotationsV2(
                        winningParameters,
                        "selected",
                        selectedScore,
                        selectedMarkerCount,
                        selectedProjectionValidation),
                    writeEmbeddedMetadata: true);
            }
            // Acceptance also depends on the geometry mode fixed earlier and on the edge-dilution
            // flag of the current winner.
            bool selectedCandidatePassed = IsProjectedMarkerValidationAcceptable(
                selectedMarkerCount,
                selectedImageQuality,
                selectedProjectionValidation,
                allowCandidateMarkerGeometry,
                candidateMarkerEdgeDilution);
            // Stability is checked only against an earlier pass; drift is relative to max(1,
            // |last|), so a last score of 50 tolerates up to 54 (8%) but fails at 55 (10%).
            if (selectedCandidatePassed && !double.IsNaN(lastFinalValidationScore))
            {
                double scoreDrift = Math.Abs(selectedScore - lastFinalValidationScore) / Math.Max(1.0, Math.Abs(lastFinalValidationScore));
                double areaDrift = Math.Abs(selectedProjectionValidation.ReferenceShapeAreaScore - lastFinalValidationShapeArea) / Math.Max(1.0, Math.Abs(lastFinalValidationShapeArea));
                if (scoreDrift > 0.08 || areaDrift > 0.10)
                {
                    selectedCandidatePassed = false;
                    Debug.Log($"Selected projected marker validation rejected as unstable: scoreDrift={scoreDrift * 100.0:0.0}% areaDrift={areaDrift * 100.0:0.0}%");
                }
            }
            if (selectedCandidatePassed)
            {
                // Records this pass as the new baseline for the next drift check.
                finalValidationSuccessCount++;
                lastFinalValidationScore = selectedScore;
                lastFinalValidationShapeArea = selectedProjectionValidation.ReferenceShapeAreaScore;
                // A passing frame with detected markers re-locks the area so later use reflects
                // the final parameters.
                if (selectedMarkersFound && TryLockProjectedAreaFromMarkers(calibrationParameterTuningImage.size(), selectedMarkerRefinedCorners, selectedMarkerCorners, out Mat finalizedProjectedArea))
                {
                    selectedProjectedArea?.release();
                    selectedProjectedArea = finalizedProjectedArea;
                    Debug.Log($"Projected marker corners refreshed with selected parameters {winningParameters}");
                }
                // The per-attempt Mats are released on every path through the loop before continue
                // or break.
                selectedCleanImage.release();
                selectedReferenceImage.release();
                selectedProjectionDebugImage?.release();

                // Two passes without a failure in between end the loop; any failure below resets
                // the count to zero.
                if (finalValidationSuccessCount >= 2)
                {
                    projectedMarkerTuningSucceeded = true;
                    Debug.Log($"Selected projected marker candidate passed {finalValidationSuccessCount} validations");
                    break;
                }

                Debug.Log("Selected projected marker candidate passed first validation; repeating for stability");
                continue;
            }
            // Keyed by exposure, gain and brightness, so each parameter set gets its own retry and
            // failure tracking.
            string selectedProjectionValidationKey = $"{winningParameters.Exposure}:{winningParameters.Gain}:{winningParameters.Brightness}";
            if (selectedProjectionValidation.IsHardRejected &&
                selectedProjectionValidation.HardRejectReason == "large_area" &&
                !tuningRetryContexts.Contains(selectedProjectionValidationKey))
            {
                // A one-frame large-area result can come from a stale frame or an
                // outlier mask. Give the same emitted pattern another full settling
                // window, then let the normal second-pass validation decide.
                tuningRetryContexts.Add(selectedProjectionValidationKey);
                // Raises the shared settling budgets to at least 12 frames and 5 discarded frames;
                // Max keeps any larger values, and they stay raised after this method returns.
                calibrationSettlingFrameBudget = Mathf.Max(calibrationSettlingFrameBudget, 12);
                calibrationPatternSettlingFrameBudget = Mathf.Max(calibrationPatternSettlingFrameBudget, 12);
                calibrationSettlingDiscardFrames = Mathf.Max(calibrationSettlingDiscardFrames, 5);
                Debug.Log($"Selected projected marker validation large_area will be retried before rejection: {winningParameters} cameraBudget={calibrationSettlingFrameBudget} patternBudget={calibrationPatternSettlingFrameBudget} discard={calibrationSettlingDiscardFrames}");
                // Resets the stability baseline so the retry must pass twice from scratch; this
                // retry is not counted in the failure counts below.
                finalValidationSuccessCount = 0;
                lastFinalValidationScore = double.NaN;
                lastFinalValidationShapeArea = double.NaN;
                selectedCleanImage.release();
                selectedReferenceImage.release();
                selectedProjectionDebugImage?.release();
                continue;
            }
            // Any ordinary failure resets the streak and the drift baseline.
            finalValidationSuccessCount = 0;
            lastFinalValidationScore = double.NaN;
            lastFinalValidationShapeArea = double.NaN;
            if (!selectedProjectionValidationCounts.ContainsKey(selectedProjectionValidationKey))
                selectedProjectionValidationCounts[selectedProjectionValidationKey] = 0;
            selectedProjectionValidationCounts[selectedProjectionValidationKey]++;
            // The first failure of a key retries the same set; only a second failure excludes it.
            if (selectedProjectionValidationCounts[selectedProjectionValidationKey] < 2)
            {
                Debug.Log($"Selected projected marker validation failed once; retrying same candidate before rejection: {winningParameters}");
                selectedCleanImage.release();
                selectedReferenceImage.release();
                selectedProjectionDebugImage?.release();
                continue;
            }

            // Adding the set to the failure list lets the next selection pick something else from
            // the ranking.
            calibrationFailureParameters.Add(winningParameters);
            CalibrationCameraParameters fallbackParameters = SelectProjectedMarkerWinner(
                projectedMarkerRanking,
                winningParameters,
                winningScore,
                calibrationFailureParameters,
                allowCandidateMarkerGeometry,
                out double fallbackScore,
                out string fallbackSelectionReason);
            // A returned set equal to the current winner means no alternate exists, so the loop
            // stops and tuning is left as failed.
            if (SameCalibrationParameters(fallbackParameters, winningParameters))
            {
                Debug.Log($"Selected projected marker validation failed, but no alternate candidate was available: markers={selectedMarkerCount} changes={selectedProjectionValidation.ReferenceShapeCount} clipped={selectedProjectionValidation.ClippedRoiPercent:0.00}%");
                selectedCleanImage.release();
                selectedReferenceImage.release();
                selectedProjectionDebugImage?.release();
                break;
            }

            Debug.Log($"Selected projected marker validation failed (markers={selectedMarkerCount}, changes={selectedProjectionValidation.ReferenceShapeCount}, clipped={selectedProjectionValidation.ClippedRoiPercent:0.00}%); trying alternate by {fallbackSelectionReason}: {fallbackParameters}");
            // The alternate becomes the winner; its key has its own failure count, so it also gets
            // up to two tries.
            winningParameters = fallbackParameters;
            winningScore = fallbackScore;
            candidateMarkerEdgeDilution = fallbackSelectionReason.Contains("stripe");
            selectedCleanImage.release();
            selectedReferenceImage.release();
            selectedProjectionDebugImage?.release();
        }
        // The five-cross pattern is left on screen whether tuning passed, ran out of alternates or
        // used up its attempts.
        showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.FiveCrosses);

        // Only a break after two stable validations sets this flag; running out of attempts or
        // alternates leaves it false.
        if (projectedMarkerTuningSucceeded)
        {
            Debug.Log($"Selected projected marker camera parameters: {winningParameters} score={winningScore:0.00}");
            yield break;
        }
        Debug.Log($"Projected marker camera parameter tuning failed: no candidate passed two stable validations; last candidate={winningParameters}");
        yield break;
    }

    

    /// <summary>
    /// Runs the camera parameter step, then projector corner and homography detection, then impact
    /// measurement, and finally sets cameraCalibrated and projectionCalibrated from what succeeded.
    /// </summary>
    private IEnumerator DelegateCalibrateGeometry(bool tuneCameraParameters = true, int additionalExposureNeighborMask = 0, int screenWidth = -1, int screenHeight = -1, Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern = null, List<int> requestedCameraParameters = null, Func<IEnumerator> calibrateGeometry = null, Action<List<Vector2>> showCalibrationImpactPositions = null)
    {
        Mat image = new Mat();
        Mat imageShow = new Mat();
        // Yields one frame before any calibration work starts.
        yield return null;
        bool projectionPointsCalibrated = false;
        bool cameraTransformCalibrated = false;
        bool cameraParameterCalibrated = false;

        // Rows for Exposure, Gain, Brightness; cols for tuneCamera, detectMarkers, detectHomography, calculateCamPos
        calibrationMap = new int[3, 4] {{1,1,1,1}, {1,1,1,1}, {1,1,1,1}};

        // calibrationMap is all ones just above, so both checks hold and exposure -4 and
        // brightness 128 are always set as starting values.
        if (calibrationMap[0, 0] == 1)
            Exposure = -4;
        if (calibrationMap[2, 0] == 1)
            Brightness = 128;

        // Starts the webcam at 1280×720 and 60 fps only if the provider is not running yet.
        if (!Instance.imageProvider.Started)
            Instance.imageProvider.StartWebcamPlayer(-1, 1280, 720, 60);

        // There are three modes: full tuning with a 6 s area-search timeout, walking the requested
        // parameter sets, or neither, which logs an error and exits before any geometry step or
        // flag update.
        if (tuneCameraParameters)
        {
            yield return TuneCameraParametersForProjectedMarkers(6, showCalibrationPattern);
        }
        else if (requestedCameraParameters is not null)
        {
            Mat parameterMeasurementImage = new Mat();
            List<Vector2> testedBrightnessGainPairs = new List<Vector2>();
            foreach (int parameterSetIndex in requestedCameraParameters)
            {
                // Each requested integer is cast to the parameter-set enum; the Standard set first
                // tries full tuning and skips the brightness/gain pairs if it succeeds.
                xpc.xPCEnum parameterSet = (xpc.xPCEnum)parameterSetIndex;
                if (parameterSet == xpc.xPCEnum.Standard)
                {
                    yield return TuneCameraParametersForProjectedMarkers(6, showCalibrationPattern);
                    if (projectedMarkerTuningSucceeded)
                        continue;
                }
                foreach (List<uint> brightnessGain in brightnessGainValues)
                {
                    // Exposure is the negative base-2 log of the set's angulo value, capped at 3;
                    // a value of 8 gives -3, and 1/16 gives 4, which is capped to 3.
                    float exposure = -Mathf.Log(angulo[(int)parameterSet], 2);
                    exposure = Mathf.Min(exposure, 3f);
                    // Index 0 of each pair is brightness and index 1 is gain; both are written to
                    // the camera properties before exposure.
                    Brightness = (int)brightnessGain[0];
                    Gain = (int)brightnessGain[1];
                    testedBrightnessGainPairs.Add(new Vector2(Brightness, Gain));
                    Exposure = exposure;
                    // Clears the flag, then repeats DelegateCalibrateCameraParameters up to
                    // CalibrationParameterRedetermineStepLimit times.
                    cameraParameterCalibrated = false;
                    for (int cameraParameterAdjustStep = 0; !cameraParameterCalibrated && cameraParameterAdjustStep < CalibrationParameterRedetermineStepLimit; cameraParameterAdjustStep++)
                    {
                        yield return DelegateCalibrateCameraParameters(false);
                    }
                    Debug.Log("Camera parameter calibration successfully determined");
                    // Applies the set index with this pair's brightness and gain, then captures a
                    // measurement image and copies the provider's frame into the local buffer.
                    ApplyCalibrationCameraParameters(new CalibrationCameraParameters((int)parameterSet, (int)brightnessGain[0], (int)brightnessGain[1]));
                    yield return CaptureSingleCalibrationMeasurementImage("requested parameter set " + parameterSet);
                    imageProvider.getImage(0).copyTo(parameterMeasurementImage);
                    // Perceptual coefficients are stored for a pair only while projected marker
                    // tuning has not succeeded.
                    if (!projectedMarkerTuningSucceeded)
                        StorePerceptualCoefficients(parameterSet, Brightness, Gain);
                    Debug.Log($"Moved to next brightness value corresponding to set: {Exposure}");
                }
            }
            parameterMeasurementImage.release();
            // Parameters are stored once, after every requested set and pair has been processed.
            StoreCalibrationParameters();
            if (projectedMarkerTuningSucceeded)
            {
                // On success the Standard set is applied with whatever brightness and gain the
                // properties hold after the loop.
                ApplyCalibrationCameraParameters(new CalibrationCameraParameters(
                    (int)xpc.xPCEnum.Standard,
                    (int)Brightness,
                    (int)Gain));
            }
            else
            {
                Debug.LogWarning("Skipping final projected CameraParameters storage because projected marker tuning did not select a solution");
            }
        } 
        else
        {
            Debug.LogError("No tuning or setting of camera parameters based on marker requested!");
            yield break;
        }

        // For each found projector id, the expected display coordinate and the mean detected
        // corner are appended to the shared point lists, keeping the two lists in matching order.
        if (FindProjectorCorners(image, out List<Mat> projectorCorners, out List<int> projectionId))
        {
            for (int projectionIndex = 0; projectionIndex < projectionId.Count; projectionIndex++)
            {
                calibrationPoints.Add(GetProjectionCoordinates(widthDisplay, heightDisplay, projectionId[projectionIndex]));
                calibrationDetectedPoints.Add(GetMeanProjectorCoordinates(projectorCorners[projectionIndex]));
                projectionPointsCalibrated = true;
            }
            StoreProjectionPoints(calibrationPoints, calibrationDetectedPoints);
        } else {
            Debug.LogError("Projection Point Calibration: Not all ChArUco Markers found");
        }
        // The homography comes from the markers found with the given screen size and is needed for
        // camera position calibration below.
        if (FindArUcoMarkers(image, out List<Mat> arUcoMarkerRefinedCorners, out Mat arUcoMarkerIds, useWarpedImage: false, screenWidth: screenWidth, screenHeight: screenHeight) && FindHomography(defaultProjectionReferenceImage, null, arUcoMarkerRefinedCorners, arUcoMarkerIds, image))
        {
            // Warp to projected image space for result visualization only.
            Imgproc.warpPerspective(image, imageWarped, homography, new Size(widthDisplay, widthDisplay / arScreenRatio));

            // The output height is the display width divided by the aspect ratio, so 1920 wide at
            // 16:9 gives 1080.
            yield return SmartCameraVisualizationSystem.Instance.FillScreenWithImage(imageWarped, removeCross: true, removeCreditsAndName: false);

            if (WriteDebugImages)
                SaveImage("calibration_warped");

            cameraTransformCalibrated = true;
            Debug.Log("ArUco Homography successfully determined");
        } else {
            Debug.LogError("ArUco Marker Calibration: Not all ArUco Markers found");
        }

        // Both the projector points and the homography must succeed, or the impact measurement is
        // skipped and the camera flag stays false.
        if (cameraTransformCalibrated && projectionPointsCalibrated)
        {
            Mat distortedCalibrationPoints = null;
            List<Vector2> impactPositions = new List<Vector2>();
            // The first callback measures: it copies the detected points into a clone of the
            // expected points with matching type, keeps the impacts and returns a position error,
            // or 0 when activity is off.
            yield return ProjectValidationPointsAndMeasureImpacts(impactList =>
                {
                    distortedCalibrationPoints = calibrationPoints.clone();
                    calibrationDetectedPoints.ConvertTo(distortedCalibrationPoints, distortedCalibrationPoints.type());
                    impactPositions = impactList;
                    return activity ? GetCameraPositionParameters(calibrationPoints, distortedCalibrationPoints) : 0d;
                },
                (error, settleReason) =>
                {
                    // The success callback stores data and marks the camera parameters calibrated,
                    // which cameraCalibrated needs below.
                    StoreCalibrationData();
                    cameraParameterCalibrated = true;
                    Debug.Log($"Calibration successfully determined in {settleReason} with mean error: {error}");
                    if (showCalibrationImpactPositions is not null && calibrationDetectedPoints is not null && calibrationDetectedPoints.total() > 0)
                    {
                        // The mean of all detected points becomes a single impact position; points
                        // (100,200) and (300,400) give (200,300).
                        Vector2 calibratedImpactSum = Vector2.zero;
                        for (int calibrationOrder = 0; calibrationOrder < calibrationDetectedPoints.total(); calibrationOrder++)
                        {
                            double[] impactPoint = calibrationDetectedPoints.get(calibrationOrder);
                            calibratedImpactSum += new Vector2((float)impactPoint[0], (float)impactPoint[1]);
                        }
                        List<Vector2> calibratedOrderImpactPositions = new List<Vector2> { calibratedImpactSum / calibrationDetectedPoints.total() };
                        showCalibrationImpactPositions(calibratedOrderImpactPositions);
                        RepositionCalibrationPointsToImpactCenter(calibratedOrderImpactPositions);
                    }
                    return Task.CompletedTask;
                },
                () =>
                {
                    // On failure cameraParameterCalibrated stays false, so cameraCalibrated ends
                    // false.
                    Debug.Log("Calibration computation returned false");
                    return Task.CompletedTask;
                });
        } else {
            Debug.LogError($"Camera Position Calibration point estimations (Markers or Projection) not all found: Projection: {projectionPointsCalibrated} Marker: {cameraTransformCalibrated}");
        }
        
        image.release();
        imageShow.release();

        // Clears the warped image shown on screen during calibration.
        SmartCameraVisualizationSystem.Instance.ResetScreenFilling();
        // Camera calibration needs all three steps; projection calibration also needs projected
        // marker tuning to have succeeded.
        cameraCalibrated = cameraParameterCalibrated && projectionPointsCalibrated && cameraTransformCalibrated;
        projectionCalibrated = cameraCalibrated && projectedMarkerTuningSucceeded;
        Debug.Log($"Final status - Camera: {cameraCalibrated} Projection: {projectionCalibrated}");
    }
    
}
