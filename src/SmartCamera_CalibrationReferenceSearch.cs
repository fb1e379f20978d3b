/*
 * Searches one window of a difference image for a single blob-like calibration marker and reports
 * the best match, why the other candidates were rejected, and some quality measures.
 * FindCalibrationReferenceComponent combines the edge map with the screen mask, closes small gaps,
 * and takes the outer contours. It drops shapes that fail size, shape, fill, edge or signal tests,
 * then ranks the rest by a weighted score. FindCalibrationReferenceComponentWithExpansion retries
 * once over a wider window. Separate helpers compare and choose between fixed-threshold and
 * dynamic-threshold results, derive noise-based Canny thresholds, and measure black-core darkness
 * and per-zone recall. Search results own the Mats in SelectedMask and SelectedCrossMask until
 * Release is called on them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using DG.Tweening;
using OpenCVForUnity.UnityUtils;
using Newtonsoft.Json;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.UnityUtils.Helper;
using Debug = UnityEngine.Debug;
using Point = OpenCVForUnity.CoreModule.Point;
using Rect = OpenCVForUnity.CoreModule.Rect;
using Size = OpenCVForUnity.CoreModule.Size;
using Math = System.Math;

public partial class SmartCamera : Singleton<SmartCamera>
{
    private CalibrationReferenceSearchResult FindCalibrationReferenceComponent(
        Mat referenceDifference,
        Mat referenceEdges,
        Mat temporalNoise,
        Mat screenMask,
        double expectedArea,
        Rect expectedBounds,
        Rect searchRect,
        Point expectedPoint,
        int lowThreshold,
        int highThreshold)
    {
        // SearchRect is recorded before the size check, so even an empty result reports the window
        // it was asked to search.
        var result = new CalibrationReferenceSearchResult
        {
            SearchRect = searchRect
        };

        if (searchRect.width <= 0 || searchRect.height <= 0)
        {
            return result;
        }

        // Each submat is a view sharing data with its full image, so releasing these later frees
        // only the headers, not the caller's images.
        Mat referenceDifferenceRoi = referenceDifference.submat(searchRect);
        Mat referenceEdgesRoi = referenceEdges.submat(searchRect);
        Mat temporalNoiseRoi = temporalNoise.submat(searchRect);
        Mat screenMaskRoi = screenMask.submat(searchRect);
        // Flooring expectedArea at 1 keeps the coverage percentage from dividing by zero or by a
        // negative area.
        expectedArea = Math.Max(1.0, expectedArea);

        // The noise floor is the value GetMaskedDifferencePercentile returns for temporal noise
        // under the screen mask at 0.985. It later sets the minimum signal a candidate needs. The
        // thresholds passed in are only recorded in the result; nothing in this method uses them
        // for the search.
        result.NoiseLevel = GetMaskedDifferencePercentile(temporalNoiseRoi, screenMaskRoi, 0.985);
        result.WeakThreshold = lowThreshold;
        result.StrongThreshold = highThreshold;

        Mat visualEvidence = new Mat();
        Core.bitwise_and(referenceEdgesRoi, screenMaskRoi, visualEvidence);

        Mat cleanupKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new Size(3, 3));
        Mat visualEvidenceCleaned = new Mat();
        // A 3x3 closing joins edge fragments one or two pixels apart, so a broken outline can
        // become one outer contour. The raw visualEvidence is kept, and edge support is later
        // measured against it.
        Imgproc.morphologyEx(visualEvidence, visualEvidenceCleaned, Imgproc.MORPH_CLOSE, cleanupKernel);
        Mat visualEvidenceForSearch = visualEvidenceCleaned.clone();

        List<MatOfPoint> componentContours = new List<MatOfPoint>();
        Mat componentHierarchy = new Mat();
        Imgproc.findContours(
            visualEvidenceForSearch,
            componentContours,
            componentHierarchy,
            Imgproc.RETR_EXTERNAL,
            Imgproc.CHAIN_APPROX_SIMPLE);

        Mat candidateMask = Mat.zeros(visualEvidence.size(), CvType.CV_8UC1);
        Mat candidateOutline = Mat.zeros(visualEvidence.size(), CvType.CV_8UC1);
        Mat candidateVisualEvidence = new Mat();
        // The minimum area is 3% of the expected area, with a floor of 3 pixels: an expected area
        // of 400 gives 12, and 50 gives 3.
        double minimumArea = Math.Max(3.0, expectedArea * 0.03);
        double expectedWidth = Math.Max(1.0, expectedBounds.width);
        double expectedHeight = Math.Max(1.0, expectedBounds.height);
        int selectedContourIndex = -1;
        double selectedDistanceToExpectedPoint = double.MaxValue;

        for (int contourIndex = 0; contourIndex < componentContours.Count; contourIndex++)
        {
            MatOfPoint contour = componentContours[contourIndex];
            // candidateMask is reused for every contour, so it is cleared, filled with only this
            // contour, and clipped to the screen. fullArea therefore counts only on-screen pixels.
            candidateMask.setTo(new Scalar(0));
            Imgproc.drawContours(candidateMask, new List<MatOfPoint> { contour }, -1, new Scalar(255), -1);
            Core.bitwise_and(candidateMask, screenMaskRoi, candidateMask);
            int fullArea = Core.countNonZero(candidateMask);
            Rect compactBounds = Imgproc.boundingRect(contour);
            double compactAspectRatio = Math.Max(compactBounds.width, compactBounds.height) /
                Math.Max(1.0, Math.Min(compactBounds.width, compactBounds.height));
            double wholeComponentCoveragePercent = fullArea * 100.0 / expectedArea;
            double widthRatio = compactBounds.width / expectedWidth;
            double heightRatio = compactBounds.height / expectedHeight;
            double wholeComponentFillRatio = fullArea /
                Math.Max(1.0, compactBounds.width * (double)compactBounds.height);

            // A box within one pixel of any edge of the window may be a shape cut off by the
            // window, so it is rejected.
            bool touchesSearchBorder = compactBounds.x <= 1 ||
                                       compactBounds.y <= 1 ||
                                       compactBounds.x + compactBounds.width >= searchRect.width - 1 ||
                                       compactBounds.y + compactBounds.height >= searchRect.height - 1;
            // A 30x8 box has an aspect ratio of 3.75 and counts as a stripe. A box spanning most
            // of the window width while no taller than a quarter of its height also counts.
            bool stripeLikeShape = compactAspectRatio >= 3.0 ||
                                   compactBounds.width >= searchRect.width * CalibrationBackgroundSoftRatio &&
                                   compactBounds.height <= searchRect.height * 0.25;
            // With an expected area of 400, a component of 1100 pixels has 275% coverage and is
            // too large. Either side more than 2.35 times the expected size also rejects it.
            bool oversized = wholeComponentCoveragePercent > 250.0 ||
                             widthRatio > 2.35 ||
                             heightRatio > 2.35;
            // With an expected width of 40, a component narrower than 10 pixels is rejected, as is
            // one too short against the expected height.
            bool missingSecondAxis = compactBounds.width < expectedWidth * 0.25 ||
                                     compactBounds.height < expectedHeight * 0.25;
            // fillRatio is the share of the bounding box covered by the filled contour. Near-solid
            // boxes above 0.82 are rejected, as are boxes too sparse for the named lower limit.
            bool impactOrSparseFill = wholeComponentFillRatio < ImpactWeakMaximumWholeComponentPercent ||
                                      wholeComponentFillRatio > 0.82;
            // The one-pixel outline is compared with the unclosed edge map. edgeSupport is the
            // percentage of outline pixels backed by real edges, not by pixels the closing filled
            // in.
            candidateOutline.setTo(new Scalar(0));
            Imgproc.drawContours(candidateOutline, new List<MatOfPoint> { contour }, -1, new Scalar(255), 1);
            Core.bitwise_and(candidateOutline, screenMaskRoi, candidateOutline);
            Core.bitwise_and(candidateOutline, visualEvidence, candidateVisualEvidence);
            int outlineArea = Core.countNonZero(candidateOutline);
            int visualEvidenceInsideOutline = Core.countNonZero(candidateVisualEvidence);
            double edgeSupport = visualEvidenceInsideOutline * 100.0 / Math.Max(1.0, outlineArea);
            double signalMean = fullArea > 0 ? Core.mean(referenceDifferenceRoi, candidateMask).val[0] : 0.0;
            Moments moments = Imgproc.moments(candidateMask, true);
            // The centroid is taken from the binary filled mask. If the mask is empty after screen
            // clipping, the bounding-box centre is used instead, and the centre is then moved into
            // full-image coordinates.
            Point fullCenter = Math.Abs(moments.m00) > 0.001
                ? new Point(moments.m10 / moments.m00, moments.m01 / moments.m00)
                : new Point(
                    compactBounds.x + compactBounds.width * 0.5,
                    compactBounds.y + compactBounds.height * 0.5);
            Point absoluteCenter = new Point(
                fullCenter.x + searchRect.x,
                fullCenter.y + searchRect.y);
            double deltaX = absoluteCenter.x - expectedPoint.x;
            double deltaY = absoluteCenter.y - expectedPoint.y;
            double distanceToExpectedPoint = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            double excessPercent = Math.Max(0.0, wholeComponentCoveragePercent - 100.0);
            double areaContribution = CalibrationReferenceAreaContribution(wholeComponentCoveragePercent);
            double compactness = Math.Min(compactBounds.width, compactBounds.height) * 100.0 /
                Math.Max(1.0, Math.Max(compactBounds.width, compactBounds.height));
            // This term peaks at a fill of 0.36. A fill of 0.6 gives 100 − 0.24 × 150 = 64, and
            // fills further than about 0.31 from 0.36 give 0.
            double impactFillContribution = ClampDouble(
                100.0 - Math.Abs(wholeComponentFillRatio - 0.36) * 150.0,
                0.0,
                100.0);
            // The score weights area match highest, then edge support. Signal is capped at 100
            // before weighting, so a very bright blob cannot dominate.
            double matchScore = areaContribution * 1.5 +
                                edgeSupport * 0.8 +
                                Math.Min(100.0, signalMean) * 0.5 +
                                compactness * 0.35 +
                                impactFillContribution * 0.25;

            // The signal floor is the noise level plus 0.5, never below 1. A noise level of 4
            // needs a mean above 4.5, and a noise level of 0 needs at least 1.
            if (touchesSearchBorder ||
                stripeLikeShape ||
                oversized ||
                missingSecondAxis ||
                impactOrSparseFill ||
                fullArea < minimumArea ||
                visualEvidenceInsideOutline < 6 ||
                signalMean < Math.Max(1.0, result.NoiseLevel + 0.5))
            {
                // Every failed test adds to its own counter, so one contour can add to several
                // reason counts but to RejectedCount only once.
                result.RejectedCount++;
                if (touchesSearchBorder)
                    result.RejectedSearchBorderCount++;
                if (stripeLikeShape)
                    result.RejectedStripeShapeCount++;
                if (oversized)
                    result.RejectedOversizedCount++;
                if (missingSecondAxis)
                    result.RejectedMissingSecondAxisCount++;
                if (impactOrSparseFill)
                    result.RejectedFillRatioCount++;
                if (fullArea < minimumArea)
                    result.RejectedSmallAreaCount++;
                if (visualEvidenceInsideOutline < 6)
                    result.RejectedEdgeSupportCount++;
                if (signalMean < Math.Max(1.0, result.NoiseLevel + 0.5))
                    result.RejectedWeakSignalCount++;
                // Rejected outlines are shifted by the window origin so they line up with the full
                // image when drawn.
                result.RejectedContours.Add(OffsetContour(contour, searchRect.x, searchRect.y));
                continue;
            }

            // Ties within 0.25 are settled first by signal, then by distance. Example: with a held
            // score of 200, signal 40 and distance 10, a candidate scoring 200.1 with signal 40.1
            // and distance 5 is not lower, because its signal ties and it is closer. It replaces
            // the held one.
            bool isLowerScore = result.SelectedMask != null &&
                                (matchScore < result.SelectedMatchScore - 0.25 ||
                                 Math.Abs(matchScore - result.SelectedMatchScore) <= 0.25 &&
                                 signalMean <= result.SelectedSignalMean + 0.25 &&
                                 !(Math.Abs(signalMean - result.SelectedSignalMean) <= 0.25 &&
                                   distanceToExpectedPoint < selectedDistanceToExpectedPoint));
            if (isLowerScore)
            {
                result.RejectedCount++;
                result.RejectedLowerScoreCount++;
                result.RejectedContours.Add(OffsetContour(contour, searchRect.x, searchRect.y));
                continue;
            }

            // The displaced previous winner is counted as a lower-score rejection and its contour
            // is kept for drawing.
            if (selectedContourIndex >= 0)
            {
                result.RejectedCount++;
                result.RejectedLowerScoreCount++;
                result.RejectedContours.Add(OffsetContour(componentContours[selectedContourIndex], searchRect.x, searchRect.y));
            }

            // The old masks are released before cloning, because candidateMask is overwritten for
            // the next contour and released at the end.
            result.SelectedMask?.release();
            result.SelectedCrossMask?.release();
            result.SelectedMask = candidateMask.clone();
            result.SelectedCrossMask = candidateMask.clone();
            result.SelectedArea = fullArea;
            result.SelectedSignalMean = signalMean;
            result.SelectedCoveragePercent = wholeComponentCoveragePercent;
            result.SelectedPrecisionPercent = edgeSupport;
            result.SelectedExcessPercent = excessPercent;
            result.SelectedMatchScore = matchScore;
            result.SelectedCenter = absoluteCenter;
            result.SelectedBounds = new Rect(
                compactBounds.x + searchRect.x,
                compactBounds.y + searchRect.y,
                compactBounds.width,
                compactBounds.height);
            result.SelectedTouchesSearchBorder = touchesSearchBorder;
            selectedContourIndex = contourIndex;
            selectedDistanceToExpectedPoint = distanceToExpectedPoint;
        }

        // Every temporary Mat and every contour from findContours is released here. The only Mats
        // that survive are the clones stored in the result.
        referenceDifferenceRoi.release();
        referenceEdgesRoi.release();
        temporalNoiseRoi.release();
        screenMaskRoi.release();
        visualEvidence.release();
        cleanupKernel.release();
        visualEvidenceCleaned.release();
        visualEvidenceForSearch.release();
        componentHierarchy.release();
        candidateMask.release();
        candidateOutline.release();
        candidateVisualEvidence.release();
        foreach (MatOfPoint contour in componentContours) contour.release();

        return result;
    }

    /// <summary>
    /// Produces a comma-separated list of nonzero reason counts, such as
    /// "stripe_shape=2,weak_signal=1". Counts can add up to more than RejectedCount. "no_contour"
    /// is also returned when a component was selected and nothing was rejected.
    /// </summary>
    private static string DescribeCalibrationReferenceRejections(CalibrationReferenceSearchResult result)
    {
        List<string> reasons = new List<string>();
        if (result.RejectedSearchBorderCount > 0)
            reasons.Add($"search_border={result.RejectedSearchBorderCount}");
        if (result.RejectedStripeShapeCount > 0)
            reasons.Add($"stripe_shape={result.RejectedStripeShapeCount}");
        if (result.RejectedOversizedCount > 0)
            reasons.Add($"oversized={result.RejectedOversizedCount}");
        if (result.RejectedMissingSecondAxisCount > 0)
            reasons.Add($"second_axis={result.RejectedMissingSecondAxisCount}");
        if (result.RejectedFillRatioCount > 0)
            reasons.Add($"fill_ratio={result.RejectedFillRatioCount}");
        if (result.RejectedSmallAreaCount > 0)
            reasons.Add($"small_area={result.RejectedSmallAreaCount}");
        if (result.RejectedEdgeSupportCount > 0)
            reasons.Add($"edge_support={result.RejectedEdgeSupportCount}");
        if (result.RejectedWeakSignalCount > 0)
            reasons.Add($"weak_signal={result.RejectedWeakSignalCount}");
        if (result.RejectedLowerScoreCount > 0)
            reasons.Add($"lower_score={result.RejectedLowerScoreCount}");
        if (reasons.Count == 0)
            return result.RejectedCount == 0 ? "no_contour" : "unknown";
        return string.Join(",", reasons);
    }

    private static void DrawCalibrationRejectedContours(Mat image, CalibrationReferenceSearchResult result)
    {
        // A null or empty image, a null result, or an empty contour list means nothing is drawn.
        if (image == null || image.empty() || result == null || result.RejectedContours.Count == 0)
            return;

        // All stored rejected contours are drawn onto the image itself, one pixel thick.
        Imgproc.drawContours(
            image,
            result.RejectedContours,
            -1,
            new Scalar(0.0, 165.0, 255.0),
            1);
    }

    /// <summary>
    /// Reads a 256-row, single-column histogram and returns the first bin whose running total
    /// reaches total × percentile. With a total of 1000 and a percentile of 0.5, it stops at the
    /// first bin where the sum reaches 500.
    /// </summary>
    private static double GetHistogramPercentile(Mat histogram, double total, double percentile)
    {
        if (total <= 0.0)
            return 0.0;

        // Clamping the percentile keeps the target within the total. A percentile of 0 returns bin
        // 0 at once.
        double target = total * ClampDouble(percentile, 0.0, 1.0);
        double cumulative = 0.0;
        for (int value = 0; value < 256; value++)
        {
            double[] histogramValue = histogram.get(value, 0);
            if (histogramValue != null && histogramValue.Length > 0)
                cumulative += histogramValue[0];
            if (cumulative >= target)
                return value;
        }
        // Reached only if the bin sums never meet the target, such as when the histogram adds up
        // to less than total.
        return 255.0;
    }

    /// <summary>
    /// Uses the minimum-area rotated rectangle, so a tilted bar 20 long and 4 wide gives 5 however
    /// it is turned. A short side under 1 counts as 1, so a single point gives 0.
    /// </summary>
    private static double GetRotatedContourAspectRatio(MatOfPoint contour)
    {
        MatOfPoint2f points = new MatOfPoint2f(contour.toArray());
        RotatedRect minimumAreaRect = Imgproc.minAreaRect(points);
        double longAxis = Math.Max(minimumAreaRect.size.width, minimumAreaRect.size.height);
        double shortAxis = Math.Max(1.0, Math.Min(minimumAreaRect.size.width, minimumAreaRect.size.height));
        points.release();
        return longAxis / shortAxis;
    }

    private void BuildRobustCalibrationReferenceEdgeMask(
        Mat previousFrame,
        Mat changedFrame,
        Mat difference,
        Mat edges)
    {
        // Uses the shared primary change-edge builder with its final flag set to false.
        BuildPrimaryChangeEdgeMask(previousFrame, changedFrame, difference, edges, false);
    }

    /// <summary>
    /// Edge thresholds follow frame noise. Low is the 99.5th-percentile gradient of temporal noise
    /// plus 2, clamped between 6 and CalibrationDynamicCannyMaximumLow. High is twice low within
    /// its own clamp. Example: a noise gradient of 10 gives 12 and 24 when the bounds allow.
    /// </summary>
    private CalibrationCannySettings BuildCalibrationDynamicCannySettings(Mat temporalNoise, Mat screenMask)
    {
        Mat gradientX = new Mat();
        Mat gradientY = new Mat();
        Mat gradientXAbs = new Mat();
        Mat gradientYAbs = new Mat();
        Mat gradientMagnitude = new Mat();
        // The gradients are kept as signed 16-bit values, then converted to saturated absolute
        // 8-bit values. Their equal-weight average gives a gradient magnitude in 0–255 for the
        // percentile step.
        Imgproc.Sobel(temporalNoise, gradientX, CvType.CV_16S, 1, 0, 3);
        Imgproc.Sobel(temporalNoise, gradientY, CvType.CV_16S, 0, 1, 3);
        Core.convertScaleAbs(gradientX, gradientXAbs);
        Core.convertScaleAbs(gradientY, gradientYAbs);
        Core.addWeighted(gradientXAbs, 0.5, gradientYAbs, 0.5, 0.0, gradientMagnitude);
        double noiseGradient = GetMaskedDifferencePercentile(gradientMagnitude, screenMask, CalibrationDynamicCannyNoisePercentile);
        int low = (int)Math.Round(ClampDouble(noiseGradient + 2.0, CalibrationDynamicCannyMinimumLow, CalibrationDynamicCannyMaximumLow));
        int high = (int)Math.Round(ClampDouble(
            low * 2.0,
            CalibrationDynamicCannyMinimumHigh,
            CalibrationDynamicCannyMaximumHigh));
        // When the clamps leave high at or below low, high is moved to low + 1, but never above
        // the high maximum.
        if (high <= low)
            high = Math.Min(CalibrationDynamicCannyMaximumHigh, low + 1);

        gradientX.release();
        gradientY.release();
        gradientXAbs.release();
        gradientYAbs.release();
        gradientMagnitude.release();

        return new CalibrationCannySettings
        {
            Low = low,
            High = high,
            NoiseGradient = noiseGradient
        };
    }

    private CalibrationReferenceSearchResult FindCalibrationReferenceComponentWithExpansion(
        Mat referenceDifference,
        Mat referenceEdges,
        Mat temporalNoise,
        Mat screenMask,
        double expectedArea,
        Rect expectedBounds,
        Rect searchRect,
        Rect scoringRect,
        int localSearchRadius,
        Point expectedPoint,
        int lowThreshold,
        int highThreshold)
    {
        // The first attempt uses the given window. Its result is returned unless nothing was found
        // or the chosen component touches the window border.
        CalibrationReferenceSearchResult result = FindCalibrationReferenceComponent(
            referenceDifference,
            referenceEdges,
            temporalNoise,
            screenMask,
            expectedArea,
            expectedBounds,
            searchRect,
            expectedPoint,
            lowThreshold,
            highThreshold);

        // && binds tighter than ||, so an empty searchRect also returns the first result at once.
        if (result.Found && !result.SelectedTouchesSearchBorder || searchRect.width <= 0 || searchRect.height <= 0)
            return result;

        // The window grows by localSearchRadius on every side, so (100,100,50,40) with a radius of
        // 10 becomes (90,90,70,60) before clamping to the screen mask size.
        Rect expandedSearch = ClampRect(
            searchRect.x - localSearchRadius,
            searchRect.y - localSearchRadius,
            searchRect.width + localSearchRadius * 2,
            searchRect.height + localSearchRadius * 2,
            screenMask.width(),
            screenMask.height());
        Rect expandedScoring;
        // The grown window is cut to scoringRect. If they do not overlap, or if the cut window
        // equals the original, a second search would repeat the first one, so the first result is
        // kept.
        if (!TryIntersectRects(expandedSearch, scoringRect, out expandedScoring) ||
            expandedScoring.x == searchRect.x &&
            expandedScoring.y == searchRect.y &&
            expandedScoring.width == searchRect.width &&
            expandedScoring.height == searchRect.height)
        {
            return result;
        }

        // The first result's Mats are released before the retry, because only the second result is
        // returned.
        result.Release();
        return FindCalibrationReferenceComponent(
            referenceDifference,
            referenceEdges,
            temporalNoise,
            screenMask,
            expectedArea,
            expectedBounds,
            expandedScoring,
            expectedPoint,
            lowThreshold,
            highThreshold);
    }

    private static bool AreCalibrationReferenceResultsConsistent(
        CalibrationReferenceSearchResult fixedResult,
        CalibrationReferenceSearchResult dynamicResult)
    {
        // Results agree only when both found something and their centres and areas match closely.
        if (!fixedResult.Found || !dynamicResult.Found)
            return false;

        double dx = fixedResult.SelectedCenter.x - dynamicResult.SelectedCenter.x;
        double dy = fixedResult.SelectedCenter.y - dynamicResult.SelectedCenter.y;
        double centerDistance = Math.Sqrt(dx * dx + dy * dy);
        // The centre tolerance scales with the fixed result's longer side, with a floor of 5
        // pixels. The same constant also sets the smallest allowed area ratio: areas of 300 and
        // 400 give 0.75, which must reach it.
        double toleranceDistance = Math.Max(
            5.0,
            Math.Max(fixedResult.SelectedBounds.width, fixedResult.SelectedBounds.height) * ImpactElongatedMaximumSpanPercent);
        double minimumArea = Math.Min(fixedResult.SelectedArea, dynamicResult.SelectedArea);
        double maximumArea = Math.Max(fixedResult.SelectedArea, dynamicResult.SelectedArea);
        return centerDistance <= toleranceDistance &&
               minimumArea / Math.Max(1.0, maximumArea) >= ImpactElongatedMaximumSpanPercent;
    }

    private static CalibrationReferenceSearchResult SelectCalibrationReferenceResult(
        CalibrationReferenceSearchResult fixedResult,
        CalibrationReferenceSearchResult dynamicResult,
        out string detector)
    {
        // When neither result was found, the fixed one is returned with detector "none". The
        // result not returned is left for the caller to release.
        if (!fixedResult.Found)
        {
            detector = dynamicResult.Found ? "dynamic" : "none";
            return dynamicResult.Found ? dynamicResult : fixedResult;
        }

        if (!dynamicResult.Found)
        {
            detector = "fixed";
            return fixedResult;
        }

        double fixedAreaContribution = CalibrationReferenceAreaContribution(fixedResult.SelectedCoveragePercent);
        double dynamicAreaContribution = CalibrationReferenceAreaContribution(dynamicResult.SelectedCoveragePercent);
        // The dynamic result wins only with a clearly better area match (more than 0.25). On an
        // area tie within 0.25, it needs a match score more than 0.25 higher. Otherwise the fixed
        // result is kept.
        if (dynamicAreaContribution > fixedAreaContribution + 0.25 ||
            Math.Abs(dynamicAreaContribution - fixedAreaContribution) <= 0.25 &&
            dynamicResult.SelectedMatchScore > fixedResult.SelectedMatchScore + 0.25)
        {
            detector = "dynamic";
            return dynamicResult;
        }

        detector = "fixed";
        return fixedResult;
    }

    /// <summary>
    /// Returns darkness on a 0–100 scale from the mean of the darkest share of the selected pixels.
    /// A core mean of 51 gives (255 − 51) × 100 / 255 = 80.
    /// </summary>
    private static double MeasureCalibrationBlackCore(
        Mat referenceRoi,
        Mat selectedMask,
        double blackCoreFraction,
        out double blackCoreMean)
    {
        // With an empty mask, or when no pixel falls in the core, blackCoreMean stays 255 and the
        // score is 0.
        blackCoreMean = 255.0;
        if (Core.countNonZero(selectedMask) <= 0)
            return 0.0;

        // The fraction is clamped, and the intensity at that fraction within the mask becomes the
        // cut-off. Pixels from 0 up to the cut-off inside the mask form the core.
        double fraction = ClampDouble(blackCoreFraction, 0.12, CalibrationBackgroundSoftRatio);
        double blackThreshold = GetMaskedDifferencePercentile(referenceRoi, selectedMask, fraction);
        Mat blackCore = new Mat();
        Core.inRange(referenceRoi, new Scalar(0.0), new Scalar(blackThreshold), blackCore);
        Core.bitwise_and(blackCore, selectedMask, blackCore);
        if (Core.countNonZero(blackCore) > 0)
            blackCoreMean = Core.mean(referenceRoi, blackCore).val[0];

        blackCore.release();
        return ClampDouble((255.0 - blackCoreMean) * 100.0 / 255.0, 0.0, 100.0);
    }

    /// <summary>
    /// Splits the image into 3 rows and 4 columns and reports edge recall per zone and the spread
    /// of zone background means.
    /// </summary>
    private void MeasureCalibrationZoneMetrics(
        Mat matchedExpectedEdges,
        Mat expectedEdges,
        Mat background,
        Mat screenMask,
        out double averageRecall,
        out double weakestRecall,
        out double weakestBackgroundMean,
        out double backgroundRange)
    {
        double recallSum = 0.0;
        int recallZones = 0;
        weakestRecall = 100.0;
        weakestBackgroundMean = 255.0;
        double weakestBackgroundMeanInput = 0.0;

        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 4; column++)
            {
                // Integer division spreads any leftover pixels across zones. A width of 640 gives
                // columns starting at 0, 160, 320 and 480; a height of 480 gives rows at 0, 160
                // and 320. Each zone is at least 1 pixel wide and 1 pixel high.
                int left = column * expectedEdges.width() / 4;
                int right = (column + 1) * expectedEdges.width() / 4;
                int top = row * expectedEdges.height() / 3;
                int bottom = (row + 1) * expectedEdges.height() / 3;
                Rect zone = new Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
                Mat expectedZone = expectedEdges.submat(zone);
                Mat matchedZone = matchedExpectedEdges.submat(zone);
                Mat zoneMask = screenMask.submat(zone);
                Mat zoneBackground = background.submat(zone);
                int expectedCount = Core.countNonZero(expectedZone);
                // Zones with fewer than 6 expected edge pixels are left out of recall, so a sparse
                // zone cannot show 0% or 100% from a handful of pixels.
                if (expectedCount >= 6)
                {
                    double recall = Core.countNonZero(matchedZone) * 100.0 / expectedCount;
                    recallSum += recall;
                    recallZones++;
                    weakestRecall = Math.Min(weakestRecall, recall);
                }
                // Only zones with on-screen pixels count toward the background measures. The
                // lowest and the highest mean are both tracked.
                if (Core.countNonZero(zoneMask) > 0)
                {
                    double zoneBackgroundMean = Core.mean(zoneBackground, zoneMask).val[0];
                    weakestBackgroundMean = Math.Min(weakestBackgroundMean, zoneBackgroundMean);
                    weakestBackgroundMeanInput = Math.Max(weakestBackgroundMeanInput, zoneBackgroundMean);
                }
                expectedZone.release();
                matchedZone.release();
                zoneMask.release();
                zoneBackground.release();
            }
        }

        // If no zone had enough expected edges, both recall values are 0.
        averageRecall = recallZones > 0 ? recallSum / recallZones : 0.0;
        if (recallZones == 0)
            weakestRecall = 0.0;
        // A minimum still at 255 means no zone had screen pixels, or every zone was fully white.
        // Either way it becomes 0, so backgroundRange becomes the highest zone mean (0 when there
        // was no zone).
        if (weakestBackgroundMean >= 254.999)
            weakestBackgroundMean = 0.0;
        backgroundRange = Math.Max(0.0, weakestBackgroundMeanInput - weakestBackgroundMean);
    }
}
