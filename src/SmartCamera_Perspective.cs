/*
 * Finds projected marker crosses or validation rings in a camera frame, pairs them with the screen
 * control points they were drawn from, and builds error and correction data for a camera-to-output
 * perspective mapping. DetectPerspectiveOutputMatches diffs a capture against a reference frame,
 * keeps blue-dominant changed blobs inside the projection area, reduces each blob to a centre, and
 * pairs centres to predicted positions greedily by distance. AggregatePerspectiveOutputMatches
 * merges several detection runs per label by median, and TryBuildPerspectiveOutputCorrection turns
 * exactly five merged matches into a correction model. Both detection and aggregation clear and
 * refill the shared lastPerspectiveOutputDetectedWorldPoints list, so it reflects whichever of the
 * two ran last.
 */
using OpenCVForUnity.Calib3dModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.UI;
using static SmartCamera;
using static UnityEngine.ParticleSystem;
using Debug = UnityEngine.Debug;

public partial class SmartCamera
{
    /// <summary>
    /// Each match pairs an index into outputScreenPoints with the target at the same index in
    /// targetMatches, so the two lists are read as parallel. When strictRingValidation is set, only
    /// round ring contours become detections; otherwise any compact blob of suitable size does.
    /// </summary>
    List<PerspectiveOutputMatch> DetectPerspectiveOutputMatches (
        Mat outputFrame,
        Mat targetFrame,
        List<PerspectiveControlMatch> targetMatches,
        List<Vector2> outputScreenPoints,
        List<Point> predictedOutputWorldPoints,
        Mat initialTransform,
        PerspectiveOutputCorrectionModel outputCorrection,
        bool strictRingValidation = false)
    {
        List<PerspectiveOutputMatch> acceptedMatches = new List<PerspectiveOutputMatch> ();
        // Cleared before the early return, so a call with missing inputs leaves no stale
        // detections behind.
        lastPerspectiveOutputDetectedWorldPoints.Clear ();
        if (PerspectiveTransform == null || PerspectiveTransform.empty () || outputFrame == null || outputFrame.empty () || targetFrame == null || targetFrame.empty ())
        {
            return acceptedMatches;
        }

        Mat difference = new Mat ();
        Mat differenceGray = new Mat ();
        // absdiff is symmetric, so brightening and darkening between the two frames both count as
        // change; the single-channel result is what gets thresholded.
        Core.absdiff (targetFrame, outputFrame, difference);
        Imgproc.cvtColor (difference, differenceGray, Imgproc.COLOR_BGR2GRAY);
        // The mask covers the camera-space quadrilateral of the current screen. The statistics,
        // both colour masks and so every detection are limited to it.
        Mat operatingArea = BuildCurrentProjectionAreaMask (outputFrame.size ());
        MatOfDouble meanDiff = new MatOfDouble ();
        MatOfDouble stdDiff = new MatOfDouble ();
        Core.meanStdDev (differenceGray, meanDiff, stdDiff, operatingArea);
        double[] meanDiffArray = meanDiff.toArray ();
        double[] stdDiffArray = stdDiff.toArray ();
        // meanStdDev yields one value per channel, and here there is a single channel. If an array
        // comes back empty, 0 is used.
        double meanFrameDiff = meanDiffArray.Length > 0 ? meanDiffArray[0] : 0d;
        double stdFrameDiff = stdDiffArray.Length > 0 ? stdDiffArray[0] : 0d;
        // The threshold is mean plus a multiple of the standard deviation, capped above by
        // CalibrationHardFrameMeanMinimum and never below 6. For example, with mean 10, deviation
        // 4 and a multiplier of 2 the candidate is 18, which is then clamped into [6, cap].
        double markerThreshold = Math.Max (6d, Math.Min (CalibrationHardFrameMeanMinimum, meanFrameDiff + stdFrameDiff * ImpactOutputDiagnosticMarkerChangedPercentMinimum));
        Mat markerMask = new Mat ();
        Imgproc.threshold (differenceGray, markerMask, markerThreshold, 255, Imgproc.THRESH_BINARY);
        // Pixels that changed strongly enough but lie outside the projection area are dropped
        // here.
        Core.bitwise_and (markerMask, operatingArea, markerMask);

        List<Mat> outputChannels = new List<Mat> ();
        Core.split (outputFrame, outputChannels);
        Mat bluePredominant = new Mat ();
        Mat redChannelLow = new Mat ();
        Mat greenChannelLow = new Mat ();
        Mat outputValueLow = new Mat ();
        // In OpenCV's BGR order channel 0 is blue, so these compares mark pixels where blue
        // exceeds red and blue exceeds green.
        Core.compare (outputChannels[0], outputChannels[2], bluePredominant, Core.CMP_GT);
        Core.compare (outputChannels[0], outputChannels[1], greenChannelLow, Core.CMP_GT);
        Imgproc.threshold (outputChannels[0], outputValueLow, 55, 255, Imgproc.THRESH_BINARY);
        Core.bitwise_and (bluePredominant, greenChannelLow, redChannelLow);
        // A pixel survives only if blue beats both other channels and blue itself is above 55. The
        // area mask is applied in the next step.
        Core.bitwise_and (redChannelLow, outputValueLow, redChannelLow);
        Core.bitwise_and (redChannelLow, operatingArea, redChannelLow);
        Mat strictMarkerMask = new Mat ();
        // The strict mask needs both a large enough frame difference and the blue-dominant colour.
        Core.bitwise_and (markerMask, redChannelLow, strictMarkerMask);

        // Ring validation always uses the strict mask. Otherwise the strict mask is used only when
        // it has enough pixels, at least the larger of CalibrationDynamicCannyMinimumHigh and five
        // per target (25 for five targets). If it has fewer, the plain difference mask is used.
        Mat contourMask = strictRingValidation ? strictMarkerMask
            : (Core.countNonZero (strictMarkerMask) >= Math.Max (CalibrationDynamicCannyMinimumHigh, targetMatches.Count * 5) ? strictMarkerMask : markerMask);
        // Rings get a small 3x3 closing so their shape is kept. Crosses get 7x7 so broken arms
        // merge into one blob.
        int closingKernel = strictRingValidation ? 3 : 7;
        Mat kernel = Imgproc.getStructuringElement (Imgproc.MORPH_ELLIPSE, new Size (closingKernel, closingKernel));
        // The closing runs in place, so it changes whichever of strictMarkerMask or markerMask was
        // chosen. Both are still released at the end.
        Imgproc.morphologyEx (contourMask, contourMask, Imgproc.MORPH_CLOSE, kernel);
        List<MatOfPoint> contours = new List<MatOfPoint> ();
        Mat hierarchy = new Mat ();
        // RETR_EXTERNAL returns only outer contours, so the inside edge of a ring does not count
        // as a second detection.
        Imgproc.findContours (contourMask, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);

        // Area limits scale with frame size. For 1920x1080 (2,073,600 pixels) the minimum is
        // max(8, 4.15) = 8 and the maximum is max(40, 37,324.8) ≈ 37,325 square pixels.
        double minimumCrossArea = Math.Max (8d, outputFrame.total () / 500000d);
        double maximumCrossArea = Math.Max (minimumCrossArea * 5d, outputFrame.total () * 0.018d);
        foreach (MatOfPoint contour in contours)
        {
            if (strictRingValidation)
            {
                Point ringCenter;
                if (TryMeasureValidationRing (contour, out ringCenter))
                    lastPerspectiveOutputDetectedWorldPoints.Add (ringCenter);
                // In ring mode a contour is either accepted by the ring test or skipped. The area
                // and aspect filters below do not apply.
                continue;
            }

            double contourArea = Imgproc.contourArea (contour);
            if (contourArea < minimumCrossArea || contourArea > maximumCrossArea)
                continue;

            OpenCVForUnity.CoreModule.Rect bounds = Imgproc.boundingRect (contour);
            // The shorter side is floored at 1 to avoid dividing by zero. A 40x10 box gives aspect
            // 4 and is rejected.
            double aspect = Math.Max (bounds.width, bounds.height) / Math.Max (1d, Math.Min (bounds.width, bounds.height));
            if (aspect > 3d)
                continue;

            MatOfPoint2f contour2f = new MatOfPoint2f (contour.toArray ());
            Point cameraCenter;
            // fitEllipse needs at least five points. Smaller contours use the enclosing circle
            // centre instead.
            if (contour2f.rows () >= 5)
            {
                // A fit whose axes are 20 and 10 (ratio 2) keeps the ellipse centre. One with axes
                // 30 and 10 (ratio 3) uses the circle centre instead.
                RotatedRect ellipse = Imgproc.fitEllipse (contour2f);

                // Elongated ellipse fits fall back to the enclosing circle centre.
                if (Math.Max (ellipse.size.width, ellipse.size.height) / Math.Max (1d, Math.Min (ellipse.size.width, ellipse.size.height)) <= 2.5d)
                    cameraCenter = ellipse.center;
                else
                    cameraCenter = GetMinimumEnclosingCircleCenter (contour2f);
            }
            else
            {
                cameraCenter = GetMinimumEnclosingCircleCenter (contour2f);
            }

            // Only the temporary float copy is released here. The contours themselves are released
            // after logging.
            contour2f.release ();
            lastPerspectiveOutputDetectedWorldPoints.Add (cameraCenter);
        }

        // Every valid control index is paired with every detection, so n controls and m detections
        // give up to n·m candidates.
        List<PerspectiveControlPairCandidate> candidatePairs = new List<PerspectiveControlPairCandidate> ();
        for (int controlIndex = 0; controlIndex < outputScreenPoints.Count; controlIndex++)
        {
            for (int detectedIndex = 0; detectedIndex < lastPerspectiveOutputDetectedWorldPoints.Count; detectedIndex++)
            {
                // Control indexes with no entry in targetMatches get no candidates.
                if (controlIndex >= targetMatches.Count)
                    continue;

                // Distance is measured from the predicted camera position when one exists for this
                // index. Otherwise the target's own camera position is used.
                Point predictedCameraPoint = controlIndex < predictedOutputWorldPoints.Count ? predictedOutputWorldPoints[controlIndex] : targetMatches[controlIndex].ActualWorldPoint;
                Point detectedCameraPoint = lastPerspectiveOutputDetectedWorldPoints[detectedIndex];
                double dx = detectedCameraPoint.x - predictedCameraPoint.x;
                double dy = detectedCameraPoint.y - predictedCameraPoint.y;
                candidatePairs.Add (new PerspectiveControlPairCandidate {
                    ControlIndex = controlIndex,
                        DetectedIndex = detectedIndex,
                        Distance = Math.Sqrt (dx * dx + dy * dy)
                });
            }
        }

        // Sorting by ascending distance makes the loop below a greedy matcher. The closest
        // remaining pair wins, and each control and each detection is used at most once.
        candidatePairs.Sort ((PerspectiveControlPairCandidate left, PerspectiveControlPairCandidate right) => left.Distance.CompareTo (right.Distance));
        HashSet<int> consumedScreenPoints = new HashSet<int> ();
        HashSet<int> consumedDetectedPoints = new HashSet<int> ();
        // Pairs farther apart than 12% of the larger frame side are never accepted, which is 230.4
        // px for a 1920-wide frame.
        double maximumPairDistance = Math.Max (outputFrame.cols (), outputFrame.rows ()) * 0.12d;
        foreach (PerspectiveControlPairCandidate candidate in candidatePairs)
        {
            if (candidate.Distance > maximumPairDistance || consumedScreenPoints.Contains (candidate.ControlIndex) || consumedDetectedPoints.Contains (candidate.DetectedIndex))
                continue;
            // Guards the targetMatches lookup below. The candidate loop already leaves out such
            // indexes.
            if (candidate.ControlIndex >= targetMatches.Count)
                continue;

            consumedScreenPoints.Add (candidate.ControlIndex);
            consumedDetectedPoints.Add (candidate.DetectedIndex);

            PerspectiveControlMatch target = targetMatches[candidate.ControlIndex];
            Point screenPoint = new Point ((double) outputScreenPoints[candidate.ControlIndex].x, (double) outputScreenPoints[candidate.ControlIndex].y);
            Point predictedOutputCameraPoint = candidate.ControlIndex < predictedOutputWorldPoints.Count ? predictedOutputWorldPoints[candidate.ControlIndex] : target.ActualWorldPoint;
            Point detectedCameraPoint = lastPerspectiveOutputDetectedWorldPoints[candidate.DetectedIndex];
            // The detection is mapped into output coordinates through the initial transform and
            // any correction, so the screen error is in the same units as the intended screen
            // point.
            Point detectedOutputPoint = TransformCameraPointToOutput (detectedCameraPoint, initialTransform, outputCorrection);
            double screenErrorX = detectedOutputPoint.x - screenPoint.x;
            double screenErrorY = detectedOutputPoint.y - screenPoint.y;
            // Three residuals are kept: camera error is against the target's camera position,
            // prediction error against the predicted position, and screen error in output space.
            double cameraErrorX = detectedCameraPoint.x - target.ActualWorldPoint.x;
            double cameraErrorY = detectedCameraPoint.y - target.ActualWorldPoint.y;
            double predictionErrorX = detectedCameraPoint.x - predictedOutputCameraPoint.x;
            double predictionErrorY = detectedCameraPoint.y - predictedOutputCameraPoint.y;
            acceptedMatches.Add (new PerspectiveOutputMatch {
                Label = target.Label,
                    TargetWorldPoint = target.ActualWorldPoint,
                    OutputScreenPoint = screenPoint,
                    PredictedOutputWorldPoint = predictedOutputCameraPoint,
                    OutputWorldPoint = detectedCameraPoint,
                    CameraErrorX = cameraErrorX,
                    CameraErrorY = cameraErrorY,
                    CameraErrorLength = Math.Sqrt (cameraErrorX * cameraErrorX + cameraErrorY * cameraErrorY),
                    PredictionErrorX = predictionErrorX,
                    PredictionErrorY = predictionErrorY,
                    PredictionErrorLength = Math.Sqrt (predictionErrorX * predictionErrorX + predictionErrorY * predictionErrorY),
                    ScreenErrorX = screenErrorX,
                    ScreenErrorY = screenErrorY,
                    ScreenErrorLength = Math.Sqrt (screenErrorX * screenErrorX + screenErrorY * screenErrorY)
            });
        }

        // ReferenceEquals shows which mask the contours were taken from. In ring mode it always
        // reports the blue-dominant mask.
        Debug.Log (string.Format ("Perspective real output detection: components={0} matches={1}/{2} threshold={3:0.0} colorMask={4}",
            lastPerspectiveOutputDetectedWorldPoints.Count,
            acceptedMatches.Count,
            targetMatches.Count,
            markerThreshold,
            ReferenceEquals (contourMask, strictMarkerMask) ? "blue-dominant" : "difference"));
        // Every Mat created in this method is released explicitly. Only the returned match list
        // outlives the call.
        foreach (MatOfPoint contour in contours)
        {
            contour.release ();
        }
        difference.release ();
        differenceGray.release ();
        operatingArea.release ();
        meanDiff.release ();
        stdDiff.release ();
        markerMask.release ();
        foreach (Mat channel in outputChannels)
            channel.release ();
        bluePredominant.release ();
        redChannelLow.release ();
        greenChannelLow.release ();
        outputValueLow.release ();
        strictMarkerMask.release ();
        kernel.release ();
        hierarchy.release ();
        return acceptedMatches;
    }

