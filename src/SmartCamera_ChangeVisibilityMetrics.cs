/*
 * Two routines rate how visible the projected calibration content is in grayscale camera frames,
 * and each returns a ProjectileVisibilityMetrics with a candidate score, a hard-reject flag and a
 * reason string. The first works inside a scoring region (a locked mask or one built from the
 * ArUco markers). It compares two base frames and a reference frame for edge changes, sorts the
 * resulting contours into small structural shapes and broad transfer areas, and adds a 3x3 zone
 * recall, clipping, background and stripe checks. The second warps one frame into screen space
 * through the marker perspective and scores the detected reference shapes, brightness and
 * clipping. In both, a hard rejection forces the score to -100000, while stripe and
 * weak-background findings change only the reason text and flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using DG.Tweening;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Scores the change between baseFrameA, baseFrameB and referenceFrame inside the ROI. The high
    /// edge mask from A against B is treated as instability, and high edges from B against the
    /// reference that do not touch it become the structural shapes. The result combines shape area,
    /// darkness, zone recall and penalties. The caller owns debugImage, which stays null unless
    /// WriteDebugImages is set.
    /// </summary>
    ProjectileVisibilityMetrics GetCalibrationChangeVisibilityMetrics(
        Mat baseFrameA,
        Mat baseFrameB,
        Mat referenceFrame,
        List<Mat> arucoCorners,
        Mat arucoIds,
        Mat lockedScoringMask,
        out Mat debugImage)
    {
        // The out parameter must be assigned before the early return below, so it starts as null.
        debugImage = null;
        bool hasProjectedMask;
        Mat roiMask;
        // The locked mask is cloned so that releasing roiMask at the end never frees the caller's
        // Mat.
        if (lockedScoringMask != null && !lockedScoringMask.empty())
        {
            roiMask = lockedScoringMask.clone();
            hasProjectedMask = true;
        }
        else
        {
            roiMask = BuildProjectedAreaMaskForCalibration(referenceFrame.size(), arucoCorners, arucoIds, out hasProjectedMask, true);
        }
        // Max(1, ...) keeps every later percentage division finite. A region under 100 pixels is
        // treated the same as having no projected mask.
        int roiArea = Math.Max(1, Core.countNonZero(roiMask));
        if (!hasProjectedMask || roiArea < 100)
        {
            // roiMask is released here because the early return skips the release list at the end.
            roiMask.release();
            return new ProjectileVisibilityMetrics
            {
                CandidateScore = -100000,
                IsHardRejected = true,
                HardRejectReason = "no_roi"
            };
        }

        Mat blurA = new Mat();
        Mat blurB = new Mat();
        Mat blurReference = new Mat();
        Mat visibleLowMask = new Mat();
        Mat referenceLowMask = new Mat();
        Mat highCoreMask = new Mat();
        Mat preservedHighMask = new Mat();
        blurWrapper(baseFrameA, blurA);
        blurWrapper(baseFrameB, blurB);
        blurWrapper(referenceFrame, blurReference);
        // The A-to-B pass supplies highCoreMask, the edges that already change between the two
        // base frames. The B-to-reference pass supplies preservedHighMask, the edges that are then
        // kept as candidate structure.
        BuildPrimaryChangeEdgeMask(blurA, blurB, visibleLowMask, highCoreMask, false);
        BuildPrimaryChangeEdgeMask(blurB, blurReference, referenceLowMask, preservedHighMask, false);
        // Every mask is restricted to the ROI before pixels are counted, so all percentages below
        // are relative to roiArea.
        Core.bitwise_and(visibleLowMask, roiMask, visibleLowMask);
        Core.bitwise_and(referenceLowMask, roiMask, referenceLowMask);
        Core.bitwise_and(highCoreMask, roiMask, highCoreMask);
        Core.bitwise_and(preservedHighMask, roiMask, preservedHighMask);

        Mat suppressionKernel = Imgproc.getStructuringElement(
            Imgproc.MORPH_ELLIPSE,
            new Size(3, 3));
        Mat suppressionMask = new Mat();
        // Dilating the A/B core by a 3x3 ellipse also removes pixels next to unstable edges, not
        // only the unstable pixels themselves.
        Imgproc.dilate(highCoreMask, suppressionMask, suppressionKernel);

        Mat inverseSuppression = new Mat();
        Core.bitwise_not(suppressionMask, inverseSuppression);
        Core.bitwise_and(preservedHighMask, inverseSuppression, preservedHighMask);

        Mat stableKernel = Imgproc.getStructuringElement(
            Imgproc.MORPH_ELLIPSE,
            new Size(3, 3));
        // Closing bridges one-pixel gaps so that broken edge fragments form single contours before
        // they are sorted by area.
        Imgproc.morphologyEx(preservedHighMask, preservedHighMask, Imgproc.MORPH_CLOSE, stableKernel);

        double highEdgeLoadPercent = (Core.countNonZero(preservedHighMask) * 100.0) / roiArea;

        List<MatOfPoint> contours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        // findContours runs on a copy, which leaves preservedHighMask untouched for the edge-load
        // count above.
        Mat contourSourceMask = preservedHighMask.clone();
        Imgproc.findContours(
            contourSourceMask,
            contours,
            hierarchy,
            Imgproc.RETR_EXTERNAL,
            Imgproc.CHAIN_APPROX_SIMPLE);

        Mat structuralMask = Mat.zeros(referenceFrame.size(), CvType.CV_8UC1);
        Mat broadTransferMask = Mat.zeros(referenceFrame.size(), CvType.CV_8UC1);

        // Worked example: with roiArea 200000, the structural minimum is max(3, 0.4) = 3 and the
        // broad minimum is max(24, 8000) = 8000. Contours from 3 to 8000 in area are structural
        // shapes, and anything larger counts as broad transfer.
        double structuralMinimumArea = Math.Max(3.0, roiArea / 500000.0);
        double broadTransferMinimumArea = Math.Max(structuralMinimumArea * 8.0, roiArea * 0.04);
        int candidateCount = 0;
        double broadTransferArea = 0.0;
        List<MatOfPoint> structuralContours = new List<MatOfPoint>();

        foreach (MatOfPoint contour in contours)
        {
            double contourArea = Imgproc.contourArea(contour);

            // Contours below the structural minimum are ignored entirely and count toward nothing.
            if (contourArea < structuralMinimumArea)
            {
                continue;
            }

            // A broad contour is filled into broadTransferMask and its area is summed. That mask
            // is only drawn in the debug image, and the summed area feeds the large_area rejection
            // and the score penalty.
            if (contourArea > broadTransferMinimumArea)
            {
                Imgproc.drawContours(
                    broadTransferMask,
                    new List<MatOfPoint> { contour },
                    -1,
                    new Scalar(255),
                    -1);

                broadTransferArea += contourArea;
                continue;
            }

            // Only mid-sized contours become candidates. The same MatOfPoint objects go into
            // structuralContours and are released through the contours list later.
            candidateCount++;
            structuralContours.Add(contour);

            Imgproc.drawContours(
                structuralMask,
                new List<MatOfPoint> { contour },
                -1,
                new Scalar(255),
                -1);
        }

        // Filling a contour can cover interior pixels outside the ROI, so the filled mask is
        // trimmed back to the ROI before counting.
        Core.bitwise_and(structuralMask, roiMask, structuralMask);
        int structuralArea = Core.countNonZero(structuralMask);
        double structuralAreaPercent = (structuralArea * 100.0) / roiArea;
        // visibleCoreAreaPercent measures instability between the two base frames and drives both
        // the unstable rejection and the heaviest score penalty.
        double visibleCoreAreaPercent = Core.countNonZero(highCoreMask) * 100.0 / roiArea;
        double broadTransferPercent = (broadTransferArea * 100.0) / roiArea;

        // With no structural pixels the mean defaults to 255, which makes the darkness, and so the
        // darkness-area product, zero.
        double structuralObjectMean =
            structuralArea > 0
                ? Core.mean(referenceFrame, structuralMask).val[0]
                : 255.0;

        double structuralShapeDarkness =
            Math.Max(0.0, 255.0 - structuralObjectMean);

        // Example: 2% shape area with a shape mean of 155 gives a darkness of 100 and a product of
        // 200, which adds 16000 to the score.
        double rawStructuralDarknessAreaProduct =
            structuralAreaPercent * structuralShapeDarkness;

        // The background is the ROI minus the structural shapes, sampled on baseFrameB. An empty
        // background yields a mean of 0.
        Mat referenceStructuralMask = roiMask.clone();
        Mat invertedShapeMask = new Mat();
        Core.bitwise_not(structuralMask, invertedShapeMask);
        Core.bitwise_and(
            referenceStructuralMask,
            invertedShapeMask,
            referenceStructuralMask);

        double referenceBackgroundMean = Core.countNonZero(referenceStructuralMask) > 0
            ? Core.mean(baseFrameB, referenceStructuralMask).val[0]
            : 0.0;

        // The ROI bounding box is split into a 3x3 grid so that the recall of shapes can be
        // checked across the whole projected area.
        Rect referenceBounds = GetMaskBoundingRect(
            roiMask,
            referenceFrame.width(),
            referenceFrame.height());

        double zoneRecall = 0.0;
        int ownedZones = 0;
        double weakestZoneRecall = double.MaxValue;
        double weakestLocalBackground = double.MaxValue;
        double strongestLocalBackground = 0.0;

        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                // Integer division spreads the remainder across zones. For x = 10 and width 100,
                // the column edges fall at 10, 43, 76 and 110, and Max(1, ...) keeps each
                // rectangle at least one pixel wide.
                int zoneX = referenceBounds.x + (column * referenceBounds.width) / 3;
                int zoneX2 = referenceBounds.x + ((column + 1) * referenceBounds.width) / 3;
                int zoneY = referenceBounds.y + (row * referenceBounds.height) / 3;
                int zoneY2 = referenceBounds.y + ((row + 1) * referenceBounds.height) / 3;
                Rect zoneRect = new Rect(
                    zoneX,
                    zoneY,
                    Math.Max(1, zoneX2 - zoneX),
                    Math.Max(1, zoneY2 - zoneY));
                // submat returns a view into the parent Mat. A zone with no ROI pixels is skipped,
                // so it counts toward neither the average nor the minima.
                Mat zoneRoi = roiMask.submat(zoneRect);
                int expectedArea = Core.countNonZero(zoneRoi);
                if (expectedArea <= 0)
                {
                    zoneRoi.release();
                    continue;
                }
                Mat zoneVisible = structuralMask.submat(zoneRect);
                Mat zoneFrame = baseFrameB.submat(zoneRect);
                // Zone recall is the share of the zone's ROI pixels covered by structural shapes.
                // The zone background is baseFrameB averaged over the same ROI pixels.
                double zoneChangePercent =
                    (Core.countNonZero(zoneVisible) * 100.0) / expectedArea;
                double zoneBackground =
                    Core.mean(zoneFrame, zoneRoi).val[0];
                zoneRecall += zoneChangePercent;
                ownedZones++;
                weakestZoneRecall = Math.Min(weakestZoneRecall, zoneChangePercent);
                weakestLocalBackground = Math.Min(weakestLocalBackground, zoneBackground);
                strongestLocalBackground = Math.Max(strongestLocalBackground, zoneBackground);
                zoneVisible.release();
                zoneFrame.release();
                zoneRoi.release();
            }
        }
        double averageZoneRecall = zoneRecall / Math.Max(1, ownedZones);
        // The MaxValue sentinels remain only when every zone was skipped, and they are reset to 0
        // here.
        if (weakestZoneRecall == double.MaxValue) weakestZoneRecall = 0.0;
        if (weakestLocalBackground == double.MaxValue) weakestLocalBackground = 0.0;
        // The weakest zone is expressed relative to the average. For example, a weakest zone of 1%
        // against an average of 4% gives 25, clamped to 0 to 100.
        double weakestZoneRecallPercent = averageZoneRecall > 0.0001
            ? ClampDouble(weakestZoneRecall * 100.0 / averageZoneRecall, 0.0, 100.0)
            : 0.0;
        double backgroundRange = Math.Max(0.0, strongestLocalBackground - weakestLocalBackground);

        Mat clippedFrameMask = new Mat();
        Mat blackFrameMask = new Mat();
        // Pixels above 244 count as clipped white. THRESH_BINARY_INV at 8 marks pixels at or below
        // 8 as black.
        Imgproc.threshold(baseFrameB, clippedFrameMask, 244.0, 255.0, Imgproc.THRESH_BINARY);
        Imgproc.threshold(baseFrameB, blackFrameMask, 8.0, 255.0, Imgproc.THRESH_BINARY_INV);
        Core.bitwise_and(clippedFrameMask, roiMask, clippedFrameMask);
        Core.bitwise_and(blackFrameMask, roiMask, blackFrameMask);
        double clippedRoiPercent = (Core.countNonZero(clippedFrameMask) * 100.0) / roiArea;
        double blackClippedPercent =
            (Core.countNonZero(blackFrameMask) * 100.0) / roiArea;

        ProfileStripeMetrics stripeMetrics = MeasureCoherentStripeArtifacts(baseFrameB, roiMask);

        bool isHardRejected = false;
        string hardRejectReason = "";
        // Only the first matching condition sets the reason, in this priority: too_bright,
        // too_dark (including any zone background under 35), unstable when more than 1.5% of the
        // ROI changed between A and B, then large_area at 8% broad transfer.
        if (clippedRoiPercent >= CalibrationHardClippedPercent)
        {
            isHardRejected = true;
            hardRejectReason = "too_bright";
        }
        else if (referenceBackgroundMean < CalibrationHardFrameMeanMinimum ||
                 weakestLocalBackground < 35.0 ||
                 blackClippedPercent > CalibrationHardClippedPercent)
        {
            isHardRejected = true;
            hardRejectReason = "too_dark";
        }
        else if (visibleCoreAreaPercent > 1.5)
        {
            isHardRejected = true;
            hardRejectReason = "unstable";
        }
        else if (broadTransferPercent >= 8.0)
        {
            isHardRejected = true;
            hardRejectReason = "large_area";
        }

        // A stripe result replaces the reason only on frames that were not rejected.
        // isHardRejected stays false, so the score is unaffected.
        bool isStripeDemoted = stripeMetrics.IsStripe && !isHardRejected;
        if (isStripeDemoted)
        {
            hardRejectReason = "stripe";
        }

        // Max(1.0, ...) guards against a zero background mean. The weakest zone background is
        // compared to the overall background both absolutely and as a ratio.
        double backgroundRatio = weakestLocalBackground / Math.Max(1.0, referenceBackgroundMean);
        bool isBackgroundWeak = !isHardRejected &&
            (weakestLocalBackground < CalibrationBackgroundWeakAbsolute || backgroundRatio < CalibrationBackgroundWeakRatio);
        // The soft flag is set only when the strong weak-background flag is not, so at most one of
        // the two is true.
        bool isBackgroundWeakSoft = !isHardRejected && !isBackgroundWeak &&
            (weakestLocalBackground < CalibrationBackgroundSoftAbsolute || backgroundRatio < CalibrationBackgroundSoftRatio);
        // The background_weak reason does not override an earlier stripe reason. Like stripe, it
        // leaves the score unchanged.
        if (isBackgroundWeak && !isStripeDemoted)
        {
            hardRejectReason = "background_weak";
        }

        // Up to five candidates carry no penalty, and each one beyond that costs 1500.
        int excessCandidates = Math.Max(0, candidateCount - 5);
        // Worked example: area 3000, darkness product 200, 7 candidates, core 0.5%, broad 2%,
        // average recall 4 and weakest 25 give 3000 + 16000 - 3000 - 6000 - 800 + 8000 + 5000 =
        // 22200.
        double candidateScore = isHardRejected ? -100000 :
            structuralArea +
            rawStructuralDarknessAreaProduct * 80.0 -
            excessCandidates * 1500.0 -
            visibleCoreAreaPercent * 12000.0 -
            broadTransferPercent * 400.0 +
            averageZoneRecall * 2000.0 +
            weakestZoneRecallPercent * 200.0;

        // The debug image is the reference frame in BGR. It shows the ROI outline, the structural
        // shapes in green, the broad transfer areas and the A/B core edges in red.
        if (WriteDebugImages)
        {
            debugImage = new Mat();
            Imgproc.cvtColor(referenceFrame, debugImage, Imgproc.COLOR_GRAY2BGR);

            List<MatOfPoint> expectedContours = new List<MatOfPoint>();
            Mat expectedHierarchy = new Mat();
            Mat expectedDebugMask = roiMask.clone();
            Imgproc.findContours(
                expectedDebugMask,
                expectedContours,
                expectedHierarchy,
                Imgproc.RETR_EXTERNAL,
                Imgproc.CHAIN_APPROX_SIMPLE);
            Imgproc.drawContours(
                debugImage,
                expectedContours,
                -1,
                new Scalar(0.0, 180.0, 255.0),
                1);

            Imgproc.drawContours(
                debugImage,
                structuralContours,
                -1,
                new Scalar(0.0, 255.0, 0.0),
                1);

            List<MatOfPoint> transferContours = new List<MatOfPoint>();
            Mat transferHierarchy = new Mat();
            Mat transferDebugMask = broadTransferMask.clone();
            Imgproc.findContours(
                transferDebugMask,
                transferContours,
                transferHierarchy,
                Imgproc.RETR_EXTERNAL,
                Imgproc.CHAIN_APPROX_SIMPLE);
            Imgproc.drawContours(
                debugImage,
                transferContours,
                -1,
                new Scalar(0.0, 128.0, 255.0),
                1);

            List<MatOfPoint> highSuppressionContours = new List<MatOfPoint>();
            Mat highSuppressionHierarchy = new Mat();
            Mat highSuppressionDebugMask = highCoreMask.clone();
            Imgproc.findContours(
                highSuppressionDebugMask,
                highSuppressionContours,
                highSuppressionHierarchy,
                Imgproc.RETR_EXTERNAL,
                Imgproc.CHAIN_APPROX_SIMPLE);
            Imgproc.drawContours(
                debugImage,
                highSuppressionContours,
                -1,
                new Scalar(0.0, 0.0, 255.0),
                1);

            // Only the contour lists created for debugging are released here. structuralContours
            // shares objects with contours and is freed by the loop below.
            foreach (MatOfPoint contour in expectedContours)
            {
                contour.release();
            }
            foreach (MatOfPoint contour in transferContours)
            {
                contour.release();
            }
            foreach (MatOfPoint contour in highSuppressionContours)
            {
                contour.release();
            }

            expectedDebugMask.release();
            expectedHierarchy.release();
            transferDebugMask.release();
            transferHierarchy.release();
            highSuppressionDebugMask.release();
            highSuppressionHierarchy.release();
        }

        // These releases must come after the debug drawing, because structuralContours points to
        // the same MatOfPoint objects.
        foreach (MatOfPoint contour in contours)
        {
            contour.release();
        }

        roiMask.release();
        visibleLowMask.release();
        referenceLowMask.release();
        blurA.release();
        blurB.release();
        blurReference.release();
        highCoreMask.release();
        preservedHighMask.release();
        suppressionKernel.release();
        suppressionMask.release();
        inverseSuppression.release();
        stableKernel.release();
        hierarchy.release();
        contourSourceMask.release();
        structuralMask.release();
        broadTransferMask.release();
        referenceStructuralMask.release();
        invertedShapeMask.release();
        clippedFrameMask.release();
        blackFrameMask.release();

        // Several fields repeat the same value under different names, such as the candidate count,
        // the core percentage and the structural percentage. Fields not listed keep their default
        // values.
        return new ProjectileVisibilityMetrics
        {
            CandidateCount = candidateCount,
            CandidateScore = candidateScore,
            EdgeLoadPercent = highEdgeLoadPercent,
            DetailPixelPercent = structuralAreaPercent,
            RawDetailPixelPercent = rawStructuralDarknessAreaProduct,
            ObjectMean = structuralObjectMean,
            BackgroundMean = referenceBackgroundMean,
            LargeAreaPercent = broadTransferPercent,
            ReferenceShapeCount = candidateCount,
            ReferenceShapeAreaScore = structuralArea,
            ReferenceShapeBlackScore = rawStructuralDarknessAreaProduct,
            ReferenceShapeScore = structuralAreaPercent,
            ProfileStripeScore = stripeMetrics.Score,
            ProfileStripeRowsPercent = stripeMetrics.StrongRowsPercent,
            ProfileStripeMaxResidual = stripeMetrics.MaxResidual,
            StripeContourCount = stripeMetrics.DirectContourCount,
            StripeLineFragmentCount = stripeMetrics.RepeatedLineFragmentCount,
            StripeBandCount = stripeMetrics.RepeatedBandCount,
            BlackClippedPercent = blackClippedPercent,
            ClippedRoiPercent = clippedRoiPercent,
            ChangeNoisePercent = visibleCoreAreaPercent,
            FalseChangePercent = visibleCoreAreaPercent,
            ExpectedChangePercent = structuralAreaPercent,
            PrimaryRecallPercent = structuralAreaPercent,
            AverageZoneRecallPercent = averageZoneRecall,
            WeakestZoneRecallPercent = weakestZoneRecallPercent,
            WeakestBackgroundMean = weakestLocalBackground,
            BackgroundRange = backgroundRange,
            IsStripeDemoted = isStripeDemoted,
            IsBackgroundWeak = isBackgroundWeak,
            IsBackgroundWeakSoft = isBackgroundWeakSoft,
            IsHardRejected = isHardRejected,
            HardRejectReason = hardRejectReason
        };
    }

    /// <summary>
    /// Scores a single frame in screen space by warping it through the marker perspective,
    /// detecting the calibration reference shapes and applying brightness, clipping and stripe
    /// rules. It has no change comparison and no zone grid.
    /// </summary>
    ProjectileVisibilityMetrics GetProjectileVisibilityMetrics(
        Mat frameGray,
        List<Mat> arucoCorners,
        Mat arucoIds,
        Mat lockedScoringMask,
        out Mat debugImage)
    {
        debugImage = null;

        // Without a scoring perspective the frame is rejected as no_roi. When debugging, the
        // caller still receives the unwarped frame as its debug image.
        if (!TryGetScoringPerspective(
            arucoCorners,
            arucoIds,
            out Mat perspectiveMatrix))
        {
            if (WriteDebugImages)
            {
                debugImage = new Mat();
                Imgproc.cvtColor(frameGray, debugImage, Imgproc.COLOR_GRAY2BGR);
            }

            return new ProjectileVisibilityMetrics
            {
                CandidateScore = -100000,
                IsHardRejected = true,
                HardRejectReason = "no_roi"
            };
        }

        Mat rectified = new Mat();
        // The warp maps the camera frame to a screenWidth by screenHeight image, so all later
        // measurements are in screen pixels.
        Imgproc.warpPerspective(
            frameGray,
            rectified,
            perspectiveMatrix,
            new Size(screenWidth, screenHeight));

        Mat usableMask = BuildScreenCalibrationMask(
            screenWidth,
            screenHeight);

        MatOfDouble mean = new MatOfDouble();
        MatOfDouble standardDeviation = new MatOfDouble();
        // Mean and deviation are taken only over usableMask. If the result arrays are empty, the
        // defaults of 128 and 20 are used instead.
        Core.meanStdDev(rectified, mean, standardDeviation, usableMask);

        double[] meanArray = mean.toArray();
        double[] deviationArray = standardDeviation.toArray();

        double frameMean = meanArray.Length > 0
            ? meanArray[0]
            : 128.0;

        double frameStandardDeviation = deviationArray.Length > 0
            ? deviationArray[0]
            : 20.0;

        Mat clippedMask = new Mat();
        Mat blackMask = new Mat();

        // The clip and black thresholds match the first method: above 244 is clipped, and 8 or
        // below is black. Both are then limited to the usable mask.
        Imgproc.threshold(
            rectified,
            clippedMask,
            244,
            255,
            Imgproc.THRESH_BINARY);

        Core.bitwise_and(clippedMask, usableMask, clippedMask);

        Imgproc.threshold(
            rectified,
            blackMask,
            8,
            255,
            Imgproc.THRESH_BINARY_INV);

        Core.bitwise_and(blackMask, usableMask, blackMask);

        // Max(1, ...) keeps the percentages finite if the usable mask is empty.
        int usableArea = Math.Max(1, Core.countNonZero(usableMask));

        double clippedRoiPercent =
            (Core.countNonZero(clippedMask) * 100.0) / usableArea;

        double blackClippedPercent =
            (Core.countNonZero(blackMask) * 100.0) / usableArea;

        ProfileStripeMetrics stripeMetrics = MeasureProfileStripes(rectified, 0);

        // The debug image is created before shape detection so that the detector can draw on it.
        // When debugging is off, null is passed instead.
        if (WriteDebugImages)
        {
            debugImage = new Mat();
            Imgproc.cvtColor(rectified, debugImage, Imgproc.COLOR_GRAY2BGR);

            Imgproc.rectangle(
                debugImage,
                new Point(0, 0),
                new Point(screenWidth - 1, screenHeight - 1),
                new Scalar(0, 180, 255),
                1);
        }

        double referenceShapeAreaScore;
        double referenceShapeBlackScore;
        double referenceShapeScore;
        double referenceShapeObjectMean;
        double validShapeBlackMean;

        List<ReferenceShapeDetection> detections =
            DetectCalibrationReferenceShapes(
                rectified,
                debugImage,
                out referenceShapeAreaScore,
                out referenceShapeBlackScore,
                out referenceShapeScore,
                out _,
                out referenceShapeObjectMean,
                out validShapeBlackMean);

        // Only detections marked Found count toward the valid count and the score.
        int validCount = 0;
        foreach (ReferenceShapeDetection detection in detections)
        {
            if (detection.Found)
            {
                validCount++;
            }
        }

        // A near-zero black mean, meaning no valid shape was measured, falls back to the frame
        // mean so the darkness test below still has a value to check.
        if (validShapeBlackMean <= 0.001)
        {
            validShapeBlackMean = frameMean;
        }

        bool hasHardClipping =
            clippedRoiPercent >= CalibrationHardClippedPercent;

        // The frame counts as dark if the whole frame is too dark, the valid shapes' black mean is
        // below 90, or too many pixels are crushed to black.
        bool isDark =
            frameMean < CalibrationHardFrameMeanMinimum ||
            validShapeBlackMean < 90.0 ||
            blackClippedPercent > CalibrationHardClippedPercent;

        bool isHardRejected = hasHardClipping || isDark;
        // When a frame is both clipped and dark, too_bright takes precedence.
        string hardRejectReason = hasHardClipping
            ? "too_bright"
            : isDark
                ? "too_dark"
                : "";

        bool isStripeDemoted = stripeMetrics.IsStripe && !isHardRejected;
        if (isStripeDemoted)
        {
            hardRejectReason = "stripe";
        }

        // The penalty is piecewise linear and continuous at 12%, where both branches give 72. For
        // example, 5% costs 30 and 20% costs 72 + 8 × 35 = 352.
        double clippingPenalty = clippedRoiPercent <= 12.0
            ? clippedRoiPercent * 6.0
            : 72.0 + (clippedRoiPercent - 12.0) * 35.0;

        // Example: 4 valid shapes, an area score of 50, a black score of 30 and 5% clipping give
        // 2080 + 400 + 165 - 30 = 2615.
        double candidateScore = isHardRejected
            ? -100000
            : validCount * 520.0 +
              referenceShapeAreaScore * 8.0 +
              referenceShapeBlackScore * 5.5 -
              clippingPenalty;

        // The expected count is at least 1, so dividing the shape scores by it cannot fail.
        int expectedCount = Math.Max(
            1,
            ImageGenerator.GetCalibrationTuningReferenceShapes(
                screenWidth,
                screenHeight).Count);

        double normalizedAreaScore =
            referenceShapeAreaScore / expectedCount;

        double normalizedBlackScore =
            referenceShapeBlackScore / expectedCount;

        // perspectiveMatrix is released here because it is allocated by TryGetScoringPerspective
        // for this method.
        perspectiveMatrix.release();
        usableMask.release();
        mean.release();
        standardDeviation.release();
        clippedMask.release();
        blackMask.release();
        rectified.release();

        // EdgeLoadPercent carries the frame's standard deviation, and the detail fields carry
        // per-shape normalized scores. The stripe detail counts are set to zero in this mode.
        return new ProjectileVisibilityMetrics
        {
            CandidateCount = validCount,
            CandidateScore = candidateScore,
            EdgeLoadPercent = frameStandardDeviation,

            DetailPixelPercent = normalizedAreaScore,
            RawDetailPixelPercent = normalizedBlackScore,

            StripeArtifactPercent = stripeMetrics.Score,

            StripeLineFragmentCount = 0,
            StripeBandCount = 0,
            DominantStripeAngle = 0.0,
            DarkPixelPercent = blackClippedPercent,
            ObjectMean = referenceShapeObjectMean,
            BackgroundMean = validShapeBlackMean,
            LargeAreaPercent = 0.0,
            HorizontalStripePercent = stripeMetrics.Score,
            StripeRunPercent = stripeMetrics.StrongRowsPercent,
            StripeContourCount = 0,
            FineDamageCount = 0,

            ReferenceShapeCount = validCount,
            ReferenceShapeAreaScore = referenceShapeAreaScore,
            ReferenceShapeBlackScore = referenceShapeBlackScore,
            ReferenceShapeScore = referenceShapeScore,

            ProfileStripeScore = stripeMetrics.Score,
            ProfileStripeRowsPercent = stripeMetrics.StrongRowsPercent,
            ProfileStripeMaxResidual = stripeMetrics.MaxResidual,

            BlackClippedPercent = blackClippedPercent,
            ClippedRoiPercent = clippedRoiPercent,
            IsStripeDemoted = isStripeDemoted,
            IsHardRejected = isHardRejected,
            HardRejectReason = hardRejectReason
        };
    }
}
