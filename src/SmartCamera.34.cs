using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using OpenCVForUnity.CoreModule;

public partial class SmartCamera : Singleton<SmartCamera> {
  private sealed partial class cl : System.Collections.Generic.IEnumerator<object>, System.Collections.IEnumerator, System.IDisposable {
    /// <summary>
    /// Drives the tuning coroutine as a resumable state machine. qc holds the resume point: 0 is
    /// the start and 1 to 13 are the points where a nested coroutine yielded. -1 means running or
    /// done, and -3 means running inside the neighbour-branch loop while rh is live. Each yield
    /// sets qd to null and returns true, so the caller sees one frame wait per nested yield.
    /// </summary>
    bool System.Collections.IEnumerator.MoveNext() {
      bool finished = false;
      try {
        int resume = qc;
        SmartCamera sm = qe;
        // Any state other than 0 to 13 is a finished, disposed or currently running enumerator, so
        // a further MoveNext just reports the end.
        if (resume < 0 || resume > 13) {
          finished = true;
          return false;
        }

        if (resume == 0) {
          qc = -1;
          // Settling frame budget is the larger of the constant and one second of frames. For
          // example, at 30 fps with a smaller constant this is 30 frames.
          qg = Math.Max(CalibrationSettlingAbsoluteMaxFrames, sm.imageProvider.Fps);
          sm.projectedMarkerTuningSucceeded = false;
          // Only bit 1 (J-) and bit 2 (J+) are meaningful; any higher bits are dropped so later
          // tests see only these two requests.
          additionalExposureNeighborMask &= 3;
          // The caller's parameters are used only for field acquisition below. startParameters is
          // overwritten a few lines later with the defaults that every search starts from.
          SmartCamera.CalibrationCameraParameters currentParameters = sm.NormalizeCalibrationParametersForCameraCapabilities(startParameters);
          SmartCamera.CalibrationCameraParameters defaultParameters = sm.NormalizeCalibrationParametersForCameraCapabilities(SmartCamera.CalibrationStartParameters);
          qh = !sm.IsCalibrationAxisUnsupported(SmartCamera.CalibrationSearchAxis.Exposure);
          qi = !sm.IsCalibrationAxisUnsupported(SmartCamera.CalibrationSearchAxis.Gain);
          qj = !sm.IsCalibrationAxisUnsupported(SmartCamera.CalibrationSearchAxis.Brightness);
          // A searchable axis starts from its own search origin (gain 0, brightness 128). A fixed
          // axis keeps the normalized default, so later combinations never request a value the
          // camera cannot take.
          this.qk = (qi ? 0 : defaultParameters.Gain);
          this.ql = (qj ? 128 : defaultParameters.Brightness);
          startParameters = new SmartCamera.CalibrationCameraParameters(defaultParameters.Exposure, this.qk, ql);
          qm = startParameters;
          qn = -1d;
          qo = "";
          qp = new OpenCVForUnity.CoreModule.Mat();
          qq = new System.Collections.Generic.List<SmartCamera.ProjectedMarkerCandidateResult>();
          qr = new System.Collections.Generic.HashSet<string>();
          qs = null;
          UnityEngine.Debug.Log("Start projected marker camera parameter tuning with strict binary five-cross search");
          string mode = sm.imageProvider.UsesAutomaticExposure ? "automatic" : "manual";
          UnityEngine.Debug.Log($"Projected marker tuning starts after ArUco field acquisition: current={currentParameters} fixed={startParameters} requestedNeighbors=J-:{0 != (additionalExposureNeighborMask & 1)}/J+:{0 != (additionalExposureNeighborMask & 2)} supported=E:{qh}/G:{qi}/B:{qj} mode={mode}");
          qt = new SmartCamera.ArUcoFieldSearchState();
          // Field acquisition runs first because its locked scoring mask is needed by every later
          // pass.
          qu = sm.LockProjectedFieldFromArucoMarkers(currentParameters, qp, showCalibrationPattern, qt);
        }

        // States 1 to 13 re-enter at their own block. resume is then reset to 0 so the remaining
        // steps of the sequence run normally.
        if (resume == 0 || resume == 1) {
          if (resume == 1) {
            qc = -1;
            resume = 0;
          }
          if (qu.MoveNext()) {
            qd = null;
            qc = 1;
            finished = true;
            return true;
          }
          // Without a locked mask nothing can be scored. Only qp is released here because qs has
          // not been taken yet.
          if (!qt.Succeeded || qt.LockedScoringMask == null) {
            GaltedorLog.Essential("Projected marker camera parameter tuning failed: ArUco field could not be locked");
            qp.release();
            finished = true;
            return false;
          }
          qs = qt.LockedScoringMask;
          qm = sm.NormalizeCalibrationParametersForCameraCapabilities(qt.LockedParameters);
          UnityEngine.Debug.Log($"Projected marker field acquisition selected {qm}; strict five-cross search follows");
          if (qh) {
            rg = sm.RunLocalProjectedMarkerExposurePass(startParameters, qg, qp, qs, qq, showCalibrationPattern);
          } else {
            // Without exposure control, the main candidate reverts to the start values and the
            // field-lock parameters are not kept.
            qm = startParameters;
            UnityEngine.Debug.Log($"Projected marker main exposure fixed to actual automatic-camera value: {qm.Exposure}");
          }
        }

        if (resume == 2 || (resume == 0 && qh)) {
          if (resume == 2) {
            qc = -1;
            resume = 0;
          }
          if (rg.MoveNext()) {
            qd = null;
            qc = 2;
            finished = true;
            return true;
          }
          // Exposure results are collected only from the range -11 to -1 around the shared start
          // parameters.
          List<SmartCamera.ProjectedMarkerCandidateResult> exposureResults = sm.GetAxisResults(qq, SmartCamera.CalibrationSearchAxis.Exposure, startParameters, -11, -1);
          SmartCamera.ProjectedMarkerCandidateResult bestExposure;
          if (sm.TrySelectBestStrictAxisResult(exposureResults, out bestExposure)) {
            // Gain and brightness go back to the search origins, so the later gain pass starts
            // from a known base and not from the exposure pass's values.
            qm = new SmartCamera.CalibrationCameraParameters(bestExposure.Parameters.Exposure, qk, ql);
            UnityEngine.Debug.Log($"Projected marker main exposure fixed winner: {qm}; {SmartCamera.ProjectedMarkerTableReason(bestExposure)}");
          }
          rg = null;
        }

        if (resume == 0) {
          qf.mainExposureWinner = qm.Exposure;
          // The main exposure winner is always part of the set that pre-plan-b validation ranks
          // from.
          qf.prePlanBValidationExposures = new HashSet<int> { qf.mainExposureWinner };
          sm.LogProjectedMarkerTableRanking(qq, "after main exposure");
          qv = new SmartCamera.CalibrationCameraParameters(qm.Exposure, qk, ql);
          if (qi) {
            rg = sm.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Gain, qv, 0, 50, 100, "main", qg, qp, qs, qq, showCalibrationPattern);
          } else {
            UnityEngine.Debug.Log($"Projected marker main gain fixed to actual camera value: {qm.Gain}");
          }
        }

        if (resume == 3 || (resume == 0 && qi)) {
          if (resume == 3) {
            qc = -1;
            resume = 0;
          }
          if (rg.MoveNext()) {
            qd = null;
            qc = 3;
            finished = true;
            return true;
          }
          List<SmartCamera.ProjectedMarkerCandidateResult> gainResults = sm.GetAxisResults(qq, SmartCamera.CalibrationSearchAxis.Gain, qv, 0, 100);
          SmartCamera.ProjectedMarkerCandidateResult bestGain;
          if (sm.TrySelectBestStrictAxisResult(gainResults, out bestGain)) {
            qm = new SmartCamera.CalibrationCameraParameters(qm.Exposure, bestGain.Parameters.Gain, ql);
            UnityEngine.Debug.Log($"Projected marker main gain fixed winner: {qm}; {SmartCamera.ProjectedMarkerTableReason(bestGain)}");
          }
          rg = null;
        }

        if (resume == 0) {
          sm.LogProjectedMarkerTableRanking(qq, "after main gain");
          qw = new SmartCamera.CalibrationCameraParameters(qm.Exposure, qm.Gain, ql);
          if (qj) {
            rg = sm.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Brightness, qw, 0, 128, 205, "main", qg, qp, qs, qq, showCalibrationPattern);
          } else {
            UnityEngine.Debug.Log($"Projected marker main brightness fixed to actual camera value: {qm.Brightness}");
          }
        }

