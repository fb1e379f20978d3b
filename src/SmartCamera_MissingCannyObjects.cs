/*
 * Finds one difference body whose outline the primary edge image fails to cover, and adds local
 * secondary Canny edges for it to a copy of that image. FindMissingCannyObject first picks the
 * best new candidate. It then scans impactDifferenceBodies for the highest-scoring body that
 * passes the stripe, ownership, breadth and support checks. Around that body's protection
 * rectangle it runs Canny on the absolute difference of backgroundImage and impactRankingFrame,
 * drops edges whose horizontal strength repeats elsewhere in the same rows, and ORs the rest into
 * a clone of primary. HasMissingCannyShaft and HasUncoveredAxialEnd judge whether an outline lacks
 * primary coverage, and GetSecondaryStripeContext supplies per-row thresholds to both stripe
 * filters.
 */
using System;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Returns null when there is no ranking frame or no qualifying body. Otherwise it returns a
    /// primary clone registered with ImpactProcessingScope.Own and fills completionBounds,
    /// completionTarget and completionBodyId. completionOutlines is filled only when
    /// WriteDebugImages is set.
    /// </summary>
    Mat FindMissingCannyObject(Mat difference, Mat primary, int minimumArea,
        out Rect completionBounds, out Point[][] completionOutlines, List<ArrowCandidate> candidates,
        out Mat completionTarget, out int completionBodyId)
    {
        ImpactProcessingScope.Check("secondary-canny-search");
        // The out values are set before any early return, so callers see null and -1 whenever null
        // is returned.
        completionBounds = null;
        completionOutlines = null;
        completionTarget = null;
        completionBodyId = -1;
        if (impactRankingFrame == null || impactRankingFrame.empty()) return null;
        Mat observationMask = GetRecognitionAreaMask(difference.size());
        Rect oldFrame = new Rect(0, 0, difference.cols(), difference.rows());
        // With no recognition mask the stripe context spans the whole image; otherwise it is
        // limited to the mask's bounding box.
        Rect observedFrame = observationMask == null
            ? oldFrame : GetMaskBoundingRect(observationMask, difference.cols(), difference.rows());
        MatOfPoint missingBody = null;
        Point[] missingBodyProtection = null;
        double missingArea = 0d;
        double missingScore = 0d;
        ArrowCandidate missingCandidate = null;
        // Only IsCandidate entries compete. A later one replaces the current choice only when the
        // comparison is strictly negative, so on a tie the earlier candidate is kept.
        foreach (ArrowCandidate candidate in candidates)
        {
            if (candidate.IsCandidate
                && (missingCandidate == null
                    || CompareNewObjectPriority(candidate, missingCandidate, minimumArea) < 0))
            {
                missingCandidate = candidate;
            }
        }
        if (missingCandidate != null)
        {
            // The orientation pass runs once, before the body scan, and its time is added to
            // impactGeometryMilliseconds. The method string it reports is not used.
            var geometryWatch = System.Diagnostics.Stopwatch.StartNew();
            missingCandidate.CollectOrientationDebug = WriteDebugImages;
            string fallAndOrientationMethod;
            missingCandidate.ApplyObjectExitOrientation(out fallAndOrientationMethod);
            impactGeometryMilliseconds += geometryWatch.Elapsed.TotalMilliseconds;
        }
        int missingSupport = 0;
        bool missingNeedsOppositeEdge = false;
        // Each body can become the single winner only by beating missingScore, so the final winner
        // has the strictly highest score and ties keep the earliest body.
        foreach (ImpactDifferenceBody owner in impactDifferenceBodies)
        {
            ImpactProcessingScope.Check("secondary-canny-body");
            if (owner.ProtectionRectangle == null) continue;
            // The copy is released at the end of the iteration unless it becomes missingBody,
            // which is released when replaced or at the end of the later using block.
            MatOfPoint source = ImpactProcessingScope.Own(new MatOfPoint(owner.Contour.toArray()));
            double area = Math.Abs(Imgproc.contourArea(source));
            bool isMissing = false;
            // Bodies under minimumArea never qualify and skip all evidence work.
            if (area >= minimumArea)
            {
                ArrowCandidate evidence = new ArrowCandidate(source, area);
                AssignDifferenceOwnership(evidence);
                NewObjectEvidence rank = GetNewObjectEvidence(evidence);
                List<ArrowCandidate> owners = candidates.FindAll(
                    c => c.PreMaskBodyIds.Contains(impactDifferenceBodies.IndexOf(owner)));
                // A body with no owning candidate does not count as old-only, because TrueForAll
                // alone would be true on an empty list.
                bool oldOnly = owners.Count > 0 && owners.TrueForAll(IsUnanchoredOldMotion);
                bool sameChippedArrow = missingCandidate != null
                    && missingCandidate.PreMaskBodyIds.Contains(impactDifferenceBodies.IndexOf(owner));
                // This branch continues past the shared release below, so it frees the hull and
                // source itself and removes the temporary evidence.
                if (sameChippedArrow
                    && missingCandidate.ImpactCenterMode == "Zwei-Schenkel-Objektaustritt")
                {
                    Debug.Log("Arrow secondary Canny skipped: two measured shafts and their common " +
                        "observed exit already confirmed; no fringe completion of this body");
                    evidence.Hull.release();
                    source.release();
                    impactObjectEvidence.Remove(evidence);
                    continue;
                }
                bool localChip = sameChippedArrow
                    && IsBroadDifferenceAroundCandidate(owner, missingCandidate);
                if (localChip)
                {
                    Debug.Log("Arrow secondary Canny skipped: difference rectangle extends beyond the " +
                        $"measured new candidate in both axes; candidateBounds={missingCandidate.BoundingRect}; " +
                        "broad illumination change is not a missing shaft");
                }
                // Worked case: the chosen candidate scores 0.6. An unrelated body scoring 0.5
                // fails, but a body the candidate already owns can win with 0.5 as long as 0.5
                // exceeds the best body so far. Rank 0 is required in every case.
                isMissing =
                    !IsImpactStripeArtifact(evidence, difference.size(), observedFrame)
                    && !localChip
                    && !oldOnly
                    && rank.Rank == 0
                    && rank.Score > missingScore
                    && (missingCandidate == null || sameChippedArrow
                        || rank.Score > GetNewObjectEvidence(missingCandidate).Score);
                // IsSecondaryStripeOnlyBody applies the same 3:1 width test itself; checking it
                // here avoids building the stripe context for other shapes.
                if (isMissing && evidence.BoundingRect.width >= evidence.BoundingRect.height * 3
                    && IsSecondaryStripeOnlyBody(source, difference, observedFrame))
                {
                    Debug.Log("Arrow secondary target rejected: its weak horizontal edges " +
                        "repeat outside the local object window");
                    isMissing = false;
                }
                int bodySupport = 0;
                bool bodyNeedsOppositeEdge = false;
                if (isMissing)
                {
                    // The body stays missing if primary support is below minimumArea or the
                    // candidate needs an opposite shaft edge. Only when neither holds does the
                    // costlier HasMissingCannyShaft shape test run, because of short-circuiting.
                    bodySupport = CountPrimaryCannySupport(source, primary);
                    bodyNeedsOppositeEdge = sameChippedArrow && missingCandidate.HasUnpairedShaftBranch();
                    isMissing = bodySupport < minimumArea || bodyNeedsOppositeEdge
                        || HasMissingCannyShaft(source, evidence.BodyWidth, difference, primary,
                            owner.ProtectionRectangle);
                }
                // The temporary evidence is discarded whether or not the body won.
                evidence.Hull.release();
                impactObjectEvidence.Remove(evidence);
                if (isMissing)
                {
                    missingScore = rank.Score;
                    missingArea = area;
                    missingSupport = bodySupport;
                    missingNeedsOppositeEdge = bodyNeedsOppositeEdge;
                    // The body's list index is recorded so the candidate's PreMaskBodyIds can be
                    // matched against it later.
                    completionBodyId = impactDifferenceBodies.IndexOf(owner);
                }
            }
            if (isMissing)
            {
                missingBody?.release();
                missingBody = source;
                missingBodyProtection = owner.ProtectionRectangle;
            }
            else source.release();
        }
        // No body qualified; out values keep their initial null and -1.
        if (missingBody == null) return null;
        // When the winning body belongs to the chosen candidate and that candidate has its own
        // protection rectangle, the search region follows the candidate's rectangle instead of the
        // body's.
        bool sameMissingCandidate = missingCandidate != null
            && missingCandidate.PreMaskBodyIds.Contains(completionBodyId)
            && missingCandidate.ProtectionRectangle != null;
        if (sameMissingCandidate) missingBodyProtection = missingCandidate.ProtectionRectangle;
        using (MatOfPoint missingBodyPoints = new MatOfPoint(missingBodyProtection))
        {
            Rect missingBodyRect = PadImageRect(Imgproc.boundingRect(missingBodyPoints), 5, difference.cols(), difference.rows());
            // The context adds CannyApertureSize / 2 + 1 pixels so the Canny gradients at the
            // search border have real neighbours; with aperture 3 that is 2 extra pixels.
            Rect contextRect = PadImageRect(missingBodyRect, CannyApertureSize / 2 + 1,
                difference.cols(), difference.rows());
            completionBounds = missingBodyRect;
            // localResult is a submat of this clone, so writing into it changes the returned Mat
            // directly.
            Mat result = ImpactProcessingScope.Own(primary.clone());
            using (missingBody)
            using (Mat backgroundContext = backgroundImage.submat(contextRect))
            using (Mat rankingContext = impactRankingFrame.submat(contextRect))
            using (Mat contextDifference = new Mat())
            using (Mat contextActual = primary.submat(missingBodyRect))
            using (Mat contextCandidates = new Mat())
            using (Mat searchMask = Mat.zeros(missingBodyRect.size(), CvType.CV_8UC1))
            using (Mat allowedArea = GetShootingAreaRoiMask(difference.size(), missingBodyRect))
            using (Mat localResult = result.submat(missingBodyRect))
            using (Mat dilationKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new Size(3, 3)))
            {
                // The search mask is the filled protection polygon, grown by one pixel through the
                // 3x3 dilation.
                DrawWorldContours(searchMask, new List<MatOfPoint> { missingBodyPoints }, missingBodyRect, -1);
                Imgproc.dilate(searchMask, searchMask, dilationKernel);
                if (sameMissingCandidate)
                {
                    // The search is narrowed to pixels that also fall within the winning body's
                    // protection polygon or the contour of any other body the candidate owns, all
                    // dilated by 3x3.
                    using (Mat exclusionMask = Mat.zeros(missingBodyRect.size(), CvType.CV_8UC1))
                    using (MatOfPoint protectedBody = new MatOfPoint(
                        impactDifferenceBodies[completionBodyId].ProtectionRectangle))
                    {
                        DrawWorldContours(exclusionMask, new List<MatOfPoint> { protectedBody }, missingBodyRect, -1);
                        foreach (int otherBodyId in missingCandidate.PreMaskBodyIds)
                            if (otherBodyId != completionBodyId)
                                DrawWorldContours(exclusionMask,
                                    new List<MatOfPoint> { impactDifferenceBodies[otherBodyId].Contour },
                                    missingBodyRect, -1);
                        Imgproc.dilate(exclusionMask, exclusionMask, dilationKernel);
                        Core.bitwise_and(searchMask, exclusionMask, searchMask);
                    }
                }
                Core.bitwise_and(searchMask, allowedArea, searchMask);
                // When an opposite shaft edge is needed, tolerance 0 gives a 1x1 coverage kernel,
                // so any outline pixel not set in primary stays in the target.
                completionTarget = ImpactProcessingScope.Own(BuildMissingObjectBoundary(
                    missingBody, primary, missingBodyRect, searchMask,
                    missingNeedsOppositeEdge
                        ? (int?)0
                        : null));
                if (WriteDebugImages)
                {
                    List<MatOfPoint> targetContours = FindWorldContours(searchMask, missingBodyRect, true);
                    completionOutlines = targetContours.ConvertAll(c => c.toArray()).ToArray();
                    foreach (MatOfPoint contour in targetContours) contour.release();
                }

                // contextDifference is the absolute per-pixel difference of background and ranking
                // frame, which Canny then thresholds with the secondary values.
                Core.absdiff(backgroundContext, rankingContext, contextDifference);
                Imgproc.Canny(contextDifference, contextCandidates,
                    ImpactSecondaryCannyThresholdA, ImpactSecondaryCannyThresholdB,
                    CannyApertureSize, CannyUseL2Gradient);
                // The offsets map missingBodyRect into contextRect, so localCandidates shares data
                // with contextCandidates and the edits below happen in place.
                using (Mat localCandidates = contextCandidates.submat(new Rect(missingBodyRect.x - contextRect.x,
                    missingBodyRect.y - contextRect.y, missingBodyRect.width, missingBodyRect.height)))
                {
                    Core.bitwise_and(localCandidates, searchMask, localCandidates);
                    RemoveContextualSecondaryStripes(localCandidates, difference, missingBodyRect, observedFrame);
                    // Primary pixels are ORed back in, so secondary edges can only add to the
                    // result and never remove a primary edge.
                    Core.bitwise_or(localCandidates, contextActual, localResult);
                }
                Debug.Log($"Arrow missing Canny body/shaft: one local {ImpactSecondaryCannyLabel} search " +
                    $"roi={missingBodyRect.x},{missingBodyRect.y},{missingBodyRect.width},{missingBodyRect.height}; " +
                    $"reason={(missingSupport < minimumArea ? "missing-object" : missingNeedsOppositeEdge ? "missing-opposite-shaft-edge" : "missing-outer-edge-run")} " +
                    $"darkArea={missingArea:0.0}px primarySupport={missingSupport} minimumCandidatePixels={minimumArea}; " +
                    "primary retained, ABS-diff geometry not accepted");
            }
            return result;
        }
    }

    /// <summary>
    /// The band runs from 3 rows above to 3 rows below the local box, clipped to the observed
    /// field, and spans the field's full width. Each inner row gets a rising and a falling
    /// threshold, and both stay 0 when too few columns show edges.
    /// </summary>
    SecondaryStripeContext GetSecondaryStripeContext(Mat difference, Rect local, Rect observedField)
    {
        int top = Math.Max(observedField.y, local.y - 3);
        int bottom = Math.Min(observedField.y + observedField.height, local.y + local.height + 3);
        SecondaryStripeContext context = new SecondaryStripeContext {
            X = observedField.x, Y = top, Width = observedField.width, Height = bottom - top };
        context.Pixels = new byte[context.Width * context.Height];
        context.PositiveLimit = new double[context.Height];
        context.NegativeLimit = new double[context.Height];
        using (Mat region = difference.submat(new Rect(context.X, context.Y, context.Width, context.Height)))
        {
            region.get(0, 0, context.Pixels);
        }
        // At most about 128 columns are sampled per row; a 640-pixel field gives step 5.
        int step = Math.Max(1, observedField.width / 128);
        Mat observationMask = GetRecognitionAreaMask(difference.size());
        byte[] observedPixels = null;
        if (observationMask != null)
        {
            observedPixels = new byte[context.Pixels.Length];
            using (Mat region = observationMask.submat(new Rect(context.X, context.Y, context.Width, context.Height)))
                region.get(0, 0, observedPixels);
        }
        // The first and last rows are skipped because the vertical kernel reads one row above and
        // below.
        for (int y = 1; y < context.Height - 1; y++)
        {
            List<int> positive = new List<int>();
            List<int> negative = new List<int>();
            int sampledColumns = 0;
            double Limit(List<int> values)
            {
                // Limit returns 0 unless edges appear in at least max(12, 35 % of sampled columns)
                // and cover at least 15 % of the field width. With 100 sampled columns and 40
                // values, 40 ≥ 35 passes, and index 36 of the sorted list times 1.25 becomes the
                // limit.
                if (values.Count < Math.Max(12, sampledColumns * 0.35)
                    || values.Count * step < observedField.width * 0.15) return 0d;
                values.Sort();
                // Repeated compressed stripes are broad and plural. Use their 90 % strength,
                // raised by a quarter, as the rejection threshold.
                return values[values.Count * 9 / 10] * 1.25;
            }
            for (int x = 1; x < context.Width - 1; x += step)
            {
                int raw = x + observedField.x;
                // Columns within 5 pixels of the local box are skipped, so the body being judged
                // cannot raise its own threshold.
                if (raw >= local.x - 5 && raw <= local.x + local.width + 5) continue;
                if (observedPixels != null && observedPixels[y * context.Width + x] == 0) continue;
                sampledColumns++;
                int rising = 0;
                int falling = 0;
                // Each column keeps the strongest response within two rows of y, so a stripe that
                // drifts slightly between columns still counts.
                for (int row = Math.Max(1, y - 2); row <= Math.Min(context.Height - 2, y + 2); row++)
                {
                    int i = row * context.Width + x;
                    // A vertical Sobel with weights 1, 2, 1 subtracts the row above from the row
                    // below; a positive value means brighter below.
                    int vertical = context.Pixels[i + context.Width - 1] + 2 * context.Pixels[i + context.Width]
                        + context.Pixels[i + context.Width + 1] - context.Pixels[i - context.Width - 1]
                        - 2 * context.Pixels[i - context.Width] - context.Pixels[i - context.Width + 1];
                    rising = Math.Max(rising, vertical);
                    falling = Math.Max(falling, -vertical);
                }
                // Only responses of at least ImpactSecondaryCannyThresholdA enter the statistics.
                if (rising >= ImpactSecondaryCannyThresholdA) positive.Add(rising);
                if (falling >= ImpactSecondaryCannyThresholdA) negative.Add(falling);
            }
            context.PositiveLimit[y] = Limit(positive);
            context.NegativeLimit[y] = Limit(negative);
        }
        return context;
    }

    /// <summary>
    /// A body counts as stripe-only when at least 80 % of sampled outline points, or the pixel just
    /// above or below them, match a repeated horizontal edge with factor 1.5. Bodies narrower than
    /// three times their height never qualify.
    /// </summary>
    bool IsSecondaryStripeOnlyBody(MatOfPoint body, Mat difference, Rect observedField)
    {
        Rect box = Imgproc.boundingRect(body);
        if (box.width < box.height * 3) return false;
        SecondaryStripeContext context = GetSecondaryStripeContext(difference, box, observedField);
        Point[] points = body.toArray();
        int sampled = 0, repeated = 0;
        // Roughly 64 points are sampled; 200 outline points give step 3 and 67 samples.
        for (int i = 0; i < points.Length; i += Math.Max(1, points.Length / 64))
        {
            sampled++;
            int x = (int)points[i].x;
            int y = (int)points[i].y;
            if (context.IsRepeatedHorizontalEdge(x, y, 1.5)
                || context.IsRepeatedHorizontalEdge(x, y - 1, 1.5)
                || context.IsRepeatedHorizontalEdge(x, y + 1, 1.5)) repeated++;
        }
        return sampled > 0 && repeated >= sampled * 0.8;
    }

    /// <summary>
    /// Clears every set pixel of edges that matches a repeated horizontal edge with factor 1.0,
    /// converting local coordinates to image coordinates through the bounds offset. edges must have
    /// bounds' size and one byte per pixel for the byte copy to match.
    /// </summary>
    void RemoveContextualSecondaryStripes(Mat edges, Mat difference, Rect bounds, Rect observedField)
    {
        SecondaryStripeContext context = GetSecondaryStripeContext(difference, bounds, observedField);
        byte[] bits = new byte[bounds.width * bounds.height];
        edges.get(0, 0, bits);
        int removed = 0;
        for (int y = 0; y < bounds.height; y++)
        {
            for (int x = 0; x < bounds.width; x++)
            {
                int i = y * bounds.width + x;
                if (bits[i] == 0) continue;
                if (context.IsRepeatedHorizontalEdge(x + bounds.x, y + bounds.y, 1.0))
                {
                    bits[i] = 0;
                    removed++;
                }
            }
        }
        edges.put(0, 0, bits);
        if (removed > 0)
        {
            Debug.Log($"Arrow secondary stripe context: {removed} weak horizontal edge pixels repeat " +
                "outside the search frame; primary edges retained");
        }
    }

    /// <summary>
    /// Builds the uncovered outline within the protection polygon, grown by 7x7 dilation. Any piece
    /// whose minimum-area rectangle has a long side of at least max(12, 3 x width) and at least
    /// three times its short side marks the body missing. With width 5, a 20 by 4 piece qualifies.
    /// Otherwise the axial-end test decides.
    /// </summary>
    static bool HasMissingCannyShaft(MatOfPoint body, double width, Mat difference, Mat primary,
        Point[] protection)
    {
        Rect bounds = PadImageRect(Imgproc.boundingRect(body), 2, difference.cols(), difference.rows());
        using (Mat candidateMask = Mat.zeros(bounds.size(), CvType.CV_8UC1))
        using (MatOfPoint protectedBody = new MatOfPoint(protection))
        using (Mat candidateKernel = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT, new Size(7, 7)))
        {
            DrawWorldContours(candidateMask, new List<MatOfPoint> { protectedBody }, bounds, -1);
            Imgproc.dilate(candidateMask, candidateMask, candidateKernel);
            Mat boundary = BuildMissingObjectBoundary(body, primary, bounds, candidateMask);
            try
            {
                bool missing = false;
                foreach (MatOfPoint contour in FindWorldContours(boundary, bounds, false))
                {
                    using (MatOfPoint2f points2 = new MatOfPoint2f(contour.toArray()))
                    {
                        RotatedRect box = Imgproc.minAreaRect(points2);
                        double longSide = Math.Max(box.size.width, box.size.height);
                        double shortSide = Math.Max(1d, Math.Min(box.size.width, box.size.height));
                        if (longSide >= Math.Max(12d, width * 3d) && longSide >= shortSide * 3d)
                            missing = true;
                    }
                    contour.release();
                }
                return missing || HasMissingAxialCannyEnd(body, primary, bounds, protection, boundary);
            }
            finally
            {
                // The boundary Mat is disposed here even if the end test throws, since the caller
                // never sees it.
                boundary?.Dispose();
            }
        }
    }

    /// <summary>
    /// Collects the primary pixels lying inside the filled body and the pixels of the missing
    /// outline, both in image coordinates, for the axial end test.
    /// </summary>
    static bool HasMissingAxialCannyEnd(MatOfPoint body, Mat primary, Rect bounds, Point[] protection,
        Mat missing)
    {
        Point[] WorldPoints(Mat mask)
        {
            using (MatOfPoint pixels = new MatOfPoint())
            {
                Core.findNonZero(mask, pixels);
                Point[] points = pixels.toArray();
                foreach (Point point in points) { point.x += bounds.x; point.y += bounds.y; }
                return points;
            }
        }
        using (Mat primaryMask = Mat.zeros(bounds.size(), CvType.CV_8UC1))
        using (Mat actual = primary.submat(bounds))
        {
            DrawWorldContours(primaryMask, new List<MatOfPoint> { body }, bounds, -1);
            Core.bitwise_and(primaryMask, actual, primaryMask);
            return HasUncoveredAxialEnd(body.toArray(), WorldPoints(primaryMask),
                WorldPoints(missing), protection);
        }
    }

    /// <summary>
    /// Projects points onto the axis from protection[0] to protection[1], one bin per pixel of
    /// length. Pass 0 looks below the primary extent and pass 1 above it, each with a 2-pixel
    /// margin. It returns true when a span of at least 12 bins has boundary width in at least 80 %
    /// of its bins and missing pixels in at least 80 %, and its length is at least three times the
    /// median width.
    /// </summary>
    static bool HasUncoveredAxialEnd(Point[] boundary, Point[] primary, Point[] missing,
        Point[] protection, Point requiredExit = null)
    {
        if (protection == null || protection.Length < 4) return false;
        Point origin = protection[0];
        double ax = protection[1].x - origin.x;
        double ay = protection[1].y - origin.y;
        double length = Math.Sqrt(ax * ax + ay * ay);
        if (length < 12d) return false;
        ax /= length;
        ay /= length;
        int bins = (int)Math.Ceiling(length) + 1;
        double[] minimum = new double[bins];
        double[] maximum = new double[bins];
        bool[] covered = new bool[bins];
        for (int i = 0; i < bins; i++) { minimum[i] = double.MaxValue; maximum[i] = double.MinValue; }
        double primaryMinimum = double.MaxValue;
        double primaryMaximum = double.MinValue;
        foreach (Point point in primary)
        {
            double axial = (point.x - origin.x) * ax + (point.y - origin.y) * ay;
            primaryMinimum = Math.Min(primaryMinimum, axial);
            primaryMaximum = Math.Max(primaryMaximum, axial);
        }
        // With no primary points the extent stays inverted and the test gives up.
        if (primaryMaximum < primaryMinimum) return false;
        foreach (Point point in boundary)
        {
            double x = point.x - origin.x, y = point.y - origin.y;
            int i = (int)Math.Round(x * ax + y * ay);
            if (i < 0 || i >= bins) continue;
            double lateral = -x * ay + y * ax;
            minimum[i] = Math.Min(minimum[i], lateral);
            maximum[i] = Math.Max(maximum[i], lateral);
        }
        foreach (Point point in missing)
        {
            int i = (int)Math.Round((point.x - origin.x) * ax + (point.y - origin.y) * ay);
            if (i >= 0 && i < bins) covered[i] = true;
        }
        for (int pass = 0; pass < 2; pass++)
        {
            List<double> widths = new List<double>();
            int first = -1;
            int last = -1;
            int uncovered = 0;
            for (int i = 0; i < bins; i++)
            {
                // Pass 0 keeps only bins below primaryMinimum - 2; with primaryMinimum 30, bins 0
                // to 27 are examined.
                if (pass == 0 ? i >= primaryMinimum - 2 : i <= primaryMaximum + 2) continue;
                if (maximum[i] < minimum[i]) continue;
                if (first < 0) first = i;
                last = i;
                widths.Add(Math.Max(1d, maximum[i] - minimum[i]));
                // The counter is raised for bins holding missing-outline pixels.
                if (covered[i]) uncovered++;
            }
            if (first < 0) continue;
            int run = last - first + 1;
            if (requiredExit != null)
            {
                double requiredAxial = (requiredExit.x - origin.x) * ax + (requiredExit.y - origin.y) * ay;
                // When an exit point is given, a pass counts only if the exit's axial position
                // lies within one bin of its span.
                if (requiredAxial < first - 1 || requiredAxial > last + 1) continue;
            }
            widths.Sort();
            // Worked case: a span from bin 0 to 19 has run 20, so it needs 16 bins with widths, 16
            // missing bins, and a median width of at most 6.67.
            if (run >= 12 && widths.Count >= run * 0.8
                && uncovered >= run * 0.8 && run >= widths[widths.Count / 2] * 3d) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns a new Mat the caller must dispose. It holds the 1-pixel body outline with dilated
    /// primary edges subtracted, kept only where support is set.
    /// </summary>
    static Mat BuildMissingObjectBoundary(MatOfPoint body, Mat primary, Rect bounds, Mat support,
        int? coverageTolerance = null)
    {
        Mat boundary = Mat.zeros(bounds.size(), CvType.CV_8UC1);
        using (Mat coverage = new Mat())
        using (Mat actual = primary.submat(bounds))
        {
            // 2 x area / point count approximates the body width. With area 600 and 100 points it
            // gives 12, 0.15 x 12 rounds up to 2, and the kernel is 5x5. The default tolerance is
            // held between 2 and 8.
            double segmentWidth = 2d * Math.Abs(Imgproc.contourArea(body)) / Math.Max(1, body.total());
            int diameter = (coverageTolerance ?? Math.Max(2,
                Math.Min(8, (int)Math.Ceiling(segmentWidth * 0.15)))) * 2 + 1;
            using (Mat coverageKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT,
                new Size(diameter, diameter)))
            {
                DrawWorldContours(boundary, new List<MatOfPoint> { body }, bounds, 1);
                Imgproc.dilate(actual, coverage, coverageKernel);
                Core.subtract(boundary, coverage, boundary);
                Core.bitwise_and(boundary, support, boundary);
                return boundary;
            }
        }
    }

    /// <summary>
    /// Returns true when the protection rectangle's length exceeds twice the candidate's extent
    /// along it plus 8, and its width does the same across it. With a 20-pixel candidate extent the
    /// length must exceed 48. A degenerate rectangle also returns true.
    /// </summary>
    static bool IsBroadDifferenceAroundCandidate(ImpactDifferenceBody owner, ArrowCandidate candidate)
    {
        Point[] protection = owner.ProtectionRectangle;
        double length = Distance(protection[0], protection[1]);
        double width = Distance(protection[1], protection[2]);
        if (length <= 0 || width <= 0) return true;
        double ax = (protection[1].x - protection[0].x) / length;
        double ay = (protection[1].y - protection[0].y) / length;
        double minA = double.MaxValue, maxA = double.MinValue, minB = double.MaxValue, maxB = double.MinValue;
        foreach (Point p in candidate.GetAllPoints())
        {
            double a = p.x * ax + p.y * ay;
            double b = -p.x * ay + p.y * ax;
            minA = Math.Min(minA, a); maxA = Math.Max(maxA, a);
            minB = Math.Min(minB, b); maxB = Math.Max(maxB, b);
        }
        return length > (maxA - minA) * 2 + 8 && width > (maxB - minB) * 2 + 8;
    }

    /// <summary>
    /// Counts target pixels within a 5x5 dilation of the candidate's observed contours. It returns
    /// 0 when any input is null or the candidate does not own bodyId, and target must have bounds'
    /// size.
    /// </summary>
    static int CountCompletedObjectBoundary(ArrowCandidate candidate, Mat target, Rect bounds, int bodyId)
    {
        if (candidate == null || target == null || bounds == null || !candidate.PreMaskBodyIds.Contains(bodyId))
            return 0;
        using (Mat boundary = Mat.zeros(bounds.size(), CvType.CV_8UC1))
        using (Mat covered = new Mat())
        using (Mat kernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new Size(5, 5)))
        {
            DrawWorldContours(boundary, candidate.ObservedContours, bounds, 1);
            Imgproc.dilate(boundary, covered, kernel);
            Core.bitwise_and(covered, target, covered);
            return Core.countNonZero(covered);
        }
    }
}
