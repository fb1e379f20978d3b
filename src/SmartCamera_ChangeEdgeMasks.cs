/*
 * Turns grayscale frame pairs into binary masks of what changed between them, for calibration and
 * for arrow-impact detection. The calibration helpers measure how many edges repeat in two edge
 * maps, and look for dark reference shapes near the points where ImageGenerator placed them. The
 * primary edge builder takes an absolute difference and runs Canny on it, either over the whole
 * frame or inside the recognition area only. The arrow path builds weak, medium and strong
 * difference masks from noise-adaptive thresholds and sorts the connected components into accepted
 * and rejected masks. A Canny pass on the difference serves as a secondary source of change edges.
 */
using UnityEngine;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using System;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Scores how much edge texture shows up in both edge maps inside scoringMask. It returns the
    /// percentage of scored pixels that hold repeated edges, and the number and largest area of the
    /// merged repeated-edge blobs.
    /// </summary>
    private void MeasureCalibrationBackgroundRisk(Mat firstEdges, Mat secondEdges, Mat scoringMask,
        out int artifactCount, out double maximumArtifactArea, out double repeatedChangePercent)
    {
        // The 3x3 ellipse is shared by every dilation and closing below, so each step grows or
        // joins features by about one pixel.
        using (Mat structuringElement = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(3, 3)))
        using (Mat firstDilatedEdges = new Mat())
        using (Mat secondDilatedEdges = new Mat())
        using (Mat repeatedEdges = new Mat())
        {
            // Each edge map is dilated before the AND so that edges shifted by a pixel between the
            // two maps still count as repeated.
            Imgproc.dilate(firstEdges, firstDilatedEdges, structuringElement);
            Imgproc.dilate(secondEdges, secondDilatedEdges, structuringElement);
            Core.bitwise_and(firstDilatedEdges, secondDilatedEdges, repeatedEdges);
            Core.bitwise_and(repeatedEdges, scoringMask, repeatedEdges);
            // An empty scoringMask divides by 1 instead of 0. The repeated mask was ANDed with
            // that same empty mask, so the result is 0. Example: 250 repeated pixels in a
            // 10000-pixel mask gives 2.5 percent.
            repeatedChangePercent = Core.countNonZero(repeatedEdges) * 100.0 /
                System.Math.Max(1, Core.countNonZero(scoringMask));

            // The percentage above uses the unclosed mask. Only the blob count works on this
            // closed and dilated copy, so nearby fragments merge into a single artifact.
            using (Mat repeatedTexture = repeatedEdges.clone())
            {
                Imgproc.morphologyEx(repeatedTexture, repeatedTexture, Imgproc.MORPH_CLOSE, structuringElement);
                Imgproc.dilate(repeatedTexture, repeatedTexture, structuringElement);
                List<MatOfPoint> contours = new List<MatOfPoint>();
                Mat hierarchy = new Mat();
                // The contours are found on a throwaway copy, so repeatedTexture itself is left as
                // it is.
                using (Mat contourSource = repeatedTexture.clone())
                {
                    Imgproc.findContours(contourSource, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
                }

                artifactCount = 0;
                maximumArtifactArea = 0;
                // The area floor is four times larger on a 4K camera. contourArea measures the
                // polygon, so a contour that is one pixel thick can fall below it.
                double repeatedMinimumArea = is4KCamera ? 28.0 : 7.0;
                foreach (MatOfPoint contour in contours)
                {
                    double area = Imgproc.contourArea(contour);
                    if (area < repeatedMinimumArea)
                    {
                        continue;
                    }

                    artifactCount++;
                    maximumArtifactArea = System.Math.Max(maximumArtifactArea, area);
                }

                // The contours and the hierarchy are not in using blocks, so their native memory
                // is released here by hand.
                foreach (MatOfPoint contour in contours)
                {
                    contour.release();
                }
                hierarchy.release();
            }
        }
    }

    /// <summary>
    /// Looks for each calibration reference shape in a square window around its expected screen
    /// position in warpedGray. It returns one detection per reference shape, found or not. The out
    /// scores are sums over the found shapes only, not averages. objectMean is an area-weighted
    /// mean, and it stays 255 if nothing is found. backgroundMean is a plain average over the found
    /// shapes, and it stays 0 if none are found.
    /// </summary>
    private List<ReferenceShapeDetection> DetectCalibrationReferenceShapes(Mat warpedGray, Mat debugImage,
        out double areaScore, out double blackScore, out double combinedScore,
        out double detectedAreaPixels, out double objectMean, out double backgroundMean)
    {
        List<ReferenceShapeDetection> detections = new List<ReferenceShapeDetection>();
        areaScore = 0;
        blackScore = 0;
        combinedScore = 0;
        detectedAreaPixels = 0;
        objectMean = 255;
        backgroundMean = 0;
        double weightedObjectMean = 0;
        double weightedBackgroundMean = 0;
        int backgroundMeasurementCount = 0;
        foreach (ImageGenerator.CalibrationReferenceShape referenceShape in ImageGenerator.GetCalibrationTuningReferenceShapes(screenWidth, screenHeight))
        {
            // Cross example: a length of 20 gives max(30, 48) = 48, so the window is a 96x96
            // square. It is clamped to the image, so near the borders it can be smaller or
            // off-centre.
            double searchRadius = referenceShape.Type == ImageGenerator.CalibrationReferenceShapeType.Cross
                ? System.Math.Max(30, referenceShape.Length * 2.4)
                : System.Math.Max(referenceShape.Length * 0.8, referenceShape.Width * 4);
            Rect searchRect = ClampRect((int)System.Math.Round(referenceShape.Position.x - searchRadius),
                (int)System.Math.Round(referenceShape.Position.y - searchRadius),
                (int)System.Math.Round(searchRadius * 2),
                (int)System.Math.Round(searchRadius * 2), warpedGray.width(), warpedGray.height());
            // When debugImage is given, each search window is outlined on it.
            if (debugImage != null)
            {
                Imgproc.rectangle(debugImage, searchRect.tl(), searchRect.br(), new Scalar(255, 0, 0), 1);
            }

            using (Mat region = new Mat(warpedGray, searchRect))
            {
                MatOfDouble mean = new MatOfDouble();
                MatOfDouble stdDev = new MatOfDouble();
                Core.meanStdDev(region, mean, stdDev);
                double[] meanValues = mean.toArray();
                double[] stdDevValues = stdDev.toArray();
                mean.release();
                stdDev.release();
                // If meanStdDev returns no values, the fallbacks are mean 128 and standard
                // deviation 20.
                double localMean = meanValues.Length > 0 ? meanValues[0] : 128;
                double localStdDev = stdDevValues.Length > 0 ? stdDevValues[0] : 20;
                // The cut sits below the local mean by at least 10 grey levels, or by 0.35
                // standard deviations if that is larger. Example: mean 180 and std 40 gives 180 -
                // 14 = 166. It is then clamped to 4..220.
                double threshold = ClampDouble(localMean - Math.Max(10, localStdDev * 0.35), 4, 220);

                using (Mat thresholded = new Mat())
                using (Mat structuringElement = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(3, 3)))
                {
                    // The inverse binary threshold marks pixels at or below the cut, so dark
                    // shapes become foreground. Opening then removes specks, and closing fills
                    // pinholes.
                    Imgproc.threshold(region, thresholded, threshold, 255, Imgproc.THRESH_BINARY_INV);
                    Imgproc.morphologyEx(thresholded, thresholded, Imgproc.MORPH_OPEN, structuringElement);
                    Imgproc.morphologyEx(thresholded, thresholded, Imgproc.MORPH_CLOSE, structuringElement);

                    List<MatOfPoint> contours = new List<MatOfPoint>();
                    Mat hierarchy = new Mat();
                    Imgproc.findContours(thresholded, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
                    // The expected position is moved into window coordinates, so it can be
                    // compared with contour centroids.
                    Point localExpected = new Point(referenceShape.Position.x - searchRect.x, referenceShape.Position.y - searchRect.y);

                    MatOfPoint bestContour = null;
                    double bestArea = 0;
                    double bestCandidateScore = 0;
                    Point bestCentroid = localExpected;
                    foreach (MatOfPoint contour in contours)
                    {
                        double area = Imgproc.contourArea(contour);
                        // Candidates outside a band around ExpectedArea are skipped. Crosses get a
                        // wider band than other shapes.
                        double minimumAreaMultiplier = referenceShape.Type == ImageGenerator.CalibrationReferenceShapeType.Cross ? 0.12 : 0.08;
                        double maximumAreaMultiplier = referenceShape.Type == ImageGenerator.CalibrationReferenceShapeType.Cross ? 6.5 : 4.5;
                        if (area < referenceShape.ExpectedArea * minimumAreaMultiplier ||
                            area > referenceShape.ExpectedArea * maximumAreaMultiplier)
                        {
                            continue;
                        }

                        Moments moments = Imgproc.moments(contour);
                        // A zero m00 would make the centroid divide by zero, so such contours are
                        // skipped.
                        if (Math.Abs(moments.m00) < 0.001)
                        {
                            continue;
                        }

                        Point centroid = new Point(moments.m10 / moments.m00, moments.m01 / moments.m00);
                        double dx = centroid.x - localExpected.x;
                        double dy = centroid.y - localExpected.y;
                        double centroidDistance = Math.Sqrt(dx * dx + dy * dy);
                        double maximumCentroidDistance = referenceShape.Type == ImageGenerator.CalibrationReferenceShapeType.Cross
                            ? Math.Max(18, referenceShape.Length * 1.6)
                            : Math.Max(1, referenceShape.Length * 0.7);
                        // The identity score falls linearly from 1 at the expected point to 0 at
                        // maximumCentroidDistance.
                        double candidateIdentityScore = ClampDouble(1.0 - centroidDistance / maximumCentroidDistance, 0, 1);
                        // Example: expected area 400, found area 300, so the area ratio is 0.75. A
                        // centroid 8 px off with a limit of 32 gives identity 0.75, for a score of
                        // 56.25. The comparison is strict, so a score of 0 never wins and the
                        // first of any tied candidates is kept.
                        double candidateScore = Math.Min(area, referenceShape.ExpectedArea) /
                            Math.Max(area, referenceShape.ExpectedArea) * candidateIdentityScore * 100.0;
                        if (candidateScore > bestCandidateScore)
                        {
                            bestCandidateScore = candidateScore;
                            bestArea = area;
                            bestContour = contour;
                            bestCentroid = centroid;
                        }
                    }

                    bool found = false;
                    double localObjectMean = 255;
                    double localAreaScore = 0;
                    double localBlackScore = 0;
                    double localCombinedScore = 0;
                    if (bestContour != null)
                    {
                        // The filled contour is drawn into backgroundMask first, so at that point
                        // the mask covers the object. Its mean is the object's grey level. After
                        // bitwise_not, the mask covers the rest of the window.
                        using (Mat backgroundMask = Mat.zeros(region.size(), CvType.CV_8UC1))
                        using (Mat objectMask = new Mat())
                        using (Mat backgroundRing = new Mat())
                        {
                            List<MatOfPoint> selectedContourList = new List<MatOfPoint>();
                            selectedContourList.Add(bestContour);
                            Imgproc.drawContours(backgroundMask, selectedContourList, -1, new Scalar(255), -1);

                            localObjectMean = Core.mean(region, backgroundMask).val[0];
                            objectMask.create(region.size(), CvType.CV_8UC1);
                            objectMask.setTo(new Scalar(255));
                            Core.bitwise_not(backgroundMask, backgroundMask);
                            // objectMask is all 255, so the AND leaves backgroundRing equal to the
                            // inverted mask: every window pixel outside the chosen contour.
                            Core.bitwise_and(objectMask, backgroundMask, backgroundRing);
                            double localBackgroundMean = Core.mean(region, backgroundRing).val[0];

                            localAreaScore = ClampDouble(bestCandidateScore, 0, 100);
                            // An object mean of 25 gives 100, 100 gives 40, and 150 or brighter
                            // gives 0. A black score of at least 8 therefore needs an object mean
                            // of about 140 or darker.
                            localBlackScore = ClampDouble((150 - localObjectMean) * 100.0 / 125.0, 0, 100);
                            localCombinedScore = localAreaScore * 0.72 + localBlackScore * 0.28;
                            // A shape counts only when the weighted score reaches
                            // OperatingWhiteAbsoluteTolerance and it is dark enough. Only found
                            // shapes feed the running totals.
                            found = localCombinedScore >= OperatingWhiteAbsoluteTolerance && localBlackScore >= 8;
                            if (found)
                            {
                                areaScore += localAreaScore;
                                blackScore += localBlackScore;
                                combinedScore += localCombinedScore;
                                detectedAreaPixels += bestArea;
                                // The object mean is weighted by area, so larger shapes count for
                                // more in the final objectMean. Each background mean counts once.
                                weightedObjectMean += localObjectMean * bestArea;
                                weightedBackgroundMean += localBackgroundMean;
                                backgroundMeasurementCount++;
                            }

                            if (debugImage != null)
                            {
                                // The contour points are moved back from window to image
                                // coordinates before the contour is drawn on the debug image.
                                // Accepted and rejected shapes get different colours.
                                List<Point> globalPoints = bestContour.toList().ConvertAll<Point>((Point p) => new Point(p.x + searchRect.x, p.y + searchRect.y));
                                MatOfPoint globalContour = new MatOfPoint();
                                globalContour.fromList(globalPoints);
                                List<MatOfPoint> globalContours = new List<MatOfPoint>();
                                globalContours.Add(globalContour);
                                Imgproc.drawContours(debugImage, globalContours, -1, found ? new Scalar(0, 255, 0) : new Scalar(0, 0, 255), 1);
                                globalContour.release();
                            }
                        }
                    }
                    else if (debugImage != null)
                    {
                        // With no candidate at all, a marker is drawn at the expected point.
                        Imgproc.drawMarker(debugImage, referenceShape.Position, new Scalar(0, 0, 255), Imgproc.MARKER_CROSS, 14, 1);
                    }

                    // ActualScreenPoint is set even when the shape is not found. It holds the
                    // centroid of the best candidate, or the expected point if there was none. The
                    // scores are zeroed unless the shape was found.
                    detections.Add(new ReferenceShapeDetection
                    {
                        Label = referenceShape.Label,
                        Found = found,
                        ExpectedScreenPoint = referenceShape.Position,
                        ActualScreenPoint = new Point(bestCentroid.x + searchRect.x, bestCentroid.y + searchRect.y),
                        AreaScore = found ? localAreaScore : 0,
                        BlackScore = found ? localBlackScore : 0,
                        CombinedScore = found ? localCombinedScore : 0,
                        Area = found ? bestArea : 0,
                        ExpectedArea = referenceShape.ExpectedArea,
                        ObjectMean = found ? localObjectMean : 255
                    });

                    foreach (MatOfPoint contour in contours)
                    {
                        contour.release();
                    }
                    hierarchy.release();
                }
            }
        }

        // The zero checks keep the defaults of 255 and 0 when no shape was found.
        if (detectedAreaPixels > 0)
        {
            objectMean = weightedObjectMean / detectedAreaPixels;
        }
        if (backgroundMeasurementCount > 0)
        {
            backgroundMean = weightedBackgroundMean / backgroundMeasurementCount;
        }
        return detections;
    }

    /// <summary>
    /// Fills difference with the absolute difference of the two frames and edges with its Canny
    /// edges. With restrictToRecognitionArea set and a mask available, both outputs are full-frame,
    /// but only the mask's bounding box plus a small pad is computed. The final edges are cut to
    /// the mask.
    /// </summary>
    private void BuildPrimaryChangeEdgeMask(Mat previousFrame, Mat changedFrame, Mat difference, Mat edges, bool restrictToRecognitionArea = false)
    {
        // If no mask comes back, even a restricted call falls through to the full-frame pass.
        Mat recognitionAreaMask = restrictToRecognitionArea ? GetRecognitionAreaMask(previousFrame.size(), 0) : null;
        if (recognitionAreaMask == null)
        {
            Core.absdiff(previousFrame, changedFrame, difference);
            Imgproc.Canny(difference, edges, CannyThresholdA, CannyThresholdB, CannyApertureSize, CannyUseL2Gradient);
            return;
        }

        // Both outputs are reset to full size and zero first, so pixels outside the ROI read as no
        // change and no edge.
        difference.create(previousFrame.size(), previousFrame.type());
        difference.setTo(new Scalar(0));
        edges.create(previousFrame.size(), CvType.CV_8UC1);
        edges.setTo(new Scalar(0));

        Rect roiRect = GetMaskBoundingRect(recognitionAreaMask, difference.cols(), difference.rows());
        // An empty mask leaves both outputs all zero.
        if (roiRect.width <= 0 || roiRect.height <= 0)
        {
            return;
        }
        // The two-pixel pad gives the Canny Sobel kernel source data beyond
        // the restricted ROI, so its border output matches the full-frame pass.
        roiRect = PadImageRect(roiRect, (CannyApertureSize / 2) + 1, difference.cols(), difference.rows());

        // The submats are views into the output Mats, so absdiff and Canny write straight into
        // difference and edges. The difference view is opened again for Canny because the first
        // using block has already disposed it.
        using (Mat previousRoi = previousFrame.submat(roiRect))
        using (Mat changedRoi = changedFrame.submat(roiRect))
        using (Mat differenceRoi = difference.submat(roiRect))
        {
            Core.absdiff(previousRoi, changedRoi, differenceRoi);
        }
        using (Mat differenceRoi = difference.submat(roiRect))
        using (Mat edgesRoi = edges.submat(roiRect))
        {
            Imgproc.Canny(differenceRoi, edgesRoi, CannyThresholdA, CannyThresholdB, CannyApertureSize, CannyUseL2Gradient);
        }
        // The AND clears edges in the pad and anywhere the mask is zero inside its bounding box.
        Core.bitwise_and(edges, recognitionAreaMask, edges);
    }

    /// <summary>
    /// Builds the arrow change masks from the absolute difference of two frames inside the shooting
    /// area. strongCandidateMask gets the strong-tier mask. connectedSupport gets the weak-tier
    /// mask. directCandidateMask gets the components that BuildBoundedDirectArrowComponents accepts
    /// from the weak tier in SmallArrowMode, or from the medium tier otherwise.
    /// </summary>
    private void BuildPrimaryArrowChangeEdgeMask(Mat previousFrame, Mat changedFrame, Mat difference,
        Mat connectedSupport, Mat directCandidateMask, Mat strongCandidateMask, ArrowChangeDebugData debugData = null)
    {
        Core.absdiff(previousFrame, changedFrame, difference);
        Mat shootingAreaMask = GetShootingAreaMask(difference.size());
        // With no shooting area, an all-255 mask is made here. Only that locally owned mask is
        // released at the end. A mask returned by GetShootingAreaMask is left to its owner.
        bool ownedShootingAreaMask = shootingAreaMask == null;
        if (shootingAreaMask == null)
        {
            shootingAreaMask = new Mat(difference.size(), CvType.CV_8UC1, new Scalar(255));
        }
        double noiseMedian = GetMaskedDifferencePercentile(difference, shootingAreaMask, 0.50);
        // This 99.5th percentile, like temporalNoiseP95, is only reported in the log.
        double persistentNoiseP95 = GetMaskedDifferencePercentile(difference, shootingAreaMask, 0.995);
        using (Mat temporalNoise = Mat.zeros(difference.size(), CvType.CV_8UC1))
        {
            // Each stored noise map is used only if it matches the difference size. The
            // elementwise max keeps the larger of the background and last-settled noise at each
            // pixel. With neither map, the temporal noise stays zero.
            if (backgroundTemporalNoise != null && !backgroundTemporalNoise.empty() &&
                backgroundTemporalNoise.rows() == difference.rows() &&
                backgroundTemporalNoise.cols() == difference.cols())
            {
                backgroundTemporalNoise.copyTo(temporalNoise);
            }
            if (lastSettledTemporalNoise != null && !lastSettledTemporalNoise.empty() &&
                lastSettledTemporalNoise.rows() == difference.rows() &&
                lastSettledTemporalNoise.cols() == difference.cols())
            {
                Core.max(temporalNoise, lastSettledTemporalNoise, temporalNoise);
            }
            double temporalNoiseP95 = GetMaskedDifferencePercentile(temporalNoise, shootingAreaMask, 0.95);
            // The tiers are spaced by at least 2 above each other and by 1, 3 and 5 above the
            // median noise. Example: median 3 gives 4/6/8. Median 0 gives the floors 2/4/6. Medium
            // and strong are capped at 96 and 160.
            double weakThreshold = ClampDouble(Math.Max(2, noiseMedian + 1), 2, ProjectileEdgePairMaximumVAngle);
            double mediumThreshold = ClampDouble(Math.Max(weakThreshold + 2, noiseMedian + 3), weakThreshold + 1, 96);
            double strongThreshold = ClampDouble(Math.Max(mediumThreshold + 2, noiseMedian + 5), mediumThreshold + 1, 160);

            Mat strongMask = new Mat();
            Mat mediumMask = new Mat();
            Mat weakMask = new Mat();
            // Each tier passes its own threshold and noise margin to the same builder, which also
            // gets the temporal noise and the shooting area.
            BuildNoiseAdaptiveDifferenceMask(difference, temporalNoise, shootingAreaMask, weakThreshold, ImpactWeakNoiseMargin, weakMask);
            BuildNoiseAdaptiveDifferenceMask(difference, temporalNoise, shootingAreaMask, mediumThreshold, ImpactMediumNoiseMargin, mediumMask);
            BuildNoiseAdaptiveDifferenceMask(difference, temporalNoise, shootingAreaMask, strongThreshold, ImpactStrongNoiseMargin, strongMask);
            strongMask.copyTo(strongCandidateMask);

            Mat directCandidateRejected = new Mat();
            int acceptedCompactComponents;
            int acceptedElongatedComponents;
            int horizontalBandFamilyCount;
            int rejectedComponents;
            Mat arrowCandidateMask = Singleton<GlobalSettings>.Instance.SmallArrowMode ? weakMask : mediumMask;
            BuildBoundedDirectArrowComponents(arrowCandidateMask, shootingAreaMask, directCandidateMask,
                directCandidateRejected, out acceptedCompactComponents, out acceptedElongatedComponents,
                out horizontalBandFamilyCount, out rejectedComponents);
            // The weak mask is copied out as connected support before the local masks are released
            // below.
            weakMask.copyTo(connectedSupport);
            if (debugData != null)
            {
                // The debug masks are clones, so they outlive the releases below. The
                // rejected-component count is stored as the restricted weak count.
                debugData.StrongMask = strongMask.clone();
                debugData.MediumMask = mediumMask.clone();
                debugData.WeakMask = weakMask.clone();
                debugData.DirectCandidateMask = directCandidateMask.clone();
                debugData.RejectedDirectMask = directCandidateRejected.clone();
                debugData.WeakGrowthRestricted = false;
                debugData.RestrictedWeakComponentCount = rejectedComponents;
            }
            Debug.Log("Arrow ABS diff primary support: noiseMedian=" + noiseMedian.ToString("0.0") +
                " temporalNoiseP95=" + temporalNoiseP95.ToString("0.0") +
                " p99.5=" + persistentNoiseP95.ToString("0.0") +
                " thresholds weak/medium/strong=" + weakThreshold.ToString("0.0") + "/" + mediumThreshold.ToString("0.0") + "/" + strongThreshold.ToString("0.0") +
                " compact=" + acceptedCompactComponents + " elongated=" + acceptedElongatedComponents + " horizontalFamily=" + horizontalBandFamilyCount + " rejected=" + rejectedComponents +
                " directPixels=" + Core.countNonZero(directCandidateMask));
            DetectionPerformanceLog.Add("post local absdiff support");
            strongMask.release();
            mediumMask.release();
            weakMask.release();
            temporalNoise.release();
            directCandidateRejected.release();

            if (ownedShootingAreaMask)
            {
                shootingAreaMask.release();
            }
        }
    }

    /// <summary>
    /// Makes a secondary change mask: Canny edges of the difference image, kept only near pixels
    /// whose difference passes a noise-based threshold and only inside the shooting area. The
    /// result goes into changeMask.
    /// </summary>
    private void BuildSecondaryArrowCannyMask(Mat difference, Mat changeMask, ArrowChangeDebugData debugData = null)
    {
        Mat shootingAreaMask = GetShootingAreaMask(difference.size());
        bool ownedShootingAreaMask = shootingAreaMask == null;
        if (shootingAreaMask == null)
        {
            shootingAreaMask = new Mat(difference.size(), CvType.CV_8UC1, new Scalar(255));
        }
        double noiseMedian = GetMaskedDifferencePercentile(difference, shootingAreaMask, 0.50);
        // The support threshold is the median noise plus 2, but at least 4 and at most
        // OperatingWhiteAbsoluteTolerance.
        double supportThreshold = ClampDouble(Math.Max(4, noiseMedian + 2), 4, OperatingWhiteAbsoluteTolerance);

        using (Mat thresholdedDifference = new Mat())
        using (Mat differenceSupport = new Mat())
        using (Mat supportStructuringElement = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new Size(3, 3)))
        {
            // The 0.5 offset makes the strict comparison keep values at the threshold. Example: a
            // threshold of 6 gives a cut of 5.5, so values 6 and above pass.
            Imgproc.threshold(difference, thresholdedDifference, supportThreshold - 0.5, 255, Imgproc.THRESH_BINARY);
            Core.bitwise_and(thresholdedDifference, shootingAreaMask, thresholdedDifference);
            // The 3x3 dilation keeps Canny edges that sit one pixel beside a qualifying difference
            // pixel, since gradient peaks often fall just outside the changed pixels.
            Imgproc.dilate(thresholdedDifference, differenceSupport, supportStructuringElement);
            Imgproc.Canny(difference, changeMask, ImpactSecondaryCannyThresholdA, ImpactSecondaryCannyThresholdB,
                CannyApertureSize, CannyUseL2Gradient);
            Core.bitwise_and(changeMask, differenceSupport, changeMask);
            Core.bitwise_and(changeMask, shootingAreaMask, changeMask);
            if (debugData != null)
            {
                // Any earlier debug edge Mat is released before it is replaced, so repeated calls
                // do not leak native memory.
                debugData.CannyEdges?.release();
                debugData.CannyEdges = changeMask.clone();
            }
            Debug.Log("Arrow secondary Canny Plan B: noiseMedian=" + noiseMedian.ToString("0.0") +
                " supportThreshold=" + supportThreshold.ToString("0.0") + " canny=" + ImpactSecondaryCannyThresholdA + "/" + ImpactSecondaryCannyThresholdB +
                " outputPixels=" + Core.countNonZero(changeMask));
            DetectionPerformanceLog.Add("post secondary Canny Plan B");
        }
        if (ownedShootingAreaMask)
        {
            shootingAreaMask.release();
        }
    }

    /// <summary>
    /// Sorts the external components of sourceMask into an accepted mask and a rejected mask. The
    /// size limits scale with the pixel count and bounding box of scoringMask. Compact components
    /// are accepted only in SmallArrowMode. Thin elongated components are accepted unless they span
    /// the field, or belong to a large enough family of horizontal bands. Components with empty
    /// bounds are skipped and are not counted in either group.
    /// </summary>
    private void BuildBoundedDirectArrowComponents(Mat sourceMask, Mat scoringMask, Mat acceptedMask,
        Mat rejectedMask, out int acceptedCompactComponents, out int acceptedElongatedComponents,
        out int horizontalBandFamilyCount, out int rejectedComponents)
    {
        // Both outputs are reset to full-size zero masks, so no earlier content survives.
        acceptedMask.create(sourceMask.size(), CvType.CV_8UC1);
        acceptedMask.setTo(new Scalar(0));
        rejectedMask.create(sourceMask.size(), CvType.CV_8UC1);
        rejectedMask.setTo(new Scalar(0));
        acceptedCompactComponents = 0;
        acceptedElongatedComponents = 0;
        horizontalBandFamilyCount = 0;
        rejectedComponents = 0;

        Rect eligibilityBounds = GetMaskBoundingRect(scoringMask, sourceMask.width(), sourceMask.height());
        // An empty scoring mask counts as one pixel, and the percentage-based limits then fall
        // back to their fixed floors.
        int scoredPixelCount = Math.Max(1, Core.countNonZero(scoringMask));
        using (Mat workingMask = sourceMask.clone())
        {
            List<MatOfPoint> components = new List<MatOfPoint>();
            Mat hierarchy = new Mat();
            Imgproc.findContours(workingMask, components, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
            using (Mat prospectiveComponentMask = Mat.zeros(sourceMask.size(), CvType.CV_8UC1))
            {
                double compactMaximumArea = Math.Max(64, scoredPixelCount * ImpactCompactMaximumAreaPercent);
                double compactMaximumWidth = Math.Max(12, eligibilityBounds.width * ImpactCompactMaximumDimensionPercent);
                double compactMaximumHeight = Math.Max(12, eligibilityBounds.height * ImpactCompactMaximumDimensionPercent);
                double elongatedMaximumArea = Math.Max(256, scoredPixelCount * ImpactElongatedMaximumAreaPercent);
                double elongatedMaximumSpan = Math.Max(20, Math.Max(eligibilityBounds.width, eligibilityBounds.height) * ImpactElongatedMaximumSpanPercent);
                double elongatedMaximumThickness = Math.Max(8, Math.Min(eligibilityBounds.width, eligibilityBounds.height) * ImpactElongatedMaximumThicknessPercent);

                List<ImpactDirectComponentInfo> componentInfos = new List<ImpactDirectComponentInfo>();
                for (int componentIndex = 0; componentIndex < components.Count; componentIndex++)
                {
                    MatOfPoint component = components[componentIndex];
                    Rect componentBounds = Imgproc.boundingRect(component);
                    if (componentBounds.width <= 0 || componentBounds.height <= 0)
                    {
                        continue;
                    }

                    // The scratch mask is cleared for each component. The filled contour is ANDed
                    // with sourceMask, so holes inside the outline are not counted as pixels.
                    prospectiveComponentMask.setTo(new Scalar(0));
                    List<MatOfPoint> componentList = new List<MatOfPoint>();
                    componentList.Add(component);
                    Imgproc.drawContours(prospectiveComponentMask, componentList, -1, new Scalar(255), -1);
                    Core.bitwise_and(prospectiveComponentMask, sourceMask, prospectiveComponentMask);
                    int prospectivePixelCount = Core.countNonZero(prospectiveComponentMask);
                    // The bounding-box aspect ratio uses at least 1 for the short side, so it
                    // cannot divide by zero.
                    double responseMinorDimension = Math.Max(1.0, Math.Min(componentBounds.width, componentBounds.height));
                    double responseAspectRatio = Math.Max(componentBounds.width, componentBounds.height) / responseMinorDimension;
                    bool isCompact = Singleton<GlobalSettings>.Instance.SmallArrowMode
                        && prospectivePixelCount >= ImpactCompactMinimumPixels && prospectivePixelCount <= compactMaximumArea
                        && componentBounds.width <= compactMaximumWidth
                        && componentBounds.height <= compactMaximumHeight
                        && responseAspectRatio <= ImpactCompactMaximumAspectRatio;

                    MatOfPoint2f componentPoints = new MatOfPoint2f(component.toArray());
                    RotatedRect componentRotatedBounds = Imgproc.minAreaRect(componentPoints);
                    // run and thickness are the long and short sides of the rotated rectangle, and
                    // thickness is at least 1.
                    double run = Math.Max(componentRotatedBounds.size.width, componentRotatedBounds.size.height);
                    double thickness = Math.Max(1.0, Math.Min(componentRotatedBounds.size.width, componentRotatedBounds.size.height));
                    double angle = componentRotatedBounds.angle;
                    // minAreaRect reports its angle against the width side. Adding 90 when height
                    // is the longer side makes the angle follow the long axis.
                    if (componentRotatedBounds.size.width < componentRotatedBounds.size.height)
                    {
                        angle += 90.0;
                    }
                    angle = NormalizeStripeAngle(angle);
                    // This is the horizontal extent of the long axis as a percentage of the scored
                    // width. Example: run 200 at 0 degrees in an 800-pixel-wide area gives 25.
                    double horizontalProjection = Math.Abs(Math.Cos(angle * Math.PI / 180.0)) * run * 100.0 /
                        Math.Max(1.0, eligibilityBounds.width);
                    bool isHorizontalBandLike = Math.Abs(angle) <= 28 && horizontalProjection >= ImpactElongatedHorizontalRunPercent;
                    bool isFieldSpanningBand = isHorizontalBandLike && horizontalProjection >= ImpactElongatedFieldSpanningRunPercent;
                    bool isElongated = prospectivePixelCount >= 4 && prospectivePixelCount <= elongatedMaximumArea
                        && run <= elongatedMaximumSpan && thickness <= elongatedMaximumThickness
                        && run / thickness >= ImpactElongatedMinimumAspectRatio;
                    componentPoints.release();
                    componentInfos.Add(new ImpactDirectComponentInfo
                    {
                        Contour = component,
                        IsCompact = isCompact,
                        IsElongated = isElongated,
                        IsHorizontalBandLike = isHorizontalBandLike,
                        IsFieldSpanningBand = isFieldSpanningBand
                    });
                    // Only elongated, band-like components that do not span the field add to the
                    // family count. The decision pass below needs that total, so it runs as a
                    // separate loop.
                    if (isElongated && isHorizontalBandLike && !isFieldSpanningBand)
                    {
                        horizontalBandFamilyCount++;
                    }
                }

                bool useHorizontalBandFamilyContext = horizontalBandFamilyCount >= ImpactElongatedStripeFamilyMinimum;
                foreach (ImpactDirectComponentInfo componentInfo in componentInfos)
                {
                    // Compact wins over elongated, so a component that meets both tests is counted
                    // as compact. When the family context is active, every horizontal band-like
                    // component is rejected. Components that are neither compact nor elongated
                    // also go to the rejected mask.
                    if (componentInfo.IsCompact || (componentInfo.IsElongated && !componentInfo.IsFieldSpanningBand &&
                        (!useHorizontalBandFamilyContext || !componentInfo.IsHorizontalBandLike)))
                    {
                        List<MatOfPoint> includedComponentList = new List<MatOfPoint>();
                        includedComponentList.Add(componentInfo.Contour);
                        Imgproc.drawContours(acceptedMask, includedComponentList, -1, new Scalar(255), -1);
                        if (componentInfo.IsCompact)
                        {
                            acceptedCompactComponents++;
                        }
                        else
                        {
                            acceptedElongatedComponents++;
                        }
                    }
                    else
                    {
                        List<MatOfPoint> excludedComponentList = new List<MatOfPoint>();
                        excludedComponentList.Add(componentInfo.Contour);
                        Imgproc.drawContours(rejectedMask, excludedComponentList, -1, new Scalar(255), -1);
                        rejectedComponents++;
                    }
                }
            }
            // The contours were drawn filled, so both masks are ANDed with sourceMask to keep only
            // source pixels.
            Core.bitwise_and(acceptedMask, sourceMask, acceptedMask);
            Core.bitwise_and(rejectedMask, sourceMask, rejectedMask);

            foreach (MatOfPoint component in components)
            {
                component.release();
            }
            hierarchy.release();
        }
    }
}