        if (resume == 4 || (resume == 0 && qj)) {
          if (resume == 4) {
            qc = -1;
            resume = 0;
          }
          if (rg.MoveNext()) {
            qd = null;
            qc = 4;
            finished = true;
            return true;
          }
          List<SmartCamera.ProjectedMarkerCandidateResult> brightnessResults = sm.GetAxisResults(qq, SmartCamera.CalibrationSearchAxis.Brightness, qw, 0, 205);
          SmartCamera.ProjectedMarkerCandidateResult bestBrightness;
          if (sm.TrySelectBestStrictAxisResult(brightnessResults, out bestBrightness)) {
            qm = bestBrightness.Parameters;
            UnityEngine.Debug.Log($"Projected marker main brightness fixed winner: {qm}; {SmartCamera.ProjectedMarkerTableReason(bestBrightness)}");
          }
          rg = null;
        }

        bool evaluateAutomaticCamera = false;
        // The table is still empty only when no axis pass ran. In that case one settled
        // automatic-camera candidate is scored so that a final ranking can exist.
        if (resume == 0 && qq.Count == 0) {
          UnityEngine.Debug.Log("All manual camera axes are unavailable; evaluating one settled automatic-camera candidate");
          GaltedorLog.Essential("Camera calibration limited: exposure/gain/brightness controls unavailable; external automatic-camera state only, not optimized camera parameters");
          rg = sm.EvaluateProjectedMarkerCandidates(new System.Collections.Generic.List<SmartCamera.CalibrationCameraParameters> { qm }, "automatic camera fixed controls", qg, qp, qs, qq, showCalibrationPattern);
          evaluateAutomaticCamera = true;
        }

