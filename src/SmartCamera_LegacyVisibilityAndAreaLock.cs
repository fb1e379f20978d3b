/*
 * Scores how visible projectile marks are inside a projected field that ArUco markers locate on a
 * grayscale camera frame, and locks that field into the shared calibration. The visibility method
 * uses either a locked mask or one built from the current markers. It finds dark detail by two
 * routes, sorts the resulting contours into stripes, large blobs, rejects and candidates, and
 * folds the counts into one score with a hard-reject reason. Both lock methods check the four
 * corners for plausibility first, then set PerspectiveTransform, IsCalibrated and
 * cornersWorldSpace and reset the shooting area mask. Corner lists follow the screen corner order
 * (0,0),(w,0),(0,h),(w,h) and are reordered 0,1,3,2 whenever an outline is walked or filled.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UtilsModule;
using System;
using System.Collections.Generic;
using UnityEngine;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// debugImage stays null unless WriteDebugImages is set; when it is set, the method allocates a
    /// new BGR Mat and does not release it. Every other Mat it creates is released before the
    /// metrics are returned.
    /// </summary>
    private ProjectileVisibilityMetrics GetLegacyProjectileVisibilityMetrics(Mat frameGray, List<Mat> arucoCorners, Mat arucoIds, Mat lockedScoringMask, out Mat debugImage)
    {
        debugImage = null;
        bool hasMarkerArea;
        Mat scoringMask;
        // A locked mask takes precedence over the markers in this frame. It is cloned because
        // scoringMask is released at the end, and the caller's mask must survive.
        if (lockedScoringMask != null && !lockedScoringMask.empty())
        {
            scoringMask = lockedScoringMask.clone();
            hasMarkerArea = true;
        }
        else
        {
            scoringMask = BuildProjectedAreaMaskForCalibration(frameGray.size(), arucoCorners, arucoIds, out hasMarkerArea);
        }

        // Pixels outside the mask are filled with white 255, so blur, Canny and black-hat find no
        // dark structure beyond the field.
        Mat maskedGray = new Mat(frameGray.size(), frameGray.type(), new Scalar(255));
        frameGray.copyTo(maskedGray, scoringMask);

        Mat blurred = new Mat();
        Imgproc.GaussianBlur(maskedGray, blurred, new Size(3, 3), 0);

        Mat cannyEdges = new Mat();
        Imgproc.Canny(blurred, cannyEdges, CannyThresholdA, CannyThresholdB, CannyApertureSize, CannyUseL2Gradient);
        // Edges are limited to the mask before the stripe detector and the Hough pass read them.
        Core.bitwise_and(cannyEdges, scoringMask, cannyEdges);

        List<MatOfPoint> contours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        Mat darkMask = Mat.zeros(frameGray.size(), CvType.CV_8UC1);
        int imageWidth = frameGray.width();
        int imageHeight = frameGray.height();
        Mat operatingWhiteMask = Mat.zeros(frameGray.size(), CvType.CV_8UC1);
        ImageQualityMetrics roiQuality = new ImageQualityMetrics();
        // These defaults apply only when there is no marker area; in that case the mask from the
        // builder is all zeros, and so is darkMask.
        double frameMean = 128.0;
        double frameContrast = CalibrationReferenceUsableCoverage;
        if (hasMarkerArea)
        {
            MatOfDouble roiMean = new MatOfDouble();
            MatOfDouble roiStddev = new MatOfDouble();
            Core.meanStdDev(frameGray, roiMean, roiStddev, scoringMask);
            double[] meanValues = roiMean.toArray();
            double[] stddevValues = roiStddev.toArray();
            frameMean = meanValues.Length > 0 ? meanValues[0] : 128.0;
            frameContrast = stddevValues.Length > 0 ? stddevValues[0] : CalibrationReferenceUsableCoverage;
            Mat clippedMask = new Mat();
            // Pixels above 244 count as clipped. For example, 500 such pixels in a 10000-pixel
            // mask give ClippedPercent 5.
            Imgproc.threshold(frameGray, clippedMask, 244, 255, Imgproc.THRESH_BINARY);
            Core.bitwise_and(clippedMask, scoringMask, clippedMask);
            // Math.Max(1, ...) keeps the percentage finite when the mask is empty.
            int roiPixels = Math.Max(1, Core.countNonZero(scoringMask));
            roiQuality = new ImageQualityMetrics
            {
                Mean = frameMean,
                Contrast = frameContrast,
                ClippedPercent = Core.countNonZero(clippedMask) * 100.0 / roiPixels
            };

            // The window tracks the frame width but is at least 31 and is made odd for
            // GaussianBlur. Width 1280 gives 71, width 640 gives 35 and width 360 gives 31.
            int blurWindow = Math.Max(31, imageWidth / 18);
            if (blurWindow % 2 == 0) blurWindow += 1;
            Mat localBackground = new Mat();
            Imgproc.GaussianBlur(frameGray, localBackground, new Size(blurWindow, blurWindow), 0);
            Mat localBackgroundDifference = new Mat();
            // On 8-bit data this subtraction saturates at zero, so only pixels darker than their
            // blurred surroundings keep a value.
            Core.subtract(localBackground, frameGray, localBackgroundDifference);
            Core.bitwise_and(localBackgroundDifference, scoringMask, localBackgroundDifference);
            // The threshold is 22% of ROI contrast clamped to 6..22: contrast 50 gives 11,
            // contrast 10 gives 6 and contrast 200 gives 22.
            double backgroundThreshold = Math.Max(6.0, Math.Min(22.0, frameContrast * 0.22));
            Imgproc.threshold(localBackgroundDifference, darkMask, backgroundThreshold, 255, Imgproc.THRESH_BINARY);
            Core.bitwise_and(darkMask, scoringMask, darkMask);

            // The kernel size is width/260 clamped to 5..13 and forced odd. Width 1280 gives 5 and
            // width 2600 gives 11.
            int fallbackOpeningSize = Math.Max(5, Math.Min(13, imageWidth / 260));
            if (fallbackOpeningSize % 2 == 0) fallbackOpeningSize += 1;
            Mat openingKernel = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(fallbackOpeningSize, fallbackOpeningSize));
            Mat openedGray = new Mat();
            // Black-hat is closing minus image, so it highlights dark features smaller than the
            // kernel. It runs on maskedGray, where the white surround adds no response.
            Imgproc.morphologyEx(maskedGray, openedGray, Imgproc.MORPH_BLACKHAT, openingKernel);
            Core.bitwise_and(openedGray, scoringMask, openedGray);
            // Same clamping as above with 13% and 4..16; contrast 50 gives 6.5.
            double fallbackThreshold = Math.Max(4.0, Math.Min(16.0, frameContrast * 0.13));
            Imgproc.threshold(openedGray, operatingWhiteMask, fallbackThreshold, 255, Imgproc.THRESH_BINARY);
            Core.bitwise_and(operatingWhiteMask, scoringMask, operatingWhiteMask);
            Mat fallbackCleanKernel = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(3, 3));
            // A 3x3 opening drops isolated specks from both masks before they are merged.
            Imgproc.morphologyEx(darkMask, darkMask, Imgproc.MORPH_OPEN, fallbackCleanKernel);
            Imgproc.morphologyEx(operatingWhiteMask, operatingWhiteMask, Imgproc.MORPH_OPEN, fallbackCleanKernel);
            // From here on darkMask holds the union of both detections, and the contours come from
            // this union.
            Core.bitwise_or(darkMask, operatingWhiteMask, darkMask);
            roiMean.release(); roiStddev.release(); clippedMask.release(); localBackground.release(); localBackgroundDifference.release();
            openingKernel.release(); openedGray.release(); fallbackCleanKernel.release();
        }
        // The scorable pixel count is the denominator for every percentage below and is at least
        // 1.
        int scorablePixels = Math.Max(1, Core.countNonZero(scoringMask));
        Rect roiBounds = GetMaskBoundingRect(scoringMask, imageWidth, imageHeight);
        int darkScorablePixels = Core.countNonZero(darkMask);
        // lineArtifacts.Mask is released with the other Mats at the end.
        StripeArtifactMetrics lineArtifacts = DetectRepeatedLineArtifacts(cannyEdges, darkMask, scoringMask, imageWidth, imageHeight, scorablePixels);
        // RETR_EXTERNAL returns outer outlines only, so holes inside a dark blob do not become
        // separate contours.
        Imgproc.findContours(darkMask, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);

        // minimumArea is the frame area divided by 140000, but at least 8. 1280x720 gives 8, and
        // 1920x1080 gives about 14.8.
        double minimumArea = Math.Max(8, imageWidth * imageHeight / 140000d);
        // A blob needs at least 3.5% of the field, or twice minimumArea, to count as a large
        // overlap. A 500000-pixel field gives 17500.
        double minimumMergedArea = Math.Max(minimumArea * 2, scorablePixels * 0.035);
        int candidateCount = 0;
        int rejectedArtifactCount = 0;
        double rejectedDarkPixels = 0;
        double rejectedOperatingWhitePixels = 0;
        Mat beforeStructureDark = Mat.zeros(frameGray.size(), CvType.CV_8UC1);
        int stripeContourCount = 0;
        int fineDamageCount = 0;
        double stripePixels = 0;
        double lineStripeMaxRunPercent = 0;
        double lineStripeAngle = 0;
        // The small-mark ceiling is 0.045% of the field, or five times minimumArea. A 500000-pixel
        // field with minimumArea 8 gives 225.
        double largeStripeMinimumPixels = Math.Max(minimumArea * 5, scorablePixels * 0.00045);
        // contourMask and beforeStructureDark are scratch buffers cleared for every contour.
        // contourOperatingWhiteOverlap collects the masked pixels of accepted candidates and later
        // drives objectMean and the background.
        Mat contourMask = Mat.zeros(frameGray.size(), CvType.CV_8UC1);
        Mat contourOperatingWhiteOverlap = Mat.zeros(frameGray.size(), CvType.CV_8UC1);
        Scalar black = new Scalar(0);
        if (WriteDebugImages)
        {
            debugImage = new Mat();
            Imgproc.cvtColor(frameGray, debugImage, Imgproc.COLOR_GRAY2BGR);

            if (hasMarkerArea)
            {
                List<MatOfPoint> projectedAreaContours = new List<MatOfPoint>();
                // Clones are traced so that findContours cannot alter the masks still in use.
                Imgproc.findContours(scoringMask.clone(), projectedAreaContours, new Mat(), Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
                Imgproc.drawContours(debugImage, projectedAreaContours, -1, new Scalar(0, 180, 255), 2);
            }
            if (lineArtifacts.LineFragmentCount > 0)
            {
                List<MatOfPoint> stripeContours = new List<MatOfPoint>();
                Imgproc.findContours(lineArtifacts.Mask.clone(), stripeContours, new Mat(), Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
                Imgproc.drawContours(debugImage, stripeContours, -1, new Scalar(0, 128, 255), 2);
            }
        }
        foreach (MatOfPoint contour in contours)
        {
            Rect boundingBox = Imgproc.boundingRect(contour);
            int longExtent = Math.Max(boundingBox.width, boundingBox.height);
            int shortExtent = Math.Max(1, Math.Min(boundingBox.width, boundingBox.height));
            double area = Imgproc.contourArea(contour);
            double fillRatio = area / Math.Max(1d, boundingBox.width * boundingBox.height);
            // The aspect ratio uses integer division: a 50x4 box gives 12 and a 30x4 box gives 7.
            // shortExtent is at least 1, so a zero-height box cannot divide by zero.
            int aspectRatio = longExtent / shortExtent;

            // The horizontal test checks only width and height, not the aspect ratio.
            bool isHorizontalLine = boundingBox.width > imageWidth * 0.25 && boundingBox.height < imageHeight * 0.035;
            bool isVerticalLine = aspectRatio > 10 && longExtent > imageWidth * 0.25 && shortExtent < imageHeight * 0.035;
            List<MatOfPoint> current = new List<MatOfPoint>();
            current.Add(contour);
            beforeStructureDark.setTo(black);
            contourMask.setTo(black);
            // Thickness -1 fills the contour. ANDing the fill with the mask gives the contour's
            // pixel count inside the field.
            Imgproc.drawContours(beforeStructureDark, current, -1, new Scalar(255), -1);
            Core.bitwise_and(beforeStructureDark, scoringMask, contourMask);
            int contourPixels = Core.countNonZero(contourMask);
            // This compares the rasterised pixel count with the polygon area, so it can exceed 1.
            // An area of 100 with 60 pixels inside the field gives 0.6.
            double maskedAreaFraction = contourPixels / Math.Max(1d, area);
            double contourStripeLength;
            double contourStripeAngle;
            // Stripe contours feed only the stripe totals and the longest run with its angle. The
            // continue keeps them out of both the candidate and the reject counts.
            if (IsDirectStripeContour(contour, boundingBox, roiBounds, out contourStripeLength, out contourStripeAngle))
            {
                stripeContourCount++;
                stripePixels += contourPixels;
                if (contourStripeLength > lineStripeMaxRunPercent)
                {
                    lineStripeMaxRunPercent = contourStripeLength;
                    lineStripeAngle = contourStripeAngle;
                }
                if (WriteDebugImages && debugImage != null)
                {
                    Imgproc.rectangle(debugImage, boundingBox.tl(), boundingBox.br(), new Scalar(0, 0, 255), 2);
                }
                continue;
            }

            // A large, well-filled blob spanning over 10% of the width and 2.5% of the height is
            // set aside as a large area, and those pixels feed the large-area penalty.
            bool isOperatingWhiteOverlap = contourPixels > minimumMergedArea
                && fillRatio > OperatingWhiteRelativeTolerance
                && longExtent > imageWidth * 0.10
                && shortExtent > imageHeight * 0.025;
            if (isOperatingWhiteOverlap)
            {
                rejectedOperatingWhitePixels += contourPixels;
            }

            // A wide, thin contour whose box reaches into the top or bottom 8% of the frame is
            // treated as a field-edge artifact.
            bool isFieldSpanningEdgeArtifact = isHorizontalLine
                && (boundingBox.y < imageHeight * 0.08 || boundingBox.y + boundingBox.height > imageHeight * 0.92);
            // All conditions must hold. With minimumArea 14.8, a contour needs area 14.8, at least
            // 6 in-field pixels and at least 10% of its area inside the field.
            if (area >= minimumArea && contourPixels >= Math.Max(6, minimumArea * 0.35) && maskedAreaFraction >= 0.10
                && !isOperatingWhiteOverlap && !isVerticalLine
                && !isFieldSpanningEdgeArtifact)
            {
                candidateCount++;
                // Small, short candidates also count as fine damage. A ROI 1000 pixels wide allows
                // a long side of up to 35.
                if (contourPixels <= largeStripeMinimumPixels
                    && longExtent <= Math.Max(28, roiBounds.width * 0.035))
                {
                    fineDamageCount++;
                }
                rejectedDarkPixels += contourPixels;
                // The accepted pixels are added to the union used for the object and background
                // means.
                Core.bitwise_or(contourOperatingWhiteOverlap, contourMask, contourOperatingWhiteOverlap);
                if (WriteDebugImages && debugImage != null)
                {
                    List<MatOfPoint> selected = new List<MatOfPoint> { contour };
                    Imgproc.drawContours(debugImage, selected, -1, new Scalar(0, 255, 0), 2);
                    Imgproc.rectangle(debugImage, boundingBox.tl(), boundingBox.br(), new Scalar(255, 0, 0), 1);
                }
            }
            else
            {
                rejectedArtifactCount++;
                // At most CalibrationDynamicCannyMinimumHigh rejects are drawn. In BGR, orange
                // marks large overlaps, magenta marks contours under 12% inside the field and red
                // marks the rest.
                if (WriteDebugImages && debugImage != null && rejectedArtifactCount <= CalibrationDynamicCannyMinimumHigh)
                {
                    Scalar color = isOperatingWhiteOverlap
                        ? new Scalar(0, 165, 255)
                        : (maskedAreaFraction < 0.12 ? new Scalar(255, 0, 255) : new Scalar(0, 0, 255));
                    Imgproc.rectangle(debugImage, boundingBox.tl(), boundingBox.br(), color, 1);
                }
            }
        }
        beforeStructureDark.release(); contourMask.release();

        Mat longLines = new Mat();
        int longLineMinimum = Math.Max(30, imageWidth / 18);
        // HoughLinesP uses a 1-pixel, 1-degree grid, a vote threshold of width/18 (at least 30)
        // and a gap of width/80 (at least 8), all applied to the masked edges.
        Imgproc.HoughLinesP(cannyEdges, longLines, 1, Math.PI / 180.0, longLineMinimum, imageWidth * ImpactElongatedMaximumSpanPercent, Math.Max(8, imageWidth / 80));
        double longestVerticalLine = 0;
        int longVerticalLineCount = 0;
        for (int row = 0; row < longLines.rows(); row++)
        {
            double[] line = longLines.get(row, 0);
            if (line == null || line.Length < 4) continue;
            double deltaX = line[2] - line[0];
            double deltaY = line[3] - line[1];
            double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
            // Field-wide straight lines are lens/projector fixtures, never ball impacts.
            // A merely long edge within the normal projectile size range remains evidence.
            if (length < imageWidth * ImpactElongatedMaximumSpanPercent) continue;
            // The angle is folded into 0..90 degrees from horizontal. A segment (0,0)-(-100,10)
            // gives 174.3, which folds to 5.7. Only segments within 28 degrees of horizontal are
            // counted.
            double angle = Math.Abs(Math.Atan2(deltaY, deltaX) * 180.0 / Math.PI);
            angle = Math.Min(angle, 180.0 - angle);
            if (angle > 28) continue;
            longVerticalLineCount++;
            longestVerticalLine += length;
        }
        // All percentages share scorablePixels. The raw figure is taken before contour filtering,
        // and detailPixelPercent counts accepted candidates only.
        double cannyEdgePercent = Core.countNonZero(cannyEdges) * 100.0 / scorablePixels;
        double rawDetailPixelPercent = darkScorablePixels * 100.0 / scorablePixels;
        double darkPixelPercent = Core.countNonZero(darkMask) * 100.0 / scorablePixels;
        double detailPixelPercent = rejectedDarkPixels * 100.0 / scorablePixels;
        // With no accepted pixels, objectMean is 255, which makes colorDifference zero and removes
        // the contrast term from the score.
        double objectMean = Core.countNonZero(contourOperatingWhiteOverlap) > 0 ? Core.mean(frameGray, contourOperatingWhiteOverlap).val[0] : 255;
        // The background is the field minus accepted candidate pixels. If that leaves nothing,
        // frameMean is used instead.
        Mat scorableBackground = scoringMask.clone();
        Mat artifactMask = new Mat();
        Core.bitwise_not(contourOperatingWhiteOverlap, artifactMask);
        Core.bitwise_and(scorableBackground, artifactMask, scorableBackground);
        double backgroundMean = Core.countNonZero(scorableBackground) > 0 ? Core.mean(frameGray, scorableBackground).val[0] : frameMean;
        double largeAreaPercent = rejectedOperatingWhitePixels * 100.0 / scorablePixels;
        // The summed long-line length is compared with eight frame widths and capped at 100. At
        // width 1280, lines totalling 2560 give 25.
        double projectedDamageProtrusion = Math.Min(100.0, longestVerticalLine * 100.0 / Math.Max(1, imageWidth * 8));
        double contourStripePercent = Math.Max(stripePixels * 100.0 / scorablePixels, lineStripeMaxRunPercent);
        double horizontalStripePercent = Math.Max(Math.Max(projectedDamageProtrusion, lineArtifacts.PixelPercent), contourStripePercent);
        double dominantStripeAngle = stripeContourCount > 0 ? lineStripeAngle : lineArtifacts.DominantAngle;
        bool isHardRejected = false;
        string hardRejectReason = "";
        // The checks run in order, and the first match sets the reason.
        if (!hasMarkerArea)
        {
            isHardRejected = true;
            hardRejectReason = "no_roi";
        }
        else if (roiQuality.ClippedPercent >= CalibrationHardClippedPercent)
        {
            isHardRejected = true;
            hardRejectReason = "overexposed";
        }
        else if (backgroundMean < CalibrationHardBackgroundMeanMinimum || frameMean < CalibrationHardFrameMeanMinimum)
        {
            isHardRejected = true;
            hardRejectReason = "background_dark";
        }
        else if (largeAreaPercent >= 8.0)
        {
            isHardRejected = true;
            hardRejectReason = "large_area";
        }

        // Demotion applies only to frames that pass the hard checks. It overwrites the reason
        // string but leaves isHardRejected false, so the score still comes from the formula.
        bool isStripeDemoted = (stripeContourCount > 0 || contourStripePercent >= CalibrationHardStripePercent) && !isHardRejected;
        if (isStripeDemoted) hardRejectReason = "stripe_demoted";
        // The penalty is 8 per clipped percent up to 12%, so 5% gives 40 and 12% gives 96. Above
        // that it continues from 96 with its own slope.
        double overexposurePenalty = roiQuality.ClippedPercent <= 12.0
            ? roiQuality.ClippedPercent * 8.0
            : 96.0 + (roiQuality.ClippedPercent - 12.0) * ImpactElongatedFieldSpanningRunPercent;
        // Example: contourStripePercent 0.5 with 2 stripe contours gives 600 + 700 = 1300.
        double stripePenalty = contourStripePercent * 1200.0 + stripeContourCount * 350.0;
        double largeAreaPenalty = largeAreaPercent * 160.0;
        double colorDifference = Math.Max(0, 255.0 - objectMean);
        // Detail counts linearly up to 2.5% and grows with the square root beyond that. At 6.5%
        // the score is 2.5 plus 2 times the factor.
        double detailScore = detailPixelPercent <= 2.5
            ? detailPixelPercent
            : 2.5 + Math.Sqrt(detailPixelPercent - 2.5) * OperatingWhiteBackgroundPercentile;
        // A hard-rejected frame gets a fixed -100000, so it ranks below any computed score.
        double smartScore = isHardRejected ? -100000.0
            : detailScore * 430.0 + detailScore * colorDifference * ProjectileEdgePairMaximumParallelAngle
              - overexposurePenalty - stripePenalty - largeAreaPenalty;
        ProjectileVisibilityMetrics metrics = new ProjectileVisibilityMetrics
        {
            CandidateCount = candidateCount,
            CandidateScore = smartScore,
            EdgeLoadPercent = cannyEdgePercent,
            DetailPixelPercent = detailPixelPercent,
            RawDetailPixelPercent = rawDetailPixelPercent,
            StripeArtifactPercent = lineArtifacts.PixelPercent,
            StripeLineFragmentCount = lineArtifacts.LineFragmentCount,
            StripeBandCount = lineArtifacts.BandCount,
            DominantStripeAngle = dominantStripeAngle,
            DarkPixelPercent = darkPixelPercent,
            ObjectMean = objectMean,
            BackgroundMean = backgroundMean,
            LargeAreaPercent = largeAreaPercent,
            HorizontalStripePercent = horizontalStripePercent,
            StripeRunPercent = lineStripeMaxRunPercent,
            StripeContourCount = stripeContourCount,
            FineDamageCount = fineDamageCount,
            ClippedRoiPercent = roiQuality.ClippedPercent,
            IsStripeDemoted = isStripeDemoted,
            IsHardRejected = isHardRejected,
            HardRejectReason = hardRejectReason
        };

        // Only the metrics and the debug image leave the method; every other Mat it allocated is
        // released here.
        foreach (MatOfPoint contour in contours) contour.release();
        hierarchy.release();
        darkMask.release();
        operatingWhiteMask.release();
        contourOperatingWhiteOverlap.release();
        maskedGray.release();
        blurred.release();
        cannyEdges.release();
        longLines.release();
        scorableBackground.release();
        artifactMask.release();
        scoringMask.release();
        lineArtifacts.Mask.release();
        return metrics;
    }

    /// <summary>
    /// Returns an all-zero mask with hasMarkerArea false unless the marker set is the expected one.
    /// The caller owns the returned Mat and must release it.
    /// </summary>
    private Mat BuildProjectedAreaMaskForCalibration(Size imageSize, List<Mat> arucoCorners, Mat arucoIds, out bool hasMarkerArea, bool removeMarkerAreas = true)
    {
        Mat projectedAreaMask = Mat.zeros(imageSize, CvType.CV_8UC1);
        MatOfPoint projectedArea = new MatOfPoint();
        hasMarkerArea = false;
        if (arucoCorners != null && arucoIds != null && IsExpectedProjectedMarkerSet(arucoIds))
        {
            List<int> dectectedMarkerIDs = new List<int>();
            Converters.Mat_to_vector_int(arucoIds, dectectedMarkerIDs);
            MatOfPoint2f markerPositionsMat = getMarkerPositionsWorldSpace(dectectedMarkerIDs, arucoCorners);
            List<Point> markerPositionsWorldSpace = markerPositionsMat.toList();
            markerPositionsMat.release();
            // Reordering to 0,1,3,2 turns the corner list into an outline for fillPoly. This
            // indexing needs at least four positions.
            List<Point> projectedCorners = new List<Point>
            {
                markerPositionsWorldSpace[0],
                markerPositionsWorldSpace[1],
                markerPositionsWorldSpace[3],
                markerPositionsWorldSpace[2]
            };
            // Coordinates are rounded to whole pixels for the integer point matrix.
            projectedArea.fromList(projectedCorners.ConvertAll(p => new Point(Math.Round(p.x), Math.Round(p.y))));
            Imgproc.fillPoly(projectedAreaMask, new List<MatOfPoint> { projectedArea }, new Scalar(255));
            if (removeMarkerAreas)
            {
                // By default the marker squares are cut out of the filled field, so the markers
                // themselves are not scored.
                RemoveMarkerAreasFromMask(projectedAreaMask, arucoCorners);
            }
            hasMarkerArea = true;
        }
        projectedArea.release();
        return projectedAreaMask;
    }

    /// <summary>
    /// Rejects the frame before any shared state is touched. Only after the quadrilateral passes
    /// are the transform, calibration flag, corners and shooting area mask replaced, in that order.
    /// </summary>
    private bool TryLockProjectedAreaFromMarkers(Size imageSize, List<Mat> arucoCorners, Mat arucoIds, out Mat scoringMask)
    {
        scoringMask = null;
        if (arucoCorners == null || arucoIds == null || !IsExpectedProjectedMarkerSet(arucoIds))
        {
            return false;
        }
        List<int> detectedMarkerIds = new List<int>();
        Converters.Mat_to_vector_int(arucoIds, detectedMarkerIds);
        MatOfPoint2f sourcePoints = getMarkerPositionsWorldSpace(detectedMarkerIds, arucoCorners);
        if (!IsPlausibleProjectedQuadrilateral(sourcePoints.toList(), imageSize))
        {
            Debug.Log("Projected ArUco field rejected because the four selected outer corners do not form a plausible quadrilateral");
            // sourcePoints is released on the reject path as well.
            sourcePoints.release();
            return false;
        }
        MatOfPoint2f destinationPoints = getMarkerPositionsScreenSpace(screenWidth, screenHeight);
        // The transform maps the camera-space marker corners onto the screen-space corners.
        PerspectiveTransform = Imgproc.getPerspectiveTransform(sourcePoints, destinationPoints);
        IsCalibrated = true;
        // The four screen corners are passed through transformPointsToWorldSpace. This runs after
        // PerspectiveTransform is assigned.
        cornersWorldSpace = transformPointsToWorldSpace(new List<Point>
        {
            new Point(0, 0),
            new Point(screenWidth, 0),
            new Point(0, screenHeight),
            new Point(screenWidth, screenHeight)
        });
        ResetShootingAreaMask();
        bool hasStableArea;
        // The mask is rebuilt from the same markers, with the marker squares removed.
        scoringMask = BuildProjectedAreaMaskForCalibration(imageSize, arucoCorners, arucoIds, out hasStableArea);
        sourcePoints.release();
        destinationPoints.release();
        return hasStableArea;
    }

    /// <summary>
    /// Every id in ProjectedArUcoMarkerIds needs a stable corner. The first id that lacks one
    /// returns false, possibly with partially filled output lists and without touching calibration
    /// state.
    /// </summary>
    private bool TryLockProjectedAreaFromAccumulatedCorners(Size imageSize, Dictionary<int, List<ArUcoCornerObservation>> observations, out Mat scoringMask, out List<Point> accumulatedPoints, out List<string> sourceDescriptions)
    {
        scoringMask = null;
        accumulatedPoints = new List<Point>();
        sourceDescriptions = new List<string>();
        foreach (int markerId in ProjectedArUcoMarkerIds)
        {
            List<ArUcoCornerObservation> cornerObservations;
            Point stablePoint;
            int inlierCount;
            ArUcoCornerObservation bestObservation;
            if (!observations.TryGetValue(markerId, out cornerObservations) || !TryGetStableAccumulatedCorner(cornerObservations, imageSize, out stablePoint, out inlierCount, out bestObservation))
            {
                return false;
            }
            accumulatedPoints.Add(stablePoint);
            // {3:D3} pads the frame index to three digits. For example, inlier count 18 of 20 from
            // frame 7 reads "id=3 frames=18/20 source=007 ...".
            sourceDescriptions.Add(string.Format("id={0} frames={1}/{2} source={3:D3} {4}", markerId, inlierCount, cornerObservations.Count, bestObservation.FrameIndex, bestObservation.Parameters));
        }
        if (!IsPlausibleProjectedQuadrilateral(accumulatedPoints, imageSize))
        {
            Debug.Log("Accumulated ArUco corners rejected because the combined quadrilateral is not plausible");
            return false;
        }
        MatOfPoint2f sourcePoints = new MatOfPoint2f();
        sourcePoints.fromList(accumulatedPoints);
        MatOfPoint2f destinationPoints = getMarkerPositionsScreenSpace(screenWidth, screenHeight);
        PerspectiveTransform = Imgproc.getPerspectiveTransform(sourcePoints, destinationPoints);
        IsCalibrated = true;
        cornersWorldSpace = transformPointsToWorldSpace(new List<Point>
        {
            new Point(0, 0),
            new Point(screenWidth, 0),
            new Point(0, screenHeight),
            new Point(screenWidth, screenHeight)
        });
        ResetShootingAreaMask();
        scoringMask = Mat.zeros(imageSize, CvType.CV_8UC1);
        MatOfPoint projectedArea = new MatOfPoint();
        // The plausibility check has already required turns of a single sign, so the 0,1,3,2
        // outline is convex as fillConvexPoly expects. Unlike the builder, marker squares are not
        // removed here.
        projectedArea.fromArray(accumulatedPoints[0], accumulatedPoints[1], accumulatedPoints[3], accumulatedPoints[2]);
        Imgproc.fillConvexPoly(scoringMask, projectedArea, new Scalar(255));
        projectedArea.release();
        sourcePoints.release();
        destinationPoints.release();
        // Returns true when the filled quadrilateral covers at least one pixel.
        return Core.countNonZero(scoringMask) > 0;
    }

    /// <summary>
    /// Takes a per-axis median of the outer points, averages the observations that lie within a
    /// radius of it, and reports the largest-area observation for logging.
    /// </summary>
    private static bool TryGetStableAccumulatedCorner(List<ArUcoCornerObservation> observations, Size imageSize, out Point point, out int inlierCount, out ArUcoCornerObservation bestObservation)
    {
        point = new Point();
        inlierCount = 0;
        bestObservation = default(ArUcoCornerObservation);
        if (observations == null || observations.Count == 0)
        {
            return false;
        }
        List<double> xValues = new List<double>();
        List<double> yValues = new List<double>();
        bool hasBestObservation = false;
        foreach (ArUcoCornerObservation observation in observations)
        {
            xValues.Add(observation.OuterPoint.x);
            yValues.Add(observation.OuterPoint.y);
            // The strict comparison keeps the earliest observation when AreaPercent values tie.
            if (!hasBestObservation || observation.AreaPercent > bestObservation.AreaPercent)
            {
                bestObservation = observation;
                hasBestObservation = true;
            }
        }
        xValues.Sort();
        yValues.Sort();
        // X and Y are sorted independently, so the median point need not be any real observation.
        // With an even count this picks the upper middle, for example index 2 of 4.
        Point median = new Point(xValues[xValues.Count / 2], yValues[yValues.Count / 2]);
        // The radius is 2% of the image diagonal, with 12 as the minimum. 1280x720 gives about
        // 29.4, and 640x480 gives 16.
        double maximumDistance = Math.Max(12, Math.Sqrt(imageSize.width * imageSize.width + imageSize.height * imageSize.height) * 0.02);
        Point inlierSum = new Point();
        foreach (ArUcoCornerObservation observation in observations)
        {
            double deltaX = observation.OuterPoint.x - median.x;
            double deltaY = observation.OuterPoint.y - median.y;
            if (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) <= maximumDistance)
            {
                inlierSum += observation.OuterPoint;
                inlierCount++;
            }
        }
        // This can happen when the per-axis median lands farther than the radius from every
        // observation.
        if (inlierCount == 0)
        {
            return false;
        }
        point = inlierSum / inlierCount;
        return true;
    }

    /// <summary>
    /// Expects corners in the order 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right. At
    /// 1280x720, each width must be at least 230.4, each height at least 129.6 and the area at
    /// least 73728.
    /// </summary>
    private static bool IsPlausibleProjectedQuadrilateral(List<Point> points, Size imageSize)
    {
        if (points == null || points.Count < 4)
        {
            return false;
        }
        double topWidth = Distance(points[0], points[1]);
        double bottomWidth = Distance(points[2], points[3]);
        double leftHeight = Distance(points[0], points[2]);
        double rightHeight = Distance(points[1], points[3]);
        if (Math.Min(topWidth, bottomWidth) < imageSize.width * 0.18 ||
            Math.Min(leftHeight, rightHeight) < imageSize.height * 0.18)
        {
            return false;
        }
        List<Point> ordered = new List<Point> { points[0], points[1], points[3], points[2] };
        // Math.Abs makes the test independent of the winding direction.
        if (Math.Abs(PolygonArea(ordered)) < imageSize.width * imageSize.height * 0.08)
        {
            return false;
        }
        // Every consecutive edge pair must turn the same way with a non-zero cross product. A
        // crossed "bowtie" or a collinear corner fails.
        double orientation = 0;
        for (int index = 0; index < ordered.Count; index++)
        {
            Point a = ordered[index];
            Point b = ordered[(index + 1) % ordered.Count];
            Point c = ordered[(index + 2) % ordered.Count];
            double cross = (b.x - a.x) * (c.y - b.y) - (b.y - a.y) * (c.x - b.x);
            if (Math.Abs(cross) < 0.001)
            {
                return false;
            }
            if (orientation == 0) orientation = Math.Sign(cross);
            else if (Math.Sign(cross) != Math.Sign(orientation)) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the Euclidean distance between the two points.
    /// </summary>
    private static double Distance(Point first, Point second)
    {
        double deltaX = first.x - second.x;
        double deltaY = first.y - second.y;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }
}