    /// <summary>
    /// Fits an ellipse to the contour in screen space and accepts it only when its size, roundness
    /// and angular coverage match the expected validation ring. The ring centre is returned in world space.
    /// </summary>
    bool TryMeasureValidationRing (MatOfPoint contour, out Point cameraCenter)
    {
        cameraCenter = null;
        Point[] outputPoints = contour.toArray ();
        // Contours with fewer than 12 points are rejected before fitting, which leaves enough
        // samples for the coverage test.
        if (outputPoints.Length < 12) return false;
        // Contour points are mapped through PerspectiveTransform before fitting. This puts the
        // size limits, which are derived from screenHeight, in the same space as the ellipse.
        List<Point> cameraPoints = transformPoints (new List<Point> (outputPoints), PerspectiveTransform);
        using (MatOfPoint2f contour2f = new MatOfPoint2f (cameraPoints.ToArray ()))
        {
            RotatedRect ellipse = Imgproc.fitEllipse (contour2f);
            // The expected diameter is twice the sum of two radius terms. The second term is at
            // least 8 and grows with screenHeight / 120, so it is 9 for a 1080-high screen.
            double expectedDiameter = (Math.Max (ProjectileEdgePairMaximumParallelAngle, screenHeight / CalibrationHardStripePercent) + Math.Max (8d, screenHeight / 120d)) * 2d;
            // Both axes must lie between OperatingWhiteBackgroundPercentile times and 1.35 times
            // the expected diameter, and the longer axis may be at most 1.25 times the shorter.
            if (ellipse.size.width < expectedDiameter * OperatingWhiteBackgroundPercentile || ellipse.size.height < expectedDiameter * OperatingWhiteBackgroundPercentile ||
                ellipse.size.width > expectedDiameter * 1.35d || ellipse.size.height > expectedDiameter * 1.35d ||
                Math.Max (ellipse.size.width, ellipse.size.height) > Math.Min (ellipse.size.width, ellipse.size.height) * 1.25d)
                return false;

            // The ellipse angle is in degrees. Rotating each point by it puts the point in the
            // ellipse's axis frame.
            double theta = ellipse.angle * Math.PI / 180d, c = Math.Cos (theta), s = Math.Sin (theta);
            List<double> angles = new List<double> ();
            double maxRadialError = 0d;
            foreach (Point point in cameraPoints)
            {
                double dx = point.x - ellipse.center.x, dy = point.y - ellipse.center.y;
                // Dividing by the semi-axes normalises the ellipse to a unit circle, so a point
                // lying exactly on it has radius 1.
                double xLocal = (dx * c + dy * s) / (ellipse.size.width * 0.5);
                double yLocal = (-dx * s + dy * c) / (ellipse.size.height * 0.5);
                // The absolute radial deviations are summed here. Dividing by the point count
                // below gives their mean.
                maxRadialError += Math.Abs (Math.Sqrt (xLocal * xLocal + yLocal * yLocal) - 1d);
                angles.Add (Math.Atan2 (yLocal, xLocal));
            }
            // The contour is rejected if points sit on average more than 15% inside or outside the
            // fitted ellipse.
            if (maxRadialError / cameraPoints.Count > 0.15d) return false;
            angles.Sort ();
            double maxGap = 0d;
            // After sorting, the gap after the last angle wraps around to the first plus 2π, so
            // the seam at ±π is measured too.
            for (int index = 0; index < angles.Count; index++)
                maxGap = Math.Max (maxGap, (index + 1 < angles.Count ? angles[index + 1] : angles[0] + Math.PI * 2d) - angles[index]);
            // If more than a quarter turn of the ellipse has no contour points, the ring is
            // treated as partial and rejected.
            if (maxGap > Math.PI * 0.5d) return false;
            List<Point> oneCenterPoint = new List<Point> ();
            oneCenterPoint.Add (ellipse.center);
            // The centre found in screen space is mapped back with transformPointsToWorldSpace, so
            // it can be compared with the other camera-space detections.
            cameraCenter = transformPointsToWorldSpace (oneCenterPoint)[0];
            return true;
        }
    }

