/*
 * Finds near-horizontal stripe artifacts in grayscale camera frames and builds the camera-space
 * masks that limit where they are scored. ReadSettledGrayFrame first reads frames until their
 * quality metrics stop changing. Two independent measurements follow.
 * MeasureCoherentStripeArtifacts runs Canny inside a scoring mask, tests each edge contour's
 * shape, and groups Hough segments by angle and offset through DetectRepeatedLineArtifacts.
 * MeasureProjectedProfileStripes warps the frame into screen space and looks for row-brightness
 * ripples in MeasureProfileStripes. CombineStripeMetrics merges both results, and
 * HasHardStripeEvidence and HasSoftStripeEvidence turn the merged result into decisions; each Mat
 * these helpers return belongs to the caller, who must release it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Size = OpenCVForUnity.CoreModule.Size;
using Point = OpenCVForUnity.CoreModule.Point;
using Rect = OpenCVForUnity.CoreModule.Rect;
using Scalar = OpenCVForUnity.CoreModule.Scalar;
using Mat = OpenCVForUnity.CoreModule.Mat;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UtilsModule;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Overwrites frameGray with each new frame and stops once minStableFrames consecutive frame
    /// pairs pass AreImageMetricsStable, or after maxFrames frames. It returns the metrics of the
    /// last frame read, which is the frame left in frameGray. With minStableFrames = 2, frame 1 has
    /// nothing to compare against, frame 2 raises the count to 1, and frame 3 raises it to 2 and
    /// breaks, so three frames are read.
    /// </summary>
    private ImageQualityMetrics ReadSettledGrayFrame(Mat frameGray, int minStableFrames, int maxFrames, out double brightness)
    {
        int stableFrames = 0;
        bool hasPreviousFrame = false;
        double previousBrightness = -1.0;
        ImageQualityMetrics previousMetrics = new ImageQualityMetrics();
        ImageQualityMetrics metrics = new ImageQualityMetrics();
        brightness = -1.0;

        // Math.Max(1, ...) guarantees at least one frame is read even when maxFrames is zero or
        // negative, so metrics and brightness always come from a real frame.
        for (int frameIndex = 0; frameIndex < Math.Max(1, maxFrames); frameIndex++)
        {
            Imgproc.cvtColor(imageProvider.getImage(0), frameGray, Imgproc.COLOR_BGR2GRAY);
            metrics = GetImageQualityMetrics(frameGray, null);
            brightness = getAverageWhiteColor(frameGray, 1);
            // A negative result from getAverageWhiteColor is treated as "no value", and the
            // frame's mean intensity is used as brightness instead.
            if (brightness < 0)
            {
                brightness = metrics.Mean;
            }

            // Any unstable pair resets the counter, so only an unbroken run of stable pairs can
            // end the loop early.
            if (hasPreviousFrame && AreImageMetricsStable(previousMetrics, metrics, previousBrightness, brightness))
            {
                stableFrames++;
                if (stableFrames >= minStableFrames)
                {
                    break;
                }
            }
            else
            {
                stableFrames = 0;
            }

            // The previous values are updated only after the comparison, so each frame is compared
            // with the one read just before it.
            hasPreviousFrame = true;
            previousBrightness = brightness;
            previousMetrics = metrics;
        }

        return metrics;
    }

    /// <summary>
    /// Groups probabilistic Hough segments by angle bucket and by offset band, and keeps only
    /// buckets whose fragments repeat across many bands. It redraws each kept band as a full-width
    /// line, thickens it, and clips it to both masks. It returns a new Mask that the caller must
    /// release. For frameWidth 1920, the Hough vote threshold is 24, the minimum segment length is
    /// the larger of OperatingWhiteAbsoluteTolerance and 48, and the maximum gap is 19.
    /// </summary>
    private StripeArtifactMetrics DetectRepeatedLineArtifacts(Mat edges, Mat objectMask, Mat scoringMask, int frameWidth, int frameHeight, int maskPixels)
    {
        Mat detectedLines = Mat.zeros(edges.size(), CvType.CV_8UC1);
        Mat lineSegments = new Mat();
        Imgproc.HoughLinesP(edges, lineSegments, 1, Math.PI / 180.0, Math.Max(18, frameWidth / 80),
            Math.Max(OperatingWhiteAbsoluteTolerance, frameWidth * 0.025), Math.Max(8, frameWidth / 100));

        double angleBinDegrees = 5.0;
        // Band width measured along the bucket normal. For a frame height of 1080, 1080/150 = 7.2,
        // so the 8-pixel floor applies.
        double translationBudget = Math.Max(8.0, frameHeight / 150.0);
        Dictionary<int, List<LineSegmentInfo>> linesByAngle = new Dictionary<int, List<LineSegmentInfo>>();

        for (int i = 0; i < lineSegments.rows(); i++)
        {
            double[] values = lineSegments.get(i, 0);
            // Skips Hough output rows that do not hold four coordinates.
            if (values == null || values.Length < 4)
            {
                continue;
            }

            double dx = values[2] - values[0];
            double dy = values[3] - values[1];
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Uses the same minimum length that was given to HoughLinesP as its minimum line
            // length.
            if (length < Math.Max(OperatingWhiteAbsoluteTolerance, frameWidth * 0.025))
            {
                continue;
            }

            // Folds the direction into (-90, 90] so a segment and its reverse get the same angle.
            // Anything steeper than 28 degrees from horizontal is dropped.
            double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            while (angle <= -90.0) angle += 180.0;
            while (angle > 90.0) angle -= 180.0;
            if (Math.Abs(angle) > 28.0)
            {
                continue;
            }

            // Buckets use 5-degree bins. An angle of 12.4 gives 2.48, which rounds to bucket 2 (10
            // degrees). Math.Round rounds halves to even, so 12.5 also lands in bucket 2.
            int angleBucket = (int)Math.Round(angle / angleBinDegrees);
            double radians = angleBucket * angleBinDegrees * Math.PI / 180.0;
            double normalX = -Math.Sin(radians);
            double normalY = Math.Cos(radians);
            double midpointX = (values[0] + values[2]) * 0.5;
            double midpointY = (values[1] + values[3]) * 0.5;
            // The band is the midpoint's signed distance from the image origin along the bucket
            // normal, divided by translationBudget. In bucket 0 the normal is (0, 1), so a
            // midpoint at y = 101 with budget 8 gives round(12.625) = band 13.
            int bandBucket = (int)Math.Round((midpointX * normalX + midpointY * normalY) / translationBudget);

            if (!linesByAngle.TryGetValue(angleBucket, out List<LineSegmentInfo> bucketLines))
            {
                bucketLines = new List<LineSegmentInfo>();
                linesByAngle[angleBucket] = bucketLines;
            }

            bucketLines.Add(new LineSegmentInfo
            {
                Start = new Point(values[0], values[1]),
                End = new Point(values[2], values[3]),
                Length = length,
                Angle = angle,
                AngleBucket = angleBucket,
                BandBucket = bandBucket
            });
        }

        // These totals add up over every bucket that passes the stripe test, not just the
        // strongest one.
        int lineFragmentCount = 0;
        int bandCount = 0;
        double dominantAngle = 0.0;

        foreach (KeyValuePair<int, List<LineSegmentInfo>> pair in linesByAngle)
        {
            List<LineSegmentInfo> bucketLines = pair.Value;
            // A bucket with fewer than 10 fragments is skipped even if it would pass the band-only
            // condition below.
            if (bucketLines.Count < 10)
            {
                continue;
            }

            HashSet<int> bands = new HashSet<int>();
            double totalLength = 0.0;

            foreach (LineSegmentInfo lineInfo in bucketLines)
            {
                bands.Add(lineInfo.BandBucket);
                totalLength += lineInfo.Length;
            }

            // A real LED stripe has repeated same-angle fragments spanning many
            // distinct translation bands. One long straight edge can have many
            // Hough fragments, but it normally occupies only a few bands.
            bool repeatedStripe = (bucketLines.Count >= 18 && bands.Count >= 5 && totalLength >= frameWidth * 1.15) ||
                                  (bucketLines.Count >= 30 && bands.Count >= 4 && totalLength >= frameWidth * 1.60) ||
                                  (bands.Count >= 8 && totalLength >= frameWidth * 1.35);
            if (!repeatedStripe)
            {
                continue;
            }

            // The reported angle is the centre of the bucket with the most distinct bands. A tie
            // keeps whichever bucket was enumerated first.
            if (bands.Count > bandCount)
            {
                bandCount = bands.Count;
                dominantAngle = pair.Key * angleBinDegrees;
            }

            lineFragmentCount += bucketLines.Count;
            double radians = pair.Key * angleBinDegrees * Math.PI / 180.0;
            double directionX = Math.Cos(radians);
            double directionY = Math.Sin(radians);
            double normalX = -Math.Sin(radians);
            double normalY = Math.Cos(radians);
            // The frame diagonal is used as the half-length, so every redrawn band line crosses
            // the whole frame.
            double segmentLength = Math.Sqrt(frameWidth * frameWidth + frameHeight * frameHeight);

            foreach (int band in bands)
            {
                // Rebuilds each band as a line through the point at offset band × budget along the
                // normal, extended both ways along the bucket direction. With a budget of 8, the
                // stroke is max(5, 12) = 12 pixels thick.
                double offset = band * translationBudget;
                Point centroid = new Point(normalX * offset, normalY * offset);
                Point start = new Point(centroid.x - directionX * segmentLength, centroid.y - directionY * segmentLength);
                Point end = new Point(centroid.x + directionX * segmentLength, centroid.y + directionY * segmentLength);
                Imgproc.line(detectedLines, start, end, new Scalar(255), Math.Max(5, (int)Math.Round(translationBudget * 1.5)));
            }
        }

        // When no bucket qualifies, the mask stays all zero and PixelPercent comes out as 0.
        if (lineFragmentCount > 0)
        {
            // Thickening supports the Hough line with neighbouring silhouette
            // pixels only; it does not become an independent stripe score.
            Mat thickenKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT,
                new Size(Math.Max(3, frameWidth / 500), Math.Max(3, frameHeight / 260)));
            Imgproc.dilate(detectedLines, detectedLines, thickenKernel);
            // Clipping to objectMask and then scoringMask keeps only band pixels inside both
            // regions.
            Core.bitwise_and(detectedLines, objectMask, detectedLines);
            Core.bitwise_and(detectedLines, scoringMask, detectedLines);
            thickenKernel.release();
        }

        // Math.Max(1, maskPixels) avoids dividing by zero when the mask is empty.
        double pixelPercent = Core.countNonZero(detectedLines) * 100.0 / Math.Max(1, maskPixels);
        lineSegments.release();

        return new StripeArtifactMetrics
        {
            Mask = detectedLines,
            PixelPercent = pixelPercent,
            LineFragmentCount = lineFragmentCount,
            BandCount = bandCount,
            DominantAngle = dominantAngle
        };
    }

    /// <summary>
    /// Returns the union of the bounding boxes of the mask's external contours, clamped to the
    /// fallback size. An empty mask yields the full fallback rectangle. Contours are found on a
    /// copy, so the caller's mask is left untouched.
    /// </summary>
    private static Rect GetMaskBoundingRect(Mat mask, int fallbackWidth, int fallbackHeight)
    {
        List<MatOfPoint> contours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        Mat contourSource = mask.clone();
        Imgproc.findContours(contourSource, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);

        if (contours.Count == 0)
        {
            contourSource.release();
            hierarchy.release();
            return new Rect(0, 0, fallbackWidth, fallbackHeight);
        }

        // Starting min at the far edge and max at zero lets the first contour set all four bounds.
        int minX = fallbackWidth;
        int minY = fallbackHeight;
        int maxX = 0;
        int maxY = 0;

        foreach (MatOfPoint contour in contours)
        {
            Rect rect = Imgproc.boundingRect(contour);
            minX = Math.Min(minX, rect.x);
            minY = Math.Min(minY, rect.y);
            maxX = Math.Max(maxX, rect.x + rect.width);
            maxY = Math.Max(maxY, rect.y + rect.height);
        }

        // Width and height are at least 1, so the rectangle is never empty even after clamping.
        Rect result = new Rect(
            Math.Max(0, minX),
            Math.Max(0, minY),
            Math.Max(1, Math.Min(fallbackWidth, maxX) - Math.Max(0, minX)),
            Math.Max(1, Math.Min(fallbackHeight, maxY) - Math.Max(0, minY))
        );

        foreach (MatOfPoint contour in contours)
        {
            contour.release();
        }

        contourSource.release();
        hierarchy.release();
        return result;
    }

    /// <summary>
    /// Folds any angle into (-90, 90] in steps of 180 degrees. For example, 135 becomes -45 and -90
    /// becomes 90.
    /// </summary>
    private static double NormalizeStripeAngle(double angle)
    {
        while (angle <= -90.0) angle += 180.0;
        while (angle > 90.0) angle -= 180.0;
        return angle;
    }

    /// <summary>
    /// Tests whether one edge contour looks like a thin, long, near-horizontal stripe, using its
    /// minimum-area rectangle. runPercent and angle are filled in even when the test fails, so
    /// callers can use them.
    /// </summary>
    private bool IsDirectStripeContour(MatOfPoint contour, Rect rect, Rect roiRect, out double runPercent, out double angle)
    {
        runPercent = 0.0;
        angle = 0.0;

        MatOfPoint2f contour2f = new MatOfPoint2f(contour.toArray());

        RotatedRect minAreaRect = Imgproc.minAreaRect(contour2f);
        double longSide = Math.Max(minAreaRect.size.width, minAreaRect.size.height);
        double shortSide = Math.Max(1.0, Math.Min(minAreaRect.size.width, minAreaRect.size.height));
        angle = minAreaRect.angle;
        // Turns the reported angle by 90 degrees when the width is the shorter side, so that angle
        // describes the long side.
        if (minAreaRect.size.width < minAreaRect.size.height)
        {
            angle += 90.0;
        }
        angle = NormalizeStripeAngle(angle);

        // The horizontal extent of the long side as a share of ROI width. A 300-pixel side at 10
        // degrees gives about 295 pixels, which is 29.5% of a 1000-pixel ROI.
        double projectedRun = Math.Abs(Math.Cos(angle * Math.PI / 180.0)) * longSide;
        double roiWidth = Math.Max(1.0, roiRect.width);
        double roiHeight = Math.Max(1.0, roiRect.height);
        runPercent = projectedRun * 100.0 / roiWidth;

        // Thickness is the smaller of the bounding-box height and the short side. The limit is
        // max(10, 8% of ROI height), so a 500-pixel-high ROI allows 40 pixels.
        double projectedThickness = Math.Min(rect.height, shortSide);
        bool strongRun = runPercent >= 15.0;
        bool closeToHorizontal = Math.Abs(angle) <= 28.0;
        bool keepsBoundedThickness = projectedThickness <= Math.Max(10.0, roiHeight * 0.08);

        contour2f.release();

        // All three conditions must hold for the contour to count as a direct stripe.
        return strongRun && closeToHorizontal && keepsBoundedThickness;
    }

    private static double ClampDouble(double value, double min, double max)
    {
        return Math.Max(min, Math.Min(max, value));
    }
    /// <summary>
    /// Passes values from 0 to 100 through unchanged and raises negatives to 0. Above 100, twice
    /// the overshoot is subtracted, so 120 gives 60 and 150 or more gives 0.
    /// </summary>
    private static double CalibrationReferenceAreaContribution(double rawAreaPercent)
    {
        if (rawAreaPercent <= 100.0)
        {
            return Math.Max(0, rawAreaPercent);
        }

        double overshootPercent = rawAreaPercent - 100.0;
        return Math.Max(0, 100.0 - overshootPercent * 2.0);
    }
    /// <summary>
    /// Clips the rectangle to [0, maxWidth] by [0, maxHeight] but keeps each side at least 1 pixel.
    /// For example, x = -10 with width 50 gives left 0, right 40, width 40.
    /// </summary>
    private static Rect ClampRect(int x, int y, int width, int height, int maxWidth, int maxHeight)
    {
        int left = Math.Max(0, x);
        int top = Math.Max(0, y);
        int right = Math.Min(maxWidth, x + width);
        int bottom = Math.Min(maxHeight, y + height);
        return new Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    private static bool TryIntersectRects(Rect first, Rect second, out Rect intersection)
    {
        int left = Math.Max(first.x, second.x);
        int top = Math.Max(first.y, second.y);
        int right = Math.Min(first.x + first.width, second.x + second.width);
        int bottom = Math.Min(first.y + first.height, second.y + second.height);

        // Rectangles that only touch along an edge count as not intersecting and report a
        // zero-size rectangle.
        if (right <= left || bottom <= top)
        {
            intersection = new Rect(0, 0, 0, 0);
            return false;
        }

        intersection = new Rect(left, top, right - left, bottom - top);
        return true;
    }

    private Mat BuildScreenCalibrationMask(int width, int height)
    {
        // Mat takes rows first, so height comes before width here.
        return new Mat(height, width, CvType.CV_8UC1, new Scalar(255));
    }

    private int GetCalibrationScoringInsetScreenSpace()
    {
        // A screen height of 1080 as the smaller side gives 1080/45 = 24, which beats the 20-pixel
        // floor.
        return Math.Max(20, Math.Min(screenWidth, screenHeight) / 45);
    }

    /// <summary>
    /// Fills, in camera space, the quadrilateral formed by the screen rectangle shrunk by the inset
    /// and mapped through screenToCamera. The inset is capped at a third of the smaller screen side
    /// so the corners never cross over.
    /// </summary>
    private Mat BuildCameraSpaceProjectionMask(Size imageSize, Mat screenToCamera, int insetScreenSpace = 0)
    {
        Mat projectionMask = Mat.zeros(imageSize, CvType.CV_8UC1);
        int maximumInset = Math.Max(0, Math.Min(screenWidth, screenHeight) / 3);
        int inset = Math.Min(Math.Max(0, insetScreenSpace), maximumInset);
        List<Point> calibrationCorners = new List<Point>
        {
            new Point(inset, inset),
            new Point(screenWidth - inset, inset),
            new Point(screenWidth - inset, screenHeight - inset),
            new Point(inset, screenHeight - inset)
        };

        List<Point> transformedCorners = transformPoints(calibrationCorners, screenToCamera);
        MatOfPoint cornerMat = new MatOfPoint();
        // Corners are rounded to whole pixels before fillPoly draws the polygon.
        cornerMat.fromList(transformedCorners.ConvertAll(p => new Point(Math.Round(p.x), Math.Round(p.y))));
        Imgproc.fillPoly(projectionMask, new List<MatOfPoint> { cornerMat }, new Scalar(255));
        cornerMat.release();

        return projectionMask;
    }

    /// <summary>
    /// Re-thresholding at 127 turns the grey edge pixels left by warpPerspective's default linear
    /// interpolation back into a strictly 0/255 mask.
    /// </summary>
    private Mat WarpScreenMaskToCameraSpace(Mat screenMask, Size imageSize, Mat screenToCamera)
    {
        Mat cameraMask = Mat.zeros(imageSize, CvType.CV_8UC1);
        Imgproc.warpPerspective(screenMask, cameraMask, screenToCamera, imageSize);
        Imgproc.threshold(cameraMask, cameraMask, 127, 255, Imgproc.THRESH_BINARY);
        return cameraMask;
    }

    private Mat BuildCalibrationTuningReferenceMaskInCameraSpace(Size imageSize, Mat screenToCamera)
    {
        // Each of these wrappers builds the screen-space mask, warps it into the camera image, and
        // releases the screen-space copy, leaving only the returned camera mask for the caller to
        // release.
        Mat screenMask = ImageGenerator.BuildCalibrationTuningReferenceMask(screenWidth, screenHeight);
        Mat cameraMask = WarpScreenMaskToCameraSpace(screenMask, imageSize, screenToCamera);
        screenMask.release();
        return cameraMask;
    }


    private Mat BuildCalibrationReferenceShapeMaskInCameraSpace(Size imageSize, Mat screenToCamera, ImageGenerator.CalibrationReferenceShape shape)
    {
        Mat screenMask = ImageGenerator.BuildCalibrationReferenceShapeMask(screenWidth, screenHeight, shape);
        Mat cameraMask = WarpScreenMaskToCameraSpace(screenMask, imageSize, screenToCamera);
        screenMask.release();
        return cameraMask;
    }

    private Mat BuildCalibrationTuningReferenceShapeMaskInCameraSpace(Size imageSize, Mat screenToCamera, ImageGenerator.CalibrationReferenceShape shape)
    {
        Mat screenMask = ImageGenerator.BuildCalibrationTuningReferenceShapeMask(screenWidth, screenHeight, shape);
        Mat cameraMask = WarpScreenMaskToCameraSpace(screenMask, imageSize, screenToCamera);
        screenMask.release();
        return cameraMask;
    }

    private Mat BuildCalibrationTuningBlackCoreShapeMaskInCameraSpace(Size imageSize, Mat screenToCamera, ImageGenerator.CalibrationReferenceShape shape)
    {
        Mat screenMask = ImageGenerator.BuildCalibrationTuningBlackCoreShapeMask(screenWidth, screenHeight, shape);
        Mat cameraMask = WarpScreenMaskToCameraSpace(screenMask, imageSize, screenToCamera);
        screenMask.release();
        return cameraMask;
    }

    /// <summary>
    /// Prefers the stored PerspectiveTransform when it is a 3×3 matrix with a non-negligible (2,2)
    /// element, and returns a clone so that releasing the result leaves the stored matrix intact.
    /// Otherwise it derives a transform from the detected marker corners to their screen positions.
    /// On success the caller owns scoringPerspective.
    /// </summary>
    private bool TryGetScoringPerspective(List<Mat> arucoCorners, Mat arucoIds, out Mat scoringPerspective)
    {
        scoringPerspective = null;

        if (PerspectiveTransform != null && !PerspectiveTransform.empty() && PerspectiveTransform.rows() == 3 && PerspectiveTransform.cols() == 3 && Math.Abs(PerspectiveTransform.get(2, 2)[0]) > 1e-6)
        {
            scoringPerspective = PerspectiveTransform.clone();
            return true;
        }

        if (arucoCorners == null || arucoIds == null || !IsExpectedProjectedMarkerSet(arucoIds))
        {
            return false;
        }

        try
        {
            List<int> arucoIdsList = new List<int>();
            Converters.Mat_to_vector_int(arucoIds, arucoIdsList);
            MatOfPoint2f sourcePoints = getMarkerPositionsWorldSpace(arucoIdsList, arucoCorners);
            scoringPerspective = Imgproc.getPerspectiveTransform(sourcePoints, getMarkerPositionsScreenSpace(screenWidth, screenHeight));
            return true;
        }
        catch (CvException)
        {
            scoringPerspective = null;
            return false;
        }
    }

    /// <summary>
    /// Averages each row of a downscaled copy of the image and measures how far each row mean
    /// departs from a moving average of nearby rows. Rows above an adaptive threshold count as
    /// strong. With profileHeight 270, the window is max(5, 8) = 8, so each average spans up to 17
    /// rows.
    /// </summary>
    private ProfileStripeMetrics MeasureProfileStripes(Mat warpedGray, int insetScreenSpace = 0)
    {
        int maximumInset = Math.Max(0, Math.Min(warpedGray.width(), warpedGray.height()) / 3);
        int inset = Math.Min(Math.Max(0, insetScreenSpace), maximumInset);
        Rect scoringRect = new Rect(inset, inset, Math.Max(1, warpedGray.width() - inset * 2), Math.Max(1, warpedGray.height() - inset * 2));
        // The submat shares pixels with warpedGray and is released only when it was created here.
        Mat sourceForProfile = inset > 0 ? warpedGray.submat(scoringRect) : warpedGray;

        int profileWidth = Math.Min(480, Math.Max(160, sourceForProfile.width() / 2));
        int profileHeight = Math.Min(270, Math.Max(CalibrationDynamicCannyMaximumHigh, sourceForProfile.height() / 2));
        Mat resized = new Mat();
        Imgproc.resize(sourceForProfile, resized, new Size(profileWidth, profileHeight));

        // Only the central 76% of each row is averaged, which leaves out the left and right
        // margins.
        int left = Math.Max(0, (int)Math.Round(profileWidth * 0.12));
        int right = Math.Min(profileWidth, (int)Math.Round(profileWidth * 0.88));
        double[] profile = new double[profileHeight];

        for (int y = 0; y < profileHeight; y++)
        {
            Mat interiorRow = resized.submat(y, y + 1, left, right);
            profile[y] = Core.mean(interiorRow).val[0];
            interiorRow.release();
        }

        int window = Math.Max(5, profileHeight / 32);
        double[] residual = new double[profileHeight];
        double absoluteSum = 0.0;
        double maxAbsoluteResidual = 0.0;

        for (int y = 0; y < profileHeight; y++)
        {
            int start = Math.Max(0, y - window);
            // Near the top and bottom the window is clipped, so those averages use fewer rows.
            int end = Math.Min(profileHeight - 1, y + window);
            double sum = 0.0;
            int count = 0;
            for (int i = start; i <= end; i++)
            {
                sum += profile[i];
                count++;
            }

            double localMean = sum / Math.Max(1, count);
            residual[y] = profile[y] - localMean;
            double absoluteResidual = Math.Abs(residual[y]);
            absoluteSum += absoluteResidual;
            maxAbsoluteResidual = Math.Max(maxAbsoluteResidual, absoluteResidual);
        }

        double meanAbsoluteResidual = absoluteSum / Math.Max(1, profileHeight);
        // The threshold scales with the mean absolute residual and never drops below 5 grey
        // levels.
        double threshold = Math.Max(5.0, meanAbsoluteResidual * ImpactElongatedMinimumAspectRatio);
        int strongRows = 0;
        for (int y = 0; y < profileHeight; y++)
        {
            if (Math.Abs(residual[y]) >= threshold)
            {
                strongRows++;
            }
        }

        resized.release();
        if (inset > 0)
        {
            sourceForProfile.release();
        }
        double strongRowsPercent = strongRows * 100.0 / Math.Max(1, profileHeight);
        // With 270 rows and 9 strong rows, strongRowsPercent is 3.33 and the score is 8.33 plus
        // the largest residual.
        double score = strongRowsPercent * 2.5 + maxAbsoluteResidual;

        return new ProfileStripeMetrics
        {
            StrongRowsPercent = strongRowsPercent,
            MaxResidual = maxAbsoluteResidual,
            Score = score,
            IsStripe = (strongRowsPercent >= 3.0 && maxAbsoluteResidual >= 8.0) || (strongRowsPercent >= 1.5 && maxAbsoluteResidual >= ProjectileEdgePairMaximumParallelAngle)
        };
    }

    /// <summary>
    /// Combines a per-contour shape test with the repeated-line grouping on the same masked Canny
    /// edges. Canny uses the L2 gradient with thresholds 50 and 140.
    /// </summary>
    private ProfileStripeMetrics MeasureCoherentStripeArtifacts(Mat frameGray, Mat scoringMask)
    {
        Mat edges = new Mat();
        Imgproc.Canny(frameGray, edges, 50, 140, 3, true);
        Core.bitwise_and(edges, scoringMask, edges);

        Rect roiRect = GetMaskBoundingRect(scoringMask, frameGray.width(), frameGray.height());
        List<MatOfPoint> contours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        Mat contourSource = edges.clone();
        Imgproc.findContours(contourSource, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);

        int directContourCount = 0;
        double maxRunPercent = 0.0;
        List<double> directAngles = new List<double>();

        foreach (MatOfPoint contour in contours)
        {
            Rect rect = Imgproc.boundingRect(contour);
            double runPercent;
            double angle;
            if (IsDirectStripeContour(contour, rect, roiRect, out runPercent, out angle))
            {
                directContourCount++;
                maxRunPercent = Math.Max(maxRunPercent, runPercent);
                directAngles.Add(angle);
            }
        }

        // scoringMask is passed as both masks, so the band lines are clipped only to the scoring
        // region.
        StripeArtifactMetrics repeatedLineMetrics = DetectRepeatedLineArtifacts(edges, scoringMask, scoringMask,
            frameGray.width(), frameGray.height(), Math.Max(1, Core.countNonZero(scoringMask)));

        bool coherentAngles = false;
        // The angles are coherent as soon as any two direct contours lie within 6 degrees of each
        // other.
        for (int i = 0; i < directAngles.Count && !coherentAngles; i++)
        {
            for (int j = i + 1; j < directAngles.Count; j++)
            {
                if (Math.Abs(directAngles[i] - directAngles[j]) <= 6.0)
                {
                    coherentAngles = true;
                    break;
                }
            }
        }

        bool repeatedLineStripe = repeatedLineMetrics.LineFragmentCount > 0;
        // A repeated-line hit is enough on its own. Direct contours also need coherent angles or a
        // run of at least 30% of the ROI width.
        bool isStripe = repeatedLineStripe || (directContourCount > 0 && (repeatedLineStripe || coherentAngles || maxRunPercent >= 30.0));
        // The score is the larger of the best contour run and the band-pixel percentage plus two
        // points per band. It is 0 when neither detector found anything.
        double score = repeatedLineStripe || directContourCount > 0 ? Math.Max(maxRunPercent, repeatedLineMetrics.PixelPercent + repeatedLineMetrics.BandCount * 2.0) : 0.0;

        foreach (MatOfPoint contour in contours)
        {
            contour.release();
        }
        repeatedLineMetrics.Mask.release();
        contourSource.release();
        hierarchy.release();
        edges.release();

        // The fields are reused here: StrongRowsPercent holds the band count and MaxResidual holds
        // the best run percentage, not profile values.
        return new ProfileStripeMetrics
        {
            IsStripe = isStripe,
            Score = score,
            StrongRowsPercent = repeatedLineMetrics.BandCount,
            MaxResidual = maxRunPercent,
            DirectContourCount = directContourCount,
            RepeatedLineFragmentCount = repeatedLineMetrics.LineFragmentCount,
            RepeatedBandCount = repeatedLineMetrics.BandCount
        };
    }

    /// <summary>
    /// Clamps the centre into the image and draws a 3-pixel horizontal and a 3-pixel vertical line
    /// through it, five pixels in all. At the image border the arms are shorter.
    /// </summary>
    private static void DrawFivePixelPlus(Mat image, Point center, Scalar color)
    {
        if (image == null || image.empty())
        {
            return;
        }

        int x = Math.Max(0, Math.Min(image.cols() - 1, (int)Math.Round(center.x)));
        int y = Math.Max(0, Math.Min(image.rows() - 1, (int)Math.Round(center.y)));
        int left = Math.Max(0, x - 1);
        int right = Math.Min(image.cols() - 1, x + 1);
        int top = Math.Max(0, y - 1);
        int bottom = Math.Min(image.rows() - 1, y + 1);

        Imgproc.line(image, new Point(left, y), new Point(right, y), color, 1, Imgproc.LINE_8);
        Imgproc.line(image, new Point(x, top), new Point(x, bottom), color, 1, Imgproc.LINE_8);
    }

    private ProfileStripeMetrics MeasureProjectedProfileStripes(Mat frameGray, Mat cameraToScreenPerspective, int insetScreenSpace = 0)
    {
        // A missing or empty perspective gives default metrics without warping.
        if (cameraToScreenPerspective == null || cameraToScreenPerspective.empty())
        {
            return new ProfileStripeMetrics();
        }

        Mat projected = new Mat();
        // The frame is resampled into a screen-sized image so that stripe rows line up with image
        // rows before profiling.
        Imgproc.warpPerspective(frameGray, projected, cameraToScreenPerspective, new Size(screenWidth, screenHeight));
        ProfileStripeMetrics metrics = MeasureProfileStripes(projected, insetScreenSpace);
        projected.release();
        return metrics;
    }

    /// <summary>
    /// ORs the two stripe flags and also counts a profile score of 16 or more as a stripe. Numeric
    /// fields take the maximum, except that the contour and fragment counts come only from the line
    /// metrics.
    /// </summary>
    private ProfileStripeMetrics CombineStripeMetrics(ProfileStripeMetrics lineMetrics, ProfileStripeMetrics profileMetrics)
    {
        return new ProfileStripeMetrics
        {
            IsStripe = lineMetrics.IsStripe || profileMetrics.IsStripe || profileMetrics.Score >= 16.0,
            Score = Math.Max(lineMetrics.Score, profileMetrics.Score),
            StrongRowsPercent = Math.Max(lineMetrics.StrongRowsPercent, profileMetrics.StrongRowsPercent),
            MaxResidual = Math.Max(lineMetrics.MaxResidual, profileMetrics.MaxResidual),
            DirectContourCount = lineMetrics.DirectContourCount,
            RepeatedLineFragmentCount = lineMetrics.RepeatedLineFragmentCount,
            RepeatedBandCount = Math.Max(lineMetrics.RepeatedBandCount, profileMetrics.RepeatedBandCount)
        };
    }

    /// <summary>
    /// Any one condition is enough: many repeated fragments, three or more bands, a score of 50, or
    /// a score at CalibrationHardClippedPercent together with a direct contour.
    /// </summary>
    private static bool HasHardStripeEvidence(ProfileStripeMetrics metrics)
    {
        return metrics.RepeatedLineFragmentCount >= 8 ||
               metrics.RepeatedBandCount >= 3 ||
               metrics.Score >= 50.0 ||
               (metrics.Score >= CalibrationHardClippedPercent && metrics.DirectContourCount > 0);
    }

    /// <summary>
    /// Besides hard evidence, any non-zero count or a score of 12 or more counts as soft evidence.
    /// </summary>
    private static bool HasSoftStripeEvidence(ProfileStripeMetrics metrics)
    {
        return HasHardStripeEvidence(metrics) ||
               metrics.Score >= 12.0 ||
               metrics.DirectContourCount > 0 ||
               metrics.RepeatedLineFragmentCount > 0 ||
               metrics.RepeatedBandCount > 0;
    }

}
