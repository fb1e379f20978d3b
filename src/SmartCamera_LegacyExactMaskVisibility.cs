/*
 * Scores one calibration capture by how well a captured change reproduces a known rendered pattern
 * of reference shapes. The three frames are blurred and warped into a screen-sized grid using a
 * perspective found from the marker corners and ids, and a screen mask limits every count that
 * follows. Change between the two base frames measures instability. Change between the second base
 * frame and the reference is matched against dilated edges of the expected pattern, first as a
 * whole and then shape by shape. Clipping, darkness and stripe checks then either hard-reject the
 * capture with a score of -100000 or leave a weighted score, and every measurement is returned in
 * one ProjectileVisibilityMetrics.
 */
using System;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;
using Size = OpenCVForUnity.CoreModule.Size;
using Scalar = OpenCVForUnity.CoreModule.Scalar;
using Mat = OpenCVForUnity.CoreModule.Mat;
using MatOfPoint = OpenCVForUnity.CoreModule.MatOfPoint;

public partial class SmartCamera : Singleton<SmartCamera>
{

    // Operating projectile captures remain deliberately white and use a tight absolute
    // background brightness budget so stronger Gaia themes cannot cheat the score.


    ProjectileVisibilityMetrics GetLegacyExactMaskCalibrationChangeVisibilityMetrics(
        Mat baseFrameA,
        Mat baseFrameB,
        Mat referenceFrame,
        List<Mat> arucoCorners,
        Mat arucoIds,
        out Mat debugImage)
    {
        // debugImage stays null unless WriteDebugImages is set. Any Mat returned through it is not
        // released here, so the caller owns it.
        debugImage = null;
        // Without a perspective there is no screen region to score, so the capture is rejected at
        // once with reason "no_roi" and only the score and reason filled.
        if (!TryGetScoringPerspective(arucoCorners, arucoIds, out Mat warpPerspective))
            return new ProjectileVisibilityMetrics
            {
                CandidateScore = -100000d,
                IsHardRejected = true,
                HardRejectReason = "no_roi"
            };

        Mat baseBlurredA = new Mat();
        Mat baseBlurredB = new Mat();
        Mat referenceBlurred = new Mat();
        // All three frames go through the same blur and the same warp, so their pixels line up and
        // differences between them come from content rather than from processing.
        blurWrapper(baseFrameA, baseBlurredA);
        blurWrapper(baseFrameB, baseBlurredB);
        blurWrapper(referenceFrame, referenceBlurred);

        Mat baseWarpedA = new Mat();
        Mat baseWarpedB = new Mat();
        Mat referenceWarped = new Mat();
        // The warp maps each frame onto a screenWidth by screenHeight grid, the same size passed
        // to the ImageGenerator mask builders, so frames and masks combine pixel for pixel.
        Imgproc.warpPerspective(baseBlurredA, baseWarpedA, warpPerspective,
            new OpenCVForUnity.CoreModule.Size(screenWidth, screenHeight));
        Imgproc.warpPerspective(baseBlurredB, baseWarpedB, warpPerspective,
            new OpenCVForUnity.CoreModule.Size(screenWidth, screenHeight));
        Imgproc.warpPerspective(referenceBlurred, referenceWarped, warpPerspective,
            new OpenCVForUnity.CoreModule.Size(screenWidth, screenHeight));

        Mat scoringMask = BuildScreenCalibrationMask(screenWidth, screenHeight);
        // Math.Max keeps the denominator at least 1, so an empty scoring mask yields 0 percent
        // values instead of a division by zero.
        int scoringPixels = Math.Max(1, Core.countNonZero(scoringMask));

        Mat primaryChange = new Mat();
        Mat noiseChange = new Mat();
        Mat primaryBinary = new Mat();
        Mat noiseBinary = new Mat();
        // The first call compares the two base frames, and its binary result counts as
        // instability. The second compares the second base frame with the reference, and its
        // binary result is the detected edge set used for every match below.
        BuildPrimaryChangeEdgeMask(baseWarpedA, baseWarpedB, primaryChange, primaryBinary, false);
        BuildPrimaryChangeEdgeMask(baseWarpedB, referenceWarped, noiseChange, noiseBinary, false);
        // Masking after the edge build keeps pixels outside the screen region out of every
        // percentage.
        Core.bitwise_and(primaryBinary, scoringMask, primaryBinary);
        Core.bitwise_and(noiseBinary, scoringMask, noiseBinary);

        // The operating projectile captures remain white-background frames, but
        // the score has to distinguish the intended encoded drawing from generic
        // white bleed.  Match the reference so the bright paper areas are ignored
        // and only true black drawing edges receive reward.
        Mat expectedMask = ImageGenerator.BuildCalibrationReferenceMask(screenWidth, screenHeight);
        // The expected pattern is clipped to the scoring area before Canny, so no edge is expected
        // outside the screen region.
        Core.bitwise_and(expectedMask, scoringMask, expectedMask);
        Mat expectedEdges = new Mat();
        Imgproc.Canny(expectedMask, expectedEdges, CannyThresholdA, CannyThresholdB,
            CannyApertureSize, CannyUseL2Gradient);
        // The dilation radius scales with the shorter screen side and never drops below 3. For
        // 1920x1080, 1080/180 = 6 gives a 13x13 ellipse. For a 480-pixel side, 2 is raised to 3,
        // giving 7x7.
        int dilationPixels = Math.Max(3, Math.Min(screenWidth, screenHeight) / 180);
        Mat structuringElement = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE,
            new Size(dilationPixels * 2 + 1, dilationPixels * 2 + 1));
        Mat expectedDilated = new Mat();
        Mat noiseDilated = new Mat();
        // Dilating both edge sets lets detected and expected edges match within that radius
        // instead of needing exact pixel overlap.
        Imgproc.dilate(expectedEdges, expectedDilated, structuringElement);
        Imgproc.dilate(noiseBinary, noiseDilated, structuringElement);

