/*
 * Renders and saves calibration diagnostics for SmartCamera. It draws coloured markers on OpenCV
 * Mats for perspective corners, control points and expected versus detected reference shapes, and
 * it builds lists of on-image text annotations, mostly German, that summarise a camera-parameter
 * candidate and its quality metrics. SaveFinalCalibrationDebugImages warps the current frame with
 * PerspectiveTransform and reruns reference-shape detection on it, then saves a screen-space
 * "rectified" image and a camera-space "trapezoid" image through SaveImageWithAnnotations.
 * SaveCalibrationAbsDiffDebugImage pairs a difference image with the text from
 * BuildCalibrationDebugAnnotationsV2. Small helpers translate stage labels and reject reasons,
 * score intrinsic candidates, and compare or exclude exposure/gain/brightness triples.
 */
using System;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;

public partial class SmartCamera : Singleton<SmartCamera> {
    /// <summary>
    /// Draws into debugImage in place and logs one legend line per call. Magenta and green crosses
    /// mark perspective corners before and after the used correction. For each target match it
    /// draws a red plus at the detected point and, when present, a blue plus at the same index of
    /// outputScreenPoints. Output matches get cyan pluses. When annotations is null, the text
    /// labels are skipped through the null-conditional calls, but every marker is still drawn.
    /// </summary>
    private void DrawPerspectiveControlDebug(
        Mat debugImage,
        List<PerspectiveControlMatch> targetMatches,
        List<Vector2> outputScreenPoints,
        List<PerspectiveOutputMatch> outputMatches,
        int iteration,
        double inputMeanError,
        double inputMaxError,
        double outputMeanError,
        double outputMaxError,
        Mat initialPerspectiveTransform,
        PerspectiveOutputCorrectionModel usedOutputCorrection,
        Mat debugCameraToScreenTransform,
        List<DebugTextAnnotation> annotations
    ) {
        // Diagnostic-only markers: magenta corners describe what the Initial
        // output mapping places in camera space.
        foreach (Point cornerInCameraSpace in GetPerspectiveCornerWorldPoints(initialPerspectiveTransform)) {
            // Camera-space corners are mapped through debugCameraToScreenTransform so the magenta
            // crosses land in the debug image's pixel grid.
            Point cornerInScreenSpace = TransformDebugPointToScreen(cornerInCameraSpace, debugCameraToScreenTransform);
            Imgproc.drawMarker(
                debugImage,
                cornerInScreenSpace,
                new Scalar(255, 0, 255), Imgproc.MARKER_CROSS, 28, 1
            );
        }

        // This second pass over the same corners applies usedOutputCorrection on top of the
        // initial transform. The green crosses are drawn at the coordinates
        // TransformCameraPointToOutput returns. They are smaller (24) and thicker (2) than the
        // magenta ones (28, width 1), so both stay visible where they overlap.
        foreach (Point cornerInCameraSpace in GetPerspectiveCornerWorldPoints(initialPerspectiveTransform)) {
            Point cornerInCameraSpaceUsed = TransformCameraPointToOutput(
                cornerInCameraSpace, initialPerspectiveTransform, usedOutputCorrection);
            Imgproc.drawMarker(
                debugImage,
                cornerInCameraSpaceUsed,
                new Scalar(0, 255, 0), Imgproc.MARKER_CROSS, 24, 2
            );
        }

        // targetMatches drives the loop, and outputScreenPoints is read at the same index i, so
        // the two lists are expected to be in the same order.
        for (int i = 0; i < targetMatches.Count; i++) {
            PerspectiveControlMatch targetMatch = targetMatches[i];

            // The red 5x5 plus is the detected black cross centre in the
            // captured camera frame.
            Point actualScreenPoint = TransformDebugPointToScreen(targetMatch.ActualWorldPoint, debugCameraToScreenTransform);
            DrawFivePixelPlus(debugImage, actualScreenPoint, new Scalar(0, 0, 255));

            // The blue 5x5 plus is the calculated Unity ring position.
            if (i < outputScreenPoints.Count) {
                Point outputScreenPoint = new Point(outputScreenPoints[i].x, outputScreenPoints[i].y);
                DrawFivePixelPlus(debugImage, outputScreenPoint, new Scalar(255, 0, 0));
            }

            // transformPoints works on lists, so the single detected point is wrapped in a
            // one-element list and element [0] is read back.
            List<Point> initialCorners = new List<Point>();
            initialCorners.Add(targetMatch.ActualWorldPoint);
            Point initialCornerOutput = transformPoints(initialCorners, initialPerspectiveTransform)[0];
            Point initialCornerCandidateOutput =
                TransformCameraPointToOutput(targetMatch.ActualWorldPoint, initialPerspectiveTransform, usedOutputCorrection);

            // Shows how far the correction moves this point. For example, an initial output of
            // (100.0, 50.0) and a corrected output of (102.5, 49.0) print as
            // "Initial->Used=(2.5,-1.0)". The label sits 8 px right of and 14 px above the red
            // plus.
            annotations?.Add(DebugText(
                string.Format("{0} Initial->Used=({1:0.0},{2:0.0})",
                    targetMatch.Label,
                    initialCornerCandidateOutput.x - initialCornerOutput.x,
                    initialCornerCandidateOutput.y - initialCornerOutput.y),
                actualScreenPoint.x + 8.0, actualScreenPoint.y - 14.0,
                0.42, false, new Scalar(255, 0, 0), 1));
        }

        // Cyan (BGR 255,255,0) pluses mark the detected output positions. The text 18 px below
        // carries the match's camera error pair and prediction error pair.
        foreach (PerspectiveOutputMatch outputMatch in outputMatches) {
            Point outputScreenPoint = TransformDebugPointToScreen(outputMatch.OutputWorldPoint, debugCameraToScreenTransform);
            DrawFivePixelPlus(debugImage, outputScreenPoint, new Scalar(255, 255, 0));
            annotations?.Add(DebugText(
                string.Format("{0} Rot-Tuerkis=({1:0.0},{2:0.0}) Blau-Tuerkis=({3:0.0},{4:0.0})",
                    outputMatch.Label,
                    outputMatch.CameraErrorX, outputMatch.CameraErrorY,
                    outputMatch.PredictionErrorX, outputMatch.PredictionErrorY),
                outputScreenPoint.x + 8.0, outputScreenPoint.y + 18.0,
                0.45, false, new Scalar(255, 255, 0), 1));
        }

        // The colour legend and the four error statistics go to the Unity log, keyed by iteration,
        // so a saved image can be matched to its numbers.
        Debug.Log(string.Format(
            "Perspective input/output debug image {0}: red=detected black cross, blue=requested Unity ring position, " +
            "cyan=detected blue ring centre, magenta=Initial corners, green=Used corners, " +
            "inputMean={1:0.00}px inputMax={2:0.00}px outputMean={3:0.00}px outputMax={4:0.00}px",
            iteration, inputMeanError, inputMaxError, outputMeanError, outputMaxError));
    }

