/*
 * Builds and maintains binary projectile masks with OpenCV. It turns an arrow candidate's edge
 * evidence into an accepted mask and can grow that mask from a local absolute-difference image.
 * Each accepted mask is then folded into the persistent oldArrowMask, oldArrowWobbleMask and
 * oldArrowCannyContourMask fields. BuildUniformOldArrowMaskAddition returns the mask plus a
 * one-pixel contour copy. ShouldCompleteAcceptedProjectileSurface gates
 * TryCompleteAcceptedProjectileSurfaceFromDifference, which also reads oldArrowMask as a limit on
 * what it may add, while UpdateOldArrowMasks clears accepted pixels from the old masks. Kernel
 * sizes throughout switch on is4KCamera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Writes a colour debug view of gap-closed evidence with the bridge segments in green and the
    /// candidate box in yellow. Nothing is written unless WriteDebugImages is set and at least one
    /// bridge exists.
    /// </summary>
    private void SaveValidatedCannyGapDebugImage(
        Mat gapClosedEvidence,
        ArrowCandidate candidate,
        List<ArrowCandidate.LineSegment> bridges)
    {
        if (!WriteDebugImages || gapClosedEvidence == null || gapClosedEvidence.empty() ||
            candidate == null || bridges == null || bridges.Count == 0)
        {
            return;
        }

        Mat colorMask = new Mat();
        // The grey-to-BGR conversion lets the green and yellow overlays, given in BGR order, be
        // drawn over the white evidence pixels.
        Imgproc.cvtColor(gapClosedEvidence, colorMask, Imgproc.COLOR_GRAY2BGR);
        foreach (ArrowCandidate.LineSegment bridge in bridges)
        {
            Imgproc.line(colorMask, bridge.A, bridge.B, new Scalar(0, 255, 0), 1, Imgproc.LINE_8);
        }

        Rect bounds = candidate.BoundingRect;
        // The far corner is x+width,y+height, so the frame lies one pixel beyond the rect's last
        // column and row.
        Imgproc.rectangle(
            colorMask,
            new Point(bounds.x, bounds.y),
            new Point(bounds.x + bounds.width, bounds.y + bounds.height),
            new Scalar(0, 255, 255),
            1);

        SaveImageWithAnnotations("11-canny-gap-closed", true, colorMask, new List<DebugTextAnnotation>
        {
            DebugText(
                $"Weiss=lokale Gewinner-Canny-Kontur  Gruen={bridges.Count} durch ABS-Diff belegte 1-2-Pixel-Luecke(n)  Gelb=Projektilbereich  Konturuebernahme unabhaengig von V-Erkennung",
                12f, 28f, 0.52d, true)
        });
        colorMask.release();
    }

    /// <summary>
    /// Builds the mask added for one candidate and returns it as a new Mat the caller must release,
    /// with acceptedCannyContour receiving the contour it came from. Complete-contour candidates
    /// use their filled source contours. Others use edge evidence near the source contours, or all
    /// of it when validated, then fill the external outlines and dilate. A null candidate or empty
    /// evidence yields two empty Mats.
    /// </summary>
    private Mat BuildUniformOldArrowMaskAddition(
        ArrowCandidate candidate,
        Mat edgeEvidence,
        Mat syntheticRepairPixels,
        bool evidenceIsValidatedCandidate,
        out Mat acceptedCannyContour)
    {
        // Assigned first so the out parameter is set on every return path, including the early
        // empty return.
        acceptedCannyContour = new Mat();
        if (candidate == null || edgeEvidence == null || edgeEvidence.empty())
        {
            return new Mat();
        }

        // On this path the outline copy comes from ObservedContours, while the returned mask comes
        // from SourceContours.
        if (candidate.HasCompleteContour)
        {
            acceptedCannyContour.create(edgeEvidence.size(), CvType.CV_8UC1);
            acceptedCannyContour.setTo(new Scalar(0));
            Imgproc.drawContours(
                acceptedCannyContour,
                candidate.ObservedContours,
                -1,
                new Scalar(255),
                1);

            // The using blocks dispose the canvas and kernel, but the returned Mat is created
            // outside them and survives. A 3x3 kernel (5x5 on 4K) grows the filled area by 1 (2)
            // pixels on every side.
            using (Mat sourceCoverage = Mat.zeros(edgeEvidence.size(), CvType.CV_8UC1))
            using (Mat coverageElement = Imgproc.getStructuringElement(
                Imgproc.MORPH_RECT,
                new Size(is4KCamera ? 5 : 3, is4KCamera ? 5 : 3)))
            {
                foreach (MatOfPoint contour in candidate.SourceContours)
                {
                    // Thickness -1 fills each contour, so the coverage includes interiors, not
                    // just outlines.
                    Imgproc.drawContours(sourceCoverage, new List<MatOfPoint> { contour }, -1, new Scalar(255), -1);
                }
                Mat sourceCoverageWithMargin = new Mat();
                Imgproc.dilate(sourceCoverage, sourceCoverageWithMargin, coverageElement);
                ApplyProjectionAreaMask(sourceCoverageWithMargin);
                return sourceCoverageWithMargin;
            }
        }

        Mat sourceContourSupport = null;
        Mat supportElement = null;
        Mat supportedCannyEdges;
        if (evidenceIsValidatedCandidate)
        {
            supportedCannyEdges = edgeEvidence.clone();
        }
        else
        {
            sourceContourSupport = Mat.zeros(edgeEvidence.size(), CvType.CV_8UC1);
            // The one-pixel outline is dilated into a band reaching 1 pixel (2 on 4K) on either
            // side.
            Imgproc.drawContours(sourceContourSupport, candidate.SourceContours, -1, new Scalar(255), 1);
            int supportMargin = is4KCamera ? 5 : 3;
            supportElement = Imgproc.getStructuringElement(
                Imgproc.MORPH_RECT,
                new Size(supportMargin, supportMargin));
            Imgproc.dilate(sourceContourSupport, sourceContourSupport, supportElement);

            supportedCannyEdges = new Mat();
            // Only edge pixels inside that band survive, which drops edges from unrelated
            // structures elsewhere in the frame.
            Core.bitwise_and(edgeEvidence, sourceContourSupport, supportedCannyEdges);
            // If no edge falls in the band, the source outlines are drawn instead, so missing the
            // band alone does not leave this branch with no support.
            if (Core.countNonZero(supportedCannyEdges) == 0)
            {
                Imgproc.drawContours(
                    supportedCannyEdges,
                    candidate.SourceContours,
                    -1,
                    new Scalar(255),
                    1);
            }
        }
        ApplyProjectionAreaMask(supportedCannyEdges);

        // The out contour is the supported edges minus synthetic repair pixels. closedContour is
        // cloned from supportedCannyEdges, not from this copy, so the returned mask still contains
        // those pixels.
        acceptedCannyContour = supportedCannyEdges.clone();
        // A repair mask of a different size is ignored rather than applied.
        if (syntheticRepairPixels != null &&
            !syntheticRepairPixels.empty() &&
            syntheticRepairPixels.rows() == acceptedCannyContour.rows() &&
            syntheticRepairPixels.cols() == acceptedCannyContour.cols())
        {
            Mat retainApprovedSupport = new Mat();
            // Inverting and then ANDing clears exactly the pixels set in syntheticRepairPixels.
            Core.bitwise_not(syntheticRepairPixels, retainApprovedSupport);
            Core.bitwise_and(acceptedCannyContour, retainApprovedSupport, acceptedCannyContour);
            retainApprovedSupport.release();
        }

        // Close tiny endpoint gaps of the validated current contour only. First select the outer
        // silhouette of the source contours already present in this candidate, then repair that
        // same silhouette. Both steps stay within the projectile ROI.
        Mat closedContour = supportedCannyEdges.clone();
        ApplyProjectionAreaMask(closedContour);
        List<MatOfPoint> closedContours = new List<MatOfPoint>();
        // findContours runs on its own clone, so closedContour stays intact as the drawing target.
        Mat closedHierarchy = closedContour.clone();
        Mat findContourHierarchy = new Mat();
        Imgproc.findContours(
            closedHierarchy,
            closedContours,
            findContourHierarchy,
            Imgproc.RETR_EXTERNAL,
            Imgproc.CHAIN_APPROX_NONE);
        // Filling each outermost outline paints its interior and covers any holes; an open stroke
        // encloses nothing and stays near its traced width.
        Imgproc.drawContours(closedContour, closedContours, -1, new Scalar(255), Core.FILLED);
        foreach (MatOfPoint contour in closedContours)
        {
            contour.release();
        }
        closedHierarchy.release();
        findContourHierarchy.release();

        // With a 3x3 kernel (5x5 on 4K), dilation bridges gaps of up to 2 (4) pixels. For example,
        // endpoints at x=0 and x=3 grow to cover 0..1 and 2..4, which touch.
        int connectionRadius = is4KCamera ? 5 : 3;
        Mat connectionElement = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT,
            new Size(connectionRadius, connectionRadius));
        Mat result = new Mat();
        Imgproc.dilate(closedContour, result, connectionElement);
        // Dilation can push pixels past the earlier masking, so ApplyProjectionAreaMask is applied
        // again.
        ApplyProjectionAreaMask(result);

        // The null-conditional release covers the validated branch, where these two Mats were
        // never created.
        sourceContourSupport?.release();
        supportElement?.release();
        supportedCannyEdges.release();
        closedContour.release();
        connectionElement.release();
        return result;
    }
    /// <summary>
    /// Returns 0 for a null or empty mask instead of calling countNonZero on it.
    /// </summary>
    private static int CountMaskPixels(Mat mask)
    {
        return mask != null && !mask.empty() ? Core.countNonZero(mask) : 0;
    }

    /// <summary>
    /// Edge-pair and long single-edge candidates always qualify. Other candidates need a box
    /// diagonal reaching the scaled threshold, plus either a sparse mask or a clearly non-convex
    /// contour.
    /// </summary>
    private bool ShouldCompleteAcceptedProjectileSurface(ArrowCandidate candidate, Mat acceptedMask)
    {
        if (candidate == null || acceptedMask == null || acceptedMask.empty())
        {
            return false;
        }

        if (candidate.HasProjectileEdgePair || IsLongSingleProjectileEdge(candidate))
        {
            return true;
        }

        Rect bounds = candidate.BoundingRect;
        // A degenerate box returns false here, before its area is used below.
        if (bounds.width <= 0 || bounds.height <= 0)
        {
            return false;
        }
        double resolutionScale = is4KCamera ? 2.0d : 1.0d;
        // For example, a 30x40 box has a diagonal of 50, which passes only if it is at least
        // ImpactElongatedFieldSpanningRunPercent (doubled on 4K).
        double diagonal = Math.Sqrt((double)bounds.width * bounds.width + (double)bounds.height * bounds.height);
        if (diagonal < ImpactElongatedFieldSpanningRunPercent * resolutionScale)
        {
            return false;
        }

        double boundsArea = Math.Max(1.0d, (double)bounds.width * bounds.height);
        // For example, 250 set pixels in a 30x40 box give 250/1200 ≈ 0.21, which is at most 0.24,
        // so the method returns true.
        double contourDensity = Core.countNonZero(acceptedMask) / boundsArea;
        double hullArea = candidate.Hull == null || candidate.Hull.empty()
            ? 0.0d
            : Math.Abs(Imgproc.contourArea(candidate.Hull));
        // Without a usable hull, solidity defaults to 1.0, leaving the density test as the
        // deciding condition unless OperatingWhiteBackgroundPercentile exceeds 1.
        double solidity = hullArea > 0.0d ? candidate.ContourArea / hullArea : 1.0d;

        return contourDensity <= 0.24d || solidity < OperatingWhiteBackgroundPercentile;
    }

    /// <summary>
    /// Tries to grow baseMask with nearby above-threshold pixels of rawDifference, working in a
    /// window around the candidate box. A difference blob is kept only if it touches the slightly
    /// grown base. The result is accepted only if it adds enough pixels without exceeding a size
    /// cap. On success completedMask is a new full-size Mat for the caller; otherwise it is null
    /// and addedPixels is 0.
    /// </summary>
    private bool TryCompleteAcceptedProjectileSurfaceFromDifference(
        ArrowCandidate candidate,
        Mat baseMask,
        Mat rawDifference,
        out Mat completedMask,
        out int addedPixels,
        out double supportThreshold)
    {
        // Outputs are reset first, so every early false return leaves them null or zero.
        completedMask = null;
        addedPixels = 0;
        supportThreshold = 0.0d;
        if (candidate == null || baseMask == null || baseMask.empty() ||
            rawDifference == null || rawDifference.empty() ||
            baseMask.rows() != rawDifference.rows() || baseMask.cols() != rawDifference.cols())
        {
            return false;
        }

        int resolutionScale = is4KCamera ? 2 : 1;
        // The tip gap is 4 pixels (8 on 4K), and the window margin adds 2 (4) more, giving 6
        // pixels around the box (12 on 4K).
        int maximumTipGap = 4 * resolutionScale;
        Rect bounds = candidate.BoundingRect;
        int surroundMargin = maximumTipGap + 2 * resolutionScale;
        int left = Math.Max(0, bounds.x - surroundMargin);
        int top = Math.Max(0, bounds.y - surroundMargin);
        // Bounds are clamped to the image, so a box at the border gets a truncated window, and an
        // empty window returns false.
        int right = Math.Min(rawDifference.cols(), bounds.x + bounds.width + surroundMargin);
        int bottom = Math.Min(rawDifference.rows(), bounds.y + bounds.height + surroundMargin);
        if (right <= left || bottom <= top)
        {
            return false;
        }

        Rect localRange = new Rect(left, top, right - left, bottom - top);
        Mat localDifference = rawDifference.submat(localRange);
        Mat localBaseMask = baseMask.submat(localRange);
        Mat localCurrentMask = GetShootingAreaRoiMask(rawDifference.size(), localRange);

        // The threshold is the window's masked median plus 2, at least 4, and capped by
        // OperatingWhiteAbsoluteTolerance. For example, a median of 3 gives max(4,5)=5, then
        // min(tolerance,5).
        double localBackground = GetMaskedDifferencePercentile(localDifference, localCurrentMask, 0.50d);
        supportThreshold = Math.Min(
            OperatingWhiteAbsoluteTolerance,
            Math.Max(4.0d, localBackground + 2.0d));

        Mat localSupport = new Mat();
        // THRESH_BINARY keeps values strictly above threshold-0.5, so with a threshold of 5,
        // integer differences of 5 and up pass.
        Imgproc.threshold(localDifference, localSupport, supportThreshold - 0.5d, 255d, Imgproc.THRESH_BINARY);

        int removalRadius = resolutionScale;
        Mat removalElement = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT,
            new Size(2 * removalRadius + 1, 2 * removalRadius + 1));

        // A 3x3 closing (5x5 on 4K) joins support pixels separated by about one pixel before
        // components are extracted.
        Imgproc.morphologyEx(localSupport, localSupport, Imgproc.MORPH_CLOSE, removalElement);
        // The ellipse is 9 pixels across (17 on 4K), so support must lie within about 4 (8) pixels
        // of the base mask.
        int retentionRadius = maximumTipGap * 2 + 1;
        Mat localRetention = Imgproc.getStructuringElement(
            Imgproc.MORPH_ELLIPSE,
            new Size(retentionRadius, retentionRadius));
        Mat diffusionRetention = new Mat();
        Imgproc.dilate(localBaseMask, diffusionRetention, localRetention);
        Core.bitwise_and(localSupport, diffusionRetention, localSupport);

        // When oldArrowMask matches the image size, support is also limited to its set pixels;
        // otherwise this limit is skipped.
        if (oldArrowMask != null && !oldArrowMask.empty() &&
            oldArrowMask.rows() == rawDifference.rows() && oldArrowMask.cols() == rawDifference.cols())
        {
            Mat localProjectileHistory = oldArrowMask.submat(localRange);
            Core.bitwise_and(localSupport, localProjectileHistory, localSupport);
            localProjectileHistory.release();
        }

        Mat localSupportClosingElement = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT,
            new Size(2 * removalRadius + 1, 2 * removalRadius + 1));
        Mat localAcceptedBase = new Mat();
        // The base is grown by one pixel (two on 4K). A component must overlap this grown base,
        // which rejects separate blobs elsewhere in the window.
        Imgproc.dilate(localBaseMask, localAcceptedBase, localSupportClosingElement);

        Mat localSupportForComponents = localSupport.clone();
        List<MatOfPoint> localComponentContours = new List<MatOfPoint>();
        Mat localComponentHierarchy = new Mat();
        Imgproc.findContours(
            localSupportForComponents,
            localComponentContours,
            localComponentHierarchy,
            Imgproc.RETR_EXTERNAL,
            Imgproc.CHAIN_APPROX_SIMPLE);

        Mat localAcceptedComponents = Mat.zeros(localDifference.size(), CvType.CV_8UC1);
        Mat localSingleComponent = Mat.zeros(localDifference.size(), CvType.CV_8UC1);
        Mat localComponentIntersection = new Mat();
        // Each component is drawn filled on a cleared scratch Mat and tested alone, so one
        // touching component cannot pull in another.
        foreach (MatOfPoint contour in localComponentContours)
        {
            localSingleComponent.setTo(new Scalar(0));
            Imgproc.drawContours(
                localSingleComponent,
                new List<MatOfPoint> { contour },
                -1,
                new Scalar(255),
                -1);
            Core.bitwise_and(localSingleComponent, localAcceptedBase, localComponentIntersection);
            if (Core.countNonZero(localComponentIntersection) == 0)
            {
                continue;
            }

            Core.bitwise_or(localAcceptedComponents, localSingleComponent, localAcceptedComponents);
        }

        // The combined mask is base OR accepted components, so acceptedCount never falls below the
        // base count within the window.
        Mat localCombined = localBaseMask.clone();
        Core.bitwise_or(localCombined, localAcceptedComponents, localCombined);
        // Only base pixels inside the window are counted, and the floor of 1 keeps the limits
        // below positive for an empty base.
        int baseCount = Math.Max(1, Core.countNonZero(localBaseMask));
        int acceptedCount = Core.countNonZero(localCombined);
        addedPixels = Math.Max(0, acceptedCount - baseCount);

        // Only components that touch the accepted base surface within the tiny diffusion radius
        // were kept above. This permits a narrow endpoint tongue, but rejects a disconnected
        // cloud or block elsewhere in the nominal ROI.
        int minimumTongueArea = Math.Max(4, (int)Math.Ceiling(baseCount * 0.03d));
        int maximumProjectileExtent = baseCount * (is4KCamera ? 8 : 6);
        bool accept = addedPixels >= minimumTongueArea &&
                      acceptedCount <= maximumProjectileExtent;

        if (accept)
        {
            // Only the window region is overwritten, and only in a clone, so baseMask itself and
            // pixels outside the window keep their values.
            completedMask = baseMask.clone();
            Mat completedLocalRange = completedMask.submat(localRange);
            localCombined.copyTo(completedLocalRange);
            completedLocalRange.release();
            ApplyProjectionAreaMask(completedMask);
            Debug.Log(string.Format(
                "Arrow accepted surface completed from bounded local ABS diff: basePixels={0} addedPixels={1} finalPixels={2} supportThreshold={3:0.0} corridorRadius={4}px",
                baseCount,
                addedPixels,
                acceptedCount,
                supportThreshold,
                maximumTipGap));
        }
        else
        {
            Debug.Log(string.Format(
                "Arrow local ABS-diff surface completion kept original mask: basePixels={0} proposedAddedPixels={1} proposedFinalPixels={2} supportThreshold={3:0.0} maximumFinalPixels={4}",
                baseCount,
                addedPixels,
                acceptedCount,
                supportThreshold,
                maximumProjectileExtent));
            // Reset after logging, so the log shows the proposed count while the caller receives
            // 0.
            addedPixels = 0;
            // No partial mask is returned from this path.
        }

        // Local Mats are released on both outcomes, leaving completedMask as the only Mat handed
        // back.
        foreach (MatOfPoint contour in localComponentContours)
        {
            contour.release();
        }
        localDifference.release();
        localBaseMask.release();
        localCurrentMask.release();
        localSupport.release();
        removalElement.release();
        localRetention.release();
        diffusionRetention.release();
        localSupportClosingElement.release();
        localAcceptedBase.release();
        localSupportForComponents.release();
        localComponentHierarchy.release();
        localAcceptedComponents.release();
        localSingleComponent.release();
        localComponentIntersection.release();
        localCombined.release();
        return accept;
    }

    /// <summary>
    /// Labels how the accepted mask was formed, in this precedence: none, edge pair, long open
    /// contour, filled contour. A bridge suffix is added when ReconstructedBridges is non-empty.
    /// </summary>
    private string GetAcceptedProjectileMaskModeGerman(ArrowCandidate candidate)
    {
        if (candidate == null)
        {
            return "keine";
        }

        string bridgeText = candidate.ReconstructedBridges.Count > 0
            ? " mit Altmaskenbruecke"
            : "";

        if (candidate.HasProjectileEdgePair)
        {
            return "Kantenpaar physisch verbreitert" + bridgeText;
        }

        bool isLongerOpenContour = IsLongSingleProjectileEdge(candidate);
        return (isLongerOpenContour
            ? "offene Kontur schmal verbreitert"
            : "Kontur gefuellt") + bridgeText;
    }

    /// <summary>
    /// English counterpart of the German label, using the same precedence, so both languages
    /// describe the same case.
    /// </summary>
    private string GetAcceptedProjectileMaskModeEnglish(ArrowCandidate candidate)
    {
        if (candidate == null)
        {
            return "none";
        }

        string bridgeText = candidate.ReconstructedBridges.Count > 0
            ? " with old-mask bridge"
            : "";

        if (candidate.HasProjectileEdgePair)
        {
            return "physically widened edge pair" + bridgeText;
        }

        bool isLongerOpenContour = IsLongSingleProjectileEdge(candidate);
        return (isLongerOpenContour
            ? "narrowly widened open contour"
            : "filled contour") + bridgeText;
    }
    /// <summary>
    /// A missing or mismatched oldArrowMask hands everything to ResetOldArrowMasks. Otherwise only
    /// a missing or mismatched wobble mask is rebuilt, as a copy of oldArrowMask.
    /// </summary>
    private void EnsureOldArrowMasks(Size size)
    {
        // Size holds doubles, so they are cast for comparison with rows() and cols().
        int rows = (int)size.height;
        int cols = (int)size.width;

        if (oldArrowMask == null || oldArrowMask.empty() || oldArrowMask.rows() != rows || oldArrowMask.cols() != cols)
        {
            ResetOldArrowMasks(size);
            return;
        }

        if (oldArrowWobbleMask == null || oldArrowWobbleMask.empty() ||
            oldArrowWobbleMask.rows() != rows || oldArrowWobbleMask.cols() != cols)
        {
            if (oldArrowWobbleMask != null)
            {
                oldArrowWobbleMask.release();
            }
            oldArrowWobbleMask = oldArrowMask.clone();
        }
    }

    /// <summary>
    /// Removes a newly accepted projectile from the persistent masks. Its exact pixels leave
    /// oldArrowMask, and a dilated reserve around it leaves oldArrowWobbleMask. A null or empty
    /// input changes nothing.
    /// </summary>
    private void UpdateOldArrowMasks(Mat acceptedProjectileMask)
    {
        if (acceptedProjectileMask == null || acceptedProjectileMask.empty())
        {
            return;
        }

        // Runs first so the bitwise operations below work on masks of the input's size.
        EnsureOldArrowMasks(acceptedProjectileMask.size());

        Mat acceptedMask = acceptedProjectileMask.clone();
        ApplyProjectionAreaMask(acceptedMask);

        Mat notAcceptedMask = new Mat();
        Core.bitwise_not(acceptedMask, notAcceptedMask);
        Core.bitwise_and(oldArrowMask, notAcceptedMask, oldArrowMask);

        Mat wobbleReserve = acceptedMask.clone();
        // The reserve kernel is 5x5 (9x9 on 4K), so the wobble mask also loses a 2 (4) pixel band
        // around the accepted area.
        int wobbleRadius = is4KCamera ? 4 : 2;
        Mat wobbleElement = Imgproc.getStructuringElement(
            Imgproc.MORPH_RECT,
            new Size(wobbleRadius * 2 + 1, wobbleRadius * 2 + 1)
        );
        Imgproc.dilate(wobbleReserve, wobbleReserve, wobbleElement);
        ApplyProjectionAreaMask(wobbleReserve);

        Mat notWobbleReserve = new Mat();
        Core.bitwise_not(wobbleReserve, notWobbleReserve);
        Core.bitwise_and(oldArrowWobbleMask, notWobbleReserve, oldArrowWobbleMask);

        // This AND keeps the wobble mask a subset of oldArrowMask.
        Core.bitwise_and(oldArrowWobbleMask, oldArrowMask, oldArrowWobbleMask);

        Debug.Log(string.Format(
            "Arrow old-mask update: exactPixels={0} wobbleReservePixels={1} reserve={2}x{3}",
            Core.countNonZero(acceptedMask),
            Core.countNonZero(wobbleReserve),
            wobbleRadius * 2 + 1,
            wobbleRadius * 2 + 1
        ));

        acceptedMask.release();
        notAcceptedMask.release();
        wobbleReserve.release();
        wobbleElement.release();
        notWobbleReserve.release();
    }
    /// <summary>
    /// Accumulates accepted contours into oldArrowCannyContourMask by OR, but only while
    /// WriteDebugImages is set.
    /// </summary>
    private void UpdateOldArrowCannyContourMask(Mat acceptedCannyContour)
    {
        if (!WriteDebugImages || acceptedCannyContour == null || acceptedCannyContour.empty())
        {
            return;
        }

        if (oldArrowCannyContourMask == null || oldArrowCannyContourMask.empty() ||
            oldArrowCannyContourMask.rows() != acceptedCannyContour.rows() ||
            oldArrowCannyContourMask.cols() != acceptedCannyContour.cols())
        {
            if (oldArrowCannyContourMask != null)
            {
                oldArrowCannyContourMask.release();
            }
            // A size change discards the accumulated contours and restarts from zeros.
            oldArrowCannyContourMask = Mat.zeros(acceptedCannyContour.size(), CvType.CV_8UC1);
        }

        Core.bitwise_or(oldArrowCannyContourMask, acceptedCannyContour, oldArrowCannyContourMask);
    }
}
