/*
 * Recovers projected ArUco markers that a first decode missed, by two routes: re-running the
 * decoder on many contrast and threshold variants of a crop anchored at the missing marker's frame
 * corner, and, when the decoder still cannot read it, building the marker's quadrilateral from a
 * changed region in a difference image. Both routes write into the same expectedDetections
 * dictionary keyed by marker id, which later steps read as the set of found markers. Frame corners
 * use 0 for top-left, 1 for top-right, 2 for bottom-left and 3 for bottom-right, mirrored when
 * RotateDebugImages180 is set. Recovered quadrilaterals are stored top-left, top-right,
 * bottom-right, bottom-left, then cyclically rotated so the corner facing away from the other
 * markers lands in a slot fixed per id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using OpenCVForUnity.CoreModule;
using Rect = OpenCVForUnity.CoreModule.Rect;
using OpenCVForUnity.UtilsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.VideoioModule;
using OpenCVForUnity.ImgcodecsModule;
using Newtonsoft.Json;
using DG.Tweening;
using OpenCVForUnity.ArucoModule;
using System.Linq;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Finds the best square-like changed blob inside broadSearchRect and returns it padded in
    /// frame coordinates, plus its corner matrix. Returns false when no contour passes the filters,
    /// and may return true while geometricCorners is still null if the blob does not simplify to a
    /// convex quadrilateral.
    /// </summary>
    private bool TryFindChangedArucoRegion(Mat difference, Mat localizationEdges, Rect broadSearchRect, int expectedId, out Rect localizedRect, out Mat geometricCorners)
    {
        localizedRect = new Rect(0, 0, 0, 0);
        geometricCorners = null;

        // Both ROI Mats are views into the caller's images; releasing them below frees only the
        // headers, not the caller's pixels.
        Mat roiDifference = new Mat(difference, broadSearchRect);
        Mat blurredDifference = new Mat();
        Imgproc.GaussianBlur(roiDifference, blurredDifference, new Size(3, 3), 0);

        // Otsu is deliberately local to this searchRect rather than a whole-rail or global threshold.
        Mat binaryMask = new Mat();
        Imgproc.threshold(blurredDifference, binaryMask, 0, 255, Imgproc.THRESH_BINARY | Imgproc.THRESH_OTSU);

        // The same kernel closes small gaps in both the Otsu mask and the edge map, so the two
        // contour passes see similarly joined shapes.
        int maskKernelSize = is4KCamera ? 5 : 3;
        Mat structuringElement = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new Size(maskKernelSize, maskKernelSize));
        Imgproc.morphologyEx(binaryMask, binaryMask, Imgproc.MORPH_CLOSE, structuringElement);

        Mat localROIEdges = new Mat(localizationEdges, broadSearchRect);
        Mat dilatedEdges = localROIEdges.clone();
        Imgproc.morphologyEx(dilatedEdges, dilatedEdges, Imgproc.MORPH_CLOSE, structuringElement);

        double bestScore = double.MinValue;
        Rect bestLocalRect = new Rect(0, 0, 0, 0);
        List<Point> bestContourPoints = null;

        // bestScore, bestLocalRect and bestContourPoints are shared by reference across both
        // passes. The mask pass gets a 1.25 weight, so an edge contour only wins if its raw score
        // is clearly higher.
        ScoreChangedArucoContours(binaryMask, broadSearchRect, expectedId, 1.25, ref bestScore, ref bestLocalRect, ref bestContourPoints);
        ScoreChangedArucoContours(dilatedEdges, broadSearchRect, expectedId, 1.0, ref bestScore, ref bestLocalRect, ref bestContourPoints);

        roiDifference.release();
        blurredDifference.release();
        binaryMask.release();
        localROIEdges.release();
        dilatedEdges.release();
        structuringElement.release();

        // bestScore keeps its start value only when no contour in either pass survived the
        // filters.
        if (bestScore == double.MinValue || bestContourPoints == null)
        {
            return false;
        }

        // The padding is ImpactWeakMinimumSeedCoverage times the larger side, at least 4 pixels.
        // The rect is shifted from ROI to frame coordinates and passed to ClampRect with the edge
        // image size.
        int seedPadding = Math.Max(4, (int)Math.Round(Math.Max(bestLocalRect.width, bestLocalRect.height) * ImpactWeakMinimumSeedCoverage));
        localizedRect = ClampRect(
            broadSearchRect.x + bestLocalRect.x - seedPadding,
            broadSearchRect.y + bestLocalRect.y - seedPadding,
            bestLocalRect.width + seedPadding * 2,
            bestLocalRect.height + seedPadding * 2,
            localizationEdges.width(),
            localizationEdges.height());
        // Corners come from the winning contour's own points, not from the padded rect.
        geometricCorners = BuildGeometricArucoCorners(bestContourPoints, broadSearchRect);
        return localizedRect.width > 0 && localizedRect.height > 0;
    }

    /// <summary>
    /// Scores every outer contour of binaryMask and replaces the shared best only when a score
    /// beats it. Contour coordinates are local to broadSearchRect.
    /// </summary>
    private void ScoreChangedArucoContours(Mat binaryMask, Rect broadSearchRect, int expectedId, double sourceWeight, ref double bestScore, ref Rect bestLocalRect, ref List<Point> bestContourPoints)
    {
        // findContours runs on a clone, leaving the caller's mask untouched.
        Mat contourMask = binaryMask.clone();
        List<MatOfPoint> contours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        Imgproc.findContours(contourMask, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);

        // Score contours by physical evidence: size, aspect ratio, fill, and expected corner orientation.
        // Where the changed component lies relative to the condition-frame centre is not a pass/fail
        // signal. A marker partly cropped by the moving holder should still be able to produce a seed.
        int expectedFrameCorner = ProjectedArucoFrameCornerIndex(expectedId);
        // The expected corner is a vertex of the search rect in local coordinates: indices 1 and 3
        // sit on the right edge, 2 and 3 on the bottom edge.
        double expectedCornerX = expectedFrameCorner == 1 || expectedFrameCorner == 3 ? broadSearchRect.width : 0.0;
        double expectedCornerY = expectedFrameCorner == 2 || expectedFrameCorner == 3 ? broadSearchRect.height : 0.0;
        // Example: a 1000x800 mask with a 1000x800 search rect gives minimumWidth max(10, 5.71) =
        // 10 and minimumArea max(64, 120) = 120.
        double minimumWidth = Math.Max(10, Math.Min(binaryMask.width(), binaryMask.height()) / 140.0);
        double minimumArea = Math.Max(64, broadSearchRect.width * broadSearchRect.height * 0.00015);
        foreach (MatOfPoint contour in contours)
        {
            Rect boundingRect = Imgproc.boundingRect(contour);
            double aspect = Math.Max(boundingRect.width, boundingRect.height) / Math.Max(1.0, Math.Min(boundingRect.width, boundingRect.height));
            double contourArea = Math.Abs(Imgproc.contourArea(contour));
            double fillRatio = contourArea / Math.Max(1.0, boundingRect.width * (double)boundingRect.height);

            // Rejects specks, elongated shapes with a long-to-short side ratio above 2.2, and
            // outlines whose area fills less than 30% of their bounding box.
            if (boundingRect.width < minimumWidth || boundingRect.height < minimumWidth || contourArea < minimumArea || aspect > 2.2 || fillRatio < 0.30)
            {
                continue;
            }

            // A blob wider or taller than 52% of the search rect is treated as bulk motion rather
            // than one marker.
            if (boundingRect.width > broadSearchRect.width * 0.52 || boundingRect.height > broadSearchRect.height * 0.52)
            {
                continue;
            }

            double centerX = boundingRect.x + boundingRect.width * 0.5;
            double centerY = boundingRect.y + boundingRect.height * 0.5;
            double expectedCornerDeltaX = centerX - expectedCornerX;
            double expectedCornerDeltaY = centerY - expectedCornerY;
            // Distance from the blob centre to the expected corner, divided by the search-rect
            // diagonal, so it runs from 0 at the corner to about 1 at the far corner.
            double expectedCornerDistance = Math.Sqrt(expectedCornerDeltaX * expectedCornerDeltaX + expectedCornerDeltaY * expectedCornerDeltaY)
                / Math.Max(1.0, Math.Sqrt(broadSearchRect.width * broadSearchRect.width + broadSearchRect.height * broadSearchRect.height));
            double squareness = 1.0 / aspect;
            // Larger, fuller, squarer blobs score higher, and the score falls as the blob moves
            // away from the expected corner. The 0.10 floor keeps the divisor from reaching zero.
            double score = contourArea * fillRatio * squareness * sourceWeight / Math.Max(0.10, OperatingWhiteRelativeTolerance + expectedCornerDistance * 1.8);

            if (score > bestScore)
            {
                bestScore = score;
                bestLocalRect = boundingRect;
                // toList makes a managed copy, so the winning points survive the contour releases
                // below.
                bestContourPoints = contour.toList();
            }
        }

        foreach (MatOfPoint contour in contours)
        {
            contour.release();
        }
        contourMask.release();
        hierarchy.release();
    }

    /// <summary>
    /// Simplifies a local contour to a convex four-point polygon, moves it into frame coordinates,
    /// orders it and packs it as a corner matrix. Returns null at any failed step: fewer than 4
    /// points, not 4 vertices after simplification, not convex, or ambiguous ordering.
    /// </summary>
    private Mat BuildGeometricArucoCorners(List<Point> localContourPoints, Rect broadSearchRect)
    {
        if (localContourPoints == null || localContourPoints.Count < 4)
        {
            return null;
        }

        MatOfPoint2f rawContourCorners = new MatOfPoint2f();
        rawContourCorners.fromList(localContourPoints);
        MatOfPoint2f approximatedCorners = new MatOfPoint2f();
        double perimeter = Imgproc.arcLength(rawContourCorners, true);
        // The tolerance is 3.5% of the perimeter, at least 2 pixels; a 200-pixel outline gives 7
        // pixels, enough to flatten a ragged edge into one side.
        Imgproc.approxPolyDP(rawContourCorners, approximatedCorners, Math.Max(2.0, perimeter * 0.035), true);
        List<Point> quadrilateralPoints = approximatedCorners.toList();
        rawContourCorners.release();
        approximatedCorners.release();
        if (quadrilateralPoints.Count != 4)
        {
            return null;
        }

        MatOfPoint convexityCheckPoints = new MatOfPoint();
        convexityCheckPoints.fromList(quadrilateralPoints);
        bool convex = Imgproc.isContourConvex(convexityCheckPoints);
        convexityCheckPoints.release();
        if (!convex)
        {
            return null;
        }

        // Adds the search-rect origin, so the corners are in full-frame pixels before ordering.
        for (int i = 0; i < quadrilateralPoints.Count; i++)
        {
            quadrilateralPoints[i] = new Point(quadrilateralPoints[i].x + broadSearchRect.x, quadrilateralPoints[i].y + broadSearchRect.y);
        }

        Point[] orderedCorners = OrderArucoQuadrilateral(quadrilateralPoints);
        if (orderedCorners == null)
        {
            return null;
        }

        MatOfPoint2f orderedCornerPoints = new MatOfPoint2f();
        orderedCornerPoints.fromArray(orderedCorners);
        Mat orderedCornerMatrix = new Mat();
        // Transposing the 4x1 two-channel point Mat gives a 1x4 row, the layout ArUco detection
        // uses for one marker's corners.
        Core.transpose(orderedCornerPoints, orderedCornerMatrix);
        orderedCornerPoints.release();
        return orderedCornerMatrix;
    }

    /// <summary>
    /// Assigns roles by extremes: smallest x+y is top-left, largest x+y bottom-right, largest x-y
    /// top-right, smallest x-y bottom-left. For (0,0),(10,0),(10,10),(0,10) this returns them in
    /// that order. Ties keep the first point seen.
    /// </summary>
    private static Point[] OrderArucoQuadrilateral(List<Point> points)
    {
        if (points == null || points.Count != 4)
        {
            return null;
        }

        Point topLeft = null;
        Point topRight = null;
        Point bottomRight = null;
        Point bottomLeft = null;
        double topLeftSum = double.MaxValue;
        double bottomRightSum = double.MinValue;
        double topRightDifference = double.MinValue;
        double bottomLeftDifference = double.MaxValue;

        foreach (Point point in points)
        {
            double sum = point.x + point.y;
            double difference = point.x - point.y;
            if (sum < topLeftSum)
            {
                topLeftSum = sum;
                topLeft = point;
            }
            if (sum > bottomRightSum)
            {
                bottomRightSum = sum;
                bottomRight = point;
            }
            if (difference > topRightDifference)
            {
                topRightDifference = difference;
                topRight = point;
            }
            if (difference < bottomLeftDifference)
            {
                bottomLeftDifference = difference;
                bottomLeft = point;
            }
        }

        // If one point won two roles, the set holds fewer than four entries and the shape is
        // rejected.
        HashSet<Point> uniquePoints = new HashSet<Point>();
        uniquePoints.Add(topLeft);
        uniquePoints.Add(topRight);
        uniquePoints.Add(bottomRight);
        uniquePoints.Add(bottomLeft);
        if (uniquePoints.Count != 4)
        {
            return null;
        }

        return new Point[] { topLeft, topRight, bottomRight, bottomLeft };
    }

    /// <summary>
    /// Maps each of ids 1, 3, 5 and 7 to the slot in its four-corner list that its outward corner
    /// must occupy; any other id gives -1, which makes orientation fail.
    /// </summary>
    private static int ProjectedArucoOuterCornerIndex(int markerId)
    {
        // The condition-frame marker IDs identify physical corners, not just lookup slots.
        // This fixed relationship lets a partly cropped marker vote for its outer corner
        // even when the recognition library returns unreadable bits.
        switch (markerId)
        {
            case 1: return 0;
            case 3: return 1;
            case 5: return 3;
            case 7: return 2;
            default: return -1;
        }
    }

    /// <summary>
    /// Packs a point list into the same 1x4 corner layout as BuildGeometricArucoCorners.
    /// </summary>
    private static Mat BuildArucoCornerMatrix(List<Point> points)
    {
        MatOfPoint2f cornerPoints = new MatOfPoint2f();
        cornerPoints.fromList(points);
        Mat cornerMatrix = new Mat();
        Core.transpose(cornerPoints, cornerMatrix);
        cornerPoints.release();
        return cornerMatrix;
    }

    /// <summary>
    /// Rotates a recovered quadrilateral so its outward corner sits at the id's fixed slot. Outward
    /// means farthest from a reference point that averages the candidate's centre with the centre
    /// of every detection that has four corners.
    /// </summary>
    private static bool TryOrientGeometricArucoCorners(int expectedId, Mat geometricCorners,
                                                        Dictionary<int, ProjectedArucoDetection> expectedDetections,
                                                        out Mat orientedCorners, out Point selectedOuterPoint,
                                                        out Point markerCenterReference)
    {
        orientedCorners = null;
        selectedOuterPoint = new Point();
        markerCenterReference = new Point();

        List<Point> points = GetMarkerCornerPoints(geometricCorners);
        int outerCornerIndex = ProjectedArucoOuterCornerIndex(expectedId);
        if (points.Count != 4 || outerCornerIndex < 0)
        {
            return false;
        }

        Point geometricCenter = new Point();
        foreach (Point point in points)
        {
            geometricCenter += point;
        }
        geometricCenter /= points.Count;

        // The candidate's own centre counts as the first of detectedMarkerCount centres.
        markerCenterReference += geometricCenter;
        int detectedMarkerCount = 1;
        foreach (ProjectedArucoDetection detection in expectedDetections.Values)
        {
            List<Point> detectedMarkerCorners = GetMarkerCornerPoints(detection.Corners);
            if (detectedMarkerCorners.Count != 4)
            {
                continue;
            }

            Point detectedCenter = new Point();
            foreach (Point point in detectedMarkerCorners)
            {
                detectedCenter += point;
            }
            markerCenterReference += detectedCenter / detectedMarkerCorners.Count;
            detectedMarkerCount++;
        }
        markerCenterReference /= Math.Max(1, detectedMarkerCount);

        int outwardCornerIndex = 0;
        double largestDistance = double.MinValue;
        for (int i = 0; i < points.Count; i++)
        {
            double distance = Distance(points[i], markerCenterReference);
            if (distance > largestDistance)
            {
                largestDistance = distance;
                outwardCornerIndex = i;
            }
        }

        // Example: outward corner at index 2 and required slot 0 give rotation 2, so oriented[0]
        // is points[2]. Outward 0 and slot 3 give rotation 1, so oriented[3] is points[0].
        int rotation = (outwardCornerIndex - outerCornerIndex + points.Count) % points.Count;
        List<Point> oriented = new List<Point>(points.Count);
        for (int i = 0; i < points.Count; i++)
        {
            oriented.Add(points[(i + rotation) % points.Count]);
        }

        selectedOuterPoint = oriented[outerCornerIndex];
        orientedCorners = BuildArucoCornerMatrix(oriented);
        return true;
    }

    /// <summary>
    /// Checks whether the candidate plus the existing detections form a plausible layout, and only
    /// when every id in ProjectedArUcoMarkerIds would then be present. With any id still missing it
    /// returns true, because there is nothing complete to compare.
    /// </summary>
    private static bool IsPlausibleProjectedDetectionSet(int candidateId, Mat candidateCorners,
                                                         Dictionary<int, ProjectedArucoDetection> expectedDetections,
                                                         Size frameSize)
    {
        if (expectedDetections.Count + 1 < ProjectedArUcoMarkerIds.Length)
        {
            return true;
        }

        List<int> ids = new List<int>();
        List<Mat> corners = new List<Mat>();
        // ids and corners are built in ProjectedArUcoMarkerIds order, with the candidate's corners
        // substituted at its own id.
        foreach (int markerId in ProjectedArUcoMarkerIds)
        {
            if (markerId == candidateId)
            {
                ids.Add(markerId);
                corners.Add(candidateCorners);
                continue;
            }

            ProjectedArucoDetection detection;
            if (!expectedDetections.TryGetValue(markerId, out detection))
            {
                return true;
            }
            ids.Add(markerId);
            corners.Add(detection.Corners);
        }

        // The marker positions go to IsPlausibleProjectedQuadrilateral together with the frame
        // size.
        MatOfPoint2f projectedPositions = getMarkerPositionsWorldSpace(ids, corners);
        List<Point> positions = projectedPositions.toList();
        projectedPositions.release();
        return IsPlausibleProjectedQuadrilateral(positions, frameSize);
    }

    /// <summary>
    /// Accepts a geometric quadrilateral as the detection for expectedId only if it passes, in
    /// order: side-length, frame-half, relative-size, orientation and layout checks. On success it
    /// takes ownership of the oriented corners and releases geometricCorners. On any rejection
    /// geometricCorners stays with the caller.
    /// </summary>
    private bool TryAcceptGeometricProjectedArucoRecovery(int expectedId, Mat geometricCorners, Size frameSize,
                                                          Dictionary<int, ProjectedArucoDetection> expectedDetections,
                                                          Mat differenceDebug)
    {
        // At least two decoded markers are needed, as size references and as anchors for the
        // outward direction.
        if (geometricCorners == null || geometricCorners.empty() || expectedDetections.Count < 2)
        {
            return false;
        }

        List<Point> points = GetMarkerCornerPoints(geometricCorners);
        if (points.Count != 4)
        {
            return false;
        }

        double centerX = 0.0;
        double centerY = 0.0;
        double minSide = double.MaxValue;
        double maxSide = double.MinValue;
        // Sides are taken between consecutive points, which are in perimeter order from
        // OrderArucoQuadrilateral.
        for (int i = 0; i < points.Count; i++)
        {
            centerX += points[i].x;
            centerY += points[i].y;
            double side = Distance(points[i], points[(i + 1) % points.Count]);
            minSide = Math.Min(minSide, side);
            maxSide = Math.Max(maxSide, side);
        }
        centerX /= points.Count;
        centerY /= points.Count;

        // The centre must lie in the half of the frame holding its corner, with a 4% allowance
        // past the midline. In a 1000-pixel-wide frame a right-side marker needs centerX of at
        // least 460.
        int expectedCornerIndex = ProjectedArucoFrameCornerIndex(expectedId);
        bool expectsRight = expectedCornerIndex == 1 || expectedCornerIndex == 3;
        bool expectsBottom = expectedCornerIndex == 2 || expectedCornerIndex == 3;

        // A missing decoded marker is only replaced when the moving evidence forms a square-like
        // region near the marker's physical corner. This is deliberately not a central ROI return.
        if ((expectsRight && centerX < frameSize.width * 0.46) ||
            (!expectsRight && centerX > frameSize.width * 0.54) ||
            (expectsBottom && centerY < frameSize.height * 0.46) ||
            (!expectsBottom && centerY > frameSize.height * 0.54) ||
            minSide < 4.0 || maxSide > minSide * 2.8)
        {
            return false;
        }

        double markerAreaPercent = CalculateArUcoMarkerAreaPercent(frameSize, new List<Mat> { geometricCorners });
        List<double> paperReferences = new List<double>();
        foreach (ProjectedArucoDetection detection in expectedDetections.Values)
        {
            if (detection.AreaPercent > 0.0)
            {
                paperReferences.Add(detection.AreaPercent);
            }
        }
        paperReferences.Sort();
        // Picks the middle element of the sorted positive area percentages; for 0.8, 1.0 and 1.2
        // the reference is 1.0, so areas from 0.30 to 3.20 percent pass.
        double paperReference = paperReferences[paperReferences.Count / 2];
        if (markerAreaPercent < 0.01 || markerAreaPercent < paperReference * 0.30 || markerAreaPercent > paperReference * 3.20)
        {
            return false;
        }

        Mat orientedCorners;
        Point selectedOuterPoint;
        Point markerCenterReference;
        if (!TryOrientGeometricArucoCorners(expectedId, geometricCorners, expectedDetections,
                                            out orientedCorners, out selectedOuterPoint, out markerCenterReference))
        {
            return false;
        }
        // orientedCorners is new here, so it is released on rejection while geometricCorners is
        // left to the caller.
        if (!IsPlausibleProjectedDetectionSet(expectedId, orientedCorners, expectedDetections, frameSize))
        {
            UnityEngine.Debug.Log(string.Format("Projected ArUco geometrically recovered id={0} rejected: outer-corner quadrilateral is not plausible",
                                                expectedId));
            orientedCorners.release();
            return false;
        }
        // From here the dictionary entry owns orientedCorners, and the unoriented input is freed.
        geometricCorners.release();

        expectedDetections[expectedId] = new ProjectedArucoDetection
        {
            MarkerId = expectedId,
            Corners = orientedCorners,
            AreaPercent = markerAreaPercent,
            IsGeometricallyRecovered = true
        };

        // Draws the accepted outline and a filled dot at the outward corner on the debug image.
        // The dot radius is min(width, height)/220, at least 4; a 1080-pixel-high frame gives 5.
        if (differenceDebug != null && !differenceDebug.empty())
        {
            MatOfPoint debugQuad = new MatOfPoint();
            debugQuad.fromList(GetMarkerCornerPoints(orientedCorners));
            Imgproc.polylines(differenceDebug, new List<MatOfPoint> { debugQuad }, true, new Scalar(0, 0, 255), 2);
            Imgproc.circle(differenceDebug, selectedOuterPoint, Math.Max(4, (int)Math.Round(Math.Min(frameSize.width, frameSize.height) / 220.0)),
                           new Scalar(0, 255, 255), -1, Imgproc.LINE_8);
            debugQuad.release();
        }

        // Count - 1 excludes the marker just added, so the log reports how many other markers it
        // was matched against.
        UnityEngine.Debug.Log(string.Format("Projected ArUco geometrically recovered expected id={0}: decoder bits were unreadable, ABS-diff square area={1:0.000}% matched {2} decoded corner markers outer=({3:0.0},{4:0.0}) markerCenterReference=({5:0.0},{6:0.0})",
                                            expectedId, markerAreaPercent, expectedDetections.Count - 1, selectedOuterPoint.x, selectedOuterPoint.y, markerCenterReference.x, markerCenterReference.y));
        return true;
    }

    /// <summary>
    /// Builds eight variants of a crop: a copy, histogram-equalized, min-max stretched, a contrast
    /// boost, and four Gaussian adaptive thresholds of the stretched image. Every element is a new
    /// Mat the caller must release.
    /// </summary>
    private List<Mat> BuildFocusedArucoRecoveryVariants(Mat roiFrame)
    {
        List<Mat> variants = new List<Mat>();
        variants.Add(roiFrame.clone());

        Mat hist = new Mat();
        Imgproc.equalizeHist(roiFrame, hist);
        variants.Add(hist);

        Mat normalized = new Mat();
        Core.normalize(roiFrame, normalized, 0, 255, Core.NORM_MINMAX);
        variants.Add(normalized);

        Mat contrast = new Mat();
        // Scales each pixel by 1.55 and subtracts 32, saturating to the 8-bit range, so 100
        // becomes 123 and values above about 185 clip to white.
        roiFrame.convertTo(contrast, -1, 1.55, -32);
        variants.Add(contrast);

        // adaptiveThreshold needs an odd block size above 1, so
        // CalibrationSettlingAbsoluteMaxFrames must meet that rule here.
        int[] adaptiveBlockSizes = { CalibrationSettlingAbsoluteMaxFrames, 31 };
        int[] adaptiveConstants = { 3, 7 };
        foreach (int blockSize in adaptiveBlockSizes)
        {
            foreach (int adaptiveConstant in adaptiveConstants)
            {
                Mat threshold = new Mat();
                Imgproc.adaptiveThreshold(normalized, threshold, 255,
                                          Imgproc.ADAPTIVE_THRESH_GAUSSIAN_C,
                                          Imgproc.THRESH_BINARY, blockSize, adaptiveConstant);
                variants.Add(threshold);
            }
        }
        return variants;
    }

    /// <summary>
    /// For each expected id absent from expectedDetections, retries decoding inside that id's
    /// corner search rect over many variants, stopping at the first variant that yields the id.
    /// Returns true if at least one id was added.
    /// </summary>
    private bool TryRecoverMissingProjectedArucoMarkers(Mat frame, Dictionary arucoDict, DetectorParameters detectorParameters,
                                                        Dictionary<int, ProjectedArucoDetection> expectedDetections,
                                                        HashSet<int> unexpectedIds,
                                                        HashSet<int> distinctDetectedIds)
    {
        bool recoveredMarker = false;
        foreach (int markerId in ProjectedArUcoMarkerIds)
        {
            if (expectedDetections.ContainsKey(markerId))
            {
                continue;
            }

            Rect searchRect = GetProjectedMarkerSearchRect(frame, markerId);
            Mat roiView = new Mat(frame, searchRect);
            // Cloning gives a continuous, independent crop that the variants can be built from and
            // released without touching frame.
            Mat roiFrame = roiView.clone();
            roiView.release();

            // This list holds 127 Mats: 64 from BuildArUcoDetectionVariants plus three contrast
            // lifts and 20 thresholds of each lift.
            List<Mat> localVariants = BuildLocalArucoRecoveryVariants(roiFrame);

            foreach (Mat variant in localVariants)
            {
                // The search-rect origin and 1.0 scales let detections in crop coordinates be
                // mapped back to full-frame coordinates.
                CollectProjectedArucoDetections(variant, frame.size(), arucoDict,
                                                detectorParameters, expectedDetections, unexpectedIds,
                                                distinctDetectedIds,
                                                searchRect.x, searchRect.y,
                                                1.0, 1.0, markerId, true);

                if (expectedDetections.ContainsKey(markerId))
                {
                    recoveredMarker = true;
                    break;
                }
            }

            // roiFrame is the first element of the list, so this loop also frees it.
            foreach (Mat variant in localVariants)
            {
                variant.release();
            }

            if (expectedDetections.ContainsKey(markerId))
            {
                UnityEngine.Debug.Log(string.Format("Projected ArUco recovered missing id={0} in local corner search", markerId));
            }
        }
        return recoveredMarker;
    }

    // The local search rectangle is slightly more than half the frame width/height and is anchored
    // at the marker's frame corner. This avoids scanning the whole frame while recovering markers
    // that blur enough to make the first full-frame decode drop that exact corner only.
    private Rect GetProjectedMarkerSearchRect(Mat frame, int markerId)
    {
        int frameWidth = frame.width();
        int frameHeight = frame.height();
        // Example: a 1920x1080 frame gives a 998x562 rect, assuming ArucoRecoveryCannyThresholdB
        // is smaller. For corner 3 it starts at (922, 518).
        int searchWidth = Math.Max(ArucoRecoveryCannyThresholdB, (int)Math.Round(frameWidth * 0.52));
        int searchHeight = Math.Max(ArucoRecoveryCannyThresholdB, (int)Math.Round(frameHeight * 0.52));
        int markerCornerIndex = ProjectedArucoFrameCornerIndex(markerId);
        int searchX = markerCornerIndex == 1 || markerCornerIndex == 3 ? frameWidth - searchWidth : 0;
        int searchY = markerCornerIndex == 2 || markerCornerIndex == 3 ? frameHeight - searchHeight : 0;

        // Clamping keeps the origin inside the frame and the size within the remaining extent,
        // with at least one pixel. A minimum larger than the frame therefore shrinks to fit.
        searchX = Math.Max(0, Math.Min(frameWidth - 1, searchX));
        searchY = Math.Max(0, Math.Min(frameHeight - 1, searchY));
        searchWidth = Math.Max(1, Math.Min(searchWidth, frameWidth - searchX));
        searchHeight = Math.Max(1, Math.Min(searchHeight, frameHeight - searchY));

        return new Rect(searchX, searchY, searchWidth, searchHeight);
    }

    private int ProjectedArucoFrameCornerIndex(int markerId)
    {
        // A negative index for an unknown id passes through unchanged, rotated or not.
        int paperCorner = ProjectedArUcoCornerIndex(markerId);
        if (!RotateDebugImages180 || paperCorner < 0)
        {
            return paperCorner;
        }

        // When the camera/frame representation is rotated 180°, the image quadrant containing a
        // paper corner moves from top-right to bottom-left, and so on. Using the wrong
        // quadrant makes real marker pixels look like interior moving-material motion.
        return 3 - paperCorner;
    }

    /// <summary>
    /// Extends the standard detection variants with three brightness and contrast lifts, each also
    /// turned into 20 adaptive thresholds. Its first element is the caller's roiFrame itself, not a
    /// copy.
    /// </summary>
    private List<Mat> BuildLocalArucoRecoveryVariants(Mat roiFrame)
    {
        List<Mat> variants = BuildArUcoDetectionVariants(roiFrame);

        Mat brightened = new Mat();
        roiFrame.convertTo(brightened, -1, 1.45, -28);
        variants.Add(brightened);

        Mat midLift = new Mat();
        roiFrame.convertTo(midLift, -1, 1.25, 18);
        variants.Add(midLift);

        Mat highLift = new Mat();
        roiFrame.convertTo(highLift, -1, 1.70, -55);
        variants.Add(highLift);

        AddAdaptiveArucoVariants(variants, brightened);
        AddAdaptiveArucoVariants(variants, midLift);
        AddAdaptiveArucoVariants(variants, highLift);
        return variants;
    }

    /// <summary>
    /// Records the seen, missing and unexpected ids as sorted comma lists, plus the distinct raw
    /// count, in the last-detection summary fields. Missing ids are the expected ids absent from
    /// seenIds.
    /// </summary>
    private void UpdateLastArucoDetectionSummary(List<int> seenIds, HashSet<int> unexpectedIds, int distinctRawCount)
    {
        HashSet<int> seenSet = new HashSet<int>(seenIds);
        List<int> missingIds = new List<int>();
        foreach (int expectedId in ProjectedArUcoMarkerIds)
        {
            if (!seenSet.Contains(expectedId))
            {
                missingIds.Add(expectedId);
            }
        }

        lastArucoSeenIds = FormatIdList(seenIds);
        lastArucoMissingIds = FormatIdList(missingIds);
        lastArucoUnexpectedIds = FormatIdList(new List<int>(unexpectedIds));
        lastArucoDistinctRawMarkerCount = distinctRawCount;
    }

    private static string FormatIdList(List<int> ids)
    {
        if (ids == null || ids.Count == 0)
        {
            return "-";
        }
        // Sorts the passed list in place, so the caller's seenIds ends up sorted. An empty or null
        // list is written as a dash.
        ids.Sort();
        return string.Join(",", ids);
    }

    /// <summary>
    /// Returns 64 Mats: the input frame itself, equalized, stretched, unsharp-masked, and 20
    /// adaptive thresholds of each of the first three.
    /// </summary>
    private List<Mat> BuildArUcoDetectionVariants(Mat frame)
    {
        List<Mat> variants = new List<Mat>();
        variants.Add(frame);

        Mat hist = new Mat();
        Imgproc.equalizeHist(frame, hist);
        variants.Add(hist);

        Mat normalized = new Mat();
        Core.normalize(frame, normalized, 0, 255, Core.NORM_MINMAX);
        variants.Add(normalized);

        // Cheap sharpening helps recover when the first grayscale frame is blurred enough to drop a
        // transient marker while the other three markers remain visible.
        Mat blurred = new Mat();
        Mat unsharp = new Mat();
        // Size(0,0) lets OpenCV derive the kernel from the sigma
        // ImpactOutputDiagnosticMarkerChangedPercentMinimum. The weighted sum 1.55*frame -
        // 0.55*blurred boosts edges while keeping flat areas near their original level.
        Imgproc.GaussianBlur(frame, blurred, new Size(0, 0), ImpactOutputDiagnosticMarkerChangedPercentMinimum);
        Core.addWeighted(frame, 1.55, blurred, -0.55, 0, unsharp);
        variants.Add(unsharp);
        blurred.release();

        AddAdaptiveArucoVariants(variants, frame);
        AddAdaptiveArucoVariants(variants, hist);
        AddAdaptiveArucoVariants(variants, normalized);

        return variants;
    }

    /// <summary>
    /// Same first four variants as BuildArUcoDetectionVariants without the 60 thresholds; the first
    /// element is again the caller's frame.
    /// </summary>
    private List<Mat> BuildFastArucoDetectionVariants(Mat frame)
    {
        List<Mat> variants = new List<Mat>();
        variants.Add(frame);

        Mat hist = new Mat();
        Imgproc.equalizeHist(frame, hist);
        variants.Add(hist);

        Mat normalized = new Mat();
        Core.normalize(frame, normalized, 0, 255, Core.NORM_MINMAX);
        variants.Add(normalized);

        Mat blurred = new Mat();
        Mat unsharp = new Mat();
        Imgproc.GaussianBlur(frame, blurred, new Size(0, 0), ImpactOutputDiagnosticMarkerChangedPercentMinimum);
        Core.addWeighted(frame, 1.55, blurred, -0.55, 0, unsharp);
        variants.Add(unsharp);
        blurred.release();

        return variants;
    }

    private void AddAdaptiveArucoVariants(List<Mat> variants, Mat source)
    {
        // Five block sizes times four constants append 20 binary images per source. Each block
        // size must be odd and above 1 for adaptiveThreshold.
        int[] blockSizes = { CalibrationSettlingAbsoluteMaxFrames, 23, 31, 45, 61 };
        int[] constants = { 2, 5, 9, 13 };
        foreach (int blockSize in blockSizes)
        {
            foreach (int c in constants)
            {
                Mat threshold = new Mat();
                Imgproc.adaptiveThreshold(source, threshold, 255,
                                          Imgproc.ADAPTIVE_THRESH_GAUSSIAN_C,
                                          Imgproc.THRESH_BINARY, blockSize, c);
                variants.Add(threshold);
            }
        }
    }

    /// <summary>
    /// Counts distinct expected ids, so a marker decoded twice counts once and unexpected ids are
    /// ignored.
    /// </summary>
    private int CountExpectedProjectedMarkers(Mat ids)
    {
        if (ids == null || ids.total() == 0)
        {
            return 0;
        }

        List<int> detectedIds = new List<int>();
        Converters.Mat_to_vector_int(ids, detectedIds);
        HashSet<int> uniqueExpected = new HashSet<int>();
        foreach (int id in detectedIds)
        {
            if (IsExpectedProjectedMarkerId(id))
            {
                uniqueExpected.Add(id);
            }
        }
        return uniqueExpected.Count;
    }

    /// <summary>
    /// True only for exactly four entries, all expected and none repeated. Because the final count
    /// must equal ProjectedArUcoMarkerIds.Length, this can only pass when that array has four ids.
    /// </summary>
    private bool IsExpectedProjectedMarkerSet(Mat ids)
    {
        if (ids == null || ids.total() != 4)
        {
            return false;
        }

        List<int> detectedIds = new List<int>();
        Converters.Mat_to_vector_int(ids, detectedIds);
        HashSet<int> uniqueExpected = new HashSet<int>();
        foreach (int id in detectedIds)
        {
            if (!IsExpectedProjectedMarkerId(id) || uniqueExpected.Contains(id))
            {
                return false;
            }
            uniqueExpected.Add(id);
        }
        return uniqueExpected.Count == ProjectedArUcoMarkerIds.Length;
    }
}