    /// <summary>
    /// Used when an ellipse fit is impossible or too elongated. The radius is computed but
    /// discarded.
    /// </summary>
    static Point GetMinimumEnclosingCircleCenter (MatOfPoint2f contourPoints)
    {
        Point center = new Point ();
        float[] radius = new float[1];
        Imgproc.minEnclosingCircle (contourPoints, center, radius);
        return center;
    }

    /// <summary>
    /// Combines several output measurements per label. Labels found in a majority of the measurements
    /// get the median of their detected centres, with all residuals recomputed from that median.
    /// </summary>
    List<PerspectiveOutputMatch> AggregatePerspectiveOutputMatches (List<List<PerspectiveOutputMatch>> measurements, Mat initialTransform, PerspectiveOutputCorrectionModel outputCorrection)
    {
        // Matches are grouped by label across all batches. A label found twice in one batch
        // contributes two samples.
        Dictionary<string, List<PerspectiveOutputMatch>> byLabel = new Dictionary<string, List<PerspectiveOutputMatch>> ();
        foreach (List<PerspectiveOutputMatch> batch in measurements)
        {
            foreach (PerspectiveOutputMatch match in batch)
            {
                List<PerspectiveOutputMatch> bucket;
                if (!byLabel.TryGetValue (match.Label, out bucket))
                {
                    bucket = new List<PerspectiveOutputMatch> ();
                    byLabel.Add (match.Label, bucket);
                }
                bucket.Add (match);
            }
        }

        // A label must appear in more than half of the batches: 5 batches need 3, 4 need 3, 1
        // needs 1. With no batches the value is still 1, but there are then no labels.
        int minimumSamples = Math.Max (1, measurements.Count / 2 + 1);
        List<PerspectiveOutputMatch> medianMatches = new List<PerspectiveOutputMatch> ();
        // From here the shared detection list holds the median centres instead of the last run's
        // raw detections.
        lastPerspectiveOutputDetectedWorldPoints.Clear ();
        foreach (KeyValuePair<string, List<PerspectiveOutputMatch>> item in byLabel)
        {
            List<PerspectiveOutputMatch> samples = item.Value;
            if (samples.Count < minimumSamples)
                continue;

            List<double> xs = new List<double> ();
            List<double> ys = new List<double> ();
            foreach (PerspectiveOutputMatch sample in samples)
            {
                xs.Add (sample.OutputWorldPoint.x);
                ys.Add (sample.OutputWorldPoint.y);
            }

            // The target, screen and predicted points come from the label's first sample. Only the
            // detected centre is replaced by the median.
            PerspectiveOutputMatch first = samples[0];
            // x and y medians are taken separately, so the result need not equal any single
            // sample.
            Point medianOutput = new Point (Median (xs), Median (ys));
            // Residuals are recomputed from the median centre, in the same way as the detector
            // computes them.
            Point medianScreenPoint = TransformCameraPointToOutput (medianOutput, initialTransform, outputCorrection);
            double screenErrorX = medianScreenPoint.x - first.OutputScreenPoint.x;
            double screenErrorY = medianScreenPoint.y - first.OutputScreenPoint.y;
            double cameraErrorX = medianOutput.x - first.TargetWorldPoint.x;
            double cameraErrorY = medianOutput.y - first.TargetWorldPoint.y;
            double predictionErrorX = medianOutput.x - first.PredictedOutputWorldPoint.x;
            double predictionErrorY = medianOutput.y - first.PredictedOutputWorldPoint.y;
            medianMatches.Add (new PerspectiveOutputMatch {
                Label = first.Label,
                    TargetWorldPoint = first.TargetWorldPoint,
                    OutputScreenPoint = first.OutputScreenPoint,
                    PredictedOutputWorldPoint = first.PredictedOutputWorldPoint,
                    OutputWorldPoint = medianOutput,
                    CameraErrorX = cameraErrorX,
                    CameraErrorY = cameraErrorY,
                    CameraErrorLength = Math.Sqrt (cameraErrorX * cameraErrorX + cameraErrorY * cameraErrorY),
                    PredictionErrorX = predictionErrorX,
                    PredictionErrorY = predictionErrorY,
                    PredictionErrorLength = Math.Sqrt (predictionErrorX * predictionErrorX + predictionErrorY * predictionErrorY),
                    ScreenErrorX = screenErrorX,
                    ScreenErrorY = screenErrorY,
                    ScreenErrorLength = Math.Sqrt (screenErrorX * screenErrorX + screenErrorY * screenErrorY)
            });
            lastPerspectiveOutputDetectedWorldPoints.Add (medianOutput);
        }

        Debug.Log (string.Format ("Perspective real output median: measurements={0} stableMatches={1} minimumSamples={2}",
            measurements.Count, medianMatches.Count, minimumSamples));
        return medianMatches;
    }

