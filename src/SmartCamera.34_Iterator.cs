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
    return new cl(0) {
      qe = this,
      startParameters = startParameters,
      showCalibrationPattern = showCalibrationPattern,
      additionalExposureNeighborMask = additionalExposureNeighborMask
    };
  }

  /// <summary>
  /// Locals of the tuning run shared with gm: the main exposure winner and the exposures that
  /// pre-plan-b validation ranks from.
  /// </summary>
  private struct by {
    public int mainExposureWinner;
    public HashSet<int> prePlanBValidationExposures;
  }

  /// <summary>
  /// Locals of the neighbour-branch block shared with gm: the requested branches in order and the
  /// exposures already requested.
  /// </summary>
  private struct bz {
    public List<KeyValuePair<int, string>> requestedNeighborBranches;
    public HashSet<int> requestedNeighborExposures;
  }

  /// <summary>
  /// Requests one exposure-neighbour branch. An exposure outside the strict range or one already
  /// requested is skipped; a requested one also joins the pre-plan-b validation set.
  /// </summary>
  private static void gm(int exposure, string label, ref by qf, ref bz bz) {
    if (exposure < StrictExposureCandidateMin || exposure > StrictExposureCandidateMax || !bz.requestedNeighborExposures.Add(exposure)) {
      UnityEngine.Debug.Log($"Requested automatic calibration branch {label} skipped: exposure {exposure} is outside {StrictExposureCandidateMin}..{StrictExposureCandidateMax} or already requested");
      return;
    }
    bz.requestedNeighborBranches.Add(new KeyValuePair<int, string>(exposure, label));
    qf.prePlanBValidationExposures.Add(exposure);
  }

  private sealed partial class cl {
    private int qc;
    private object qd;
    public SmartCamera qe;
    public CalibrationCameraParameters startParameters;
    public Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern;
    public int additionalExposureNeighborMask;
    private by qf;
    private int qg;
    private bool qh, qi, qj;
    private int qk, ql;
    private CalibrationCameraParameters qm;
    private double qn;
    private string qo;
    private Mat qp;
    private List<ProjectedMarkerCandidateResult> qq;
    private HashSet<string> qr;
    private Mat qs;
    private ArUcoFieldSearchState qt;
    private IEnumerator qu;
    private CalibrationCameraParameters qv, qw;
    private bool qx;
    private ProjectedMarkerCandidateResult qy;
    private List<ProjectedMarkerCandidateResult> qz;
    private int ra;
    private List<ProjectedMarkerCandidateResult> rb;
    private int rc, rd;
    private bool re;
    private IEnumerator rf, rg;
    private List<KeyValuePair<int, string>>.Enumerator rh;
    private int ri;
    private string rj;
    private CalibrationCameraParameters rk, rl;
    private ProjectedMarkerCandidateResult rm;
    private ProjectedMarkerValidationState rn;
    private List<int> ro;
    private int rp;
    private List<ProjectedMarkerCandidateResult> rq;

    public cl(int qc) {
      this.qc = qc;
    }

    object IEnumerator<object>.Current => qd;

    object IEnumerator.Current => qd;

    void IEnumerator.Reset() {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Disposes rh when the run stopped inside the neighbour-branch loop (-3, or suspended at 6 to
    /// 8), then marks the enumerator finished.
    /// </summary>
    void IDisposable.Dispose() {
      if (qc == -3 || (qc >= 6 && qc <= 8)) {
        rr();
      }
      qc = -2;
    }
  }
}
