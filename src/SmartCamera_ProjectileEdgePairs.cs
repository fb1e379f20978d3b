/*
 * Finds elongated, thin contour candidates in a difference image and joins two of them into one
 * candidate when their shapes and the changed pixels around them agree.
 * TryGetProjectileEdgeGeometry measures each candidate along its principal axis: its length, its
 * thickness and an impact end on the side of its bottommost point.
 * MergeCompatibleProjectileEdgePairs uses that measurement to pick, for each qualifying candidate,
 * the best-scoring partner that lies parallel or forms a V with it and shares thresholded
 * difference support. TryRepairLongProjectileEdgePair re-runs a Canny pass inside a corridor
 * around a lone edge and re-analyzes the result, first looking for one fuller contour and then for
 * a mergeable partner. Every pixel limit doubles when is4KCamera is set.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using OpenCVForUnity;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnity.ImgprocModule;
using DG.Tweening;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Accepts only unpaired candidates that are long, thin and not too solid. Example with
    /// is4KCamera off: length 120 and thickness 10 give a minimum length of 50, a thickness limit
    /// of max(12, 14.4) = 14.4 and a ratio of 12, so the candidate passes.
    /// </summary>
    private bool IsLongSingleProjectileEdge(ArrowCandidate candidate)
    {
        ProjectileEdgeGeometry geometry;
        // Candidates that already carry a projectile edge pair are rejected, so a candidate whose
        // flag is set by a merge no longer pairs again.
        if (candidate == null || !candidate.IsCandidate || candidate.HasProjectileEdgePair
            || !TryGetProjectileEdgeGeometry(candidate, out geometry))
        {
            return false;
        }
        // An empty or missing hull gives area 0, which makes solidity 0, so such a candidate is
        // never rejected by the solidity test below.
        double fullHullArea = candidate.Hull == null || candidate.Hull.empty()
            ? 0.0
            : Math.Abs(Imgproc.contourArea(candidate.Hull));
        // Solidity is contour area over convex hull area. A contour of 400 inside a hull of 1000
        // gives 0.4, and that value must stay below OperatingWhiteBackgroundPercentile.
        double solidity = fullHullArea > 0.0 ? candidate.ContourArea / fullHullArea : 0.0;
        if (solidity >= OperatingWhiteBackgroundPercentile)
        {
            return false;
        }
        double cameraScale = is4KCamera ? 2.0 : 1.0;
        double minimumLength = 50.0 * cameraScale;
        double maximumThickness = Math.Max(12.0 * cameraScale, geometry.Length * 0.12);
        // The ratio divides by at least 1, so a thickness of 0 cannot cause a division by zero.
        return geometry.Length >= minimumLength
            && geometry.Thickness <= maximumThickness
            && geometry.Length / Math.Max(1.0, geometry.Thickness) >= 5.0;
    }

    /// <summary>
    /// Builds a unit axis from the candidate's principal angle, centred on the mean of its points.
    /// Length and thickness are the extents of the points projected onto that axis and onto its
    /// perpendicular. Returns false when there are fewer than two points or the length is under 2
    /// pixels. In those cases geometry stays default-constructed.
    /// </summary>
    private static bool TryGetProjectileEdgeGeometry(ArrowCandidate candidate,
        out ProjectileEdgeGeometry geometry)
    {
        geometry = new ProjectileEdgeGeometry();
        if (candidate == null)
        {
            return false;
        }
        List<Point> points = candidate.GetAllPoints();
        if (points.Count < 2)
        {
            return false;
        }
        double meanX = 0.0;
        double meanY = 0.0;
        foreach (Point point in points)
        {
            meanX += point.x;
            meanY += point.y;
        }
        meanX /= points.Count;
        meanY /= points.Count;
        // GetCandidatePrincipalAngle returns degrees here. An angle of 90 gives the axis (0, 1).
        double angle = GetCandidatePrincipalAngle(candidate) * Math.PI / 180.0;
        double axisX = Math.Cos(angle);
        double axisY = Math.Sin(angle);
        // Flips the axis so that the bottommost point lies on its positive side of the mean. The
        // maximum projection, and with it ImpactEnd, then sits at the bottom end.
        if ((candidate.BottommostPointWorldSpace.x - meanX) * axisX
            + (candidate.BottommostPointWorldSpace.y - meanY) * axisY < 0.0)
        {
            axisX = -axisX;
            axisY = -axisY;
        }
        // This is the axis rotated by 90 degrees. Projections onto it measure sideways spread,
        // which becomes Thickness.
        double perpendicularX = -axisY;
        double perpendicularY = axisX;
        double minimumProjection = double.MaxValue;
        double maximumProjection = double.MinValue;
        double minimumPerpendicularProjection = double.MaxValue;
        double maximumPerpendicularProjection = double.MinValue;
        foreach (Point point in points)
        {
            double projection = point.x * axisX + point.y * axisY;
            double perpendicularProjection = point.x * perpendicularX + point.y * perpendicularY;
            minimumProjection = Math.Min(minimumProjection, projection);
            maximumProjection = Math.Max(maximumProjection, projection);
            minimumPerpendicularProjection = Math.Min(minimumPerpendicularProjection,
                perpendicularProjection);
            maximumPerpendicularProjection = Math.Max(maximumPerpendicularProjection,
                perpendicularProjection);
        }
        double length = maximumProjection - minimumProjection;
        if (length < 2.0)
        {
            return false;
        }
        // The impact band is the last stretch of the length before the far end, and it is never
        // narrower than 2 pixels. With length 100 it is max(2, 100 *
        // ImpactWeakMaximumWholeComponentPercent).
        double impactBand = Math.Max(2.0,
            length * ImpactWeakMaximumWholeComponentPercent);
        double impactX = 0.0;
        double impactY = 0.0;
        int impactCount = 0;
        // Averages the real x and y of every point inside the impact band. The point with the
        // maximum projection always falls inside the band, so impactCount is at least 1 whenever
        // points exist.
        foreach (Point point in points)
        {
            if (point.x * axisX + point.y * axisY < maximumProjection - impactBand)
            {
                continue;
            }
            impactX += point.x;
            impactY += point.y;
            impactCount++;
        }

        geometry.AxisX = axisX;
        geometry.AxisY = axisY;
        geometry.Length = length;
        geometry.Thickness = maximumPerpendicularProjection - minimumPerpendicularProjection;
        geometry.MeanX = meanX;
        geometry.MeanY = meanY;
        // The fallback to the bottommost point only guards the impossible case of an empty band.
        geometry.ImpactEnd = impactCount > 0
            ? new Point(impactX / impactCount, impactY / impactCount)
            : candidate.BottommostPointWorldSpace;
        return true;
    }

    /// <summary>
    /// Runs through the candidates in list order and pairs each qualifying candidate with the
    /// highest-scoring qualifying candidate that comes after it. The smaller of the two (by Area)
    /// is merged into the larger, with the pair's impact center. The smaller one is not removed
    /// from the list here. Returns the number of merges.
    /// </summary>
    private int MergeCompatibleProjectileEdgePairs(List<ArrowCandidate> candidates,
        Mat rawDifference, int contourMergeDistance)
    {
        int merged = 0;
        for (int first = 0; first < candidates.Count; first++)
        {
            ArrowCandidate firstCandidate = candidates[first];
            if (!IsLongSingleProjectileEdge(firstCandidate))
            {
                continue;
            }
            ArrowCandidate bestPartner = null;
            Point bestImpactCenter = null;
            double bestScore = double.MinValue;
            // Only later indices are scanned, so each unordered pair is tested at most once per
            // call.
            for (int second = first + 1; second < candidates.Count; second++)
            {
                ArrowCandidate secondCandidate = candidates[second];
                if (!IsLongSingleProjectileEdge(secondCandidate))
                {
                    continue;
                }
                double pairScore;
                Point impactCenter;
                if (!TryDescribeProjectileEdgePair(firstCandidate, secondCandidate,
                        rawDifference, contourMergeDistance, out pairScore, out impactCenter))
                {
                    continue;
                }
                // A strict comparison keeps the earliest partner when scores tie.
                if (pairScore > bestScore)
                {
                    bestScore = pairScore;
                    bestPartner = secondCandidate;
                    bestImpactCenter = impactCenter;
                }
            }
            if (bestPartner == null)
            {
                continue;
            }

            // On equal areas the first candidate is treated as the larger one and absorbs its
            // partner.
            ArrowCandidate larger = firstCandidate.Area >= bestPartner.Area
                ? firstCandidate : bestPartner;
            ArrowCandidate smaller = ReferenceEquals(larger, firstCandidate)
                ? bestPartner : firstCandidate;
            larger.MergeProjectileEdgePair(smaller, bestImpactCenter);
            merged++;
            Debug.Log($"Arrow projectile edge pair merged: first={firstCandidate.Area:0} second={bestPartner.Area:0} combined={larger.Area:0} score={bestScore:0.0}");
        }
        return merged;
    }

    /// <summary>
    /// Decides whether two edge candidates belong to one object and scores the match. Both are
    /// first projected onto a shared bisector axis. The pair must look parallel, or form a V within
    /// the angle limits, and one changed-pixel blob in rawDifference must touch both outlines. A
    /// higher pairScore means more overlap, a smaller angle, less separation and closer impact
    /// ends.
    /// </summary>
    private bool TryDescribeProjectileEdgePair(ArrowCandidate first, ArrowCandidate second,
        Mat rawDifference, int contourMergeDistance, out double pairScore,
        out Point impactCenter)
    {
        pairScore = double.MinValue;
        impactCenter = null;
        ProjectileEdgeGeometry firstGeometry;
        ProjectileEdgeGeometry secondGeometry;
        if (!TryGetProjectileEdgeGeometry(first, out firstGeometry)
            || !TryGetProjectileEdgeGeometry(second, out secondGeometry))
        {
            return false;
        }
        // Areas must be comparable. The smaller must reach ImpactWeakMinimumSeedCoverage times the
        // larger.
        double smaller = Math.Min(first.Area, second.Area);
        double larger = Math.Max(first.Area, second.Area);
        if (smaller < larger * ImpactWeakMinimumSeedCoverage)
        {
            return false;
        }

        // Flips the second axis when it points against the first, so the summed vector below is
        // their bisector and not their difference.
        double directionX = secondGeometry.AxisX;
        double directionY = secondGeometry.AxisY;
        if (firstGeometry.AxisX * directionX + firstGeometry.AxisY * directionY < 0.0)
        {
            directionX = -directionX;
            directionY = -directionY;
        }
        double axisX = firstGeometry.AxisX + directionX;
        double axisY = firstGeometry.AxisY + directionY;
        double axisLength = Math.Sqrt(axisX * axisX + axisY * axisY);
        if (axisLength < 0.001)
        {
            return false;
        }
        axisX /= axisLength;
        axisY /= axisLength;

        double meanX = (firstGeometry.MeanX + secondGeometry.MeanX) * 0.5;
        double meanY = (firstGeometry.MeanY + secondGeometry.MeanY) * 0.5;
        double impactX = (firstGeometry.ImpactEnd.x + secondGeometry.ImpactEnd.x) * 0.5;
        double impactY = (firstGeometry.ImpactEnd.y + secondGeometry.ImpactEnd.y) * 0.5;
        // Orients the shared axis toward the averaged impact ends. After this, each candidate's
        // maximum projection lies at its impact side.
        if ((impactX - meanX) * axisX + (impactY - meanY) * axisY < 0.0)
        {
            axisX = -axisX;
            axisY = -axisY;
        }

        double firstMin;
        double firstMax;
        double firstMean;
        Point firstImpact;
        ProjectCandidateOntoAxis(first, axisX, axisY, out firstMin, out firstMax,
            out firstMean, out firstImpact);
        double secondMin;
        double secondMax;
        double secondMean;
        Point secondImpact;
        ProjectCandidateOntoAxis(second, axisX, axisY, out secondMin, out secondMax,
            out secondMean, out secondImpact);
        // Overlap is measured against the shorter span. Spans [0,100] and [20,140] overlap by 80,
        // and 80 / 100 gives 0.8.
        double overlap = Math.Max(0.0, Math.Min(firstMax, secondMax) - Math.Max(firstMin, secondMin));
        double spanDifference = Math.Max(1.0, Math.Min(firstMax - firstMin, secondMax - secondMin));
        double parallelOverlap = overlap / spanDifference;
        double principalAngleDifference = UndirectedAngleDifference(
            GetCandidatePrincipalAngle(first), GetCandidatePrincipalAngle(second));
        // The difference of the two mean perpendicular positions is the sideways gap between the
        // two edges across the shared axis.
        double perpendicularSeparation = Math.Abs(firstMean - secondMean);
        double impactDistance = Distance(firstImpact, secondImpact);
        double cameraScale = is4KCamera ? 2.0 : 1.0;
        // The gap must be at least 35 percent of the summed thickness, so two pieces of one thick
        // contour are not taken for two edges. With thicknesses 10 and 8 and no 4K, the minimum is
        // max(2, 6.3) = 6.3.
        double minimumPerpendicularSeparation = Math.Max(2.0 * cameraScale,
            (firstGeometry.Thickness + secondGeometry.Thickness) * 0.35);
        double maximumPerpendicularSeparation = Math.Max(OperatingWhiteAbsoluteTolerance * cameraScale,
            contourMergeDistance * 4.0);
        // A parallel pair may keep its impact ends up to 1.5 times the maximum separation apart. A
        // V pair is limited by maximumImpactDistance instead. The two angle ranges do not overlap,
        // so at most one shape applies.
        bool looksParallel = principalAngleDifference <= ProjectileEdgePairMaximumParallelAngle
            && parallelOverlap >= ProjectileEdgePairMinimumParallelOverlap
            && perpendicularSeparation >= minimumPerpendicularSeparation
            && perpendicularSeparation <= maximumPerpendicularSeparation
            && impactDistance <= maximumPerpendicularSeparation * 1.5;
        double maximumImpactDistance = Math.Max(CalibrationReferenceUsableCoverage * cameraScale,
            contourMergeDistance * 2.5);
        bool looksVShaped = principalAngleDifference > ProjectileEdgePairMaximumParallelAngle
            && principalAngleDifference <= ProjectileEdgePairMaximumVAngle
            && parallelOverlap >= ProjectileEdgePairMinimumVOverlap
            && perpendicularSeparation >= minimumPerpendicularSeparation
            && perpendicularSeparation <= maximumPerpendicularSeparation
            && impactDistance <= maximumImpactDistance;
        // The pixel-level support check comes last because it is the only test that thresholds and
        // searches rawDifference.
        if ((!looksParallel && !looksVShaped)
            || !CandidatesShareDifferenceSupport(first, second, rawDifference))
        {
            return false;
        }

        impactCenter = CalculateProjectileEdgePairImpactCenter(first, second, axisX, axisY);
        // Example: overlap 0.8, angle difference 3, separation 12 and impact distance 10 give 80 -
        // 3 - 3 - 5 = 69.
        pairScore = parallelOverlap * 100.0
            - principalAngleDifference
            - perpendicularSeparation * 0.25
            - impactDistance * 0.5;
        return true;
    }

    /// <summary>
    /// Projects all points of a candidate onto the given unit axis and returns the axis range and
    /// the mean perpendicular offset. impactEnd is rebuilt in image coordinates as the point at the
    /// maximum axis position, placed at the mean sideways offset of the points in the impact band.
    /// Because axis and perpendicular are orthonormal, axis * a + perpendicular * p recovers the
    /// original x, y frame.
    /// </summary>
    private static void ProjectCandidateOntoAxis(ArrowCandidate candidate, double axisX,
        double axisY, out double minimum, out double maximum,
        out double meanPerpendicular, out Point impactEnd)
    {
        double perpendicularX = -axisY;
        double perpendicularY = axisX;
        List<Point> points = candidate.GetAllPoints();
        minimum = double.MaxValue;
        maximum = double.MinValue;
        meanPerpendicular = 0.0;
        foreach (Point point in points)
        {
            double projection = point.x * axisX + point.y * axisY;
            minimum = Math.Min(minimum, projection);
            maximum = Math.Max(maximum, projection);
            meanPerpendicular += point.x * perpendicularX + point.y * perpendicularY;
        }
        // Dividing by at least 1 keeps an empty point list from dividing by zero.
        meanPerpendicular /= Math.Max(1, points.Count);
        double impactBand = Math.Max(2.0, (maximum - minimum) * ImpactWeakMaximumWholeComponentPercent);
        double impactPerpendicular = 0.0;
        int impactCount = 0;
        foreach (Point point in points)
        {
            if (point.x * axisX + point.y * axisY < maximum - impactBand)
            {
                continue;
            }
            impactPerpendicular += point.x * perpendicularX + point.y * perpendicularY;
            impactCount++;
        }
        // Unlike the geometry ImpactEnd, only the sideways position is averaged here. The axis
        // position is pinned to the exact maximum.
        double impactLateral = impactCount > 0 ? impactPerpendicular / impactCount : meanPerpendicular;
        impactEnd = new Point(axisX * maximum + perpendicularX * impactLateral,
            axisY * maximum + perpendicularY * impactLateral);
    }

    /// <summary>
    /// Finds a joint impact point for both candidates together. It takes the far end of their
    /// combined points along the axis and centres it sideways between the outermost points in the
    /// impact band. For a V it therefore sits between the two tips, and for parallel edges it sits
    /// midway across the gap.
    /// </summary>
    private static Point CalculateProjectileEdgePairImpactCenter(ArrowCandidate first,
        ArrowCandidate second, double axisX, double axisY)
    {
        double perpendicularX = -axisY;
        double perpendicularY = axisX;
        List<Point> points = first.GetAllPoints();
        // GetAllPoints is extended in place with AddRange, so it must return a list the caller may
        // modify.
        points.AddRange(second.GetAllPoints());
        double minimumProjection = double.MaxValue;
        double maximumProjection = double.MinValue;
        foreach (Point point in points)
        {
            double projection = point.x * axisX + point.y * axisY;
            minimumProjection = Math.Min(minimumProjection, projection);
            maximumProjection = Math.Max(maximumProjection, projection);
        }
        double impactBand = Math.Max(2.0,
            (maximumProjection - minimumProjection) * ImpactWeakMaximumWholeComponentPercent);
        double minimumLateral = double.MaxValue;
        double maximumLateral = double.MinValue;
        foreach (Point point in points)
        {
            if (point.x * axisX + point.y * axisY < maximumProjection - impactBand)
            {
                continue;
            }
            double lateral = point.x * perpendicularX + point.y * perpendicularY;
            minimumLateral = Math.Min(minimumLateral, lateral);
            maximumLateral = Math.Max(maximumLateral, lateral);
        }
        // The point with the largest projection always lies inside the band. This midpoint of the
        // bottommost points is therefore reached only when both candidates have no points.
        if (minimumLateral == double.MaxValue || maximumLateral == double.MinValue)
        {
            return new Point((first.BottommostPointWorldSpace.x + second.BottommostPointWorldSpace.x) * 0.5,
                (first.BottommostPointWorldSpace.y + second.BottommostPointWorldSpace.y) * 0.5);
        }
        double lateralCenter = (minimumLateral + maximumLateral) * 0.5;
        return new Point(axisX * maximumProjection + perpendicularX * lateralCenter,
            axisY * maximumProjection + perpendicularY * lateralCenter);
    }

    /// <summary>
    /// Returns true when one connected blob of thresholded raw difference touches both candidates'
    /// outlines with enough pixels. It works on a crop around both bounding rects, padded by 4
    /// pixels (8 on 4K) and clamped to the image. An empty image, or a crop with no area, gives
    /// false.
    /// </summary>
    private bool CandidatesShareDifferenceSupport(ArrowCandidate first, ArrowCandidate second,
        Mat rawDifference)
    {
        if (rawDifference == null || rawDifference.empty())
        {
            return false;
        }
        Rect firstRect = first.BoundingRect;
        Rect secondRect = second.BoundingRect;
        int cameraScale = is4KCamera ? 2 : 1;
        int padding = 4 * cameraScale;
        int left = Math.Max(0, Math.Min(firstRect.x, secondRect.x) - padding);
        int top = Math.Max(0, Math.Min(firstRect.y, secondRect.y) - padding);
        int right = Math.Min(rawDifference.cols(),
            Math.Max(firstRect.x + firstRect.width, secondRect.x + secondRect.width) + padding);
        int bottom = Math.Min(rawDifference.rows(),
            Math.Max(firstRect.y + firstRect.height, secondRect.y + secondRect.height) + padding);
        if (right <= left || bottom <= top)
        {
            return false;
        }

        Rect rect = new Rect(left, top, right - left, bottom - top);
        Mat rawCrop = rawDifference.submat(rect);
        Mat decisionRoi = GetShootingAreaRoiMask(rawDifference.size(), rect);
        // The noise level is the masked difference percentile at 0.5 inside the shooting-area ROI
        // of the crop.
        double backgroundPercentile = GetMaskedDifferencePercentile(rawCrop, decisionRoi, 0.5);
        // The threshold sits 2 above background, but never below 4 and never above
        // OperatingWhiteAbsoluteTolerance. A background of 1 gives 4, and a background of 6 gives
        // 8 unless the tolerance is lower.
        double threshold = Math.Min(OperatingWhiteAbsoluteTolerance,
            Math.Max(4.0, backgroundPercentile + 2.0));

        Mat changed = new Mat();
        // Subtracting 0.5 with THRESH_BINARY keeps integer pixels greater than or equal to the
        // threshold.
        Imgproc.threshold(rawCrop, changed, threshold - 0.5, 255.0, Imgproc.THRESH_BINARY);
        int supportKernelSize = is4KCamera ? 5 : 3;
        Mat supportKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT,
            new Size(supportKernelSize, supportKernelSize));
        // Closing and then dilating joins small gaps, so the two edges of one object fall into one
        // external blob.
        Imgproc.morphologyEx(changed, changed, Imgproc.MORPH_CLOSE, supportKernel);
        Imgproc.dilate(changed, changed, supportKernel);

        // The masks hold the candidates' outlines, 3 or 5 pixels thick, shifted into crop
        // coordinates. They are not filled regions, so the 8 percent minimum below counts outline
        // pixels.
        Mat firstMask = Mat.zeros(rawCrop.size(), CvType.CV_8UC1);
        Mat secondMask = Mat.zeros(rawCrop.size(), CvType.CV_8UC1);
        List<MatOfPoint> firstContours = OffsetCandidateContours(first, -left, -top);
        List<MatOfPoint> secondContours = OffsetCandidateContours(second, -left, -top);
        int contourThickness = is4KCamera ? 5 : 3;
        Imgproc.drawContours(firstMask, firstContours, -1, new Scalar(255.0), contourThickness);
        Imgproc.drawContours(secondMask, secondContours, -1, new Scalar(255.0), contourThickness);

        Mat joint = changed.clone();
        List<MatOfPoint> jointContours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        Imgproc.findContours(joint, jointContours, hierarchy, Imgproc.RETR_EXTERNAL,
            Imgproc.CHAIN_APPROX_SIMPLE);
        Mat overlap = Mat.zeros(rawCrop.size(), CvType.CV_8UC1);
        Mat firstOverlap = new Mat();
        Mat secondOverlap = new Mat();
        double minimumFirstPixels = Math.Max(3.0, Core.countNonZero(firstMask) * 0.08);
        double minimumSecondPixels = Math.Max(3.0, Core.countNonZero(secondMask) * 0.08);
        bool supported = false;
        // Each blob is filled on its own into the reused overlap buffer. The loop stops at the
        // first blob that covers at least 8 percent (at least 3 pixels) of each outline.
        foreach (MatOfPoint jointContour in jointContours)
        {
            overlap.setTo(new Scalar(0.0));
            Mat jointMask = overlap;
            List<MatOfPoint> singleContour = new List<MatOfPoint> { jointContour };
            Imgproc.drawContours(jointMask, singleContour, -1, new Scalar(255.0), Core.FILLED);
            Core.bitwise_and(overlap, firstMask, firstOverlap);
            Core.bitwise_and(overlap, secondMask, secondOverlap);
            if (Core.countNonZero(firstOverlap) >= minimumFirstPixels
                && Core.countNonZero(secondOverlap) >= minimumSecondPixels)
            {
                supported = true;
                break;
            }
        }

        // All OpenCV buffers, including the shifted contours, are released explicitly before
        // returning.
        foreach (MatOfPoint contour in firstContours)
        {
            contour.release();
        }
        foreach (MatOfPoint contour in secondContours)
        {
            contour.release();
        }
        foreach (MatOfPoint contour in jointContours)
        {
            contour.release();
        }
        rawCrop.release();
        decisionRoi.release();
        changed.release();
        supportKernel.release();
        firstMask.release();
        secondMask.release();
        joint.release();
        hierarchy.release();
        overlap.release();
        firstOverlap.release();
        secondOverlap.release();
        return supported;
    }

    /// <summary>
    /// Returns new shifted copies of every source contour. The caller owns them and must release
    /// each one.
    /// </summary>
    private static List<MatOfPoint> OffsetCandidateContours(ArrowCandidate candidate, int offsetX, int offsetY)
    {
        List<MatOfPoint> output = new List<MatOfPoint>();
        foreach (MatOfPoint contour in candidate.SourceContours)
        {
            output.Add(OffsetContour(contour, offsetX, offsetY));
        }
        return output;
    }

    /// <summary>
    /// Searches a corridor around a lone long edge for a fuller contour of the same object. Canny
    /// edges inside thresholded difference support are bridged by closing and analysed again as a
    /// fresh pass. A single complete candidate is preferred. Only when none qualifies is the best
    /// compatible partner merged into originalSingleEdge. The caller owns both full-size output
    /// mats, which are allocated even when the method returns false after they were created.
    /// </summary>
    private bool TryRepairLongProjectileEdgePair(Mat rawDifference,
        Mat primaryProjectionEdges, ArrowCandidate originalSingleEdge,
        int contourMergeDistance, int oldArrowMinDistance, int borderWidth,
        int contourMinArea, out ArrowDetectionPassResult repairedPass,
        out Mat localRepairEdges, out Mat localRepairBridgePixels, out Rect searchRect,
        out string repairDetails)
    {
        repairedPass = new ArrowDetectionPassResult();
        localRepairEdges = rawDifference == null || rawDifference.empty()
            ? null : Mat.zeros(rawDifference.size(), CvType.CV_8UC1);
        localRepairBridgePixels = rawDifference == null || rawDifference.empty()
            ? null : Mat.zeros(rawDifference.size(), CvType.CV_8UC1);
        searchRect = new Rect();
        // Default details text, kept when the primary length cannot be measured.
        repairDetails = "Laenge nicht bestimmbar";
        ProjectileEdgeGeometry primaryGeometry;
        if (localRepairEdges == null
            || !TryGetProjectileEdgeGeometry(originalSingleEdge, out primaryGeometry))
        {
            return false;
        }

        double cameraScale = is4KCamera ? 2.0 : 1.0;
        // With contourMergeDistance 5, the inner term is max(20, min(length *
        // OperatingWhiteRelativeTolerance, 40)), so it lies between 20 and 40. It is then rounded
        // up and raised to at least the scaled absolute tolerance.
        int repairThreshold = Math.Max((int)Math.Ceiling(Math.Max(contourMergeDistance * 4.0,
            Math.Min(primaryGeometry.Length * OperatingWhiteRelativeTolerance,
                contourMergeDistance * 8.0))),
            (int)(OperatingWhiteAbsoluteTolerance * cameraScale));
        double originalProjection;
        double originalMinimum;
        double originalMaximum;
        double originalPerpendicular;
        Point originalImpact;
        ProjectCandidateOntoAxis(originalSingleEdge, primaryGeometry.AxisX,
            primaryGeometry.AxisY, out originalMinimum, out originalMaximum,
            out originalPerpendicular, out originalImpact);
        originalProjection = originalPerpendicular;
        // forwardX and forwardY are the primary axis rotated by 90 degrees. Multiplied by the mean
        // perpendicular offset, they place the search segment on the edge's own sideways line.
        double forwardX = -primaryGeometry.AxisY;
        double forwardY = primaryGeometry.AxisX;
        // The segment reaches past each end of the edge by the threshold or half the length. With
        // length 200 and threshold 30, that is 100 pixels on each side.
        double forwardLength = Math.Max((double)repairThreshold, primaryGeometry.Length * 0.5);
        double lateralHalfWidth = Math.Max((double)repairThreshold,
            Math.Max(primaryGeometry.Thickness * 2.5,
                OperatingWhiteAbsoluteTolerance * cameraScale));
        // The half width is capped at 64 pixels (128 on 4K). A thick edge therefore cannot widen
        // the search without limit.
        lateralHalfWidth = Math.Min(lateralHalfWidth, 64.0 * cameraScale);
        double forwardStart = originalMinimum - forwardLength;
        double forwardEnd = originalMaximum + forwardLength;
        Point search0 = new Point(primaryGeometry.AxisX * forwardStart + forwardX * originalProjection,
            primaryGeometry.AxisY * forwardStart + forwardY * originalProjection);
        Point search1 = new Point(primaryGeometry.AxisX * forwardEnd + forwardX * originalProjection,
            primaryGeometry.AxisY * forwardEnd + forwardY * originalProjection);
        // searchRect is the bounding box of the segment, grown by the half width and clamped to
        // the image.
        int left = Math.Max(0, (int)Math.Floor(Math.Min(search0.x, search1.x) - lateralHalfWidth));
        int top = Math.Max(0, (int)Math.Floor(Math.Min(search0.y, search1.y) - lateralHalfWidth));
        int right = Math.Min(rawDifference.cols(),
            (int)Math.Ceiling(Math.Max(search0.x, search1.x) + lateralHalfWidth));
        int bottom = Math.Min(rawDifference.rows(),
            (int)Math.Ceiling(Math.Max(search0.y, search1.y) + lateralHalfWidth));
        if (right <= left || bottom <= top)
        {
            return false;
        }

        searchRect = new Rect(left, top, right - left, bottom - top);
        Mat localCorridorMask = Mat.zeros(rawDifference.size(), CvType.CV_8UC1);
        // The corridor is drawn as one thick line, at least 3 pixels wide, so it follows the edge
        // direction even when that direction is diagonal. Its thickness is twice the half width,
        // rounded up.
        Imgproc.line(localCorridorMask, search0, search1, new Scalar(255.0),
            Math.Max(3, (int)Math.Ceiling(lateralHalfWidth * 2.0)), Imgproc.LINE_8);
        ApplyProjectionAreaMask(localCorridorMask, borderWidth);
        Mat maskCrop = localCorridorMask.submat(searchRect);
        Mat rawCrop = rawDifference.submat(searchRect);
        Mat supportMask = maskCrop.clone();
        // The background level is taken over the corridor only. supportThreshold follows the same
        // 4..tolerance rule as CandidatesShareDifferenceSupport.
        double backgroundPercentile = GetMaskedDifferencePercentile(rawCrop, supportMask, 0.5);
        double supportThreshold = Math.Min(OperatingWhiteAbsoluteTolerance,
            Math.Max(4.0, backgroundPercentile + 2.0));
        Mat supportRaw = new Mat();
        Imgproc.threshold(rawCrop, supportRaw, supportThreshold - 0.5, 255.0, Imgproc.THRESH_BINARY);
        int supportKernelSize = is4KCamera ? 5 : 3;
        Mat supportKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT,
            new Size(supportKernelSize, supportKernelSize));
        Imgproc.morphologyEx(supportRaw, supportRaw, Imgproc.MORPH_CLOSE, supportKernel);
        Imgproc.dilate(supportRaw, supportRaw, supportKernel);
        Core.bitwise_and(supportRaw, maskCrop, supportRaw);

        // Despite its name, this mat holds Canny edges of the raw difference crop. Primary edges
        // of matching size are added to them next.
        Mat sobel = new Mat();
        Imgproc.Canny(rawCrop, sobel, ImpactSecondaryCannyThresholdA,
            ImpactSecondaryCannyThresholdB, CannyApertureSize, CannyUseL2Gradient);
        if (primaryProjectionEdges != null && !primaryProjectionEdges.empty()
            && primaryProjectionEdges.rows() == rawDifference.rows()
            && primaryProjectionEdges.cols() == rawDifference.cols())
        {
            Mat primaryCrop = primaryProjectionEdges.submat(searchRect);
            Core.bitwise_or(sobel, primaryCrop, sobel);
            primaryCrop.release();
        }
        Core.bitwise_and(sobel, supportRaw, sobel);
        Core.bitwise_and(sobel, maskCrop, sobel);
        // Keeps the edges from before bridging. Pixels that appear only after closing can then be
        // told apart as bridge pixels.
        Mat rawCleanedSobel = sobel.clone();
        Mat bridged = new Mat();
        Imgproc.morphologyEx(sobel, bridged, Imgproc.MORPH_CLOSE, supportKernel);
        Core.bitwise_and(bridged, supportRaw, bridged);
        Core.bitwise_and(bridged, maskCrop, bridged);
        // The inverted raw edges mask out the original edges, so bridgePixels keeps only pixels
        // that closing added inside the support and the corridor.
        Mat bridgeWasNotRaw = new Mat();
        Core.bitwise_not(rawCleanedSobel, bridgeWasNotRaw);
        Mat bridgePixels = new Mat();
        Core.bitwise_and(bridged, bridgeWasNotRaw, bridgePixels);
        Core.bitwise_or(sobel, bridgePixels, sobel);

        // The crop results are written back into the full-size outputs at searchRect. Everything
        // outside the rect stays zero.
        Mat repairCrop = localRepairEdges.submat(searchRect);
        sobel.copyTo(repairCrop);
        Mat bridgeCrop = localRepairBridgePixels.submat(searchRect);
        bridgePixels.copyTo(bridgeCrop);

        ApplyProjectionAreaMask(localRepairEdges, borderWidth);
        ApplyProjectionAreaMask(localRepairBridgePixels, borderWidth);
        // Old-arrow exclusion is applied to a copy only. The returned repair edges and bridge
        // pixels stay unmasked.
        Mat fusedMask = localRepairEdges.clone();
        ApplyOldArrowExclusionMask(fusedMask, false);

        // The area floor is lowered for the rescan. A contourMinArea of 30 gives 10, and 15 gives
        // 7.
        int fibreGlassContourMinArea = Math.Max(7, contourMinArea / 3);
        repairedPass = AnalyzeArrowCandidateEdges(fusedMask,
            contourMergeDistance, oldArrowMinDistance, borderWidth,
            fibreGlassContourMinArea, true, false, false, null, rawDifference, true);

        ArrowCandidate repairedCandidate = null;
        double repairedScore = double.MinValue;
        // First choice: a single candidate that contains the original edge and extends or thickens
        // it, chosen by highest completeness score.
        foreach (ArrowCandidate candidate in repairedPass.Candidates)
        {
            double score;
            if (!candidate.IsCandidate
                || !TryDescribeFullerLocalProjectileRepair(originalSingleEdge, candidate,
                    rawDifference, out score)
                || score <= repairedScore)
            {
                continue;
            }
            repairedCandidate = candidate;
            repairedScore = score;
        }

        ArrowCandidate repairPartner = null;
        Point repairImpactCenter = null;
        double repairScore = double.MinValue;
        // The partner search runs only when no fuller candidate was found. The two outcomes never
        // mix.
        if (repairedCandidate == null)
        {
            foreach (ArrowCandidate candidate in repairedPass.Candidates)
            {
                double score;
                Point impact;
                if (!candidate.IsCandidate
                    || !TryDescribeLocalProjectileRepair(originalSingleEdge, candidate,
                        rawDifference, contourMergeDistance, out score, out impact)
                    || score <= repairScore)
                {
                    continue;
                }
                repairScore = score;
                repairPartner = candidate;
                repairImpactCenter = impact;
            }
        }

        if (repairedCandidate != null)
        {
            // The adopted candidate recalculates its orientation before it is selected.
            repairedCandidate.RecalculateProvisionalOrientation();
            repairedPass.SelectedCandidate = repairedCandidate;
            ProjectileEdgeGeometry repairedGeometry;
            TryGetProjectileEdgeGeometry(repairedCandidate, out repairedGeometry);
            repairDetails = $"Laenge alt/neu={primaryGeometry.Length:0}/{repairedGeometry.Length:0}px";
            Debug.Log($"Arrow local secondary Canny adopted complete supported projectile contour: primary={originalSingleEdge.Area:0} repaired={repairedCandidate.Area:0} completenessScore={repairedScore:0.0} bridgePixels={Core.countNonZero(localRepairBridgePixels)}");
        }
        else if (repairPartner != null)
        {
            // The partner's points are merged into the original edge itself. The caller's
            // candidate is therefore changed, and it also becomes the selected one.
            originalSingleEdge.MergeProjectileEdgePair(repairPartner, repairImpactCenter);
            repairedPass.SelectedCandidate = originalSingleEdge;
            ProjectileEdgeGeometry repairedGeometry;
            TryGetProjectileEdgeGeometry(originalSingleEdge, out repairedGeometry);
            repairDetails = $"Laenge alt/neu={primaryGeometry.Length:0}/{repairedGeometry.Length:0}px";
            Debug.Log($"Arrow local secondary Canny adopted fuller projectile contour: primary={originalSingleEdge.Area - repairPartner.Area:0} repair={repairPartner.Area:0} combined={originalSingleEdge.Area:0} repairScore={repairScore:0.0}");
        }
        else
        {
            repairedPass.SelectedCandidate = null;
            repairDetails = $"Laenge alt={primaryGeometry.Length:0}px";
        }

        maskCrop.release();
        localCorridorMask.release();
        rawCrop.release();
        supportMask.release();
        supportRaw.release();
        supportKernel.release();
        bridgePixels.release();
        sobel.release();
        rawCleanedSobel.release();
        bridged.release();
        bridgeWasNotRaw.release();
        bridgeCrop.release();
        repairCrop.release();
        fusedMask.release();
        // True when either a fuller candidate or a partner was adopted.
        // repairedPass.SelectedCandidate is null otherwise.
        return repairedCandidate != null || repairPartner != null;
    }

    /// <summary>
    /// Tests whether repairedCandidate is a more complete version of primary, and scores how much
    /// more complete it is. It must have difference support, an angle within the V limit and a hull
    /// that contains most primary points. It must cover the primary's span along the primary axis
    /// and not be too thick. It must also be paired, extended, lower, or noticeably larger and
    /// thicker.
    /// </summary>
    private bool TryDescribeFullerLocalProjectileRepair(ArrowCandidate primary,
        ArrowCandidate repairedCandidate, Mat rawDifference, out double completenessScore)
    {
        completenessScore = double.MinValue;
        ProjectileEdgeGeometry primaryGeometry;
        ProjectileEdgeGeometry repairedGeometry;
        if (primary == null || repairedCandidate == null
            || !TryGetProjectileEdgeGeometry(primary, out primaryGeometry)
            || !TryGetProjectileEdgeGeometry(repairedCandidate, out repairedGeometry)
            || !HasCandidateDifferenceSupport(repairedCandidate, rawDifference))
        {
            return false;
        }

        double cameraScale = is4KCamera ? 2.0 : 1.0;
        double angle = UndirectedAngleDifference(GetCandidatePrincipalAngle(primary),
            GetCandidatePrincipalAngle(repairedCandidate));
        if (angle > ProjectileEdgePairMaximumVAngle)
        {
            return false;
        }
        int originalContained = 0;
        List<Point> originalPoints = primary.GetAllPoints();
        foreach (Point point in originalPoints)
        {
            // pointPolygonTest without distance returns a positive value inside, 0 on the edge and
            // a negative value outside. Points on the hull boundary count as contained.
            if (Imgproc.pointPolygonTest(repairedCandidate.Hull, point, false) >= 0.0)
            {
                originalContained++;
            }
        }
        // With 90 of 100 primary points inside the hull, coverage is 0.9. That value is compared
        // with ProjectileEdgePairMinimumParallelOverlap.
        double originalCoverage = originalContained / Math.Max(1.0, originalPoints.Count);
        if (originalCoverage < ProjectileEdgePairMinimumParallelOverlap)
        {
            return false;
        }

        double originalMin, originalMax, originalMean;
        Point originalImpact;
        ProjectCandidateOntoAxis(primary, primaryGeometry.AxisX, primaryGeometry.AxisY,
            out originalMin, out originalMax, out originalMean, out originalImpact);
        double repairedMin, repairedMax, repairedMean;
        Point repairedImpact;
        ProjectCandidateOntoAxis(repairedCandidate, primaryGeometry.AxisX, primaryGeometry.AxisY,
            out repairedMin, out repairedMax, out repairedMean, out repairedImpact);
        double originalSpan = Math.Max(1.0, originalMax - originalMin);
        double repairedSpan = Math.Max(1.0, repairedMax - repairedMin);
        // For a span of 200 and no 4K, the tolerance is max(3, 8) = 8. The repaired span must then
        // reach 192, begin no later than 8 after the original start and end no earlier than 8
        // before the original end.
        double extensionTolerance = Math.Max(3.0 * cameraScale, originalSpan * 0.04);
        if (repairedSpan < originalSpan * 0.96
            || repairedMin > originalMin + extensionTolerance
            || repairedMax < originalMax - extensionTolerance
            || repairedCandidate.BottommostPointWorldSpace.y < primary.BottommostPointWorldSpace.y - 2.0 * cameraScale)
        {
            return false;
        }
        double maximumRepairThickness = Math.Max(48.0 * cameraScale, primaryGeometry.Length * 0.28);
        if (repairedGeometry.Thickness > maximumRepairThickness)
        {
            return false;
        }

        double areaGrowth = repairedCandidate.Area / Math.Max(1.0, primary.Area);
        double spanGrowth = Math.Max(0.0, repairedSpan / originalSpan - 1.0);
        double bottomGrowth = Math.Max(0.0, repairedCandidate.BottommostPointWorldSpace.y - primary.BottommostPointWorldSpace.y);
        double thicknessGrowth = repairedGeometry.Thickness / Math.Max(1.0, primaryGeometry.Thickness);
        bool pairRepair = repairedCandidate.HasProjectileEdgePair;
        // Any one of these counts as a gain: being an edge pair, growing the span by 3 percent,
        // moving the bottom down by 2 scaled pixels, or growing by 3 percent in area together with
        // 10 percent in thickness.
        bool extendedOrUnderfitted = spanGrowth >= 0.03
            || bottomGrowth >= 2.0 * cameraScale;
        bool strongerSupport = areaGrowth >= 1.03 && thicknessGrowth >= 1.1;
        if (!pairRepair && !extendedOrUnderfitted && !strongerSupport)
        {
            return false;
        }

        // Example: coverage 0.95, span growth 0.1, bottom growth 4, area growth 1.2 and angle 2
        // give 95 + 8 + 8 + 24 - 0.5 = 134.5. Span growth, bottom growth and area growth are each
        // capped before weighting.
        completenessScore = originalCoverage * 100.0
            + Math.Min(1.0, spanGrowth) * 80.0
            + Math.Min(20.0 * cameraScale, bottomGrowth) * 2.0
            + Math.Min(2.0, areaGrowth) * 20.0
            - angle * 0.25;
        return true;
    }
}