    /// <summary>
    /// Returns 0 for a null or empty list.
    /// </summary>
    static double Median (List<double> values)
    {
        if (values == null || values.Count == 0)
            return 0d;

        // Sorts the caller's list in place, so the order of the passed list changes.
        values.Sort ();
        int middle = values.Count / 2;
        if (values.Count % 2 != 0)
            return values[middle];

        // For even counts the two middle values are averaged: [4,1,3,2] sorts to [1,2,3,4] and
        // gives 2.5. An odd count such as [3,1,2] gives 2.
        return (values[middle - 1] + values[middle]) * 0.5d;
    }

    /// <summary>
    /// The caller owns the returned Mat and must release it.
    /// </summary>
    Mat BuildCurrentProjectionAreaMask (Size imageSize)
    {
        Mat mask = Mat.zeros (imageSize, CvType.CV_8UC1);
        // Without a transform the mask stays all zero, so nothing passes a bitwise_and with it.
        if (PerspectiveTransform == null || PerspectiveTransform.empty ())
            return mask;

        // The four corners of the full screen, in order, form the outline of the area.
        List<Point> screenCorners = new List<Point> {
            new Point (0d, 0d),
            new Point (screenWidth, 0d),
            new Point (screenWidth, screenHeight),
            new Point (0d, screenHeight)
        };
        List<Point> worldCorners = transformPointsToWorldSpace (screenCorners);
        MatOfPoint corners = new MatOfPoint ();
        corners.fromList (worldCorners);
        // fillPoly marks every pixel inside the mapped quadrilateral with 255.
        Imgproc.fillPoly (mask, new List<MatOfPoint> { corners }, new Scalar (255d));
        corners.release ();
        return mask;
    }

