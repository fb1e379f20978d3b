/*
 * Runs the projected-marker camera tuning as a hand-written coroutine that drives several nested
 * coroutines in turn and passes each of their yields on to the caller as a null yield. It first
 * locks the projected field from ArUco markers. It then searches exposure, gain and brightness one
 * axis at a time, each axis starting from the previous axis's winner, and can add requested
 * exposure-neighbor branches. Every pass writes its scores into the shared candidateResults table.
 * Up to three ranked candidates are validated repeatedly; if none is confirmed, plan b may search
 * more exposures and up to three final-table candidates are validated. The chosen parameters are
 * applied and allowed to settle, the readback values are stored on the owning SmartCamera, and
 * frameGray and lockedScoringMask are released when the run ends normally.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using OpenCVForUnity.CoreModule;

public partial class SmartCamera : Singleton<SmartCamera> {
  private sealed partial class ProjectedMarkerTuningRun : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
    /// <summary>
    /// Drives the tuning coroutine as a resumable state machine. state holds the resume point: 0 is
    /// the start and 1 to 13 are the points where a nested coroutine yielded. -1 means running or
    /// done, and -3 means running inside the neighbour-branch loop while neighborBranchEnumerator is live. Each yield
    /// sets currentValue to null and returns true, so the caller sees one frame wait per nested yield.
    /// </summary>
    bool System.Collections.IEnumerator.MoveNext() {
      // Set to true just before every return, including yields, so the finally block can tell a
      // normal exit from an escaping exception.
      bool exitedNormally = false;
      try {
        // resume is a local copy of the saved resume point. Each resume block sets it back to 0
        // once it has re-entered its step, so the checks that follow behave as on a fresh pass.
        int resume = state;
        SmartCamera smartCamera = owner;
        // Any state outside 0 to 13 means the run is already active (-1 or -3) or finished, so a
        // re-entrant or late call just reports the end.
        if (resume < 0 || resume > 13) {
          exitedNormally = true;
          return false;
        }

        if (resume == 0) {
          // While a step is running, state stays -1 so that a nested call to MoveNext from inside
          // a pass returns false instead of re-entering.
          state = -1;
          // The settling window is at least the camera frame rate. For example, with Fps 60 and a
          // smaller constant, 60 frames are used per candidate.
          settlingFrames = Math.Max(CalibrationSettlingAbsoluteMaxFrames, smartCamera.imageProvider.Fps);
          smartCamera.projectedMarkerTuningSucceeded = false;
          // Only bit 0 (J-) and bit 1 (J+) are meaningful. For example, a mask of 7 becomes 3 and
          // a mask of 4 becomes 0, which disables neighbor branches.
          additionalExposureNeighborMask &= 3;
          // currentParameters keeps the caller's start values and is used only for ArUco field
          // acquisition. The startParameters field is overwritten below.
          SmartCamera.CalibrationCameraParameters currentParameters = smartCamera.NormalizeCalibrationParametersForCameraCapabilities(startParameters);
          SmartCamera.CalibrationCameraParameters defaultParameters = smartCamera.NormalizeCalibrationParametersForCameraCapabilities(SmartCamera.CalibrationStartParameters);
          exposureSupported = !smartCamera.IsCalibrationAxisUnsupported(SmartCamera.CalibrationSearchAxis.Exposure);
          gainSupported = !smartCamera.IsCalibrationAxisUnsupported(SmartCamera.CalibrationSearchAxis.Gain);
          brightnessSupported = !smartCamera.IsCalibrationAxisUnsupported(SmartCamera.CalibrationSearchAxis.Brightness);
          // A controllable axis starts its search from a fixed base (gain 0, brightness 128). An
          // uncontrollable axis is pinned to the camera's default value, so every later parameter
          // set carries that value unchanged.
          this.baseGain = (gainSupported ? 0 : defaultParameters.Gain);
          this.baseBrightness = (brightnessSupported ? 128 : defaultParameters.Brightness);
          // The search start always takes its exposure from the default parameters, not from the
          // caller, and combines it with the base gain and brightness chosen above.
          startParameters = new SmartCamera.CalibrationCameraParameters(defaultParameters.Exposure, this.baseGain, baseBrightness);
          selectedParameters = startParameters;
          selectedScore = -1d;
          selectedReason = "";
          // frameGray is allocated here and shared by every pass. Each of the three normal false
          // returns after this point releases it.
          frameGray = new OpenCVForUnity.CoreModule.Mat();
          candidateResults = new System.Collections.Generic.List<SmartCamera.ProjectedMarkerCandidateResult>();
          rejectedCandidateKeys = new System.Collections.Generic.HashSet<string>();
          // lockedScoringMask stays null until the field lock succeeds. The failure path below
          // therefore releases only frameGray.
          lockedScoringMask = null;
          UnityEngine.Debug.Log("Start projected marker camera parameter tuning with strict binary five-cross search");
          string mode = smartCamera.imageProvider.UsesAutomaticExposure ? "automatic" : "manual";
          UnityEngine.Debug.Log($"Projected marker tuning starts after ArUco field acquisition: current={currentParameters} fixed={startParameters} requestedNeighbors=J-:{0 != (additionalExposureNeighborMask & 1)}/J+:{0 != (additionalExposureNeighborMask & 2)} supported=E:{exposureSupported}/G:{gainSupported}/B:{brightnessSupported} mode={mode}");
          fieldSearchState = new SmartCamera.ArUcoFieldSearchState();
          // The acquisition coroutine reports its outcome through fieldSearchState rather than
          // through its yields, so that state is read only after MoveNext returns false.
          fieldAcquisition = smartCamera.LockProjectedFieldFromArucoMarkers(currentParameters, frameGray, showCalibrationPattern, fieldSearchState);
        }

        if (resume == 0 || resume == 1) {
          if (resume == 1) {
            state = -1;
            resume = 0;
          }
          // Each yield of the field acquisition is passed on as one null yield and resumes here at
          // state 1.
          if (fieldAcquisition.MoveNext()) {
            currentValue = null;
            state = 1;
            exitedNormally = true;
            return true;
          }
          // Without a locked mask nothing can be scored. Only frameGray is released here because lockedScoringMask has
          // not been taken yet.
          if (!fieldSearchState.Succeeded || fieldSearchState.LockedScoringMask == null) {
            GaltedorLog.Essential("Projected marker camera parameter tuning failed: ArUco field could not be locked");
            frameGray.release();
            exitedNormally = true;
            return false;
          }
          lockedScoringMask = fieldSearchState.LockedScoringMask;
          // The field-lock parameters stay selected if exposure is searched but no exposure winner
          // is found below, and the gain pass then starts from their exposure.
          selectedParameters = smartCamera.NormalizeCalibrationParametersForCameraCapabilities(fieldSearchState.LockedParameters);
          UnityEngine.Debug.Log($"Projected marker field acquisition selected {selectedParameters}; strict five-cross search follows");
          if (exposureSupported) {
            // The exposure pass starts from startParameters, so gain and brightness are at their
            // base values while exposure is scored.
            activePass = smartCamera.RunLocalProjectedMarkerExposurePass(startParameters, settlingFrames, frameGray, lockedScoringMask, candidateResults, showCalibrationPattern);
          } else {
            // Without exposure control, the field-lock parameters are replaced by the fixed start
            // values.
            selectedParameters = startParameters;
            UnityEngine.Debug.Log($"Projected marker main exposure fixed to actual automatic-camera value: {selectedParameters.Exposure}");
          }
        }

        // Entered either when resuming at state 2 or on a fresh pass that just created the
        // exposure pass. When exposure is unsupported, activePass is never touched here.
        if (resume == 2 || (resume == 0 && exposureSupported)) {
          if (resume == 2) {
            state = -1;
            resume = 0;
          }
          if (activePass.MoveNext()) {
            currentValue = null;
            state = 2;
            exitedNormally = true;
            return true;
          }
          // Only results for exposures from -11 to -1 that were scored around startParameters are
          // considered for the exposure winner.
          List<SmartCamera.ProjectedMarkerCandidateResult> exposureResults = smartCamera.GetAxisResults(candidateResults, SmartCamera.CalibrationSearchAxis.Exposure, startParameters, -11, -1);
          SmartCamera.ProjectedMarkerCandidateResult bestExposure;
          if (smartCamera.TrySelectBestStrictAxisResult(exposureResults, out bestExposure)) {
            // The gain and brightness are reset to their base values so that the gain pass is
            // measured with the same brightness as the exposure pass, not with whatever the
            // winning exposure candidate used.
            selectedParameters = new SmartCamera.CalibrationCameraParameters(bestExposure.Parameters.Exposure, baseGain, baseBrightness);
            UnityEngine.Debug.Log($"Projected marker main exposure fixed winner: {selectedParameters}; {SmartCamera.ProjectedMarkerTableReason(bestExposure)}");
          }
          activePass = null;
        }

        if (resume == 0) {
          // mainExposureWinner is recorded even without an exposure winner. It then holds the
          // field-lock or start exposure and anchors the neighbor branches and the pre-plan-b
          // validation set.
          exposureSelection.mainExposureWinner = selectedParameters.Exposure;
          exposureSelection.prePlanBValidationExposures = new HashSet<int> { exposureSelection.mainExposureWinner };
          smartCamera.LogProjectedMarkerTableRanking(candidateResults, "after main exposure");
          gainPassBase = new SmartCamera.CalibrationCameraParameters(selectedParameters.Exposure, baseGain, baseBrightness);
          if (gainSupported) {
            // Gain is scored at the main exposure. The result filter below uses the same outer
            // bounds, 0 and 100.
            activePass = smartCamera.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Gain, gainPassBase, 0, 50, 100, "main", settlingFrames, frameGray, lockedScoringMask, candidateResults, showCalibrationPattern);
          } else {
            UnityEngine.Debug.Log($"Projected marker main gain fixed to actual camera value: {selectedParameters.Gain}");
          }
        }

        if (resume == 3 || (resume == 0 && gainSupported)) {
          if (resume == 3) {
            state = -1;
            resume = 0;
          }
          if (activePass.MoveNext()) {
            currentValue = null;
            state = 3;
            exitedNormally = true;
            return true;
          }
          List<SmartCamera.ProjectedMarkerCandidateResult> gainResults = smartCamera.GetAxisResults(candidateResults, SmartCamera.CalibrationSearchAxis.Gain, gainPassBase, 0, 100);
          SmartCamera.ProjectedMarkerCandidateResult bestGain;
          if (smartCamera.TrySelectBestStrictAxisResult(gainResults, out bestGain)) {
            // Only the gain is taken from the winning result. The exposure stays at the main
            // winner and the brightness returns to its base value for the brightness pass.
            selectedParameters = new SmartCamera.CalibrationCameraParameters(selectedParameters.Exposure, bestGain.Parameters.Gain, baseBrightness);
            UnityEngine.Debug.Log($"Projected marker main gain fixed winner: {selectedParameters}; {SmartCamera.ProjectedMarkerTableReason(bestGain)}");
          }
          activePass = null;
        }

        if (resume == 0) {
          smartCamera.LogProjectedMarkerTableRanking(candidateResults, "after main gain");
          brightnessPassBase = new SmartCamera.CalibrationCameraParameters(selectedParameters.Exposure, selectedParameters.Gain, baseBrightness);
          if (brightnessSupported) {
            // Brightness is scored at the main exposure and gain winners. The filter below uses
            // the same outer bounds, 0 and 205.
            activePass = smartCamera.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Brightness, brightnessPassBase, 0, 128, 205, "main", settlingFrames, frameGray, lockedScoringMask, candidateResults, showCalibrationPattern);
          } else {
            UnityEngine.Debug.Log($"Projected marker main brightness fixed to actual camera value: {selectedParameters.Brightness}");
          }
        }

        if (resume == 4 || (resume == 0 && brightnessSupported)) {
          if (resume == 4) {
            state = -1;
            resume = 0;
          }
          if (activePass.MoveNext()) {
            currentValue = null;
            state = 4;
            exitedNormally = true;
            return true;
          }
          List<SmartCamera.ProjectedMarkerCandidateResult> brightnessResults = smartCamera.GetAxisResults(candidateResults, SmartCamera.CalibrationSearchAxis.Brightness, brightnessPassBase, 0, 205);
          SmartCamera.ProjectedMarkerCandidateResult bestBrightness;
          if (smartCamera.TrySelectBestStrictAxisResult(brightnessResults, out bestBrightness)) {
            // Unlike the earlier axes, the winning result's parameters are taken as a whole,
            // because brightness is the last axis of the main search.
            selectedParameters = bestBrightness.Parameters;
            UnityEngine.Debug.Log($"Projected marker main brightness fixed winner: {selectedParameters}; {SmartCamera.ProjectedMarkerTableReason(bestBrightness)}");
          }
          activePass = null;
        }

        bool evaluateAutomaticCamera = false;
        // Runs whenever the table is still empty after the three axes. In that case, the single
        // current parameter set is scored so that later ranking has at least one real measurement.
        if (resume == 0 && candidateResults.Count == 0) {
          UnityEngine.Debug.Log("All manual camera axes are unavailable; evaluating one settled automatic-camera candidate");
          GaltedorLog.Essential("Camera calibration limited: exposure/gain/brightness controls unavailable; external automatic-camera state only, not optimized camera parameters");
          activePass = smartCamera.EvaluateProjectedMarkerCandidates(new System.Collections.Generic.List<SmartCamera.CalibrationCameraParameters> { selectedParameters }, "automatic camera fixed controls", settlingFrames, frameGray, lockedScoringMask, candidateResults, showCalibrationPattern);
          evaluateAutomaticCamera = true;
        }

        // Entered on a fresh pass only when the automatic-camera candidate was just created, or
        // when resuming at state 5.
        if (resume == 5 || evaluateAutomaticCamera) {
          if (resume == 5) {
            state = -1;
            resume = 0;
          }
          if (activePass.MoveNext()) {
            currentValue = null;
            state = 5;
            exitedNormally = true;
            return true;
          }
          activePass = null;
        }

        bool runNeighborBranches = false;
        if (resume == 0) {
          smartCamera.LogProjectedMarkerTableRanking(candidateResults, "after main brightness");
          // Neighbor branches vary exposure, so they are skipped entirely when exposure cannot be
          // set.
          if (additionalExposureNeighborMask != 0 && !exposureSupported) {
            UnityEngine.Debug.Log("Requested J exposure-neighbor branches ignored because exposure is not controllable; Quick Setup and the automatic-camera candidate remain unchanged");
          } else if (additionalExposureNeighborMask != 0) {
            SmartCamera.NeighborBranchRequests neighborRequests = default(SmartCamera.NeighborBranchRequests);
            neighborRequests.requestedNeighborBranches = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>();
            neighborRequests.requestedNeighborExposures = new System.Collections.Generic.HashSet<int>();
            if ((additionalExposureNeighborMask & 1) != 0) {
              // J- uses the main exposure plus one and J+ uses minus one. For example, a winner of
              // -6 requests -5 for J- and -7 for J+. exposureSelection is passed by reference, so
              // the request helper can update the pre-plan-b exposure set.
              SmartCamera.RequestNeighborBranch(exposureSelection.mainExposureWinner + 1, "J-", ref exposureSelection, ref neighborRequests);
            }
            if ((additionalExposureNeighborMask & 2) != 0) {
              SmartCamera.RequestNeighborBranch(exposureSelection.mainExposureWinner - 1, "J+", ref exposureSelection, ref neighborRequests);
            }
            // The enumerator is stored in a field so that iteration can continue across yields at
            // states 6 to 8.
            neighborBranchEnumerator = neighborRequests.requestedNeighborBranches.GetEnumerator();
            // State -3 marks that neighborBranchEnumerator is live, so disposing the coroutine mid-loop also disposes
            // the enumerator.
            state = -3;
            runNeighborBranches = true;
          }
        }

        if (runNeighborBranches || resume == 6 || resume == 7 || resume == 8) {
          // On a resume at state 6, 7 or 8, resume is non-zero, so the loop is entered without
          // advancing the enumerator. The interrupted branch then continues with the current
          // loopValue and loopLabel.
          while (resume != 0 || neighborBranchEnumerator.MoveNext()) {
            if (resume == 0) {
              var current = neighborBranchEnumerator.Current;
              loopValue = current.Key;
              loopLabel = current.Value;
              // Each branch restarts from the base gain and brightness at its neighbor exposure,
              // independent of the main gain and brightness winners.
              branchBaseParameters = new SmartCamera.CalibrationCameraParameters(loopValue, baseGain, baseBrightness);
              UnityEngine.Debug.Log($"Requested automatic calibration branch {loopLabel} starts: mainExposureWinner={exposureSelection.mainExposureWinner} neighborExposure={loopValue} gain={baseGain} brightness={baseBrightness}");
              if (gainSupported) {
                activePass = smartCamera.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Gain, branchBaseParameters, 0, 50, 100, $"requested {loopLabel} exp {loopValue}", settlingFrames, frameGray, lockedScoringMask, candidateResults, showCalibrationPattern);
              }
            }

            // As on the main path, this is entered either for a newly created gain pass or when
            // resuming mid-pass at state 6.
            if (resume == 6 || (resume == 0 && gainSupported)) {
              if (resume == 6) {
                // Resumes inside the branch loop return to -3, not -1, so neighborBranchEnumerator stays covered by
                // disposal.
                state = -3;
                resume = 0;
              }
              if (activePass.MoveNext()) {
                currentValue = null;
                state = 6;
                exitedNormally = true;
                return true;
              }
              activePass = null;
            }

            if (resume == 0) {
              List<SmartCamera.ProjectedMarkerCandidateResult> neighborGainResults = smartCamera.GetAxisResults(candidateResults, SmartCamera.CalibrationSearchAxis.Gain, branchBaseParameters, 0, 100);
              // If gain is not searchable or has no winner, the branch keeps its base gain.
              SmartCamera.CalibrationCameraParameters neighborGainWinner = branchBaseParameters;
              SmartCamera.ProjectedMarkerCandidateResult neighborGain;
              if (gainSupported && smartCamera.TrySelectBestStrictAxisResult(neighborGainResults, out neighborGain)) {
                neighborGainWinner = new SmartCamera.CalibrationCameraParameters(loopValue, neighborGain.Parameters.Gain, baseBrightness);
                UnityEngine.Debug.Log($"Requested automatic calibration branch {loopLabel}: gain fixed winner {neighborGainWinner}; {SmartCamera.ProjectedMarkerTableReason(neighborGain)}");
              }
              // Brightness is searched at the branch exposure using that branch's gain winner. If
              // gain was fixed or had no winner, branchBaseParameters's gain is kept.
              branchPassParameters = new SmartCamera.CalibrationCameraParameters(loopValue, neighborGainWinner.Gain, baseBrightness);
              if (brightnessSupported) {
                activePass = smartCamera.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Brightness, branchPassParameters, 0, 128, 205, $"requested {loopLabel} exp {loopValue}", settlingFrames, frameGray, lockedScoringMask, candidateResults, showCalibrationPattern);
              }
            }

            if (resume == 7 || (resume == 0 && brightnessSupported)) {
              if (resume == 7) {
                state = -3;
                resume = 0;
              }
              // A yield of the brightness pass resumes at state 7, which skips the gain step and
              // the brightness-pass setup for this branch.
              if (activePass.MoveNext()) {
                currentValue = null;
                state = 7;
                exitedNormally = true;
                return true;
              }
              activePass = null;
            }

            // Runs only when neither gain nor brightness passes ran for this branch and the table
            // has no result for branchBaseParameters yet. This avoids scoring the same combination twice.
            bool evaluateFixedControls = resume == 0 && !(gainSupported || brightnessSupported || smartCamera.HasProjectedMarkerResult(candidateResults, branchBaseParameters));
            if (evaluateFixedControls) {
              activePass = smartCamera.EvaluateProjectedMarkerCandidates(new System.Collections.Generic.List<SmartCamera.CalibrationCameraParameters> { branchBaseParameters }, $"requested {loopLabel} exp {loopValue} fixed controls", settlingFrames, frameGray, lockedScoringMask, candidateResults, showCalibrationPattern);
            }

            // Entered only for the newly created fixed-controls evaluation or when resuming at
            // state 8.
            if (resume == 8 || evaluateFixedControls) {
              if (resume == 8) {
                state = -3;
                resume = 0;
              }
              if (activePass.MoveNext()) {
                currentValue = null;
                state = 8;
                exitedNormally = true;
                return true;
              }
              activePass = null;
            }

            // The branch's brightness winner is only logged. Branch results affect the outcome
            // only through candidateResults and the table rankings built later.
            List<SmartCamera.ProjectedMarkerCandidateResult> neighborBrightnessResults = smartCamera.GetAxisResults(candidateResults, SmartCamera.CalibrationSearchAxis.Brightness, branchPassParameters, 0, 205);
            SmartCamera.ProjectedMarkerCandidateResult neighborBrightness;
            if (brightnessSupported && smartCamera.TrySelectBestStrictAxisResult(neighborBrightnessResults, out neighborBrightness)) {
              UnityEngine.Debug.Log($"Requested automatic calibration branch {loopLabel}: brightness fixed winner {neighborBrightness.Parameters}; {SmartCamera.ProjectedMarkerTableReason(neighborBrightness)}");
            }
            smartCamera.LogProjectedMarkerTableRanking(candidateResults, $"after requested {loopLabel} exposure {loopValue}");
            // Clearing loopLabel marks the end of the branch; loopValue is left as is and is
            // overwritten by the next branch.
            loopLabel = null;
          }
          FinishNeighborBranchLoop();
          // The disposed enumerator is replaced by the default value so that nothing holds the
          // finished list enumerator.
          neighborBranchEnumerator = default(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>.Enumerator);
        }

        if (resume == 0) {
          SmartCamera.ProjectedMarkerCandidateResult tableWinner;
          // The table winner is selected and logged here, but it is only provisional. The
          // validation below decides what is kept.
          if (smartCamera.TrySelectBestProjectedMarkerTableCandidate(candidateResults, null, out tableWinner, out selectedReason)) {
            selectedParameters = tableWinner.Parameters;
            selectedScore = tableWinner.Score;
            UnityEngine.Debug.Log($"Projected marker strict main table winner: {selectedParameters}; {selectedReason} score={selectedScore:0.00}");
          }
          // These two fields record whether the main search was confirmed, and later checks
          // compare against them.
          mainCandidateConfirmed = false;
          confirmedMainCandidate = default(SmartCamera.ProjectedMarkerCandidateResult);
          // Keys in rejectedCandidateKeys are skipped by this ranking. At most three candidates are validated before
          // plan b is considered.
          mainValidationRanking = SmartCamera.BuildMainExposureValidationRanking(smartCamera.GetProjectedMarkerTableRanking(candidateResults, null), exposureSelection.prePlanBValidationExposures, rejectedCandidateKeys);
          // For example, five eligible candidates give three validations, two give two, and none
          // skips the loop and forces plan b.
          mainValidationCount = System.Math.Min(3, mainValidationRanking.Count);
          // loopValue is reused as the validation index. Because it is a field, the for loop
          // continues at the same candidate after a yield at state 9.
          loopValue = 0;
        }

        if (resume == 0 || resume == 9) {
          for (; loopValue < mainValidationCount; loopValue++) {
            if (resume == 0) {
              mainValidationCandidate = mainValidationRanking[loopValue];
              validationState = new SmartCamera.ProjectedMarkerValidationState();
              loopLabel = SmartCamera.ProjectedMarkerTableReason(mainValidationCandidate);
              // The first candidate uses the plain capture name. For example, the second one, with
              // loopValue 1, is saved as calibration_04_selected_projected_main_retry_1.
              string captureName = loopValue != 0 ? $"calibration_04_selected_projected_main_retry_{loopValue}" : "calibration_04_selected_projected";
              UnityEngine.Debug.Log($"Projected marker pre-plan-b validation candidate {loopValue + 1}/{mainValidationCount}: {mainValidationCandidate.Parameters} detectorAgreement={SmartCamera.ProjectedMarkerDetectorAgreementRank(mainValidationCandidate)} fixedRefs={mainValidationCandidate.ProjectileMetrics.ReferenceShapeFixedDetectorCount}/5 dynamicRefs={mainValidationCandidate.ProjectileMetrics.ReferenceShapeDynamicDetectorCount}/5 confirmedRefs={mainValidationCandidate.ProjectileMetrics.ReferenceShapeConfirmedDetectorCount}/5; {loopLabel}");
              activePass = smartCamera.ValidateProjectedMarkerCandidateRepeated(mainValidationCandidate, loopValue + 1, captureName, loopLabel, frameGray, showCalibrationPattern, validationState);
            }
            // A resume at state 9 enters the loop with the empty initializer and skips candidate
            // setup, so the check for 9 comes after the setup block.
            if (resume == 9) {
              state = -1;
              resume = 0;
            }
            if (activePass.MoveNext()) {
              currentValue = null;
              state = 9;
              exitedNormally = true;
              return true;
            }
            // The first confirmed candidate wins outright. Its parameters, score and reason
            // replace the provisional table winner, and the tuning is marked as succeeded.
            if (validationState.Confirmed) {
              mainCandidateConfirmed = true;
              confirmedMainCandidate = mainValidationCandidate;
              selectedParameters = mainValidationCandidate.Parameters;
              selectedScore = mainValidationCandidate.Score;
              selectedReason = $"{loopLabel}; main search confirmed {validationState.Successes}/{validationState.Attempts}";
              smartCamera.projectedMarkerTuningSucceeded = true;
              UnityEngine.Debug.Log($"Projected marker strict main candidate confirmed; plan b is not required: {selectedParameters} confirmations={validationState.Successes}/{validationState.Attempts}");
              break;
            }
            // The rejected candidate is remembered so that later validation rankings built from rejectedCandidateKeys
            // can skip it.
            rejectedCandidateKeys.Add(SmartCamera.CalibrationCandidateKey(mainValidationCandidate.Parameters));
            string nextStep = loopValue + 1 >= mainValidationCount ? "the pre-plan-b candidate set is exhausted" : "the next candidate from the same main/requested exposure set will be validated";
            UnityEngine.Debug.Log($"Projected marker pre-plan-b candidate was not confirmed: {mainValidationCandidate.Parameters} confirmations={validationState.Successes}/{validationState.Attempts} captures={validationState.CaptureAttempts}; {nextStep}");
            // The per-candidate fields are cleared before the next iteration so that a rejected
            // candidate's state is not carried forward.
            mainValidationCandidate = default(SmartCamera.ProjectedMarkerCandidateResult);
            validationState = null;
            loopLabel = null;
            activePass = null;
          }
        }

        bool runPlanB = false;
        if (resume == 0) {
          SmartCamera.ProjectedMarkerCandidateResult planBSeed;
          string planBReason;
          // The helper's answer is overridden whenever the main search was not confirmed. Its
          // reason text is kept only when no candidate could be validated at all.
          bool planBRequired = smartCamera.ShouldRunStrictPlanB(candidateResults, out planBSeed, out planBReason);
          if (!mainCandidateConfirmed) {
            planBRequired = true;
            if (mainValidationCount <= 0) {
              planBReason = "no clean 5/5 candidate from the main/requested exposure set was available; " + planBReason;
            } else {
              planBReason = $"none of {mainValidationCount} prioritized clean 5/5 candidates from the main/requested exposure set passed 2-of-3 confirmation";
            }
          }
          // Plan b runs only if nothing was confirmed and exposure can be set. Its exposure list
          // is built from the current table around the seed returned above.
          if (!mainCandidateConfirmed && planBRequired && exposureSupported) {
            planBExposures = smartCamera.BuildStrictPlanBExposureValues(candidateResults, planBSeed.Parameters);
            UnityEngine.Debug.Log($"Projected marker strict plan b starts with {planBExposures.Count} exposure branches: {planBReason}");
            // loopValue is reset to serve as the plan-b branch index, so a resume at state 10 or
            // 11 continues with the same exposure.
            loopValue = 0;
            runPlanB = true;
          } else if (!mainCandidateConfirmed && planBRequired && !exposureSupported) {
            UnityEngine.Debug.Log("Projected marker strict plan b exposure branches skipped: exposure is automatic/not controllable; existing real candidates proceed to final ranking");
          } else if (mainCandidateConfirmed) {
            UnityEngine.Debug.Log("Projected marker strict plan b skipped: main candidate passed 2-of-3 confirmation");
          } else {
            UnityEngine.Debug.Log("Projected marker strict plan b skipped: " + planBReason);
          }
        }

        if (runPlanB || resume == 10 || resume == 11) {
          for (; loopValue < planBExposures.Count; loopValue++) {
            if (resume == 0) {
              planBExposure = planBExposures[loopValue];
              // In this loop the roles of the two parameter fields are swapped compared with the
              // neighbor branches: branchPassParameters is the gain-pass base and
              // branchBaseParameters is the brightness-pass base.
              branchPassParameters = new SmartCamera.CalibrationCameraParameters(planBExposure, baseGain, baseBrightness);
              UnityEngine.Debug.Log($"Projected marker strict plan b branch {loopValue + 1}/{planBExposures.Count}: start {branchPassParameters}");
              if (gainSupported) {
                activePass = smartCamera.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Gain, branchPassParameters, 0, 50, 100, $"plan b exp {planBExposure}", settlingFrames, frameGray, lockedScoringMask, candidateResults, showCalibrationPattern);
              }
            }

            // As elsewhere, this is entered for a newly created gain pass or on a resume at state
            // 10.
            if (resume == 10 || (resume == 0 && gainSupported)) {
              if (resume == 10) {
                state = -1;
                resume = 0;
              }
              if (activePass.MoveNext()) {
                currentValue = null;
                state = 10;
                exitedNormally = true;
                return true;
              }
              activePass = null;
            }

            if (resume == 0) {
              List<SmartCamera.ProjectedMarkerCandidateResult> planBGainResults = smartCamera.GetAxisResults(candidateResults, SmartCamera.CalibrationSearchAxis.Gain, branchPassParameters, 0, 100);
              // If gain is fixed or has no winner, the brightness pass uses the base gain at the
              // plan-b exposure.
              SmartCamera.CalibrationCameraParameters gainWinner = branchPassParameters;
              SmartCamera.ProjectedMarkerCandidateResult planBGain;
              if (gainSupported && smartCamera.TrySelectBestStrictAxisResult(planBGainResults, out planBGain)) {
                gainWinner = new SmartCamera.CalibrationCameraParameters(planBExposure, planBGain.Parameters.Gain, baseBrightness);
                UnityEngine.Debug.Log($"Projected marker strict plan b branch {loopValue + 1}: gain fixed winner {gainWinner}; {SmartCamera.ProjectedMarkerTableReason(planBGain)}");
              }
              branchBaseParameters = new SmartCamera.CalibrationCameraParameters(planBExposure, gainWinner.Gain, baseBrightness);
              if (brightnessSupported) {
                activePass = smartCamera.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Brightness, branchBaseParameters, 0, 128, 205, $"plan b exp {planBExposure}", settlingFrames, frameGray, lockedScoringMask, candidateResults, showCalibrationPattern);
              }
            }

            // A resume at state 11 skips the gain step and the brightness setup, and
            // branchBaseParameters still holds the value saved before the yield.
            if (resume == 11 || (resume == 0 && brightnessSupported)) {
              if (resume == 11) {
                state = -1;
                resume = 0;
              }
              if (activePass.MoveNext()) {
                currentValue = null;
                state = 11;
                exitedNormally = true;
                return true;
              }
              activePass = null;
            }

            // The brightness winner is only logged here. The stop test below looks at all results
            // for this exposure, not just this winner.
            List<SmartCamera.ProjectedMarkerCandidateResult> planBBrightnessResults = smartCamera.GetAxisResults(candidateResults, SmartCamera.CalibrationSearchAxis.Brightness, branchBaseParameters, 0, 205);
            SmartCamera.ProjectedMarkerCandidateResult planBBrightness;
            if (brightnessSupported && smartCamera.TrySelectBestStrictAxisResult(planBBrightnessResults, out planBBrightness)) {
              UnityEngine.Debug.Log($"Projected marker strict plan b branch {loopValue + 1}: brightness winner {planBBrightness.Parameters}; {SmartCamera.ProjectedMarkerTableReason(planBBrightness)}");
            }
            smartCamera.LogProjectedMarkerTableRanking(candidateResults, $"after strict plan b branch {loopValue + 1}");
            SmartCamera.ProjectedMarkerCandidateResult usableCandidate;
            // Plan b stops at the first exposure that yields a usable five-reference candidate, so
            // later exposures in the list are never scored.
            if (smartCamera.TrySelectBestUsableFiveReferenceCandidateForExposure(candidateResults, planBExposure, out usableCandidate)) {
              UnityEngine.Debug.Log($"Projected marker strict plan b stops after branch {loopValue + 1}: usable 5/5 found {usableCandidate.Parameters}; {SmartCamera.ProjectedMarkerTableReason(usableCandidate)}");
              break;
            }
          }
          smartCamera.LogProjectedMarkerTableRanking(candidateResults, "after strict plan b");
          // The exposure list is released once plan b ends, whether it stopped early or ran
          // through.
          planBExposures = null;
        }

        bool validateTableCandidates = false;
        if (resume == 0) {
          // The final ranking covers the whole table, including main, neighbor-branch and plan-b
          // results.
          finalRanking = smartCamera.GetProjectedMarkerTableRanking(candidateResults, null);
          smartCamera.LogProjectedMarkerTableRanking(candidateResults, "final");
          // Both mats are held at this point, so both are released before the run fails.
          if (finalRanking.Count == 0) {
            GaltedorLog.Essential("Projected marker camera parameter tuning failed: strict search produced no candidates");
            frameGray.release();
            lockedScoringMask.release();
            exitedNormally = true;
            return false;
          }
          selectedRank = 0;
          tableValidationCount = 0;
          // selectionConfirmed drives the validation label in the final log. It is true only when
          // a validation run confirmed the chosen candidate.
          selectionConfirmed = mainCandidateConfirmed;
          if (mainCandidateConfirmed) {
            selectedParameters = confirmedMainCandidate.Parameters;
            selectedScore = confirmedMainCandidate.Score;
            // selectedRank is the 1-based position of the confirmed candidate in the final table.
            // For example, a match at index 2 gives rank 3.
            for (var i = 0; i < finalRanking.Count; i++) {
              if (smartCamera.SameCalibrationParameters(finalRanking[i].Parameters, selectedParameters)) {
                selectedRank = i + 1;
                break;
              }
            }
            // If the confirmed parameters are not found in the final ranking, rank 1 is reported.
            if (selectedRank == 0) {
              selectedRank = 1;
            }
          } else {
            // Only needed when nothing was confirmed before plan b. At most three table candidates
            // are validated, with candidates in rejectedCandidateKeys skipped by this ranking.
            tableValidationRanking = SmartCamera.BuildProjectedMarkerValidationRanking(finalRanking, rejectedCandidateKeys);
            tableValidationCount = System.Math.Min(3, tableValidationRanking.Count);
            loopValue = 0;
            validateTableCandidates = true;
          }
        }

        if (validateTableCandidates || resume == 12) {
          // loopValue again serves as the index, so a resume at state 12 continues with the same
          // table candidate.
          for (; loopValue < tableValidationCount; loopValue++) {
            if (resume == 0) {
              SmartCamera.ProjectedMarkerCandidateResult candidate = tableValidationRanking[loopValue];
              selectedParameters = candidate.Parameters;
              selectedScore = candidate.Score;
              selectedRank = loopValue + 1;
              selectedReason = SmartCamera.ProjectedMarkerTableReason(candidate);
              validationState = new SmartCamera.ProjectedMarkerValidationState();
              // The first table candidate reuses the first main-validation capture name. Retries
              // use a different suffix, for example calibration_04_selected_projected_retry_2 for
              // loopValue 2.
              var tableCaptureName = ((loopValue == 0) ? "calibration_04_selected_projected" : $"calibration_04_selected_projected_retry_{loopValue}");
              activePass = smartCamera.ValidateProjectedMarkerCandidateRepeated(candidate, selectedRank, tableCaptureName, selectedReason, frameGray, showCalibrationPattern, validationState);
            }
            // A resume at state 12 skips the candidate setup, and the selected fields already
            // describe the candidate under validation.
            if (resume == 12) {
              state = -1;
              resume = 0;
            }
            if (activePass.MoveNext()) {
              currentValue = null;
              state = 12;
              exitedNormally = true;
              return true;
            }
            // Stops at the first candidate passing 2-of-3 validation. selectedParameters, selectedScore and selectedRank already point
            // at it for the final apply.
            if (validationState.Confirmed) {
              smartCamera.projectedMarkerTuningSucceeded = true;
              selectionConfirmed = true;
              selectedReason = $"{selectedReason}; confirmed {validationState.Successes}/{validationState.Attempts}";
              UnityEngine.Debug.Log($"Selected projected marker candidate rank={selectedRank} passed 2-of-3 validation");
              break;
            }
            // When no candidate is confirmed, the selected fields keep the last tried candidate
            // until the fallback below replaces them with the table leader.
            UnityEngine.Debug.Log($"Selected projected marker candidate rank={selectedRank} failed 2-of-3 validation; trying next table candidate");
            validationState = null;
            activePass = null;
          }
          tableValidationRanking = null;
        }

        if (resume == 0) {
          // If nothing was confirmed, the table leader is used anyway and tuning is still flagged
          // as succeeded. selectionConfirmed stays false, so the winner is logged as unconfirmed.
          if (!smartCamera.projectedMarkerTuningSucceeded) {
            // finalRanking is known to be non-empty here, because the empty case returned earlier.
            var tableBest = finalRanking[0];
            selectedParameters = tableBest.Parameters;
            selectedScore = tableBest.Score;
            selectedReason = $"best table candidate after {tableValidationCount} unsuccessful validations; {SmartCamera.ProjectedMarkerTableReason(tableBest)}";
            selectedRank = 1;
            UnityEngine.Debug.Log($"Projected marker validation did not confirm the first {tableValidationCount} candidates; no new search is started. Using table winner: {selectedParameters} score={selectedScore:0.00} reason={selectedReason}");
            smartCamera.projectedMarkerTuningSucceeded = true;
          }
          // The chosen parameters are applied before the settling wait, so that the camera has
          // reached them when the readback below is taken.
          smartCamera.ApplyCalibrationCameraParameters(selectedParameters);
          // The settling coroutine is created only on a fresh pass. A resume at state 13 reuses
          // the stored instance.
          finalSettling = smartCamera.WaitForCameraParameterSettling(frameGray, $"final selected {selectedParameters}", 2, CalibrationSettlingMaxFrames);
        }

        if (resume == 13) {
          state = -1;
          resume = 0;
        }
        // Each yield of the settling wait resumes at state 13, which skips all earlier steps and
        // comes straight back to this call.
        if (finalSettling.MoveNext()) {
          currentValue = null;
          state = 13;
          exitedNormally = true;
          return true;
        }

        // The five-cross pattern is requested once tuning ends.
        showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.FiveCrosses);
        if (smartCamera.projectedMarkerTuningSucceeded) {
          // The stored parameters are the values read back from the camera, which can differ from
          // the requested ones. Both sets go into the stored reason.
          smartCamera.selectedCalibrationParameters = smartCamera.GetAppliedCalibrationCameraParameters(selectedParameters);
          smartCamera.selectedCalibrationReason = $"{selectedReason}; requested={selectedParameters}; actual={smartCamera.selectedCalibrationParameters}";
          smartCamera.hasSelectedCalibrationParameters = true;
          UnityEngine.Debug.Log($"Selected projected marker camera parameters: requested={selectedParameters} actual={smartCamera.selectedCalibrationParameters} score={selectedScore:0.00} rank={selectedRank} reason={selectedReason}");
          // A table-ranked result that was never confirmed is labelled differently from one that
          // passed validation.
          var validationLabel = ((!selectionConfirmed) ? "table-ranked-unconfirmed" : "confirmed");
          var parameterDisplay = smartCamera.CameraParameterDisplay(smartCamera.selectedCalibrationParameters.Exposure, smartCamera.selectedCalibrationParameters.Gain, smartCamera.selectedCalibrationParameters.Brightness);
          SmartCamera.ProjectedMarkerCandidateResult winnerResult;
          // The table is looked up by the requested parameters, not by the read-back ones, because
          // the table was keyed by what was requested during the search.
          if (smartCamera.TryGetProjectedMarkerResult(candidateResults, selectedParameters, out winnerResult)) {
            // The winner's dynamic Canny thresholds become the secondary impact thresholds. This
            // happens only when the winner has a table entry; otherwise the log reports its
            // diagnostics as unavailable.
            smartCamera.SetImpactSecondaryCannyThresholds(winnerResult.ProjectileMetrics.DynamicCannyLowThreshold, winnerResult.ProjectileMetrics.DynamicCannyHighThreshold, $"calibration winner {smartCamera.selectedCalibrationParameters}");
            GaltedorLog.Essential($"Camera calibration winner: {parameterDisplay} readback=({smartCamera.selectedCalibrationParameters}) focus={smartCamera.selectedFocus} whiteBalance={smartCamera.selectedWhiteBalance} rank={selectedRank} score={selectedScore:0.00} validation={validationLabel} {SmartCamera.ProjectedMarkerCompactWinnerReason(winnerResult)}");
          } else {
            GaltedorLog.Essential($"Camera calibration winner: source=main search {parameterDisplay} readback=({smartCamera.selectedCalibrationParameters}) focus={smartCamera.selectedFocus} whiteBalance={smartCamera.selectedWhiteBalance} rank={selectedRank} score={selectedScore:0.00} validation={validationLabel} diagnostics=unavailable");
          }
        }
        // The shared mats are released only after the last pass and the final settling have
        // finished with them.
        frameGray.release();
        lockedScoringMask.release();
        exitedNormally = true;
        return false;
      } finally {
        // Every normal return and yield sets exitedNormally first, so this only disposes when an
        // exception escapes.
        if (!exitedNormally) {
          ((System.IDisposable)this).Dispose();
        }
      }
    }

    /// <summary>
    /// Leaves the -3 state before disposing neighborBranchEnumerator, so a later Dispose does not release it twice.
    /// </summary>
    private void FinishNeighborBranchLoop() {
      state = -1;
      neighborBranchEnumerator.Dispose();
    }
  }
}
