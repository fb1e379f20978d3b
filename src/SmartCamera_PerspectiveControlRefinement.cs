using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using OpenCVForUnity.UnityUtils.Helper;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ObjdetectModule;
using OpenCVForUnity.PhotoModule;
using OpenCVForUnity.UtilsModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnity.Calib3dModule;
using System.Linq;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Adds one observation per detected marker id accepted by IsExpectedProjectedMarkerId, storing
    /// a single selected corner, the camera parameters, the frame index and the marker's area
    /// percent. Entries are appended to existing per-id lists, so calling this once per frame
    /// builds several observations per marker.
    /// </summary>
    void AccumulateProjectedArucoCorners(
        Dictionary<int, List<ArUcoCornerObservation>> observations,
        List<Mat> corners,
        Mat ids,
        CalibrationCameraParameters parameters,
        int frameIndex,
        Size imageSize)
    {
        // Missing or empty detections leave the dictionary unchanged.
        if (corners == null || ids == null || ids.total() == 0)
        {
            return;
        }

        List<int> ids0 = new List<int>();
        Converters.Mat_to_vector_int(ids, ids0);
        // Ids and corner sets are paired by index, and the loop stops at the shorter list, so any
        // surplus ids or corner sets are ignored.
        for (int i = 0; i < ids0.Count && i < corners.Count; i++)
        {
            int markerId = ids0[i];
            if (!IsExpectedProjectedMarkerId(markerId))
            {
                continue;
            }

            List<Point> imagePoints = GetMarkerCornerPoints(corners[i]);
            // The switch below indexes corner positions up to 3, so markers with fewer than four
            // corner points are skipped before that can fail.
            if (imagePoints.Count < 4)
            {
                continue;
            }

            Point outerPoint;
            // Each id picks a fixed corner index: id 1 uses index 0, id 3 uses index 1, id 5 uses
            // index 3, and every other accepted id uses index 2.
            switch (markerId)
            {
                case 1:
                    outerPoint = imagePoints[0];
                    break;
                case 3:
                    outerPoint = imagePoints[1];
                    break;
                case 5:
                    outerPoint = imagePoints[3];
                    break;
                default:
                    outerPoint = imagePoints[2];
                    break;
            }

            // The bounds are half-open, so in a 1920-pixel-wide image x = 1919.9 is kept and x =
            // 1920 is rejected.
            if (outerPoint.x < 0
                || outerPoint.y < 0
                || outerPoint.x >= imageSize.width
                || outerPoint.y >= imageSize.height)
            {
                continue;
            }

            List<ArUcoCornerObservation> markerObservations;
            // The per-id list is created on first use, so the dictionary only gains keys for
            // markers that produced a usable point.
            if (!observations.TryGetValue(markerId, out markerObservations))
            {
                markerObservations = new List<ArUcoCornerObservation>();
                observations[markerId] = markerObservations;
            }

            markerObservations.Add(new ArUcoCornerObservation
            {
                MarkerId = markerId,
                OuterPoint = outerPoint,
                Parameters = parameters,
                FrameIndex = frameIndex,
                AreaPercent = CalculateArUcoMarkerAreaPercent(imageSize, new List<Mat> { corners[i] })
            });
        }
    }

    /// <summary>
    /// Coroutine that needs a non-empty PerspectiveTransform, exactly five control points and both
    /// callbacks; if any is missing it exits without touching the calibration state. Each iteration
    /// waits on frames through nested enumerators, and the loop runs at most
    /// PerspectiveControlMaxIterations times. At the end it always resets PerspectiveTransform to
    /// the transform it started with, and only the separate correction model and flags reflect the
    /// outcome.
    /// </summary>
    IEnumerator RefinePerspectiveTransformWithControlPoints(
        Action<ImageGenerator.CalibrationProjectionPattern> showCalibrationPattern,
        Action<List<Vector2>> showCalibrationImpactPositions)
    {
        if (PerspectiveTransform == null || PerspectiveTransform.empty())
        {
            yield break;
        }

        List<ImageGenerator.CalibrationControlPoint> controlPoints =
            ImageGenerator.GetPerspectiveOutputControlPoints(screenWidth, screenHeight);
        if (controlPoints.Count != 5
            || showCalibrationPattern == null
            || showCalibrationImpactPositions == null)
        {
            UnityEngine.Debug.Log("Perspective output control unavailable: exactly five cross points or projection callbacks are missing");
            yield break;
        }

        // Every prediction and error in the loop is measured against this fixed copy. Iterations
        // change only workingCorrection, never the transform itself.
        Mat initialTransform = PerspectiveTransform.clone();
        PerspectiveOutputCorrectionModel workingCorrection = null;
        PerspectiveOutputCorrectionModel bestUsedCorrection = null;
        // double.MaxValue acts as the "no complete measurement yet" marker for the baseline and
        // the best objective, and the final decision tests against it.
        double initialOutputObjective = double.MaxValue;
        double bestOutputObjective = double.MaxValue;
        double bestOutputMeanError = double.MaxValue;
        double bestOutputMaxError = double.MaxValue;
        bool bestContainsCorrection = false;
        int iterationsWithoutImprovement = 0;
        // Scratch buffer shared by all settling waits in every iteration; it is released once
        // after the loop.
        Mat controlFrameGray = new Mat();
        // Once all five dark targets are found with enough spread, they are kept here and reused,
        // so later iterations skip target detection entirely.
        List<PerspectiveControlMatch> lockedTargetMatches = null;

        for (int iteration = 0; iteration < PerspectiveControlMaxIterations; iteration++)
        {
            showCalibrationPattern(ImageGenerator.CalibrationProjectionPattern.CleanBase);
            // Two frames pass after switching to the clean pattern before settling starts, so the
            // switch has time to take effect before the settle wait begins.
            for (int cleanFrame = 0; cleanFrame < 2; cleanFrame++)
            {
                yield return null;
            }

            IEnumerator baseSettling = WaitForCameraParameterSettling(
                controlFrameGray,
                "perspective output control base",
                2,
                CalibrationSettlingMaxFrames);
            // The nested enumerator is stepped by hand with one yielded frame per step, so its
            // waiting runs inside this coroutine; whatever it yields is discarded.
            while (baseSettling.MoveNext())
            {
                yield return null;
            }
            // The frame is cloned so later captures cannot overwrite it; it serves as the
            // difference reference for target detection and is released at the end of the
            // iteration.
            Mat baseFrame = imageProvider.getImage(0).clone();

            showCalibrationPattern(ImageGenerator.CalibrationProjectionPattern.OutputControl);
            IEnumerator targetSettling = WaitForProjectedPatternSettling(
                baseFrame,
                controlFrameGray,
                "perspective output control black targets",
                2,
                9,
                0.010);
            while (targetSettling.MoveNext())
            {
                yield return null;
            }
            // This captured frame is the first measurement sample and later becomes the reference
            // frame for the impact-marker settle wait and output detection.
            Mat targetFrame = imageProvider.getImage(0).clone();

            List<PerspectiveControlMatch> targetMatches;
            if (lockedTargetMatches == null)
            {
                List<List<PerspectiveControlMatch>> targetMeasurements = new List<List<PerspectiveControlMatch>>();
                // The first repetition uses the frame captured above. Each later one waits a
                // frame, releases the previous clone and captures a fresh image, so targetFrame
                // ends as the last sample.
                for (int repetition = 0; repetition < PerspectiveOutputMeasurementFrames; repetition++)
                {
                    if (repetition > 0)
                    {
                        yield return null;
                        targetFrame.release();
                        targetFrame = imageProvider.getImage(0).clone();
                    }

                    // Every sample is differenced against the same baseFrame, so all samples share
                    // one reference.
                    targetMeasurements.Add(
                        DetectPerspectiveControlMatches(targetFrame, controlPoints, baseFrame));
                }

                targetMatches = AggregatePerspectiveControlMatches(
                    targetMeasurements,
                    controlPoints);
                // Targets are locked only when all control points were found with enough spread;
                // otherwise the next iteration tries detection again.
                if (targetMatches.Count == controlPoints.Count
                    && HaveSufficientControlPointSpread(targetMatches))
                {
                    lockedTargetMatches =
                        new List<PerspectiveControlMatch>(targetMatches);
                    UnityEngine.Debug.Log(
                        string.Format(
                            "Perspective output control locked black target references: stable={0}/{1} measurements={2}",
                            lockedTargetMatches.Count,
                            controlPoints.Count,
                            3));
                }
            }
            else
            {
                targetMatches = lockedTargetMatches;
            }

            int minimumRequiredMatches = controlPoints.Count;
            // Missing targets end the whole refinement with break, not continue, after debug
            // output and frame release. Whatever best and baseline were recorded so far still
            // decide the final result.
            if (targetMatches.Count < minimumRequiredMatches
                || !HaveSufficientControlPointSpread(targetMatches))
            {
                UnityEngine.Debug.Log(
                    string.Format(
                        "Perspective output control failed to detect black targets: matches={0}/{1}, required={2} with broad spatial spread",
                        targetMatches.Count,
                        controlPoints.Count,
                        minimumRequiredMatches));
                if (WriteDebugImages)
                {
                    Mat targetDebugImage = CreateProjectionRectifiedDebugImage(
                        targetFrame,
                        initialTransform);
                    List<DebugTextAnnotation> targetAnnotations = new List<DebugTextAnnotation>
                    {
                        DebugText(
                            string.Format(
                                "IO control {0}: black targets={1}/{2}, output not measured",
                                iteration + 1,
                                targetMatches.Count,
                                controlPoints.Count),
                            CalibrationReferenceUsableCoverage,
                            72,
                            0.80,
                            true,
                            null,
                            2),
                        DebugText(
                            "green=current corners, magenta=initial corners",
                            CalibrationReferenceUsableCoverage,
                            104,
                            0.58,
                            true,
                            new Scalar(0, 255, 255),
                            1)
                    };
                    DrawPerspectiveTargetDebug(
                        targetDebugImage,
                        targetMatches,
                        iteration + 1,
                        initialTransform,
                        workingCorrection,
                        initialTransform,
                        targetAnnotations);
                    SaveImageWithAnnotations(
                        string.Format("calibration_05_io_control_{0:D2}", iteration + 1),
                        false,
                        targetDebugImage,
                        targetAnnotations);
                    // On the first iteration the same image is also saved under the fixed
                    // "initial" name.
                    if (iteration == 0)
                    {
                        SaveImageWithAnnotations(
                            "calibration_05_io_control_98_initial",
                            false,
                            targetDebugImage,
                            targetAnnotations);
                    }
                    targetDebugImage.release();
                }

                baseFrame.release();
                targetFrame.release();
                break;
            }

            double inputMeanError;
            double inputMaxError;
            // The input error describes the dark targets relative to the fixed initial transform
            // and is only logged and drawn; it does not affect acceptance.
            MeasurePerspectiveInputError(
                targetMatches,
                initialTransform,
                out inputMeanError,
                out inputMaxError);

            List<Vector2> outputScreenPoints = new List<Vector2>();
            List<Point> predictedOutputWorldPoints = new List<Point>();
            // Each detected target's camera position is mapped through the initial transform plus
            // the current correction. The resulting screen points are where impact markers are
            // shown.
            foreach (var measurement in targetMatches)
            {
                Point predictedOutput = TransformCameraPointToOutput(
                    measurement.ActualWorldPoint,
                    initialTransform,
                    workingCorrection);
                outputScreenPoints.Add(new Vector2(
                    (float)predictedOutput.x,
                    (float)predictedOutput.y));
                predictedOutputWorldPoints.Add(measurement.ActualWorldPoint);
            }

            // Markers are drawn at the predicted positions, and the settle wait compares against
            // targetFrame, the last dark-target capture.
            showCalibrationImpactPositions(outputScreenPoints);
            IEnumerator responseSettling = WaitForProjectedPatternSettling(
                targetFrame,
                controlFrameGray,
                "perspective real impact output",
                2,
                9,
                0.005);
            while (responseSettling.MoveNext())
            {
                yield return null;
            }
            // outputFrame starts null, and the null-conditional release handles the first
            // repetition. Each later repetition waits a frame and replaces the previous capture,
            // so only the last one survives for debug drawing.
            Mat outputFrame = null;
            List<List<PerspectiveOutputMatch>> outputMeasurements =
                new List<List<PerspectiveOutputMatch>>();
            for (int repetition = 0; repetition < PerspectiveOutputMeasurementFrames; repetition++)
            {
                if (repetition > 0)
                {
                    yield return null;
                }

                outputFrame?.release();
                outputFrame = imageProvider.getImage(0).clone();
                outputMeasurements.Add(DetectPerspectiveOutputMatches(
                    outputFrame,
                    targetFrame,
                    targetMatches,
                    outputScreenPoints,
                    predictedOutputWorldPoints,
                    initialTransform,
                    workingCorrection));
            }

            List<PerspectiveOutputMatch> outputMatches =
                AggregatePerspectiveOutputMatches(
                    outputMeasurements,
                    initialTransform,
                    workingCorrection);
            // With no output matches, both errors stay at 99999 so the objective cannot win; the
            // exactness check also rejects such an iteration.
            double outputMeanError = 99999;
            double outputMaxError = 99999;
            if (outputMatches.Count > 0)
            {
                // Mean and maximum of the screen error lengths: errors of 1, 2 and 3 px give mean
                // 2 and max 3.
                double totalError = 0;
                outputMaxError = 0;
                foreach (var measurement in outputMatches)
                {
                    totalError += measurement.ScreenErrorLength;
                    outputMaxError = Math.Max(outputMaxError, measurement.ScreenErrorLength);
                }
                outputMeanError = totalError / outputMatches.Count;
            }

            UnityEngine.Debug.Log(
                string.Format(
                    "Perspective input/output control iteration {0}: black={1}/{2} output={3}/{4} measurements={5} inputMean={6:0.00}px inputMax={7:0.00}px outputMean={8:0.00}px outputMax={9:0.00}px",
                    iteration + 1,
                    targetMatches.Count,
                    controlPoints.Count,
                    outputMatches.Count,
                    targetMatches.Count,
                    3,
                    inputMeanError,
                    inputMaxError,
                    outputMeanError,
                    outputMaxError));

            // The objective adds the max error, weighted by ImpactWeakMinimumSeedCoverage, to the
            // mean. With a weight w, mean 2 and max 4 give 2 + 4w.
            double currentOutputObjective = outputMeanError + outputMaxError * ImpactWeakMinimumSeedCoverage;
            // A measurement counts as exact only when every control point has a dark target and
            // every target has a matched output marker.
            bool exactMeasurements = targetMatches.Count == controlPoints.Count
                && outputMatches.Count == targetMatches.Count;
            bool spreadMeasurements = HaveSufficientOutputPointSpread(outputMatches);
            // The baseline is set by the first exact, well-spread iteration. A correction is only
            // built after such an iteration, so the baseline is always measured without a
            // correction.
            if (exactMeasurements && spreadMeasurements
                && initialOutputObjective == double.MaxValue)
            {
                initialOutputObjective = currentOutputObjective;
                UnityEngine.Debug.Log(
                    string.Format(
                        "Perspective output control stored ArUco baseline: objective={0:0.00} mean={1:0.00}px max={2:0.00}px",
                        initialOutputObjective,
                        outputMeanError,
                        outputMaxError));
            }
            // A measurement must beat the best by more than PerspectiveControlMinimumImprovement.
            // The first complete one is always accepted because the best starts at
            // double.MaxValue, and it records bestContainsCorrection as false.
            bool acceptedMeasurement =
                exactMeasurements && spreadMeasurements
                && currentOutputObjective + PerspectiveControlMinimumImprovement < bestOutputObjective;
            if (acceptedMeasurement)
            {
                // The clone keeps the stored best apart from later replacements of
                // workingCorrection; it stays null when the accepted measurement had no
                // correction.
                bestUsedCorrection = workingCorrection?.Clone();
                bestOutputObjective = currentOutputObjective;
                bestOutputMeanError = outputMeanError;
                bestOutputMaxError = outputMaxError;
                bestContainsCorrection = workingCorrection != null;
            }

            if (WriteDebugImages)
            {
                Mat outputDebugImage = CreateProjectionRectifiedDebugImage(
                    outputFrame,
                    initialTransform);
                List<DebugTextAnnotation> outputAnnotations = new List<DebugTextAnnotation>
                {
                    DebugText(
                        string.Format(
                            "IO control {0}: black={1}/{2} output={3}/{4} camera={5:0.0}/{6:0.0}px output={7:0.0}/{8:0.0}px",
                            iteration + 1,
                            targetMatches.Count,
                            controlPoints.Count,
                            outputMatches.Count,
                            targetMatches.Count,
                            inputMeanError,
                            inputMaxError,
                            outputMeanError,
                            outputMaxError),
                        CalibrationReferenceUsableCoverage,
                        72,
                        0.80,
                        true,
                        null,
                        2),
                    DebugText(
                        "Rot=Kamera-Schwarzkreuz  Blau=beauftragte Ringposition  Tuerkis=gefundene Ringmitte",
                        CalibrationReferenceUsableCoverage,
                        104,
                        0.58,
                        true,
                        new Scalar(0, 255, 255),
                        1)
                };
                DrawPerspectiveControlDebug(
                    outputDebugImage,
                    targetMatches,
                    outputScreenPoints,
                    outputMatches,
                    iteration + 1,
                    inputMeanError,
                    inputMaxError,
                    outputMeanError,
                    outputMaxError,
                    initialTransform,
                    workingCorrection,
                    initialTransform,
                    outputAnnotations);
                SaveImageWithAnnotations(
                    string.Format("calibration_05_io_control_{0:D2}", iteration + 1),
                    false,
                    outputDebugImage,
                    outputAnnotations);
                if (iteration == 0)
                {
                    SaveImageWithAnnotations(
                        "calibration_05_io_control_98_initial",
                        false,
                        outputDebugImage,
                        outputAnnotations);
                }
                // The "used" image is written only when an accepted measurement actually involved
                // a correction, so it shows the latest corrected best.
                if (acceptedMeasurement && workingCorrection != null)
                {
                    SaveImageWithAnnotations(
                        "calibration_05_io_control_99_used",
                        false,
                        outputDebugImage,
                        outputAnnotations);
                }
                outputDebugImage.release();
            }

            // Per-iteration frames are released here before any continue or break below, since
            // every path from this point leaves the iteration.
            baseFrame.release();
            targetFrame.release();
            outputFrame.release();

            // Incomplete iterations count toward stagnation and skip fitting a new correction, so
            // the next pass repeats with the same workingCorrection.
            if (!exactMeasurements || !spreadMeasurements)
            {
                UnityEngine.Debug.Log(
                    string.Format(
                        "Perspective real output control iteration incomplete: black={0}/{1} output={2}/{3}, keeping the best complete result",
                        targetMatches.Count,
                        controlPoints.Count,
                        outputMatches.Count,
                        targetMatches.Count));
                iterationsWithoutImprovement++;
                if (iterationsWithoutImprovement >= PerspectiveControlStagnationLimit)
                {
                    break;
                }
                continue;
            }
            if (acceptedMeasurement)
            {
                iterationsWithoutImprovement = 0;
                UnityEngine.Debug.Log(
                    string.Format(
                        "Perspective input/output control stored new best bounded five-point residual correction: outputObjective={0:0.00} corrected={1}",
                        bestOutputObjective,
                        bestContainsCorrection));
            }
            else
            {
                iterationsWithoutImprovement++;
                UnityEngine.Debug.Log(
                    string.Format(
                        "Perspective input/output control did not materially improve: output={0:0.00}/{1:0.00} stagnant={2}/{3}",
                        currentOutputObjective,
                        bestOutputObjective,
                        iterationsWithoutImprovement,
                        PerspectiveControlStagnationLimit));
            }

            // Early stop uses this iteration's errors, not the best ones, and needs at least three
            // iterations: mean at or below 1.5 px and max at or below 3 px.
            if (iteration + 1 >= 3
                && outputMeanError <= 1.5
                && outputMaxError <= 3.0)
            {
                break;
            }
            if (iterationsWithoutImprovement >= PerspectiveControlStagnationLimit)
            {
                UnityEngine.Debug.Log(
                    string.Format(
                        "Perspective output control stopped after {0} iterations without real improvement",
                        PerspectiveControlStagnationLimit));
                break;
            }

            PerspectiveOutputCorrectionModel nextCorrection;
            // The next correction is fitted from this iteration's output matches against the
            // initial transform, and a failed fit ends the loop. The new model replaces the
            // working one even when this iteration was not an improvement, so the search is not
            // limited to refining the best result.
            if (!TryBuildPerspectiveOutputCorrection(
                    outputMatches,
                    initialTransform,
                    out nextCorrection))
            {
                break;
            }
            workingCorrection = nextCorrection;
        }

        // The correction is used only if the best measurement contained one, a baseline exists,
        // and the best objective beats the baseline by more than the minimum improvement.
        bool correctionIsUsable = bestContainsCorrection
            && initialOutputObjective < double.MaxValue
            && bestOutputObjective + PerspectiveControlMinimumImprovement < initialOutputObjective;
        // Any earlier correction is cleared first, so a rejected result leaves no stale model
        // active.
        ClearPerspectiveOutputCorrection();

        // Image capture always uses ArUco's implicit symmetric intrinsics. The five-point bounded
        // correction is a measured output residual validated against the initial physical model.
        initialPerspectiveTransform = initialTransform.clone();
        // The image transform is reset to the initial one on every outcome; only
        // correctedPerspectiveOutputModel and the flags carry the correction.
        PerspectiveTransform?.release();
        PerspectiveTransform = initialPerspectiveTransform.clone();
        if (correctionIsUsable && bestUsedCorrection != null && bestUsedCorrection.IsValid)
        {
            // The best model is cloned again so the stored model is independent of the loop's
            // local variable.
            correctedPerspectiveOutputModel = bestUsedCorrection.Clone();
            useCorrectedPerspectiveTransform = true;
            perspectiveControlSucceeded = true;
            UnityEngine.Debug.Log(
                string.Format(
                    "Perspective input/output control accepted the Used bounded five-point residual correction for hit coordinates, scoring and output markers while retaining the Initial ArUco image transform: objective={0:0.00}->{1:0.00} outputMean={2:0.00}px outputMax={3:0.00}px",
                    initialOutputObjective,
                    bestOutputObjective,
                    bestOutputMeanError,
                    bestOutputMaxError));
        }
        else
        {
            useCorrectedPerspectiveTransform = false;
            // Success is reported whenever a complete baseline exists, even though no correction
            // was adopted.
            perspectiveControlSucceeded = initialOutputObjective < double.MaxValue;
            if (perspectiveControlSucceeded)
            {
                UnityEngine.Debug.Log(
                    string.Format(
                        "Perspective input/output control kept the Initial ArUco transform because no corrected 5/5 result improved it: initial={0:0.00} best={1:0.00}",
                        initialOutputObjective,
                        bestOutputObjective));
            }
            else
            {
                UnityEngine.Debug.Log(
                    "Perspective output control could not obtain a complete 5/5 measurement and kept the ArUco transform");
            }
        }
        initialTransform?.release();

        // The control sequence ends by showing the five-cross pattern again.
        showCalibrationPattern?.Invoke(
            ImageGenerator.CalibrationProjectionPattern.FiveCrosses);
        controlFrameGray.release();
        // Screen corners are mapped to world space through the restored transform, and the
        // shooting-area mask is then rebuilt to follow them.
        cornersWorldSpace = transformPointsToWorldSpace(new List<Point>
        {
            new Point(0, 0),
            new Point(screenWidth, 0),
            new Point(0, screenHeight),
            new Point(screenWidth, screenHeight)
        });
        ResetShootingAreaMask();
    }

    /// <summary>
    /// Finds dark targets as blobs that differ from baseFrame inside the current projection area,
    /// takes their centroids, maps them to screen space and pairs them greedily with control points
    /// by distance. It returns an empty list when the transform or base frame is missing. The two
    /// debug lists are cleared first, so an early return leaves them empty.
    /// </summary>
    List<PerspectiveControlMatch> DetectPerspectiveControlMatches(
        Mat frame,
        List<ImageGenerator.CalibrationControlPoint> controlPoints,
        Mat baseFrame = null)
    {
        List<PerspectiveControlMatch> result = new List<PerspectiveControlMatch>();
        lastPerspectiveControlDetectedWorldPoints.Clear();
        lastPerspectiveControlExpectedWorldPoints.Clear();

        if (PerspectiveTransform == null || PerspectiveTransform.empty())
        {
            return result;
        }
        if (baseFrame == null || baseFrame.empty())
        {
            return result;
        }

        // Search exactly the white current-projection area that was measured during calibration.
        Mat frameDifference = new Mat();
        Mat frameDifferenceGray = new Mat();
        // The absolute colour difference responds to change in either direction, and is then
        // reduced to one grey channel for thresholding.
        Core.absdiff(baseFrame, frame, frameDifference);
        Imgproc.cvtColor(frameDifference, frameDifferenceGray, Imgproc.COLOR_BGR2GRAY);
        Mat projectionSearchMask = BuildCurrentProjectionAreaMask(frame.size());
        MatOfDouble meanFlash = new MatOfDouble();
        MatOfDouble stdFlash = new MatOfDouble();
        // Mean and standard deviation are computed only inside the projection mask, so pixels
        // outside the projected area do not raise the threshold.
        Core.meanStdDev(frameDifferenceGray, meanFlash, stdFlash, projectionSearchMask);
        double[] flashMeanValues = meanFlash.toArray();
        double[] flashStdValues = stdFlash.toArray();
        double backgroundMean = flashMeanValues.Length > 0 ? flashMeanValues[0] : 0;
        double backgroundStd = flashStdValues.Length > 0 ? flashStdValues[0] : 0;
        // The threshold is mean + 1.5 × std, capped by CalibrationHardStripePercent and raised to
        // at least 8. For example, mean 4 and std 6 give 13, while mean 2 and std 2 give 5, which
        // is raised to 8.
        double threshold = Math.Max(
            8,
            Math.Min(CalibrationHardStripePercent, backgroundMean + backgroundStd * 1.5));

        Mat mask = new Mat();
        Imgproc.threshold(frameDifferenceGray, mask, threshold, 255, Imgproc.THRESH_BINARY);
        // Anything above threshold outside the projection area is masked out, so changes outside
        // it cannot become candidates.
        Core.bitwise_and(mask, projectionSearchMask, mask);

        Mat openCloseKernel = Imgproc.getStructuringElement(
            Imgproc.MORPH_ELLIPSE,
            new Size(5, 5));
        // A 5×5 elliptical closing joins small gaps so a target split by noise becomes one
        // contour.
        Imgproc.morphologyEx(mask, mask, Imgproc.MORPH_CLOSE, openCloseKernel);

        List<MatOfPoint> contours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        Imgproc.findContours(mask, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);

        // The minimum area scales with the pixel count but never drops below 5: a 1920×1080 frame
        // gives 2,073,600 / 600000 ≈ 3.46, which is raised to 5. The maximum is at least four
        // times the minimum.
        double minArea = Math.Max(5, frame.total() / 600000.0);
        double maxArea = Math.Max(
            minArea * 4,
            frame.total() * ImpactElongatedMaximumAreaPercent);
        foreach (var contour in contours)
        {
            double area = Imgproc.contourArea(contour);
            if (area < minArea || area > maxArea)
            {
                continue;
            }

            OpenCVForUnity.CoreModule.Rect bounding = Imgproc.boundingRect(contour);
            // Shape filter: a 40×8 bounding box has elongation 5 and is rejected, and blobs
            // filling under 12% of their bounding box are also rejected.
            double elongation = Math.Max(bounding.width, bounding.height)
                / Math.Max(1d, Math.Min(bounding.width, bounding.height));
            double rectangularFill = area / Math.Max(1, bounding.width * bounding.height);
            if (elongation > 4 || rectangularFill < 0.12)
            {
                continue;
            }

            Moments moments = Imgproc.moments(contour);
            // The centroid comes from the image moments. Near-zero-area contours are skipped to
            // avoid dividing by m00.
            if (Math.Abs(moments.m00) >= 0.001)
            {
                lastPerspectiveControlDetectedWorldPoints.Add(
                    new Point(moments.m10 / moments.m00, moments.m01 / moments.m00));
            }
        }

        // Expected positions come from mapping each control point's screen position through the
        // current transform. This list is parallel to controlPoints and is used later by index.
        List<Point> expectedWorldPoints = new List<Point>();
        foreach (ImageGenerator.CalibrationControlPoint controlPoint in controlPoints)
        {
            Point expectedWorldPoint =
                transformPointsToWorldSpace(new List<Point> { controlPoint.Position })[0];
            expectedWorldPoints.Add(expectedWorldPoint);
            lastPerspectiveControlExpectedWorldPoints.Add(expectedWorldPoint);
        }

        var candidates = new List<PerspectiveControlPairCandidate>();
        // Every control point is scored against every detected centroid by Euclidean distance in
        // screen space.
        for (int controlIndex = 0; controlIndex < controlPoints.Count; controlIndex++)
        {
            for (int detectedIndex = 0; detectedIndex < lastPerspectiveControlDetectedWorldPoints.Count; detectedIndex++)
            {
                Point screenPoint = transformPointToScreenSpace(
                    lastPerspectiveControlDetectedWorldPoints[detectedIndex]);
                double errorX = screenPoint.x - controlPoints[controlIndex].Position.x;
                double errorY = screenPoint.y - controlPoints[controlIndex].Position.y;
                candidates.Add(new PerspectiveControlPairCandidate
                {
                    ControlIndex = controlIndex,
                    DetectedIndex = detectedIndex,
                    Distance = Math.Sqrt(errorX * errorX + errorY * errorY)
                });
            }
        }

        // Greedy assignment: in ascending distance, a pair is taken only if both its control point
        // and its detection are still free and it lies within 12% of the larger screen side (230.4
        // px for width 1920). Result order follows distance, not controlPoints order.
        candidates.Sort((left, right) => left.Distance.CompareTo(right.Distance));
        var usedControlIndexes = new HashSet<int>();
        var usedDetectedIndexes = new HashSet<int>();
        double maximumPairDistance = Math.Max(screenWidth, screenHeight) * 0.12;
        foreach (var candidate in candidates)
        {
            if (candidate.Distance > maximumPairDistance
                || usedControlIndexes.Contains(candidate.ControlIndex)
                || usedDetectedIndexes.Contains(candidate.DetectedIndex))
            {
                continue;
            }

            usedControlIndexes.Add(candidate.ControlIndex);
            usedDetectedIndexes.Add(candidate.DetectedIndex);
            ImageGenerator.CalibrationControlPoint controlPoint =
                controlPoints[candidate.ControlIndex];
            Point expectedWorldPoint = expectedWorldPoints[candidate.ControlIndex];
            Point actualWorldPoint = lastPerspectiveControlDetectedWorldPoints[candidate.DetectedIndex];
            // The error is recomputed from the chosen detection so the stored match carries its
            // own signed components and length.
            Point actualScreenPoint = transformPointToScreenSpace(actualWorldPoint);
            double errorX = actualScreenPoint.x - controlPoint.Position.x;
            double errorY = actualScreenPoint.y - controlPoint.Position.y;
            result.Add(new PerspectiveControlMatch
            {
                Label = controlPoint.Label,
                ScreenPoint = controlPoint.Position,
                ExpectedWorldPoint = expectedWorldPoint,
                ActualWorldPoint = actualWorldPoint,
                ScreenErrorX = errorX,
                ScreenErrorY = errorY,
                ScreenErrorLength = Math.Sqrt(errorX * errorX + errorY * errorY)
            });
        }

        UnityEngine.Debug.Log(
            string.Format(
                "Perspective output control global detection: components={0} matches={1}/{2} threshold={3:0.0}",
                lastPerspectiveControlDetectedWorldPoints.Count,
                result.Count,
                controlPoints.Count,
                threshold));

        // The contours and native buffers are released before returning; only the result list and
        // the two debug lists survive the call.
        foreach (var contour in contours)
        {
            contour.release();
        }
        frameDifference.release();
        frameDifferenceGray.release();
        projectionSearchMask.release();
        meanFlash.release();
        stdFlash.release();
        mask.release();
        openCloseKernel.release();
        hierarchy.release();

        return result;
    }

    /// <summary>
    /// Combines repeated detections by label. A label is kept only if it appears in a strict
    /// majority of the measurement sets, and its world position becomes the per-axis median.
    /// Results follow controlPoints order, and labels not among the control points are ignored.
    /// </summary>
    List<PerspectiveControlMatch> AggregatePerspectiveControlMatches(
        List<List<PerspectiveControlMatch>> measurements,
        List<ImageGenerator.CalibrationControlPoint> controlPoints)
    {
        Dictionary<string, List<PerspectiveControlMatch>> measurementsByLabel =
            new Dictionary<string, List<PerspectiveControlMatch>>();
        foreach (var measurementSet in measurements)
        {
            foreach (var measurement in measurementSet)
            {
                List<PerspectiveControlMatch> labelMeasurements;
                if (!measurementsByLabel.TryGetValue(measurement.Label, out labelMeasurements))
                {
                    labelMeasurements = new List<PerspectiveControlMatch>();
                    measurementsByLabel.Add(measurement.Label, labelMeasurements);
                }
                labelMeasurements.Add(measurement);
            }
        }

        // Strict majority: 3 sets need 2 samples, 4 sets need 3, and an empty measurement list
        // still needs 1, so it yields no matches.
        int minimumSamples = Math.Max(1, (measurements.Count / 2) + 1);
        List<PerspectiveControlMatch> result = new List<PerspectiveControlMatch>();
        // The debug lists are rebuilt from the medians, replacing whatever the last single-frame
        // detection left there.
        lastPerspectiveControlDetectedWorldPoints.Clear();
        lastPerspectiveControlExpectedWorldPoints.Clear();
        foreach (var controlPoint in controlPoints)
        {
            List<PerspectiveControlMatch> samples;
            if (!measurementsByLabel.TryGetValue(controlPoint.Label, out samples)
                || samples.Count < minimumSamples)
            {
                continue;
            }

            List<double> xValues = new List<double>();
            List<double> yValues = new List<double>();
            foreach (var sample in samples)
            {
                xValues.Add(sample.ActualWorldPoint.x);
                yValues.Add(sample.ActualWorldPoint.y);
            }

            // x and y take their medians independently, so the combined point need not match any
            // single sample.
            Point medianWorldPoint = new Point(Median(xValues), Median(yValues));
            Point expectedWorldPoint =
                transformPointsToWorldSpace(new List<Point> { controlPoint.Position })[0];
            // The screen error is recomputed from the median point, not averaged from the
            // per-sample errors.
            Point medianScreenPoint = transformPointToScreenSpace(medianWorldPoint);
            double errorX = medianScreenPoint.x - controlPoint.Position.x;
            double errorY = medianScreenPoint.y - controlPoint.Position.y;
            result.Add(new PerspectiveControlMatch
            {
                Label = controlPoint.Label,
                ScreenPoint = controlPoint.Position,
                ExpectedWorldPoint = expectedWorldPoint,
                ActualWorldPoint = medianWorldPoint,
                ScreenErrorX = errorX,
                ScreenErrorY = errorY,
                ScreenErrorLength = Math.Sqrt(errorX * errorX + errorY * errorY)
            });
            lastPerspectiveControlDetectedWorldPoints.Add(medianWorldPoint);
            lastPerspectiveControlExpectedWorldPoints.Add(expectedWorldPoint);
        }

        UnityEngine.Debug.Log(
            string.Format(
                "Perspective black target median: measurements={0} stableMatches={1}/{2} minimumSamples={3}",
                measurements.Count,
                result.Count,
                controlPoints.Count,
                minimumSamples));
        return result;
    }
}
