/*
 * Ranks and filters the results table of a camera calibration search over exposure, gain and
 * brightness, and builds the parameter sets to probe next. Ranking helpers sort copies of the
 * table with the shared comparers, pick distinct centers in order, and expand them into candidate
 * lists deduplicated through AddCalibrationCandidate and a seen set. Boundary checks skip
 * candidates that lie farther past a recorded too_bright or too_dark result on the same line of
 * fixed parameters. Plan B helpers decide whether a fallback search runs after the main one and
 * which exposures and rescue probes it uses. Axis helpers score neighbouring results along one
 * axis so an interval search can choose where to probe.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ObjdetectModule;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Camera Handle.
/// Plase see the <see href="https://docs.unity3d.com/ScriptReference/WebCamTexture.html"> documentation </see> for more camera control functions.
/// </summary>
public partial class SmartCamera : Singleton<SmartCamera>
{
	/// <summary>
	/// Logs at most the first 12 rows of the table ranking (built with a null second argument), one
	/// line per row, labelled with the caller's label and a 1-based rank. An empty table logs
	/// nothing.
	/// </summary>
	private void LogProjectedMarkerTableRanking(List<ProjectedMarkerCandidateResult> results, string label)
	{
		List<ProjectedMarkerCandidateResult> ranked = GetProjectedMarkerTableRanking(results, null);
		int limit = Mathf.Min(ranked.Count, 12);
		for (int i = 0; i < limit; i++)
		{
			ProjectedMarkerCandidateResult row = ranked[i];
			ProjectileVisibilityMetrics projectileMetrics = row.ProjectileMetrics;
			// The literals 5 and 500 are the fixed denominators shown after the counts and area
			// scores. bgRatio is the weakest background mean as a percent of the overall mean,
			// with the divisor floored at 1. For example, weakest 30 and mean 60 gives 50.0%,
			// while a mean of 0.4 divides by 1. bgTier prints strong when IsBackgroundWeak is set,
			// soft when only IsBackgroundWeakSoft is set, and ok otherwise.
			UnityEngine.Debug.Log(string.Format(
				"Projected marker table {0} #{1}: {2} source={3} defect={4} refs={5}/{6} fixed={7}/5 dynamic={8}/5 confirmed={9}/5 canny={10}/{11} areaTotal={12:0.0} plausibleArea={13:0.0}/500 uniformity={14:0.0}% areaQuality={15:0.0}/500 weakestArea={16:0.0}% precision={17:0.0}% weakestPrecision={18:0.0}% excessMax={19:0.0}% contrastMin={20:0.0} contrast={21:0.0} black={22:0.0} diffMin={23:0.0} diff={24:0.0} false={25:0.00}% bgArtifacts={26} bgArtifactMax={27:0.0} bgRepeated={28:0.000}% bgMean={29:0.00} bgWeak={30:0.00} bgRatio={31:0.0}% bgTier={32} bgRange={33:0.00} stripeLevel={34} stripeDiag={35:0.00} stripeLines={36} stripeFragments={37} stripeBands={38} whiteClip={39:0.00}% issue={40} score={41:0.00} {42}",
				label,
				i + 1,
				row.Parameters,
				ProjectedMarkerSourceLabel(row),
				HasHarmfulCalibrationDefect(row) ? 1 : 0,
				projectileMetrics.ReferenceShapeCount,
				5,
				projectileMetrics.ReferenceShapeFixedDetectorCount,
				projectileMetrics.ReferenceShapeDynamicDetectorCount,
				projectileMetrics.ReferenceShapeConfirmedDetectorCount,
				projectileMetrics.DynamicCannyLowThreshold,
				projectileMetrics.DynamicCannyHighThreshold,
				projectileMetrics.ReferenceShapeAreaScore,
				projectileMetrics.ReferenceShapePlausibleAreaScore,
				projectileMetrics.ReferenceShapeUniformityScore,
				projectileMetrics.ReferenceShapeScore,
				projectileMetrics.WeakestZoneRecallPercent,
				projectileMetrics.ReferenceShapePrecisionScore,
				projectileMetrics.ReferenceShapeWeakestPrecisionScore,
				projectileMetrics.ReferenceShapeWorstExcessAreaPercent,
				projectileMetrics.ReferenceShapeWeakestLocalContrastScore,
				projectileMetrics.ReferenceShapeLocalContrastScore,
				projectileMetrics.ReferenceShapeBlackScore,
				projectileMetrics.ReferenceShapeWeakestDiffScore,
				projectileMetrics.ReferenceShapeDiffScore,
				projectileMetrics.FalseChangePercent,
				projectileMetrics.BackgroundArtifactCount,
				projectileMetrics.BackgroundArtifactMaxArea,
				projectileMetrics.BackgroundRepeatedChangePercent,
				projectileMetrics.BackgroundMean,
				projectileMetrics.WeakestBackgroundMean,
				projectileMetrics.WeakestBackgroundMean * 100.0 / System.Math.Max(1.0, projectileMetrics.BackgroundMean),
				projectileMetrics.IsBackgroundWeak ? "strong" : projectileMetrics.IsBackgroundWeakSoft ? "soft" : "ok",
				projectileMetrics.BackgroundRange,
				projectileMetrics.TrueStripeLevel,
				projectileMetrics.ProfileStripeScore,
				projectileMetrics.StripeContourCount,
				projectileMetrics.StripeLineFragmentCount,
				projectileMetrics.StripeBandCount,
				projectileMetrics.ClippedRoiPercent,
				projectileMetrics.HardRejectReason,
				row.Score,
				CalibrationQualitySummary(projectileMetrics)));
		}
	}

	/// <summary>
	/// Returns up to count distinct parameter sets in CompareProjectedMarkerResults order. Filters
	/// are relaxed in passes until enough are found. Hard-rejected rows and rows with fewer than 4
	/// reference shapes are never taken.
	/// </summary>
	private List<CalibrationCameraParameters> GetPromisingProjectedMarkerCenters(
		List<ProjectedMarkerCandidateResult> results,
		int count,
		bool requireMarkerCount)
	{
		// Sorts a copy, so the caller's table keeps its order.
		List<ProjectedMarkerCandidateResult> ranked = new List<ProjectedMarkerCandidateResult>(results);
		ranked.Sort(CompareProjectedMarkerResults);
		List<CalibrationCameraParameters> selected = new List<CalibrationCameraParameters>();

		// Each pass walks the whole ranking and appends to the shared selected list. Picks from
		// stricter passes therefore stay ahead of later ones, and a later pass re-meets already
		// chosen rows, which the duplicate check drops.
		System.Action<bool, bool> addResults = delegate(bool allowStripe, bool allowBackgroundWeak)
		{
			foreach (ProjectedMarkerCandidateResult row in ranked)
			{
				// With count zero or negative nothing is ever added.
				if (selected.Count >= count)
				{
					return;
				}

				ProjectileVisibilityMetrics projectileMetrics = row.ProjectileMetrics;
				if (projectileMetrics.IsHardRejected)
				{
					continue;
				}

				if (!allowStripe && projectileMetrics.IsStripeDemoted)
				{
					continue;
				}

				if (!allowBackgroundWeak && projectileMetrics.IsBackgroundWeak)
				{
					continue;
				}

				// When requested, at least 3 detected markers are needed.
				if (requireMarkerCount && row.MarkerCount < 3)
				{
					continue;
				}

				// System.Math.Max(3, 4) evaluates to 4, so at least 4 reference shapes are
				// required in every pass.
				if (projectileMetrics.ReferenceShapeCount < System.Math.Max(3, 4))
				{
					continue;
				}

				// Duplicates are judged with SameCalibrationParameters against everything chosen
				// so far, not by key string.
				bool duplicate = false;
				foreach (CalibrationCameraParameters existing in selected)
				{
					if (SameCalibrationParameters(existing, row.Parameters))
					{
						duplicate = true;
						break;
					}
				}

				if (!duplicate)
				{
					selected.Add(row.Parameters);
				}
			}
		};

		// Passes run in this order: strict; stripe-demoted allowed; weak background allowed; both
		// allowed. For example, with count 3, two clean rows and one stripe-demoted row, the first
		// pass takes two and the second adds the stripe row. A row that is both stripe-demoted and
		// background-weak only qualifies in the last pass.
		addResults(false, false);
		if (selected.Count < count)
		{
			addResults(true, false);
		}
		if (selected.Count < count)
		{
			addResults(false, true);
		}
		if (selected.Count < count)
		{
			addResults(true, true);
		}

		return selected;
	}

	/// <summary>
	/// Calls builder on each center in order and concatenates the resulting candidates. One seen
	/// set is shared across all centers, so AddCalibrationCandidate can drop a candidate already
	/// produced by an earlier center. The first center's candidates come first.
	/// </summary>
	private List<CalibrationCameraParameters> MergeCalibrationCandidateLists(
		List<CalibrationCameraParameters> centers,
		System.Func<CalibrationCameraParameters, List<CalibrationCameraParameters>> builder)
	{
		List<CalibrationCameraParameters> merged = new List<CalibrationCameraParameters>();
		HashSet<string> seen = new HashSet<string>();
		foreach (CalibrationCameraParameters center in centers)
		{
			List<CalibrationCameraParameters> candidates = builder(center);
			foreach (CalibrationCameraParameters candidate in candidates)
			{
				AddCalibrationCandidate(merged, seen, candidate.Exposure, candidate.Gain, candidate.Brightness);
			}
		}

		return merged;
	}

	/// <summary>
	/// Linear scan using SameCalibrationParameters; an empty table gives false.
	/// </summary>
	private bool HasProjectedMarkerResult(List<ProjectedMarkerCandidateResult> results, CalibrationCameraParameters parameters)
	{
		foreach (ProjectedMarkerCandidateResult row in results)
		{
			if (SameCalibrationParameters(row.Parameters, parameters))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Returns true when the candidate moves strictly past a too_bright or too_dark result along an
	/// axis the stage varies. reason then names that boundary. The varied axes come from
	/// case-sensitive substrings of stageLabel; a label with none of them never skips.
	/// </summary>
	private bool ShouldSkipCandidateBeyondKnownBoundary(List<ProjectedMarkerCandidateResult> results, CalibrationCameraParameters candidate, string stageLabel, out string reason)
	{
		reason = "";
		bool candidateChangesExposure = stageLabel.Contains("exposure");
		bool candidateChangesBrightness = stageLabel.Contains("brightness");
		bool candidateChangesGain = stageLabel.Contains("gain");
		if (!candidateChangesExposure && !candidateChangesBrightness && !candidateChangesGain)
		{
			return false;
		}

		foreach (ProjectedMarkerCandidateResult row in results)
		{
			if (row.ProjectileMetrics.HardRejectReason != "too_bright" && row.ProjectileMetrics.HardRejectReason != "too_dark")
			{
				continue;
			}

			int candidateAxisValue;
			int boundaryValue;
			// A boundary row counts only if it shares the candidate's other two parameters. When
			// the label names several axes, the first matching branch (exposure, then brightness,
			// then gain) picks the axis.
			if (candidateChangesExposure && candidate.Gain == row.Parameters.Gain && candidate.Brightness == row.Parameters.Brightness)
			{
				candidateAxisValue = candidate.Exposure;
				boundaryValue = row.Parameters.Exposure;
			}
			else if (candidateChangesBrightness && candidate.Exposure == row.Parameters.Exposure && candidate.Gain == row.Parameters.Gain)
			{
				candidateAxisValue = candidate.Brightness;
				boundaryValue = row.Parameters.Brightness;
			}
			else if (candidateChangesGain && candidate.Exposure == row.Parameters.Exposure && candidate.Brightness == row.Parameters.Brightness)
			{
				candidateAxisValue = candidate.Gain;
				boundaryValue = row.Parameters.Gain;
			}
			else
			{
				continue;
			}

			// too_bright blocks higher axis values and too_dark blocks lower ones. A candidate
			// equal to the boundary value is never skipped.
			bool candidateMovesTowardBoundary = row.ProjectileMetrics.HardRejectReason == "too_bright"
				? candidateAxisValue >= boundaryValue
				: candidateAxisValue <= boundaryValue;
			if (!candidateMovesTowardBoundary || candidateAxisValue == boundaryValue)
			{
				continue;
			}

			// Looks for a non-hard-rejected result with full reference detection on the same line
			// at or beyond the candidate. Such a result proves the region past the boundary can
			// still work. For example, with too_bright at exposure -4 and a full result at -2, a
			// candidate at -3 is not skipped.
			bool hasStrongerNonBoundaryResult = false;
			foreach (ProjectedMarkerCandidateResult other in results)
			{
				if (other.ProjectileMetrics.IsHardRejected || !HasFullReferenceDetection(other))
				{
					continue;
				}

				int otherAxisValue;
				if (candidateChangesExposure && candidate.Gain == other.Parameters.Gain && candidate.Brightness == other.Parameters.Brightness)
				{
					otherAxisValue = other.Parameters.Exposure;
				}
				else if (candidateChangesBrightness && candidate.Exposure == other.Parameters.Exposure && candidate.Gain == other.Parameters.Gain)
				{
					otherAxisValue = other.Parameters.Brightness;
				}
				else if (candidateChangesGain && candidate.Exposure == other.Parameters.Exposure && candidate.Brightness == other.Parameters.Brightness)
				{
					otherAxisValue = other.Parameters.Gain;
				}
				else
				{
					continue;
				}

				if (row.ProjectileMetrics.HardRejectReason == "too_bright" && boundaryValue < candidateAxisValue && candidateAxisValue <= otherAxisValue)
				{
					hasStrongerNonBoundaryResult = true;
					break;
				}

				if (row.ProjectileMetrics.HardRejectReason == "too_dark" && boundaryValue > candidateAxisValue && candidateAxisValue >= otherAxisValue)
				{
					hasStrongerNonBoundaryResult = true;
					break;
				}
			}

			if (hasStrongerNonBoundaryResult)
			{
				continue;
			}

			// The first boundary not overridden decides; the remaining rows are not examined.
			reason = string.Format(
				"{0} boundary at {1}",
				row.ProjectileMetrics.HardRejectReason,
				row.Parameters);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Formats as exposure:gain:brightness; for example (-5, 0, 128) becomes "-5:0:128".
	/// </summary>
	private static string CalibrationCandidateKey(CalibrationCameraParameters parameters)
	{
		return string.Format("{0}:{1}:{2}", parameters.Exposure, parameters.Gain, parameters.Brightness);
	}

	/// <summary>
	/// Any axis other than Exposure or Gain reads Brightness.
	/// </summary>
	private static int GetCalibrationAxisValue(CalibrationCameraParameters parameters, CalibrationSearchAxis axis)
	{
		return axis == CalibrationSearchAxis.Exposure
			? parameters.Exposure
			: axis == CalibrationSearchAxis.Gain
				? parameters.Gain
				: parameters.Brightness;
	}

	/// <summary>
	/// Returns a new parameter set with only the chosen axis replaced. Constructor arguments are
	/// ordered exposure, gain, brightness.
	/// </summary>
	private static CalibrationCameraParameters WithCalibrationAxisValue(CalibrationCameraParameters parameters, CalibrationSearchAxis axis, int value)
	{
		return axis == CalibrationSearchAxis.Exposure
			? new CalibrationCameraParameters(value, parameters.Gain, parameters.Brightness)
			: axis == CalibrationSearchAxis.Gain
				? new CalibrationCameraParameters(parameters.Exposure, value, parameters.Brightness)
				: new CalibrationCameraParameters(parameters.Exposure, parameters.Gain, value);
	}

	private static string CalibrationAxisLabel(CalibrationSearchAxis axis)
	{
		return axis == CalibrationSearchAxis.Exposure
			? "exposure"
			: axis == CalibrationSearchAxis.Gain
				? "gain"
				: "brightness";
	}

	/// <summary>
	/// This string is the property name passed to imageProvider when asking whether the camera
	/// supports the axis.
	/// </summary>
	private static string CalibrationAxisPropertyName(CalibrationSearchAxis axis)
	{
		return axis == CalibrationSearchAxis.Exposure
			? "exposure"
			: axis == CalibrationSearchAxis.Gain
				? "gain"
				: "brightness";
	}

	private bool IsCalibrationAxisUnsupported(CalibrationSearchAxis axis)
	{
		return imageProvider.IsCameraPropertyUnsupported(CalibrationAxisPropertyName(axis));
	}

	/// <summary>
	/// Builds up to five probes along one axis around center, in the order pivot, low, high, then
	/// the two midpoints. Midpoints use integer division, which truncates toward zero: low -11 and
	/// pivot -6 give -17 / 2 = -8. Values that coincide, such as low equal to pivot, are filtered
	/// by the seen set.
	/// </summary>
	private List<CalibrationCameraParameters> BuildAxisProbeCandidates(
		CalibrationCameraParameters center,
		CalibrationSearchAxis axis,
		int low,
		int pivot,
		int high)
	{
		List<CalibrationCameraParameters> candidates = new List<CalibrationCameraParameters>();
		HashSet<string> seen = new HashSet<string>();
		System.Action<int> addAxisValue = delegate(int value)
		{
			CalibrationCameraParameters candidate = WithCalibrationAxisValue(center, axis, value);
			AddCalibrationCandidate(candidates, seen, candidate.Exposure, candidate.Gain, candidate.Brightness);
		};
		addAxisValue(pivot);
		addAxisValue(low);
		addAxisValue(high);
		addAxisValue((low + pivot) / 2);
		addAxisValue((pivot + high) / 2);
		return candidates;
	}

	/// <summary>
	/// Centers for Plan B halving: the best parameters first, then up to two more ranked results.
	/// Each extra must be a non-hard-rejected full 5 count at an exposure not already used. The
	/// list ends with best exposure minus and plus 1 at the best gain and brightness. For example,
	/// best (-6, 0, 128) adds (-7, 0, 128) and (-5, 0, 128) unless already present.
	/// </summary>
	private List<CalibrationCameraParameters> BuildPlanBHalvingCenters(
		List<ProjectedMarkerCandidateResult> results,
		CalibrationCameraParameters bestParameters,
		CalibrationCameraParameters startParameters)
	{
		List<CalibrationCameraParameters> centers = new List<CalibrationCameraParameters>();
		HashSet<string> seen = new HashSet<string>();
		AddCalibrationCandidate(centers, seen, bestParameters.Exposure, bestParameters.Gain, bestParameters.Brightness);

		List<ProjectedMarkerCandidateResult> ranked = new List<ProjectedMarkerCandidateResult>(results);
		ranked.Sort(CompareProjectedMarkerResults);
		HashSet<int> centerExposures = new HashSet<int> { bestParameters.Exposure };
		int added = 0;
		foreach (ProjectedMarkerCandidateResult row in ranked)
		{
			if (!HasFiveReferenceCount(row) || centerExposures.Contains(row.Parameters.Exposure))
			{
				continue;
			}

			AddCalibrationCandidate(centers, seen, row.Parameters.Exposure, row.Parameters.Gain, row.Parameters.Brightness);
			centerExposures.Add(row.Parameters.Exposure);
			added++;
			if (added >= 2)
			{
				break;
			}
		}

		AddCalibrationCandidate(centers, seen, bestParameters.Exposure - 1, bestParameters.Gain, bestParameters.Brightness);
		AddCalibrationCandidate(centers, seen, bestParameters.Exposure + 1, bestParameters.Gain, bestParameters.Brightness);
		return centers;
	}

	/// <summary>
	/// Halving is skipped only when the best parameters are found in the table and pass the clean
	/// 5/5 check. A missing best also triggers it. reason always explains the decision.
	/// </summary>
	private bool ShouldRunPlanBHalving(List<ProjectedMarkerCandidateResult> results, CalibrationCameraParameters bestParameters, out string reason)
	{
		ProjectedMarkerCandidateResult bestResult;
		if (!TryGetProjectedMarkerResult(results, bestParameters, out bestResult))
		{
			reason = "best candidate missing from result table";
			return true;
		}

		if (IsCleanFiveReferenceCandidate(bestResult))
		{
			reason = "best candidate is clean 5/5";
			return false;
		}

		ProjectileVisibilityMetrics metrics = bestResult.ProjectileMetrics;
		reason = string.Format(
			"best candidate has flaws refs={0}/{1} class={2} areaTotal={3:0.0}/500 uniformity={4:0.0}% areaQuality={5:0.0}/500 weakestArea={6:0.0}% bgWeak={7} stripe={8}",
			metrics.ReferenceShapeCount,
			5,
			metrics.HardRejectReason,
			metrics.ReferenceShapeAreaScore,
			metrics.ReferenceShapeUniformityScore,
			metrics.ReferenceShapeScore,
			metrics.WeakestZoneRecallPercent,
			metrics.IsBackgroundWeak,
			metrics.IsStripeDemoted);
		return true;
	}

	/// <summary>
	/// Requires a usable 5/5 candidate and, in addition, a passing projected marker validation
	/// called with the flags false and true.
	/// </summary>
	private bool IsStrictMainSearchCompleteCandidate(ProjectedMarkerCandidateResult result)
	{
		return IsUsableFiveReferenceCandidate(result)
			&& IsProjectedMarkerValidationAcceptable(
				result.MarkerCount,
				result.Metrics,
				result.ProjectileMetrics,
				false,
				true);
	}

	/// <summary>
	/// Returns false, and replaces bestResult with the best usable 5/5 candidate, when one exists.
	/// Otherwise returns true, keeping the table's best, or whatever the failed selection left, in
	/// bestResult.
	/// </summary>
	private bool ShouldRunStrictPlanB(List<ProjectedMarkerCandidateResult> results, out ProjectedMarkerCandidateResult bestResult, out string reason)
	{
		if (!TrySelectBestProjectedMarkerTableCandidate(results, null, out bestResult, out reason))
		{
			reason = "no candidate after main search";
			return true;
		}

		ProjectedMarkerCandidateResult cleanBestResult;
		if (TrySelectBestUsableFiveReferenceCandidate(results, out cleanBestResult))
		{
			bestResult = cleanBestResult;
			reason = "main search has usable 5/5: " + ProjectedMarkerTableReason(bestResult);
			return false;
		}

		reason = "main candidate still flawed: " + ProjectedMarkerTableReason(bestResult);
		return true;
	}

	/// <summary>
	/// Lists exposures for strict Plan B. It starts with table results at gain 0 and brightness 128
	/// that are exactly one exposure step from the main best, in table ranking order. The raw
	/// neighbours best-1 and best+1 are then added if not already present.
	/// </summary>
	private List<int> BuildStrictPlanBExposureValues(List<ProjectedMarkerCandidateResult> results, CalibrationCameraParameters mainBestParameters)
	{
		List<int> values = new List<int>();
		List<ProjectedMarkerCandidateResult> neighbors = new List<ProjectedMarkerCandidateResult>();
		foreach (ProjectedMarkerCandidateResult row in results)
		{
			CalibrationCameraParameters candidate = row.Parameters;
			if (candidate.Gain == 0
				&& candidate.Brightness == 128
				&& System.Math.Abs(candidate.Exposure - mainBestParameters.Exposure) == 1)
			{
				neighbors.Add(row);
			}
		}

		neighbors.Sort(CompareProjectedMarkerTableResults);
		foreach (ProjectedMarkerCandidateResult row in neighbors)
		{
			values.Add(row.Parameters.Exposure);
		}

		int[] adjacentExposures =
		{
			mainBestParameters.Exposure - 1,
			mainBestParameters.Exposure + 1
		};
		foreach (int rawValue in adjacentExposures)
		{
			// Neighbours are clamped to -11..-1 and dropped if clamping lands on the best
			// exposure. With best -1, +1 gives 0, which clamps to -1 and is dropped, so only -2 is
			// added.
			int value = Mathf.Clamp(rawValue, -11, -1);
			if (value != mainBestParameters.Exposure && !values.Contains(value))
			{
				values.Add(value);
			}
		}

		return values;
	}

	/// <summary>
	/// The rescue probe keeps the start exposure. A too_bright start drops gain and brightness to
	/// 0; a too_dark start raises them to 100 and 205. Any other start yields no probe and the
	/// default parameters.
	/// </summary>
	private static bool TryBuildStrictPlanBRescueProbe(ProjectedMarkerCandidateResult startResult, out CalibrationCameraParameters rescueParameters)
	{
		if (IsTooBright(startResult))
		{
			rescueParameters = new CalibrationCameraParameters(startResult.Parameters.Exposure, 0, 0);
			return true;
		}

		if (IsTooDark(startResult))
		{
			rescueParameters = new CalibrationCameraParameters(startResult.Parameters.Exposure, 100, 205);
			return true;
		}

		rescueParameters = default(CalibrationCameraParameters);
		return false;
	}

	/// <summary>
	/// Decides whether an exposure can be abandoned after its rescue probe. Pruning needs three
	/// things: a benchmark with at least 4 reference shapes, a best row at this exposure with at
	/// least 2 fewer, and an area below 70% of the benchmark's.
	/// </summary>
	private bool ShouldPruneStrictPlanBExposure(
		List<ProjectedMarkerCandidateResult> results,
		int exposure,
		ProjectedMarkerCandidateResult benchmark,
		ProjectedMarkerCandidateResult startResult,
		ProjectedMarkerCandidateResult rescueResult,
		out string reason)
	{
		reason = "";
		// If the start and rescue results lie on opposite brightness sides, the exposure brackets
		// a usable setting and is never pruned.
		if ((IsTooBright(startResult) && IsTooDark(rescueResult))
			|| (IsTooDark(startResult) && IsTooBright(rescueResult)))
		{
			return false;
		}

		ProjectedMarkerCandidateResult candidate = default(ProjectedMarkerCandidateResult);
		bool foundCandidate = false;
		foreach (ProjectedMarkerCandidateResult row in results)
		{
			if (row.Parameters.Exposure != exposure)
			{
				continue;
			}

			// Keeps the best row at this exposure over every gain and brightness. A strictly
			// smaller comparison is needed to replace it, so ties keep the earlier row.
			if (!foundCandidate || CompareProjectedMarkerTableResults(row, candidate) < 0)
			{
				candidate = row;
				foundCandidate = true;
			}
		}

		if (!foundCandidate)
		{
			return false;
		}

		ProjectileVisibilityMetrics benchmarkProjectile = benchmark.ProjectileMetrics;
		ProjectileVisibilityMetrics candidateProjectile = candidate.ProjectileMetrics;
		int countDeficit = benchmarkProjectile.ReferenceShapeCount - candidateProjectile.ReferenceShapeCount;
		// A benchmark area of zero or less yields a ratio of 1.0, which always blocks pruning. For
		// example, a benchmark with 5 refs and area 400 against 3 refs and area 200 gives deficit
		// 2 and ratio 0.5, so the exposure is pruned.
		double relativeArea = benchmarkProjectile.ReferenceShapeAreaScore > 0
			? candidateProjectile.ReferenceShapeAreaScore / benchmarkProjectile.ReferenceShapeAreaScore
			: 1.0;
		if (benchmarkProjectile.ReferenceShapeCount < 4 || countDeficit < 2 || relativeArea >= 0.7)
		{
			return false;
		}

		reason = string.Format(
			"rescue {0} only refs={1}/{2} ",
			rescueResult.Parameters,
			candidateProjectile.ReferenceShapeCount,
			5) + string.Format(
			"areaTotal={0:0.0}/500; current best {1} ",
			candidateProjectile.ReferenceShapeAreaScore,
			benchmark.Parameters) + string.Format(
			"refs={0}/{1} ",
			benchmarkProjectile.ReferenceShapeCount,
			5) + string.Format(
			"areaTotal={0:0.0}/500 ({1:0.0}% relative)",
			benchmarkProjectile.ReferenceShapeAreaScore,
			relativeArea * 100.0);
		return true;
	}

	/// <summary>
	/// Returns the first row matching by SameCalibrationParameters, or default and false when none
	/// matches.
	/// </summary>
	private bool TryGetProjectedMarkerResult(List<ProjectedMarkerCandidateResult> results, CalibrationCameraParameters parameters, out ProjectedMarkerCandidateResult selectedResult)
	{
		foreach (ProjectedMarkerCandidateResult row in results)
		{
			if (SameCalibrationParameters(row.Parameters, parameters))
			{
				selectedResult = row;
				return true;
			}
		}

		selectedResult = default(ProjectedMarkerCandidateResult);
		return false;
	}

	private static bool IsTooBright(ProjectedMarkerCandidateResult result)
	{
		return result.ProjectileMetrics.HardRejectReason == "too_bright";
	}

	/// <summary>
	/// Also counts a result as overexposed when its clipped ROI share reaches
	/// CalibrationHardClippedPercent, even without the too_bright reject.
	/// </summary>
	private static bool IsOverexposedAtMonotonicBrightnessFloor(ProjectedMarkerCandidateResult result)
	{
		return IsTooBright(result)
			|| result.ProjectileMetrics.ClippedRoiPercent >= CalibrationHardClippedPercent;
	}

	private static bool IsTooDark(ProjectedMarkerCandidateResult result)
	{
		return result.ProjectileMetrics.HardRejectReason == "too_dark";
	}

	private static bool IsBrightnessBoundaryResult(ProjectedMarkerCandidateResult result)
	{
		return IsTooBright(result) || IsTooDark(result);
	}

	private static bool HasFullReferenceDetection(ProjectedMarkerCandidateResult result)
	{
		return HasCompleteFiveReferenceSignal(result.ProjectileMetrics);
	}

	/// <summary>
	/// Needs no hard rejection and at least CalibrationExpectedReferenceCount reference shapes. It
	/// looks only at the count, unlike HasFullReferenceDetection.
	/// </summary>
	private static bool HasFiveReferenceCount(ProjectedMarkerCandidateResult result)
	{
		return !result.ProjectileMetrics.IsHardRejected
			&& result.ProjectileMetrics.ReferenceShapeCount >= CalibrationExpectedReferenceCount;
	}

	private static bool IsCleanFiveReferenceCandidate(ProjectedMarkerCandidateResult result)
	{
		return IsUsableFiveReferenceCandidate(result);
	}

	private static bool IsUnflawedFiveReferenceAnchor(ProjectedMarkerCandidateResult result)
	{
		return IsUsableFiveReferenceCandidate(result);
	}

	/// <summary>
	/// Sorts usable 5/5 anchors ahead of everything else and falls back to
	/// CompareProjectedMarkerResults. A negative result places left first.
	/// </summary>
	private static int CompareFiveReferenceAnchors(ProjectedMarkerCandidateResult left, ProjectedMarkerCandidateResult right)
	{
		bool leftAnchor = IsUnflawedFiveReferenceAnchor(left);
		bool rightAnchor = IsUnflawedFiveReferenceAnchor(right);
		if (leftAnchor != rightAnchor)
		{
			return leftAnchor ? -1 : 1;
		}

		return CompareProjectedMarkerResults(left, right);
	}

	private static bool IsAxisSelectable(ProjectedMarkerCandidateResult result)
	{
		return !result.ProjectileMetrics.IsHardRejected;
	}

	/// <summary>
	/// Weighted sum in which a harmful defect subtracts 2,000,000. For example, 5 refs, shape score
	/// 400, area 450 and weakest zone 80 give 1,000,000 + 480,000 + 54,000 + 16,000 = 1,550,000.
	/// </summary>
	private static double AxisReferenceSignal(ProjectedMarkerCandidateResult result)
	{
		ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
		return (HasHarmfulCalibrationDefect(result) ? -2000000.0 : 0.0)
			+ metrics.ReferenceShapeCount * 200000.0
			+ metrics.ReferenceShapeScore * 1200.0
			+ metrics.ReferenceShapeAreaScore * 120.0
			+ metrics.WeakestZoneRecallPercent * 200.0;
	}

	/// <summary>
	/// Adds a small share of the overall score to the reference signal. It then subtracts penalties
	/// for clipping, change noise, false change and stripe profile, plus flat penalties for a weak
	/// background and stripe demotion.
	/// </summary>
	private static double AxisSelectionSignal(ProjectedMarkerCandidateResult result)
	{
		ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
		return AxisReferenceSignal(result) + result.Score * 0.05
			- metrics.ClippedRoiPercent * 2500.0
			- metrics.ChangeNoisePercent * 5000.0
			- metrics.FalseChangePercent * 4000.0
			- metrics.ProfileStripeScore * 1800.0
			- (metrics.IsBackgroundWeak ? 25000.0 : 0.0)
			- (metrics.IsStripeDemoted ? 35000.0 : 0.0);
	}

	/// <summary>
	/// Floors rather than truncates: -7 and -4 give -5.5, which floors to -6, where integer
	/// division would give -5.
	/// </summary>
	private static int AxisMidpoint(int leftValue, int rightValue)
	{
		return (int)System.Math.Floor((leftValue + rightValue) / 2.0);
	}

	/// <summary>
	/// Ranks an interval between two neighbouring axis results in tiers checked in this order. Any
	/// endpoint with full reference detection is 1,400,000. A dark/bright pair is 900,000.
	/// Selectable next to bright is 850,000 or 550,000. Both selectable is 650,000. Selectable next
	/// to dark is 300,000. One selectable is 250,000. Anything else is -1. Small weighted signals
	/// and gap are added so that, within a tier, stronger endpoints and wider intervals rank
	/// higher.
	/// </summary>
	private static double AxisIntervalPriority(ProjectedMarkerCandidateResult left, ProjectedMarkerCandidateResult right, int gap)
	{
		bool leftSelectable = IsAxisSelectable(left);
		bool rightSelectable = IsAxisSelectable(right);
		bool leftBright = IsTooBright(left);
		bool rightBright = IsTooBright(right);
		bool leftDark = IsTooDark(left);
		bool rightDark = IsTooDark(right);
		bool leftFiveReferenceCount = HasFullReferenceDetection(left);
		bool rightFiveReferenceCount = HasFullReferenceDetection(right);
		if (leftFiveReferenceCount || rightFiveReferenceCount)
		{
			// If both endpoints have full detection, left is taken as the reference endpoint.
			ProjectedMarkerCandidateResult targetReference = leftFiveReferenceCount ? left : right;
			ProjectedMarkerCandidateResult targetOther = leftFiveReferenceCount ? right : left;
			return 1400000.0 + AxisReferenceSignal(targetReference) * 0.02 + AxisSelectionSignal(targetOther) * 0.001 + gap;
		}

		if ((leftDark && rightBright) || (leftBright && rightDark))
		{
			return 900000.0 + System.Math.Max(AxisReferenceSignal(left), AxisReferenceSignal(right)) + gap;
		}

		if ((leftSelectable && rightBright) || (rightSelectable && leftBright))
		{
			ProjectedMarkerCandidateResult selectableResult = leftSelectable ? left : right;
			ProjectedMarkerCandidateResult brightResult = leftBright ? left : right;
			// A bright endpoint whose reference signal beats the selectable one by at least 1000
			// lifts the interval to 850,000, above the both-selectable tier.
			return (AxisReferenceSignal(brightResult) >= AxisReferenceSignal(selectableResult) + 1000.0 ? 850000.0 : 550000.0)
				+ AxisReferenceSignal(brightResult) * 0.01
				+ AxisSelectionSignal(selectableResult) * 0.001
				+ gap;
		}

		if (leftSelectable && rightSelectable)
		{
			return 650000.0 + System.Math.Max(AxisSelectionSignal(left), AxisSelectionSignal(right)) * 0.001 + gap;
		}

		if ((leftSelectable && rightDark) || (rightSelectable && leftDark))
		{
			ProjectedMarkerCandidateResult selectableResult = leftSelectable ? left : right;
			return 300000.0 + AxisSelectionSignal(selectableResult) * 0.001 + gap;
		}

		if (leftSelectable || rightSelectable)
		{
			ProjectedMarkerCandidateResult selectableResult = leftSelectable ? left : right;
			return 250000.0 + AxisSelectionSignal(selectableResult) * 0.001 + gap;
		}

		return -1.0;
	}

	/// <summary>
	/// Formats "value reason refs=n/5 score=x". An empty or null reject reason prints as usable.
	/// </summary>
	private static string AxisResultSummary(CalibrationSearchAxis axis, ProjectedMarkerCandidateResult result)
	{
		int axisValue = GetCalibrationAxisValue(result.Parameters, axis);
		ProjectileVisibilityMetrics metrics = result.ProjectileMetrics;
		string reason = string.IsNullOrEmpty(metrics.HardRejectReason) ? "usable" : metrics.HardRejectReason;
		return string.Format("{0} {1} refs={2}/{3} score={4:0.0}",
			axisValue,
			reason,
			metrics.ReferenceShapeCount,
			5,
			result.Score);
	}

	/// <summary>
	/// True when the two parameter sets agree on both axes other than the searched one. Brightness
	/// is handled by the default branch.
	/// </summary>
	private static bool AxisFixedParametersMatch(CalibrationCameraParameters left, CalibrationCameraParameters right, CalibrationSearchAxis axis)
	{
		switch (axis)
		{
			case CalibrationSearchAxis.Exposure:
				return left.Gain == right.Gain && left.Brightness == right.Brightness;
			case CalibrationSearchAxis.Gain:
				return left.Exposure == right.Exposure && left.Brightness == right.Brightness;
			default:
				return left.Exposure == right.Exposure && left.Gain == right.Gain;
		}
	}

	/// <summary>
	/// Collects rows on the line through fixedParameters along the axis, with axis values inclusive
	/// between low and high in either order. Results are sorted ascending by axis value. Rows with
	/// equal axis values keep no guaranteed order, since List.Sort is unstable.
	/// </summary>
	private List<ProjectedMarkerCandidateResult> GetAxisResults(
		List<ProjectedMarkerCandidateResult> results,
		CalibrationSearchAxis axis,
		CalibrationCameraParameters fixedParameters,
		int low,
		int high)
	{
		List<ProjectedMarkerCandidateResult> axisResults = new List<ProjectedMarkerCandidateResult>();
		int min = System.Math.Min(low, high);
		int max = System.Math.Max(low, high);
		foreach (ProjectedMarkerCandidateResult row in results)
		{
			if (!AxisFixedParametersMatch(row.Parameters, fixedParameters, axis))
			{
				continue;
			}

			int value = GetCalibrationAxisValue(row.Parameters, axis);
			if (value < min || value > max)
			{
				continue;
			}

			axisResults.Add(row);
		}

		axisResults.Sort(delegate(ProjectedMarkerCandidateResult left, ProjectedMarkerCandidateResult right)
		{
			return GetCalibrationAxisValue(left.Parameters, axis).CompareTo(GetCalibrationAxisValue(right.Parameters, axis));
		});
		return axisResults;
	}

	/// <summary>
	/// True when candidateValue lies strictly above any too_bright result or strictly below any
	/// too_dark result in the list. Only axis values are compared; the other parameters are not
	/// checked here, and no stronger result can override a boundary.
	/// </summary>
	private static bool IsAxisCandidateBeyondKnownBoundary(List<ProjectedMarkerCandidateResult> axisResults, CalibrationSearchAxis axis, int candidateValue)
	{
		foreach (ProjectedMarkerCandidateResult boundary in axisResults)
		{
			string reason = boundary.ProjectileMetrics.HardRejectReason;
			if (reason != "too_bright" && reason != "too_dark")
			{
				continue;
			}

			int boundaryValue = GetCalibrationAxisValue(boundary.Parameters, axis);
			bool beyondBoundary = reason == "too_bright"
				? candidateValue >= boundaryValue
				: candidateValue <= boundaryValue;
			if (beyondBoundary && candidateValue != boundaryValue)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Single-result form of the boundary test: strictly greater than a too_bright value or
	/// strictly less than a too_dark value.
	/// </summary>
	private static bool IsFartherIntoResultBoundary(ProjectedMarkerCandidateResult result, CalibrationSearchAxis axis, int candidateValue)
	{
		string reason = result.ProjectileMetrics.HardRejectReason;
		if (reason != "too_bright" && reason != "too_dark")
		{
			return false;
		}

		int boundaryValue = GetCalibrationAxisValue(result.Parameters, axis);
		return reason == "too_bright" ? candidateValue > boundaryValue : candidateValue < boundaryValue;
	}

	/// <summary>
	/// Hard-rejected endpoints return double.MinValue, so any other endpoint compares higher.
	/// Others add a small share of the score to the reference signal.
	/// </summary>
	private static double AxisEndpointSignal(ProjectedMarkerCandidateResult result)
	{
		if (result.ProjectileMetrics.IsHardRejected)
		{
			return double.MinValue;
		}

		return AxisReferenceSignal(result) + result.Score * 0.01;
	}
}