    /// <summary>
    /// Does nothing unless WriteDebugImages is set and a non-empty PerspectiveTransform exists. The
    /// frame is treated as BGR (COLOR_BGR2GRAY) and is never modified; all drawing goes to new Mats
    /// or a clone. Detection runs once, and its results feed both saved images.
    /// </summary>
    private void SaveFinalCalibrationDebugImages(Mat frame) {
        if (!WriteDebugImages || PerspectiveTransform == null || PerspectiveTransform.empty()) {
            return;
        }

        Mat grayFrame = new Mat();
        Imgproc.cvtColor(frame, grayFrame, Imgproc.COLOR_BGR2GRAY);

        // warpPerspective produces a screenWidth x screenHeight image. Pixels in rectifiedGray are
        // therefore in screen coordinates, the same space as the ImageGenerator control points and
        // ExpectedScreenPoint.
        Mat rectifiedGray = new Mat();
        Imgproc.warpPerspective(
            grayFrame, rectifiedGray,
            PerspectiveTransform,
            new Size(screenWidth, screenHeight)
        );

        // A three-channel copy of the rectified image is needed so coloured markers can be drawn
        // over the gray content.
        Mat rectifiedColour = new Mat();
        Imgproc.cvtColor(rectifiedGray, rectifiedColour, Imgproc.COLOR_GRAY2RGB);

        List<ReferenceShapeDetection> finalDetections;
        double finalAreaScore;
        double finalBlackScore;
        double finalShapeScore;
        double finalAuxiliaryScoreA;
        double finalAuxiliaryScoreB;
        double finalAuxiliaryScoreC;
        // Detection reads rectifiedGray and is also handed rectifiedColour. The area, black and
        // shape scores it fills are printed in the header lines of both images.
        finalDetections = DetectCalibrationReferenceShapes(
            rectifiedGray, rectifiedColour,
            out finalAreaScore, out finalBlackScore, out finalShapeScore,
            out finalAuxiliaryScoreA, out finalAuxiliaryScoreB, out finalAuxiliaryScoreC);

        // When no parameters have been selected, a fixed placeholder is shown instead of the
        // winner and reason.
        string winnerText = hasSelectedCalibrationParameters
            ? string.Format("{0} winner={1}", selectedCalibrationParameters, selectedCalibrationReason)
            : "camera parameters unavailable";

        List<DebugTextAnnotation> controlAnnotations = new List<DebugTextAnnotation>();
        // refs=found/total counts detections with Found set against all returned detections. For
        // example, four found out of five prints "refs=4/5".
        controlAnnotations.Add(DebugText(
            string.Format("final single-frame rectified refs={0}/{1} areaScore={2:0.0} blackScore={3:0.0} shapeScore={4:0.0}",
                finalDetections.FindAll(delegate(ReferenceShapeDetection d) { return d.Found; }).Count,
                finalDetections.Count,
                finalAreaScore, finalBlackScore, finalShapeScore),
            20.0, 72.0, 0.80, true, null, 2));
        controlAnnotations.Add(DebugText(winnerText, 20.0, 104.0, 0.80, true, null, 2));
        controlAnnotations.Add(DebugText(
            "winner was selected by change-diff calibration; this line is only a final still-frame check",
            20.0, 136.0, 0.58, true, new Scalar(0, 255, 255), 1));

        // The rectified image is already in screen space, so control points are drawn at their raw
        // Position without any transform.
        foreach (ImageGenerator.CalibrationControlPoint controlPoint in ImageGenerator.GetPerspectiveOutputControlPoints(screenWidth, screenHeight)) {
            Imgproc.drawMarker(rectifiedColour, controlPoint.Position, new Scalar(255, 255, 0),
                Imgproc.MARKER_CROSS, 20, 1);
            controlAnnotations.Add(DebugText(
                controlPoint.Label,
                controlPoint.Position.x + 6.0, controlPoint.Position.y + 18.0,
                0.42, false, new Scalar(255, 255, 0), 1));
        }

        SaveImageWithAnnotations("calibration_09_final_rectified", false, rectifiedColour, controlAnnotations, true);

        // The trapezoid view is drawn on a clone of the raw camera frame. Screen-space positions
        // are mapped back into camera space with transformPointsToWorldSpace before drawing, so
        // the green crosses outline where the screen's marker positions fall in the camera image.
        Mat finalTrapezoid = frame.clone();
        List<Point> outputMarkerPositions = getMarkerPositionsScreenSpace(screenWidth, screenHeight).toList();
        foreach (Point finalWorldMarkerPosition in transformPointsToWorldSpace(outputMarkerPositions)) {
            Imgproc.drawMarker(
                finalTrapezoid,
                finalWorldMarkerPosition,
                new Scalar(0, 255, 0), Imgproc.MARKER_CROSS, 24, 2
            );
        }

        // A new list is started so labels placed at screen coordinates for the rectified image are
        // not reused on the camera-space image. The header lines are repeated with the word
        // "trapezoid".
        controlAnnotations = new List<DebugTextAnnotation>();
        controlAnnotations.Add(DebugText(
            string.Format("final single-frame trapezoid refs={0}/{1} areaScore={2:0.0} blackScore={3:0.0} shapeScore={4:0.0}",
                finalDetections.FindAll(delegate(ReferenceShapeDetection d) { return d.Found; }).Count,
                finalDetections.Count,
                finalAreaScore, finalBlackScore, finalShapeScore),
            20.0, 72.0, 0.80, true, null, 2));
        controlAnnotations.Add(DebugText(winnerText, 20.0, 104.0, 0.80, true, null, 2));
        controlAnnotations.Add(DebugText(
            "winner was selected by change-diff calibration; this line is only a final still-frame check",
            20.0, 136.0, 0.58, true, new Scalar(0, 255, 255), 1));
        controlAnnotations.Add(DebugText(
            "green=final corners, cyan=output controls, blue=expected references, red=detected references",
            20.0, 168.0, 0.58, true, new Scalar(0, 255, 255), 1));
        // Each control point is wrapped in a one-element list for transformPointsToWorldSpace,
        // then drawn in cyan at its camera-space position.
        foreach (ImageGenerator.CalibrationControlPoint controlPoint in ImageGenerator.GetPerspectiveOutputControlPoints(screenWidth, screenHeight)) {
            List<Point> outputPointInWorldSpacePoints = new List<Point>();
            outputPointInWorldSpacePoints.Add(controlPoint.Position);
            Point outputPointInWorldSpace =
                transformPointsToWorldSpace(outputPointInWorldSpacePoints)[0];
            Imgproc.drawMarker(
                finalTrapezoid,
                outputPointInWorldSpace,
                new Scalar(255, 255, 0), Imgproc.MARKER_CROSS, 18, 1
            );
        }
        // Every detection gets a blue cross at its expected centre mapped into camera space. Found
        // detections also get a red cross at the actual centre, a red line from expected to actual
        // that shows the residual, and a label with the area and black scores.
        foreach (ReferenceShapeDetection shape in finalDetections) {
            List<Point> expectedShapeCentreInCameraSpacePoints = new List<Point>();
            expectedShapeCentreInCameraSpacePoints.Add(shape.ExpectedScreenPoint);
            Point expectedShapeCentreInCameraSpace =
                transformPointsToWorldSpace(expectedShapeCentreInCameraSpacePoints)[0];
            Imgproc.drawMarker(
                finalTrapezoid,
                expectedShapeCentreInCameraSpace,
                new Scalar(255, 0, 0), Imgproc.MARKER_CROSS, 16, 1
            );
            if (shape.Found) {
                List<Point> actualShapeCentrePoints = new List<Point>();
                actualShapeCentrePoints.Add(shape.ActualScreenPoint);
                Point actualShapeCentreInCameraSpace =
                    transformPointsToWorldSpace(actualShapeCentrePoints)[0];
                Imgproc.drawMarker(
                    finalTrapezoid,
                    actualShapeCentreInCameraSpace,
                    new Scalar(0, 0, 255), Imgproc.MARKER_CROSS, 18, 1
                );
                Imgproc.line(finalTrapezoid, expectedShapeCentreInCameraSpace, actualShapeCentreInCameraSpace,
                    new Scalar(0, 0, 255), 1);
                controlAnnotations.Add(DebugText(
                    string.Format("{0} a={1:0} b={2:0}",
                        shape.Label, shape.AreaScore, shape.BlackScore),
                    actualShapeCentreInCameraSpace.x + 6.0, actualShapeCentreInCameraSpace.y - 6.0,
                    0.38, false, new Scalar(255, 255, 0), 1));
            }
        }
        SaveImageWithAnnotations("calibration_10_final_trapezoid", false, finalTrapezoid, controlAnnotations, true);

        // Releases the native memory of the four Mats created in this method. frame belongs to the
        // caller and is left alone.
        grayFrame.release();
        rectifiedGray.release();
        rectifiedColour.release();
        finalTrapezoid.release();
    }

