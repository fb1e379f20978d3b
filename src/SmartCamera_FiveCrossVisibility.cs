/*
 * Scores one calibration capture for how clearly the projected reference crosses and the
 * background show up on camera. Three base frames supply change masks and a temporal median, and a
 * reference frame supplies the edge image. Each reference shape from ImageGenerator is mapped from
 * screen space into camera space through the inverted perspective. It is then searched for twice,
 * once with fixed Canny thresholds and once with thresholds derived from the change noise, and the
 * better result is kept. Per-shape results, clipping, background brightness, change noise and
 * stripe measurements are folded into one CandidateScore and a ProjectileVisibilityMetrics record.
 */
using UnityEngine;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.UnityUtils;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using OpenCVForUnity.UnityUtils.Helper;
using System.Text; // For StringBuilder
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// The three base frames and the reference frame are cloned or read, never released here. Both
    /// out images stay null unless WriteDebugImages is set, and the caller must release them. Every
    /// Mat allocated inside is released before the normal return.
    /// </summary>
    private ProjectileVisibilityMetrics GetFiveCrossCalibrationChangeVisibilityMetrics(Mat baseFrameA, Mat baseFrameB, Mat baseFrameC, Mat referenceFrame, List<Mat> arucoCorners, Mat arucoIds, out Mat debugImage, out Mat absDiffDebugImage)
    {
        debugImage = null;
        absDiffDebugImage = null;
        Mat perspectiveMatrix;
        // Without a scoring perspective there is no ROI to measure, so the method returns the same
        // -100000 score used for hard rejects, with reason "no_roi".
        if (!TryGetScoringPerspective(arucoCorners, arucoIds, out perspectiveMatrix))
        {
            return new ProjectileVisibilityMetrics
            {
                CandidateScore = -100000,
                IsHardRejected = true,
                HardRejectReason = "no_roi"
            };
        }

        // The clones are released at the end, so the caller's frames are not released by this
        // method.
        Mat frameA = baseFrameA.clone();
        Mat frameB = baseFrameB.clone();
        // The median of the three frames serves as the steady image for the second change mask,
        // for edge extraction and for all brightness statistics below.
        Mat medianFrame = BuildTemporalMedianImpactImage(new List<Mat> { baseFrameA, baseFrameB, baseFrameC });
        Mat referenceImage = referenceFrame.clone();
        // perspectiveMatrix maps camera to screen space, so its inverse carries screen-space shape
        // outlines and points into camera pixels.
        Mat cameraToRoiTransformation = perspectiveMatrix.inv();
        int scoringInset = GetCalibrationScoringInsetScreenSpace();
        // The ROI mask is drawn in camera space, shrunk by the scoring inset. Every later mask is
        // ANDed with it so nothing outside the scored area counts.
        Mat referenceMask = BuildCameraSpaceProjectionMask(referenceFrame.size(), cameraToRoiTransformation, scoringInset);
        Rect referenceBounds = GetMaskBoundingRect(referenceMask, referenceFrame.width(), referenceFrame.height());
        // Clamped to 1 so the percentages divided by referenceArea stay finite when the mask is
        // empty.
        int referenceArea = Mathf.Max(1, Core.countNonZero(referenceMask));

        Mat changeEdgesA = new Mat();
        Mat changeEdgesB = new Mat();
        Mat referenceEdges = new Mat();
        Mat changeMaskA = new Mat();
        Mat changeMaskB = new Mat();
        Mat robustReferenceEdges = new Mat();
        Mat calibrationEdges = new Mat();

        // The two change masks compare A with B and B with the median. Pixels that change between
        // captures are treated as noise rather than cross evidence.
        BuildPrimaryChangeEdgeMask(frameA, frameB, changeEdgesA, changeMaskA, false);
        BuildPrimaryChangeEdgeMask(frameB, medianFrame, changeEdgesB, changeMaskB, false);
        // Fills referenceEdges with the image the dynamic Canny runs on, and robustReferenceEdges
        // with the edges the fixed-threshold search uses.
        BuildRobustCalibrationReferenceEdgeMask(medianFrame, referenceImage, referenceEdges, robustReferenceEdges);
        Mat combinedChangeEdges = new Mat();
        // The per-pixel maximum keeps change edges found by either comparison.
        Core.max(changeEdgesA, changeEdgesB, combinedChangeEdges);
        // The dynamic Canny thresholds are set from how much change-edge signal lies inside the
        // ROI. Low and High are reported in the result and used by the dynamic search.
        CalibrationCannySettings cannySettings = BuildCalibrationDynamicCannySettings(combinedChangeEdges, referenceMask);
        OpenCVForUnity.ImgprocModule.Imgproc.Canny(referenceEdges, calibrationEdges, cannySettings.Low, cannySettings.High, CannyApertureSize, CannyUseL2Gradient);
        // ROI clipping happens after the Canny pass so the edge detector still sees pixels just
        // outside the mask.
        Core.bitwise_and(changeMaskA, referenceMask, changeMaskA);
        Core.bitwise_and(changeMaskB, referenceMask, changeMaskB);
        Core.bitwise_and(robustReferenceEdges, referenceMask, robustReferenceEdges);
        Core.bitwise_and(calibrationEdges, referenceMask, calibrationEdges);
        // The abs-diff debug image is the ROI-clipped referenceEdges image, made before change
        // pixels are removed from the edge masks.
        if (WriteDebugImages)
        {
            absDiffDebugImage = new Mat();
            Core.bitwise_and(referenceEdges, referenceMask, absDiffDebugImage);
        }

        // A 3x3 ellipse widens the changed area by about one pixel, so edges bordering a changed
        // pixel are also dropped.
        Mat changeMaskKernel = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(3, 3));
        Mat changeMaskDilated = new Mat();
        Mat combinedChangeMask = new Mat();
        Core.bitwise_or(changeMaskA, changeMaskB, combinedChangeMask);
        Imgproc.dilate(combinedChangeMask, changeMaskDilated, changeMaskKernel);
        Mat calibrationEdgesNearChange = new Mat();
        // Inverting the dilated change mask gives the pixels that did not change. ANDing keeps
        // only edges that are stable across the captures.
        Core.bitwise_not(changeMaskDilated, calibrationEdgesNearChange);
        Core.bitwise_and(robustReferenceEdges, calibrationEdgesNearChange, robustReferenceEdges);
        Core.bitwise_and(calibrationEdges, calibrationEdgesNearChange, calibrationEdges);
        // The black-core tuning mask covers the expected dark cores of all shapes. Its pixel count
        // is the denominator of primaryRecallPercent.
        Mat blackCoreTuningMask = BuildCalibrationTuningReferenceMaskInCameraSpace(referenceFrame.size(), cameraToRoiTransformation);
        Core.bitwise_and(blackCoreTuningMask, referenceMask, blackCoreTuningMask);
        // Search margin scales with frame size but never drops below 12 pixels. A 1920x1080 frame
        // gives 1080/80 = 13, and a 640x480 frame gives 480/80 = 6, so 12.
        int localExpansion = Mathf.Max(12, Mathf.Min(referenceFrame.width(), referenceFrame.height()) / 80);
        // Changed pixels as a percent of the ROI. Above 1.5 the reason becomes
        // background_unstable, and each percent costs 12000 in the score.
        double changeNoisePercent = Core.countNonZero(combinedChangeMask) * 100.0 / referenceArea;
        int backgroundArtifactCount;
        double backgroundArtifactMaxArea;
        double backgroundRepeatedChangePercent;
        // Reports isolated background artifacts and the percent of pixels changing in both masks.
        // These feed the unstable reason, the stripe evidence and the artifact penalty.
        MeasureCalibrationBackgroundRisk(changeMaskA, changeMaskB, referenceMask, out backgroundArtifactCount, out backgroundArtifactMaxArea, out backgroundRepeatedChangePercent);

        // Screen-space reference shapes for the current screen size. Their count sets how many
        // detections are needed for a strong or usable signal.
        List<ImageGenerator.CalibrationReferenceShape> referenceShapes = ImageGenerator.GetCalibrationTuningReferenceShapes(screenWidth, screenHeight);
        int referenceShapeCount = 0;
        double referenceShapeAreaScore = 0;
        double referenceShapePlausibleAreaScore = 0;
        double referenceShapeBlackScore = 0;
        double referenceShapeLocalContrastScore = 0;
        // Weakest trackers start at double.MaxValue so the first found shape sets them. They are
        // reset to 0 below when no shape is found.
        double referenceShapeWeakestLocalContrastScore = double.MaxValue;
        double referenceShapeDiffScore = 0;
        double referenceShapeWeakestDiffScore = double.MaxValue;
        double referenceShapePrecisionScore = 0;
        double referenceShapeWeakestPrecisionScore = double.MaxValue;
        double referenceShapeExcessAreaPercent = 0;
        double referenceShapeWorstExcessAreaPercent = 0;
        int referenceShapeLocalRejectCount = 0;
        int referenceShapeFixedDetectorCount = 0;
        int referenceShapeDynamicDetectorCount = 0;
        int referenceShapeConfirmedDetectorCount = 0;
        // Worst coverage starts at 100 and takes the minimum, including 0 for shapes that are not
        // found.
        double worstReferenceCoveragePercent = 100.0;
        double bestReferenceCoveragePercent = 0;
        double selectedReferencePreciseArea = 0;
        double selectedReferenceObjectMeanArea = 0;
        List<ReferenceShapeDetection> referenceShapeDetections = new List<ReferenceShapeDetection>();
        // attemptedReferenceMask collects every region that was searched, and
        // acceptedReferenceMask collects only the selected cross pixels. Both span the whole
        // camera frame.
        Mat attemptedReferenceMask = Mat.zeros(blackCoreTuningMask.size(), CvType.CV_8UC1);
        Mat acceptedReferenceMask = Mat.zeros(blackCoreTuningMask.size(), CvType.CV_8UC1);
        // Ring width used around each found cross to sample its surroundings. It is at least 7
        // pixels: a 1080-high frame gives 1080/130 = 8, so the kernel is 17x17.
        int attemptedMaskDilation = Mathf.Max(7, Mathf.Min(referenceFrame.width(), referenceFrame.height()) / 130);
        Mat attemptedMaskKernel = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE,
            new Size(attemptedMaskDilation * 2 + 1, attemptedMaskDilation * 2 + 1));

        // The debug image assumes referenceImage is single-channel gray. It outlines the ROI in
        // green.
        if (WriteDebugImages)
        {
            debugImage = new Mat();
            Imgproc.cvtColor(referenceImage, debugImage, Imgproc.COLOR_GRAY2BGR);
            List<MatOfPoint> referenceContours = new List<MatOfPoint>();
            // Contours are found on a copy so referenceMask is left as it was for the later steps.
            Mat referenceMaskContourSource = referenceMask.clone();
            Mat referenceMaskHierarchy = new Mat();
            Imgproc.findContours(referenceMaskContourSource, referenceContours, referenceMaskHierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
            Imgproc.drawContours(debugImage, referenceContours, -1, new Scalar(0, 255, 0), 1);
            foreach (MatOfPoint contour in referenceContours)
            {
                contour.release();
            }

            referenceMaskContourSource.release();
            referenceMaskHierarchy.release();
        }

        // Each reference shape is located on its own. Its masks, search results and temporary Mats
        // are released at the bottom of the iteration.
        foreach (ImageGenerator.CalibrationReferenceShape referenceShape in referenceShapes)
        {
            Mat referenceShapeMask = BuildCalibrationTuningReferenceShapeMaskInCameraSpace(referenceFrame.size(), cameraToRoiTransformation, referenceShape);
            Mat blackCoreShapeMask = BuildCalibrationTuningBlackCoreShapeMaskInCameraSpace(referenceFrame.size(), cameraToRoiTransformation, referenceShape);
            Core.bitwise_and(referenceShapeMask, referenceMask, referenceShapeMask);
            Core.bitwise_and(blackCoreShapeMask, referenceMask, blackCoreShapeMask);
            // expectedArea is the shape's camera-space pixel count after ROI clipping. A shape
            // wholly outside the ROI gets 0 and an empty bounds rect.
            int expectedArea = Core.countNonZero(referenceShapeMask);
            int expectedBlackCoreArea = Core.countNonZero(blackCoreShapeMask);
            // expectedBounds is an empty rect when the shape has no pixels inside the ROI.
            Rect expectedBounds = expectedArea > 0 ? GetMaskBoundingRect(referenceShapeMask, referenceShapeMask.width(), referenceShapeMask.height()) : new Rect(0, 0, 0, 0);
            List<Point> expectedScreenPoint = new List<Point>();
            expectedScreenPoint.Add(referenceShape.Position);
            // The shape's screen position is mapped to camera pixels. It is the fallback centre
            // when no detection is found.
            Point expectedCameraPoint = transformPoints(expectedScreenPoint, cameraToRoiTransformation)[0];
            int cameraMaxSide = Mathf.Max(expectedBounds.width, expectedBounds.height);
            // The margin grows with the shape's larger camera side. Bounds of 40x30 with
            // localExpansion 13 give a margin of 40, so a 120x110 rect before clamping to the
            // frame.
            int proportionalExpansion = Mathf.Max(localExpansion, Mathf.Max(12, cameraMaxSide));

            Rect expandedBounds = ClampRect(expectedBounds.x - proportionalExpansion, expectedBounds.y - proportionalExpansion,
                expectedBounds.width + proportionalExpansion * 2, expectedBounds.height + proportionalExpansion * 2,
                referenceShapeMask.width(), referenceShapeMask.height());
            Rect localSearchRect = expandedBounds;
            // An expanded rect that misses the ROI bounds becomes an empty search rect instead of
            // the unintersected one.
            if (!TryIntersectRects(expandedBounds, referenceBounds, out localSearchRect))
            {
                localSearchRect = new Rect(0, 0, 0, 0);
            }

            // The fixed search uses the stable edges from the fixed CannyThresholdA/B pass.
            CalibrationReferenceSearchResult fixedSearchResult = FindCalibrationReferenceComponentWithExpansion(referenceEdges, robustReferenceEdges, combinedChangeEdges, referenceMask,
                expectedArea, expectedBounds, localSearchRect, referenceBounds, proportionalExpansion, expectedCameraPoint, CannyThresholdA, CannyThresholdB);
            // The dynamic search uses the same geometry, but on edges from the noise-adjusted
            // thresholds.
            CalibrationReferenceSearchResult dynamicSearchResult = FindCalibrationReferenceComponentWithExpansion(referenceEdges, calibrationEdges, combinedChangeEdges, referenceMask,
                expectedArea, expectedBounds, localSearchRect, referenceBounds, proportionalExpansion, expectedCameraPoint, cannySettings.Low, cannySettings.High);

            Rect detectionSearchRect;
            string selectedDetector;
            // SelectCalibrationReferenceResult picks one of the two results and names it in
            // selectedDetector. The detector counters record each search on its own, whichever one
            // wins.
            CalibrationReferenceSearchResult searchResult = SelectCalibrationReferenceResult(fixedSearchResult, dynamicSearchResult, out selectedDetector);
            detectionSearchRect = searchResult.SearchRect;
            bool fixedFound = fixedSearchResult.Found;
            bool dynamicFound = dynamicSearchResult.Found;
            bool detectorConsistent = AreCalibrationReferenceResultsConsistent(fixedSearchResult, dynamicSearchResult);
            if (fixedFound) referenceShapeFixedDetectorCount++;
            if (dynamicFound) referenceShapeDynamicDetectorCount++;
            if (detectorConsistent) referenceShapeConfirmedDetectorCount++;

            // A degenerate search rect is skipped because submat needs a positive size.
            if (detectionSearchRect.width > 0 && detectionSearchRect.height > 0)
            {
                // submat is a view into the full-frame mask, so the OR writes straight into
                // attemptedReferenceMask. Releasing the view leaves the parent intact.
                Mat globalRegion = attemptedReferenceMask.submat(detectionSearchRect);
                Mat searchMask = referenceMask.submat(detectionSearchRect);
                Core.bitwise_or(globalRegion, searchMask, globalRegion);
                globalRegion.release();
                searchMask.release();
            }

            // Defaults for a missed shape: no black core, an object mean of 255 (white) and no
            // contrast. They only enter the aggregates through the found branch.
            double blackCore = 0;
            double objectMeanArea = 255;
            double blackContrast = 0;
            // detectedShapeArea and the coverage, diff and centre values below fall back to 0 or
            // the expected point when the selected search failed.
            double detectedShapeArea = searchResult.Found && searchResult.SelectedCrossMask != null ? Core.countNonZero(searchResult.SelectedCrossMask) : 0;
            double referenceCoveragePercent = searchResult.Found ? searchResult.SelectedCoveragePercent : 0;
            // referenceDiff is the selected signal mean above the search's noise level. The
            // weakest value across shapes must reach 4 for a usable signal.
            double referenceDiff = searchResult.Found ? searchResult.SelectedSignalMean - searchResult.NoiseLevel : 0;
            Point actualReferenceScreenPoint = searchResult.Found ? searchResult.SelectedCenter : expectedCameraPoint;
            Mat surroundMask = new Mat();
            Mat selectedCrossInverse = new Mat();
            // SelectedCrossMask is in search-rect coordinates, so every ROI and mask here is cut
            // to detectionSearchRect to line up with it.
            if (searchResult.Found)
            {
                Mat referenceRoi = referenceImage.submat(detectionSearchRect);
                Mat referenceRoiMask = referenceMask.submat(detectionSearchRect);
                // The ring around the cross is the dilated cross, limited to the ROI, with the
                // cross pixels removed.
                Imgproc.dilate(searchResult.SelectedCrossMask, surroundMask, attemptedMaskKernel);
                Core.bitwise_and(surroundMask, referenceRoiMask, surroundMask);
                Core.bitwise_not(searchResult.SelectedCrossMask, selectedCrossInverse);
                Core.bitwise_and(surroundMask, selectedCrossInverse, surroundMask);
                // With an empty ring, local brightness falls back to the mean over the ROI part of
                // the search rect.
                double localContrast = Core.countNonZero(surroundMask) > 0 ? Core.mean(referenceRoi, surroundMask).val[0] : Core.mean(referenceRoi, referenceRoiMask).val[0];
                // Share of the expected shape that should be black core. For example, 300 core
                // pixels out of 1200 gives 0.25. The 1.0 floor avoids dividing by a zero area.
                double blackRatio = expectedBlackCoreArea / System.Math.Max(1.0, expectedArea);
                blackCore = MeasureCalibrationBlackCore(referenceRoi, searchResult.SelectedCrossMask, blackRatio, out objectMeanArea);
                // Surrounding brightness minus the cross's object mean. The weakest value must
                // reach 9 for a strong signal.
                blackContrast = localContrast - objectMeanArea;

                // The accepted cross pixels are written into the full-frame mask through a submat
                // view at the same offset.
                Mat acceptedRegion = acceptedReferenceMask.submat(detectionSearchRect);
                Core.bitwise_or(acceptedRegion, searchResult.SelectedCrossMask, acceptedRegion);
                acceptedRegion.release();
                referenceRoi.release();
                referenceRoiMask.release();
            }

            bool referenceShapeFound = searchResult.Found;
            // Coverage is folded into worst and best for every shape, so a missed shape pulls the
            // worst to 0.
            worstReferenceCoveragePercent = System.Math.Min(worstReferenceCoveragePercent, referenceCoveragePercent);
            bestReferenceCoveragePercent = System.Math.Max(bestReferenceCoveragePercent, referenceCoveragePercent);
            referenceShapeDetections.Add(new ReferenceShapeDetection
            {
                Label = referenceShape.Label,
                Found = referenceShapeFound,
                FixedFound = fixedFound,
                DynamicFound = dynamicFound,
                Confirmed = detectorConsistent,
                SelectedDetector = selectedDetector,
                ExpectedScreenPoint = expectedCameraPoint,
                ActualScreenPoint = actualReferenceScreenPoint,
                AreaScore = referenceCoveragePercent,
                ContrastScore = blackContrast,
                BlackScore = blackCore,
                DiffScore = referenceDiff,
                PrecisionScore = searchResult.Found ? searchResult.SelectedPrecisionPercent : 0,
                ExcessAreaPercent = searchResult.Found ? searchResult.SelectedExcessPercent : 0,
                CombinedScore = referenceCoveragePercent,
                Area = detectedShapeArea,
                ExpectedArea = expectedArea,
                ObjectMean = objectMeanArea
            });
            // Sums and weakest values cover found shapes only. The area mean later divides by the
            // full shape count, while the other averages divide by the found count.
            if (referenceShapeFound)
            {
                referenceShapeCount++;
                referenceShapeAreaScore += referenceCoveragePercent;
                referenceShapePlausibleAreaScore += CalibrationReferenceAreaContribution(referenceCoveragePercent);
                referenceShapeBlackScore += blackCore;
                referenceShapeLocalContrastScore += blackContrast;
                referenceShapeWeakestLocalContrastScore = System.Math.Min(referenceShapeWeakestLocalContrastScore, blackContrast);
                referenceShapeDiffScore += referenceDiff;
                referenceShapeWeakestDiffScore = System.Math.Min(referenceShapeWeakestDiffScore, referenceDiff);
                referenceShapePrecisionScore += searchResult.SelectedPrecisionPercent;
                referenceShapeWeakestPrecisionScore = System.Math.Min(referenceShapeWeakestPrecisionScore, searchResult.SelectedPrecisionPercent);
                referenceShapeExcessAreaPercent += searchResult.SelectedExcessPercent;
                referenceShapeWorstExcessAreaPercent = System.Math.Max(referenceShapeWorstExcessAreaPercent, searchResult.SelectedExcessPercent);
                selectedReferencePreciseArea += detectedShapeArea;
                selectedReferenceObjectMeanArea += objectMeanArea * detectedShapeArea;
            }
            else if (fixedSearchResult.RejectedCount + dynamicSearchResult.RejectedCount > 0)
            {
                // A missed shape counts as a local reject only if either search rejected at least
                // one candidate. A search that saw nothing does not count.
                referenceShapeLocalRejectCount++;
            }

            // Found crosses are drawn in blue at their search-rect offset, with a single red pixel
            // at the detected centre.
            if (debugImage != null)
            {
                if (referenceShapeFound)
                {
                    DrawOffsetMaskContours(debugImage, searchResult.SelectedCrossMask, detectionSearchRect, new Scalar(255, 0, 0), 1);
                    // A filled circle of radius 0 paints only the rounded centre pixel.
                    Imgproc.circle(debugImage, new Point(System.Math.Round(actualReferenceScreenPoint.x), System.Math.Round(actualReferenceScreenPoint.y)), 0, new Scalar(0, 0, 255), -1, Imgproc.LINE_8);
                }
                else
                {
                    // Rejected candidates from both detectors are drawn so a missed shape can be
                    // inspected.
                    DrawCalibrationRejectedContours(debugImage, fixedSearchResult);
                    DrawCalibrationRejectedContours(debugImage, dynamicSearchResult);
                }
            }
            // The log gives both search rects and threshold pairs and describes each search's
            // rejections.
            if (!referenceShapeFound && WriteDebugImages)
            {
                Debug.Log($"Calibration cross rejected label={referenceShape.Label} expected=({expectedCameraPoint.x:0.0},{expectedCameraPoint.y:0.0}) expectedArea={expectedArea:0.0} fixedSearch=({fixedSearchResult.SearchRect.x},{fixedSearchResult.SearchRect.y},{fixedSearchResult.SearchRect.width},{fixedSearchResult.SearchRect.height}) fixed[{CannyThresholdA}/{CannyThresholdB}]={DescribeCalibrationReferenceRejections(fixedSearchResult)} dynamicSearch=({dynamicSearchResult.SearchRect.x},{dynamicSearchResult.SearchRect.y},{dynamicSearchResult.SearchRect.width},{dynamicSearchResult.SearchRect.height}) dynamic[{cannySettings.Low}/{cannySettings.High}]={DescribeCalibrationReferenceRejections(dynamicSearchResult)}");
            }

            // Per-shape Mats and both search results are released every iteration. The selected
            // result's mask is owned by one of them, so nothing from it is used after this.
            referenceShapeMask.release();
            blackCoreShapeMask.release();
            surroundMask.release();
            selectedCrossInverse.release();
            fixedSearchResult.Release();
            dynamicSearchResult.Release();
        }
        // With no shapes the loop never lowers worst coverage from 100, so it is forced to 0.
        if (referenceShapes.Count == 0) worstReferenceCoveragePercent = 0;
        // Without any found shape the weakest trackers would still be double.MaxValue, so they are
        // zeroed before feeding thresholds and the score.
        if (referenceShapeCount == 0)
        {
            referenceShapeWeakestDiffScore = 0;
            referenceShapeWeakestLocalContrastScore = 0;
            referenceShapeWeakestPrecisionScore = 0;
        }
        // The worst-to-best coverage ratio counts only when every shape was found. Worst 60 and
        // best 80 give 0.75.
        double referenceShapeAreaScoreScore = referenceShapeCount >= referenceShapes.Count && bestReferenceCoveragePercent > 0 ? ClampDouble(worstReferenceCoveragePercent / bestReferenceCoveragePercent, 0.0, 1.0) : 0;
        // The ratio is squared into a percent: 0.75 gives 56.25. If plausible contributions sum to
        // 400, referenceShapeScore is 400*56.25/100 = 225.
        double referenceShapeUniformityScore = referenceShapeCount >= referenceShapes.Count ? referenceShapeAreaScoreScore * referenceShapeAreaScoreScore * 100.0 : 0;
        double referenceShapeScore = referenceShapePlausibleAreaScore * referenceShapeUniformityScore / 100.0;

        Mat centerReferenceResidue = new Mat();
        // Stable edges inside searched regions are reported as ExpectedChangePercent. They do not
        // enter the score.
        Core.bitwise_and(robustReferenceEdges, attemptedReferenceMask, centerReferenceResidue);
        Mat attemptedOutsideMask = new Mat();
        Mat unexplainedChangeMask = new Mat();
        Core.bitwise_not(attemptedReferenceMask, attemptedOutsideMask);
        // Stable edges outside every searched region, within the ROI, count as unexplained change.
        // Above 2 percent they mark the background unstable, and each percent costs 9000.
        Core.bitwise_and(robustReferenceEdges, attemptedOutsideMask, unexplainedChangeMask);
        Core.bitwise_and(unexplainedChangeMask, referenceMask, unexplainedChangeMask);
        // Recall is accepted cross pixels over black-core tuning pixels. It can go above 100
        // because the accepted masks cover whole crosses.
        int referenceAreaPixels = Mathf.Max(1, Core.countNonZero(blackCoreTuningMask));
        double primaryRecallPercent = Core.countNonZero(acceptedReferenceMask) * 100.0 / referenceAreaPixels;
        double centerReferenceResiduePercent = Core.countNonZero(centerReferenceResidue) * 100.0 / referenceArea;
        double unexplainedChangePercent = Core.countNonZero(unexplainedChangeMask) * 100.0 / referenceArea;
        double averageBackgroundMean;
        double strongestBackgroundMean;
        double weakestBackgroundMean;
        double backgroundRange;
        MeasureCalibrationZoneMetrics(acceptedReferenceMask, blackCoreTuningMask, medianFrame, referenceMask, out averageBackgroundMean, out strongestBackgroundMean, out weakestBackgroundMean, out backgroundRange);
        // The per-shape coverage mean divides by all shapes, so each missed shape adds 0 to it.
        double averageZoneRecallPercent = referenceShapeAreaScore / System.Math.Max(1, referenceShapes.Count);

        MatOfDouble meanMat = new MatOfDouble();
        MatOfDouble stddevMat = new MatOfDouble();
        Core.meanStdDev(medianFrame, meanMat, stddevMat, referenceMask);
        double[] meanArray = meanMat.toArray();
        // 128 stands in when meanStdDev yields no value.
        double referenceMean = meanArray.Length > 0 ? meanArray[0] : 128;
        Mat brightPixels = new Mat();
        Mat darkPixels = new Mat();
        // Median pixels above 244 count as bright-clipped.
        Imgproc.threshold(medianFrame, brightPixels, 244, 255, Imgproc.THRESH_BINARY);
        // THRESH_BINARY_INV at 8 marks pixels of 8 or less as dark-clipped.
        Imgproc.threshold(medianFrame, darkPixels, 8, 255, Imgproc.THRESH_BINARY_INV);
        Core.bitwise_and(brightPixels, referenceMask, brightPixels);
        Core.bitwise_and(darkPixels, referenceMask, darkPixels);
        double brightClippedPercent = Core.countNonZero(brightPixels) * 100.0 / referenceArea;
        double darkClippedPercent = Core.countNonZero(darkPixels) * 100.0 / referenceArea;
        // Stripe checks run on camera statistics inside the ROI and on profiles projected through
        // perspectiveMatrix. The combined metrics feed the soft and hard stripe tests and the
        // stripe penalty.
        ProfileStripeMetrics coherentStripeMetrics = MeasureCoherentStripeArtifacts(medianFrame, referenceMask);
        ProfileStripeMetrics projectedProfileMetrics = MeasureProjectedProfileStripes(medianFrame, perspectiveMatrix, scoringInset);
        ProfileStripeMetrics stripeMetrics = CombineStripeMetrics(coherentStripeMetrics, projectedProfileMetrics);
        // These averages divide by the found count, clamped to 1 so no found shape gives 0 instead
        // of NaN.
        double localContrastScore = referenceShapeLocalContrastScore / System.Math.Max(1, referenceShapeCount);
        double diffScore = referenceShapeDiffScore / System.Math.Max(1, referenceShapeCount);
        double precisionScore = referenceShapePrecisionScore / System.Math.Max(1, referenceShapeCount);
        double excessAreaPercent = referenceShapeExcessAreaPercent / System.Math.Max(1, referenceShapeCount);
        // A strong signal needs every shape found with no local rejects, worst coverage at least
        // CalibrationReferenceUsableCoverage, weakest contrast at least 9 and weakest diff at
        // least 4. Most penalties below shrink when it holds.
        bool isReferenceSignalStrong = referenceShapeCount >= referenceShapes.Count &&
            referenceShapeLocalRejectCount == 0 && worstReferenceCoveragePercent >= CalibrationReferenceUsableCoverage &&
            referenceShapeWeakestLocalContrastScore >= 9.0 && referenceShapeWeakestDiffScore >= 4.0;
        // Usable allows one missed shape but never fewer than four found. Five shapes need 4, and
        // three shapes still need 4.
        bool isReferenceSignalUsable = referenceShapeCount >= System.Math.Max(4, referenceShapes.Count - 1) &&
            referenceShapeWeakestDiffScore >= 4.0;
        // Bright clipping is tolerated only with a strong signal and when below the extreme limit.
        bool clippingTolerated = isReferenceSignalStrong && referenceShapeLocalRejectCount == 0 && brightClippedPercent < CalibrationExtremeClippedPercent;
        // The weakest zone's background mean relative to the overall ROI mean. A low ratio signals
        // uneven illumination.
        double backgroundRatio = weakestBackgroundMean / System.Math.Max(1.0, referenceMean);
        // hardBackground is true if any one of the four darkness tests fails.
        bool hardBackground = referenceMean < CalibrationHardBackgroundMeanMinimum || weakestBackgroundMean < CalibrationBackgroundWeakAbsolute ||
            backgroundRatio < CalibrationBackgroundWeakRatio || darkClippedPercent > CalibrationHardClippedPercent;
        bool isHardRejected = false;
        string hardRejectReason = "";
        // && binds before ||, so too_bright is recorded when bright clipping reaches 98, when it
        // passes the extreme limit without tolerance, when it reaches the soft limit, or when it
        // reaches the hard limit with an unusable signal.
        if (brightClippedPercent >= 98.0 || (brightClippedPercent >= CalibrationExtremeClippedPercent && !clippingTolerated) || (brightClippedPercent >= CalibrationSoftClippedPercent || brightClippedPercent >= CalibrationHardClippedPercent && !isReferenceSignalUsable))
        {
            hardRejectReason = "too_bright";
            // Only 98 percent or more with an unusable signal is a hard reject. Other bright cases
            // keep the label and pay clippedRoiPenalty.
            isHardRejected = brightClippedPercent >= 98.0 && !isReferenceSignalUsable;
        }
        else if (hardBackground)
        {
            hardRejectReason = "too_dark";
            // Darkness hard-rejects only when the ROI mean is under 10 and the signal is unusable.
            isHardRejected = referenceMean < 10.0 && !isReferenceSignalUsable;
        }
        else if (backgroundArtifactCount > 0 || backgroundRepeatedChangePercent >= 0.05 || changeNoisePercent > 1.5 || unexplainedChangePercent > 2.0)
        {
            // background_unstable is a label only. Its causes are charged through the change and
            // artifact penalties rather than a hard reject.
            hardRejectReason = "background_unstable";
        }

        bool stripeEvidence = backgroundRepeatedChangePercent >= 0.05 || unexplainedChangePercent >= 0.5 ||
            backgroundArtifactCount > 0;
        bool cameraStatisticalStripes = coherentStripeMetrics.DirectContourCount > 0 ||
            coherentStripeMetrics.RepeatedLineFragmentCount > 0 ||
            coherentStripeMetrics.RepeatedBandCount > 0;
        // Stripe strength is judged against the weakest cross separation, never below 4.
        double referenceShapeSeparation = System.Math.Max(4.0, referenceShapeWeakestDiffScore);
        double stripeSignalToReferenceRatio = projectedProfileMetrics.MaxResidual /
            System.Math.Max(1.0, referenceShapeSeparation);
        // Weakest diff 30 gives a residual threshold of max(6, 10.5) = 10.5. Diff 10 gives max(6,
        // 3.5) = 6.
        bool backgroundTransitionArtifact = projectedProfileMetrics.MaxResidual >=
            System.Math.Max(6.0, referenceShapeSeparation * 0.35);
        // Demotion needs camera-side stripe shapes, a projected residual above the threshold and
        // soft stripe evidence. It never applies to a hard reject.
        bool isStripeDemoted = !isHardRejected && cameraStatisticalStripes && backgroundTransitionArtifact &&
            HasSoftStripeEvidence(stripeMetrics);
        bool hasStripeEvidence = isStripeDemoted && stripeEvidence && HasHardStripeEvidence(stripeMetrics);
        // Level 2 is demoted plus change-based and hard stripe evidence, level 1 is demoted only,
        // and level 0 means no demotion.
        int trueStripeLevel = hasStripeEvidence ? 2 : isStripeDemoted ? 1 : 0;
        // Stripe reasons only fill an empty reason, so bright, dark and unstable labels set
        // earlier take precedence.
        if (isStripeDemoted && string.IsNullOrEmpty(hardRejectReason))
        {
            hardRejectReason = hasStripeEvidence ? "stripe_hard" : "stripe";
        }

        // Weak and weak-soft exclude each other, and both are false for a hard-rejected capture.
        bool isBackgroundWeak = !isHardRejected && hardBackground;
        bool isBackgroundWeakSoft = !isHardRejected && !isBackgroundWeak && (weakestBackgroundMean < CalibrationBackgroundSoftAbsolute || backgroundRatio < CalibrationBackgroundSoftRatio);
        // background_weak is recorded only when nothing else, stripes included, has already
        // labelled the capture.
        if (isBackgroundWeak && !isStripeDemoted && string.IsNullOrEmpty(hardRejectReason))
        {
            hardRejectReason = "background_weak";
        }

        double averageReferenceShapeAreaScore = referenceShapeAreaScore / System.Math.Max(1, referenceShapes.Count);
        double averageReferenceShapeBlackScore = referenceShapeBlackScore / System.Math.Max(1, referenceShapeCount);
        // The object mean is weighted by detected area. 100 pixels at 40 and 300 at 60 give
        // (4000+18000)/400 = 55. With no detected area it is 255.
        double referenceShapeObjectMean = selectedReferencePreciseArea > 0 ? selectedReferenceObjectMeanArea / selectedReferencePreciseArea : 255;
        // Each found shape adds 200000, which outweighs the other terms. Five found shapes with
        // the strong bonus give a base of 1,090,000.
        double referenceShapeScoreValue = referenceShapeCount * 200000.0;
        double usableSignalBonus = isReferenceSignalStrong ? 90000.0 : 0.0;
        // Clipping costs more the weaker the signal. At 60% bright with a strong signal, clippingTolerated
        // holds and the cost is 60*30 + 5*80 = 2200. Without usable strength it is 60*520 + 5*1250
        // = 37450.
        double clippedRoiPenalty = brightClippedPercent * (clippingTolerated ? 30.0 : isReferenceSignalStrong ? 120.0 : 520.0) + System.Math.Max(0.0, brightClippedPercent - 55.0) * (clippingTolerated ? 80.0 : isReferenceSignalStrong ? 220.0 : 1250.0);
        // Dark clipping costs 150 per percent with a strong signal, otherwise 650.
        double blackClippedPenalty = darkClippedPercent * (isReferenceSignalStrong ? 150.0 : 650.0);
        // Ratio shortfalls are scaled to percent points. A ratio of 0.30 gives a lowRangePenalty
        // of 10, which costs 9000 without a strong signal.
        double weakRangePenalty = System.Math.Max(0.0, CalibrationBackgroundSoftRatio - backgroundRatio) * 100.0;
        double lowRangePenalty = System.Math.Max(0.0, 0.40 - backgroundRatio) * 100.0;
        double darkMeanPenalty = System.Math.Max(0.0, 55.0 - weakestBackgroundMean);
        double weakBackgroundPenalty = weakRangePenalty * (isReferenceSignalStrong ? CalibrationHardStripePercent : 350.0) + lowRangePenalty * (isReferenceSignalStrong ? 250.0 : 900.0) +
            darkMeanPenalty * (isReferenceSignalStrong ? 25.0 : 120.0) +
            System.Math.Max(0.0, CalibrationBackgroundWeakAbsolute - weakestBackgroundMean) * (isReferenceSignalStrong ? 120.0 : 850.0);
        // A zone brightness range above CalibrationHardStripePercent is charged per excess point,
        // at 190 per point when the signal is not strong.
        double backgroundRangePenalty = System.Math.Max(0.0, backgroundRange - CalibrationHardStripePercent) * (isReferenceSignalStrong ? CalibrationHardStripePercent : 190.0);
        double backgroundArtifactPenalty = backgroundArtifactCount * (isReferenceSignalStrong ? 1200.0 : 5000.0) + backgroundRepeatedChangePercent * (isReferenceSignalStrong ? 20000.0 : 50000.0);
        // A hard reject replaces the sum with -100000. The remaining rewards are capped at 100
        // points of weakest diff and contrast before weighting.
        double candidateScore = isHardRejected ?
            -100000.0 :
            referenceShapeScoreValue + usableSignalBonus + referenceShapeScore * 900.0 + System.Math.Min(100, referenceShapeWeakestDiffScore) * 220.0 +
            System.Math.Min(100, referenceShapeWeakestLocalContrastScore) * 140.0 + averageReferenceShapeBlackScore * ImpactElongatedFieldSpanningRunPercent - excessAreaPercent * 260.0 - clippedRoiPenalty - blackClippedPenalty -
            weakBackgroundPenalty - backgroundRangePenalty - backgroundArtifactPenalty - stripeMetrics.Score * (isReferenceSignalStrong ? 500.0 : 2300.0) -
            changeNoisePercent * 12000.0 - unexplainedChangePercent * 9000.0;

        // All locally allocated Mats are freed here. The debug images and the detection list go
        // out to the caller.
        perspectiveMatrix.release();
        cameraToRoiTransformation.release();
        frameA.release();
        frameB.release();
        medianFrame.release();
        referenceImage.release();
        referenceMask.release();
        changeEdgesA.release();
        changeEdgesB.release();
        combinedChangeEdges.release();
        referenceEdges.release();
        changeMaskA.release();
        changeMaskB.release();
        combinedChangeMask.release();
        robustReferenceEdges.release();
        calibrationEdges.release();
        changeMaskKernel.release();
        changeMaskDilated.release();
        calibrationEdgesNearChange.release();
        blackCoreTuningMask.release();
        attemptedMaskKernel.release();
        attemptedReferenceMask.release();
        acceptedReferenceMask.release();
        centerReferenceResidue.release();
        attemptedOutsideMask.release();
        unexplainedChangeMask.release();
        meanMat.release();
        stddevMat.release();
        brightPixels.release();
        darkPixels.release();

        // EdgeLoadPercent and PrimaryRecallPercent carry the same recall value. LargeAreaPercent
        // is always 0 in this calibration path.
        return new ProjectileVisibilityMetrics
        {
            CandidateCount = referenceShapeCount,
            CandidateScore = candidateScore,
            EdgeLoadPercent = primaryRecallPercent,
            DetailPixelPercent = averageReferenceShapeAreaScore,
            RawDetailPixelPercent = averageReferenceShapeBlackScore,
            ObjectMean = referenceShapeObjectMean,
            BackgroundMean = referenceMean,
            LargeAreaPercent = 0,
            ReferenceShapeCount = referenceShapeCount,
            ReferenceShapeAreaScore = referenceShapeAreaScore,
            ReferenceShapePlausibleAreaScore = referenceShapePlausibleAreaScore,
            ReferenceShapeUniformityScore = referenceShapeUniformityScore,
            ReferenceShapeBlackScore = averageReferenceShapeBlackScore,
            ReferenceShapeScore = referenceShapeScore,
            ReferenceShapeLocalContrastScore = localContrastScore,
            ReferenceShapeWeakestLocalContrastScore = referenceShapeWeakestLocalContrastScore,
            ReferenceShapeDiffScore = diffScore,
            ReferenceShapeWeakestDiffScore = referenceShapeWeakestDiffScore,
            ReferenceShapePrecisionScore = precisionScore,
            ReferenceShapeWeakestPrecisionScore = referenceShapeWeakestPrecisionScore,
            ReferenceShapeExcessAreaPercent = excessAreaPercent,
            ReferenceShapeWorstExcessAreaPercent = referenceShapeWorstExcessAreaPercent,
            ReferenceShapeLocalRejectCount = referenceShapeLocalRejectCount,
            ReferenceShapeFixedDetectorCount = referenceShapeFixedDetectorCount,
            ReferenceShapeDynamicDetectorCount = referenceShapeDynamicDetectorCount,
            ReferenceShapeConfirmedDetectorCount = referenceShapeConfirmedDetectorCount,
            DynamicCannyNoiseGradient = cannySettings.NoiseGradient,
            DynamicCannyLowThreshold = cannySettings.Low,
            DynamicCannyHighThreshold = cannySettings.High,
            ReferenceShapeDetections = referenceShapeDetections,
            ProfileStripeScore = stripeMetrics.Score,
            ProfileStripeRowsPercent = projectedProfileMetrics.StrongRowsPercent,
            ProfileStripeMaxResidual = projectedProfileMetrics.MaxResidual,
            TrueStripeLevel = trueStripeLevel,
            StripeSignalToReferenceRatio = stripeSignalToReferenceRatio,
            StripeContourCount = stripeMetrics.DirectContourCount,
            StripeLineFragmentCount = stripeMetrics.RepeatedLineFragmentCount,
            StripeBandCount = stripeMetrics.RepeatedBandCount,
            BlackClippedPercent = darkClippedPercent,
            ClippedRoiPercent = brightClippedPercent,
            ChangeNoisePercent = changeNoisePercent,
            FalseChangePercent = unexplainedChangePercent,
            ExpectedChangePercent = centerReferenceResiduePercent,
            PrimaryRecallPercent = primaryRecallPercent,
            AverageZoneRecallPercent = averageZoneRecallPercent,
            WeakestZoneRecallPercent = worstReferenceCoveragePercent,
            WeakestBackgroundMean = weakestBackgroundMean,
            BackgroundRange = backgroundRange,
            BackgroundArtifactCount = backgroundArtifactCount,
            BackgroundArtifactMaxArea = backgroundArtifactMaxArea,
            BackgroundRepeatedChangePercent = backgroundRepeatedChangePercent,
            IsStripeDemoted = isStripeDemoted,
            IsBackgroundWeak = isBackgroundWeak,
            IsBackgroundWeakSoft = isBackgroundWeakSoft,
            IsHardRejected = isHardRejected,
            HardRejectReason = hardRejectReason
        };
    }

}