        if (resume == 5 || evaluateAutomaticCamera) {
          if (resume == 5) {
            qc = -1;
            resume = 0;
          }
          if (rg.MoveNext()) {
            qd = null;
            qc = 5;
            finished = true;
            return true;
          }
          rg = null;
        }

        bool runNeighborBranches = false;
        if (resume == 0) {
          sm.LogProjectedMarkerTableRanking(qq, "after main brightness");
          // Neighbour branches vary exposure, so they are skipped when exposure is not
          // controllable. The results gathered so far stay as they are.
          if (additionalExposureNeighborMask != 0 && !qh) {
            UnityEngine.Debug.Log("Requested J exposure-neighbor branches ignored because exposure is not controllable; Quick Setup and the automatic-camera candidate remain unchanged");
          } else if (additionalExposureNeighborMask != 0) {
            SmartCamera.bz bz = default(SmartCamera.bz);
            bz.requestedNeighborBranches = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>();
            bz.requestedNeighborExposures = new System.Collections.Generic.HashSet<int>();
            if ((additionalExposureNeighborMask & 1) != 0) {
              // Example: with a main winner of -6, J- tries -5 and J+ tries -7.
              SmartCamera.gm(qf.mainExposureWinner + 1, "J-", ref qf, ref bz);
            }
            if ((additionalExposureNeighborMask & 2) != 0) {
              SmartCamera.gm(qf.mainExposureWinner - 1, "J+", ref qf, ref bz);
            }
            rh = bz.requestedNeighborBranches.GetEnumerator();
            // State -3 marks that rh is live, so disposing the coroutine mid-loop also disposes
            // the enumerator.
            qc = -3;
            runNeighborBranches = true;
          }
        }

