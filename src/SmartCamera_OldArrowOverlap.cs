/*
 * Helpers for the arrow-detection pipeline that decide whether a change-image component is a new
 * projectile, a piece of one, or something to drop. They measure how much of a candidate's outline
 * falls on pixels zeroed in the shared old-arrow masks, reject projection stripes and their
 * leftover fragments, pair fragments with larger overlapping candidates, and check a fallback
 * candidate across an impact frame and a later confirmation frame. Shared instance state
 * (oldArrowMask, oldArrowWobbleMask, backgroundImage, impactRankingFrame, is4KCamera) is read but
 * never reassigned here. Pixel sizes and kernels double on a 4K camera, and most temporary OpenCV
 * Mats are released before the methods return.
 */
using System;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;

/// <summary>
/// SmartCamera using OpenCV for image processing
/// </summary>
public partial class SmartCamera : Singleton<SmartCamera>
{
    #region Private Methods

    /// <summary>
    /// Tests whether repairCandidate is a detached piece lying along the same edge as primary and,
    /// if so, scores it and returns an impact centre. Checks run cheapest first: shared difference
    /// support, axis angle, perpendicular offset, axial gap, then convex-hull growth. Any failing
    /// check returns false with repairScore at double.MinValue and impactCenter null.
    /// </summary>
    private bool TryDescribeLocalProjectileRepair(ArrowCandidate primary, ArrowCandidate repairCandidate, Mat rawDifference, int contourMergeDistance, out double repairScore, out Point impactCenter)
    {
        repairScore = double.MinValue;
        impactCenter = null;

        // Both candidates need usable edge geometry and must share support in the raw difference
        // image before any geometry is compared.
        if (!TryGetProjectileEdgeGeometry(primary, out ProjectileEdgeGeometry primaryGeometry)
            || !TryGetProjectileEdgeGeometry(repairCandidate, out ProjectileEdgeGeometry repairGeometry)
            || !CandidatesShareDifferenceSupport(primary, repairCandidate, rawDifference))
        {
            return false;
        }

        // Fixed pixel limits below are doubled on a 4K camera.
        double scale = is4KCamera ? 2.0 : 1.0;
        double angleDifference = UndirectedAngleDifference(GetCandidatePrincipalAngle(primary), GetCandidatePrincipalAngle(repairCandidate));
        // The angle gate applies only when the repair piece is at least a quarter of the primary
        // length; shorter pieces have unreliable axes. With primary length 200, a repair of length
        // 40 skips it, while one of length 60 must lie within ProjectileEdgePairMaximumVAngle.
        if (repairGeometry.Length >= primaryGeometry.Length * 0.25 && angleDifference > ProjectileEdgePairMaximumVAngle)
        {
            return false;
        }

        // The unit axis of the primary edge is the reference frame for every later projection.
        double directionX = primaryGeometry.AxisX;
        double directionY = primaryGeometry.AxisY;
        // Normal to the continuous edge, not perpendicular to the lower arrow direction.
        double normalX = -directionY;
        // Rotating the axis by 90 degrees gives the normal. The offset below is the perpendicular
        // distance between the two mean points.
        double normalY = directionX;
        double normalOffset = Math.Abs(
            (repairGeometry.MeanX - primaryGeometry.MeanX) * normalX
            + (repairGeometry.MeanY - primaryGeometry.MeanY) * normalY);
        // Example: non-4K, contourMergeDistance 4 and primary length 200 give max(30, max(20, 20))
        // = 30 px of allowed sideways offset.
        double edgeTolerance = Math.Max(30.0 * scale, Math.Max(contourMergeDistance * 5.0, primaryGeometry.Length * 0.1));
        if (normalOffset > edgeTolerance)
        {
            return false;
        }

        // Both candidates are projected onto the primary axis; only the min and max projections
        // are used.
        ProjectCandidateOntoAxis(primary, primaryGeometry.AxisX, primaryGeometry.AxisY, out double primaryMinProjection, out double primaryMaxProjection, out _, out _);
        ProjectCandidateOntoAxis(repairCandidate, primaryGeometry.AxisX, primaryGeometry.AxisY, out double repairMinProjection, out double repairMaxProjection, out _, out _);
        // Overlap of the two axial intervals. Primary [0,100] and repair [120,150] give overlap 0,
        // which makes axialGap 120 - 100 = 20.
        double overlapProjection = Math.Max(0.0, Math.Min(primaryMaxProjection, repairMaxProjection) - Math.Max(primaryMinProjection, repairMinProjection));
        // Lengths are clamped to at least 1 so the overlap ratio never divides by zero.
        double repairProjectionLength = Math.Max(1.0, repairMaxProjection - repairMinProjection);
        double lineSupportOverlap = overlapProjection / Math.Max(1.0, Math.Min(primaryGeometry.Length, repairProjectionLength));
        // The gap is measured only when the intervals do not overlap; otherwise it is 0.
        double axialGap = overlapProjection > 0.0
            ? 0.0
            : Math.Max(primaryMinProjection, repairMinProjection) - Math.Min(primaryMaxProjection, repairMaxProjection);
        // Rejection needs both weak overlap and a gap larger than the calibration coverage value
        // or 12% of the primary length. A piece that overlaps well is kept even when far along the
        // axis.
        if (lineSupportOverlap < ImpactWeakMinimumSeedCoverage && axialGap > Math.Max(CalibrationReferenceUsableCoverage * scale, primaryGeometry.Length * 0.12))
        {
            return false;
        }

        // A detached arc/edge below a fragmented impact is legitimate only when
        // the numbered area is wider than its continuous part and the union has
        // already become a small compact blob.
        List<Point> combinedPoints = primary.GetAllPoints();
        // The hull is built over the union of both point sets so the area growth the repair piece
        // adds can be measured.
        combinedPoints.AddRange(repairCandidate.GetAllPoints());
        // The convex hull and its area need at least a few points; smaller unions are rejected
        // before any Mat is allocated.
        if (combinedPoints.Count < 4)
        {
            return false;
        }
        MatOfPoint combinedPointMat = new MatOfPoint();
        combinedPointMat.fromList(combinedPoints);
        MatOfInt combinedHullIndices = new MatOfInt();
        // convexHull with a MatOfInt output returns indices into combinedPoints, which are mapped
        // back to coordinates below.
        Imgproc.convexHull(combinedPointMat, combinedHullIndices);
        List<Point> combinedHullPoints = new List<Point>();
        foreach (int index in combinedHullIndices.toList())
        {
            combinedHullPoints.Add(combinedPoints[index]);
        }
        MatOfPoint combinedHullMat = new MatOfPoint();
        combinedHullMat.fromList(combinedHullPoints);
        double combinedArea = Math.Abs(Imgproc.contourArea(combinedHullMat));
        // A missing or empty primary hull counts as zero area. The ratio below then clamps the
        // divisor to 1.
        double primaryArea = primary.Hull == null || primary.Hull.empty()
            ? 0.0
            : Math.Abs(Imgproc.contourArea(primary.Hull));
        // The min/max projection of every combined point onto the edge normal measures how far the
        // union spreads across the edge.
        double minimumProjection = double.MaxValue;
        double maximumProjection = double.MinValue;
        foreach (Point point in combinedPoints)
        {
            double projection = point.x * normalX + point.y * normalY;
            minimumProjection = Math.Min(minimumProjection, projection);
            maximumProjection = Math.Max(maximumProjection, projection);
        }
        combinedHullMat.release();
        combinedHullIndices.release();
        combinedPointMat.release();
        // Example: union hull area 460 over primary hull area 400 gives 1.15, exactly the minimum
        // accepted below.
        double areaGain = combinedArea / Math.Max(1.0, primaryArea);
        double longitudinalSpan = maximumProjection - minimumProjection;
        // The spread across the edge must stay within 36 px (72 on 4K) or a fraction of the
        // primary length, so the union stays compact rather than elongated.
        double elongatedLimit = Math.Max(36.0 * scale, primaryGeometry.Length * ImpactWeakMinimumSeedCoverage);
        if (areaGain < 1.15 || longitudinalSpan > elongatedLimit)
        {
            return false;
        }

        // The centre comes from the primary axis and is computed only after every check has
        // passed.
        impactCenter = CalculateProjectileEdgePairImpactCenter(primary, repairCandidate, primaryGeometry.AxisX, primaryGeometry.AxisY);
        // Higher is better: area growth (capped at 3x) and axial overlap add up to 150 and 50
        // points, while sideways offset and angle difference subtract. areaGain 1.5, overlap 0.8,
        // offset 10 and angle 0 give 75 + 40 - 2.5 = 112.5.
        repairScore = Math.Min(3.0, areaGain) * 50.0
            + lineSupportOverlap * 50.0
            - normalOffset * 0.25
            - angleDifference * ImpactWeakMinimumSeedCoverage;
        return true;
    }