    /// <summary>
    /// Clears each ArUco marker quad in mask to 0, in place. The quad is first enlarged by 12%
    /// about its centroid so pixels just outside the detected edge are cleared too. Marker entries
    /// that yield fewer than four corner points are skipped.
    /// </summary>
    private void RemoveMarkerAreasFromMask(Mat mask, List<Mat> arucoCorners) {
        foreach (Mat cornerMat in arucoCorners) {
            List<Point> corners = GetMarkerCornerPoints(cornerMat);
            if (corners.Count < 4) {
                continue;
            }

            // The centre is the mean of the corner points, found by summing them and dividing by
            // the count.
            Point centre = new Point();
            foreach (Point corner in corners) {
                centre += corner;
            }

            centre /= corners.Count;
            // Each corner is pushed away from the centre by a factor of 1.12 and rounded to whole
            // pixels. For example, centre (100, 100) and corner (150, 100) give (156, 100).
            List<Point> expandedCorners = new List<Point>();
            foreach (Point corner in corners) {
                expandedCorners.Add(new Point(
                    Math.Round(centre.x + (corner.x - centre.x) * 1.12),
                    Math.Round(centre.y + (corner.y - centre.y) * 1.12)
                ));
            }

            MatOfPoint expandedCornersMat = new MatOfPoint();
            expandedCornersMat.fromList(expandedCorners);
            List<MatOfPoint> polygons = new List<MatOfPoint>();
            polygons.Add(expandedCornersMat);
            // fillPoly writes 0 inside the enlarged polygon, overwriting whatever the mask held
            // there.
            Imgproc.fillPoly(mask, polygons, new Scalar(0));
        }
    }