        if (runNeighborBranches || resume == 6 || resume == 7 || resume == 8) {
          // After a resume the body is re-entered for the same branch without advancing the
          // enumerator; only a fresh iteration calls MoveNext.
          while (resume != 0 || rh.MoveNext()) {
            if (resume == 0) {
              var current = rh.Current;
              ri = current.Key;
              rj = current.Value;
              rk = new SmartCamera.CalibrationCameraParameters(ri, qk, ql);
              UnityEngine.Debug.Log($"Requested automatic calibration branch {rj} starts: mainExposureWinner={qf.mainExposureWinner} neighborExposure={ri} gain={qk} brightness={ql}");
              if (qi) {
                rg = sm.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Gain, rk, 0, 50, 100, $"requested {rj} exp {ri}", qg, qp, qs, qq, showCalibrationPattern);
              }
            }

            if (resume == 6 || (resume == 0 && qi)) {
              if (resume == 6) {
                // Resumes inside the branch loop return to -3, not -1, so rh stays covered by
                // disposal.
                qc = -3;
                resume = 0;
              }
              if (rg.MoveNext()) {
                qd = null;
                qc = 6;
                finished = true;
                return true;
              }
              rg = null;
            }

            if (resume == 0) {
              List<SmartCamera.ProjectedMarkerCandidateResult> neighborGainResults = sm.GetAxisResults(qq, SmartCamera.CalibrationSearchAxis.Gain, rk, 0, 100);
              SmartCamera.CalibrationCameraParameters calibrationCameraParameters = rk;
              SmartCamera.ProjectedMarkerCandidateResult neighborGain;
              if (qi && sm.TrySelectBestStrictAxisResult(neighborGainResults, out neighborGain)) {
                calibrationCameraParameters = new SmartCamera.CalibrationCameraParameters(ri, neighborGain.Parameters.Gain, ql);
                UnityEngine.Debug.Log($"Requested automatic calibration branch {rj}: gain fixed winner {calibrationCameraParameters}; {SmartCamera.ProjectedMarkerTableReason(neighborGain)}");
              }
              // Brightness is searched at the branch exposure using that branch's gain winner. If
              // gain was fixed or had no winner, rk's gain is kept.
              rl = new SmartCamera.CalibrationCameraParameters(ri, calibrationCameraParameters.Gain, ql);
              if (qj) {
                rg = sm.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Brightness, rl, 0, 128, 205, $"requested {rj} exp {ri}", qg, qp, qs, qq, showCalibrationPattern);
              }
            }

            if (resume == 7 || (resume == 0 && qj)) {
              if (resume == 7) {
                qc = -3;
                resume = 0;
              }
              if (rg.MoveNext()) {
                qd = null;
                qc = 7;
                finished = true;
                return true;
              }
              rg = null;
            }

            // Runs only when neither gain nor brightness passes ran for this branch and the table
            // has no result for rk yet. This avoids scoring the same combination twice.
            bool evaluateFixedControls = resume == 0 && !(qi || qj || sm.HasProjectedMarkerResult(qq, rk));
            if (evaluateFixedControls) {
              rg = sm.EvaluateProjectedMarkerCandidates(new System.Collections.Generic.List<SmartCamera.CalibrationCameraParameters> { rk }, $"requested {rj} exp {ri} fixed controls", qg, qp, qs, qq, showCalibrationPattern);
            }

            if (resume == 8 || evaluateFixedControls) {
              if (resume == 8) {
                qc = -3;
                resume = 0;
              }
              if (rg.MoveNext()) {
                qd = null;
                qc = 8;
                finished = true;
                return true;
              }
              rg = null;
            }