    /// <summary>
    /// Needs at least four matches whose screen points span 35% of the screen in each direction,
    /// which is 672 by 378 px on a 1920x1080 screen.
    /// </summary>
    bool HaveSufficientControlPointSpread (List<PerspectiveControlMatch> matches)
    {
        if (matches.Count < 4)
            return false;

        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (PerspectiveControlMatch match in matches)
        {
            minX = Math.Min (minX, match.ScreenPoint.x);
            minY = Math.Min (minY, match.ScreenPoint.y);
            maxX = Math.Max (maxX, match.ScreenPoint.x);
            maxY = Math.Max (maxY, match.ScreenPoint.y);
        }

        return (maxX - minX) >= screenWidth * 0.35d && (maxY - minY) >= screenHeight * 0.35d;
    }

    /// <summary>
    /// Uses the same rule as the control check, applied to the intended output screen points rather
    /// than the detected ones.
    /// </summary>
    bool HaveSufficientOutputPointSpread (List<PerspectiveOutputMatch> matches)
    {
        if (matches.Count < 4)
            return false;

        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        foreach (PerspectiveOutputMatch match in matches)
        {
            minX = Math.Min (minX, match.OutputScreenPoint.x);
            minY = Math.Min (minY, match.OutputScreenPoint.y);
            maxX = Math.Max (maxX, match.OutputScreenPoint.x);
            maxY = Math.Max (maxY, match.OutputScreenPoint.y);
        }

        return (maxX - minX) >= screenWidth * 0.35d && (maxY - minY) >= screenHeight * 0.35d;
    }

