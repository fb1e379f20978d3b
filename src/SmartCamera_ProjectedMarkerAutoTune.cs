using System;
using System.Collections;
using System.Collections.Generic;

using OpenCVForUnity.CoreModule;

public partial class SmartCamera : Singleton<SmartCamera> {
  /// <summary>
  /// Strict projected-marker search for exposure, gain and brightness: ArUco field lock, main axis
  /// passes, requested J-/J+ neighbour branches, 2-of-3 validation, plan b, then the final apply.
  /// The timeout is not used; the search ends when its passes are done.
  /// </summary>
  private IEnumerator AutoTuneProjectedMarkerCameraParameters(float timeoutSeconds, CalibrationCameraParameters startParameters, Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern, int additionalExposureNeighborMask) {
    return new ProjectedMarkerTuningRun(0) {
      owner = this,
      startParameters = startParameters,
      showCalibrationPattern = showCalibrationPattern,
      additionalExposureNeighborMask = additionalExposureNeighborMask
    };
  }

  /// <summary>
  /// Locals of the tuning run shared with RequestNeighborBranch: the main exposure winner and the exposures that
  /// pre-plan-b validation ranks from.
  /// </summary>
  private struct ExposureSelection {
    public int mainExposureWinner;
    public HashSet<int> prePlanBValidationExposures;
  }

  /// <summary>
  /// Locals of the neighbour-branch block shared with RequestNeighborBranch: the requested branches in order and the
  /// exposures already requested.
  /// </summary>
  private struct NeighborBranchRequests {
    public List<KeyValuePair<int, string>> requestedNeighborBranches;
    public HashSet<int> requestedNeighborExposures;
  }

  /// <summary>
  /// Requests one exposure-neighbour branch. An exposure outside the strict range or one already
  /// requested is skipped; a requested one also joins the pre-plan-b validation set.
  /// </summary>
  private static void RequestNeighborBranch(int exposure, string label, ref ExposureSelection exposureSelection, ref NeighborBranchRequests neighborRequests) {
    if (exposure < StrictExposureCandidateMin || exposure > StrictExposureCandidateMax || !neighborRequests.requestedNeighborExposures.Add(exposure)) {
      UnityEngine.Debug.Log($"Requested automatic calibration branch {label} skipped: exposure {exposure} is outside {StrictExposureCandidateMin}..{StrictExposureCandidateMax} or already requested");
      return;
    }
    neighborRequests.requestedNeighborBranches.Add(new KeyValuePair<int, string>(exposure, label));
    exposureSelection.prePlanBValidationExposures.Add(exposure);
  }

  private sealed partial class ProjectedMarkerTuningRun {
    private int state;
    private object currentValue;
    public SmartCamera owner;
    public CalibrationCameraParameters startParameters;
    public Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern;
    public int additionalExposureNeighborMask;
    private ExposureSelection exposureSelection;
    private int settlingFrames;
    private bool exposureSupported, gainSupported, brightnessSupported;
    private int baseGain, baseBrightness;
    private CalibrationCameraParameters selectedParameters;
    private double selectedScore;
    private string selectedReason;
    private Mat frameGray;
    private List<ProjectedMarkerCandidateResult> candidateResults;
    private HashSet<string> rejectedCandidateKeys;
    private Mat lockedScoringMask;
    private ArUcoFieldSearchState fieldSearchState;
    private IEnumerator fieldAcquisition;
    private CalibrationCameraParameters gainPassBase, brightnessPassBase;
    private bool mainCandidateConfirmed;
    private ProjectedMarkerCandidateResult confirmedMainCandidate;
    private List<ProjectedMarkerCandidateResult> mainValidationRanking;
    private int mainValidationCount;
    private List<ProjectedMarkerCandidateResult> finalRanking;
    private int selectedRank, tableValidationCount;
    private bool selectionConfirmed;
    private IEnumerator finalSettling, activePass;
    private List<KeyValuePair<int, string>>.Enumerator neighborBranchEnumerator;
    private int loopValue;
    private string loopLabel;
    private CalibrationCameraParameters branchBaseParameters, branchPassParameters;
    private ProjectedMarkerCandidateResult mainValidationCandidate;
    private ProjectedMarkerValidationState validationState;
    private List<int> planBExposures;
    private int planBExposure;
    private List<ProjectedMarkerCandidateResult> tableValidationRanking;

    public ProjectedMarkerTuningRun(int state) {
      this.state = state;
    }

    object IEnumerator<object>.Current => currentValue;

    object IEnumerator.Current => currentValue;

    void IEnumerator.Reset() {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Disposes neighborBranchEnumerator when the run stopped inside the neighbour-branch loop (-3, or suspended at 6 to
    /// 8), then marks the enumerator finished.
    /// </summary>
    void IDisposable.Dispose() {
      if (state == -3 || (state >= 6 && state <= 8)) {
        FinishNeighborBranchLoop();
      }
      state = -2;
    }
  }
}