        Mat expectedHit = new Mat();
        Mat noiseWithoutExpected = new Mat();
        // expectedHit keeps expected edge pixels that lie near a detected edge and is the recall
        // numerator. The second AND keeps detected edges that lie near an expected edge.
        Core.bitwise_and(expectedEdges, noiseDilated, expectedHit);
        Core.bitwise_and(noiseBinary, expectedDilated, noiseWithoutExpected);

        Mat expectedInk = new Mat();
        Mat missedExpectedEdges = new Mat();
        // Inverting the dilated expected edges selects everything away from the pattern. Detected
        // edges there land in missedExpectedEdges, which can trigger the "unstable" rejection.
        Core.bitwise_not(expectedDilated, expectedInk);
        Core.bitwise_and(noiseBinary, expectedInk, missedExpectedEdges);
        Core.bitwise_and(missedExpectedEdges, scoringMask, missedExpectedEdges);

        // detailPixelPercent is measured against expected edge pixels rather than screen area. For
        // example, 400 hits out of 1000 expected edge pixels gives 40.
        int detailDenominator = Math.Max(1, Core.countNonZero(expectedEdges));
        double detailPixelPercent = Core.countNonZero(expectedHit) * 100.0 / detailDenominator;
        double changePixelPercent = Core.countNonZero(primaryBinary) * 100.0 / scoringPixels;
        double noisePixelPercent = Core.countNonZero(noiseWithoutExpected) * 100.0 / scoringPixels;
        double expectedMissingPercent = Core.countNonZero(missedExpectedEdges) * 100.0 / scoringPixels;
        // Zone recall values and the weakest zone background mean come from the hit and expected
        // edge masks plus the second base frame. weakestBackgroundMean feeds both the too_dark
        // check and the score.
        MeasureCalibrationZoneMetrics(expectedHit, expectedEdges, baseWarpedB,
            scoringMask, out double zoneRecall, out double weakestZoneRecall,
            out double weakestBackgroundMean, out double backgroundRange);