    /// <summary>
    /// Measures the mean and maximum distance between the control points mapped by the given
    /// transform and their expected screen positions.
    /// </summary>
    void MeasurePerspectiveInputError (List<PerspectiveControlMatch> matches, Mat inputTransform, out double meanError, out double maxError)
    {
        // 99999 serves as the error for missing input, so callers comparing against a limit treat
        // it as failure.
        meanError = 99999d;
        maxError = 99999d;
        if (matches == null || matches.Count == 0 || inputTransform == null || inputTransform.empty ())
            return;

        double total = 0d;
        // maxError is reset only once input is known to be valid, so the 99999 value is kept only
        // on early return.
        maxError = 0d;
        foreach (PerspectiveControlMatch match in matches)
        {
            List<Point> singlePoint = new List<Point> ();
            singlePoint.Add (match.ActualWorldPoint);
            // Each camera-space point is sent through inputTransform one at a time and compared
            // with its screen point.
            Point projected = transformPoints (singlePoint, inputTransform) [0];
            double errorX = projected.x - match.ScreenPoint.x;
            double errorY = projected.y - match.ScreenPoint.y;
            double length = Math.Sqrt (errorX * errorX + errorY * errorY);
            total += length;
            maxError = Math.Max (maxError, length);
        }
        // The mean is taken over all matches. matches.Count is already known to be non-zero.
        meanError = total / matches.Count;
    }