    /// <summary>
    /// The returned score is taken entirely from projectileMetrics.CandidateScore. markerCount,
    /// parameters and metrics do not change the result.
    /// </summary>
    private double ScoreProjectedMarkerCandidate(
        int markerCount,
        CalibrationCameraParameters parameters,
        ImageQualityMetrics metrics,
        ProjectileVisibilityMetrics projectileMetrics
    ) {
        bool hardReject = projectileMetrics.IsHardRejected;
        return projectileMetrics.CandidateScore;
    }

    /// <summary>
    /// Packs the inputs into a temporary ProjectedMarkerCandidateResult so that
    /// HasHarmfulCalibrationDefect and the hard and soft rank helpers can evaluate them as a
    /// candidate. Returns the header text lines at fixed positions (y from 72 to 392 in 32 px
    /// steps), an optional selection reason at y 424, and one small label per reference detection
    /// placed at its actual screen point.
    /// </summary>
    private List<DebugTextAnnotation> BuildCalibrationDebugAnnotations(
        CalibrationCameraParameters parameters,
        string scoreLabel,
        double score,
        int markerCount,
        ProjectileVisibilityMetrics projectileMetrics,
        string selectionNote = null
    ) {
        ProjectedMarkerCandidateResult pseudoResult = new ProjectedMarkerCandidateResult();
        pseudoResult.Parameters = parameters;
        pseudoResult.MarkerCount = markerCount;
        pseudoResult.ProjectileMetrics = projectileMetrics;
        pseudoResult.Score = score;
        pseudoResult.SearchStage = scoreLabel;
        int harmfulFlag = HasHarmfulCalibrationDefect(pseudoResult) ? 1 : 0;
        string issueGerman = GermanCalibrationIssue(projectileMetrics);
        string stageLabel = CalibrationStageLabelAscii(scoreLabel);
        // Expresses the weakest background as a percentage of the mean. Math.Max keeps the divisor
        // at least 1: weakest 30 and mean 60 give 50.0%, and a mean of 0 gives 3000.0%.
        double weakestBackgroundPercent = projectileMetrics.WeakestBackgroundMean
            * 100.0 / Math.Max(1.0, projectileMetrics.BackgroundMean);

        List<DebugTextAnnotation> annotations = new List<DebugTextAnnotation> {
            DebugText(
                CameraParameterDisplay(parameters.Exposure, parameters.Gain, parameters.Brightness) + "  Phase=" + stageLabel,
                20.0, 72.0, 0.62, true, null, 2),
            DebugText(
                string.Format("[1] Makel={0} ({1})    [2] Erkannte Kreuze={2}/5",
                    harmfulFlag, issueGerman, projectileMetrics.ReferenceShapeCount),
                20.0, 104.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[3] Schwächstes Differenzsignal={0:0.0}    [4] Erkannte Änderungsfläche={1:0.0}",
                    projectileMetrics.ReferenceShapeWeakestDiffScore,
                    projectileMetrics.ReferenceShapeAreaScore),
                20.0, 136.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[5] Schwächstes Kreuz={0:0.0}%    [6] Gesamterkennung={1:0.0}%",
                    projectileMetrics.WeakestZoneRecallPercent,
                    projectileMetrics.PrimaryRecallPercent),
                20.0, 168.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[7] Harter Fehlergrad={0}    [8] Weicher Fehlergrad={1}",
                    ProjectedMarkerHardIssueRank(pseudoResult),
                    ProjectedMarkerSoftIssueRank(pseudoResult)),
                20.0, 200.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[9] Fremdänderung={0:0.00}%    [10] Hintergrundartefakte={1}",
                    projectileMetrics.FalseChangePercent,
                    projectileMetrics.BackgroundArtifactCount),
                20.0, 232.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[11] Wiederkehrende Hintergrundänderung={0:0.000}%    [12] Rauschen={1:0.00}%",
                    projectileMetrics.BackgroundRepeatedChangePercent,
                    projectileMetrics.ChangeNoisePercent),
                20.0, 264.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[13] Gesamtdifferenz={0:0.0}    [14] Überblendete Fläche={1:0.00}%",
                    projectileMetrics.ReferenceShapeDiffScore,
                    projectileMetrics.ClippedRoiPercent),
                20.0, 296.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[15] Streifenwert={0:0.00}    [16] Hintergrundspanne={1:0.00}",
                    projectileMetrics.ProfileStripeScore,
                    projectileMetrics.BackgroundRange),
                20.0, 328.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[17] Schwächster Hintergrund={0:0.00} ({1:0.0}%)    [18] Schwarz abgeschnitten={2:0.00}%",
                    projectileMetrics.WeakestBackgroundMean,
                    weakestBackgroundPercent,
                    projectileMetrics.BlackClippedPercent),
                20.0, 360.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[19] Schwarzbewertung={0:0.0}    [20] Gesamtscore={1:0.0}    [Info] ArUco-Marker={2}",
                    projectileMetrics.ReferenceShapeBlackScore,
                    score,
                    markerCount),
                20.0, 392.0, 0.58, true, null, 2)
        };

        // The selection reason line appears only when a note is passed. Its text comes from
        // GermanCalibrationSelectionReason, not from the raw note.
        if (!string.IsNullOrEmpty(selectionNote)) {
            annotations.Add(DebugText("Auswahlgrund: " + GermanCalibrationSelectionReason(projectileMetrics, selectionNote),
                20.0, 424.0, 0.54, true, null, 2));
        }
        // Found detections are labelled in yellow (BGR 0,255,255) and unfound ones in orange (BGR
        // 0,128,255), each next to its ActualScreenPoint.
        if (projectileMetrics.ReferenceShapeDetections != null) {
            foreach (ReferenceShapeDetection shape in projectileMetrics.ReferenceShapeDetections) {
                annotations.Add(DebugText(
                    string.Format("{0} Fläche={1:0} Schwarz={2:0} Differenz={3:0.0}",
                        shape.Label, shape.AreaScore, shape.BlackScore, shape.DiffScore),
                    shape.ActualScreenPoint.x + 6.0, shape.ActualScreenPoint.y - 6.0,
                    0.36, false,
                    shape.Found ? new Scalar(0, 255, 255) : new Scalar(0, 128, 255), 1));
            }
        }
        return annotations;
    }

    /// <summary>
    /// Builds the text that SaveCalibrationAbsDiffDebugImage puts on the difference image. Compared
    /// with BuildCalibrationDebugAnnotations, the parameters get their own yellow line, sized for
    /// the camera resolution. For candidates without a harmful defect, the issue text reports soft
    /// hints. The selection note is printed verbatim, an extra legend line appears when contours
    /// were locally rejected, and only found detections get labels.
    /// </summary>
    private List<DebugTextAnnotation> BuildCalibrationDebugAnnotationsV2(
        CalibrationCameraParameters parameters,
        string scoreLabel,
        double score,
        int markerCount,
        ProjectileVisibilityMetrics projectileMetrics,
        string selectionNote = ""
    ) {
        ProjectedMarkerCandidateResult dbgResult = new ProjectedMarkerCandidateResult();
        dbgResult.Parameters = parameters;
        dbgResult.MarkerCount = markerCount;
        dbgResult.ProjectileMetrics = projectileMetrics;
        dbgResult.Score = score;
        dbgResult.SearchStage = scoreLabel;
        int harmfulFlag = HasHarmfulCalibrationDefect(dbgResult) ? 1 : 0;
        // With no harmful defect, only the first matching hint is shown, in this order: stripe
        // demotion, then soft weak background, then unstable pattern, otherwise plain "kein".
        string issueGerman = harmfulFlag >= 1
            ? GermanCalibrationIssue(projectileMetrics)
            : (projectileMetrics.IsStripeDemoted ? "kein, Streifen-Hinweis"
                : (projectileMetrics.IsBackgroundWeakSoft ? "kein, Hintergrund-Hinweis"
                    : (projectileMetrics.IsPatternUnstable ? "kein, Aufnahme-Hinweis" : "kein")));
        string stageLabel = CalibrationStageLabelAscii(scoreLabel);
        double weakestBackgroundPercent = projectileMetrics.WeakestBackgroundMean
            * 100.0 / Math.Max(1.0, projectileMetrics.BackgroundMean);
        // On 4K camera images the parameter line is drawn at scale 1.25 instead of 0.9.
        double parameterFontScale = is4KCamera ? 1.25 : 0.9;

        List<DebugTextAnnotation> annotations = new List<DebugTextAnnotation> {
            DebugText(
                string.Format("Exposure={0}  |  Gain={1}  |  Brightness={2}",
                    parameters.Exposure, parameters.Gain, parameters.Brightness),
                20.0, 78.0, parameterFontScale, true, new Scalar(0, 255, 255), 2),
            DebugText(
                "Phase=" + stageLabel,
                20.0, 116.0, 0.62, true, null, 2),
            DebugText(
                string.Format("[1] Makel={0} ({1})    [2] Erkannte Kreuze={2}/5",
                    harmfulFlag, issueGerman, projectileMetrics.ReferenceShapeCount),
                20.0, 148.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[3] A-Gesamt roh={0:0.0}    [4] A-Gesamt plausibel={1:0.0}/500    Uebermass max={2:0.0}%",
                    projectileMetrics.ReferenceShapeAreaScore,
                    projectileMetrics.ReferenceShapePlausibleAreaScore,
                    projectileMetrics.ReferenceShapeWorstExcessAreaPercent),
                20.0, 180.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[5] Gleichmaessigkeit={0:0.0}%    [6] Gewichtete Flaechenqualitaet={1:0.0}/500",
                    projectileMetrics.ReferenceShapeUniformityScore,
                    projectileMetrics.ReferenceShapeScore),
                20.0, 212.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[7] Hintergrundmittel={0:0.00}    [8] Schwaechster Hintergrund={1:0.00} ({2:0.0}%)",
                    projectileMetrics.BackgroundMean,
                    projectileMetrics.WeakestBackgroundMean,
                    weakestBackgroundPercent),
                20.0, 244.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[9] Ueberblendete Flaeche={0:0.00}%    [10] Schwarz abgeschnitten={1:0.00}%",
                    projectileMetrics.ClippedRoiPercent,
                    projectileMetrics.BlackClippedPercent),
                20.0, 276.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[11] Echte Streifenstufe={0} Diagnosewert={1:0.00} Signal/Referenz={2:0.00}    [12] Hintergrundspanne={3:0.00}",
                    projectileMetrics.TrueStripeLevel,
                    projectileMetrics.ProfileStripeScore,
                    projectileMetrics.StripeSignalToReferenceRatio,
                    projectileMetrics.BackgroundRange),
                20.0, 308.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[13] Fremdaenderung={0:0.00}%    [14] Rauschen={1:0.00}%",
                    projectileMetrics.FalseChangePercent,
                    projectileMetrics.ChangeNoisePercent),
                20.0, 340.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[15] Detektoren fest={0}/5 dynamisch={1}/5 bestaetigt={2}/5",
                    projectileMetrics.ReferenceShapeFixedDetectorCount,
                    projectileMetrics.ReferenceShapeDynamicDetectorCount,
                    projectileMetrics.ReferenceShapeConfirmedDetectorCount),
                20.0, 372.0, 0.58, true, null, 2),
            DebugText(
                string.Format("[16] Canny fest={0}/{1} dynamisch={2}/{3} N={4:0.0}    Qualitaet={5:0.00}/100 ArUco={6}",
                    CannyThresholdA, CannyThresholdB,
                    projectileMetrics.DynamicCannyLowThreshold,
                    projectileMetrics.DynamicCannyHighThreshold,
                    projectileMetrics.DynamicCannyNoiseGradient,
                    CalibrationCandidateQuality(projectileMetrics),
                    markerCount),
                20.0, 404.0, 0.58, true, null, 2)
        };

        // Unlike the first builder, the note is appended as given, without translation.
        if (!string.IsNullOrEmpty(selectionNote)) {
            annotations.Add(DebugText("Auswahlgrund: " + selectionNote,
                20.0, 436.0, 0.54, true, null, 2));
        }
        // The legend for locally rejected contours moves down one row, to y 468, when the
        // selection note already occupies y 436.
        if (projectileMetrics.ReferenceShapeLocalRejectCount > 0) {
            annotations.Add(DebugText("Orange=lokal verworfene Kreuzkontur; genauer Grund steht im Log",
                20.0, string.IsNullOrEmpty(selectionNote) ? 436.0 : 468.0, 0.52,
                true, null, 2));
        }
        if (projectileMetrics.ReferenceShapeDetections != null) {
            foreach (ReferenceShapeDetection shape in projectileMetrics.ReferenceShapeDetections) {
                // Unfound detections get no label here. Each found one shows its area and black
                // scores, its fixed, dynamic and confirmed flags as 1 or 0, and its selected
                // detector.
                if (!shape.Found) continue;
                annotations.Add(DebugText(
                    string.Format("{0} A={1:0.0}% B={2:0.0}% ", shape.Label, shape.AreaScore, shape.BlackScore) +
                    string.Format("F={0} D={1} ", shape.FixedFound ? 1 : 0, shape.DynamicFound ? 1 : 0) +
                    string.Format("C={0} {1}", shape.Confirmed ? 1 : 0, shape.SelectedDetector),
                    shape.ActualScreenPoint.x + 6.0, shape.ActualScreenPoint.y - 6.0,
                    0.36, false, new Scalar(0, 255, 255), 1));
            }
        }
        return annotations;
    }

    /// <summary>
    /// Returns without writing when debug output is off or the image is null or empty. The image is
    /// converted with GRAY2RGB, so absDiffImage must be single-channel. The colour copy is saved
    /// under baseName plus "_AbsDiff" and then released; the input Mat stays with the caller.
    /// </summary>
    private void SaveCalibrationAbsDiffDebugImage(
        string baseName,
        Mat absDiffImage,
        CalibrationCameraParameters parameters,
        string scoreLabel,
        double score,
        int markerCount,
        ProjectileVisibilityMetrics projectileMetrics,
        string selectionNote = ""
    ) {
        if (!WriteDebugImages || absDiffImage == null || absDiffImage.empty()) {
            return;
        }

        Mat colourAbsDiff = new Mat();
        Imgproc.cvtColor(absDiffImage, colourAbsDiff, Imgproc.COLOR_GRAY2RGB);
        SaveImageWithAnnotations(
            baseName + "_AbsDiff", false, colourAbsDiff,
            BuildCalibrationDebugAnnotationsV2(parameters, scoreLabel, score, markerCount, projectileMetrics, selectionNote),
            true);
        colourAbsDiff.release();
    }

    /// <summary>
    /// Maps a stage label to an ASCII German phrase using case-insensitive substring checks, where
    /// the first match wins. For example, "gain step exposure=..." matches "exposure" before "gain"
    /// and gives "Belichtungssuche". A label containing "rank=" keeps the whole original text after
    /// "Validierung ". Unmatched labels are returned unchanged, and null or empty ones become
    /// "Pruefung".
    /// </summary>
    private static string CalibrationStageLabelAscii(string stage) {
        if (string.IsNullOrEmpty(stage)) {
            return "Pruefung";
        }

        string lower = stage.ToLowerInvariant();
        if (lower.Contains("rank=")) {
            return "Validierung " + stage;
        }
        if (lower.Contains("plan b")) {
            return "Plan B";
        }
        if (lower.Contains("exposure")) {
            return "Belichtungssuche";
        }
        if (lower.Contains("gain")) {
            return "Verstaerkungssuche";
        }
        if (lower.Contains("brightness")) {
            return "Helligkeitssuche";
        }
        if (lower.Contains("selected")) {
            return "Ausgewaehlt";
        }
        return stage;
    }

    /// <summary>
    /// Uses the same order of checks as CalibrationStageLabelAscii but with umlauts. For "rank=",
    /// it keeps only the text after the first '=' in the label, so "rank=3" becomes "Validierung,
    /// Tabellenrang 3".
    /// </summary>
    private static string GermanCalibrationStage(string stage) {
        if (string.IsNullOrEmpty(stage)) {
            return "Prüfung";
        }

        string lower = stage.ToLowerInvariant();
        if (lower.Contains("rank=")) {
            return "Validierung, Tabellenrang " + stage.Substring(stage.IndexOf('=') + 1);
        }
        if (lower.Contains("plan b")) {
            return "Plan B";
        }
        if (lower.Contains("exposure")) {
            return "Belichtungssuche";
        }
        if (lower.Contains("gain")) {
            return "Verstärkungssuche";
        }
        if (lower.Contains("brightness")) {
            return "Helligkeitssuche";
        }
        if (lower.Contains("selected")) {
            return "Ausgewählt";
        }
        return stage;
    }

    /// <summary>
    /// A non-empty HardRejectReason takes precedence. Known reason codes are translated, and
    /// unknown codes are returned as they are. Without a hard reason, a weak background is reported
    /// before stripe demotion, and "OK" is returned otherwise. GermanCalibrationSelectionReason
    /// compares against that exact "OK" string.
    /// </summary>
    private static string GermanCalibrationIssue(ProjectileVisibilityMetrics metrics) {
        if (!string.IsNullOrEmpty(metrics.HardRejectReason)) {
            switch (metrics.HardRejectReason) {
                case "too_bright": return "zu hell";
                case "too_dark": return "zu dunkel";
                case "background_unstable": return "Hintergrund instabil";
                case "background_weak": return "Hintergrund zu schwach";
                case "stripe": return "Streifenhinweis";
                case "stripe_hard": return "starke Streifen";
                case "large_area": return "unplausible Großfläche";
                default: return metrics.HardRejectReason;
            }
        }
        if (metrics.IsBackgroundWeak) {
            return "Hintergrund zu schwach";
        }
        if (metrics.IsStripeDemoted) {
            return "Streifen";
        }
        return "OK";
    }

    private static string GermanCalibrationSelectionReason(
        ProjectileVisibilityMetrics metrics,
        string selectionNote
    ) {
        string issue = GermanCalibrationIssue(metrics);
        // The full-success text requires at least CalibrationExpectedReferenceCount references
        // together with an "OK" status from GermanCalibrationIssue.
        if (metrics.ReferenceShapeCount >= CalibrationExpectedReferenceCount && issue == "OK") {
            return "alle fünf Kreuze erkannt, kein schädlicher Makel";
        }
        // A note that contains "table candidate", in any letter case, marks the overall table's
        // best candidate. Any other note falls through to the generic status and count line.
        if (!string.IsNullOrEmpty(selectionNote) && selectionNote.IndexOf("table candidate", StringComparison.OrdinalIgnoreCase) >= 0) {
            return "bester Kandidat der Gesamttabelle; Status=" + issue;
        }
        return string.Format("Status={0}, Kreuze={1}/{2}", issue, metrics.ReferenceShapeCount, CalibrationExpectedReferenceCount);
    }

    /// <summary>
    /// Each ArUco marker is worth 1000, so the marker count dominates, and contrast, clipping and
    /// gain only break ties. For example, 3 markers, contrast 40, clipping 2 and gain 10 give 3038
    /// minus 10 times ImpactWeakMinimumSeedCoverage. Negative gain is clamped to 0, so it is never
    /// rewarded.
    /// </summary>
    private double ScoreIntrinsicMarkerCandidate(
        int markerCount,
        CalibrationCameraParameters parameters,
        ImageQualityMetrics metrics
    ) {
        return markerCount * 1000.0 +
            metrics.Contrast -
            metrics.ClippedPercent -
            Math.Max(0, parameters.Gain) * ImpactWeakMinimumSeedCoverage;
    }

    /// <summary>
    /// Two parameter sets match only when exposure, gain and brightness are all exactly equal.
    /// </summary>
    private bool SameCalibrationParameters(CalibrationCameraParameters left, CalibrationCameraParameters right) {
        return left.Exposure == right.Exposure &&
            left.Gain == right.Gain &&
            left.Brightness == right.Brightness;
    }

    /// <summary>
    /// A null exclusion list excludes nothing. Otherwise the list is scanned linearly with
    /// SameCalibrationParameters, and the first match returns true.
    /// </summary>
    private bool IsExcludedCalibrationParameters(
        List<CalibrationCameraParameters> excludedParameters,
        CalibrationCameraParameters parameters
    ) {
        if (excludedParameters == null) {
            return false;
        }
        foreach (CalibrationCameraParameters excluded in excludedParameters) {
            if (SameCalibrationParameters(excluded, parameters)) {
                return true;
            }
        }
        return false;
    }
}
