/*
 * Decides which camera setting to measure next along a single calibration axis (exposure or
 * another parameter) and which measured result to keep, working only from results already gathered
 * for that axis. The probe finders pick an anchor result, look at neighbouring entries in the
 * result list, and propose the midpoint of a gap that has not been measured or excluded. Each
 * returns the proposal through out parameters together with a readable reason. The exposure pass
 * is a Unity coroutine that drives the candidate evaluator and repeatedly re-reads the shared
 * results list it fills. The screening helpers rank exposure results by issue severity and then by
 * distance from the start exposure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using UnityEngine;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Inclusive exposure bounds shared by screening, clamping and the local walk; -11..-1 gives 11
    /// candidate values.
    /// </summary>
    private const int StrictExposureCandidateMin = -11;
    private const int StrictExposureCandidateMax = -1;
    /// <summary>
    /// Entries are treated as neighbours by list index, not by axis value, so the list should be in
    /// axis order. Only pairs where at least one side has a five-reference count are probed, so the
    /// search narrows the edge of the region that has five references.
    /// </summary>
    private bool TryFindNextFiveReferenceAxisProbe(List<ProjectedMarkerCandidateResult> axisResults, CalibrationSearchAxis axis, CalibrationCameraParameters fixedParameters, List<CalibrationCameraParameters> excludedParameters, out CalibrationCameraParameters nextParameters, out string reason)
    {
        nextParameters = fixedParameters;
        reason = "";

        // The anchor is the best non-excluded entry with a five-reference count, where a lower
        // CompareFiveReferenceAnchors value wins. Its index is the point the pair distances are
        // measured from.
        int anchorIndex = -1;
        ProjectedMarkerCandidateResult anchor = default;
        for (int i = 0; i < axisResults.Count; i++)
        {
            ProjectedMarkerCandidateResult candidate = axisResults[i];
            if (!HasFiveReferenceCount(candidate) || IsExcludedCalibrationParameters(excludedParameters, candidate.Parameters))
            {
                continue;
            }

            if (anchorIndex < 0 || CompareFiveReferenceAnchors(candidate, anchor) < 0)
            {
                anchor = candidate;
                anchorIndex = i;
            }
        }

        // With no anchor there is nothing to measure distance from, so the method fails and
        // nextParameters keeps the fixed value.
        if (anchorIndex < 0)
        {
            return false;
        }

        // Despite their names, bestRank holds the pair's distance from the anchor,
        // bestNeighborErrorDistance holds the pair type, and bestDarkMiss holds the span. The
        // maximum start values let the first valid pair always win.
        int bestRank = int.MaxValue;
        int bestNeighborErrorDistance = int.MaxValue;
        int bestDarkMiss = int.MaxValue;
        double bestFiveSignal = double.MinValue;
        int bestAnchorAxisValue = int.MaxValue;
        bool found = false;

        for (int i = 0; i < axisResults.Count - 1; i++)
        {
            ProjectedMarkerCandidateResult left = axisResults[i];
            ProjectedMarkerCandidateResult right = axisResults[i + 1];
            bool leftHasFive = HasFiveReferenceCount(left);
            bool rightHasFive = HasFiveReferenceCount(right);
            if (!leftHasFive && !rightHasFive)
            {
                continue;
            }

            int leftValue = GetCalibrationAxisValue(left.Parameters, axis);
            int rightValue = GetCalibrationAxisValue(right.Parameters, axis);
            // A span of 0 or 1 has no integer strictly between its ends, so such a pair cannot be
            // split.
            int span = Math.Abs(rightValue - leftValue);
            if (span <= 1)
            {
                continue;
            }

            int probeValue = AxisMidpoint(leftValue, rightValue);
            if (probeValue == leftValue || probeValue == rightValue)
            {
                continue;
            }

            // Only the searched axis changes; the other parameters come from fixedParameters.
            // Probes that are excluded or already in the list are skipped so the same value is
            // never proposed twice.
            CalibrationCameraParameters candidate = WithCalibrationAxisValue(fixedParameters, axis, probeValue);
            if (IsExcludedCalibrationParameters(excludedParameters, candidate) ||
                TryGetProjectedMarkerResult(axisResults, candidate, out _))
            {
                continue;
            }

            // Type 0 is a mixed pair (one side has five references, one does not) and sorts before
            // type 1, where both sides have five.
            int rank = leftHasFive != rightHasFive ? 0 : 1;
            // Distance is measured from whichever end of the pair is nearer. Example: with the
            // anchor at index 3, pair (2,3) gives min(1,0)=0 and pair (4,5) gives min(1,2)=1.
            int anchorDistance = Math.Min(Math.Abs(i - anchorIndex), Math.Abs(i + 1 - anchorIndex));
            // For a mixed pair the signal comes from the side without five references; for a pair
            // where both have five, the stronger end is used.
            double fiveSignal = leftHasFive && rightHasFive
                ? Math.Max(AxisEndpointSignal(left), AxisEndpointSignal(right))
                : AxisEndpointSignal(leftHasFive ? right : left);
            // Order of preference: nearer the anchor first, then mixed pairs over pairs where both
            // have five. On a full tie, mixed pairs prefer a signal stronger by more than 0.001,
            // then a narrower span; pairs where both have five prefer a narrower span, then a
            // lower left value.
            bool better = anchorDistance < bestRank || (anchorDistance == bestRank && rank < bestNeighborErrorDistance);
            if (!better && anchorDistance == bestRank && rank == bestNeighborErrorDistance)
            {
                if (rank == 0)
                {
                    better = fiveSignal > bestFiveSignal + 0.001 ||
                        (Math.Abs(fiveSignal - bestFiveSignal) <= 0.001 && span < bestDarkMiss);
                }
                else
                {
                    better = span < bestDarkMiss ||
                        (span == bestDarkMiss && leftValue < bestAnchorAxisValue);
                }
            }
            if (!better)
            {
                continue;
            }

            bestRank = anchorDistance;
            bestNeighborErrorDistance = rank;
            bestDarkMiss = span;
            bestFiveSignal = fiveSignal;
            bestAnchorAxisValue = leftValue;
            nextParameters = candidate;
            reason = string.Format(
                "binary 5/5 interval {0} .. {1} -> {2}",
                AxisResultSummary(axis, left),
                AxisResultSummary(axis, right),
                probeValue);
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Proposes the midpoint of an adjacent pair nearest the overall best result, preferring wide
    /// gaps. Unlike the five-reference variant, every pair qualifies whatever its reference count.
    /// </summary>
    private bool TryFindNextBestBinaryAxisProbe(List<ProjectedMarkerCandidateResult> axisResults, CalibrationSearchAxis axis, CalibrationCameraParameters fixedParameters, List<CalibrationCameraParameters> excludedParameters, out CalibrationCameraParameters nextParameters, out string reason)
    {
        nextParameters = fixedParameters;
        reason = "";

        // The best entry is the top non-excluded, non-hard-rejected result under
        // CompareProjectedMarkerResults. If there is none, bestIndex stays -1 and every pair gets
        // distance 0.
        int bestIndex = -1;
        ProjectedMarkerCandidateResult best = default;
        for (int i = 0; i < axisResults.Count; i++)
        {
            ProjectedMarkerCandidateResult candidate = axisResults[i];
            if (IsExcludedCalibrationParameters(excludedParameters, candidate.Parameters) || candidate.ProjectileMetrics.IsHardRejected)
            {
                continue;
            }

            if (bestIndex < 0 || CompareProjectedMarkerResults(candidate, best) < 0)
            {
                best = candidate;
                bestIndex = i;
            }
        }

        // bestSpan starts at -1 because this search prefers larger spans; a smaller distance still
        // outranks any span.
        int bestSpan = -1;
        int bestDistanceFromBest = int.MaxValue;
        int bestValue = int.MaxValue;
        bool found = false;

        for (int i = 0; i < axisResults.Count - 1; i++)
        {
            ProjectedMarkerCandidateResult left = axisResults[i];
            ProjectedMarkerCandidateResult right = axisResults[i + 1];
            int leftValue = GetCalibrationAxisValue(left.Parameters, axis);
            int rightValue = GetCalibrationAxisValue(right.Parameters, axis);
            int span = Math.Abs(rightValue - leftValue);
            if (span <= 1)
            {
                continue;
            }

            int probeValue = AxisMidpoint(leftValue, rightValue);
            if (probeValue == leftValue || probeValue == rightValue)
            {
                continue;
            }

            CalibrationCameraParameters candidate = WithCalibrationAxisValue(fixedParameters, axis, probeValue);
            if (IsExcludedCalibrationParameters(excludedParameters, candidate) ||
                TryGetProjectedMarkerResult(axisResults, candidate, out _))
            {
                continue;
            }

            int candidateDistanceFromBest = bestIndex < 0
                ? 0
                : Math.Min(Math.Abs(i - bestIndex), Math.Abs(i + 1 - bestIndex));
            // Ties on distance go to the wider gap, then to the lower left value. Example: two
            // pairs at distance 1 with spans 6 and 2, so the span-6 pair is split first.
            bool better = candidateDistanceFromBest < bestDistanceFromBest ||
                (candidateDistanceFromBest == bestDistanceFromBest && span > bestSpan) ||
                (candidateDistanceFromBest == bestDistanceFromBest && span == bestSpan && leftValue < bestValue);
            if (!better)
            {
                continue;
            }

            bestSpan = span;
            bestDistanceFromBest = candidateDistanceFromBest;
            bestValue = leftValue;
            nextParameters = candidate;
            reason = string.Format(
                "binary best interval {0} .. {1} -> {2}",
                AxisResultSummary(axis, left),
                AxisResultSummary(axis, right),
                probeValue);
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Treats a larger axis value as the brighter side. An anchor rejected as "too_bright" blocks
    /// the neighbour above it, and one rejected as "too_dark" blocks the neighbour below it; any
    /// other reason blocks neither side.
    /// </summary>
    private static bool IsAxisSideBlockedByBoundary(ProjectedMarkerCandidateResult anchor, ProjectedMarkerCandidateResult neighbor, CalibrationSearchAxis axis)
    {
        int anchorValue = GetCalibrationAxisValue(anchor.Parameters, axis);
        int neighborValue = GetCalibrationAxisValue(neighbor.Parameters, axis);
        bool neighborIsBrightSide = neighborValue > anchorValue;
        string reason = anchor.ProjectileMetrics.HardRejectReason;
        if (reason == "too_bright" && neighborIsBrightSide)
        {
            return true;
        }
        if (reason == "too_dark" && !neighborIsBrightSide)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Bisects only between the best usable result and one of its immediate list neighbours. This
    /// keeps the search local instead of jumping to remote gaps.
    /// </summary>
    private bool TryFindNextLocalBinaryAxisProbe(List<ProjectedMarkerCandidateResult> axisResults, CalibrationSearchAxis axis, CalibrationCameraParameters fixedParameters, List<CalibrationCameraParameters> excludedParameters, out CalibrationCameraParameters nextParameters, out string reason)
    {
        nextParameters = fixedParameters;
        reason = "";

        // The "safe" result is the best entry that is neither hard-rejected nor excluded. If
        // either compared entry has five references, the five-reference comparator decides, so a
        // five-reference entry is judged on that basis. Otherwise the general marker comparator
        // decides.
        int safeIndex = -1;
        ProjectedMarkerCandidateResult safeResult = default;
        for (int i = 0; i < axisResults.Count; i++)
        {
            ProjectedMarkerCandidateResult candidate = axisResults[i];
            if (candidate.ProjectileMetrics.IsHardRejected ||
                IsExcludedCalibrationParameters(excludedParameters, candidate.Parameters))
            {
                continue;
            }

            if (safeIndex < 0)
            {
                safeIndex = i;
                safeResult = candidate;
                continue;
            }

            bool candidateHasFive = HasFiveReferenceCount(candidate);
            bool safeHasFive = HasFiveReferenceCount(safeResult);
            bool better = candidateHasFive || safeHasFive
                ? CompareFiveReferenceAnchors(candidate, safeResult) < 0
                : CompareProjectedMarkerResults(candidate, safeResult) < 0;
            if (better)
            {
                safeIndex = i;
                safeResult = candidate;
            }
        }

        if (safeIndex < 0)
        {
            return false;
        }

        double bestScore = double.MinValue;
        bool found = false;
        // Tries the lower list neighbour (direction -1) and then the upper one (+1). A neighbour
        // past either end of the list is skipped.
        for (int direction = -1; direction <= 1; direction += 2)
        {
            int neighborIndex = safeIndex + direction;
            if (neighborIndex < 0 || neighborIndex >= axisResults.Count)
            {
                continue;
            }

            ProjectedMarkerCandidateResult neighbor = axisResults[neighborIndex];
            if (IsAxisSideBlockedByBoundary(safeResult, neighbor, axis))
            {
                continue;
            }

            int safeValue = GetCalibrationAxisValue(safeResult.Parameters, axis);
            int neighborValue = GetCalibrationAxisValue(neighbor.Parameters, axis);
            int span = Math.Abs(neighborValue - safeValue);
            if (span <= 1)
            {
                continue;
            }

            // The midpoint is computed with the ends ordered low to high, whichever side the
            // neighbour is on.
            int probeValue = AxisMidpoint(Math.Min(safeValue, neighborValue), Math.Max(safeValue, neighborValue));
            if (probeValue == safeValue || probeValue == neighborValue)
            {
                continue;
            }

            CalibrationCameraParameters candidateParameters = WithCalibrationAxisValue(fixedParameters, axis, probeValue);
            if (IsExcludedCalibrationParameters(excludedParameters, candidateParameters) ||
                TryGetProjectedMarkerResult(axisResults, candidateParameters, out _))
            {
                continue;
            }

            // Score is the neighbour's signal plus 100 per unit of span, with 250000 added when
            // the neighbour has five references, so that bonus outweighs the other terms for
            // realistic values. Example: signal 40 and span 3 give 340, or 250340 with five
            // references. Because the comparison is strict, on equal scores the lower side, tried
            // first, is kept.
            double score = AxisEndpointSignal(neighbor) + span * 100d;
            if (HasFiveReferenceCount(neighbor))
            {
                score += 250000d;
            }
            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            nextParameters = candidateParameters;
            reason = string.Format(
                "local binary anchor {0} neighbor {1} -> {2}",
                AxisResultSummary(axis, safeResult),
                AxisResultSummary(axis, neighbor),
                probeValue);
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Currently only forwards to the local binary search; the out parameters end up with whatever
    /// that search writes.
    /// </summary>
    private bool TryFindNextAxisProbe(List<ProjectedMarkerCandidateResult> axisResults, CalibrationSearchAxis axis, CalibrationCameraParameters fixedParameters, List<CalibrationCameraParameters> excludedParameters, out CalibrationCameraParameters nextParameters, out string reason)
    {
        nextParameters = fixedParameters;
        reason = "";
        return TryFindNextLocalBinaryAxisProbe(axisResults, axis, fixedParameters, excludedParameters, out nextParameters, out reason);
    }

    /// <summary>
    /// The first pass leaves out brightness-boundary results. The second pass runs only if the
    /// first found nothing, and then allows them. Excluded and hard-rejected results are skipped in
    /// both passes, so if every entry is one of these the method returns false.
    /// </summary>
    private bool TrySelectBestAxisResult(List<ProjectedMarkerCandidateResult> axisResults, List<CalibrationCameraParameters> excludedParameters, out ProjectedMarkerCandidateResult selectedResult)
    {
        selectedResult = default;
        bool found = false;
        for (int pass = 0; pass < 2; pass++)
        {
            bool allowBoundaryFallback = pass == 1;
            foreach (ProjectedMarkerCandidateResult result in axisResults)
            {
                if (IsExcludedCalibrationParameters(excludedParameters, result.Parameters) || result.ProjectileMetrics.IsHardRejected)
                {
                    continue;
                }
                if (!allowBoundaryFallback && IsBrightnessBoundaryResult(result))
                {
                    continue;
                }
                if (!found || CompareProjectedMarkerResults(result, selectedResult) < 0)
                {
                    selectedResult = result;
                    found = true;
                }
            }
            if (found)
            {
                break;
            }
        }
        return found;
    }

    /// <summary>
    /// Considers every entry, including hard-rejected ones, and ranks them with the table
    /// comparator. An entry replaces the current best only when strictly better, so on ties the
    /// earliest index is kept. An empty list returns false.
    /// </summary>
    private bool TrySelectBestStrictAxisResult(List<ProjectedMarkerCandidateResult> axisResults, out ProjectedMarkerCandidateResult selectedResult)
    {
        selectedResult = default;
        int bestIndex = -1;
        for (int i = 0; i < axisResults.Count; i++)
        {
            if (bestIndex < 0 || CompareProjectedMarkerTableResults(axisResults[i], axisResults[bestIndex]) < 0)
            {
                bestIndex = i;
            }
        }
        if (bestIndex < 0)
        {
            return false;
        }

        selectedResult = axisResults[bestIndex];
        return true;
    }

    /// <summary>
    /// Reports that the axis has no effect, so a strict search can stop. This happens when the
    /// provider marks the axis unsupported, or when a wide sweep of well-structured frames shows
    /// essentially unchanged image statistics.
    /// </summary>
    private bool ShouldStopStrictAxisBecausePropertyIsIneffective(List<ProjectedMarkerCandidateResult> axisResults, CalibrationSearchAxis axis, int low, int high, out string reason)
    {
        reason = "";
        // Fewer than three results return false before the unsupported check, so an unsupported
        // axis is only reported once three results exist.
        if (axisResults == null || axisResults.Count < 3)
        {
            return false;
        }

        if (IsCalibrationAxisUnsupported(axis))
        {
            reason = string.Format("{0} property is reported unsupported by camera provider", CalibrationAxisLabel(axis));
            return true;
        }

        int minValue = int.MaxValue;
        int maxValue = int.MinValue;
        double minMean = double.MaxValue;
        double maxMean = double.MinValue;
        double minContrast = double.MaxValue;
        double maxContrast = double.MinValue;
        double minClippedPercent = double.MaxValue;
        double maxClippedPercent = double.MinValue;
        double minApproximateRecall = double.MaxValue;
        double maxApproximateRecall = double.MinValue;
        int structuredCandidateCount = 0;
        foreach (ProjectedMarkerCandidateResult candidate in axisResults)
        {
            int value = GetCalibrationAxisValue(candidate.Parameters, axis);
            minValue = Math.Min(minValue, value);
            maxValue = Math.Max(maxValue, value);
            minMean = Math.Min(minMean, candidate.Metrics.Mean);
            maxMean = Math.Max(maxMean, candidate.Metrics.Mean);
            minContrast = Math.Min(minContrast, candidate.Metrics.Contrast);
            maxContrast = Math.Max(maxContrast, candidate.Metrics.Contrast);
            minClippedPercent = Math.Min(minClippedPercent, candidate.Metrics.ClippedPercent);
            maxClippedPercent = Math.Max(maxClippedPercent, candidate.Metrics.ClippedPercent);
            minApproximateRecall = Math.Min(minApproximateRecall, candidate.ProjectileMetrics.PrimaryRecallPercent);
            maxApproximateRecall = Math.Max(maxApproximateRecall, candidate.ProjectileMetrics.PrimaryRecallPercent);
            // Only frames with a complete five-reference signal, no hard rejection and no hard
            // stripe evidence count as structured evidence.
            if (HasCompleteFiveReferenceSignal(candidate.ProjectileMetrics) &&
                !candidate.ProjectileMetrics.IsHardRejected &&
                !HasHardStripeEvidence(candidate.ProjectileMetrics))
            {
                structuredCandidateCount++;
            }
        }

        int range = Math.Abs(high - low);
        int observedSpan = Math.Abs(maxValue - minValue);
        // At least three structured frames are required, and they must cover at least half the
        // requested range, with a minimum of 2. Example: low -11 and high -1 give range 10, so the
        // observed values must span 5 or more.
        if (structuredCandidateCount < 3 || observedSpan < Math.Max(2, range / 2))
        {
            return false;
        }

        double meanRange = maxMean - minMean;
        double contrastRange = maxContrast - minContrast;
        double clipRange = maxClippedPercent - minClippedPercent;
        double approximateRecallRange = maxApproximateRecall - minApproximateRecall;
        // Every statistic must stay within its flat limit: mean 3, contrast 6, clipped percent 3,
        // recall 2. A single one varying more means the property has an effect.
        bool meanFlat = meanRange <= 3.0;
        bool contrastFlat = contrastRange <= 6.0;
        bool clipFlat = clipRange <= 3.0;
        bool approximateRecallFlat = approximateRecallRange <= 2.0;
        if (meanFlat && contrastFlat && clipFlat && approximateRecallFlat)
        {
            reason = string.Format(
                "{0} has no visible effect across {1}..{2} (meanRange={3:0.0} contrastRange={4:0.0} clipRange={5:0.0})",
                CalibrationAxisLabel(axis),
                minValue,
                maxValue,
                meanRange,
                contrastRange,
                clipRange);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Builds one candidate for each exposure from -11 to -1, with gain 0 and brightness 128, using
    /// a fresh seen set shared across the calls to AddCalibrationCandidate.
    /// </summary>
    private List<CalibrationCameraParameters> BuildStrictExposureScreeningCandidates()
    {
        List<CalibrationCameraParameters> candidates = new List<CalibrationCameraParameters>();
        HashSet<string> seen = new HashSet<string>();
        for (int exposure = StrictExposureCandidateMin; exposure <= StrictExposureCandidateMax; exposure++)
        {
            AddCalibrationCandidate(candidates, seen, exposure, 0, 128);
        }

        return candidates;
    }

    /// <summary>
    /// Coroutine. It first measures the clamped start exposure and its two neighbours. It then
    /// walks one step at a time toward whichever side won, stopping once a step fails to become the
    /// best. Measured results are appended to the shared results list.
    /// </summary>
    private IEnumerator RunLocalProjectedMarkerExposurePass(CalibrationCameraParameters startParameters, int fps, Mat frameGray, Mat lockedScoringMask, List<ProjectedMarkerCandidateResult> results, Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern)
    {
        if (IsCalibrationAxisUnsupported(CalibrationSearchAxis.Exposure))
        {
            Debug.Log(string.Format("Projected marker main exposure search skipped: camera exposure is not controllable; actual={0}", GetCurrentCalibrationCameraParameters()));
            yield break;
        }

        // Only the centre is clamped; its neighbours are not. Example: a start of 0 gives centre
        // -1 and probes -2, -1 and 0.
        int centerExposure = Math.Max(StrictExposureCandidateMin, Math.Min(StrictExposureCandidateMax, startParameters.Exposure));
        List<CalibrationCameraParameters> candidates = new List<CalibrationCameraParameters>();
        HashSet<string> seen = new HashSet<string>();
        int[] initialExposures = new int[]
        {
            centerExposure - 1,
            centerExposure,
            centerExposure + 1
        };
        foreach (int exposure in initialExposures)
        {
            AddCalibrationCandidate(candidates, seen, exposure, 0, 128);
        }

        Debug.Log(string.Format("Projected marker main exposure local search begin: left={0} middle={1} right={2} gain=0 brightness=128",
            centerExposure - 1,
            centerExposure,
            centerExposure + 1));
        IEnumerator initialStage = EvaluateProjectedMarkerCandidates(candidates, "main exposure local left-middle-right", fps, frameGray, lockedScoringMask, results, showCalibrationPattern);
        // Each step of the inner evaluator takes one frame here, and whatever it yields is
        // replaced by null.
        while (initialStage.MoveNext())
        {
            yield return null;
        }

        // The best is always re-read from the full shared list, so results measured earlier also
        // compete.
        List<ProjectedMarkerCandidateResult> axisResults = GetAxisResults(results, CalibrationSearchAxis.Exposure, new CalibrationCameraParameters(centerExposure, 0, 128), StrictExposureCandidateMin, StrictExposureCandidateMax);
        if (!TrySelectBestStrictAxisResult(axisResults, out ProjectedMarkerCandidateResult best))
        {
            yield break;
        }

        // The sign of the winner's offset from the centre gives the walking direction; 0 means the
        // centre won and no walk is needed.
        int direction = Math.Sign(best.Parameters.Exposure - centerExposure);
        if (direction == 0)
        {
            Debug.Log(string.Format("Projected marker main exposure local search complete: middle {0} remains winner", centerExposure));
            yield break;
        }

        // At most 8 further steps. Example: centre -6 with a winner at -5 walks to -4, -3 and so
        // on while each new exposure keeps winning.
        for (int probe = 0; probe < 8; probe++)
        {
            int nextExposure = best.Parameters.Exposure + direction;
            // The walk stops at the constant bounds, or at a value that is already measured, to
            // avoid repeating a measurement.
            if (nextExposure < StrictExposureCandidateMin || nextExposure > StrictExposureCandidateMax)
            {
                break;
            }

            CalibrationCameraParameters nextParameters = new CalibrationCameraParameters(nextExposure, 0, 128);
            if (HasProjectedMarkerResult(results, nextParameters))
            {
                break;
            }

            Debug.Log(string.Format("Projected marker main exposure local continuation: winner={0} direction={1} next={2}",
                best.Parameters.Exposure,
                direction < 0 ? "darker" : "brighter",
                nextExposure));
            List<CalibrationCameraParameters> nextCandidates = new List<CalibrationCameraParameters>();
            nextCandidates.Add(nextParameters);
            IEnumerator stage = EvaluateProjectedMarkerCandidates(nextCandidates, string.Format("main exposure local continuation {0}", probe + 1), fps, frameGray, lockedScoringMask, results, showCalibrationPattern);
            while (stage.MoveNext())
            {
                yield return null;
            }

            axisResults = GetAxisResults(results, CalibrationSearchAxis.Exposure, new CalibrationCameraParameters(centerExposure, 0, 128), StrictExposureCandidateMin, StrictExposureCandidateMax);
            if (!TrySelectBestStrictAxisResult(axisResults, out ProjectedMarkerCandidateResult newBest))
            {
                break;
            }
            best = newBest;
            // A probe that does not become the new best means the improvement has ended on this
            // side.
            if (best.Parameters.Exposure != nextExposure)
            {
                Debug.Log(string.Format("Projected marker main exposure local boundary reached: {0} is not better than {1}; direction closed",
                    nextExposure,
                    best.Parameters.Exposure));
                break;
            }
        }
    }

    private static bool HasExposureScreeningRecognition(ProjectedMarkerCandidateResult result)
    {
        // Any detected reference shape, or any positive shape-area score, counts as recognition.
        return result.ProjectileMetrics.ReferenceShapeCount > 0 || result.ProjectileMetrics.ReferenceShapeAreaScore > 0.0;
    }

    /// <summary>
    /// Higher numbers mean worse issues. The checks run in order, so the first match decides. A
    /// too_bright frame that still has an object-safe bright signal falls through to the later
    /// checks. Hard rejections with no listed reason rank worst at 6, and clean frames rank 0.
    /// </summary>
    private static int ExposureScreeningIssueRank(ProjectedMarkerCandidateResult result)
    {
        ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
        if (metrics.HardRejectReason == "too_dark")
        {
            return 5;
        }
        if (metrics.HardRejectReason == "too_bright" && !HasObjectSafeBrightSignal(metrics))
        {
            return 4;
        }
        if (HasHardStripeEvidence(metrics))
        {
            return 4;
        }
        if (metrics.HardRejectReason == "stripe" || metrics.IsStripeDemoted)
        {
            return 3;
        }
        if (metrics.HardRejectReason == "background_weak" || metrics.IsBackgroundWeak)
        {
            return 2;
        }
        if (metrics.IsBackgroundWeakSoft)
        {
            return 1;
        }
        if (metrics.IsHardRejected)
        {
            return 6;
        }
        return 0;
    }

    private static int ExposureScreeningBlockingIssueRank(ProjectedMarkerCandidateResult result)
    {
        ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
        // Because && binds tighter than ||, the first condition is too_bright without an
        // object-safe bright signal. These blocking issues return 1. Other hard rejections return
        // 2, and frames that are not rejected return 0.
        if (metrics.HardRejectReason == "too_bright" && !HasObjectSafeBrightSignal(metrics) ||
            metrics.HardRejectReason == "too_dark" ||
            HasHardStripeEvidence(metrics))
        {
            return 1;
        }
        if (!metrics.IsHardRejected)
        {
            return 0;
        }
        return 2;
    }

    /// <summary>
    /// Results the calibration ranking leaves tied are ordered by distance from the start exposure.
    /// Example: with a start of -6, -5 (distance 1) sorts before -8 (distance 2).
    /// </summary>
    private static int CompareExposureScreeningResults(ProjectedMarkerCandidateResult left, ProjectedMarkerCandidateResult right)
    {
        int rankCompare = CompareCalibrationCandidateRanking(left, right);
        if (rankCompare != 0)
        {
            return rankCompare;
        }

        return Math.Abs(left.Parameters.Exposure - CalibrationStartParameters.Exposure).CompareTo(
            Math.Abs(right.Parameters.Exposure - CalibrationStartParameters.Exposure));
    }

    private bool TrySelectBestExposureScreeningResult(List<ProjectedMarkerCandidateResult> exposureResults, out ProjectedMarkerCandidateResult selectedResult)
    {
        selectedResult = default;
        if (exposureResults.Count == 0)
        {
            return false;
        }

        // Sorts a copy so the caller's list order is left unchanged. List.Sort is not stable, so
        // fully tied entries may come out in either order.
        List<ProjectedMarkerCandidateResult> ranked = new List<ProjectedMarkerCandidateResult>(exposureResults);
        ranked.Sort(CompareExposureScreeningResults);
        selectedResult = ranked[0];
        return true;
    }

    /// <summary>
    /// Proposes up to two bisection probes, one on each side of the strict best result.
    /// nextCandidates is always a list, which is empty when the method returns false.
    /// </summary>
    private bool TryBuildNextStrictBinaryAxisProbes(List<ProjectedMarkerCandidateResult> axisResults, CalibrationSearchAxis axis, CalibrationCameraParameters fixedParameters, out List<CalibrationCameraParameters> nextCandidates, out string reason)
    {
        List<CalibrationCameraParameters> candidates = new List<CalibrationCameraParameters>();
        nextCandidates = candidates;
        reason = "";
        if (!TrySelectBestStrictAxisResult(axisResults, out ProjectedMarkerCandidateResult best))
        {
            return false;
        }

        int bestValue = GetCalibrationAxisValue(best.Parameters, axis);
        ProjectedMarkerCandidateResult leftNeighbor = default;
        ProjectedMarkerCandidateResult rightNeighbor = default;
        bool hasLeftNeighbor = false;
        bool hasRightNeighbor = false;
        // Going through the list in order, the left neighbour is the last entry below the best
        // value and the right neighbour is the first entry above it. These are the adjacent values
        // only when the list is in ascending axis order.
        foreach (ProjectedMarkerCandidateResult result in axisResults)
        {
            int value = GetCalibrationAxisValue(result.Parameters, axis);
            if (value < bestValue)
            {
                leftNeighbor = result;
                hasLeftNeighbor = true;
            }
            else if (value > bestValue && !hasRightNeighbor)
            {
                rightNeighbor = result;
                hasRightNeighbor = true;
            }
        }

        HashSet<string> seen = new HashSet<string>();
        // Adds the midpoint between the best value and one neighbour unless the gap is too small
        // to split or that value is already measured. Excluded parameters are not checked here.
        void AddBetween(ProjectedMarkerCandidateResult neighbor)
        {
            int neighborValue = GetCalibrationAxisValue(neighbor.Parameters, axis);
            int low = Math.Min(bestValue, neighborValue);
            int high = Math.Max(bestValue, neighborValue);
            if (high - low <= 1)
            {
                return;
            }

            int probeValue = AxisMidpoint(low, high);
            if (probeValue == low || probeValue == high)
            {
                return;
            }

            CalibrationCameraParameters parameters = WithCalibrationAxisValue(fixedParameters, axis, probeValue);
            if (TryGetProjectedMarkerResult(axisResults, parameters, out _))
            {
                return;
            }
            AddCalibrationCandidate(candidates, seen, parameters.Exposure, parameters.Gain, parameters.Brightness);
        }

        if (hasLeftNeighbor)
        {
            AddBetween(leftNeighbor);
        }
        if (hasRightNeighbor)
        {
            AddBetween(rightNeighbor);
        }
        if (candidates.Count == 0)
        {
            return false;
        }

        nextCandidates = candidates;
        reason = "best " + AxisResultSummary(axis, best);
        if (hasLeftNeighbor)
        {
            reason += " left " + AxisResultSummary(axis, leftNeighbor);
        }
        if (hasRightNeighbor)
        {
            reason += " right " + AxisResultSummary(axis, rightNeighbor);
        }
        return true;
    }
}