    /// <summary>
    /// Builds a five-point residual correction model over the given base transform from a complete,
    /// well-spread set of measured output crosses.
    /// </summary>
    bool TryBuildPerspectiveOutputCorrection (List<PerspectiveOutputMatch> matches, Mat baseTransform, out PerspectiveOutputCorrectionModel correctedModel)
    {
        correctedModel = null;
        // Exactly five matches are required, and they must pass the output spread check. Four or
        // six are both refused.
        if (baseTransform == null || baseTransform.empty () || matches.Count != 5 || !HaveSufficientOutputPointSpread (matches))
        {
            Debug.Log (string.Format ("Perspective real output control rejected correction input: complete distributed five-cross 5/5 set required, received={0}/5",
                matches.Count));
            return false;
        }

        List<double> sourceErrors = new List<double> ();
        foreach (PerspectiveOutputMatch match in matches)
        {
            sourceErrors.Add (match.ScreenErrorLength);
        }

        // The median screen error and its median absolute deviation appear only in the log line
        // below.
        double outlierBaselineError = Median (sourceErrors);
        List<double> sourceErrorDeviation = new List<double> ();
        foreach (PerspectiveOutputMatch match in matches)
            sourceErrorDeviation.Add (Math.Abs (match.ScreenErrorLength - outlierBaselineError));
        double sourceErrorDeviationMedian = Median (sourceErrorDeviation);

        // If two matches share a label, the later one replaces the earlier.
        Dictionary<string, PerspectiveOutputMatch> measuredByLabel = new Dictionary<string, PerspectiveOutputMatch> ();
        foreach (PerspectiveOutputMatch match in matches)
            measuredByLabel[match.Label] = match;
        Point[] outputSamples = new Point[PerspectiveOutputCorrectionModel.PointLabels.Length];
        Point[] intermediateSamples = new Point[PerspectiveOutputCorrectionModel.PointLabels.Length];
        // Samples are stored in PointLabels order, so the model receives its points in the order
        // it defines.
        for (int i = 0; i < PerspectiveOutputCorrectionModel.PointLabels.Length; i++)
        {
            string label = PerspectiveOutputCorrectionModel.PointLabels[i];
            PerspectiveOutputMatch match;
            // A label outside PointLabels does not satisfy this lookup, so five matches with a
            // wrong label are rejected here.
            if (!measuredByLabel.TryGetValue (label, out match))
            {
                Debug.Log ("Perspective real output control rejected correction input because point '" + label + "' is missing");
                return false;
            }

            // Detected camera points are mapped through the base transform. The model then maps
            // these to the intended screen points in intermediateSamples.
            outputSamples[i] = transformPoints (new List<Point> { match.OutputWorldPoint }, baseTransform)[0];
            intermediateSamples[i] = match.OutputScreenPoint;
        }

        correctedModel = new PerspectiveOutputCorrectionModel (outputSamples, intermediateSamples);
        // An invalid model is discarded, so the out parameter is null whenever the method returns
        // false.
        if (!correctedModel.IsValid)
        {
            correctedModel = null;
            Debug.Log ("Perspective real output control could not form four valid triangles from the five measured points");
            return false;
        }

        // The model residuals and the uncorrected residuals are computed only for the log line.
        List<double> residualErrors = new List<double> ();
        List<double> measuredResiduals = new List<double> ();
        for (int i = 0; i < outputSamples.Length; i++)
        {
            Point correctedByModel;
            // The success flag of TryTransform is not checked, and correctedByModel is used as
            // returned.
            correctedModel.TryTransform (outputSamples[i], out correctedByModel);
            residualErrors.Add (Distance (correctedByModel, intermediateSamples[i]));
            measuredResiduals.Add (Distance (outputSamples[i], intermediateSamples[i]));
        }

        Debug.Log (string.Format ("Perspective real output control built a bounded five-point residual field over the Initial ArUco transform: points={0}/{1} sourceMedian={2:0.00}px sourceMad={3:0.00}px measuredCorrectionMedian={4:0.00}px directResidualMedian={5:0.00}px",
            matches.Count, 5, outlierBaselineError, sourceErrorDeviationMedian, Median (measuredResiduals), Median (residualErrors)));
        return true;
    }

