/*
 * Finds the apex of an open V shape on an arrow candidate from a Canny edge mask and a raw
 * difference image, working in full-frame pixel coordinates. TryCalculateOpenVApex draws the
 * candidate's reconstructedBridges onto a copy of the accepted contour, then passes it to
 * TryFindValidatedCannyVPair. That method takes line segments from Hough and from simplified
 * SourceContours, pairs nearly parallel boundaries into physical arms with BuildPhysicalVArms,
 * tests every arm pair, and keeps the best-scoring apex. CreateLocalSecondaryVContourEvidence
 * builds a separate full-frame evidence mask limited to a window around boundingRect, and the
 * legacy method walks connected Canny components instead. The code reads the shared fields
 * boundingRect, Hull, reconstructedBridges and SourceContours, and writes rectangleBoundarySeeds,
 * measuredPhysicalArms and usedEdgeMeasurements.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;

public partial class ArrowCandidate{

    /// <summary>
    /// Builds a full-frame 8-bit mask that is zero outside the returned searchRect. It first finds
    /// raw-difference blobs near boundingRect that touch the accepted Canny contour, pads their
    /// joint bounds, and re-runs Canny there. Only edges inside raw support are kept, and the
    /// accepted contour pixels are added back. An empty Mat is returned, with searchRect left at
    /// its default, when the inputs differ in size or a window collapses. The caller owns and must
    /// release the returned Mat.
    /// </summary>
    public Mat CreateLocalSecondaryVContourEvidence(
        Mat acceptedCannyContour,
        Mat rawDifference,
        Mat eligibilityMask,
        bool is4KCamera,
        int cannyThresholdA,
        int cannyThresholdB,
        out List<LineSegment> bridges,
        out Rect searchRect)
    {
        bridges = new();
        searchRect = new();
        if (acceptedCannyContour is null || acceptedCannyContour.empty() ||
            rawDifference is null || rawDifference.empty() ||
            acceptedCannyContour.rows() != rawDifference.rows() ||
            acceptedCannyContour.cols() != rawDifference.cols())
        {
            return new Mat();
        }

        // At 4K every pixel allowance in this method doubles.
        double scale = is4KCamera ? 2 : 1;
        double diagonal = Math.Sqrt(
            boundingRect.width * boundingRect.width + boundingRect.height * boundingRect.height);
        // The search margin grows with the candidate's size, with a floor. For example, a 40x30
        // box gives diagonal 50, and 0.35*50=17.5 beats 10, so the margin is ceil(17.5)=18. At 4K
        // the floor is 20, which wins.
        int expansion = (int)Math.Ceiling(Math.Max(10 * scale, diagonal * 0.35));
        int searchX = Math.Max(0, boundingRect.x - expansion);
        int searchY = Math.Max(0, boundingRect.y - expansion);
        int searchMaxX = Math.Min(rawDifference.cols(), boundingRect.x + boundingRect.width + expansion);
        int searchMaxY = Math.Min(rawDifference.rows(), boundingRect.y + boundingRect.height + expansion);
        // Clamping to the image can empty the window when boundingRect lies outside the frame.
        if (searchMaxX <= searchX || searchMaxY <= searchY)
        {
            return new Mat();
        }

        Rect sourceRect = new(searchX, searchY, searchMaxX - searchX, searchMaxY - searchY);
        // submat gives a view into rawDifference, not a copy, so releasing it later frees only the
        // header.
        Mat rawSource = rawDifference.submat(sourceRect);
        double supportThreshold = CalculateRawSupportThreshold(ReadByteMask(rawSource));
        Mat supportMask = new();
        // Subtracting 0.5 makes THRESH_BINARY, which keeps values strictly above the limit, also
        // keep 8-bit pixels equal to a whole-number support threshold.
        Imgproc.threshold(rawSource, supportMask, supportThreshold - 0.5d, 255, Imgproc.THRESH_BINARY);
        int morphologySize = is4KCamera ? 5 : 3;
        Mat morphologyKernel = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT, new Size(morphologySize, morphologySize));

        // Closing fills small holes and gaps in the support blobs before contours are traced, so
        // that one physical shape yields one external contour.
        Imgproc.morphologyEx(supportMask, supportMask, Imgproc.MORPH_CLOSE, morphologyKernel);
        Mat cannySource = acceptedCannyContour.submat(sourceRect);
        Mat cannySupport = new();
        Mat cannyKernel = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT, new Size(morphologySize, morphologySize));
        // The accepted Canny edges are dilated by the same kernel, so a blob counts as touching
        // them even when the edge sits a pixel or two off the blob's border.
        Imgproc.dilate(cannySource, cannySupport, cannyKernel);

        // Contours are traced on a clone because this OpenCV binding's findContours may write into
        // its input, and supportMask must stay intact.
        Mat eligibleSupport = supportMask.clone();
        List<MatOfPoint> sourceContours = new();
        Mat contourHierarchy = new();
        Imgproc.findContours(eligibleSupport, sourceContours, contourHierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);

        // Minimums start at the window size and maximums at zero. If no contour survives the
        // filter below, max <= min holds and the fallback after the loop runs.
        int eligibleMinX = supportMask.cols();
        int eligibleMinY = supportMask.rows();
        int eligibleMaxX = 0;
        int eligibleMaxY = 0;
        Mat contourMask = Mat.zeros(supportMask.size(), CvType.CV_8UC1);
        Mat retainedCoverage = new();
        foreach (MatOfPoint sourceContour in sourceContours)
        {
            // The mask is cleared for each contour, so the AND below tests only the current filled
            // blob against the dilated Canny support.
            contourMask.setTo(new Scalar(0));
            List<MatOfPoint> thisContour = new() { sourceContour };
            Imgproc.drawContours(contourMask, thisContour, -1, new Scalar(255), -1);
            Core.bitwise_and(contourMask, cannySupport, retainedCoverage);
            // Blobs with no Canny pixel inside them are ignored, so unrelated motion near the
            // arrow cannot widen the region.
            if (Core.countNonZero(retainedCoverage) == 0)
            {
                continue;
            }

            // Bounds are in search-window coordinates and are merged as a union over all retained
            // blobs.
            Rect contourBounds = Imgproc.boundingRect(sourceContour);
            eligibleMinX = Math.Min(eligibleMinX, contourBounds.x);
            eligibleMinY = Math.Min(eligibleMinY, contourBounds.y);
            eligibleMaxX = Math.Max(eligibleMaxX, contourBounds.x + contourBounds.width);
            eligibleMaxY = Math.Max(eligibleMaxY, contourBounds.y + contourBounds.height);
        }

        // The native memory of every temporary Mat is freed here. Only the integer bounds are
        // carried forward.
        foreach (MatOfPoint sourceContour in sourceContours)
        {
            sourceContour.release();
        }
        contourMask.release();
        retainedCoverage.release();
        contourHierarchy.release();
        cannySupport.release();
        cannyKernel.release();
        eligibleSupport.release();
        cannySource.release();
        supportMask.release();
        morphologyKernel.release();
        rawSource.release();

        // When no blob touched the Canny edges, the region falls back to boundingRect, shifted
        // into search-window coordinates so it can be converted back with the same searchX/searchY
        // offset below.
        if (eligibleMaxX <= eligibleMinX || eligibleMaxY <= eligibleMinY)
        {
            eligibleMinX = boundingRect.x - searchX;
            eligibleMinY = boundingRect.y - searchY;
            eligibleMaxX = eligibleMinX + boundingRect.width;
            eligibleMaxY = eligibleMinY + boundingRect.height;
        }

        // The padding is 5 px, or 10 px at 4K, and it is clamped again to the frame.
        int padding = (int)Math.Ceiling(5 * scale);
        int roiMinX = searchX + eligibleMinX;
        int roiMinY = searchY + eligibleMinY;
        int roiMaxX = searchX + eligibleMaxX;
        int roiMaxY = searchY + eligibleMaxY;
        int expandedMinX = Math.Max(0, roiMinX - padding);
        int expandedMinY = Math.Max(0, roiMinY - padding);
        int expandedMaxX = Math.Min(rawDifference.cols(), roiMaxX + padding);
        int expandedMaxY = Math.Min(rawDifference.rows(), roiMaxY + padding);
        if (expandedMaxX <= expandedMinX || expandedMaxY <= expandedMinY)
        {
            return new Mat();
        }

        searchRect = new(expandedMinX, expandedMinY, expandedMaxX - expandedMinX, expandedMaxY - expandedMinY);
        Mat expandedRaw = rawDifference.submat(searchRect);
        // The support threshold is recomputed over the padded window because its pixel statistics
        // differ from those of the wider first search window.
        double expandedSupportThreshold = CalculateRawSupportThreshold(ReadByteMask(expandedRaw));
        Mat expandedSupport = new();
        Imgproc.threshold(expandedRaw, expandedSupport, expandedSupportThreshold - 0.5d, 255, Imgproc.THRESH_BINARY);
        Mat expandedMorphology = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT, new Size(morphologySize, morphologySize));
        Imgproc.morphologyEx(expandedSupport, expandedSupport, Imgproc.MORPH_CLOSE, expandedMorphology);
        // The extra dilation after closing widens the support mask, so Canny edges lying along the
        // blob border are not cut off by the AND below.
        Imgproc.dilate(expandedSupport, expandedSupport, expandedMorphology);

        // Only raw support that belongs to the eligible V window joins the bounded Canny view.  This
        // reclaims a faint paired gap without converting the whole conservative Canny contour.
        Mat expandedCanny = new();
        // Aperture 3 with the L2 gradient flag set, using the caller's hysteresis thresholds.
        Imgproc.Canny(
            expandedRaw,
            expandedCanny,
            cannyThresholdA,
            cannyThresholdB,
            3,
            true);
        Core.bitwise_and(expandedCanny, expandedSupport, expandedCanny);

        Mat sourceAcceptedCanny = acceptedCannyContour.submat(searchRect);
        // The OR follows the AND so that every accepted contour pixel in the window survives, even
        // where the raw support is weak.
        Core.bitwise_or(expandedCanny, sourceAcceptedCanny, expandedCanny);

        // The eligibility mask is applied only when it matches the frame size. Because it comes
        // after the OR, it can also remove accepted contour pixels.
        if (eligibilityMask is not null && !eligibilityMask.empty() &&
            eligibilityMask.rows() == rawDifference.rows() &&
            eligibilityMask.cols() == rawDifference.cols())
        {
            Mat eligibilitySource = eligibilityMask.submat(searchRect);
            Core.bitwise_and(expandedCanny, eligibilitySource, expandedCanny);
            eligibilitySource.release();
        }

        Mat evidenceMat = Mat.zeros(rawDifference.size(), CvType.CV_8UC1);
        Mat evidenceDestination = evidenceMat.submat(searchRect);
        // evidenceDestination is a view into evidenceMat, so copyTo writes the window straight
        // into the full-frame result.
        expandedCanny.copyTo(evidenceDestination);

        evidenceDestination.release();
        sourceAcceptedCanny.release();
        expandedCanny.release();
        expandedSupport.release();
        expandedMorphology.release();
        expandedRaw.release();

        return evidenceMat;
    }

    /// <summary>
    /// Stores the impact point and the label of how it was obtained.
    /// </summary>
    public void SetImpactCenter(Point point, string mode)
    {
        ImpactCenterWorldSpace = point;
        ImpactCenterMode = mode;
    }

    /// <summary>
    /// Builds the bridged evidence and searches it for a validated V with endpoint extension
    /// enabled and a 1-degree minimum opening. On success, apex, both V paths and any continuity
    /// bridges are returned. On failure, rejectionReason explains why.
    /// </summary>
    private bool TryCalculateOpenVApex(
        Mat acceptedCannyContour,
        Mat rawDifference,
        bool is4KCamera,
        out Point apex,
        out List<Point> firstVPath,
        out List<Point> secondVPath,
        out List<LineSegment> localBridges,
        out string rejectionReason,
        bool isLocalSecondaryEvidence)
    {
        apex = new Point();
        firstVPath = new List<Point>();
        secondVPath = new List<Point>();
        localBridges = new();
        rejectionReason = string.Empty;
        // The Hull check is a precondition shared with the legacy method. Without a hull the
        // candidate is rejected before any evidence is built.
        if (acceptedCannyContour is null || acceptedCannyContour.empty() ||
            Hull is null || Hull.empty())
        {
            rejectionReason = "no accepted Canny contour";
            return false;
        }

        double diagonal = Math.Sqrt(
            boundingRect.width * boundingRect.width + boundingRect.height * boundingRect.height);
        double scale = is4KCamera ? 2 : 1;
        // This floor is a fixed 6 px diagonal and does not scale with 4K.
        if (diagonal < 6)
        {
            rejectionReason = "projectile extent too short";
            return false;
        }

        Mat temporaryEvidence = CreateTemporaryVContourEvidence(
            acceptedCannyContour,
            rawDifference,
            is4KCamera,
            out List<LineSegment> usedContinuityBridges);
        if (temporaryEvidence is null || temporaryEvidence.empty())
        {
            temporaryEvidence?.release();
            rejectionReason = "no accepted Canny evidence";
            return false;
        }

        // The try/finally releases the temporary evidence on both the success and the failure
        // path.
        try
        {
            if (TryFindValidatedCannyVPair(
                    temporaryEvidence,
                    rawDifference,
                    diagonal,
                    scale,
                    true,
                    1,
                    out apex,
                    out firstVPath,
                    out secondVPath,
                    out rejectionReason))
            {
                // Bridges are reported only when a V was found, so a rejected candidate leaves
                // localBridges empty.
                localBridges.AddRange(usedContinuityBridges);
                return true;
            }
            return false;
        }
        finally
        {
            temporaryEvidence.release();
        }
    }

    /// <summary>
    /// Clones the accepted contour so the caller's Mat is never drawn on. Each reconstructed bridge
    /// is then drawn as a 1-px, 8-connected white line, closing small breaks before line detection.
    /// </summary>
    private Mat CreateTemporaryVContourEvidence(Mat acceptedCannyContour, Mat rawDifference, bool is4KCamera, out List<LineSegment> localBridges)
    {
        localBridges = new();

        Mat evidence = acceptedCannyContour.clone();
        foreach (LineSegment bridge in reconstructedBridges)
        {
            Imgproc.line(evidence, bridge.A, bridge.B, new Scalar(255), 1, Imgproc.LINE_8);
        }
        return evidence;
    }

    /// <summary>
    /// Older apex search. It bridges the contour, reads a padded region into a boolean mask, closes
    /// small supported gaps, and takes the longest endpoint-to-endpoint path of each connected
    /// component. A component counts only if TryFindOpenVVertex finds a bend on that path.
    /// </summary>
    private bool TryCalculateLegacyOpenVApex(Mat acceptedCannyContour, Mat rawDifference, bool is4KCamera, out Point apex, out List<Point> firstVPath, out List<Point> secondVPath, out List<LineSegment> localBridges, out string rejectionReason)
    {
        apex = new Point();
        firstVPath = new List<Point>();
        secondVPath = new List<Point>();
        localBridges = new();
        rejectionReason = string.Empty;

        if (acceptedCannyContour is null || acceptedCannyContour.empty() ||
            Hull is null || Hull.empty())
        {
            rejectionReason = "no accepted Canny contour";
            return false;
        }

        double diagonal = Math.Sqrt(
            boundingRect.width * boundingRect.width +
            boundingRect.height * boundingRect.height);
        double scale = is4KCamera ? 2 : 1;
        // The minimum diagonal is 35 px, or 70 px at 4K, which is stricter than the 6 px floor of
        // the newer path.
        if (diagonal < 35 * scale)
        {
            rejectionReason = "projectile extent too short";
            return false;
        }

        Mat evidence = acceptedCannyContour.clone();

        foreach (LineSegment bridge in reconstructedBridges)
        {
            Imgproc.line(
                evidence,
                bridge.A,
                bridge.B,
                new Scalar(255),
                1,
                Imgproc.LINE_8);
        }

        // Padding is 4 px, or 8 px at 4K. regionX/regionY are later passed on so mask indices can
        // be turned back into frame coordinates.
        int padding = (int)(4 * scale);
        int regionX = Math.Max(0, boundingRect.x - padding);
        int regionY = Math.Max(0, boundingRect.y - padding);
        int regionMaxX = Math.Min(evidence.cols(), boundingRect.x + boundingRect.width + padding);
        int regionMaxY = Math.Min(evidence.rows(), boundingRect.y + boundingRect.height + padding);
        if (regionMaxX <= regionX || regionMaxY <= regionY)
        {
            evidence.release();
            rejectionReason = "empty candidate contour region";
            return false;
        }
        Rect region = new(regionX, regionY, regionMaxX - regionX, regionMaxY - regionY);

        Mat evidenceRoi = evidence.submat(region);
        int width = evidenceRoi.cols();
        int height = evidenceRoi.rows();
        bool[] activeMask = ReadBinaryMask(evidenceRoi);
        evidenceRoi.release();
        // The boolean mask holds its own copy of the pixels, so both Mats can be freed right after
        // reading it.
        evidence.release();

        if (CountActivePixels(activeMask) < 3)
        {
            rejectionReason = "too few accepted Canny pixels";
            return false;
        }

        // Small confirmed Canny breaks are reconstructed inside this candidate's proven geometry only.
        // A tiny support-dependent barb is not retained unless that stricter geometry represents a break.
        byte[] rawMask = null;
        // Raw support is used only when it is single-channel and the same size as the contour.
        // Otherwise rawMask stays null and is passed on as null.
        if (rawDifference is not null && !rawDifference.empty() &&
            rawDifference.rows() == acceptedCannyContour.rows() &&
            rawDifference.cols() == acceptedCannyContour.cols() &&
            rawDifference.channels() == 1)
        {
            Mat rawRoi = rawDifference.submat(region);
            rawMask = ReadByteMask(rawRoi);
            rawRoi.release();
        }
        double rawSupportThreshold = CalculateRawSupportThreshold(rawMask);
        localBridges = BridgeSmallSupportedCannyGaps(
            activeMask,
            rawMask,
            rawSupportThreshold,
            width,
            height,
            regionX,
            regionY,
            is4KCamera);

        // Each component is a list of flat indices into activeMask (y*width+x) and is scored on
        // its own.
        List<List<int>> components = GetActiveComponents(activeMask, width, height);
        double bestScore = double.MinValue;
        bool hadEndpointPath = false;
        bool hadWholeDirectionRejection = false;

        foreach (List<int> component in components)
        {
            // Components with no usable endpoint path, such as closed loops or isolated pixels,
            // are skipped silently.
            if (!TryFindLongestEndpointPath(component, activeMask, width, height, out List<int> wholePath, out double wholeLength))
            {
                continue;
            }

            hadEndpointPath = true;
            if (!TryFindOpenVVertex(
                wholePath,
                width,
                regionX,
                regionY,
                is4KCamera,
                out Point vertex,
                out List<Point> firstSide,
                out List<Point> secondSide,
                out bool directionRejected,
                out double bendAngle))
            {
                // The flag records that at least one rejection was due to direction, which selects
                // the more specific rejection message at the end.
                hadWholeDirectionRejection |= directionRejected;
                continue;
            }

            // Length dominates and the bend angle only breaks near ties. A 50 px path bent 30
            // degrees scores 50030, which beats a 49.9 px path bent 120 degrees at 50020. Because
            // the comparison is strict, an equal score keeps the earlier component.
            double score = wholeLength * 1000 + bendAngle;
            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            apex = vertex;
            firstVPath = firstSide;
            secondVPath = secondSide;
        }

        // Bridges found for a candidate that gets no vertex are discarded, so the caller never
        // sees bridges without an apex.
        if (firstVPath.Count == 0 || secondVPath.Count == 0)
        {
            localBridges.Clear();
            // The reason names the first stage that failed: no endpoint path at all, then a
            // direction rejection, then a general lack of a vertex.
            rejectionReason = !hadEndpointPath
                ? "no complete accepted-Canny endpoint path"
                : hadWholeDirectionRejection
                    ? "whole path direction not eligible"
                    : "no supported whole-projectile V vertex";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Collects straight boundary edges of the evidence, pairs parallel edges into physical arms,
    /// then tries every arm pair as the two sides of a V. Pairs must pass, in order: joining, apex
    /// tolerance, side extent, angle, raw support, no continuation through the apex, and
    /// whole-projectile coverage. The highest score wins. Side effects: rectangleBoundarySeeds and
    /// measuredPhysicalArms are always overwritten, and usedEdgeMeasurements holds the winner's
    /// measurements on success.
    /// </summary>
    private bool TryFindValidatedCannyVPair(
        Mat acceptedCannyContour,
        Mat rawDifference,
        double diagonal,
        double scale,
        bool extendExistingEndpoints,
        double minimumAngle,
        out Point apex,
        out List<Point> firstVPath,
        out List<Point> secondVPath,
        out string rejectionReason)
    {
        apex = new Point();
        firstVPath = new();
        secondVPath = new();
        rejectionReason = string.Empty;

        // For example, a 50 px diagonal gives max(8, 10) = 10 px for the longer V side.
        double minLineLength = Math.Max(8, diagonal * 0.2);
        const double maximumEdgeGapDistance = 3;
        // With the fixed 3 px gap distance, these expressions evaluate to 3 for both Hough count
        // values and 2 for the maximum gap, in either mode.
        int houghThreshold = Math.Max(
            (int)Math.Round(3.0),
            (int)Math.Round(maximumEdgeGapDistance * 0.65));
        int houghMinimumLength = Math.Max(
            3,
            (int)Math.Round(houghThreshold * (extendExistingEndpoints ? 0.7 : 0.85)));
        int houghMaximumGap = Math.Max(
            2,
            (int)Math.Round(maximumEdgeGapDistance * (extendExistingEndpoints ? 0.45 : 0.3)));

        Mat lines = new();
        // Hough runs only on a 5-px-padded crop around boundingRect. Segment coordinates are
        // shifted back by the crop origin below.
        Rect lineSearchRect = GetEvidenceBounds(acceptedCannyContour, 5);
        Mat lineSearch = acceptedCannyContour.submat(lineSearchRect);
        Imgproc.HoughLinesP(
            lineSearch,
            lines,
            1,
            Math.PI / 180,
            houghMinimumLength,
            houghThreshold,
            houghMaximumGap);
        lineSearch.release();

        // HoughLinesP yields one row per segment with four int channels (x1, y1, x2, y2), so the
        // flat array is read in steps of four.
        int[] encodedSegments = new int[lines.rows() * lines.cols() * lines.channels()];
        if (encodedSegments.Length > 0)
        {
            lines.get(0, 0, encodedSegments);
        }
        lines.release();

        List<LineSegment> accepted = new();
        for (int i = 0; i + 3 < encodedSegments.Length; i += 4)
        {
            Point start = new(
                encodedSegments[i] + lineSearchRect.x,
                encodedSegments[i + 1] + lineSearchRect.y);
            Point end = new(
                encodedSegments[i + 2] + lineSearchRect.x,
                encodedSegments[i + 3] + lineSearchRect.y);
            // Segments shorter than 3 px are dropped before the more costly continuity check.
            if (Distance(start, end) < maximumEdgeGapDistance)
            {
                continue;
            }

            // A Hough segment may bridge the hollow fletching interior.  The complete Canny contour
            // is the authority: the boundary edge must be interrupted only by a tiny gap bridging.
            if (!HasContinuousCannySupport(acceptedCannyContour, start, end))
            {
                continue;
            }

            accepted.Add(new(start, end));
        }

        if (extendExistingEndpoints)
        {
            foreach (MatOfPoint contour in SourceContours)
            {
                using MatOfPoint2f contourPoints = new(contour.toArray());
                using MatOfPoint2f simplified = new();
                // Each simplified contour is treated as closed, so the modulo also tests the edge
                // from the last vertex back to the first.
                Imgproc.approxPolyDP(contourPoints, simplified, 0.6, true);
                List<Point> points = simplified.toList();
                for (int i = 0; i < points.Count; i++)
                {
                    Point start = points[i];
                    Point end = points[(i + 1) % points.Count];
                    if (Distance(start, end) >= maximumEdgeGapDistance &&
                        HasContinuousCannySupport(acceptedCannyContour, start, end))
                    {
                        accepted.Add(new(start, end));
                    }
                }
            }
        }

        if (accepted.Count < 2)
        {
            rejectionReason = "fewer than four accepted-Canny boundary edges";
            return false;
        }

        // In extension mode, arm endpoints are lengthened along the Canny evidence by up to
        // max(5*scale, 0.12*diagonal) before duplicates are merged. For a 50 px diagonal at scale
        // 1 that is 6 px.
        List<LineSegment> paired = extendExistingEndpoints
            ? ExtendCannyArmEndpoints(
                acceptedCannyContour,
                accepted,
                Math.Max(5 * scale, diagonal * 0.12))
            : accepted;
        paired = SelectUniqueCannyBoundaryLines(paired, scale);
        // These seeds and the arms below are stored even when the pair search later fails.
        rectangleBoundarySeeds = paired;

        List<PhysicalVArm> physicalArms = BuildPhysicalVArms(
            paired,
            diagonal,
            scale,
            acceptedCannyContour);
        measuredPhysicalArms = physicalArms;
        if (physicalArms.Count < 2)
        {
            rejectionReason =
                $"fewer than two paired physical Canny arms " +
                $"(hough={accepted.Count} unique={paired.Count} arms={physicalArms.Count})";
            return false;
        }

        // The join tolerance scales with the diagonal but is capped. With diagonal 50 and scale 1,
        // extension mode gives max(5, min(14, 8) + 1) = 9 px, and the other mode gives max(5,
        // min(24, 11) + 1) = 12 px.
        double joinTolerance = extendExistingEndpoints
            ? Math.Max(5 * scale, Math.Min(14 * scale, diagonal * 0.16) + scale)
            : Math.Max(5 * scale, Math.Min(24 * scale, diagonal * 0.22) + scale);
        double bestScore = double.MinValue;
        string bestScoreDetails = string.Empty;
        List<LineSegment> usedMeasurements = new();
        bool sideExtentRejected = false;
        bool angleRejected = false;
        bool rawDifferenceRejected = false;
        bool continuationRejected = false;
        bool widthRejected = false;
        // These counters and limits only feed the diagnostic text built when no pair is accepted.
        int distinctPairCount = 0;
        int widthRejectedPairCount = 0;
        double nearestRejectedIntersection = double.MaxValue;
        double minimumRejectedAngle = double.MaxValue;
        double maximumRejectedAngle = double.MinValue;
        double bestRejectedSideExtent = double.MinValue;
        string nearestRejectedSideExtents = "none";

        // Every unordered pair of arms is tested once.
        for (int firstIndex = 0; firstIndex < physicalArms.Count - 1; firstIndex++)
        {
            for (int secondIndex = firstIndex + 1; secondIndex < physicalArms.Count; secondIndex++)
            {
                if (!HaveFourDistinctPhysicalBoundaries(
                        physicalArms[firstIndex],
                        physicalArms[secondIndex],
                        scale))
                {
                    continue;
                }
                distinctPairCount++;

                if (!HaveCompatiblePhysicalArmWidths(
                        physicalArms[firstIndex],
                        physicalArms[secondIndex],
                        scale))
                {
                    widthRejected = true;
                    widthRejectedPairCount++;
                    continue;
                }

                LineSegment firstCenter = physicalArms[firstIndex].CenterLine;
                LineSegment secondCenter = physicalArms[secondIndex].CenterLine;
                FindClosestArmEndpoints(
                    firstCenter,
                    secondCenter,
                    out Point firstArmVertex,
                    out Point firstArmOuterEnd,
                    out Point secondArmVertex,
                    out Point secondArmOuterEnd,
                    out double armJoinGap);
                double effectiveJoinTolerance = joinTolerance;
                // When exactly two arms exist there is no alternative pair, so the tolerance is
                // loosened by max(2*scale, min(8*scale, 2*narrower width)). With a 3 px arm at
                // scale 1 that adds 6 px.
                if (physicalArms.Count == 2)
                {
                    double smallerArmWidth = Math.Min(
                        physicalArms[firstIndex].Width,
                        physicalArms[secondIndex].Width);
                    effectiveJoinTolerance += Math.Max(
                        2 * scale,
                        Math.Min(8 * scale, smallerArmWidth * 2.0));
                }

                // This intersection is recorded for diagnostics only, as the worse of its two
                // distances to the arm vertices. Acceptance is decided by the call below.
                if (TryIntersectArmExtensions(
                        firstArmVertex,
                        firstArmOuterEnd,
                        secondArmVertex,
                        secondArmOuterEnd,
                        out Point rawIntersection))
                {
                    nearestRejectedIntersection = Math.Min(nearestRejectedIntersection,
                        Math.Max(
                            Distance(rawIntersection, firstArmVertex),
                            Distance(rawIntersection, secondArmVertex)));
                }

                Point armInjection;
                bool armsJoined = extendExistingEndpoints
                    ? TryIntersectArmExtensions(
                        firstArmVertex,
                        firstArmOuterEnd,
                        secondArmVertex,
                        secondArmOuterEnd,
                        out armInjection)
                    : TryIntersectNearArmEndpoints(
                        firstArmVertex,
                        firstArmOuterEnd,
                        secondArmVertex,
                        secondArmOuterEnd,
                        effectiveJoinTolerance,
                        out armInjection);
                if (!armsJoined)
                {
                    // Independent Canny boundary edges may validate the arm pair only when their
                    // measured physical arms join at a near endpoint vertex.
                    continue;
                }

                // In extension mode the intersection may lie anywhere along the extended lines.
                // These checks pin it within the effective tolerance of both arm lines and both
                // near endpoints.
                if (extendExistingEndpoints)
                {
                    double firstInjectionToSecondOriginalSide =
                        DistancePointToLine(armInjection, secondArmVertex, secondArmOuterEnd);
                    double secondInjectionToFirstOriginalSide =
                        DistancePointToLine(armInjection, firstArmVertex, firstArmOuterEnd);
                    if (firstInjectionToSecondOriginalSide > effectiveJoinTolerance ||
                        secondInjectionToFirstOriginalSide > effectiveJoinTolerance ||
                        Distance(armInjection, firstArmVertex) > effectiveJoinTolerance ||
                        Distance(armInjection, secondArmVertex) > effectiveJoinTolerance)
                    {
                        continue;
                    }
                }

                // Endpoints are re-chosen relative to the accepted apex, because the
                // closest-endpoint guess made before the apex was known may have picked the wrong
                // end of an arm.
                OrientArmEndpointsAtApex(
                    firstCenter,
                    armInjection,
                    out firstArmVertex,
                    out firstArmOuterEnd);
                OrientArmEndpointsAtApex(
                    secondCenter,
                    armInjection,
                    out secondArmVertex,
                    out secondArmOuterEnd);
                armJoinGap = Distance(firstArmVertex, secondArmVertex);
                // Setting the flag before the test means that at least one pair reached the extent
                // stage. The angle flag below works the same way, and together they choose the
                // rejection message.
                sideExtentRejected = true;

                // Foil bristles are short and incoherent. The two declared centre lines must independently
                // cover a substantial part of the candidate before their rigid apex is accepted.
                double firstSideExtent = Distance(armInjection, firstArmOuterEnd);
                double secondSideExtent = Distance(armInjection, secondArmOuterEnd);
                // For a 50 px diagonal, the shorter side needs 3 px, the longer side 10 px, and
                // the sum max(13, 15) = 15 px. So 4/12 passes, and 2/20 fails on the shorter side.
                if (Math.Min(firstSideExtent, secondSideExtent) < maximumEdgeGapDistance ||
                    Math.Max(firstSideExtent, secondSideExtent) < minLineLength ||
                    firstSideExtent + secondSideExtent < Math.Max(minLineLength + maximumEdgeGapDistance,
                        diagonal * 0.3))
                {
                    if (firstSideExtent + secondSideExtent > bestRejectedSideExtent)
                    {
                        bestRejectedSideExtent = firstSideExtent + secondSideExtent;
                        nearestRejectedSideExtents =
                            $"{firstSideExtent:0.0}/{secondSideExtent:0.0}px" +
                            $" requiredSecondary={maximumEdgeGapDistance:0.0}px" +
                            $" requiredPrimary={minLineLength:0.0}px" +
                            $" requiredSum={Math.Max(minLineLength + maximumEdgeGapDistance, diagonal * 0.3):0.0}px";
                    }
                    continue;
                }

                angleRejected = true;
                double angle = GetAcuteAngleDegrees(
                    armInjection,
                    firstArmOuterEnd,
                    secondArmOuterEnd);
                // Very narrow openings under 5 degrees are allowed only when the arm vertices lie
                // within the base join tolerance, not the loosened one.
                if (angle < minimumAngle ||
                    (angle < 5 && armJoinGap > joinTolerance))
                {
                    minimumRejectedAngle = Math.Min(minimumRejectedAngle, angle);
                    maximumRejectedAngle = Math.Max(maximumRejectedAngle, angle);
                    continue;
                }

                // The raw difference image must back the span between the two arm vertices, not
                // only the Canny edges.
                if (!HasRawDifferenceSupport(rawDifference,
                        firstArmVertex,
                        secondArmVertex))
                {
                    rawDifferenceRejected = true;
                    continue;
                }

                if (PhysicalArmContinuesThroughApex(
                        physicalArms[firstIndex],
                        armInjection,
                        firstArmOuterEnd,
                        acceptedCannyContour,
                        scale) ||
                    PhysicalArmContinuesThroughApex(
                        physicalArms[secondIndex],
                        armInjection,
                        secondArmOuterEnd,
                        acceptedCannyContour,
                        scale))
                {
                    // Either physical arm continuing through the apex invalidates the pair.
                    continuationRejected = true;
                    continue;
                }

                if (!PairCoversWholeProjectile(
                        physicalArms[firstIndex],
                        physicalArms[secondIndex],
                        armInjection,
                        diagonal))
                {
                    continue;
                }

                // Total extent dominates, then the longer side, then the shorter side. Unequal arm
                // widths and a join gap lower the score. For example, sides 12/20 with widths
                // 3/2.5 and a 2 px gap score 32000 + 2000 + 120 - 50 - 2 = 34068.
                double pairScore = (firstSideExtent + secondSideExtent) * 1000 +
                                   Math.Max(firstSideExtent, secondSideExtent) * 100 +
                                   Math.Min(firstSideExtent, secondSideExtent) * 10 -
                                   Math.Abs(
                                       physicalArms[firstIndex].Width -
                                       physicalArms[secondIndex].Width) * 100 -
                                   armJoinGap;
                if (pairScore <= bestScore)
                {
                    continue;
                }

                bestScore = pairScore;
                apex = armInjection;
                firstVPath = new() { armInjection, firstArmOuterEnd };
                secondVPath = new() { armInjection, secondArmOuterEnd };
                // The shared usedEdgeMeasurements list is cleared and refilled for each new best
                // pair. The local copy keeps the winner's contents so they can be restored after
                // the loop.
                usedMeasurements.Clear();
                usedEdgeMeasurements.Clear();
                AddDebugMeasurements(physicalArms[firstIndex].Measurements);
                AddDebugMeasurements(physicalArms[secondIndex].Measurements);
                usedMeasurements.AddRange(usedEdgeMeasurements);
                bestScoreDetails =
                    $"angle={angle:0.0}deg extent={diagonal:0.0}px " +
                    $"arms={firstSideExtent:0.0}/{secondSideExtent:0.0}px " +
                    $"widths={physicalArms[firstIndex].Width:0.0}/{physicalArms[secondIndex].Width:0.0}px " +
                    $"join={armJoinGap:0.0}px";
            }
        }

        // Any accepted pair raises bestScore above its start value. On success, rejectionReason
        // carries the winner's measurement summary instead of a failure reason.
        if (bestScore > double.MinValue)
        {
            usedEdgeMeasurements.Clear();
            usedEdgeMeasurements.AddRange(usedMeasurements);
            rejectionReason = bestScoreDetails;
            return true;
        }

        string nearestJoinText = nearestRejectedIntersection < double.MaxValue
            ? nearestRejectedIntersection.ToString("0.0")
            : "none";
        string nearestAngleText = minimumRejectedAngle < double.MaxValue
            ? $"{minimumRejectedAngle:0.0}-{maximumRejectedAngle:0.0}deg"
            : "none";
        string debugDetails =
            $"arms={physicalArms.Count} distinctPairs={distinctPairCount} " +
            $"widthRejectedPairs={widthRejectedPairCount} " +
            $"nearestIntersection={nearestJoinText}px maxJoin={joinTolerance:0.0}px " +
            $"extentRejected={nearestRejectedSideExtents} " +
            $"angleRejected={nearestAngleText} " +
            $"rawRejected={rawDifferenceRejected} continuationRejected={continuationRejected}";
        // The message names the furthest stage any pair reached: width incompatibility only when
        // no pair reached the extent test, then a missing common apex, then too little coverage,
        // and otherwise a generic failure with all counters.
        rejectionReason = !sideExtentRejected && widthRejected
            ? $"physical V arm widths are incompatible ({debugDetails})"
            : !sideExtentRejected
                ? $"no common physical-arm centre-line V apex ({debugDetails})"
                : !angleRejected
                    ? $"physical V arms do not cover enough of the projectile ({debugDetails})"
                    : $"no validated paired-Canny V ({debugDetails})";
        return false;
    }

    /// <summary>
    /// Pairs edge lines that are nearly parallel (within 6 degrees, or 10 in fallback) and overlap
    /// by at least 55% (40% in fallback). Each pair becomes a centre line plus a width, which
    /// TryMeasureCannyArm checks against the evidence. The result is sorted longest first, and any
    /// arm equivalent to a longer kept arm is dropped.
    /// </summary>
    private static List<PhysicalVArm> BuildPhysicalVArms(
        List<LineSegment> edgeLines,
        double diagonal,
        double scale,
        Mat cannyEvidence,
        bool rectangleFallback = false)
    {
        List<PhysicalVArm> arms = new();
        double maximumAngle = rectangleFallback ? 10.0 : 6.0;
        // The minimum width is 0.75 px, or 1.5 px at 4K. The maximum is max(5, 15% of the
        // diagonal), so a 50 px diagonal allows 7.5 px.
        double minimumWidth = Math.Max(0.75 * scale, 0.75);
        double maximumWidth = Math.Max(5.0, diagonal * 0.15);

        for (int firstIndex = 0; firstIndex < edgeLines.Count - 1; firstIndex++)
        {
            LineSegment first = edgeLines[firstIndex];
            double firstLength = Distance(first.A, first.B);
            // Degenerate first lines are skipped because their direction is undefined.
            if (firstLength < 0.001) continue;

            for (int secondIndex = firstIndex + 1; secondIndex < edgeLines.Count; secondIndex++)
            {
                LineSegment second = edgeLines[secondIndex];
                double secondLength = Distance(second.A, second.B);
                if (GetUndirectedLineAngleDegrees(first, second) > maximumAngle)
                    continue;

                if (GetLineOverlapRatio(first, second) < (rectangleFallback ? 0.4 : 0.55)) continue;

                // The second line is flipped to the first line's direction before building the
                // centre line, so their endpoints correspond.
                LineSegment alignedSecond = AlignLineDirection(first, second);
                double longerLength = Math.Min(firstLength, secondLength);
                if (!TryBuildOverlappingCenterLine(first, alignedSecond, out LineSegment center))
                    continue;

                bool measuredPairedArm = TryMeasureStablePhysicalArmWidth(
                    first,
                    alignedSecond,
                    center,
                    scale,
                    out double width,
                    out double minimumWidthAtSample,
                    out double maximumWidthAtSample);
                if (!measuredPairedArm && rectangleFallback)
                {
                    // A single fitted boundary line cannot measure a width. Retain that line as one
                    // physical side and allow a distinct paired boundary to define the arm.
                    width = DistancePointToLine(
                        GetLineMidpoint(first),
                        alignedSecond.A,
                        alignedSecond.B);
                    minimumWidthAtSample = maximumWidthAtSample = width;
                }
                if (measuredPairedArm || rectangleFallback)
                {
                    // Both the narrowest and widest sampled widths must fall inside the range. The
                    // width must also be at most 65% of the shorter of the two line lengths, which
                    // rejects squat shapes that are wider than they are long.
                    if (minimumWidthAtSample < minimumWidth ||
                        maximumWidthAtSample > maximumWidth ||
                        width > longerLength * 0.65)
                    {
                        continue;
                    }

                    if (TryMeasureCannyArm(
                            cannyEvidence,
                            center,
                            width,
                            diagonal,
                            out PhysicalVArm arm,
                            rectangleFallback))
                    {
                        arms.Add(arm);
                    }
                }
            }
        }

        // Sorting longest first makes the duplicate filter keep the longest of any set of
        // equivalent arms. Arms of equal length have no defined order.
        arms.Sort((left, right) =>
            Distance(right.CenterLine.A, right.CenterLine.B)
                .CompareTo(Distance(left.CenterLine.A, left.CenterLine.B)));

        List<PhysicalVArm> distinctArms = new();
        foreach (PhysicalVArm arm in arms)
        {
            bool duplicate = false;
            foreach (PhysicalVArm accepted in distinctArms)
            {
                if (AreEquivalentPhysicalVArms(accepted, arm, scale))
                {
                    duplicate = true;
                    break;
                }
            }
            if (!duplicate) distinctArms.Add(arm);
        }
        return distinctArms;
    }

    /// <summary>
    /// Pads boundingRect by the given amount on every side and clamps it to the evidence size. The
    /// result is used as a crop whose origin maps crop coordinates back to the frame.
    /// </summary>
    private Rect GetEvidenceBounds(Mat evidence, int padding)
    {
        int x = Math.Max(0, boundingRect.x - padding);
        int y = Math.Max(0, boundingRect.y - padding);
        int right = Math.Min(evidence.cols(), boundingRect.x + boundingRect.width + padding);
        int bottom = Math.Min(evidence.rows(), boundingRect.y + boundingRect.height + padding);
        return new Rect(x, y, right - x, bottom - y);
    }

    /// <summary>
    /// Fits a robust (Huber) line through the points. It returns the segment between the extreme
    /// projections of the points onto that line, so the ends sit on the fitted line rather than at
    /// any raw point.
    /// </summary>
    private static LineSegment FitMeasuredLine(List<Point> points)
    {
        MatOfPoint2f pointsMat = new();
        pointsMat.fromList(points);
        Mat fitted = new();
        // fitLine writes (vx, vy, x0, y0): a unit direction followed by a point on the line.
        Imgproc.fitLine(pointsMat, fitted, Imgproc.DIST_HUBER, 0, 0.01, 0.01);
        float[] parameters = new float[4];
        fitted.get(0, 0, parameters);
        fitted.release();
        pointsMat.release();

        double minimum = double.MaxValue, maximum = double.MinValue;
        foreach (Point point in points)
        {
            // Offset is the signed distance along the direction from (x0, y0). With direction (1,
            // 0), origin (5, 0) and points at x = 2..9, the offsets run from -3 to 4, giving
            // endpoints (2, 0) and (9, 0).
            double offset = (point.x - parameters[2]) * parameters[0] +
                            (point.y - parameters[3]) * parameters[1];
            minimum = Math.Min(minimum, offset);
            maximum = Math.Max(maximum, offset);
        }
        return new(
            new Point(parameters[2] + parameters[0] * minimum,
                      parameters[3] + parameters[1] * minimum),
            new Point(parameters[2] + parameters[0] * maximum,
                      parameters[3] + parameters[1] * maximum));
    }
}
