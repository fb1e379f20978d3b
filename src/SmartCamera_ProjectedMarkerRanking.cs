/*
 * Chooses camera calibration parameters (gain, exposure, brightness) from a list of
 * projected-marker candidate results by filtering, scoring and ordering them. Predicates over each
 * candidate's visibility metrics decide whether it shows a complete five-reference signal and
 * whether it carries a harmful defect. Those predicates feed one comparator,
 * CompareCalibrationCandidateRanking, which every sort here reaches through its two thin wrappers.
 * SelectProjectedMarkerWinner walks a chain of looser and looser filters and returns at the first
 * tier that yields a pick, ending with the caller's fallback parameters. Other helpers build
 * deduplicated validation lists, format one-line reasons and log the top eight ranked candidates,
 * always sorting copies so callers' lists keep their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils;
using TMPro;
using UnityEngine;
using UnityEngine.Profiling;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Linear scan that keeps the highest raw Score among candidates passing every filter. The two
    /// allow flags relax only the stripe-demoted and background-weak gates, and hard-rejected
    /// candidates are always skipped.
    /// </summary>
    private bool TrySelectProjectedMarkerCandidate(
        List<ProjectedMarkerCandidateResult> results,
        double maxClippedPercent,
        int minProjectiles,
        List<CalibrationCameraParameters> excludedParameters,
        int minMarkerCount,
        bool requireMarkerCount,
        bool allowStripeDemoted,
        bool allowBackgroundWeak,
        out CalibrationCameraParameters selectedParameters,
        out double selectedScore)
    {
        // The -1.0 sentinel lets any candidate scoring above -1 replace it, while the return test
        // below only accepts a final score of zero or more.
        selectedParameters = default(CalibrationCameraParameters);
        selectedScore = -1.0;

        foreach (ProjectedMarkerCandidateResult result in results)
        {
            if (IsExcludedCalibrationParameters(excludedParameters, result.Parameters))
                continue;

            // The marker floor applies only when requireMarkerCount is set; otherwise MarkerCount
            // is ignored entirely.
            if (requireMarkerCount && result.MarkerCount < minMarkerCount)
                continue;

            if (result.ProjectileMetrics.IsHardRejected)
                continue;

            if (!allowStripeDemoted && result.ProjectileMetrics.IsStripeDemoted)
                continue;

            if (!allowBackgroundWeak && result.ProjectileMetrics.IsBackgroundWeak)
                continue;

            // The comparison is strict, so a candidate clipped exactly at maxClippedPercent (e.g.
            // 18.0 against 18.0) still passes.
            if (result.ProjectileMetrics.ClippedRoiPercent > maxClippedPercent)
                continue;

            if (result.ProjectileMetrics.CandidateCount < minProjectiles)
                continue;

            // Strict greater-than means that on equal scores the earliest candidate in the list is
            // kept.
            if (result.Score > selectedScore)
            {
                selectedScore = result.Score;
                selectedParameters = result.Parameters;
            }
        }

        // A candidate that passed every filter with a score between -1 and 0 is written to the
        // outputs, yet the method still reports false.
        return selectedScore >= 0.0;
    }

    /// <summary>
    /// Delegates to the shared ranking, so sorted logs, validation picks and the stripe fallback
    /// all order candidates the same way as the table.
    /// </summary>
    private static int CompareProjectedMarkerResults(ProjectedMarkerCandidateResult left, ProjectedMarkerCandidateResult right)
    {
        return CompareCalibrationCandidateRanking(left, right);
    }

    /// <summary>
    /// Arguments are swapped so larger values sort first: left 5, right 3 gives 3.CompareTo(5) =
    /// -1, placing left ahead.
    /// </summary>
    private static int CompareDescending(int left, int right)
    {
        return right.CompareTo(left);
    }

    /// <summary>
    /// True only when a candidate is not hard-rejected, has at least the expected number of
    /// reference shapes with no local rejects, and its weakest contrast (at least 9), weakest diff
    /// (at least 4) and weakest zone recall meet their floors. It must also pass the black-core
    /// check. When per-shape detections exist, each entry must meet the same floors individually.
    /// </summary>
    private static bool HasCompleteFiveReferenceSignal(ProjectileVisibilityMetrics metrics)
    {
        if (metrics.IsHardRejected)
            return false;
        if (metrics.ReferenceShapeCount < CalibrationExpectedReferenceCount)
            return false;
        if (metrics.ReferenceShapeLocalRejectCount != 0)
            return false;
        if (metrics.ReferenceShapeWeakestLocalContrastScore < 9.0)
            return false;
        if (metrics.ReferenceShapeWeakestDiffScore < 4.0)
            return false;
        if (metrics.WeakestZoneRecallPercent < CalibrationReferenceUsableCoverage)
            return false;
        if (!HasBlackCoreSanity(metrics))
            return false;

        // Without a per-shape list, the aggregate checks above are the whole verdict.
        if (metrics.ReferenceShapeDetections == null)
            return true;

        int usableCount = 0;
        foreach (ReferenceShapeDetection detection in metrics.ReferenceShapeDetections)
        {
            // Unlike HasBlackCoreSanity, an unfound entry here rejects the whole candidate rather
            // than being skipped, and a single weak shape fails everything.
            if (!detection.Found ||
                detection.AreaScore < CalibrationReferenceUsableCoverage ||
                detection.ContrastScore < 9.0 ||
                detection.DiffScore < 4.0)
                return false;
            usableCount++;
        }

        // Because any failing entry already returned, usableCount equals the list length here, so
        // the list must hold at least five entries.
        return usableCount >= 5;
    }

    /// <summary>
    /// Combines the complete-signal check with a zero local-reject count;
    /// ProjectedMarkerHardIssueRank uses it to decide whether a "too_bright" reason counts as a
    /// hard issue.
    /// </summary>
    private static bool HasObjectSafeBrightSignal(ProjectileVisibilityMetrics metrics)
    {
        return HasCompleteFiveReferenceSignal(metrics) &&
               metrics.ReferenceShapeLocalRejectCount == 0;
    }

    /// <summary>
    /// Stripes count as hard when TrueStripeLevel reaches 2, or when the candidate is
    /// stripe-demoted with reason "stripe_hard" and at least one stripe structure was counted. For
    /// example, level 1, demoted, "stripe_hard", zero contours and fragments but two bands gives
    /// true.
    /// </summary>
    private static bool HasHardStripeEvidence(ProjectileVisibilityMetrics metrics)
    {
        return metrics.TrueStripeLevel >= 2 ||
               (metrics.IsStripeDemoted &&
                metrics.HardRejectReason == "stripe_hard" &&
                (metrics.StripeContourCount > 0 ||
                 metrics.StripeLineFragmentCount > 0 ||
                 metrics.StripeBandCount > 0));
    }

    /// <summary>
    /// Any one of these conditions marks the candidate defective. Here "too_bright" is harmful
    /// unconditionally, whereas the hard-issue rank can forgive it when the bright signal is
    /// complete.
    /// </summary>
    private static bool HasHarmfulCalibrationDefect(ProjectedMarkerCandidateResult result)
    {
        ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
        return metrics.IsHardRejected ||
               HasHardStripeEvidence(metrics) ||
               metrics.IsBackgroundWeak ||
               metrics.IsPatternUnstable ||
               metrics.HardRejectReason == "too_bright" ||
               metrics.HardRejectReason == "too_dark" ||
               metrics.HardRejectReason == "background_unstable";
    }

    /// <summary>
    /// A usable candidate needs the full five-reference signal and no harmful defect; the
    /// comparator puts these first.
    /// </summary>
    private static bool IsUsableFiveReferenceCandidate(ProjectedMarkerCandidateResult result)
    {
        if (!HasCompleteFiveReferenceSignal(result.ProjectileMetrics) ||
            HasHarmfulCalibrationDefect(result))
            return false;
        return true;
    }

    /// <summary>
    /// Writes IsPatternUnstable on the caller's metrics. The flag is cleared first because
    /// HasHarmfulCalibrationDefect reads it, and a stale true would make every candidate fail the
    /// usability test below. As a result, an unstable pattern is flagged only when the candidate
    /// would not otherwise be usable.
    /// </summary>
    private static void ApplyCalibrationSettlingVerdict(
        ref ProjectileVisibilityMetrics metrics,
        bool patternStable)
    {
        metrics.IsPatternUnstable = false;
        if (patternStable)
            return;

        // The wrapper exists only because the usability helpers take a result; they read nothing
        // but ProjectileMetrics, so the other fields can stay default.
        ProjectedMarkerCandidateResult result = new ProjectedMarkerCandidateResult
        {
            ProjectileMetrics = metrics
        };
        metrics.IsPatternUnstable = !IsUsableFiveReferenceCandidate(result);
    }

    /// <summary>
    /// Orders defective candidates by severity, where a higher value is worse and the comparator
    /// sorts ascending. Check order matters: a hard-rejected candidate with stripes gets 6, not 5.
    /// Defects such as IsBackgroundWeak or IsPatternUnstable alone return 0 here even though they
    /// are harmful.
    /// </summary>
    private static int ProjectedMarkerHardIssueRank(ProjectedMarkerCandidateResult result)
    {
        ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
        if (metrics.IsHardRejected)
            return 6;

        if (HasHardStripeEvidence(metrics))
            return 5;

        if (metrics.HardRejectReason == "too_dark")
            return 4;

        if (metrics.HardRejectReason == "too_bright" && !HasObjectSafeBrightSignal(metrics))
            return 4;

        if (metrics.HardRejectReason == "background_unstable")
            return 3;

        return 0;
    }

    /// <summary>
    /// Multiplies factors that each lie in [0,1] and scales the product to 0–100. diffSignal
    /// divides the weakest diff and contrast by their floors (4 and 9), so sitting exactly on the
    /// floors gives 1 and diffQuality 0.5. With recall at 90%, full precision, no clipping, no
    /// stripes and no noise, the result is 50. Doubling both margins (diff 8, contrast 18) lifts
    /// diffQuality to 2/3, giving about 66.7.
    /// </summary>
    private static double CalibrationCandidateQuality(ProjectileVisibilityMetrics metrics)
    {
        double diffSignal =
            Math.Max(0.0, Math.Min(metrics.ReferenceShapeWeakestDiffScore / 4.0,
                                   metrics.ReferenceShapeWeakestLocalContrastScore / 9.0));
        double diffQuality = diffSignal / (1.0 + diffSignal);
        double coverageQuality = Math.Max(0.0, Math.Min(1.0, metrics.WeakestZoneRecallPercent / 90.0));
        // The square root softens low precision: a weakest precision of 25% still yields a factor
        // of 0.5.
        double precisionQuality =
            Math.Sqrt(Math.Max(0.0, Math.Min(1.0, metrics.ReferenceShapeWeakestPrecisionScore / 100.0)));
        // This factor is applied twice in the product, so 10% clipping costs 0.9 × 0.9 = 0.81.
        double clipPenalty =
            Math.Max(0.0, Math.Min(1.0, 1.0 - (metrics.ClippedRoiPercent / 100.0)));
        double stripeClearance = Math.Max(0.0, metrics.StripeSignalToReferenceRatio);
        // A stripe-to-reference ratio of 1 halves quality, and a ratio of 2 leaves one fifth.
        double stripePenalty = 1.0 / (1.0 + (stripeClearance * stripeClearance));
        // Each divisor sets the amount that alone halves quality: 2% false change, 1.5% change
        // noise, or only 0.05% repeated background change.
        double noisePenalty =
            1.0 / (1.0 + Math.Max(0.0, metrics.FalseChangePercent) / 2.0 +
                   Math.Max(0.0, metrics.ChangeNoisePercent) / 1.5 +
                   Math.Max(0.0, metrics.BackgroundRepeatedChangePercent) / 0.05);

        double quality = 100.0 * diffQuality * coverageQuality * precisionQuality * clipPenalty * clipPenalty *
                         stripePenalty * noisePenalty;
        // NaN inputs survive Math.Max and Math.Min, so this guard maps such results to zero.
        return double.IsNaN(quality) || double.IsInfinity(quality) ? 0.0 : quality;
    }

    /// <summary>
    /// Rounds quality to the nearest half point, counted in halves. For example, 50.2 gives
    /// floor(100.9) = 100 and 50.3 gives floor(101.1) = 101. Candidates in the same band tie in the
    /// comparator and fall through to the parameter tie-breaks.
    /// </summary>
    private static int CalibrationQualityBand(ProjectileVisibilityMetrics metrics)
    {
        return (int)Math.Floor(CalibrationCandidateQuality(metrics) / 0.5 + 0.5);
    }

    private static string CalibrationQualitySummary(ProjectileVisibilityMetrics metrics)
    {
        return string.Format(
            "quality={0:0.00}/100 qualityBand={1} stripeSignalRatio={2:0.00}",
            CalibrationCandidateQuality(metrics),
            CalibrationQualityBand(metrics),
            metrics.StripeSignalToReferenceRatio);
    }

    /// <summary>
    /// With a detection list, unfound entries are skipped, every found entry needs a BlackScore of
    /// at least 3, and exactly five must be found; six found shapes fail. Without a list, the
    /// aggregate black score decides.
    /// </summary>
    private static bool HasBlackCoreSanity(ProjectileVisibilityMetrics metrics)
    {
        if (metrics.ReferenceShapeCount < CalibrationExpectedReferenceCount)
            return false;

        if (metrics.ReferenceShapeDetections == null)
            return metrics.ReferenceShapeBlackScore >= 3.0;

        int foundCount = 0;
        foreach (ReferenceShapeDetection detection in metrics.ReferenceShapeDetections)
        {
            if (!detection.Found)
                continue;

            foundCount++;
            if (detection.BlackScore < 3.0)
                return false;
        }

        return foundCount == 5;
    }

    /// <summary>
    /// A negative result puts left first. The keys, in order, are: usable first, then defect-free,
    /// then lower hard-issue rank when both are defective, then more reference shapes when both are
    /// unusable, then higher quality band. After those come lower gain, exposure closer to the
    /// start, brightness closer to the start, and finally lower exposure and brightness.
    /// </summary>
    private static int CompareCalibrationCandidateRanking(ProjectedMarkerCandidateResult left, ProjectedMarkerCandidateResult right)
    {
        bool leftUsable = IsUsableFiveReferenceCandidate(left);
        bool rightUsable = IsUsableFiveReferenceCandidate(right);
        // Arguments are reversed because false sorts before true; with left usable and right not,
        // false.CompareTo(true) = -1 puts left first.
        int compare = rightUsable.CompareTo(leftUsable);
        if (compare != 0)
            return compare;

        bool leftHasHarmfulDefect = HasHarmfulCalibrationDefect(left);
        bool rightHasHarmfulDefect = HasHarmfulCalibrationDefect(right);
        // Natural bool order here puts the defect-free (false) side first.
        compare = leftHasHarmfulDefect.CompareTo(rightHasHarmfulDefect);
        if (compare != 0)
            return compare;

        // Reaching this line with a defect means both sides share it, since a mixed pair was
        // already decided above.
        if (leftHasHarmfulDefect && rightHasHarmfulDefect)
        {
            compare = ProjectedMarkerHardIssueRank(left).CompareTo(ProjectedMarkerHardIssueRank(right));
            if (compare != 0)
                return compare;
        }

        // Shape count only separates unusable pairs; usable candidates already meet the expected
        // reference count.
        if (!leftUsable && !rightUsable)
        {
            compare = CompareDescending(left.ProjectileMetrics.ReferenceShapeCount, right.ProjectileMetrics.ReferenceShapeCount);
            if (compare != 0)
                return compare;
        }

        compare = CompareDescending(CalibrationQualityBand(left.ProjectileMetrics), CalibrationQualityBand(right.ProjectileMetrics));
        if (compare != 0)
            return compare;

        // On equal quality bands, lower gain wins outright, before any exposure or brightness
        // preference.
        compare = left.Parameters.Gain.CompareTo(right.Parameters.Gain);
        if (compare != 0)
            return compare;

        // Prefers the setting nearest the calibration start values; a start exposure of 100 ranks
        // 90 ahead of 120 (distance 10 versus 20).
        compare = Math.Abs(left.Parameters.Exposure - CalibrationStartParameters.Exposure)
            .CompareTo(Math.Abs(right.Parameters.Exposure - CalibrationStartParameters.Exposure));
        if (compare != 0)
            return compare;

        compare = Math.Abs(left.Parameters.Brightness - CalibrationStartParameters.Brightness)
            .CompareTo(Math.Abs(right.Parameters.Brightness - CalibrationStartParameters.Brightness));
        if (compare != 0)
            return compare;

        // Final deterministic tie-break. Candidates equal in gain, exposure and brightness still
        // compare as equal.
        compare = left.Parameters.Exposure.CompareTo(right.Parameters.Exposure);
        return compare != 0 ? compare : left.Parameters.Brightness.CompareTo(right.Parameters.Brightness);
    }

    /// <summary>
    /// Soft severity where a higher value is worse: stripe demotion 3, unstable pattern or weak
    /// background 2, soft background weakness or any remaining reject reason 1, and a clean
    /// candidate 0.
    /// </summary>
    private static int ProjectedMarkerSoftIssueRank(ProjectedMarkerCandidateResult result)
    {
        ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
        if (metrics.IsStripeDemoted)
            return 3;

        if (metrics.IsPatternUnstable)
            return 2;

        if (metrics.IsBackgroundWeak)
            return 2;

        if (metrics.IsBackgroundWeakSoft)
            return 1;

        return string.IsNullOrEmpty(metrics.HardRejectReason) ? 0 : 1;
    }

    /// <summary>
    /// Table ordering is the same comparator as CompareProjectedMarkerResults.
    /// </summary>
    private static int CompareProjectedMarkerTableResults(ProjectedMarkerCandidateResult left, ProjectedMarkerCandidateResult right)
    {
        return CompareCalibrationCandidateRanking(left, right);
    }

    /// <summary>
    /// Matches "plan b" anywhere in SearchStage, ignoring case; a null or empty stage reads as the
    /// main search.
    /// </summary>
    private static string ProjectedMarkerSourceLabel(ProjectedMarkerCandidateResult result)
    {
        return !string.IsNullOrEmpty(result.SearchStage) &&
               result.SearchStage.IndexOf("plan b", StringComparison.OrdinalIgnoreCase) >= 0
            ? "Plan B"
            : "main search";
    }

    private static string ProjectedMarkerTableReason(ProjectedMarkerCandidateResult result)
    {
        ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
        // A non-empty reject reason takes precedence; otherwise the pattern-unstable flag, and
        // only then "clean".
        string primaryIssue = string.IsNullOrEmpty(metrics.HardRejectReason)
            ? (metrics.IsPatternUnstable ? "pattern_unstable_scored" : "clean")
            : metrics.HardRejectReason;
        return string.Format(
            "{0} defect={1} refs={2}/{3} fixed={4}/5 dynamic={5}/5 confirmed={6}/5 clip={7:0.00}% stripeLevel={8} areaTotal={9:0.0} plausibleArea={10:0.0}/500 weakestArea={11:0.0}% uniformity={12:0.0}% blackCore={13:0.0} diffMin={14:0.0} false={15:0.00}% issue={16} {17}",
            ProjectedMarkerSourceLabel(result),
            HasHarmfulCalibrationDefect(result) ? 1 : 0,
            metrics.ReferenceShapeCount,
            5,
            metrics.ReferenceShapeFixedDetectorCount,
            metrics.ReferenceShapeDynamicDetectorCount,
            metrics.ReferenceShapeConfirmedDetectorCount,
            metrics.ClippedRoiPercent,
            metrics.TrueStripeLevel,
            metrics.ReferenceShapeAreaScore,
            metrics.ReferenceShapePlausibleAreaScore,
            metrics.WeakestZoneRecallPercent,
            metrics.ReferenceShapeUniformityScore,
            metrics.ReferenceShapeBlackScore,
            metrics.ReferenceShapeWeakestDiffScore,
            metrics.FalseChangePercent,
            primaryIssue,
            CalibrationQualitySummary(metrics));
    }

    private static string ProjectedMarkerCompactWinnerReason(ProjectedMarkerCandidateResult result)
    {
        ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
        string primaryIssue = string.IsNullOrEmpty(metrics.HardRejectReason)
            ? (metrics.IsPatternUnstable ? "pattern_unstable_scored" : "clean")
            : metrics.HardRejectReason;
        // The denominator is at least 1 to avoid dividing by zero or tiny means. For example,
        // weakest 40 over mean 80 gives 50%, while a mean of 0.5 is treated as 1.
        double weakestBackgroundPercent =
            metrics.WeakestBackgroundMean * 100.0 / Math.Max(1.0, metrics.BackgroundMean);
        // "strong" marks the hard background-weak flag, "soft" marks the lesser flag, and "ok"
        // marks neither.
        string backgroundTier = metrics.IsBackgroundWeak
            ? "strong"
            : (metrics.IsBackgroundWeakSoft ? "soft" : "ok");
        return string.Format(
            "source={0} defect={1} references={2}/{3} confirmed={4}/5 area={5:0.0}/500 plausibleArea={6:0.0}/500 weakestArea={7:0.0}% uniformity={8:0.0}% black={9:0.0} contrastMin={10:0.0} clipped={11:0.00}% stripeLevel={12} stripeDiagnostic={13:0.00} stripeLines={14} stripeBands={15} backgroundMean={16:0.00} backgroundWeakest={17:0.00} backgroundRatio={18:0.0}% backgroundTier={19} falseChange={20:0.00}% issue={21} {22}",
            ProjectedMarkerSourceLabel(result),
            HasHarmfulCalibrationDefect(result) ? 1 : 0,
            metrics.ReferenceShapeCount,
            5,
            metrics.ReferenceShapeConfirmedDetectorCount,
            metrics.ReferenceShapeAreaScore,
            metrics.ReferenceShapePlausibleAreaScore,
            metrics.WeakestZoneRecallPercent,
            metrics.ReferenceShapeUniformityScore,
            metrics.ReferenceShapeBlackScore,
            metrics.ReferenceShapeWeakestLocalContrastScore,
            metrics.ClippedRoiPercent,
            metrics.TrueStripeLevel,
            metrics.ProfileStripeScore,
            metrics.StripeContourCount,
            metrics.StripeBandCount,
            metrics.BackgroundMean,
            metrics.WeakestBackgroundMean,
            weakestBackgroundPercent,
            backgroundTier,
            metrics.FalseChangePercent,
            primaryIssue,
            CalibrationQualitySummary(metrics));
    }

    /// <summary>
    /// Copies the non-excluded results into a new list before sorting, so the caller's list keeps
    /// its order. List.Sort is not stable, so candidates that compare equal may come out in any
    /// order.
    /// </summary>
    private List<ProjectedMarkerCandidateResult> GetProjectedMarkerTableRanking(
        List<ProjectedMarkerCandidateResult> results,
        List<CalibrationCameraParameters> excludedParameters)
    {
        List<ProjectedMarkerCandidateResult> ranking = new List<ProjectedMarkerCandidateResult>();
        foreach (ProjectedMarkerCandidateResult result in results)
        {
            if (IsExcludedCalibrationParameters(excludedParameters, result.Parameters))
                continue;

            ranking.Add(result);
        }

        ranking.Sort(CompareProjectedMarkerTableResults);
        return ranking;
    }

    /// <summary>
    /// Keeps only the first candidate per parameter key, so when fed a ranked list the best-ranked
    /// duplicate survives.
    /// </summary>
    private static void AddProjectedMarkerValidationCandidate(
        List<ProjectedMarkerCandidateResult> ranking,
        HashSet<string> seen,
        ProjectedMarkerCandidateResult result)
    {
        string key = CalibrationCandidateKey(result.Parameters);
        if (seen.Contains(key))
            return;

        seen.Add(key);
        ranking.Add(result);
    }

    /// <summary>
    /// Keeps the incoming order and does not sort again. A null exclusion set excludes nothing.
    /// </summary>
    private static List<ProjectedMarkerCandidateResult> BuildProjectedMarkerValidationRanking(
        List<ProjectedMarkerCandidateResult> tableRanking,
        HashSet<string> excludedCandidateKeys = null)
    {
        List<ProjectedMarkerCandidateResult> ranking = new List<ProjectedMarkerCandidateResult>();
        HashSet<string> seen = new HashSet<string>();

        foreach (ProjectedMarkerCandidateResult result in tableRanking)
        {
            if (excludedCandidateKeys != null &&
                excludedCandidateKeys.Contains(CalibrationCandidateKey(result.Parameters)))
                continue;

            AddProjectedMarkerValidationCandidate(ranking, seen, result);
        }

        return ranking;
    }

    /// <summary>
    /// Lower is better: 0 when at least five shapes are confirmed, 1 when both detectors each see
    /// five, then dynamic-only, fixed-only, and 4 otherwise.
    /// </summary>
    private static int ProjectedMarkerDetectorAgreementRank(ProjectedMarkerCandidateResult result)
    {
        ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
        if (metrics.ReferenceShapeConfirmedDetectorCount >= 5)
            return 0;

        if (metrics.ReferenceShapeFixedDetectorCount >= 5 &&
            metrics.ReferenceShapeDynamicDetectorCount >= 5)
            return 1;

        if (metrics.ReferenceShapeDynamicDetectorCount >= 5)
            return 2;

        if (metrics.ReferenceShapeFixedDetectorCount >= 5)
            return 3;

        return 4;
    }

    /// <summary>
    /// A null allowedExposures skips every candidate and returns an empty list. Only usable
    /// candidates at an allowed exposure are kept, and the result is sorted again so the input need
    /// not be ranked.
    /// </summary>
    private static List<ProjectedMarkerCandidateResult> BuildMainExposureValidationRanking(
        List<ProjectedMarkerCandidateResult> tableRanking,
        HashSet<int> allowedExposures,
        HashSet<string> excludedCandidateKeys = null)
    {
        List<ProjectedMarkerCandidateResult> ranking = new List<ProjectedMarkerCandidateResult>();
        HashSet<string> seen = new HashSet<string>();

        foreach (ProjectedMarkerCandidateResult result in tableRanking)
        {
            if (allowedExposures == null || !allowedExposures.Contains(result.Parameters.Exposure))
                continue;

            if (excludedCandidateKeys != null &&
                excludedCandidateKeys.Contains(CalibrationCandidateKey(result.Parameters)))
                continue;

            if (!IsUsableFiveReferenceCandidate(result))
                continue;

            AddProjectedMarkerValidationCandidate(ranking, seen, result);
        }

        ranking.Sort(CompareProjectedMarkerTableResults);
        return ranking;
    }

    /// <summary>
    /// Returns the head of the ranking even when it is unusable or defective; only an empty ranking
    /// after exclusions fails.
    /// </summary>
    private bool TrySelectBestProjectedMarkerTableCandidate(
        List<ProjectedMarkerCandidateResult> results,
        List<CalibrationCameraParameters> excludedParameters,
        out ProjectedMarkerCandidateResult selectedResult,
        out string selectionReason)
    {
        List<ProjectedMarkerCandidateResult> ranking = GetProjectedMarkerTableRanking(results, excludedParameters);
        if (ranking.Count == 0)
        {
            selectedResult = default(ProjectedMarkerCandidateResult);
            selectionReason = "no candidate in table";
            return false;
        }

        selectedResult = ranking[0];
        selectionReason = ProjectedMarkerTableReason(selectedResult);
        return true;
    }

    /// <summary>
    /// Because the ranking puts usable candidates first, the first usable entry is also the best
    /// usable one. No exclusions apply here.
    /// </summary>
    private bool TrySelectBestUsableFiveReferenceCandidate(
        List<ProjectedMarkerCandidateResult> results,
        out ProjectedMarkerCandidateResult selectedResult)
    {
        foreach (ProjectedMarkerCandidateResult result in GetProjectedMarkerTableRanking(results, null))
        {
            if (!IsUsableFiveReferenceCandidate(result))
                continue;

            selectedResult = result;
            return true;
        }

        selectedResult = default(ProjectedMarkerCandidateResult);
        return false;
    }

    /// <summary>
    /// Same as the unrestricted search, but only results at exactly the given exposure qualify.
    /// </summary>
    private bool TrySelectBestUsableFiveReferenceCandidateForExposure(
        List<ProjectedMarkerCandidateResult> results,
        int exposure,
        out ProjectedMarkerCandidateResult selectedResult)
    {
        foreach (ProjectedMarkerCandidateResult result in GetProjectedMarkerTableRanking(results, null))
        {
            if (result.Parameters.Exposure != exposure)
                continue;

            if (!IsUsableFiveReferenceCandidate(result))
                continue;

            selectedResult = result;
            return true;
        }

        selectedResult = default(ProjectedMarkerCandidateResult);
        return false;
    }

    /// <summary>
    /// Ignores every metric and picks the highest raw Score; ties keep the earliest result, and an
    /// empty list returns false.
    /// </summary>
    private bool TrySelectBestRawScoreProjectedMarkerCandidate(
        List<ProjectedMarkerCandidateResult> results,
        out ProjectedMarkerCandidateResult selectedResult)
    {
        selectedResult = default(ProjectedMarkerCandidateResult);
        bool hasResult = false;
        foreach (ProjectedMarkerCandidateResult result in results)
        {
            if (!hasResult || result.Score > selectedResult.Score)
            {
                selectedResult = result;
                hasResult = true;
            }
        }

        return hasResult;
    }

    /// <summary>
    /// Uses the same filters as TrySelectProjectedMarkerCandidate but admits only stripe-demoted
    /// candidates. The pick is made by the ranking comparator, not by Score, and selectedScore
    /// reports the winner's raw Score.
    /// </summary>
    private bool TrySelectStripeDemotedFallback(
        List<ProjectedMarkerCandidateResult> results,
        double maxClippedPercent,
        int minProjectiles,
        List<CalibrationCameraParameters> excludedParameters,
        int minMarkerCount,
        bool requireMarkerCount,
        bool allowBackgroundWeak,
        out CalibrationCameraParameters selectedParameters,
        out double selectedScore)
    {
        selectedParameters = default(CalibrationCameraParameters);
        selectedScore = -1.0;
        ProjectedMarkerCandidateResult? selectedResult = null;

        foreach (ProjectedMarkerCandidateResult result in results)
        {
            if (IsExcludedCalibrationParameters(excludedParameters, result.Parameters))
                continue;

            if (requireMarkerCount && result.MarkerCount < minMarkerCount)
                continue;

            if (result.ProjectileMetrics.IsHardRejected)
                continue;

            if (!result.ProjectileMetrics.IsStripeDemoted)
                continue;

            if (!allowBackgroundWeak && result.ProjectileMetrics.IsBackgroundWeak)
                continue;

            if (result.ProjectileMetrics.ClippedRoiPercent > maxClippedPercent)
                continue;

            if (result.ProjectileMetrics.CandidateCount < minProjectiles)
                continue;

            // Only a strictly better rank replaces the current pick, so among equal candidates the
            // earliest stays.
            if (!selectedResult.HasValue || CompareProjectedMarkerResults(result, selectedResult.Value) < 0)
            {
                selectedResult = result;
                selectedScore = result.Score;
                selectedParameters = result.Parameters;
            }
        }

        return selectedResult.HasValue;
    }

    /// <summary>
    /// Tries tiers in order and returns at the first hit. The clean tiers require clipping at most
    /// 18% with 5 projectiles, then at most 25% with 4, then at most 18% with 3 and a marker floor
    /// of 2. Next comes a score-only pass, followed by stripe, background-weak and combined
    /// fallbacks. selectedScore and selectionReason are assigned on every path.
    /// </summary>
    private CalibrationCameraParameters SelectProjectedMarkerWinner(
        List<ProjectedMarkerCandidateResult> results,
        CalibrationCameraParameters fallbackParameters,
        double fallbackScore,
        List<CalibrationCameraParameters> excludedParameters,
        bool requireMarkerCount,
        out double selectedScore,
        out string selectionReason)
    {
        CalibrationCameraParameters selectedParameters;

        if (TrySelectProjectedMarkerCandidate(
                results,
                18.0,
                5,
                excludedParameters,
                3,
                requireMarkerCount,
                false,
                false,
                out selectedParameters,
                out selectedScore))
        {
            selectionReason = requireMarkerCount
                ? "markers>=3 five-crosses=5/5 roiClipped<=18% clean score"
                : "locked ROI five-crosses=5/5 roiClipped<=18% clean score";
            return selectedParameters;
        }

        if (TrySelectProjectedMarkerCandidate(
                results,
                25.0,
                4,
                excludedParameters,
                3,
                requireMarkerCount,
                false,
                false,
                out selectedParameters,
                out selectedScore))
        {
            selectionReason = requireMarkerCount
                ? "markers>=3 five-crosses>=4 roiClipped<=25% clean score"
                : "locked ROI five-crosses>=4 roiClipped<=25% clean score";
            return selectedParameters;
        }

        if (TrySelectProjectedMarkerCandidate(
                results,
                18.0,
                3,
                excludedParameters,
                2,
                requireMarkerCount,
                false,
                false,
                out selectedParameters,
                out selectedScore))
        {
            selectionReason = requireMarkerCount
                ? "markers>=2 five-crosses>=3 clean fallback"
                : "locked ROI five-crosses>=3 clean fallback";
            return selectedParameters;
        }

        // Reset before the score-only pass so scores from earlier failed tiers cannot leak in; the
        // fallback parameters are preloaded but are returned here only when a score is found.
        selectedScore = -1.0;
        selectedParameters = fallbackParameters;
        foreach (ProjectedMarkerCandidateResult result in results)
        {
            if (IsExcludedCalibrationParameters(excludedParameters, result.Parameters))
                continue;

            // This pass skips the marker, clipping and projectile checks and excludes only
            // hard-rejected, stripe-demoted and background-weak candidates.
            if (result.ProjectileMetrics.IsHardRejected ||
                result.ProjectileMetrics.IsStripeDemoted ||
                result.ProjectileMetrics.IsBackgroundWeak)
                continue;

            if (result.Score > selectedScore)
            {
                selectedScore = result.Score;
                selectedParameters = result.Parameters;
            }
        }

        // As in the tier scan, a best score below zero does not count as a pick.
        if (selectedScore >= 0.0)
        {
            selectionReason = "roi pixel score fallback";
            return selectedParameters;
        }

        if (TrySelectStripeDemotedFallback(
                results,
                CalibrationHardClippedPercent,
                3,
                excludedParameters,
                2,
                requireMarkerCount,
                false,
                out selectedParameters,
                out selectedScore))
        {
            selectionReason = requireMarkerCount
                ? "markers>=2 stripe fallback by real camera-space score"
                : "locked ROI stripe fallback by real camera-space score";
            return selectedParameters;
        }

        // Background weakness is allowed here but stripe demotion is not; this tier admits up to
        // 28% clipping.
        if (TrySelectProjectedMarkerCandidate(
                results,
                28.0,
                3,
                excludedParameters,
                2,
                requireMarkerCount,
                false,
                true,
                out selectedParameters,
                out selectedScore))
        {
            selectionReason = "background-weak fallback by real camera-space score";
            return selectedParameters;
        }

        if (TrySelectStripeDemotedFallback(
                results,
                CalibrationHardClippedPercent,
                3,
                excludedParameters,
                2,
                requireMarkerCount,
                true,
                out selectedParameters,
                out selectedScore))
        {
            selectionReason = "stripe and background-weak fallback by real camera-space score";
            return selectedParameters;
        }

        // Reached only when no tier produced a pick; the caller's fallback parameters and score
        // are returned unchanged.
        selectedScore = fallbackScore;
        selectionReason = "raw score fallback, only hard rejected candidates available";
        return fallbackParameters;
    }

    /// <summary>
    /// Accepts a candidate for validation when it has the full five-reference signal, none of the
    /// harmful conditions, change noise of at most 1.5% and false change of at most 2% (both
    /// inclusive), plus three or more markers when required.
    /// </summary>
    private bool IsProjectedMarkerValidationAcceptable(
        int markerCount,
        ImageQualityMetrics metrics,
        ProjectileVisibilityMetrics projectileMetrics,
        bool requireMarkerCount,
        bool allowStripeDemoted)
    {
        bool completeSignal = HasCompleteFiveReferenceSignal(projectileMetrics);
        // These are the same conditions HasHarmfulCalibrationDefect checks, listed inline.
        bool hardDefect = projectileMetrics.IsHardRejected ||
                          projectileMetrics.IsBackgroundWeak ||
                          projectileMetrics.IsPatternUnstable ||
                          projectileMetrics.HardRejectReason == "too_bright" ||
                          projectileMetrics.HardRejectReason == "too_dark" ||
                          projectileMetrics.HardRejectReason == "background_unstable" ||
                          HasHardStripeEvidence(projectileMetrics);

        return (!requireMarkerCount || markerCount >= 3) &&
               !hardDefect &&
               completeSignal &&
               projectileMetrics.ChangeNoisePercent <= 1.5 &&
               projectileMetrics.FalseChangePercent <= 2.0;
    }

    /// <summary>
    /// Sorts a copy with the ranking comparator and returns the first non-excluded candidate that
    /// passes validation, so the best-ranked acceptable candidate wins.
    /// </summary>
    private bool TrySelectValidationReadyProjectedMarkerCandidate(
        List<ProjectedMarkerCandidateResult> results,
        List<CalibrationCameraParameters> excludedParameters,
        bool requireMarkerCount,
        out CalibrationCameraParameters selectedParameters,
        out double selectedScore)
    {
        selectedParameters = default(CalibrationCameraParameters);
        selectedScore = -1.0;

        List<ProjectedMarkerCandidateResult> ordered = new List<ProjectedMarkerCandidateResult>(results);
        ordered.Sort(CompareProjectedMarkerResults);

        foreach (ProjectedMarkerCandidateResult result in ordered)
        {
            if (IsExcludedCalibrationParameters(excludedParameters, result.Parameters))
                continue;

            if (!IsProjectedMarkerValidationAcceptable(
                    result.MarkerCount,
                    result.Metrics,
                    result.ProjectileMetrics,
                    requireMarkerCount,
                    false))
                continue;

            selectedParameters = result.Parameters;
            selectedScore = result.Score;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Logs at most eight candidates from a sorted copy of the results, one line each with defect,
    /// detector, area, contrast, noise, background and stripe figures, followed by the quality
    /// summary.
    /// </summary>
    private void LogProjectedMarkerRanking(List<ProjectedMarkerCandidateResult> results, string label)
    {
        List<ProjectedMarkerCandidateResult> ordered = new List<ProjectedMarkerCandidateResult>(results);
        ordered.Sort(CompareProjectedMarkerResults);
        int loggedCount = 0;

        foreach (ProjectedMarkerCandidateResult result in ordered)
        {
            // Caps the output at eight lines however many results are passed.
            if (loggedCount >= 8)
                break;

            ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
            // bgRatio and bgTier repeat the formula and labels of the compact winner reason, so
            // log lines and reasons agree.
            Debug.Log("Projected marker ranking " + label + " #" + (loggedCount + 1) + ": " +
                      result.Parameters +
                      " defect=" + (HasHarmfulCalibrationDefect(result) ? 1 : 0) +
                      " markers=" + result.MarkerCount +
                      " refs=" + metrics.ReferenceShapeCount + "/5" +
                      " fixed=" + metrics.ReferenceShapeFixedDetectorCount + "/5" +
                      " dynamic=" + metrics.ReferenceShapeDynamicDetectorCount + "/5" +
                      " confirmed=" + metrics.ReferenceShapeConfirmedDetectorCount + "/5" +
                      " canny=" + metrics.DynamicCannyLowThreshold + "/" + metrics.DynamicCannyHighThreshold +
                      " areaTotal=" + metrics.ReferenceShapeAreaScore.ToString("0.0") +
                      " plausibleArea=" + metrics.ReferenceShapePlausibleAreaScore.ToString("0.0") + "/500" +
                      " uniformity=" + metrics.ReferenceShapeUniformityScore.ToString("0.0") + "%" +
                      " areaQuality=" + metrics.ReferenceShapeScore.ToString("0.0") + "/500" +
                      " weakestArea=" + metrics.WeakestZoneRecallPercent.ToString("0.0") + "%" +
                      " precision=" + metrics.ReferenceShapePrecisionScore.ToString("0.0") + "%" +
                      " weakestPrecision=" + metrics.ReferenceShapeWeakestPrecisionScore.ToString("0.0") + "%" +
                      " excessMax=" + metrics.ReferenceShapeWorstExcessAreaPercent.ToString("0.0") + "%" +
                      " contrastMin=" + metrics.ReferenceShapeWeakestLocalContrastScore.ToString("0.0") +
                      " contrast=" + metrics.ReferenceShapeLocalContrastScore.ToString("0.0") +
                      " blackScore=" + metrics.ReferenceShapeBlackScore.ToString("0.0") +
                      " diffMin=" + metrics.ReferenceShapeWeakestDiffScore.ToString("0.0") +
                      " diff=" + metrics.ReferenceShapeDiffScore.ToString("0.0") +
                      " false=" + metrics.FalseChangePercent.ToString("0.00") + "%" +
                      " noise=" + metrics.ChangeNoisePercent.ToString("0.00") + "%" +
                      " bgArtifacts=" + metrics.BackgroundArtifactCount +
                      " bgArtifactMax=" + metrics.BackgroundArtifactMaxArea.ToString("0.0") +
                      " bgRepeated=" + metrics.BackgroundRepeatedChangePercent.ToString("0.000") + "%" +
                      " bgMean=" + metrics.BackgroundMean.ToString("0.00") +
                      " bgWeak=" + metrics.WeakestBackgroundMean.ToString("0.00") +
                      " bgRatio=" + (metrics.WeakestBackgroundMean * 100.0 / Math.Max(1.0, metrics.BackgroundMean)).ToString("0.0") + "%" +
                      " bgTier=" + (metrics.IsBackgroundWeak ? "strong" : (metrics.IsBackgroundWeakSoft ? "soft" : "ok")) +
                      " bgRange=" + metrics.BackgroundRange.ToString("0.00") +
                      " stripeLevel=" + metrics.TrueStripeLevel +
                      " stripeDiag=" + metrics.ProfileStripeScore.ToString("0.00") +
                      " stripeLines=" + metrics.StripeContourCount +
                      " stripeFragments=" + metrics.StripeLineFragmentCount +
                      " stripeBands=" + metrics.StripeBandCount +
                      " whiteClip=" + metrics.ClippedRoiPercent.ToString("0.00") + "%" +
                      " class=" + metrics.HardRejectReason +
                      " score=" + result.Score.ToString("0.00") +
                      " " + CalibrationQualitySummary(metrics));
            loggedCount++;
        }
    }
}