    List<Point> GetPerspectiveCornerWorldPoints (Mat perspectiveTransform)
    {
        // Marker screen positions are computed before the null check. For an empty transform they
        // are unused.
        List<Point> screenCorners = getMarkerPositionsScreenSpace (screenWidth, screenHeight).toList ();
        if (perspectiveTransform == null || perspectiveTransform.empty ())
            return new List<Point> ();

        // Inverting the camera-to-screen transform sends screen positions back into camera
        // coordinates. The inverse is released at once.
        Mat inverseTransform = perspectiveTransform.inv ();
        List<Point> worldCorners = transformPoints (screenCorners, inverseTransform);
        inverseTransform.release ();
        return worldCorners;
    }

    /// <summary>
    /// Draws onto debugImage and adds labels to annotations, which may be null.
    /// </summary>
    void DrawPerspectiveTargetDebug (Mat debugImage, List<PerspectiveControlMatch> targetMatches, int iteration, Mat initialPerspectiveTransform, PerspectiveOutputCorrectionModel usedOutputCorrection, Mat debugCameraToScreenTransform, List<DebugTextAnnotation> annotations)
    {
        // The initial transform's corners are drawn twice: once through the debug camera-to-screen
        // transform, once through the output mapping with the correction.
        List<Point> initialWorldCorners = GetPerspectiveCornerWorldPoints (initialPerspectiveTransform);
        foreach (Point corner in initialWorldCorners)
        {
            // Scalar(255,0,255) in BGR order is magenta.
            Imgproc.drawMarker (debugImage, TransformDebugPointToScreen (corner, debugCameraToScreenTransform), new Scalar (255, 0, 255), Imgproc.MARKER_CROSS, 28, 1);
        }

        foreach (Point corner in initialWorldCorners)
        {
            // These green crosses show where the corrected output mapping puts each corner.
            Imgproc.drawMarker (debugImage, TransformCameraPointToOutput (corner, initialPerspectiveTransform, usedOutputCorrection), new Scalar (0, 255, 0), Imgproc.MARKER_CROSS, 24, 2);
        }

        foreach (PerspectiveControlMatch match in targetMatches)
        {
            Point displayed = TransformDebugPointToScreen (match.ActualWorldPoint, debugCameraToScreenTransform);
            DrawFivePixelPlus (debugImage, displayed, new Scalar (0, 0, 255));
            // The label is offset 8 px right and up from the cross. Nothing is added when
            // annotations is null.
            annotations?.Add (DebugText (match.Label, displayed.x + 8d, displayed.y - 8d, 0.42d, false, new Scalar (0, 0, 255), 1));
        }

        // Only the iteration number is logged, and the colour legend is fixed text.
        Debug.Log (string.Format ("Perspective target debug image {0}: physical black crosses remain visible; red crosses=camera-detected black targets, green crosses=current transform corners",
            iteration));
    }
}