            List<SmartCamera.ProjectedMarkerCandidateResult> neighborBrightnessResults = sm.GetAxisResults(qq, SmartCamera.CalibrationSearchAxis.Brightness, rl, 0, 205);
            SmartCamera.ProjectedMarkerCandidateResult neighborBrightness;
            if (qj && sm.TrySelectBestStrictAxisResult(neighborBrightnessResults, out neighborBrightness)) {
              UnityEngine.Debug.Log($"Requested automatic calibration branch {rj}: brightness fixed winner {neighborBrightness.Parameters}; {SmartCamera.ProjectedMarkerTableReason(neighborBrightness)}");
            }
            sm.LogProjectedMarkerTableRanking(qq, $"after requested {rj} exposure {ri}");
            rj = null;
          }
          // Resets the state to -1 and disposes the branch enumerator once every branch is done.
          rr();
          rh = default(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>.Enumerator);
        }

        if (resume == 0) {
          SmartCamera.ProjectedMarkerCandidateResult tableWinner;
          if (sm.TrySelectBestProjectedMarkerTableCandidate(qq, null, out tableWinner, out qo)) {
            qm = tableWinner.Parameters;
            qn = tableWinner.Score;
            UnityEngine.Debug.Log($"Projected marker strict main table winner: {qm}; {qo} score={qn:0.00}");
          }
          qx = false;
          qy = default(SmartCamera.ProjectedMarkerCandidateResult);
          // Keys in qr are skipped by this ranking. At most three candidates are validated before
          // plan b is considered.
          qz = SmartCamera.BuildMainExposureValidationRanking(sm.GetProjectedMarkerTableRanking(qq, null), qf.prePlanBValidationExposures, qr);
          ra = System.Math.Min(3, qz.Count);
          ri = 0;
        }

        if (resume == 0 || resume == 9) {
          for (; ri < ra; ri++) {
            if (resume == 0) {
              rm = qz[ri];
              rn = new SmartCamera.ProjectedMarkerValidationState();
              rj = SmartCamera.ProjectedMarkerTableReason(rm);
              // The first attempt keeps the base capture name; later ones are numbered retries.
              string captureName = ri != 0 ? $"calibration_04_selected_projected_main_retry_{ri}" : "calibration_04_selected_projected";
              UnityEngine.Debug.Log($"Projected marker pre-plan-b validation candidate {ri + 1}/{ra}: {rm.Parameters} detectorAgreement={SmartCamera.ProjectedMarkerDetectorAgreementRank(rm)} fixedRefs={rm.ProjectileMetrics.ReferenceShapeFixedDetectorCount}/5 dynamicRefs={rm.ProjectileMetrics.ReferenceShapeDynamicDetectorCount}/5 confirmedRefs={rm.ProjectileMetrics.ReferenceShapeConfirmedDetectorCount}/5; {rj}");
              rg = sm.ValidateProjectedMarkerCandidateRepeated(rm, ri + 1, captureName, rj, qp, showCalibrationPattern, rn);
            }
            if (resume == 9) {
              qc = -1;
              resume = 0;
            }
            if (rg.MoveNext()) {
              qd = null;
              qc = 9;
              finished = true;
              return true;
            }
            // The first confirmed candidate wins outright. The rest of the pre-plan-b list is not
            // validated.
            if (rn.Confirmed) {
              qx = true;
              qy = rm;
              qm = rm.Parameters;
              qn = rm.Score;
              qo = $"{rj}; main search confirmed {rn.Successes}/{rn.Attempts}";
              sm.projectedMarkerTuningSucceeded = true;
              UnityEngine.Debug.Log($"Projected marker strict main candidate confirmed; plan b is not required: {qm} confirmations={rn.Successes}/{rn.Attempts}");
              break;
            }
            // The rejected candidate is remembered so that later validation rankings built from qr
            // can skip it.
            qr.Add(SmartCamera.CalibrationCandidateKey(rm.Parameters));
            string nextStep = ri + 1 >= ra ? "the pre-plan-b candidate set is exhausted" : "the next candidate from the same main/requested exposure set will be validated";
            UnityEngine.Debug.Log($"Projected marker pre-plan-b candidate was not confirmed: {rm.Parameters} confirmations={rn.Successes}/{rn.Attempts} captures={rn.CaptureAttempts}; {nextStep}");
            rm = default(SmartCamera.ProjectedMarkerCandidateResult);
            rn = null;
            rj = null;
            rg = null;
          }
        }

        bool runPlanB = false;
        if (resume == 0) {
          SmartCamera.ProjectedMarkerCandidateResult planBSeed;
          string planBReason;
          bool planBRequired = sm.ShouldRunStrictPlanB(qq, out planBSeed, out planBReason);
          // A missing confirmation forces plan b whatever ShouldRunStrictPlanB decided. That
          // verdict only supplies the seed and the log reason.
          if (!qx) {
            planBRequired = true;
            if (ra <= 0) {
              planBReason = "no clean 5/5 candidate from the main/requested exposure set was available; " + planBReason;
            } else {
              planBReason = $"none of {ra} prioritized clean 5/5 candidates from the main/requested exposure set passed 2-of-3 confirmation";
            }
          }
          // Plan b branches change exposure, so they need exposure control. Without it, the
          // existing candidates go straight to final ranking.
          if (!qx && planBRequired && qh) {
            ro = sm.BuildStrictPlanBExposureValues(qq, planBSeed.Parameters);
            UnityEngine.Debug.Log($"Projected marker strict plan b starts with {ro.Count} exposure branches: {planBReason}");
            ri = 0;
            runPlanB = true;
          } else if (!qx && planBRequired && !qh) {
            UnityEngine.Debug.Log("Projected marker strict plan b exposure branches skipped: exposure is automatic/not controllable; existing real candidates proceed to final ranking");
          } else if (qx) {
            UnityEngine.Debug.Log("Projected marker strict plan b skipped: main candidate passed 2-of-3 confirmation");
          } else {
            UnityEngine.Debug.Log("Projected marker strict plan b skipped: " + planBReason);
          }
        }

        if (runPlanB || resume == 10 || resume == 11) {
          for (; ri < ro.Count; ri++) {
            if (resume == 0) {
              rp = ro[ri];
              rl = new SmartCamera.CalibrationCameraParameters(rp, qk, ql);
              UnityEngine.Debug.Log($"Projected marker strict plan b branch {ri + 1}/{ro.Count}: start {rl}");
              if (qi) {
                rg = sm.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Gain, rl, 0, 50, 100, $"plan b exp {rp}", qg, qp, qs, qq, showCalibrationPattern);
              }
            }

            if (resume == 10 || (resume == 0 && qi)) {
              if (resume == 10) {
                qc = -1;
                resume = 0;
              }
              if (rg.MoveNext()) {
                qd = null;
                qc = 10;
                finished = true;
                return true;
              }
              rg = null;
            }

            if (resume == 0) {
              List<SmartCamera.ProjectedMarkerCandidateResult> planBGainResults = sm.GetAxisResults(qq, SmartCamera.CalibrationSearchAxis.Gain, rl, 0, 100);
              SmartCamera.CalibrationCameraParameters gainWinner = rl;
              SmartCamera.ProjectedMarkerCandidateResult planBGain;
              if (qi && sm.TrySelectBestStrictAxisResult(planBGainResults, out planBGain)) {
                gainWinner = new SmartCamera.CalibrationCameraParameters(rp, planBGain.Parameters.Gain, ql);
                UnityEngine.Debug.Log($"Projected marker strict plan b branch {ri + 1}: gain fixed winner {gainWinner}; {SmartCamera.ProjectedMarkerTableReason(planBGain)}");
              }
              rk = new SmartCamera.CalibrationCameraParameters(rp, gainWinner.Gain, ql);
              if (qj) {
                rg = sm.RunStrictProjectedMarkerAxisPass(SmartCamera.CalibrationSearchAxis.Brightness, rk, 0, 128, 205, $"plan b exp {rp}", qg, qp, qs, qq, showCalibrationPattern);
              }
            }

            if (resume == 11 || (resume == 0 && qj)) {
              if (resume == 11) {
                qc = -1;
                resume = 0;
              }
              if (rg.MoveNext()) {
                qd = null;
                qc = 11;
                finished = true;
                return true;
              }
              rg = null;
            }

            List<SmartCamera.ProjectedMarkerCandidateResult> planBBrightnessResults = sm.GetAxisResults(qq, SmartCamera.CalibrationSearchAxis.Brightness, rk, 0, 205);
            SmartCamera.ProjectedMarkerCandidateResult planBBrightness;
            if (qj && sm.TrySelectBestStrictAxisResult(planBBrightnessResults, out planBBrightness)) {
              UnityEngine.Debug.Log($"Projected marker strict plan b branch {ri + 1}: brightness winner {planBBrightness.Parameters}; {SmartCamera.ProjectedMarkerTableReason(planBBrightness)}");
            }
            sm.LogProjectedMarkerTableRanking(qq, $"after strict plan b branch {ri + 1}");
            SmartCamera.ProjectedMarkerCandidateResult usableCandidate;
            // Plan b stops at the first branch that produces a usable 5/5 candidate for its
            // exposure; later exposures are not searched.
            if (sm.TrySelectBestUsableFiveReferenceCandidateForExposure(qq, rp, out usableCandidate)) {
              UnityEngine.Debug.Log($"Projected marker strict plan b stops after branch {ri + 1}: usable 5/5 found {usableCandidate.Parameters}; {SmartCamera.ProjectedMarkerTableReason(usableCandidate)}");
              break;
            }
          }
          sm.LogProjectedMarkerTableRanking(qq, "after strict plan b");
          ro = null;
        }

        bool validateTableCandidates = false;
        if (resume == 0) {
          rb = sm.GetProjectedMarkerTableRanking(qq, null);
          sm.LogProjectedMarkerTableRanking(qq, "final");
          // An empty table after all passes is a hard failure. Both mats are released because no
          // later step will use them.
          if (rb.Count == 0) {
            GaltedorLog.Essential("Projected marker camera parameter tuning failed: strict search produced no candidates");
            qp.release();
            qs.release();
            finished = true;
            return false;
          }
          rc = 0;
          rd = 0;
          re = qx;
          if (qx) {
            qm = qy.Parameters;
            qn = qy.Score;
            // Records the confirmed candidate's 1-based position in the final ranking for logging.
            // If it is absent from the ranking, rank 1 is reported.
            for (var i = 0; i < rb.Count; i++) {
              if (sm.SameCalibrationParameters(rb[i].Parameters, qm)) {
                rc = i + 1;
                break;
              }
            }
            if (rc == 0) {
              rc = 1;
            }
          } else {
            // Only needed when nothing was confirmed before plan b. At most three table candidates
            // are validated, with candidates in qr skipped by this ranking.
            rq = SmartCamera.BuildProjectedMarkerValidationRanking(rb, qr);
            rd = System.Math.Min(3, rq.Count);
            ri = 0;
            validateTableCandidates = true;
          }
        }

        if (validateTableCandidates || resume == 12) {
          for (; ri < rd; ri++) {
            if (resume == 0) {
              SmartCamera.ProjectedMarkerCandidateResult candidate = rq[ri];
              qm = candidate.Parameters;
              qn = candidate.Score;
              rc = ri + 1;
              qo = SmartCamera.ProjectedMarkerTableReason(candidate);
              rn = new SmartCamera.ProjectedMarkerValidationState();
              // The first attempt keeps the base capture name; later ones are numbered retries.
              var text = ((ri == 0) ? "calibration_04_selected_projected" : $"calibration_04_selected_projected_retry_{ri}");
              rg = sm.ValidateProjectedMarkerCandidateRepeated(candidate, rc, text, qo, qp, showCalibrationPattern, rn);
            }
            if (resume == 12) {
              qc = -1;
              resume = 0;
            }
            if (rg.MoveNext()) {
              qd = null;
              qc = 12;
              finished = true;
              return true;
            }
            // Stops at the first candidate passing 2-of-3 validation. qm, qn and rc already point
            // at it for the final apply.
            if (rn.Confirmed) {
              sm.projectedMarkerTuningSucceeded = true;
              re = true;
              qo = $"{qo}; confirmed {rn.Successes}/{rn.Attempts}";
              UnityEngine.Debug.Log($"Selected projected marker candidate rank={rc} passed 2-of-3 validation");
              break;
            }
            UnityEngine.Debug.Log($"Selected projected marker candidate rank={rc} failed 2-of-3 validation; trying next table candidate");
            rn = null;
            rg = null;
          }
          rq = null;
        }

        if (resume == 0) {
          // If nothing was confirmed, the table leader is used anyway and tuning is still flagged
          // as succeeded. re stays false, so the winner is logged as unconfirmed.
          if (!sm.projectedMarkerTuningSucceeded) {
            var tableBest = rb[0];
            qm = tableBest.Parameters;
            qn = tableBest.Score;
            qo = $"best table candidate after {rd} unsuccessful validations; {SmartCamera.ProjectedMarkerTableReason(tableBest)}";
            rc = 1;
            UnityEngine.Debug.Log($"Projected marker validation did not confirm the first {rd} candidates; no new search is started. Using table winner: {qm} score={qn:0.00} reason={qo}");
            sm.projectedMarkerTuningSucceeded = true;
          }
          // Parameters are applied and allowed to settle before any readback, so the stored
          // selection reflects the camera's settled state.
          sm.ApplyCalibrationCameraParameters(qm);
          rf = sm.WaitForCameraParameterSettling(qp, $"final selected {qm}", 2, 9);
        }

        if (resume == 13) {
          qc = -1;
          resume = 0;
        }
        if (rf.MoveNext()) {
          qd = null;
          qc = 13;
          finished = true;
          return true;
        }

        // The five-cross pattern is requested again at the end, since validation captures may have
        // shown other patterns.
        showCalibrationPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.FiveCrosses);
        if (sm.projectedMarkerTuningSucceeded) {
          // The stored selection is the camera readback, which can differ from the requested
          // values; the reason string records both.
          sm.selectedCalibrationParameters = sm.GetAppliedCalibrationCameraParameters(qm);
          sm.selectedCalibrationReason = $"{qo}; requested={qm}; actual={sm.selectedCalibrationParameters}";
          sm.hasSelectedCalibrationParameters = true;
          UnityEngine.Debug.Log($"Selected projected marker camera parameters: requested={qm} actual={sm.selectedCalibrationParameters} score={qn:0.00} rank={rc} reason={qo}");
          var on = ((!re) ? "table-ranked-unconfirmed" : "confirmed");
          var text2 = sm.CameraParameterDisplay(sm.selectedCalibrationParameters.Exposure, sm.selectedCalibrationParameters.Gain, sm.selectedCalibrationParameters.Brightness);
          SmartCamera.ProjectedMarkerCandidateResult winnerResult;
          // Impact Canny thresholds come from the winner's own measurements only when its table
          // entry is found. Otherwise they are left unchanged and the diagnostics are logged as
          // unavailable.
          if (sm.TryGetProjectedMarkerResult(qq, qm, out winnerResult)) {
            sm.SetImpactSecondaryCannyThresholds(winnerResult.ProjectileMetrics.DynamicCannyLowThreshold, winnerResult.ProjectileMetrics.DynamicCannyHighThreshold, $"calibration winner {sm.selectedCalibrationParameters}");
            GaltedorLog.Essential($"Camera calibration winner: {text2} readback=({sm.selectedCalibrationParameters}) focus={sm.selectedFocus} whiteBalance={sm.selectedWhiteBalance} rank={rc} score={qn:0.00} validation={on} {SmartCamera.ProjectedMarkerCompactWinnerReason(winnerResult)}");
          } else {
            GaltedorLog.Essential($"Camera calibration winner: source=main search {text2} readback=({sm.selectedCalibrationParameters}) focus={sm.selectedFocus} whiteBalance={sm.selectedWhiteBalance} rank={rc} score={qn:0.00} validation={on} diagnostics=unavailable");
          }
        }
        qp.release();
        qs.release();
        finished = true;
        return false;
      } finally {
        // Every normal return and yield sets finished first, so this only disposes when an
        // exception escapes.
        if (!finished) {
          ((System.IDisposable)this).Dispose();
        }
      }
    }

    /// <summary>
    /// Leaves the -3 state before disposing rh, so a later Dispose does not release it twice.
    /// </summary>
    private void rr() {
      qc = -1;
      rh.Dispose();
    }
  }
}