        // The calibration target is an explicit geometric rendering, not an
        // arbitrary OpenCV threshold.  Reward complete vector/bitmap shapes
        // before projectile changes: a run that recreates every cross, line,
        // circle and rectangle should outscore a brighter change elsewhere.
        int completeShapeCount = 0;
        double shapeAreaScore = 0.0;
        double darknessScore = 0.0;
        double totalShapeDarkness = 0.0;
        double shapeDarknessPixels = 0.0;
        // WriteDebugImages is read once, so the debug decision stays fixed for the whole call.
        bool writeDebugImages = WriteDebugImages;
        List<ImageGenerator.CalibrationReferenceShape> referenceShapes =
            ImageGenerator.GetCalibrationReferenceShapes(screenWidth, screenHeight);
        if (writeDebugImages)
        {
            debugImage = new Mat();
            // The debug image starts as a colour copy of the warped reference, so contours can be
            // drawn over it in colour.
            Imgproc.cvtColor(referenceWarped, debugImage, Imgproc.COLOR_GRAY2BGR);
        }

        // Each reference shape is rendered on its own and tested against the same dilated detected
        // edges used for detailPixelPercent, so completeness is judged per shape.
        foreach (ImageGenerator.CalibrationReferenceShape shape in referenceShapes)
        {
            Mat exactShape = ImageGenerator.BuildCalibrationReferenceShapeMask(
                screenWidth, screenHeight, shape);
            Core.bitwise_and(exactShape, scoringMask, exactShape);
            Mat shapeEdges = new Mat();
            Imgproc.Canny(exactShape, shapeEdges, CannyThresholdA, CannyThresholdB,
                CannyApertureSize, CannyUseL2Gradient);
            Mat shapeHit = new Mat();
            Core.bitwise_and(shapeEdges, noiseDilated, shapeHit);
            int shapeDenominator = Math.Max(1, Core.countNonZero(shapeEdges));
            double shapeRecall = Core.countNonZero(shapeHit) * 100.0 / shapeDenominator;
            // Crosses must reach CalibrationHardClippedPercent recall. Every other shape type
            // needs 50 percent of its edge pixels near a detected edge.
            double requiredRecall = shape.Type == ImageGenerator.CalibrationReferenceShapeType.Cross
                ? CalibrationHardClippedPercent
                : 50.0;
            bool complete = shapeRecall >= requiredRecall;
            double shapeBlackScore = 0;
            if (complete)
            {
                completeShapeCount++;
                shapeAreaScore += shapeRecall;
                // pixelCount and the mean use the filled shape mask rather than its edges, so
                // darkness is measured over the whole shape area of the warped reference.
                int pixelCount = Core.countNonZero(exactShape);
                if (pixelCount > 0)
                {
                    double mean = Core.mean(referenceWarped, exactShape).val[0];
                    // Darker reference pixels under a completed shape earn a
                    // smaller, continuous tie-breaker.
                    shapeBlackScore = ClampDouble((200.0 - mean) * 100.0 / 190.0, 0.0, 100.0);
                    // The black score maps mean 10 to 100 and mean 105 to 50, and any mean of 200
                    // or more to 0. totalShapeDarkness and shapeDarknessPixels build a
                    // pixel-weighted mean over all complete shapes.
                    darknessScore += shapeBlackScore;
                    shapeDarknessPixels += pixelCount;
                    totalShapeDarkness += mean * pixelCount;
                }
            }

            // In BGR order, complete shapes are outlined in green and incomplete ones in red. Only
            // outer contours of the cloned edge mask are drawn.
            if (debugImage != null)
            {
                List<MatOfPoint> contours = new List<MatOfPoint>();
                Mat edgeCopy = shapeEdges.clone();
                Mat hierarchy = new Mat();
                Imgproc.findContours(edgeCopy, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
                Imgproc.drawContours(debugImage, contours, -1,
                    complete ? new Scalar(0, 255, 0) : new Scalar(0, 0, 255), 1);
                foreach (MatOfPoint contour in contours) contour.release();
                edgeCopy.release();
                hierarchy.release();
            }

            // The per-shape Mats are released on each iteration, so native memory does not grow
            // with the number of shapes.
            exactShape.release();
            shapeEdges.release();
            shapeHit.release();
        }

        MatOfDouble meanStdDev = new MatOfDouble();
        MatOfDouble noiseStdDev = new MatOfDouble();
        // Mean brightness over the scoring area of the second base frame. If toArray returns no
        // values, it falls back to mid-grey 128.
        Core.meanStdDev(baseWarpedB, meanStdDev, noiseStdDev, scoringMask);
        double[] meanValues = meanStdDev.toArray();
        double reliableBackgroundBrightness = meanValues.Length > 0 ? meanValues[0] : 128.0;

        Mat hardClippedMask = new Mat();
        Mat hardVisibleMask = new Mat();
        // Pixels above 244 count as bright clipping and pixels at 8 or below as black clipping.
        // Both are expressed as percentages of the scoring area.
        Imgproc.threshold(baseWarpedB, hardClippedMask, 244, 255, Imgproc.THRESH_BINARY);
        Imgproc.threshold(baseWarpedB, hardVisibleMask, 8, 255, Imgproc.THRESH_BINARY_INV);
        Core.bitwise_and(hardClippedMask, scoringMask, hardClippedMask);
        Core.bitwise_and(hardVisibleMask, scoringMask, hardVisibleMask);
        double hardClippedPercent = Core.countNonZero(hardClippedMask) * 100.0 / scoringPixels;
        double hardBlackClippedPercent = Core.countNonZero(hardVisibleMask) * 100.0 / scoringPixels;

        // Gaia's profile stripes are deterministic full-frame artifacts.  A
        // detected stripe demotes a candidate that is not already rejected.
        ProfileStripeMetrics stripe = MeasureProfileStripes(baseWarpedB, 0);

        bool hardRejected = false;
        string hardRejectReason = "";
        // The checks run in order, so a capture gets only the first matching reason: too bright,
        // then too dark, then unstable. Unstable means more than 1.5 percent of the screen shows
        // either base-to-base change or detected edges away from the pattern.
        if (hardClippedPercent >= CalibrationHardClippedPercent)
        {
            hardRejected = true;
            hardRejectReason = "too_bright";
        }
        else if (reliableBackgroundBrightness < CalibrationHardFrameMeanMinimum ||
                 weakestBackgroundMean < OperatingWhiteAbsoluteTolerance ||
                 hardBlackClippedPercent > CalibrationHardClippedPercent)
        {
            hardRejected = true;
            hardRejectReason = "too_dark";
        }
        else if (changePixelPercent > 1.5 || expectedMissingPercent > 1.5)
        {
            hardRejected = true;
            hardRejectReason = "unstable";
        }

        // A stripe only relabels the reason of a candidate that passed the hard checks.
        // hardRejected stays false, so the score below is unchanged, and the demotion is reported
        // through IsStripeDemoted.
        bool stripeDemoted = stripe.IsStripe && !hardRejected;
        if (stripeDemoted) hardRejectReason = "stripe";

        // Dividing by at least 1 keeps the average at 0 when no shape is complete.
        double averageDarknessScore = darknessScore / Math.Max(1, completeShapeCount);
        // The penalties dominate. One percent of base-to-base change costs 8000, more than
        // seventeen complete shapes earn at 450 each, so a stable capture outranks a richer but
        // unstable one.
        double score = hardRejected ? -100000.0 :
            completeShapeCount * 450.0 +
            detailPixelPercent * 200.0 +
            zoneRecall * 80.0 +
            weakestZoneRecall * 180.0 +
            shapeAreaScore * 2.0 +
            averageDarknessScore * 8.0 +
            weakestBackgroundMean * 4.0 -
            changePixelPercent * 8000.0 -
            expectedMissingPercent * 6000.0 -
            hardClippedPercent * 30.0;

        if (debugImage != null)
        {
            List<MatOfPoint> primaryContours = new List<MatOfPoint>();
            List<MatOfPoint> noiseContours = new List<MatOfPoint>();
            // Detected edges near the pattern are drawn in blue and those away from it in orange,
            // on top of the shape outlines. The masks are cloned before contour search.
            Mat primaryContourBinary = noiseWithoutExpected.clone();
            Mat noiseContourBinary = missedExpectedEdges.clone();
            Mat primaryHierarchy = new Mat();
            Mat noiseHierarchy = new Mat();
            Imgproc.findContours(primaryContourBinary, primaryContours, primaryHierarchy,
                Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
            Imgproc.findContours(noiseContourBinary, noiseContours, noiseHierarchy,
                Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
            // The renderer is defined directly on the warped screen, so draw
            // changes in the same red/blue legend as capture images.
            Imgproc.drawContours(debugImage, primaryContours, -1, new Scalar(255, 0, 0), 1);
            Imgproc.drawContours(debugImage, noiseContours, -1,
                new Scalar(0, 128, 255), 1);
            foreach (MatOfPoint contour in primaryContours) contour.release();
            foreach (MatOfPoint contour in noiseContours) contour.release();
            primaryContourBinary.release();
            noiseContourBinary.release();
            primaryHierarchy.release();
            noiseHierarchy.release();
        }

        // When no complete shape had pixels, the average shape mean defaults to 255, the white end
        // of the range.
        double averageShapeBackgroundMean = shapeDarknessPixels > 0
            ? totalShapeDarkness / shapeDarknessPixels
            : 255.0;

        // Every working Mat is released here except debugImage, which goes to the caller.
        warpPerspective.release(); baseBlurredA.release(); baseBlurredB.release(); referenceBlurred.release();
        baseWarpedA.release(); baseWarpedB.release(); referenceWarped.release(); scoringMask.release();
        primaryChange.release(); noiseChange.release(); primaryBinary.release(); noiseBinary.release();
        expectedMask.release(); expectedEdges.release(); structuringElement.release();
        expectedDilated.release(); noiseDilated.release(); expectedHit.release();
        noiseWithoutExpected.release(); expectedInk.release(); missedExpectedEdges.release();
        meanStdDev.release(); noiseStdDev.release(); hardClippedMask.release(); hardVisibleMask.release();
        // Several fields carry values beyond their names. RawDetailPixelPercent holds the average
        // darkness score and ObjectMean the pixel-weighted reference mean under complete shapes.
        // ExpectedChangePercent holds the share of detected edges near the pattern, and three
        // fields repeat detailPixelPercent.
        return new ProjectileVisibilityMetrics
        {
            CandidateCount = completeShapeCount,
            CandidateScore = score,
            DetailPixelPercent = detailPixelPercent,
            RawDetailPixelPercent = averageDarknessScore,
            ObjectMean = averageShapeBackgroundMean,
            BackgroundMean = reliableBackgroundBrightness,
            ReferenceShapeCount = completeShapeCount,
            ReferenceShapeAreaScore = shapeAreaScore,
            ReferenceShapeBlackScore = darknessScore,
            ReferenceShapeScore = detailPixelPercent,
            ProfileStripeScore = stripe.Score,
            ProfileStripeRowsPercent = stripe.StrongRowsPercent,
            ProfileStripeMaxResidual = stripe.MaxResidual,
            StripeContourCount = stripe.DirectContourCount,
            StripeLineFragmentCount = stripe.RepeatedLineFragmentCount,
            StripeBandCount = stripe.RepeatedBandCount,
            BlackClippedPercent = hardBlackClippedPercent,
            ClippedRoiPercent = hardClippedPercent,
            ChangeNoisePercent = changePixelPercent,
            FalseChangePercent = expectedMissingPercent,
            ExpectedChangePercent = noisePixelPercent,
            PrimaryRecallPercent = detailPixelPercent,
            AverageZoneRecallPercent = zoneRecall,
            WeakestZoneRecallPercent = weakestZoneRecall,
            WeakestBackgroundMean = weakestBackgroundMean,
            BackgroundRange = backgroundRange,
            IsStripeDemoted = stripeDemoted,
            IsHardRejected = hardRejected,
            HardRejectReason = hardRejectReason
        };
    }
}
