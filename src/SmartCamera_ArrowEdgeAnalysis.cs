/*
 * Detects and ranks arrow candidates from an edge image, and supplies the geometry and pixel tests
 * that decide whether two candidates are one object split by an occluded gap.
 * AnalyzeArrowCandidateEdges turns external contours into candidates and merges small fragments
 * into larger hosts. It then drops border, stripe, residual and undersized candidates and sorts
 * the rest so the first valid one is selected. Ranking uses new-object evidence that
 * MeasureNewObjectEvidence computes from backgroundImage against impactRankingFrame, cached per
 * candidate in impactObjectEvidence and impactLocalObjectEvidence. The connection helpers combine
 * ArrowCandidate continuation sections with IsKnownCannyOcclusion, which checks whether the
 * straight gap between two points runs over dark or non-old-arrow background.
 */
using UnityEngine;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using System;
using System.Collections.Generic;
using System.Linq;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Accepts a connection only when the candidates' bounding rects are within maximumGap of each
    /// other and a continuation section pair is found whose centers are close enough. The pair must
    /// also either fall within occlusionWidth when occlusion is not required, or cross background
    /// that IsKnownCannyOcclusion accepts. The whole-candidate continuation is tried first, then a
    /// local one around nearFirst and nearSecond; on false the out sections may still hold the last
    /// attempt's values.
    /// </summary>
    private bool TryGetAlignedCannyConnection(
        ArrowCandidate first,
        ArrowCandidate second,
        Size imageSize,
        out ArrowCandidate.LineSegment firstSection,
        out ArrowCandidate.LineSegment secondSection,
        Point nearFirst = null,
        Point nearSecond = null,
        bool requireOcclusion = true,
        bool extendCoveredShaft = false)
    {
        firstSection = secondSection = default;
        Rect a = first.BoundingRect;
        Rect b = second.BoundingRect;
        double width = Math.Max(first.BodyWidth, second.BodyWidth);
        int smallerDimension = Math.Max(Math.Max(a.width, a.height), Math.Max(b.width, b.height));
        // smallerDimension is the longest side of either rect. Example: body widths 2 and 1 with
        // rects 40x10 and 30x8 give width 2, smallerDimension 40 and occlusionWidth max(4, 8, 6) =
        // 8.
        double occlusionWidth = Math.Max(4.0, Math.Max(width * 4.0, smallerDimension * 0.15));
        int combinedLength = Math.Max(a.width, a.height) + Math.Max(b.width, b.height);
        // With the example rects, combinedLength is 40 + 30 = 70, so maximumGap is 70 when
        // extendCoveredShaft is set and max(8, 20) = 20 otherwise.
        double maximumGap = Math.Max(occlusionWidth,
            extendCoveredShaft ? combinedLength : smallerDimension * 0.5);
        // Cheap rejection: the rects, each grown by maximumGap on the facing side, must overlap on
        // both axes before any section geometry is computed.
        if (a.x > b.x + b.width + maximumGap || b.x > a.x + a.width + maximumGap ||
            a.y > b.y + b.height + maximumGap || b.y > a.y + a.height + maximumGap)
            return false;

        if (first.TryDescribeCollisionContinuation(second, out firstSection, out secondSection,
                extendCoveredShaft))
        {
            Point firstCenter = CollisionSectionCenter(firstSection);
            Point secondCenter = CollisionSectionCenter(secondSection);
            // The longer collision section is passed as the width to IsKnownCannyOcclusion, so the
            // padding of its sampled background grows with the section length; the local path
            // below passes the body width instead.
            double collisionLength = Math.Max(Distance(firstSection.A, firstSection.B),
                Distance(secondSection.A, secondSection.B));
            bool endsAreConnected = Distance(firstCenter, secondCenter) <= maximumGap;
            if (endsAreConnected && ((!requireOcclusion && Distance(firstCenter, secondCenter) <= occlusionWidth) ||
                    IsKnownCannyOcclusion(firstCenter, secondCenter, collisionLength, imageSize)))
                return true;
        }

        // The local continuation needs both anchor points; when either is null, a failed
        // whole-candidate test means no connection.
        if (nearFirst == null || nearSecond == null ||
            !first.TryDescribeLocalCollisionContinuation(second, nearFirst, nearSecond,
                out firstSection, out secondSection))
            return false;

        Point sectionA = CollisionSectionCenter(firstSection);
        Point sectionB = CollisionSectionCenter(secondSection);
        return Distance(sectionA, sectionB) <= maximumGap &&
               ((!requireOcclusion && Distance(sectionA, sectionB) <= occlusionWidth) ||
                IsKnownCannyOcclusion(sectionA, sectionB, width, imageSize));
    }

    /// <summary>
    /// Uses the contour point of other nearest to end as the local anchor, found by a linear scan
    /// over every point of every observed contour. Occlusion evidence is always required here. The
    /// owner's section must also be centered within max(4, 3 * width) of end, so a connection found
    /// elsewhere on the owner does not count. If other has no contour points, match stays null and
    /// only the whole-candidate path can succeed.
    /// </summary>
    private bool HasAlternativeCannyConnection(
        ArrowCandidate owner,
        ArrowCandidate other,
        Point end,
        double width,
        Size imageSize,
        bool extendCoveredShaft = false)
    {
        Point match = null;
        double distance = double.MaxValue;
        foreach (MatOfPoint contour in other.ObservedContours)
        foreach (Point point in contour.toArray())
        {
            double candidateDistance = Distance(end, point);
            if (candidateDistance < distance)
            {
                distance = candidateDistance;
                match = point;
            }
        }
        return TryGetAlignedCannyConnection(owner, other, imageSize, out ArrowCandidate.LineSegment ownerSection,
                   out ArrowCandidate.LineSegment _, end, match, true, extendCoveredShaft) &&
               Distance(end, CollisionSectionCenter(ownerSection)) <= Math.Max(4.0, width * 3.0);
    }

    private static Point CollisionSectionCenter(ArrowCandidate.LineSegment section)
    {
        return new Point((section.A.x + section.B.x) * 0.5, (section.A.y + section.B.y) * 0.5);
    }

    /// <summary>
    /// Projects both endpoints onto the normal (-dy, dx) of the direction and returns the section
    /// with the smaller projection first. Example: dx = 1, dy = 0 makes the projection equal to y,
    /// so A becomes the endpoint with the smaller y.
    /// </summary>
    private static ArrowCandidate.LineSegment OrderCollisionSection(ArrowCandidate.LineSegment section, double dx,
        double dy)
    {
        double projectionA = -section.A.x * dy + section.A.y * dx;
        double projectionB = -section.B.x * dy + section.B.y * dx;
        return projectionA <= projectionB ? section : new ArrowCandidate.LineSegment(section.B, section.A);
    }

    /// <summary>
    /// Returns false without a background image. Otherwise it rasterises the one-pixel segment
    /// inside a box spanning both points, padded by ceil(3 * width) through PadImageRect with the
    /// given image size. It reports an occlusion when at least half of the segment pixels land on
    /// the fill mask.
    /// </summary>
    private bool IsKnownCannyOcclusion(Point start, Point end, double width, Size imageSize)
    {
        if (backgroundImage == null || backgroundImage.empty())
            return false;
        int left = (int)Math.Floor(Math.Min(start.x, end.x));
        int top = (int)Math.Floor(Math.Min(start.y, end.y));
        Rect area = PadImageRect(new Rect(left, top,
            (int)Math.Ceiling(Math.Max(start.x, end.x)) - left + 1,
            (int)Math.Ceiling(Math.Max(start.y, end.y)) - top + 1), (int)Math.Ceiling(width * 3.0),
            (int)imageSize.width, (int)imageSize.height);
        using (Mat line = Mat.zeros(area.size(), CvType.CV_8UC1))
        using (Mat fill = new Mat())
        using (Mat overlap = new Mat())
        using (Mat background = backgroundImage.submat(area))
        {
            using (Mat shootingAreaMask = GetShootingAreaRoiMask(imageSize, area))
            {
                Imgproc.line(line, new Point(start.x - area.x, start.y - area.y),
                    new Point(end.x - area.x, end.y - area.y), new Scalar(255), 1);
                // The darkness threshold is relative to the mean background inside the
                // shooting-area mask. Example: mean 100, when the 12-level floor dominates, gives
                // 88, and THRESH_BINARY_INV marks every pixel at or below 88 as 255.
                double mean = Core.mean(background, shootingAreaMask).val[0];
                Imgproc.threshold(background, fill, Math.Max(0, mean - Math.Max(12.0, mean *
                    ImpactWeakMaximumWholeComponentPercent)), 255, Imgproc.THRESH_BINARY_INV);
                // Pixels outside the old arrow mask are added to the fill, so when a mask exists
                // the gap also counts as occluded wherever it leaves known old-arrow pixels.
                if (oldArrowMask != null && !oldArrowMask.empty())
                    using (Mat oldArrow = oldArrowMask.submat(area))
                    using (Mat unknown = new Mat())
                    {
                        Core.bitwise_not(oldArrow, unknown);
                        Core.bitwise_or(fill, unknown, fill);
                    }
                Core.bitwise_and(line, fill, overlap);
                // Example: a gap drawn as 20 pixels needs at least 10 of them on the fill mask.
                return Core.countNonZero(overlap) >= Core.countNonZero(line) * 0.5;
            }
        }
    }

    /// <summary>
    /// Looks only at points in a thin band around end, from max(1, width) behind it along (dx, dy)
    /// to 1 ahead, and within 3 * width of it. From these it returns the two points farthest to
    /// either side of the direction. Both ends start at end with zero extent, so a side with no
    /// point strictly on it keeps end as its endpoint. The thresholds are in pixels only when (dx,
    /// dy) has unit length.
    /// </summary>
    private static ArrowCandidate.LineSegment FacingObjectSection(List<Point> points, Point end, double dx,
        double dy, double width)
    {
        Point a = end, b = end;
        double farLeft = 0, farRight = 0;
        foreach (Point point in points)
        {
            double pointDx = point.x - end.x, pointDy = point.y - end.y;
            double along = pointDx * dx + pointDy * dy;
            if (along < -Math.Max(1.0, width) || along > 1.0 ||
                pointDx * pointDx + pointDy * pointDy > width * width * 9.0) continue;
            double side = -pointDx * dy + pointDy * dx;
            if (side < farLeft)
            {
                farLeft = side;
                a = point;
            }
            if (side > farRight)
            {
                farRight = side;
                b = point;
            }
        }
        return new ArrowCandidate.LineSegment(a, b);
    }

    /// <summary>
    /// Tests whether the body near end trails away opposite to (towardX, towardY). At least two
    /// points must lie within tipWidth of end, and some point anywhere in the list must reach at
    /// least max(1, width / 2) behind end. The mean offset of the near points must also point
    /// backwards by at least 0.25, with a sideways part no larger than that backward part plus 1.
    /// </summary>
    private static bool HasBodyEndingTowards(List<Point> points, Point end, double towardX, double towardY,
        double width)
    {
        double tipWidth = Math.Max(4.0, width * 3.0);
        double dragX = 0, dragY = 0, farthest = 0;
        int count = 0;
        foreach (Point point in points)
        {
            double dx = point.x - end.x, dy = point.y - end.y;
            // farthest starts at 0 and only ever decreases, so it records the deepest point behind
            // end along the toward direction and ignores points ahead of it.
            farthest = Math.Min(farthest, dx * towardX + dy * towardY);
            if (dx * dx + dy * dy > tipWidth * tipWidth) continue;
            dragX += dx;
            dragY += dy;
            count++;
        }
        if (count < 2 || -farthest < Math.Max(1.0, width * 0.5)) return false;
        dragX /= count;
        dragY /= count;
        double projection = -(dragX * towardX + dragY * towardY);
        // Example: width 2 gives tipWidth 6; a mean offset of (-2, 0.5) with toward (1, 0) gives
        // projection 2 and sideways 0.5 <= 3, so the test passes.
        return projection >= 0.25 && Math.Abs(-dragX * towardY + dragY * towardX) <= projection + 1.0;
    }
    
    /// <summary>
    /// Shifts each world-space contour by the bounds origin into the target's local coordinates
    /// before drawing; a negative thickness fills the contour as in OpenCV drawContours.
    /// </summary>
    private static void DrawWorldContours(Mat target, List<MatOfPoint> contours, Rect bounds, int thickness)
    {
        foreach (MatOfPoint contour in contours)
        {
            Point[] points = contour.toArray();
            for (int i = 0; i < points.Length; i++)
                points[i] = new Point(points[i].x - bounds.x, points[i].y - bounds.y);
            using (MatOfPoint localContour = new MatOfPoint(points))
                Imgproc.drawContours(target, new List<MatOfPoint> { localContour }, -1, new Scalar(255),
                    thickness);
        }
    }

    /// <summary>
    /// Clones the evidence because findContours may modify its input. The offset adds the bounds
    /// origin back, so the returned contours are in the coordinate frame that bounds is given in;
    /// MeasureNewObjectEvidence passes a zero-origin rect to get local contours.
    /// </summary>
    private static List<MatOfPoint> FindWorldContours(Mat evidence, Rect bounds, bool externalOnly = true)
    {
        List<MatOfPoint> result = new List<MatOfPoint>();
        using (Mat work = evidence.clone())
        using (Mat hierarchy = new Mat())
            Imgproc.findContours(work, result, hierarchy, externalOnly ? Imgproc.RETR_EXTERNAL : Imgproc.RETR_LIST,
                Imgproc.CHAIN_APPROX_NONE, new Point(bounds.x, bounds.y));
        foreach (MatOfPoint contour in result)
            ImpactProcessingScope.Own(contour);
        return result;
    }

    // Produces arrow candidates from a previously derived edge image, merging components that lie
    // within the configured merge distance and discarding those below the minimum area.
    private ArrowDetectionPassResult AnalyzeArrowCandidateEdges(Mat edges, int contourMergeDistance,
        int oldArrowMinDistance, int borderWidth, int contourMinArea, bool isFallbackPass,
        bool allowOldArrowContact, bool requireDirectionalMerge = false, Mat lineEvidence = null,
        Mat rawDifference = null, bool mergeProjectileEdgePairs = false)
    {
        ArrowDetectionPassResult result = new ArrowDetectionPassResult();
        // The prefix only labels the performance-log checkpoints of this pass.
        string pass = isFallbackPass ? "fallback " : "";
        List<MatOfPoint> contours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        // findContours works on a clone so the edge image stays intact for the per-contour pixel
        // counts and the later stripe tests.
        Mat allContoursImage = edges.clone();
        Imgproc.findContours(allContoursImage, contours, hierarchy, Imgproc.RETR_EXTERNAL,
            Imgproc.CHAIN_APPROX_NONE);
        DetectionPerformanceLog.Add(pass + "post contours");

        // Each candidate's pixel count is the number of edge pixels inside its filled outline. The
        // outline is shifted into the bounding rect's local frame so it can be drawn into an
        // ROI-sized mask.
        foreach (MatOfPoint cnt in contours)
        {
            Rect rect = Imgproc.boundingRect(cnt);
            Point[] pts = cnt.toArray();
            for (int i = 0; i < pts.Length; i++)
            {
                pts[i].x -= rect.x;
                pts[i].y -= rect.y;
            }

            using (MatOfPoint localContour = new MatOfPoint(pts))
            using (Mat roiC = edges.submat(rect))
            using (Mat roiMask = Mat.zeros(rect.size(), CvType.CV_8UC1))
            {
                Imgproc.drawContours(roiMask, new List<MatOfPoint>() { localContour },
                    -1, new Scalar(255), -1);
                Core.bitwise_and(roiMask, roiC, roiMask);
                int pixelsInContour = Core.countNonZero(roiMask);
                result.Candidates.Add(new ArrowCandidate(cnt, pixelsInContour));
            }
        }

        allContoursImage.release();
        DetectionPerformanceLog.Add(pass + "post creating candidates");
        // Smaller fragments merge into the larger candidate whose hull lies closest to their
        // bottommost point, within the merge distance.
        result.Candidates.Sort((ArrowCandidate left, ArrowCandidate right) => left.Area.CompareTo(right.Area));
        // The candidates are sorted by ascending area, so each fragment is visited before the
        // larger candidates that may absorb it.
        foreach (ArrowCandidate current in result.Candidates)
        {
            if (!current.IsCandidate) continue;
            current.BottommostPointScreenSpace = transformPointToScreenSpace(current.BottommostPointWorldSpace);
            // A candidate whose bottommost point, mapped to screen space, lies within borderWidth
            // of any screen edge is discarded before it can merge.
            if (current.BottommostPointScreenSpace.x < borderWidth ||
                current.BottommostPointScreenSpace.y < borderWidth ||
                current.BottommostPointScreenSpace.x > screenWidth - borderWidth ||
                current.BottommostPointScreenSpace.y > screenHeight - borderWidth)
            {
                current.Discard();
                continue;
            }

            ArrowCandidate parent = null;
            double bestFit = double.MinValue;
            foreach (ArrowCandidate other in result.Candidates)
            {
                // Only still-active candidates at least as large as the current one can become its
                // parent.
                if (current == other || other.Area < current.Area || !other.IsCandidate) continue;
                // With measureDist true, pointPolygonTest returns a signed distance that is
                // positive inside the hull and negative outside, so a larger value means a better
                // fit.
                double contourDistance = Imgproc.pointPolygonTest(other.Hull,
                    current.BottommostPointWorldSpace, true);
                // Fallback passes halve the merge distance with a floor of 2; for example, 7
                // becomes 3, and the point must then be less than 3 pixels outside the hull.
                int effectiveMergeDistance = isFallbackPass ? Math.Max(2, contourMergeDistance / 2)
                    : contourMergeDistance;
                if (contourDistance <= -effectiveMergeDistance) continue;
                if (requireDirectionalMerge &&
                    !AreDirectAbsDiffCandidatesDirectionallyAligned(current, other)) continue;
                if (contourDistance <= bestFit) continue;
                parent = other;
                bestFit = contourDistance;
            }
            parent?.MergeChild(current);
        }

        // Projectile edge-pair merging runs only when requested and a non-empty raw difference
        // image is supplied.
        if (mergeProjectileEdgePairs && rawDifference != null && !rawDifference.empty())
        {
            int mergedPairs = MergeCompatibleProjectileEdgePairs(result.Candidates, rawDifference,
                contourMergeDistance);
            if (mergedPairs > 0) DetectionPerformanceLog.Add(pass + "post projectile edge-pair merging (" +
                                                             mergedPairs + ")");
        }

        DetectionPerformanceLog.Add(pass + "post merging contours");
        // Stripe artifacts are collected as well as discarded so the next loop can reject their
        // leftover fragments.
        List<ArrowCandidate> rejectedImpactStripes = new List<ArrowCandidate>();
        foreach (ArrowCandidate candidate in result.Candidates)
        {
            if (!candidate.IsCandidate ||
                !IsImpactStripeArtifact(candidate, edges.size(), null)) continue;
            rejectedImpactStripes.Add(candidate);
            candidate.Discard();
        }

        // The minimum area is checked after merging, and only survivors get a provisional
        // orientation.
        foreach (ArrowCandidate candidate in result.Candidates)
        {
            if (!candidate.IsCandidate) continue;
            if (IsResidualOfRejectedImpactStripe(candidate, rejectedImpactStripes, rawDifference))
            {
                candidate.Discard();
                continue;
            }
            if (candidate.Area < contourMinArea)
            {
                candidate.Discard();
                continue;
            }
            candidate.RecalculateProvisionalOrientation();
        }
        DetectionPerformanceLog.Add(pass + "post candidate processing");

        // Old-arrow contact class 2 marks motion of an already known arrow; 0 and 1 are logged
        // below as independent-new and new-at-old-mask.
        Dictionary<ArrowCandidate, int> oldArrowContactClassCache = new Dictionary<ArrowCandidate, int>();
        Dictionary<ArrowCandidate, int> newEvidenceRank =
            new Dictionary<ArrowCandidate, int>();
        foreach (var candidate in result.Candidates)
            if (candidate.IsCandidate)
            {
                ArrowCandidate currentCandidate = candidate;
                oldArrowContactClassCache[currentCandidate] = GetOldArrowContactClass(currentCandidate, contourMinArea);
                if (oldArrowContactClassCache[currentCandidate] == 2)
                {
                    currentCandidate.MarkAlreadyDetected();
                    Debug.Log(string.Format("Arrow old wobble excluded before winner ranking: area={0:0}",
                        currentCandidate.Area));
                }
                // The comparator below indexes newEvidenceRank directly for every active
                // candidate, so candidacy must not change between this loop and the sort.
                if (currentCandidate.IsCandidate)
                    newEvidenceRank[currentCandidate] = GetNewObjectEvidenceRank(currentCandidate);
            }
        // Ordering rule: active candidates come first, then rank 0 before rank 1, then the lower
        // old-contact class, then the larger area; inactive candidates are ordered by area alone.
        result.Candidates.Sort((ArrowCandidate a, ArrowCandidate b) =>
        {
            if (a.IsCandidate != b.IsCandidate)
                return a.IsCandidate ? -1 : 1;
            if (a.IsCandidate && b.IsCandidate)
            {
                int compare0 = newEvidenceRank[a].CompareTo(newEvidenceRank[b]);
                if (compare0 != 0) return compare0;
                int oldA = oldArrowContactClassCache.TryGetValue(a, out int cacheA) ? cacheA : 0;
                int oldB = oldArrowContactClassCache.TryGetValue(b, out int cacheB) ? cacheB : 0;
                if (oldA != oldB) return oldA.CompareTo(oldB);
            }
            return b.Area.CompareTo(a.Area);
        });

        // After the sort the first active candidate is the winner, and the count covers every
        // active candidate.
        foreach (var candidate in result.Candidates)
        {
            if (!candidate.IsCandidate) continue;
            result.ValidCandidateCount++;
            if (result.SelectedCandidate == null)
                result.SelectedCandidate = candidate;
        }

        if (result.SelectedCandidate != null)
        {
            // The class is read from the cache when present and recomputed otherwise.
            int selectedOldClass = oldArrowContactClassCache.TryGetValue(result.SelectedCandidate, out int cacheSelected)
                ? cacheSelected : GetOldArrowContactClass(result.SelectedCandidate, contourMinArea);
            string selectedClass;
            switch (selectedOldClass)
            {
                case 1: selectedClass = "new-at-old-mask"; break;
                case 0: selectedClass = "independent-new"; break;
                default: selectedClass = "old-wobble"; break;
            }
            Debug.Log(string.Format(
                "Arrow candidate pass selected class={0} candidates={1} area={2:0} newDarkening={3} rule=new dark object before mixed old-object motion, then old-mask class, then area",
                selectedClass, result.ValidCandidateCount, result.SelectedCandidate.Area,
                newEvidenceRank.TryGetValue(result.SelectedCandidate, out int selectedRank) && selectedRank == 0));
        }

        hierarchy.release();
        return result;
    }

    /// <summary>
    /// Orders by evidence rank ascending, then by higher score, then by larger area; a negative
    /// result means first has priority.
    /// </summary>
    private int CompareNewObjectPriority(ArrowCandidate first, ArrowCandidate second, int minimumArea)
    {
        NewObjectEvidence firstEvidence = GetNewObjectEvidence(first);
        NewObjectEvidence secondEvidence = GetNewObjectEvidence(second);
        int result = firstEvidence.Rank.CompareTo(secondEvidence.Rank);
        if (result != 0)
            return result;
        result = secondEvidence.Score.CompareTo(firstEvidence.Score);
        return result == 0 ? second.Area.CompareTo(first.Area) : result;
    }

    // Rank 0 marks strong new darkening, 1 anything else.
    private int GetNewObjectEvidenceRank(ArrowCandidate candidate)
    {
        // The evidence behind the rank is cached, so repeated ranking during sorting does not
        // re-measure pixels.
        return GetNewObjectEvidence(candidate).Rank;
    }

    // A compound candidate combines the evidence of its pre-mask bodies and takes their best rank.
    private NewObjectEvidence GetNewObjectEvidence(ArrowCandidate candidate)
    {
        // Results are cached per candidate instance. A candidate needing local evidence is
        // measured through the local cache and stored in both dictionaries.
        if (impactObjectEvidence.TryGetValue(candidate, out NewObjectEvidence cached))
            return cached;
        if (candidate.RequiresLocalNewEvidence)
        {
            NewObjectEvidence localEvidence = GetLocalObjectEvidence(candidate);
            impactObjectEvidence[candidate] = localEvidence;
            return localEvidence;
        }
        if (candidate.PreMaskBodyIds.Count > 0)
        {
            // The combined rank starts at 1 and drops to 0 if any body reaches 0. Counts and
            // intensities add up, Coherent takes the largest body value, and Score adds up only
            // rank 0 bodies.
            NewObjectEvidence combined = new NewObjectEvidence { Rank = 1 };
            double oldPixels = 0;
            foreach (int bodyId in candidate.PreMaskBodyIds)
            {
                ImpactDifferenceBody body = impactDifferenceBodies[bodyId];
                // The evidence candidate is created once per body, with area -1.0, and stored on
                // the body, so its instance stays the same cache key across calls.
                ArrowCandidate bodyCandidate = body.EvidenceCandidate ??
                                             (body.EvidenceCandidate = new ArrowCandidate(body.Contour, -1.0));
                if (!impactObjectEvidence.TryGetValue(bodyCandidate, out NewObjectEvidence bodyEvidence))
                {
                    bodyEvidence = MeasureNewObjectEvidence(bodyCandidate);
                    impactObjectEvidence[bodyCandidate] = bodyEvidence;
                }
                combined.Rank = Math.Min(combined.Rank, bodyEvidence.Rank);
                combined.NewPixels += bodyEvidence.NewPixels;
                combined.Added += bodyEvidence.Added;
                combined.Removed += bodyEvidence.Removed;
                combined.Coherent = Math.Max(combined.Coherent, bodyEvidence.Coherent);
                if (bodyEvidence.Rank == 0) combined.Score += bodyEvidence.Score;
                combined.ObjectPixels += bodyEvidence.ObjectPixels;
                oldPixels += bodyEvidence.OldFraction * bodyEvidence.ObjectPixels;
            }
            // OldFraction is weighted by object pixels, and the Max(1, ...) prevents division by
            // zero. Example: bodies of 100 pixels at 0.2 and 50 pixels at 0.8 give (20 + 40) / 150
            // = 0.4.
            combined.OldFraction = oldPixels / Math.Max(1, combined.ObjectPixels);
            impactObjectEvidence[candidate] = combined;
            return combined;
        }
        NewObjectEvidence evidence = MeasureNewObjectEvidence(candidate);
        impactObjectEvidence[candidate] = evidence;
        return evidence;
    }

    private NewObjectEvidence GetLocalObjectEvidence(ArrowCandidate candidate)
    {
        if (!impactLocalObjectEvidence.TryGetValue(candidate, out NewObjectEvidence evidence))
        {
            evidence = MeasureNewObjectEvidence(candidate);
            impactLocalObjectEvidence[candidate] = evidence;
        }
        return evidence;
    }

    // Few new pixels without clearly more added than removed intensity indicate residual old motion.
    private bool IsUnanchoredOldMotion(ArrowCandidate candidate)
    {
        // The new-pixel threshold matches the one in MeasureNewObjectEvidence. Example: a longer
        // side of 200 gives max(4, 8) = 8 pixels.
        NewObjectEvidence evidence = GetLocalObjectEvidence(candidate);
        double minimumNewPixels = Math.Max(4.0, Math.Max(candidate.BoundingRect.width,
            candidate.BoundingRect.height) * 0.04);
        return evidence.NewPixels < minimumNewPixels && evidence.Added <= evidence.Removed * 1.25;
    }

    // Measures new darkening of the candidate against the ranking frame inside its padded area.
    // Works in object-local coordinates to honor the OpenCV submat constraint.
    private NewObjectEvidence MeasureNewObjectEvidence(ArrowCandidate candidate)
    {
        // Without both the ranking frame and the background image, the evidence stays at rank 1
        // with every measure zero.
        NewObjectEvidence evidence = new NewObjectEvidence { Rank = 1 };
        if (impactRankingFrame == null || impactRankingFrame.empty() || backgroundImage == null ||
            backgroundImage.empty()) return evidence;
        // The padding is at least 3 pixels and otherwise twice the body width rounded up. The
        // candidate's contours are shifted by the padded area's origin and released in the finally
        // block.
        int padding = Math.Max(3, (int)Math.Ceiling(candidate.BodyWidth * 2.0));
        Rect area = PadImageRect(candidate.BoundingRect, padding, backgroundImage.cols(), backgroundImage.rows());
        List<MatOfPoint> localContours = OffsetCandidateContours(candidate, -area.x, -area.y);
        try
        {
            using (Mat current = backgroundImage.submat(area))
            using (Mat previous = impactRankingFrame.submat(area))
            using (Mat blob = Mat.zeros(area.size(), CvType.CV_8UC1))
            using (Mat difference = Mat.zeros(area.size(), CvType.CV_8UC1))
            using (Mat added = new Mat())
            using (Mat removed = new Mat())
            using (Mat oldPixels = new Mat())
            using (Mat newPixels = new Mat())
            using (Mat shootingAreaMask = GetShootingAreaRoiMask(backgroundImage.size(), area))
            {
                Imgproc.drawContours(blob, localContours, -1, new Scalar(255), -1);
                // The measured blob is the filled candidate outline restricted to the
                // shooting-area mask.
                Core.bitwise_and(blob, shootingAreaMask, blob);
                // Where the shooting-area mask cuts through the object, close the cut and refill
                // the measured body before masking it again.
                if (Core.countNonZero(shootingAreaMask) < shootingAreaMask.total())
                    using (Mat rawDifference = new Mat())
                    {
                        // This branch runs only when the mask excludes part of the area. The cut
                        // is closed with help from the raw absolute difference, and the blob's
                        // outer contours are refilled in local coordinates before masking again.
                        Core.absdiff(current, previous, rawDifference);
                        CloseRecognitionBoundaryCuts(blob, shootingAreaMask, rawDifference);
                        List<MatOfPoint> measuredObjects = FindWorldContours(blob,
                            new Rect(0, 0, blob.cols(), blob.rows()));
                        Imgproc.drawContours(blob, measuredObjects, -1, new Scalar(255), -1);
                        foreach (MatOfPoint measuredObject in measuredObjects) measuredObject.release();
                        Core.bitwise_and(blob, shootingAreaMask, blob);
                    }
                // added keeps only where current exceeds previous and removed only where previous
                // exceeds current, because Core.subtract saturates.
                Core.subtract(current, previous, added);
                Core.subtract(previous, current, removed);
                double currentPercentile = GetMaskedDifferencePercentile(current, shootingAreaMask, 0.8);
                double previousPercentile = GetMaskedDifferencePercentile(previous, shootingAreaMask, 0.8);
                // The thresholds make up for a global brightness shift through the difference in
                // the 80th percentiles. Example: current 120 and previous 110 give an added
                // threshold of 16 and a removed threshold of max(6, -4) = 6; THRESH_TOZERO zeroes
                // values at or below them.
                double currentThreshold = Math.Max(6.0, currentPercentile - previousPercentile + 6.0);
                Imgproc.threshold(added, added, currentThreshold, 255, Imgproc.THRESH_TOZERO);
                Imgproc.threshold(removed, removed, Math.Max(6.0, previousPercentile - currentPercentile + 6.0), 255,
                    Imgproc.THRESH_TOZERO);
                // oldPixels marks current pixels above the percentile minus max(12, 12%); for
                // example, a percentile of 120 gives 105.6. This mask is then limited to the old
                // arrow mask, but only when its size matches the background image, and to the
                // blob.
                Imgproc.threshold(current, oldPixels, Math.Max(0,currentPercentile - Math.Max(12.0,currentPercentile * 0.12)), 255, Imgproc.THRESH_BINARY);
                if (oldArrowMask != null && !oldArrowMask.empty() && oldArrowMask.rows() == backgroundImage.rows() &&
                    oldArrowMask.cols() == backgroundImage.cols())
                    using (Mat oldArrow = oldArrowMask.submat(area)) Core.bitwise_and(oldPixels, oldArrow, oldPixels);
                Core.bitwise_and(oldPixels, blob, oldPixels);
                int blobPixels = Core.countNonZero(blob);
                evidence.ObjectPixels = blobPixels;
                // OldFraction is one minus the share of blob pixels left in oldPixels.
                evidence.OldFraction = 1.0 - Core.countNonZero(oldPixels) / Math.Max(1.0, blobPixels);
                Imgproc.threshold(added, newPixels, 0, 255, Imgproc.THRESH_BINARY);
                // A pixel counts as new only if it has any added intensity and also lies in the
                // oldPixels mask.
                Core.bitwise_and(newPixels, oldPixels, newPixels);
                evidence.NewPixels = Core.countNonZero(newPixels);
                // Removed intensity is measured over the candidate's rotated footprint, extended by
                // the padding on each side. Convex polygons are filled rather than rounded rectangles.
                difference.setTo(new Scalar(0));
                // The footprint is the minimum-area rotated rectangle of all candidate points,
                // grown by the padding on each side and moved into local coordinates.
                using (MatOfPoint2f allPoints = new MatOfPoint2f(candidate.GetAllPoints().ToArray()))
                {
                    RotatedRect footprint = Imgproc.minAreaRect(allPoints);
                    footprint.size.width += padding * 2;
                    footprint.size.height += padding * 2;
                    Point[] corners = new Point[4];
                    footprint.points(corners);
                    for (int i = 0; i < corners.Length; i++)
                        corners[i] = new Point(corners[i].x - area.x, corners[i].y - area.y);
                    using (MatOfPoint polygon = new MatOfPoint(corners))
                        Imgproc.fillConvexPoly(difference, polygon, new Scalar(255));
                }
                Core.bitwise_and(difference, shootingAreaMask, difference);
                // A masked mean times the masked pixel count gives the summed intensity: added
                // over the blob, removed over the footprint. An empty mask gives a mean of zero.
                evidence.Added = Core.mean(added, blob).val[0] * evidence.ObjectPixels;
                evidence.Removed = Core.mean(removed, difference).val[0] * Core.countNonZero(difference);
                double coherentPixels = 0;
                // Coherence is the largest new-pixel component, measured as the larger of its area
                // and half its open arc length. Only sizes are used, so the world offset of these
                // contours does not matter; each is released after use.
                List<MatOfPoint> addedContours = FindWorldContours(newPixels,
                    area);
                foreach (MatOfPoint contour in addedContours)
                {
                    using (MatOfPoint2f floatContour = new MatOfPoint2f(contour.toArray()))
                        coherentPixels = Math.Max(coherentPixels,
                            Math.Max(Math.Abs(Imgproc.contourArea(contour)),
                                Imgproc.arcLength(floatContour, false) * 0.5));
                    contour.release();
                }
                // A new darkening must have a coherent component of sufficient size.
                double minimumNewPixels = Math.Max(4.0, Math.Max(candidate.BoundingRect.width,
                    candidate.BoundingRect.height) * 0.04);
                // Score expresses the intensity surplus in units of full-scale pixels. Example:
                // Added 2000 and Removed 1000 pass 2000 > 1250 and give a score of about 3.9, so
                // rank 0 then depends only on the two pixel-count tests.
                evidence.Score = Math.Max(0, evidence.Added - evidence.Removed) / 255.0;
                evidence.Coherent = coherentPixels;
                evidence.Rank = evidence.NewPixels >= minimumNewPixels && coherentPixels >= minimumNewPixels &&
                    evidence.Added > evidence.Removed * 1.25 && evidence.Score >= 2.0 ? 0 : 1;
                return evidence;
            }
        }
        finally
        {
            // The local contour copies are released even when a measurement step throws.
            foreach (MatOfPoint localContour in localContours) localContour.release();
        }
    }
}