    /// <summary>
    /// Reports whether at least a quarter of a band around the candidate outline lies on active
    /// pixels of the raw difference image near the candidate.
    /// </summary>
    private bool HasCandidateDifferenceSupport(ArrowCandidate candidate, Mat rawDifference)
    {
        // Null or empty inputs count as no support.
        if (candidate == null || rawDifference == null || rawDifference.empty()) return false;
        Rect bounds = candidate.BoundingRect;
        int scale = is4KCamera ? 2 : 1;
        // The crop is the bounding box grown by 4 px (8 on 4K) and clipped to the image; an empty
        // crop gives false.
        int margin = 4 * scale;
        int left = Math.Max(0, bounds.x - margin);
        int top = Math.Max(0, bounds.y - margin);
        int right = Math.Min(rawDifference.cols(), bounds.x + bounds.width + margin);
        int bottom = Math.Min(rawDifference.rows(), bounds.y + bounds.height + margin);
        if (right <= left || bottom <= top) return false;

        Rect localBounds = new Rect(left, top, right - left, bottom - top);
        Mat localDifference = rawDifference.submat(localBounds);
        Mat localMask = GetShootingAreaRoiMask(rawDifference.size(), localBounds);
        // The median difference inside the shooting-area mask is taken as local background noise.
        double localBackground = GetMaskedDifferencePercentile(localDifference, localMask, 0.50);
        // Threshold is background + 2, at least 4, and never above
        // OperatingWhiteAbsoluteTolerance. A median of 3 gives 5.
        double localThreshold = Math.Min(OperatingWhiteAbsoluteTolerance, Math.Max(4.0, localBackground + 2.0));
        Mat localActive = new Mat();
        // Thresholding at localThreshold - 0.5 keeps integer difference values equal to the
        // threshold; with 5, values 5 and up become 255.
        Imgproc.threshold(localDifference, localActive, localThreshold - 0.5, 255, Imgproc.THRESH_BINARY);
        Mat localDilationKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new Size(is4KCamera ? 5 : 3, is4KCamera ? 5 : 3));
        // Dilating the active pixels lets an outline that sits a pixel or two off the change still
        // count as matched.
        Imgproc.dilate(localActive, localActive, localDilationKernel);

