/*
 * Decides whether separately detected Canny arrow candidates belong to one object, and builds a
 * filled surface from Canny edges. BuildClosedCannySurface closes short gaps, with help from
 * CloseRecognitionBoundaryCuts near the edge of a recognition area, and then fills the connected
 * edge graph. TryJoinCannyObjects checks a pair of candidates against new-object evidence and a
 * distance limit, then picks one kind of connection: pixel gap, aligned, collision joint, small
 * observed gap, or compact plate through TryJoinCompactPlateParts. It rejects the join when
 * another new candidate competes for the same end, and otherwise merges the second candidate into
 * the first. ShouldUseCannyCompletion separately decides whether a completed candidate should
 * replace a primary one. Both join paths clear the shared per-candidate evidence maps after a
 * merge, and the geometry timing is added to a shared counter.
 */
using UnityEngine;
using System;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.CoreModule;
using System.Collections.Generic;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    bool ShouldUseCannyCompletion(
        ArrowCandidate primary,
        ArrowCandidate completed,
        Mat target,
        Rect bounds,
        int bodyId,
        int minimumArea,
        out int completedPixels)
    {
        // The boundary count is written to the out parameter before any rejection, so callers get
        // it even when false is returned. Fewer than 6 pixels, a null completion, or a completion
        // that CompareNewObjectPriority does not rank ahead of the primary (a result of zero or
        // more) means no adoption.
        completedPixels = CountCompletedObjectBoundary(completed, target, bounds, bodyId);
        if (completedPixels < 6 ||
            (completed == null) ||
            (primary != null && CompareNewObjectPriority(
                completed, primary, minimumArea) >= 0))
        {
            return false;
        }
        completed.CollectOrientationDebug = WriteDebugImages;

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Orientation is applied before the measured-completion test and the contact checks, which
        // read the orientation results such as HasOrientedImpact and ImpactCenterWorldSpace.
        completed.ApplyObjectExitOrientation(out _);
        bool measured = primary == null ||
            completed.HasMeasuredCompletionComparedWith(primary);
        bool axialEnd = false;
        string reason = "boundary pixels added without a measured shaft/plate completion";
        // primary is non-null here, because a null primary makes measured true. This fallback
        // accepts an unmeasured completion only when the completed end is an oriented impact with
        // no contact circle, both candidates come from the same pre-mask body, and the extension's
        // observed contour reaches past the primary contour along the axis.
        if (!measured && completed.HasOrientedImpact &&
            completed.ContactCircleDiameter <= 0 &&
            primary.PreMaskBodyIds.Contains(bodyId) &&
            completed.PreMaskBodyIds.Contains(bodyId))
        {
            var primaryPoints = new List<Point>();
            var extensionPoints = new List<Point>();
            foreach (var contour in primary.ObservedContours)
                primaryPoints.AddRange(contour.toArray());
            foreach (var contour in completed.ObservedContours)
                extensionPoints.AddRange(contour.toArray());
            measured = HasUncoveredAxialEnd(
                extensionPoints.ToArray(),
                primaryPoints.ToArray(),
                extensionPoints.ToArray(),
                impactDifferenceBodies[bodyId].ProtectionRectangle,
                completed.ImpactCenterWorldSpace);
            axialEnd = measured;
        }
        // A measured completion whose contact moved away from the primary's contact also needs new
        // darkening around that moved contact. Otherwise it is demoted with a different log
        // reason.
        if (measured && primary != null &&
            !HasNewCompletedContact(primary, completed))
        {
            measured = false;
            reason = "displaced contact has no local new-darkening support";
        }
        // Only the orientation and geometry work since the stopwatch started is added to the
        // shared timing total. Early rejections before that point are not counted.
        impactGeometryMilliseconds += stopwatch.Elapsed.TotalMilliseconds;
        if (!measured)
        {
            Debug.Log("Arrow secondary Canny not adopted: " + reason + "; primary exit retained");
            return false;
        }
        if (axialEnd)
            Debug.Log("Arrow secondary Canny adopted: observed thin axial end completed beyond primary contour; local new-darkening support confirmed");
        return true;
    }

    bool HasNewCompletedContact(
        ArrowCandidate primary,
        ArrowCandidate completed)
    {
        // A missing contact on either candidate counts as no support. A contact within max(2, body
        // width) of the primary's contact is not displaced and passes without measuring evidence.
        Point contact = completed.ImpactCenterWorldSpace;
        if (contact == null || primary.ImpactCenterWorldSpace == null)
            return false;
        double bodyWidth = Math.Max(
            primary.BodyWidth,
            completed.BodyWidth);
        if (Distance(contact, primary.ImpactCenterWorldSpace) <=
            Math.Max(2, bodyWidth))
        {
            return true;
        }

        // The evidence window is a single contact pixel grown by max(4, ceil(2 × body width)) and
        // clipped to the ranking frame. For body width 3 the pad is 6, so an interior contact gets
        // a 13×13 window.
        int pad = Math.Max(4, (int)Math.Ceiling(bodyWidth * 2));
        Rect window = PadImageRect(
            new Rect((int)contact.x, (int)contact.y, 1, 1),
            pad,
            impactRankingFrame.cols(),
            impactRankingFrame.rows());
        using (var mask = Mat.zeros(window.size(), CvType.CV_8UC1))
        {
            DrawWorldContours(
                mask,
                completed.SourceContours,
                window,
                -1);
            List<MatOfPoint> contours = FindWorldContours(
                mask,
                window,
                true);
            if (contours.Count == 0)
                return false;
            // A temporary candidate made from the completed contours inside the window is scored.
            // It passes when the score is at least 2 and the added evidence is more than 1.25
            // times the removed evidence, so Added 10 against Removed 8 fails. The temporary
            // candidate owns these contours and its hull, so both are released in the finally
            // block.
            var body = new ArrowCandidate(
                contours,
                contours,
                Core.countNonZero(mask));
            try
            {
                NewObjectEvidence evidence = MeasureNewObjectEvidence(body);
                return evidence.Score >= 2 &&
                    evidence.Added > evidence.Removed * 1.25;
            }
            finally
            {
                body.Hull.release();
                foreach (MatOfPoint contour in contours)
                    contour.release();
            }
        }
    }

    /// <summary>
    /// Counts the nonzero pixels of the primary image that lie on the body or within one pixel of
    /// it. The body is drawn into a window-local mask, grown by the 3×3 dilation, and ANDed with
    /// the same window of the primary image.
    /// </summary>
    static int CountPrimaryCannySupport(MatOfPoint body, Mat primary)
    {
        Rect window = PadImageRect(Imgproc.boundingRect(body), 1,
            primary.cols(), primary.rows());
        using (var bodyMask = Mat.zeros(window.size(), CvType.CV_8UC1))
        using (var primaryPatch = primary.submat(window))
        using (var supportedPixels = new Mat())
        using (var dilationElement = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT, new Size(3, 3)))
        {
            DrawWorldContours(bodyMask, new List<MatOfPoint> { body }, window, -1);
            Imgproc.dilate(bodyMask, bodyMask, dilationElement);
            Core.bitwise_and(primaryPatch, bodyMask, supportedPixels);
            return Core.countNonZero(supportedPixels);
        }
    }

    /// <summary>
    /// Grows a rectangle by pad on every side and clips it to the image's [0,width)×[0,height)
    /// area. For example, (2,3,5,5) with pad 4 in a 10×10 image becomes x=0, y=0, width
    /// min(10,11)−0=10, height min(10,12)−0=10.
    /// </summary>
    static Rect PadImageRect(Rect rect, int pad, int width, int height)
    {
        int x = Math.Max(0, rect.x - pad);
        int y = Math.Max(0, rect.y - pad);
        return new Rect(x, y,
            Math.Min(width, rect.x + rect.width + pad) - x,
            Math.Min(height, rect.y + rect.height + pad) - y);
    }

    /// <summary>
    /// Returns a new Mat that the caller owns. edges, recognitionArea and difference are read-only
    /// inputs, apart from the optional masking of the result. The steps are: morphological closing,
    /// clipping to the recognition area, bridging tiny end-to-end gaps inside each contour, filling
    /// the contours, and clipping again.
    /// </summary>
    static Mat BuildClosedCannySurface(
        Mat edges,
        Mat recognitionArea = null,
        Mat difference = null)
    {
        var solid = new Mat();
        using (var element = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT, new Size(5, 5)))
        {
            // Close short rasterization cuts in the observed Canny edges.
            Imgproc.morphologyEx(edges, solid,
                Imgproc.MORPH_CLOSE, element);
            // The OR makes sure every original edge pixel stays set in the closed surface.
            Core.bitwise_or(solid, edges, solid);
        }
        // Boundary cuts are only closed when a recognition area is given.
        // CloseRecognitionBoundaryCuts also does nothing without a non-empty difference image.
        if (recognitionArea != null)
        {
            Core.bitwise_and(solid, recognitionArea, solid);
            CloseRecognitionBoundaryCuts(solid, recognitionArea, difference);
        }

        var bounds = new Rect(0, 0, edges.cols(), edges.rows());
        List<MatOfPoint> contours = FindWorldContours(solid, bounds, true);
        bool changed = false;
        foreach (MatOfPoint contour in contours)
        {
            // A contour point whose previous and next points are the same pixel is where the
            // traced outline turns back on itself, which is the free end of a one-pixel-wide line.
            Point[] points = contour.toArray();
            var ends = new List<Point>();
            for (int i = 0; i < points.Length; i++)
            {
                Point prev = points[(i + points.Length - 1) %
                    points.Length];
                Point next = points[(i + 1) % points.Length];
                if (prev.x == next.x && prev.y == next.y)
                    ends.Add(points[i]);
            }
            // Only ends of the same contour are paired. Pairs whose Chebyshev span is more than 1
            // and at most 4 get a one-pixel line: ends at (10,10) and (13,11) have span max(3,1)=3
            // and are joined, while neighbouring ends with span 1 are skipped.
            for (int i = 0; i < ends.Count; i++)
                for (int j = i + 1; j < ends.Count; j++)
                {
                    double span = Math.Max(
                        Math.Abs(ends[i].x - ends[j].x),
                        Math.Abs(ends[i].y - ends[j].y));
                    if (span <= 1 || span > 4)
                        continue;
                    Imgproc.line(
                        solid,
                        ends[i],
                        ends[j],
                        new Scalar(255),
                        1,
                        Imgproc.LINE_8);
                    changed = true;
                }
        }
        // New line pixels can connect or change contours, so the contours are found again before
        // filling. Otherwise the fill would use outlines taken from before the bridging.
        if (changed)
        {
            foreach (MatOfPoint contour in contours)
                contour.release();
            contours = FindWorldContours(
                solid,
                bounds,
                true);
        }
        // Filling the connected Canny components preserves the observed
        // graph topology while still supplying the object's body.
        Imgproc.drawContours(solid, contours, -1, new Scalar(255), -1);
        foreach (MatOfPoint contour in contours)
            contour.release();
        // Filling and bridging can draw outside the recognition area, so the result is clipped
        // again.
        if (recognitionArea != null)
            Core.bitwise_and(solid, recognitionArea, solid);
        return solid;
    }

    static void CloseRecognitionBoundaryCuts(
        Mat surface,
        Mat area,
        Mat difference)
    {
        // Without a difference image there is nothing to support a bridge, so the surface is left
        // unchanged.
        if (difference == null || difference.empty())
            return;

        using (var protectedArea = new Mat())
        using (var boundary = new Mat())
        using (var element = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT,
            new Size(5, 5)))
        {
            // Cuts are only closed along the boundary of the recognition
            // area, and only where the difference supports the continuation.
            Imgproc.erode(area, protectedArea, element);
            // The boundary is the recognition area minus its 5×5 erosion, a band about two pixels
            // wide along the area's inner edge. Bridges may only run inside this band.
            Core.subtract(area, protectedArea, boundary);

            var exposed = new Mat();
            Core.bitwise_and(surface, boundary, exposed);
            int exposedCount = Core.countNonZero(exposed);
            exposed.release();
            // If no surface pixel reaches the band there are no cuts to close, and the contour
            // search is skipped.
            if (exposedCount == 0)
                return;

            var components = FindWorldContours(
                surface,
                new Rect(0, 0, surface.cols(), surface.rows()),
                true);
            var points = new List<Point>();
            var components_scale = new List<double>();
            foreach (MatOfPoint component in components)
            {
                // The component's outline is drawn one pixel thick into its own bounding window
                // and ANDed with the band. Each remaining piece is a place where that component
                // touches the area boundary.
                Rect bounds = Imgproc.boundingRect(component);
                using (var componentMask = Mat.zeros(
                    bounds.size(), CvType.CV_8UC1))
                using (var boundaryPatch = boundary.submat(bounds))
                {
                    DrawWorldContours(
                        componentMask,
                        new List<MatOfPoint> { component },
                        bounds,
                        1);
                    Core.bitwise_and(
                        componentMask,
                        boundaryPatch,
                        componentMask);
                    foreach (MatOfPoint cut in FindWorldContours(
                        componentMask, bounds, true))
                    {
                        Point[] cutPoints = cut.toArray();
                        double centerX = 0;
                        double centerY = 0;
                        foreach (Point cutPoint in cutPoints)
                        {
                            centerX += cutPoint.x;
                            centerY += cutPoint.y;
                        }
                        var center = new Point(
                            centerX / cutPoints.Length,
                            centerY / cutPoints.Length);
                        // Each boundary piece is represented by its point nearest to the piece's
                        // centroid. The component's longer bounding side is stored at the same
                        // index, so points and components_scale stay aligned.
                        Point tip = cutPoints[0];
                        foreach (Point cutPoint in cutPoints)
                            if (Distance(cutPoint, center) < Distance(tip, center))
                                tip = cutPoint;
                        points.Add(tip);
                        components_scale.Add(Math.Max(
                            bounds.width, bounds.height));
                        cut.release();
                    }
                }
                component.release();
            }

            // Candidate pairs need a gap greater than 1 and at most max(4, half the smaller
            // component scale). For scales 20 and 12 the limit is max(4, 6) = 6. Two pieces of the
            // same component can also form a pair.
            var pairs = new List<(int From, int To, double Distance)>();
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 1; j < points.Count; j++)
                {
                    double gap = Distance(points[i], points[j]);
                    if (gap <= 1 || gap > Math.Max(
                        4,
                        Math.Min(components_scale[i], components_scale[j]) * 0.5))
                    {
                        continue;
                    }
                    pairs.Add((i, j, gap));
                }
            // Pairs are tried from shortest to longest, and each point is used in at most one
            // bridge. A shorter bridge therefore claims an endpoint before any longer alternative
            // can use it.
            pairs.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            var joined = new HashSet<int>();
            foreach ((int From, int To, double Distance) pair in pairs)
            {
                if (joined.Contains(pair.From) || joined.Contains(pair.To))
                    continue;
                Point from = points[pair.From];
                Point to = points[pair.To];
                // The straight line is sampled at steps+1 points, with steps = max(3, ceil(gap)).
                // Every sample must lie in the boundary band, and at least 80% must have a
                // difference value above 6. For a gap of 5, 6 samples are taken and 5 must be
                // supported, because 4.8 is required.
                int steps = Math.Max(
                    3,
                    (int)Math.Ceiling(pair.Distance));
                int differenceSupport = 0;
                bool observedLine = true;
                for (int step = 0; step <= steps; step++)
                {
                    int x = (int)Math.Round(
                        from.x + (to.x - from.x) * step / steps);
                    int y = (int)Math.Round(
                        from.y + (to.y - from.y) * step / steps);
                    if (boundary.get(y, x)[0] == 0)
                    {
                        observedLine = false;
                        break;
                    }
                    if (difference.get(y, x)[0] > 6)
                        differenceSupport++;
                }
                if (!observedLine || differenceSupport < (steps + 1) * 0.8)
                    continue;

                Imgproc.line(
                    surface,
                    from,
                    to,
                    new Scalar(255),
                    1,
                    Imgproc.LINE_8);
                joined.Add(pair.From);
                joined.Add(pair.To);
            }
        }
    }

    /// <summary>
    /// Tries to merge second into first. On success it returns true and first has absorbed second,
    /// possibly along with one competing shared-tip branch. Every rejection returns false before
    /// any merge. When the collision-joint or alternative checks are reached, first, second and
    /// each IsCandidate alternative must be keys in novelty, or the dictionary indexer throws.
    /// </summary>
    bool TryJoinCannyObjects(
        ArrowCandidate first,
        ArrowCandidate second,
        Mat difference,
        List<ArrowCandidate> candidates,
        Dictionary<ArrowCandidate, int> novelty,
        bool extendCoveredShaft = false)
    {
        ImpactProcessingScope.Check("collision-membership");
        // A covered shaft must not merge two ordinary Canny arrows. At least
        // the union being considered must contain newly darkened/observed
        // geometry, and that proof is checked before any bridge is generated.
        bool firstNew = GetNewObjectEvidenceRank(first) == 0;
        bool secondNew = GetNewObjectEvidenceRank(second) == 0;
        // In normal mode, a candidate that requires local new evidence must itself have rank 0. In
        // covered-shaft mode, at least one of the two must be new, so secondLocalNew below is true
        // exactly when just one of them is new.
        if (!extendCoveredShaft)
        {
            if (first.RequiresLocalNewEvidence && !firstNew ||
                second.RequiresLocalNewEvidence && !secondNew)
                return false;
        }
        else if (!firstNew && !secondNew)
        {
            return false;
        }
        bool secondLocalNew = extendCoveredShaft &&
            (!firstNew || !secondNew);
        Rect firstBounds = first.BoundingRect;
        Rect secondBounds = second.BoundingRect;
        double observedWidth = Math.Max(
            first.BodyWidth,
            second.BodyWidth);
        int largestNeighbourhood = Math.Max(
            Math.Max(firstBounds.width, firstBounds.height),
            Math.Max(secondBounds.width, secondBounds.height));
        // Two Canny pixels from different capture frames may be close in
        // width but not overlap. A direct collision graph can have a longer
        // hidden pitch. Scale the neighbourhood by observed lengths only when
        // the facing boundaries below still identify one plausible gap.
        int hiddenPitchExtent =
            Math.Max(firstBounds.width, firstBounds.height) +
            Math.Max(secondBounds.width, secondBounds.height);
        // The gap limit is at least 4 and at least four times the wider body. In normal mode it is
        // also half the longest bounding side, and in covered-shaft mode the sum of both longest
        // sides. For widths 3 with boxes 40×10 and 20×8, normal mode gives 20 and covered-shaft
        // mode gives 60.
        double maximumEndGap = Math.Max(
            4,
            Math.Max(observedWidth * 4, extendCoveredShaft
                ? hiddenPitchExtent
                : largestNeighbourhood * 0.5));
        // A cheap bounding-box test runs before the point search: boxes separated by more than the
        // gap limit on either axis are rejected.
        if (firstBounds.x > secondBounds.x + secondBounds.width +
            maximumEndGap ||
            secondBounds.x > firstBounds.x + firstBounds.width +
            maximumEndGap ||
            firstBounds.y > secondBounds.y + secondBounds.height +
            maximumEndGap ||
            secondBounds.y > firstBounds.y + firstBounds.height +
            maximumEndGap)
        {
            return false;
        }

        if (extendCoveredShaft)
        {
            // A secondary occluder may extend a Canny path, but only after the
            // new geometry has local darkening support of its own. Absence of
            // the original difference body or shaft descriptor is not enough.
            NewObjectEvidence localEvidence = GetLocalObjectEvidence(firstNew ? second : first);
            // In covered-shaft mode the candidate that is not new is the one that must show local
            // darkening; when both are new, second is checked. The thresholds match the other
            // evidence tests: score at least 2 and added more than 1.25 times removed.
            if (localEvidence.Score < 2 ||
                localEvidence.Added <= localEvidence.Removed * 1.25)
                return false;
        }
        else if (first.ProtectionRectangle != null ||
            second.ProtectionRectangle != null)
        {
            NewObjectEvidence secondEvidence = GetNewObjectEvidence(
                first.ProtectionRectangle != null ? second : first);
            // When either part has a protection rectangle, the other part must show new-object
            // evidence before the two can join.
            if (secondEvidence.Score < 2 ||
                secondEvidence.Added <= secondEvidence.Removed * 1.25)
                return false;
        }

        List<Point> firstPoints = first.GetAllPoints();
        List<Point> secondPoints = second.GetAllPoints();
        Point firstNearest;
        Point secondNearest;
        double distanceSquared;
        FindClosestCannyEnds(
            firstPoints,
            secondPoints,
            out firstNearest,
            out secondNearest,
            out distanceSquared);
        // FindClosestCannyEnds leaves firstNearest null when either point list is empty. Squared
        // distances are compared so no square root is needed for the rejection.
        if (firstNearest == null || distanceSquared > maximumEndGap * maximumEndGap)
            return false;
        double gap = Math.Sqrt(distanceSquared);
        // A compact plate join performs its own merge and evidence cleanup, so success returns at
        // once. It is only tried when the parts share a pre-mask body.
        if (!extendCoveredShaft &&
            first.PreMaskBodyIds.Overlaps(second.PreMaskBodyIds) &&
            TryJoinCompactPlateParts(first, second, gap))
            return true;
        // The unit direction from the first nearest point to the second is divided by at least
        // 0.01, so coinciding points give a zero vector instead of a division by zero.
        double closestDirectionX = (secondNearest.x - firstNearest.x) /
            Math.Max(0.01, gap);
        double closestDirectionY = (secondNearest.y - firstNearest.y) /
            Math.Max(0.01, gap);
        // Only source contours from the same capture immediately across a
        // no-column pixel gap.
        bool pixelGapJoin = !extendCoveredShaft &&
            gap >= 0.01 &&
            Math.Max(
                Math.Abs(firstNearest.x - secondNearest.x),
                Math.Abs(firstNearest.y - secondNearest.y)) <= 4 &&
            Math.Max(first.BodyWidth, second.BodyWidth) <=
                Math.Min(first.BodyWidth, second.BodyWidth) * 3 + 1 &&
            HasBodyEndingTowards(firstPoints,
                firstNearest, closestDirectionX, closestDirectionY,
                first.BodyWidth) &&
            HasBodyEndingTowards(secondPoints,
                secondNearest, -closestDirectionX, -closestDirectionY,
                second.BodyWidth);

        // The pixel-gap test above requires normal mode, distinct nearest points at most 4 pixels
        // apart on either axis, body widths within 3×+1 of each other (widths 2 and 7 pass, 2 and
        // 8 fail), and both bodies ending towards each other. When it holds, the aligned
        // connection is not tried, and these facing sections stay as the sides.
        ArrowCandidate.LineSegment firstSide = FacingObjectSection(
            firstPoints,
            firstNearest,
            closestDirectionX,
            closestDirectionY,
            first.BodyWidth);
        ArrowCandidate.LineSegment secondSide = FacingObjectSection(
            secondPoints,
            secondNearest,
            -closestDirectionX,
            -closestDirectionY,
            second.BodyWidth);
        bool measuredHoleSection = false;
        bool measuredAlignedContinuation = false;
        ArrowCandidate sharedTipBranch = null;
        if (!pixelGapJoin &&
            !TryGetAlignedCannyConnection(
                first,
                second,
                difference.size(),
                out firstSide,
                out secondSide,
                firstNearest,
                secondNearest,
                !first.PreMaskBodyIds.Overlaps(second.PreMaskBodyIds),
                extendCoveredShaft))
        {
            // When no aligned connection is found, covered-shaft mode gives up. Normal mode tries
            // a collision joint between two candidates with novelty 0, then falls back to a small
            // observed gap.
            if (extendCoveredShaft)
                return false;

            // stripI-3-2 has no unpainted midsection. The difference body
            // touches only Canny's far end, while Canny's continuation touches
            // the occluder. Show both facing edges and join through their
            // masked section instead of adding a synthetic bridge.
            if (novelty[first] == 0 && novelty[second] == 0 &&
                first.TryDescribeCollisionJoint(
                    second, out firstSide, out secondSide))
            {
                // The joint length is the longer of the two described sides. Gaps above 4 must
                // match a known occlusion for that length. The facing sections are then measured
                // again with the joint length as their width.
                double jointDistance = Math.Max(
                    Distance(firstSide.A, firstSide.B),
                    Distance(secondSide.A, secondSide.B));
                if (gap > maximumEndGap ||
                    (gap > 4 && !IsKnownCannyOcclusion(
                        firstNearest,
                        secondNearest,
                        jointDistance,
                        difference.size())))
                {
                    return false;
                }
                firstSide = FacingObjectSection(
                    firstPoints,
                    firstNearest,
                    closestDirectionX,
                    closestDirectionY,
                    jointDistance);
                secondSide = FacingObjectSection(
                    secondPoints,
                    secondNearest,
                    -closestDirectionX,
                    -closestDirectionY,
                    jointDistance);
                measuredHoleSection = true;
            }
            else
            {
                // The small-gap fallback needs a gap of at most 4, local evidence rank 0 on both
                // parts, and an observed-contour gap. On success, TryGetObservedSmallCannyGap
                // replaces the nearest points and sides, and the join is then treated as a
                // pixel-gap join.
                if (gap > 4 ||
                    GetLocalObjectEvidence(first).Rank != 0 ||
                    GetLocalObjectEvidence(second).Rank != 0 ||
                    !TryGetObservedSmallCannyGap(
                        first,
                        second,
                        out firstNearest,
                        out secondNearest,
                        out firstSide,
                        out secondSide))
                {
                    return false;
                }
                gap = Distance(firstNearest, secondNearest);
                pixelGapJoin = true;
            }
        }
        if (!pixelGapJoin)
        {
            // For section-based joins the bridge runs between the centres of the two facing
            // sections rather than between the nearest points.
            firstNearest = CollisionSectionCenter(firstSide);
            secondNearest = CollisionSectionCenter(secondSide);
            foreach (ArrowCandidate alternative in candidates)
            {
                // Only other IsCandidate candidates with novelty 0 can compete for the join.
                if (alternative == first || alternative == second ||
                    !alternative.IsCandidate ||
                    novelty[alternative] != 0)
                {
                    continue;
                }
                bool firstAlternative = HasAlternativeCannyConnection(
                    first,
                    alternative,
                    firstNearest,
                    observedWidth,
                    difference.size(),
                    extendCoveredShaft) &&
                    !first.AreSerialCollisionParts(
                        second,
                        alternative,
                        firstNearest);
                bool secondAlternative = HasAlternativeCannyConnection(
                    second,
                    alternative,
                    secondNearest,
                    observedWidth,
                    difference.size(),
                    extendCoveredShaft) &&
                    !second.AreSerialCollisionParts(
                        first,
                        alternative,
                        secondNearest);
                if (firstAlternative || secondAlternative)
                {
                    // A small reflection/hole may resemble another observed
                    // red outline. If both source difference bodies are new
                    // observed objects, the compatible sides are unambiguous;
                    // the competing neighbour must itself stay unjoined.
                    bool visibleCollisionBranch = sharedTipBranch == null &&
                        (firstNew || secondNew) &&
                        GetLocalObjectEvidence(first).Score >= 2 &&
                        GetLocalObjectEvidence(second).Score >= 2 &&
                        GetLocalObjectEvidence(alternative).Rank == 0 &&
                        ((secondAlternative &&
                            first.HasSharedObservedCollisionTip(
                                alternative, second)) ||
                         (firstAlternative &&
                            second.HasSharedObservedCollisionTip(
                                alternative, first)));
                    // A competing branch is tolerated only when at least one part is new, both
                    // parts have local score at least 2, the alternative has local rank 0, and it
                    // shares an observed collision tip with the pair. Only one branch can be kept
                    // this way: a second competitor fails because sharedTipBranch is already set.
                    if (!visibleCollisionBranch)
                    {
                        Debug.Log(string.Format(
                            "Arrow collision continuation not joined: " +
                            "competing new branches; parts={0:0}/" +
                            "{1:0} alternative={2:0}",
                            first.Area, second.Area, alternative.Area));
                        return false;
                    }
                    sharedTipBranch = alternative;
                }
            }

            gap = Distance(firstNearest, secondNearest);
            // Coinciding section centres are rejected unless the sections came from a measured
            // collision joint.
            if (gap < 0.01 && !measuredHoleSection)
                return false;
            closestDirectionX = (secondNearest.x - firstNearest.x) /
                Math.Max(0.01, gap);
            closestDirectionY = (secondNearest.y - firstNearest.y) /
                Math.Max(0.01, gap);

            // Boundary tangents can diverge in a shaft's dense emission mask.
            // The nearest observed component-end displacement is the measured
            // shaft joint; allow the bridge to leave from any component end.
            firstSide = OrderCollisionSection(
                firstSide,
                closestDirectionX,
                closestDirectionY);
            // The two sections are ordered along opposite directions. This is why the debug
            // bridges below pair A of one section with B of the other.
            secondSide = OrderCollisionSection(
                secondSide,
                -closestDirectionX,
                -closestDirectionY);
            measuredAlignedContinuation = true;
        }

        // Merged candidates have their stored evidence entries removed, because entries measured
        // before the merge no longer describe the combined geometry of first.
        first.MergeChild(second);
        if (sharedTipBranch != null)
        {
            Debug.Log(string.Format(
                "Arrow collision shared tip retained: two measured new " +
                "shafts and a separate observed contact; additionalBranch={0:0}",
                sharedTipBranch.Area));
            first.MergeChild(sharedTipBranch);
            impactObjectEvidence.Remove(sharedTipBranch);
            impactLocalObjectEvidence.Remove(sharedTipBranch);
        }
        impactObjectEvidence.Remove(first);
        impactObjectEvidence.Remove(second);
        impactLocalObjectEvidence.Remove(first);
        impactLocalObjectEvidence.Remove(second);
        // Bridges are recorded only for debug images. The merge itself adds no pixels, as the log
        // message says.
        if (WriteDebugImages)
        {
            if (pixelGapJoin)
            {
                first.AddReconstructedBridge(
                    firstNearest,
                    secondNearest);
            }
            else
            {
                first.AddReconstructedBridge(
                    firstSide.A,
                    secondSide.B);
                first.AddReconstructedBridge(
                    firstSide.B,
                    secondSide.A);
            }
        }
        Debug.Log(string.Format(
            "Arrow Canny parts retained in one object: gap={0:0.0}px kind={1} " +
            "connection={2} coveredExtension={3}; components retained, no " +
            "synthetic bridge pixels",
            gap,
            pixelGapJoin ? "pixel-gap" : "known-occlusion",
            measuredHoleSection ? "measured-shaft-joint" :
                measuredAlignedContinuation ? "measured-shaft-continuation" :
                    "facing-boundaries",
            secondLocalNew));
        return true;
    }

    /// <summary>
    /// Finds an approximate closest pair in two steps. A coarse pass samples each list with a step
    /// of count/128 (1000 points gives a step of 7, about 143 samples). A fine pass then checks
    /// every pair within one step of the best coarse indices, (2×7+1)² = 225 pairs. A closer pair
    /// far from the coarse best can be missed. With an empty list the outputs stay null and
    /// double.MaxValue, and the fine loops do not run.
    /// </summary>
    static void FindClosestCannyEnds(
        List<Point> pointsA,
        List<Point> pointsB,
        out Point nearA,
        out Point nearB,
        out double distanceSquared)
    {
        nearA = nearB = null;
        distanceSquared = double.MaxValue;

        // Comparing every pixel against every other pixel is quadratic.
        // Search a sampled grid first, then search locally at full detail.
        int firstStep = Math.Max(1, pointsA.Count / 128);
        int secondStep = Math.Max(1, pointsB.Count / 128);
        int coarseA = 0, coarseB = 0;

        for (int i = 0; i < pointsA.Count; i += firstStep)
        {
            for (int j = 0; j < pointsB.Count; j += secondStep)
            {
                double dx = pointsA[i].x - pointsB[j].x;
                double dy = pointsA[i].y - pointsB[j].y;
                double squared = dx * dx + dy * dy;
                if (squared < distanceSquared)
                {
                    distanceSquared = squared;
                    nearA = pointsA[i];
                    nearB = pointsB[j];
                    coarseA = i;
                    coarseB = j;
                }
            }
        }

        int firstLow = Math.Max(0, coarseA - firstStep);
        int firstHigh = Math.Min(pointsA.Count - 1, coarseA + firstStep);
        int secondLow = Math.Max(0, coarseB - secondStep);
        int secondHigh = Math.Min(pointsB.Count - 1, coarseB + secondStep);
        for (int i = firstLow; i <= firstHigh; i++)
        {
            for (int j = secondLow; j <= secondHigh; j++)
            {
                double dx = pointsA[i].x - pointsB[j].x;
                double dy = pointsA[i].y - pointsB[j].y;
                double squared = dx * dx + dy * dy;
                if (squared < distanceSquared)
                {
                    distanceSquared = squared;
                    nearA = pointsA[i];
                    nearB = pointsB[j];
                }
            }
        }
    }

    /// <summary>
    /// Works like the pixel-gap test, but uses only the observed contours. The outputs are cleared
    /// first, so every false return leaves null points and default sections.
    /// </summary>
    static bool TryGetObservedSmallCannyGap(
        ArrowCandidate first,
        ArrowCandidate second,
        out Point nearA,
        out Point nearB,
        out ArrowCandidate.LineSegment sideA,
        out ArrowCandidate.LineSegment sideB)
    {
        nearA = nearB = null;
        sideA = sideB = default;
        if (Math.Max(first.BodyWidth, second.BodyWidth) >
            Math.Min(first.BodyWidth, second.BodyWidth) * 3 + 1)
        {
            return false;
        }

        var firstPoints = new List<Point>();
        var secondPoints = new List<Point>();
        foreach (MatOfPoint contour in first.ObservedContours)
            firstPoints.AddRange(contour.toArray());
        foreach (MatOfPoint contour in second.ObservedContours)
            secondPoints.AddRange(contour.toArray());

        double distanceSquared;
        FindClosestCannyEnds(firstPoints, secondPoints,
            out nearA, out nearB, out distanceSquared);
        double gap = Math.Sqrt(distanceSquared);
        if (nearA == null || gap < 0.01 ||
            Math.Max(Math.Abs(nearA.x - nearB.x),
                Math.Abs(nearA.y - nearB.y)) > 4)
        {
            return false;
        }

        double directionX = (nearB.x - nearA.x) / gap;
        double directionY = (nearB.y - nearA.y) / gap;
        if (!HasBodyEndingTowards(firstPoints, nearA,
                directionX, directionY, first.BodyWidth) ||
            !HasBodyEndingTowards(secondPoints, nearB,
                -directionX, -directionY, second.BodyWidth))
        {
            return false;
        }
        sideA = FacingObjectSection(firstPoints, nearA,
            directionX, directionY, first.BodyWidth);
        sideB = FacingObjectSection(secondPoints, nearB,
            -directionX, -directionY, second.BodyWidth);
        return true;
    }

    bool TryJoinCompactPlateParts(
        ArrowCandidate first,
        ArrowCandidate second,
        double gap)
    {
        // The union box of both parts must be at most three times longer than it is wide. The gap
        // must be at most 0.35 of its shorter side: a 30×20 union allows a gap up to 7, so a gap
        // of 8 is rejected.
        Rect firstBounds = first.BoundingRect;
        Rect secondBounds = second.BoundingRect;
        int width = Math.Max(
            firstBounds.x + firstBounds.width,
            secondBounds.x + secondBounds.width) -
            Math.Min(firstBounds.x, secondBounds.x);
        int height = Math.Max(
            firstBounds.y + firstBounds.height,
            secondBounds.y + secondBounds.height) -
            Math.Min(firstBounds.y, secondBounds.y);
        // Catch-light loops and Canny's internal contours may stop apart even
        // when they came from one body/hole interface.
        if (Math.Max(width, height) > Math.Min(width, height) * 3 ||
            gap > Math.Min(width, height) * 0.35)
            return false;

        var sourceContours = new List<MatOfPoint>(first.SourceContours);
        sourceContours.AddRange(second.SourceContours);
        var observedContours = new List<MatOfPoint>(first.ObservedContours);
        observedContours.AddRange(second.ObservedContours);
        var combinedPoints = first.GetAllPoints();
        combinedPoints.AddRange(second.GetAllPoints());
        using (var combinedPointMat =
            new MatOfPoint2f(combinedPoints.ToArray()))
        {
            // The same 3:1 limit is applied to the rotated minimum-area rectangle of all points,
            // which also catches long diagonal unions.
            RotatedRect combined =
                Imgproc.minAreaRect(combinedPointMat);
            if (Math.Max(combined.size.width, combined.size.height) >
                Math.Min(combined.size.width, combined.size.height) * 3)
                return false;
        }

        // The temporary candidate only measures the combined plate. Its contour lists hold the
        // same MatOfPoint objects as first and second, so only its hull is released here, and the
        // contours stay with their owners.
        var candidate = new ArrowCandidate(
            sourceContours,
            observedContours,
            (int)(first.Area + second.Area))
        {
            DifferenceEvidence = matAbsDiff,
            BeforeEvidence = backgroundImage,
            AfterEvidence = impactRankingFrame
        };
        // Keep each remembered difference body keyed by its own id.
        foreach (var entry in first.DifferenceBodyOutlines)
            candidate.DifferenceBodyOutlines[entry.Key] = entry.Value;
        // When both parts remember the same difference body id, the entry from second replaces the
        // one from first.
        foreach (var entry in second.DifferenceBodyOutlines)
            candidate.DifferenceBodyOutlines[entry.Key] = entry.Value;
        try
        {
            // Orientation must succeed and produce a contact circle, and the gap must be at most
            // 0.35 of its diameter: a diameter of 20 allows gaps up to 7.
            if (!candidate.ApplyObjectExitOrientation(out _) ||
                candidate.ContactCircleDiameter <= 0 ||
                gap > candidate.ContactCircleDiameter * 0.35)
                return false;
            // The temporary candidate is not kept. The real merge folds second into first, as in
            // TryJoinCannyObjects.
            first.MergeChild(second);
            impactObjectEvidence.Remove(first);
            impactObjectEvidence.Remove(second);
            impactLocalObjectEvidence.Remove(first);
            impactLocalObjectEvidence.Remove(second);
            Debug.Log(string.Format(
                "Arrow compact plate parts retained: common difference " +
                "body, measured plate diameter={0:0.0}px gap={1:0.0}px; " +
                "original Canny contours retained",
                candidate.ContactCircleDiameter, gap));
            return true;
        }
        finally
        {
            candidate.Hull.release();
        }
    }
}