        Mat candidateMask = Mat.zeros(localDifference.size(), CvType.CV_8UC1);
        // Contours are shifted into crop coordinates so they line up with the submat.
        List<MatOfPoint> localContours = OffsetCandidateContours(candidate, -left, -top);
        // The outline is drawn 3 px thick (5 on 4K), giving a band rather than a one-pixel line.
        Imgproc.drawContours(candidateMask, localContours, -1, new Scalar(255), is4KCamera ? 5 : 3);
        Mat matchedBoundary = new Mat();
        Core.bitwise_and(candidateMask, localActive, matchedBoundary);
        // The divisor is clamped to 1 so a candidate that draws no pixels yields zero support
        // instead of dividing by zero.
        int totalBoundary = Math.Max(1, Core.countNonZero(candidateMask));
        double support = (double)Core.countNonZero(matchedBoundary) / totalBoundary;

        foreach (var contour in localContours) contour.release();
        localDifference.release();
        localMask.release();
        localActive.release();
        localDilationKernel.release();
        candidateMask.release();
        matchedBoundary.release();
        return support >= 0.25;
    }

    /// <summary>
    /// Flags candidates that look like projected stripes or the edges of the projection area rather
    /// than a projectile. Bounds come from knownProjectionBounds, else the recognition mask's
    /// bounding rectangle, else the whole image.
    /// </summary>
    private bool IsImpactStripeArtifact(ArrowCandidate candidate, Size imageSize, Rect knownProjectionBounds = null)
    {
        Mat recognition = GetRecognitionAreaMask(imageSize, 0);
        Rect roi = knownProjectionBounds ?? (recognition != null ? GetMaskBoundingRect(recognition, (int)imageSize.width, (int)imageSize.height) : new Rect(0, 0, (int)imageSize.width, (int)imageSize.height));
        Rect rect = candidate.BoundingRect;
        // Edge tolerance is 1.5% of the region size, at least 4 px, used to test whether a thin
        // rect touches a region border.
        double edgeMargin = Math.Max(4.0, roi.width * 0.015);
        double horizontalEdgeMargin = Math.Max(4.0, roi.height * 0.015);
        // A wide, flat rect (at least 30% of the region width, at most 5% of its height) touching
        // the top or bottom edge is a horizontal boundary; the next test is the same rule turned
        // 90 degrees.
        bool horizontalProjectionBoundary = rect.width >= roi.width * 0.30 &&
            rect.height <= roi.height * 0.05 &&
            (Math.Abs(rect.y - roi.y) <= horizontalEdgeMargin
                || Math.Abs(rect.y + rect.height - (roi.y + roi.height)) <= horizontalEdgeMargin);
        bool verticalProjectionBoundary = rect.height >= roi.height * 0.30 &&
            rect.width <= roi.width * 0.05 &&
            (Math.Abs(rect.x - roi.x) <= edgeMargin
                || Math.Abs(rect.x + rect.width - (roi.x + roi.width)) <= edgeMargin);
        // A broad, low band anywhere inside the region counts as a projection rectangle before the
        // angle check.
        bool projectionRectangle = rect.width >= roi.width * 0.15 &&
            rect.height <= roi.height * 0.12;
        bool stripeLike = projectionRectangle || horizontalProjectionBoundary || verticalProjectionBoundary;
        if (!stripeLike) return false;

        double angle = GetCandidatePrincipalAngle(candidate);
        // The principal angle is folded into (-90, 90] so near-horizontal axes are close to 0 on
        // either side.
        if (angle > 90.0) angle -= 180.0;
        // Despite its name this is the width-to-height ratio of the bounding rect.
        double fillRatio = rect.width / Math.Max(1.0, (double)rect.height);
        // Example: in a 1000x800 region, a 300x20 rect at 5 degrees passes (300 >= 150, 20 <= 96,
        // ratio 15 >= 3) and is rejected as a stripe.
        bool impactStripe = projectionRectangle &&
            Math.Abs(angle) <= 28.0 &&
            fillRatio >= 3.0;
        // Border-touching boundary shapes are rejected whatever their angle or ratio.
        impactStripe |= horizontalProjectionBoundary || verticalProjectionBoundary;
        if (impactStripe)
        {
            UnityEngine.Debug.Log($"Arrow change component rejected as projection stripe/boundary: rect={rect.width}x{rect.height} angle={angle:0.0} horizontalBoundary={horizontalProjectionBoundary} verticalBoundary={verticalProjectionBoundary} area={candidate.Area:0}");
        }
        return impactStripe;
    }

    /// <summary>
    /// Returns true when the candidate is a small leftover of a stripe already rejected. It must
    /// lie almost entirely on the parent hull, share its axis and lack a supported body of its own.
    /// The first matching parent ends the search.
    /// </summary>
    private static bool IsResidualOfRejectedImpactStripe(ArrowCandidate candidate, List<ArrowCandidate> rejected, Mat rawDifference)
    {
        foreach (ArrowCandidate parent in rejected)
        {
            // Only parents at least about 3.3 times the candidate's area with a usable hull are
            // considered.
            if (candidate.Area > parent.Area * 0.3 || parent.Hull == null || parent.Hull.empty()) continue;
            // Do not discard unrelated background residues simply because a
            // stripe parent exists. The fragment must still touch/share the same
            // removed contour closely and must not have an independent body.
            if (UndirectedAngleDifference(GetCandidatePrincipalAngle(candidate), GetCandidatePrincipalAngle(parent)) > 10.0) continue;

            List<Point> points = candidate.GetAllPoints();
            int sharedSamples = 0;
            // Up to 32 outline points, evenly spaced, are tested. With 100 points the indices are
            // 0, 3, 6, … 96.
            int sampleCount = Math.Min(32, points.Count);
            for (int sample = 0; sample < sampleCount; sample++)
            {
                Point point = points[sample * points.Count / sampleCount];
                // With measureDist true the test returns signed distance, so -2 or more means
                // inside or within 2 px outside the parent hull.
                if (Imgproc.pointPolygonTest(parent.Hull, point, true) >= -2.0) sharedSamples++;
            }
            // At least 80% of the sampled points must fall on the parent; an empty point list
            // skips the parent.
            if (sampleCount == 0 || sharedSamples < sampleCount * 0.8) continue;
            // A candidate with a supported body of its own is kept even when it lies on a stripe.
            if (candidate.HasSupportedBoundedBody(rawDifference)) continue;

            UnityEngine.Debug.Log($"Arrow residual of rejected stripe discarded: area={candidate.Area:0} parentArea={parent.Area:0} sharedSamples={sharedSamples}/{sampleCount}");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Judges whether two direct-difference candidates lie along one line. The line between their
    /// box centres must follow either candidate's axis within 35 degrees. Their own axes must agree
    /// within 30 degrees unless the smaller piece is a fragment.
    /// </summary>
    private static bool AreDirectAbsDiffCandidatesDirectionallyAligned(ArrowCandidate first, ArrowCandidate second)
    {
        Rect firstBounds = first.BoundingRect;
        Rect secondBounds = second.BoundingRect;
        Point firstCenter = new Point(firstBounds.x + firstBounds.width * 0.5, firstBounds.y + firstBounds.height * 0.5);
        Point secondCenter = new Point(secondBounds.x + secondBounds.width * 0.5, secondBounds.y + secondBounds.height * 0.5);
        double centerAngle = Math.Atan2(secondCenter.y - firstCenter.y, secondCenter.x - firstCenter.x) * 180.0 / Math.PI;
        // Atan2 gives (-180, 180]; adding 180 to negatives folds the centre direction into the
        // same undirected range as principal angles.
        if (centerAngle < 0.0) centerAngle += 180.0;

        double firstAngle = GetCandidatePrincipalAngle(first);
        double secondAngle = GetCandidatePrincipalAngle(second);
        double lineDifference = UndirectedAngleDifference(firstAngle, secondAngle);
        double centerDifference = Math.Min(UndirectedAngleDifference(centerAngle, firstAngle), UndirectedAngleDifference(centerAngle, secondAngle));
        double smallerArea = Math.Min(first.Area, second.Area);
        double largerArea = Math.Max(first.Area, second.Area);
        // The smaller piece is a fragment when it is at most 30 px or 20% of the larger. Areas 40
        // and 500 give a limit of 100, so the 40 px piece's own axis may disagree.
        bool partialImpactFragment = smallerArea <= Math.Max(30.0, largerArea * 0.20);
        return centerDifference <= 35.0 && (lineDifference <= 30.0 || partialImpactFragment);
    }

    /// <summary>
    /// Angle between two undirected line directions, always in [0, 90]. Example: 170 and 10 give
    /// 160, then min(160, 20) = 20.
    /// </summary>
    private static double UndirectedAngleDifference(double first, double second)
    {
        double difference = Math.Abs(first - second) % 180.0;
        return Math.Min(difference, 180.0 - difference);
    }

    /// <summary>
    /// Counts how the one-pixel outline of a candidate falls on the old-arrow masks. Pixels where a
    /// mask is zero are treated as old arrow. Null inputs or a crop outside the image return
    /// default metrics.
    /// </summary>
    private OldArrowOverlapMetrics MeasureOldArrowOverlap(ArrowCandidate candidate)
    {
        OldArrowOverlapMetrics result = new OldArrowOverlapMetrics();
        if (candidate == null || oldArrowMask == null || oldArrowMask.empty()) return result;

        Rect bounds = candidate.BoundingRect;
        // A 1 px margin around the bounding box keeps the drawn outline inside the crop.
        int left = Math.Max(0, bounds.x - 1);
        int top = Math.Max(0, bounds.y - 1);
        int right = Math.Min(oldArrowMask.cols(), bounds.x + bounds.width + 1);
        int bottom = Math.Min(oldArrowMask.rows(), bounds.y + bounds.height + 1);
        if (right <= left || bottom <= top) return result;

        Rect localBounds = new Rect(left, top, right - left, bottom - top);
        Mat candidateMask = Mat.zeros(new Size(localBounds.width, localBounds.height), CvType.CV_8UC1);
        List<MatOfPoint> localContours = OffsetCandidateContours(candidate, -left, -top);
        // The outline is drawn 1 px thick, not filled, so CandidatePixels counts outline pixels
        // only.
        Imgproc.drawContours(candidateMask, localContours, -1, new Scalar(255), 1);
        result.CandidatePixels = Core.countNonZero(candidateMask);

        Mat oldSubmat = oldArrowMask.submat(localBounds);
        Mat oldInverse = new Mat();
        Mat exact = new Mat();
        Core.bitwise_not(oldSubmat, oldInverse);
        // Outline pixels where the old-arrow mask is zero are the exact overlap.
        Core.bitwise_and(candidateMask, oldInverse, exact);
        result.ExactOverlapPixels = Core.countNonZero(exact);

        // The wobble mask is used only when present and the same size as the old-arrow mask;
        // otherwise the exact mask is used for both measures.
        Mat wobbleGuard = oldArrowWobbleMask != null && !oldArrowWobbleMask.empty()
            && oldArrowWobbleMask.rows() == oldArrowMask.rows()
            && oldArrowWobbleMask.cols() == oldArrowMask.cols()
                ? oldArrowWobbleMask
                : oldArrowMask;
        Mat wobbleSubmat = wobbleGuard.submat(localBounds);
        Mat wobbleInverse = new Mat();
        Mat wobbleOverlap = new Mat();
        Mat outsideGuard = new Mat();
        Core.bitwise_not(wobbleSubmat, wobbleInverse);
        // Outline pixels are split by the guard: zero guard pixels count as wobble overlap,
        // non-zero ones as outside the guard.
        Core.bitwise_and(candidateMask, wobbleInverse, wobbleOverlap);
        Core.bitwise_and(candidateMask, wobbleSubmat, outsideGuard);
        result.WobbleOverlapPixels = Core.countNonZero(wobbleOverlap);
        result.OutsideWobblePixels = Core.countNonZero(outsideGuard);

        foreach (var contour in localContours) contour.release();
        candidateMask.release();
        oldSubmat.release();
        oldInverse.release();
        exact.release();
        wobbleSubmat.release();
        wobbleInverse.release();
        wobbleOverlap.release();
        outsideGuard.release();
        return result;
    }

    /// <summary>
    /// Decides whether a candidate adds enough outline outside the old-arrow wobble guard to count
    /// as new. An empty outline is never new; one with no wobble overlap always is.
    /// </summary>
    private bool HasMeaningfulNewAreaOutsideOldArrowGuard(ArrowCandidate candidate, int contourMinArea, out OldArrowOverlapMetrics metrics)
    {
        metrics = MeasureOldArrowOverlap(candidate);
        if (metrics.CandidatePixels == 0) return false;
        if (metrics.WobbleOverlapPixels == 0) return true;
        // Required count is 4 px (8 on 4K) in small-arrow mode, otherwise max(12 or 24,
        // contourMinArea / 8). contourMinArea 200 on a non-4K camera needs 25 px.
        int requiredNewPixels = Singleton<GlobalSettings>.Instance.SmallArrowMode
            ? (is4KCamera ? 8 : 4)
            : Math.Max(is4KCamera ? 24 : 12, contourMinArea / 8);
        // Both an absolute count and a 40% fraction must be met, so a long outline cannot pass on
        // a sliver of new pixels.
        return metrics.OutsideWobblePixels >= requiredNewPixels && metrics.OutsideWobbleFraction >= 0.40;
    }

    /// <summary>
    /// Classifies contact with old arrows as 0 (none), 1 (touches but has new area) or 2 (mostly
    /// old).
    /// </summary>
    private int GetOldArrowContactClass(ArrowCandidate candidate, int contourMinArea)
    {
        // When a ranking frame exists, new-object evidence decides: a non-zero rank gives 2, any
        // old fraction above 1% gives 1.
        if (impactRankingFrame != null)
        {
            var old = GetNewObjectEvidence(candidate);
            if (old.Rank != 0) return 2; if (old.OldFraction > .01) return 1; return 0;
        }
        bool hasNewArea = HasMeaningfulNewAreaOutsideOldArrowGuard(candidate, contourMinArea, out OldArrowOverlapMetrics metrics);
        // Without any wobble overlap the candidate has no contact, whatever the new-area check
        // returned.
        if (metrics.WobbleOverlapPixels == 0) return 0;
        return hasNewArea ? 1 : 2;
    }

    /// <summary>
    /// Finds the largest contact candidate that contains most of the independent candidate's points
    /// and shares its axis within 20 degrees. Returns null when none qualifies.
    /// </summary>
    private ArrowCandidate FindMatchingOldContactExtension(ArrowCandidate independentCandidate, List<ArrowCandidate> contactCandidates)
    {
        ArrowCandidate bestMatch = null;
        List<Point> independentPoints = independentCandidate.GetAllPoints();
        double independentAngle = GetCandidatePrincipalAngle(independentCandidate);
        foreach (var contactCandidate in contactCandidates)
        {
            // Only real candidates at least 15% larger than the independent one can be extensions
            // of it.
            if (!contactCandidate.IsCandidate || contactCandidate.Area < independentCandidate.Area * 1.15) continue;
            int insidePoints = 0;
            foreach (var point in independentPoints)
            {
                // With measureDist false the test returns +1 inside, 0 on the edge and -1 outside,
                // so edge points count as inside.
                if (Imgproc.pointPolygonTest(contactCandidate.Hull, point, false) >= 0) insidePoints++;
            }
            // The inside fraction is compared against OperatingWhiteBackgroundPercentile.
            if (insidePoints / Math.Max(1.0, independentPoints.Count) < OperatingWhiteBackgroundPercentile) continue;

            double contactAngle = GetCandidatePrincipalAngle(contactCandidate);
            double axisDifference = Math.Abs(independentAngle - contactAngle);
            // Folding the raw difference into [0, 90] treats opposite directions as the same axis.
            axisDifference = Math.Min(axisDifference, 180.0 - axisDifference);
            if (axisDifference > 20.0) continue;
            if (bestMatch == null || contactCandidate.Area > bestMatch.Area) bestMatch = contactCandidate;
        }
        return bestMatch;
    }

    /// <summary>
    /// Same search as for old-contact extensions but over direct-difference candidates, needing 55%
    /// of the fragment's points inside and axes within 28 degrees; the largest match wins.
    /// </summary>
    private static ArrowCandidate FindMatchingDirectAbsDiffExtension(ArrowCandidate visibleFragment, List<ArrowCandidate> directCandidates)
    {
        ArrowCandidate bestMatch = null;
        List<Point> fragmentPoints = visibleFragment.GetAllPoints();
        double visibleAngle = GetCandidatePrincipalAngle(visibleFragment);
        foreach (var directCandidate in directCandidates)
        {
            if (!directCandidate.IsCandidate || directCandidate.Area < visibleFragment.Area * 1.15) continue;

            int insidePoints = 0;
            foreach (var point in fragmentPoints)
            {
                if (Imgproc.pointPolygonTest(directCandidate.Hull, point, false) >= 0) insidePoints++;
            }
            if (insidePoints / Math.Max(1.0, fragmentPoints.Count) < 0.55) continue;

            double extensionAngle = GetCandidatePrincipalAngle(directCandidate);
            if (UndirectedAngleDifference(visibleAngle, extensionAngle) > 28.0) continue;
            if (bestMatch == null || directCandidate.Area > bestMatch.Area) bestMatch = directCandidate;
        }
        return bestMatch;
    }

    /// <summary>
    /// Returns the principal long-axis direction for a generated object in degrees.
    /// This intentionally does not use the candidate bounding-rectangle angle.
    /// </summary>
    private static double GetCandidatePrincipalAngle(ArrowCandidate candidate)
    {
        // Fewer than two points have no defined axis, so 0 is returned.
        List<Point> points = candidate.GetAllPoints();
        if (points.Count < 2) return 0;
        double centroidX = 0;
        double centroidY = 0;
        foreach (var point in points)
        {
            centroidX += point.x;
            centroidY += point.y;
        }
        centroidX /= points.Count;
        centroidY /= points.Count;

        // These are the second central moments of the point set; the principal axis is their
        // dominant eigenvector.
        double sumXX = 0;
        double sumXY = 0;
        double sumYY = 0;
        foreach (var point in points)
        {
            double dx = point.x - centroidX;
            double dy = point.y - centroidY;
            sumXX += dx * dx;
            sumXY += dx * dy;
            sumYY += dy * dy;
        }

        // Half the atan2 of the moment terms gives the axis angle. Points along x = y have sumXX =
        // sumYY and sumXY > 0, so atan2 gives 90 and the angle is 45.
        double angle = 0.5 * Math.Atan2(2.0 * sumXY, sumXX - sumYY) * 180.0 / Math.PI;
        // Result lies in [0, 180) in image coordinates.
        return angle < 0 ? angle + 180.0 : angle;
    }

    /// <summary>
    /// Zeroes image pixels wherever the chosen guard mask is zero, in place. The image must match
    /// the mask's size and type for the per-element AND.
    /// </summary>
    private void ApplyOldArrowExclusionMask(Mat image, bool expandedForIndependentCandidate)
    {
        if (oldArrowMask == null || oldArrowMask.empty()) return;
        // The wider wobble mask is used only for independent-candidate passes and only when it
        // matches the old-arrow mask's size.
        Mat guard = expandedForIndependentCandidate
            && oldArrowWobbleMask != null && !oldArrowWobbleMask.empty()
            && oldArrowWobbleMask.rows() == oldArrowMask.rows()
            && oldArrowWobbleMask.cols() == oldArrowMask.cols()
                ? oldArrowWobbleMask
                : oldArrowMask;
        Core.bitwise_and(image, guard, image);
    }

    /// <summary>
    /// Accepts a fallback candidate only after passing, in order, area, fill, stripe, ambiguity and
    /// two-frame persistence checks. The first failure sets rejectReason and returns false.
    /// </summary>
    private bool IsFallbackCandidateCredible(Mat impactFrame, Mat confirmationFrame, ArrowDetectionPassResult passResult, ArrowCandidate selectedCandidate, int contourMinArea, out string rejectReason)
    {
        rejectReason = "";
        Rect rect = selectedCandidate.BoundingRect;
        // Needs 25% more than the usual minimum area; small-arrow mode adds a floor of 10.
        // contourMinArea 40 gives 50.
        double minimumArea = Singleton<GlobalSettings>.Instance.SmallArrowMode ? Math.Max(10.0, contourMinArea * 1.25) : contourMinArea * 1.25;
        if (selectedCandidate.Area < minimumArea)
        {
            rejectReason = $"area {selectedCandidate.Area:0} below fallback minimum {minimumArea:0}";
            return false;
        }
        if (selectedCandidate.FillRatio < 0.005)
        {
            rejectReason = $"fragmented fill ratio {selectedCandidate.FillRatio:0.000}";
            return false;
        }
        Mat fallbackRecognition = GetRecognitionAreaMask(impactFrame.size(), 0);
        Rect fallbackBounds = fallbackRecognition != null
            ? GetMaskBoundingRect(fallbackRecognition, impactFrame.width(), impactFrame.height())
            : new Rect(0, 0, impactFrame.width(), impactFrame.height());
        // Wide, flat fallbacks (at least 22% of the recognition width and no taller than max(12, a
        // fraction of its height)) are treated as stripes.
        if (rect.width >= fallbackBounds.width * 0.22 && rect.height <= Math.Max(12.0, fallbackBounds.height * ImpactWeakMaximumWholeComponentPercent))
        {
            rejectReason = $"long stripe-like fallback {rect.width}x{rect.height}";
            return false;
        }

        ArrowCandidate independentFallback = null;
        // Only the first other real candidate in list order is compared, not the largest.
        foreach (var candidate in passResult.Candidates)
        {
            if (!candidate.IsCandidate || candidate == selectedCandidate) continue;
            independentFallback = candidate;
            break;
        }
        // The selected candidate must be at least 30% larger than that rival, or the choice is
        // ambiguous.
        if (independentFallback != null && selectedCandidate.Area < independentFallback.Area * 1.3)
        {
            rejectReason = $"ambiguous fallback area {selectedCandidate.Area:0} vs {independentFallback.Area:0}";
            return false;
        }
        if (confirmationFrame == null || confirmationFrame.empty())
        {
            rejectReason = "no confirmation frame";
            return false;
        }

        Mat mask = Mat.zeros(impactFrame.size(), CvType.CV_8UC1);
        // The candidate hull is filled into a mask and clipped to the projection area; the
        // persistence measures below are taken only inside it.
        MatOfPoint convex = new MatOfPoint(); convex.fromList(selectedCandidate.Hull.toList());
        Imgproc.fillConvexPoly(mask, convex, new Scalar(255));
        ApplyProjectionAreaMask(mask, 0);
        Mat impactDiff = new Mat(); Mat confirmationDiff = new Mat();
        Core.absdiff(backgroundImage, impactFrame, impactDiff);
        Core.absdiff(backgroundImage, confirmationFrame, confirmationDiff);
        double impactMean = Core.mean(impactDiff, mask).val[0];
        double confirmationMean = Core.mean(confirmationDiff, mask).val[0];
        // The confirmation frame must keep 35% of the impact change, at least 3. An impact mean of
        // 20 requires 7.
        double requiredConfirmation = Math.Max(3.0, impactMean * 0.35);

        Mat impactActive = new Mat(); Mat confirmationActive = new Mat();
        BuildLocalNormalizedDiffMask(impactFrame, impactActive, 0, false);
        BuildLocalNormalizedDiffMask(confirmationFrame, confirmationActive, 0, false);
        Core.bitwise_and(impactActive, mask, impactActive);
        Core.bitwise_and(confirmationActive, mask, confirmationActive);
        int dilationSize = is4KCamera ? 11 : 7;
        Mat dilationKernel = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(dilationSize, dilationSize));
        Mat impactDilated = new Mat(); Mat confirmationDilated = new Mat();
        Imgproc.dilate(impactActive, impactDilated, dilationKernel);
        Imgproc.dilate(confirmationActive, confirmationDilated, dilationKernel);
        Mat persistentImpact = new Mat(); Mat newConfirmation = new Mat();
        // Active pixels of each frame are matched against the other frame's dilated mask, so small
        // shifts still count as persistent.
        Core.bitwise_and(impactActive, confirmationDilated, persistentImpact);
        Core.bitwise_and(confirmationActive, impactDilated, newConfirmation);
        int impactArea = Core.countNonZero(impactActive); int confirmationArea = Core.countNonZero(confirmationActive);
        double normalizedImpactOverlap = impactArea > 0 ? (double)Core.countNonZero(persistentImpact) / impactArea : 0.0;
        double normalizedConfirmationOverlap = confirmationArea > 0 ? (double)Core.countNonZero(newConfirmation) / confirmationArea : 0.0;
        // The weaker of the two directions is used, so the shape must neither vanish nor grow into
        // new pixels.
        double normalizedOverlap = Math.Min(normalizedImpactOverlap, normalizedConfirmationOverlap);
        double requiredNormalizedOverlap = Singleton<GlobalSettings>.Instance.SmallArrowMode ? 0.30 : ImpactElongatedMaximumSpanPercent;
        // Masks are released before the final checks because only the scalar results are needed.
        mask.release(); convex.release(); impactDiff.release(); confirmationDiff.release();
        impactActive.release(); confirmationActive.release(); dilationKernel.release();
        impactDilated.release(); confirmationDilated.release(); persistentImpact.release(); newConfirmation.release();
        if (impactMean < 4.0 || confirmationMean < requiredConfirmation)
        {
            rejectReason = $"not persistent impact={impactMean:0.0} confirmation={confirmationMean:0.0} required={requiredConfirmation:0.0}";
            return false;
        }
        if (normalizedOverlap < requiredNormalizedOverlap)
        {
            rejectReason = $"fallback shape moved or disappeared overlap={normalizedOverlap * 100.0:0.0}% required={requiredNormalizedOverlap * 100.0:0.0}%";
            return false;
        }
        UnityEngine.Debug.Log($"Arrow detection fallback confirmed: area={selectedCandidate.Area:0} fill={selectedCandidate.FillRatio:0.000} impact={impactMean:0.0} confirmation={confirmationMean:0.0} overlap={normalizedOverlap * 100.0:0.0}%");
        return true;
    }

    /// <summary>
    /// Writes into the caller-owned outputMask a binary mask of local detail present in impactFrame
    /// but not in backgroundImage.
    /// </summary>
    private void BuildLocalNormalizedDiffMask(Mat impactFrame, Mat outputMask, int borderWidth, bool saveDebugImages = true)
    {
        int blurSize = is4KCamera ? 61 : 41;
        // The odd-size check keeps the Gaussian kernel valid if the sizes above change.
        if (blurSize % 2 == 0) blurSize += 1;
        Size kernelSize = new Size(blurSize, blurSize);
        Mat impactBackground = new Mat();
        Mat localBackground = new Mat();
        Mat impactDiff = new Mat();
        Mat localDiff = new Mat();
        Mat normalizedDiff = new Mat();

        Imgproc.GaussianBlur(impactFrame, impactBackground, kernelSize, 0);
        Imgproc.GaussianBlur(backgroundImage, localBackground, kernelSize, 0);
        // Subtracting each image's heavy blur leaves its local high-frequency detail, independent
        // of slow lighting changes.
        Core.absdiff(impactFrame, impactBackground, impactDiff);
        Core.absdiff(backgroundImage, localBackground, localDiff);
        Core.subtract(impactDiff, localDiff, normalizedDiff);
        if (saveDebugImages) SaveImage("1b-local_normalized_diff", true, normalizedDiff);

        // The subtraction above removes scene background texture.
        double threshold = Singleton<GlobalSettings>.Instance.SmallArrowMode ? 4.0 : 8.0;
        // Threshold is 4 in small-arrow mode, otherwise 8.
        Imgproc.threshold(normalizedDiff, outputMask, threshold, 255, Imgproc.THRESH_BINARY);
        Mat normalizedDenoiseKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new Size(3, 3));
        // A 3x3 close joins pixels split by one-pixel gaps before the projection-area mask is
        // applied.
        Imgproc.morphologyEx(outputMask, outputMask, Imgproc.MORPH_CLOSE, normalizedDenoiseKernel);
        if (saveDebugImages) SaveImage("2f-local_normalized_mask", true, outputMask);
        ApplyProjectionAreaMask(outputMask, borderWidth);
        if (saveDebugImages)
        {
            SaveImage("2g-local_normalized_projection_area", true, outputMask);
            SaveImage("4f-local_normalized_filter", true, outputMask);
        }

        impactBackground.release();
        localBackground.release();
        impactDiff.release();
        localDiff.release();
        normalizedDiff.release();
        normalizedDenoiseKernel.release();
    }
    #endregion
}
