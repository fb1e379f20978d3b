/*
 * After an impact, these SmartCamera members grab a camera frame, warp it into screen space with
 * the stored camera-to-screen transform and compare it with stored reference images. From that
 * comparison they decide whether a phase ring and a yellow marker appeared, then draw coloured
 * crosses and text lines and write the result as a PNG to the debug image folder. Every capture
 * entry point returns early unless WriteDebugImages is on, imageProvider is set and
 * impactOutputDiagnosticPrepared is true. Frame comparisons also need
 * impactOutputDiagnosticWhiteReference and impactOutputDiagnosticRawRectifiedReference, and these
 * must match the compared frame in size.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;
using OpenCVForUnity;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ImgcodecsModule;
using System;
using System.Linq;
using Debug = UnityEngine.Debug;
using Rect = OpenCVForUnity.CoreModule.Rect;


public partial class SmartCamera: Singleton<SmartCamera>
{
    /// <summary>
    /// Saves the frame from getImage(5), warped into screen space and labelled with three text
    /// lines. It runs no white-reference or marker checks, so it writes whatever the camera
    /// currently shows.
    /// </summary>
    public void SaveImpactOutputDiagnosticNoCameraConfirmationFrame(string imageNameSuffix, string coordinateMode, string reason)
    {
        if (!WriteDebugImages || imageProvider == null || !impactOutputDiagnosticPrepared)
        {
            return;
        }
        Mat rawNoCameraConfirmationFrame = imageProvider.getImage(5);
        if (rawNoCameraConfirmationFrame == null || rawNoCameraConfirmationFrame.empty())
        {
            return;
        }
        // Works on a clone, so the release at the end frees only this method's copy.
        Mat outputImage = rawNoCameraConfirmationFrame.clone();
        // When no usable transform exists or the screen size is not positive, this returns an
        // unwarped clone instead of a screen-sized image.
        Mat rectifiedScene = CreateProjectionRectifiedDebugImage(outputImage, GetStableOutputDiagnosticTransform());
        // The three lines sit 26 pixels apart (y 30, 56, 82) at x
        // CalibrationReferenceUsableCoverage, with larger fonts on a 4K camera.
        List<DebugTextAnnotation> annotations = new List<DebugTextAnnotation>
        {
            DebugText("Ansicht=" + coordinateMode, CalibrationReferenceUsableCoverage, 30, is4KCamera? 0.85d : 0.62d, true, null, 2),
            DebugText("Kamera-Synchronisation NICHT bestaetigt", CalibrationReferenceUsableCoverage, 56, is4KCamera? 0.75d : CalibrationBackgroundSoftRatio, true, null, 2),
            DebugText(reason, CalibrationReferenceUsableCoverage, 82, is4KCamera? 0.75d : CalibrationBackgroundSoftRatio, true, null, 2)
        };
        // The file prefix uses the previous counter value, clamped at zero and padded to four
        // digits: impactCounter 13 gives "0012", and 0 or 1 both give "0000".
        string time = Math.Max(0, impactCounter - 1).ToString("D4");
        // appendImpactCounter is false because the prefix is already in the name, and
        // rotateForDebug is false so the image and the text keep screen orientation.
        SaveImageWithAnnotations($"{time}-{imageNameSuffix}", false, rectifiedScene, annotations, false);
        rectifiedScene.release();
        outputImage.release();
        Debug.LogWarning($"Impact output diagnostic saved no-camera-confirmation frame: view={coordinateMode} reason={reason}");
    }
    /// <summary>
    /// Returns true only when the phase ring point is known, a frame that no longer looks like the
    /// white transition is captured, and the rectified frame shows change at the ring position. It
    /// then saves an annotated image and returns the save result.
    /// </summary>
    public bool TrySaveImpactOutputDiagnosticAnnotatedFrameForPhaseRing(
        string imageNameSuffix,
        string coordinateMode,
        bool isActualHandoffView,
        Vector2 activeHandoffScreenPoint,
        Vector2 expectedCurrentMarkerScreenPoint,
        int expectedPhaseRing,
        out int phaseRingChangedPixels,
        out double phaseRingChangedPercent,
        out bool markerCameraEvidence,
        out double changedPercent,
        out double meanDifference,
        out int localChangedPixels,
        out double localChangedPercent)
    {
        // A value of -1 marks a measurement that was not taken. On an early return, changedPercent
        // and meanDifference may still hold the white-comparison values that the scene-frame check
        // filled in.
        phaseRingChangedPixels = -1;
        phaseRingChangedPercent = -1d;
        markerCameraEvidence = false;
        changedPercent = -1d;
        meanDifference = -1d;
        localChangedPixels = -1;
        localChangedPercent = -1d;
        if (!TryGetImpactOutputDiagnosticPhaseRingScreenPoint(expectedPhaseRing, out Vector2 expectedCurrentCameraScreenPoint, out float phaseRingCameraMaximumPixels))
        {
            return false;
        }
        // On success this method owns cameraSceneImage and releases it on every later path.
        if (!TryGetImpactOutputDiagnosticSceneFrame(out Mat cameraSceneImage, out changedPercent, out meanDifference, ImpactOutputDiagnosticPhaseRingCameraSkipFrames))
        {
            return false;
        }
        // The stable transform is the initial perspective transform when one exists, otherwise
        // PerspectiveTransform.
        Mat diagnosticTransform = GetStableOutputDiagnosticTransform();
        Mat rectifiedScene = CreateProjectionRectifiedDebugImage(cameraSceneImage, diagnosticTransform);
        // Change at the phase ring position acts as the gate. Without it nothing is saved, and the
        // local marker outputs go back to -1 while the ring counts keep their measured values.
        if (!HasImpactOutputDiagnosticMarkerEvidence(rectifiedScene, new Point(expectedCurrentCameraScreenPoint.x, expectedCurrentCameraScreenPoint.y), out phaseRingChangedPixels, out phaseRingChangedPercent))
        {
            localChangedPixels = -1;
            localChangedPercent = -1d;
            rectifiedScene.release();
            cameraSceneImage.release();
            return false;
        }
        // The local marker check is separate from the gate, and its result is only reported, not
        // required.
        markerCameraEvidence = HasImpactOutputDiagnosticMarkerEvidence(rectifiedScene, new Point(expectedCurrentMarkerScreenPoint.x, expectedCurrentMarkerScreenPoint.y), out localChangedPixels, out localChangedPercent);
        Point expectedCurrentScreenPoint = TransformDebugPointToScreen(impactOutputDiagnosticExpectedWorldPoint, diagnosticTransform);
        // The yellow-centre search is centred on the projected expected world point, not on the
        // caller's marker point.
        bool foundMarkerCenter = TryFindImpactOutputDiagnosticMarkerCenter(rectifiedScene, expectedCurrentScreenPoint, out Point measuredMarkerCenter, out int yellowChangedPixels);
        // Either a changed marker window or a found yellow contour counts as camera evidence.
        markerCameraEvidence = markerCameraEvidence || foundMarkerCenter;
        // The display transform is currently the same stable transform for both views.
        Mat displayTransform = GetImpactOutputDiagnosticDisplayTransform(isActualHandoffView);
        // The save returns false only when rectifiedScene is empty.
        bool saved = SaveImpactOutputDiagnosticAnnotatedRectifiedFrame(rectifiedScene, imageNameSuffix, coordinateMode, isActualHandoffView, activeHandoffScreenPoint, expectedCurrentMarkerScreenPoint, displayTransform, markerCameraEvidence, changedPercent, meanDifference, localChangedPixels, localChangedPercent, expectedPhaseRing, phaseRingChangedPercent, foundMarkerCenter, measuredMarkerCenter, yellowChangedPixels);
        rectifiedScene.release();
        cameraSceneImage.release();
        return saved;
    }
    /// <summary>
    /// Draws reference crosses and measured points on a copy of the rectified frame, writes four
    /// text lines, logs every coordinate and returns true once the write has been requested.
    /// Colours are given in BGR order: (0,0,255) red, (255,0,0) blue, (255,0,255) magenta,
    /// (255,255,0) cyan. These match the colour names in the text.
    /// </summary>
    private bool SaveImpactOutputDiagnosticAnnotatedRectifiedFrame(
        Mat rectifiedScene,
        string imageNameSuffix,
        string coordinateMode,
        bool isActualHandoffView,
        Vector2 activeHandoffScreenPoint,
        Vector2 expectedCurrentMarkerScreenPoint,
        Mat diagnosticTransform,
        bool markerCameraEvidence,
        double changedPercent,
        double meanDifference,
        int localChangedPixels,
        double localChangedPercent,
        int phaseRing,
        double phaseRingChangedPercent,
        bool foundMarkerCenter,
        Point measuredMarkerCenter,
        int yellowChangedPixels)
    {
        if (rectifiedScene == null || rectifiedScene.empty()) { return false; }
        // Drawing goes onto a clone because the caller still releases rectifiedScene afterwards.
        Mat visibleDiagnosticImage = rectifiedScene.clone();
        foreach (Point knownWorldPoint in impactOutputDiagnosticKnownWorldPoints)
        {
            // For each known marker, a red cross marks the plain transform result and a blue cross
            // marks the corrected-perspective mapping. The corrected model is passed only when
            // UsesCorrectedPerspectiveOutput is set, so the two crosses can be compared.
            Point fallbackKnownPoint = TransformDebugPointToScreen(knownWorldPoint, diagnosticTransform);
            Point correctedPerspectiveKnownPoint = TransformCameraPointToOutput(knownWorldPoint, initialPerspectiveTransform, UsesCorrectedPerspectiveOutput ? correctedPerspectiveOutputModel : null);
            ArrowCandidate.DrawPixelCross(visibleDiagnosticImage, fallbackKnownPoint, new Scalar(0, 0, 255), 2);
            ArrowCandidate.DrawPixelCross(visibleDiagnosticImage, correctedPerspectiveKnownPoint, new Scalar(255, 0, 0), 1);
        }
        Point expectedCurrentScreenPoint = TransformDebugPointToScreen(impactOutputDiagnosticExpectedWorldPoint, diagnosticTransform);
        Point expectedCurrentMarkerScreenDebugPoint = new Point(expectedCurrentMarkerScreenPoint.x, expectedCurrentMarkerScreenPoint.y);
        Point activeHandoffScreenDebugPoint = new Point(activeHandoffScreenPoint.x, activeHandoffScreenPoint.y);
        ArrowCandidate.DrawPixelCross(visibleDiagnosticImage, expectedCurrentScreenPoint, new Scalar(0, 0, 255), 4);
        ArrowCandidate.DrawPixelCross(visibleDiagnosticImage, expectedCurrentMarkerScreenDebugPoint, new Scalar(255, 0, 0), 3);
        ArrowCandidate.DrawPixelCross(visibleDiagnosticImage, activeHandoffScreenDebugPoint, new Scalar(255, 0, 255), 2);
        if (foundMarkerCenter) { ArrowCandidate.DrawPixelCross(visibleDiagnosticImage, measuredMarkerCenter, new Scalar(255, 255, 0), 1); }
        // Offsets are measured from the expected points to the cyan measured centre, and they are
        // NaN when no centre was found. The image text then shows a fixed phrase, while the log
        // prints the NaN values.
        double measuredDeltaX = foundMarkerCenter ? measuredMarkerCenter.x - expectedCurrentScreenPoint.x : double.NaN;
        double measuredDeltaY = foundMarkerCenter ? measuredMarkerCenter.y - expectedCurrentScreenPoint.y : double.NaN;
        double measuredMarkerDeltaX = foundMarkerCenter ? measuredMarkerCenter.x - expectedCurrentMarkerScreenDebugPoint.x : double.NaN;
        double measuredMarkerDeltaY = foundMarkerCenter ? measuredMarkerCenter.y - expectedCurrentMarkerScreenDebugPoint.y : double.NaN;
        string measuredDeltaText = foundMarkerCenter ? $"({measuredDeltaX:0.0},{measuredDeltaY:0.0})" : "nicht gefunden";
        string measuredMarkerDeltaText = foundMarkerCenter ? $"({measuredMarkerDeltaX:0.0},{measuredMarkerDeltaY:0.0})" : "nicht gefunden";
        // A negative phaseRing leaves this empty and switches the third line to the
        // marker-evidence and local-change summary.
        string phaseRingText = phaseRing >= 0 ? $"Synchronisationsring={phaseRing} bestaetigt  Ring-Aenderung={phaseRingChangedPercent:0.00}%  lokaler Gelbvergleich={(markerCameraEvidence ? "sichtbar" : "ohne sicheren Nachweis")}" : "";
        // Text lines sit at y 30, 56, 82 and 108, 26 pixels apart.
        List<DebugTextAnnotation> annotations = new List<DebugTextAnnotation>
            {
                DebugText(
                    $"Aktueller Treffer X/Y: Rot={FormatImpactOutputDebugPoint(expectedCurrentScreenPoint)} Blau={FormatImpactOutputDebugPoint(expectedCurrentMarkerScreenDebugPoint)} Magenta={FormatImpactOutputDebugPoint(activeHandoffScreenDebugPoint)}",
                    CalibrationReferenceUsableCoverage,
                    30,
                    is4KCamera ? 0.85d : 0.62d,
                    true,
                    null,
                    2),
                DebugText(
                    isActualHandoffView
                        ? "Rot=erkannte Projektilspitze  Blau=berechnete Kreis-Sollposition  Magenta=Trefferuebergabe  Tuerkis=gemessene gelbe Kreismitte"
                        : "Rot=erkannte Projektilspitze  Blau=berechnete Kreis-Sollposition  Magenta=diagnostische Trefferkoordinate  Tuerkis=gemessene gelbe Kreismitte",
                    CalibrationReferenceUsableCoverage,
                    56,
                    is4KCamera ? 0.75d : CalibrationBackgroundSoftRatio,
                    true,
                    null,
                    2),
                DebugText(
                    (phaseRing >= 0
                        ? $"Ansicht={coordinateMode}  {phaseRingText}  Rot-Tuerkis={measuredDeltaText}  Blau-Tuerkis={measuredMarkerDeltaText}"
                        : $"Ansicht={coordinateMode}  Gelber Kreis im Kamerabild={(markerCameraEvidence ? "bestaetigt" : "NICHT bestaetigt")}  lokale Aenderung={localChangedPixels}px/{localChangedPercent:0.00}%"),
                    CalibrationReferenceUsableCoverage,
                    82,
                    is4KCamera ? 0.75d : CalibrationBackgroundSoftRatio,
                    true,
                    null,
                    2),
                DebugText(
                    $"Gemessene gelbe Kreismitte X/Y: Tuerkis={(foundMarkerCenter ? FormatImpactOutputDebugPoint(measuredMarkerCenter) : "nicht sicher erkannt")}",
                    CalibrationReferenceUsableCoverage,
                    108,
                    is4KCamera ? 0.75d : CalibrationBackgroundSoftRatio,
                    true,
                    null,
                    2)
            };
        string time = Math.Max(0, impactCounter - 1).ToString("D4");
        SaveImageWithAnnotations($"{time}-{imageNameSuffix}", false, visibleDiagnosticImage, annotations, false);
        visibleDiagnosticImage.release();
        // magentaHandoffUnity flips y to Unity's bottom-up screen axis: with screenHeight 1080, an
        // image y of 200 logs as 880.
        Debug.Log($"Impact output diagnostic coordinates: redCameraScreen={FormatImpactOutputDebugPoint(expectedCurrentScreenPoint)} blueMarkerScreen={FormatImpactOutputDebugPoint(expectedCurrentMarkerScreenDebugPoint)} magentaHandoffScreen={FormatImpactOutputDebugPoint(activeHandoffScreenDebugPoint)} cyanMeasuredYellowScreen={(foundMarkerCenter ? FormatImpactOutputDebugPoint(measuredMarkerCenter) : "not-found")} redToCyan=({measuredDeltaX:0.00},{measuredDeltaY:0.00}) blueToCyan=({measuredMarkerDeltaX:0.00},{measuredMarkerDeltaY:0.00}) yellowChangedPixels={yellowChangedPixels} magentaHandoffUnity=({activeHandoffScreenDebugPoint.x:0.0},{screenHeight - activeHandoffScreenDebugPoint.y:0.0}) knownMarkers={impactOutputDiagnosticKnownWorldPoints.Count} coordinateMode={coordinateMode} phaseRing={phaseRing} phaseRingChange={phaseRingChangedPercent:0.00}% markerCameraEvidence={markerCameraEvidence} localChange={localChangedPixels}px/{localChangedPercent:0.00}%");
        // Returns true even if nothing is written, because SaveImageWithAnnotations returns no
        // status and skips writing when WriteDebugImages is off.
        return true;
    }
    /// <summary>
    /// Cuts a square window of side 2*ImpactOutputDiagnosticMarkerEvidenceHalfSize+1 around the
    /// point, clipped at the image border. It compares the window's grayscale with the same window
    /// of the rectified reference and counts pixels whose difference is above
    /// ImpactOutputDiagnosticMarkerDifferenceThreshold.
    /// </summary>
    private bool HasImpactOutputDiagnosticMarkerEvidence(Mat rectifiedScene, Point expectedMarkerScreenPoint, out int changedPixels, out double changedPercent)
    {
        changedPixels = 0;
        changedPercent = 0d;
        // The same Rect is cut from both images, so they must have equal size. A missing reference
        // means no evidence.
        if (rectifiedScene == null || rectifiedScene.empty() || impactOutputDiagnosticRawRectifiedReference == null || impactOutputDiagnosticRawRectifiedReference.empty() || rectifiedScene.rows() != impactOutputDiagnosticRawRectifiedReference.rows() || rectifiedScene.cols() != impactOutputDiagnosticRawRectifiedReference.cols())
        {
            return false;
        }
        // The centre is clamped into the image, so a point off the edge still yields a window: x =
        // -40 becomes 0, and the window then covers columns 0 to HalfSize.
        int centerX = Math.Max(0, Math.Min(rectifiedScene.cols() - 1, (int)Math.Round(expectedMarkerScreenPoint.x)));
        int centerY = Math.Max(0, Math.Min(rectifiedScene.rows() - 1, (int)Math.Round(expectedMarkerScreenPoint.y)));
        int left = Math.Max(0, centerX - ImpactOutputDiagnosticMarkerEvidenceHalfSize);
        int top = Math.Max(0, centerY - ImpactOutputDiagnosticMarkerEvidenceHalfSize);
        int right = Math.Min(rectifiedScene.cols(), centerX + ImpactOutputDiagnosticMarkerEvidenceHalfSize + 1);
        int bottom = Math.Min(rectifiedScene.rows(), centerY + ImpactOutputDiagnosticMarkerEvidenceHalfSize + 1);
        if (right <= left || bottom <= top)
        {
            return false;
        }
        Rect rect = new Rect(left, top, right - left, bottom - top);
        // These ROI Mats share pixel data with their parents, so releasing them drops only the
        // headers.
        Mat currentRoi = new Mat(rectifiedScene, rect);
        Mat referenceRoi = new Mat(impactOutputDiagnosticRawRectifiedReference, rect);
        Mat currentGray = new Mat();
        Mat referenceGray = new Mat();
        Mat diff = new Mat();
        Mat mask = new Mat();
        // Single-channel input is copied as is; anything else is treated as BGR.
        if (currentRoi.channels() == 1) { currentRoi.copyTo(currentGray); } else { Imgproc.cvtColor(currentRoi, currentGray, Imgproc.COLOR_BGR2GRAY); }
        if (referenceRoi.channels() == 1) { referenceRoi.copyTo(referenceGray); } else { Imgproc.cvtColor(referenceRoi, referenceGray, Imgproc.COLOR_BGR2GRAY); }
        Core.absdiff(currentGray, referenceGray, diff);
        // THRESH_BINARY marks pixels strictly above the threshold with 255 and all others with 0.
        Imgproc.threshold(diff, mask, ImpactOutputDiagnosticMarkerDifferenceThreshold, 255d, Imgproc.THRESH_BINARY);
        changedPixels = Core.countNonZero(mask);
        // Max(1, ...) keeps the percentage from dividing by zero.
        int roiPixels = Math.Max(1, rect.width * rect.height);
        changedPercent = changedPixels * 100d / roiPixels;
        // The required count is the larger of the fixed minimum and the percentage of the window,
        // rounded up. For example, a 21x21 window (441 pixels) at 5 percent needs ceil(22.05) = 23
        // pixels, unless the fixed minimum is higher.
        int minimumChangedPixels = Math.Max(ImpactOutputDiagnosticMarkerChangedPixelsMinimum, (int)Math.Ceiling(roiPixels * ImpactOutputDiagnosticMarkerChangedPercentMinimum / 100d));
        mask.release();
        diff.release();
        currentGray.release();
        referenceGray.release();
        currentRoi.release();
        referenceRoi.release();
        return changedPixels >= minimumChangedPixels;
    }
    /// <summary>
    /// Finds the centre of a changed yellow blob near the expected point within a window of half
    /// size ImpactOutputDiagnosticMarkerCenterHalfSize. It reports the yellow pixel count even when
    /// no centre is accepted. Both images need at least three channels so the colour test can run.
    /// </summary>
    private bool TryFindImpactOutputDiagnosticMarkerCenter(Mat rectifiedScene, Point expectedImpactScreenPoint, out Point markerCenter, out int yellowChangedPixels)
    {
        markerCenter = new Point();
        yellowChangedPixels = 0;
        if (rectifiedScene == null || rectifiedScene.empty() || rectifiedScene.channels() < 3 || impactOutputDiagnosticRawRectifiedReference == null || impactOutputDiagnosticRawRectifiedReference.empty() || impactOutputDiagnosticRawRectifiedReference.channels() < 3 || rectifiedScene.rows() != impactOutputDiagnosticRawRectifiedReference.rows() || rectifiedScene.cols() != impactOutputDiagnosticRawRectifiedReference.cols())
        {
            return false;
        }
        int centerX = Math.Max(0, Math.Min(rectifiedScene.cols() - 1, (int)Math.Round(expectedImpactScreenPoint.x)));
        int centerY = Math.Max(0, Math.Min(rectifiedScene.rows() - 1, (int)Math.Round(expectedImpactScreenPoint.y)));
        int left = Math.Max(0, centerX - ImpactOutputDiagnosticMarkerCenterHalfSize);
        int top = Math.Max(0, centerY - ImpactOutputDiagnosticMarkerCenterHalfSize);
        int right = Math.Min(rectifiedScene.cols(), centerX + ImpactOutputDiagnosticMarkerCenterHalfSize + 1);
        int bottom = Math.Min(rectifiedScene.rows(), centerY + ImpactOutputDiagnosticMarkerCenterHalfSize + 1);
        if (right <= left || bottom <= top)
        {
            return false;
        }
        Rect rect = new Rect(left, top, right - left, bottom - top);
        Mat currentRoi = new Mat(rectifiedScene, rect);
        Mat referenceRoi = new Mat(impactOutputDiagnosticRawRectifiedReference, rect);
        Mat currentGray = new Mat();
        Mat referenceGray = new Mat();
        Mat diff = new Mat();
        Mat changedMask = new Mat();
        Imgproc.cvtColor(currentRoi, currentGray, Imgproc.COLOR_BGR2GRAY);
        Imgproc.cvtColor(referenceRoi, referenceGray, Imgproc.COLOR_BGR2GRAY);
        Core.absdiff(currentGray, referenceGray, diff);
        // The change mask uses the same grayscale difference rule as the evidence check.
        Imgproc.threshold(diff, changedMask, ImpactOutputDiagnosticMarkerDifferenceThreshold, 255d, Imgproc.THRESH_BINARY);
        List<Mat> bgrChannels = new List<Mat>();
        // OpenCV stores channels in BGR order, so index 0 is blue, 1 is green and 2 is red.
        Core.split(currentRoi, bgrChannels);
        Mat redAboveBlue = new Mat();
        Mat greenAboveBlue = new Mat();
        Mat brightRed = new Mat();
        Mat brightGreen = new Mat();
        Mat yellowCandidateMask = new Mat();
        // A pixel counts as yellow when red and green both exceed blue and both exceed 55. For
        // example, B=40, G=180, R=200 passes; B=210, G=220, R=230 fails because red and green are
        // not far enough...
        Core.compare(bgrChannels[2], bgrChannels[0], redAboveBlue, Core.CMP_GT);
        Core.compare(bgrChannels[1], bgrChannels[0], greenAboveBlue, Core.CMP_GT);
        Imgproc.threshold(bgrChannels[2], brightRed, 55d, 255d, Imgproc.THRESH_BINARY);
        Imgproc.threshold(bgrChannels[1], brightGreen, 55d, 255d, Imgproc.THRESH_BINARY);
        Core.bitwise_and(redAboveBlue, greenAboveBlue, yellowCandidateMask);
        Core.bitwise_and(yellowCandidateMask, brightRed, yellowCandidateMask);
        Core.bitwise_and(yellowCandidateMask, brightGreen, yellowCandidateMask);
        // Only pixels that also changed against the reference stay, so yellow already present in
        // the reference is ignored.
        Core.bitwise_and(yellowCandidateMask, changedMask, yellowCandidateMask);
        Mat closingKernel = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(5d, 5d));
        // A closing with a 5x5 ellipse fills small gaps, so a fragmented ring becomes one blob
        // before counting and contour search.
        Imgproc.morphologyEx(yellowCandidateMask, yellowCandidateMask, Imgproc.MORPH_CLOSE, closingKernel);
        yellowChangedPixels = Core.countNonZero(yellowCandidateMask);
        List<MatOfPoint> contours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        // RETR_EXTERNAL returns only outer contours, so the hole of a ring does not become a
        // separate candidate.
        Imgproc.findContours(yellowCandidateMask, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
        double bestScore = double.MaxValue;
        bool foundContourCenter = false;
        foreach (MatOfPoint contour in contours)
        {
            double area = Math.Abs(Imgproc.contourArea(contour));
            Point[] points = contour.toArray();
            // Contours with fewer than 3 points or an area below 4 are skipped as noise.
            if (points.Length < 3 || area < 4d) { continue; }
            MatOfPoint2f contourPoints = new MatOfPoint2f(points);
            Point localCenter;
            // fitEllipse needs at least five points. If it throws, the centre of the minimum
            // enclosing circle is used instead.
            if (points.Length >= 5)
            {
                try { localCenter = Imgproc.fitEllipse(contourPoints).center; }
                catch (OpenCVForUnity.CoreModule.CvException) { localCenter = GetMinimumEnclosingCircleCenter(contourPoints); }
            }
            else { localCenter = GetMinimumEnclosingCircleCenter(contourPoints); }
            contourPoints.release();
            // Window coordinates are shifted back to full-image coordinates by the window's left
            // and top.
            Point candidateCenter = new Point(localCenter.x + left, localCenter.y + top);
            double distanceToProjectedCenter = Distance(candidateCenter, expectedImpactScreenPoint);
            // Candidates more than 90 pixels from the expected point are rejected.
            if (distanceToProjectedCenter > 90d) { continue; }
            // A lower score wins. Area earns a bonus of 0.02 per pixel, capped at 25. Example:
            // distance 30 with area 200 scores 26, and distance 40 with area 2000 scores 15, so
            // the larger blob wins. On a tie the earlier contour is kept.
            double candidateScore = distanceToProjectedCenter - Math.Min(25d, area * 0.02d);
            if (candidateScore >= bestScore) { continue; }
            bestScore = candidateScore;
            markerCenter = candidateCenter;
            foundContourCenter = true;
        }
        // Every Mat created here, including the split channels and the contours, is released
        // before returning.
        foreach (MatOfPoint contour in contours) { contour.release(); }
        hierarchy.release();
        closingKernel.release();
        yellowCandidateMask.release();
        redAboveBlue.release();
        greenAboveBlue.release();
        brightRed.release();
        brightGreen.release();
        foreach (Mat channel in bgrChannels) { channel.release(); }
        diff.release();
        changedMask.release();
        currentGray.release();
        referenceGray.release();
        currentRoi.release();
        referenceRoi.release();
        return foundContourCenter;
    }
    /// <summary>
    /// On true, the caller owns the returned clone and must release it. On false, frame is null.
    /// Negative skip counts are clamped to 0 before they reach getImage.
    /// </summary>
    private bool TryGetImpactOutputDiagnosticSceneFrame(
        out Mat frame,
        out double changedPercent,
        out double meanDifference,
        int skipFrames = 2)
    {
        frame = null;
        changedPercent = -1d;
        meanDifference = -1d;
        if (!WriteDebugImages || imageProvider == null || !impactOutputDiagnosticPrepared)
        {
            return false;
        }
        Mat raw = imageProvider.getImage(Math.Max(0, skipFrames));
        if (raw == null || raw.empty())
        {
            return false;
        }
        frame = raw.clone();
        // The frame is accepted only when it no longer matches the white reference; otherwise the
        // clone is released here.
        if (IsImpactOutputDiagnosticSceneFrame(frame, out changedPercent, out meanDifference))
        {
            return true;
        }
        frame.release();
        frame = null;
        return false;
    }
    /// <summary>
    /// string.Format uses the current culture, so the decimal separator depends on system settings.
    /// </summary>
    private static string FormatImpactOutputDebugPoint(Point point)
    {
        return string.Format("({0:0.0},{1:0.0})", point.x, point.y);
    }
    /// <summary>
    /// May return a null or empty PerspectiveTransform. The warp and the point transform then fall
    /// back to the untransformed input.
    /// </summary>
    private Mat GetStableOutputDiagnosticTransform()
    {
        return initialPerspectiveTransform != null && !initialPerspectiveTransform.empty() ? initialPerspectiveTransform : PerspectiveTransform;
    }
    /// <summary>
    /// Returns the same transform for both views, whatever isActualHandoffView says.
    /// </summary>
    private Mat GetImpactOutputDiagnosticDisplayTransform(bool isActualHandoffView)
    {
        return GetStableOutputDiagnosticTransform();
    }
    /// <summary>
    /// The result is always a new Mat that the caller owns. Areas outside the camera view become
    /// black, and the output size is screenWidth by screenHeight.
    /// </summary>
    private Mat CreateProjectionRectifiedDebugImage(Mat cameraImage, Mat cameraToScreenTransform)
    {
        if (cameraImage == null || cameraImage.empty())
        {
            return new Mat();
        }
        if (cameraToScreenTransform == null || cameraToScreenTransform.empty() || screenWidth <= 0 || screenHeight <= 0)
        {
            return cameraImage.clone();
        }

        Mat rectifiedImage = new Mat();
        Imgproc.warpPerspective(
            cameraImage,
            rectifiedImage,
            cameraToScreenTransform,
            new Size(screenWidth, screenHeight),
            Imgproc.INTER_LINEAR,
            Core.BORDER_CONSTANT,
            new Scalar(0, 0, 0)
        );
        return rectifiedImage;
    }
    /// <summary>
    /// Transforms a single point through transformPoints, or returns it unchanged when no transform
    /// is given.
    /// </summary>
    private Point TransformDebugPointToScreen(Point cameraPoint, Mat cameraToScreenTransform)
    {
        if (cameraToScreenTransform == null || cameraToScreenTransform.empty())
        {
            return cameraPoint;
        }
        List<Point> points = new List<Point> { cameraPoint };
        return transformPoints(points, cameraToScreenTransform)[0];
    }
    /// <summary>
    /// Writes the raw getImage(2) frame, without warping or text, for cases where the camera still
    /// showed the white transition.
    /// </summary>
    public void SaveImpactOutputDiagnosticWhiteTimeoutFrame()
    {
        if (!WriteDebugImages || imageProvider == null || !impactOutputDiagnosticPrepared)
        {
            return;
        }
        Mat rawFrame = imageProvider.getImage(2);
        if (rawFrame == null || rawFrame.empty())
        {
            return;
        }
        Mat outputImage = rawFrame.clone();
        string time = Math.Max(0, impactCounter - 1).ToString("D4");
        SaveImage(time + "-16-impact-output-control-white-timeout-raw", false, outputImage);
        outputImage.release();
        Debug.LogWarning("Impact output diagnostic kept a separate raw frame because the camera still showed the white transition instead of the game scene");
    }
    /// <summary>
    /// Returns true when the frame no longer matches the white reference structurally. A missing or
    /// differently sized reference counts as not a scene frame, so every frame is then rejected.
    /// The two out values come from the white comparison even when the result is false.
    /// </summary>
    private bool IsImpactOutputDiagnosticSceneFrame(
        Mat frame,
        out double changedPercent,
        out double meanDifference)
    {
        changedPercent = -1d;
        meanDifference = -1d;
        if (frame == null || frame.empty() || impactOutputDiagnosticWhiteReference == null || impactOutputDiagnosticWhiteReference.empty() || frame.rows() != impactOutputDiagnosticWhiteReference.rows() || frame.cols() != impactOutputDiagnosticWhiteReference.cols())
        {
            return false;
        }
        Mat grayFrame = new Mat();
        if (frame.channels() == 1)
        {
            frame.copyTo(grayFrame);
        }
        else
        {
            Imgproc.cvtColor(frame, grayFrame, Imgproc.COLOR_BGR2GRAY);
        }
        bool stillWhite = IsWhiteFrameStructurallyCompatible(
            grayFrame,
            impactOutputDiagnosticWhiteReference,
            out changedPercent,
            out meanDifference);
        grayFrame.release();
        return !stillWhite;
    }
    /// <summary>
    /// The default colour (0,255,255) is yellow in BGR order. Every call in this file keeps
    /// KeepPositionAfterRotation true.
    /// </summary>
    private static DebugTextAnnotation DebugText(
        string text,
        double x = 12d,
        double y = 28d,
        double fontScale = 0.8d,
        bool keepPositionAfterRotation = true,
        Scalar color = null,
        int thickness = 2)
    {
        return new DebugTextAnnotation
        {
            Text = text,
            Position = new Point(x, y),
            FontScale = fontScale,
            Color = color ?? new Scalar(0, 255, 255),
            Thickness = thickness,
            KeepPositionAfterRotation = keepPositionAfterRotation
        };
    }
    
    /// <summary>
    /// Writes a PNG to DEBUG_IMAGE_PATH, creating the folder if needed. It can add a counter
    /// prefix, rotate the image by 180 degrees and add a black header band with the file name. The
    /// caller keeps ownership of image; only the temporaries made here are released.
    /// </summary>
    void SaveImageWithAnnotations(string name, bool appendImpactCounter, Mat image, List<DebugTextAnnotation> annotations, bool rotateForDebug = true)
    {
        if (!WriteDebugImages)
        {
            return;
        }
        if (!System.IO.Directory.Exists(DEBUG_IMAGE_PATH))
        {
            System.IO.Directory.CreateDirectory(DEBUG_IMAGE_PATH);
        }
        if (appendImpactCounter)
        {
            name = impactCounter.ToString("D4") + "-" + name;
        }
        string fileName = $"{name}.png";
        string imagePath = System.IO.Path.Combine(DEBUG_IMAGE_PATH, fileName);
        Mat imageToWrite = image;
        Mat rotatedImage = null;
        if (rotateForDebug && RotateDebugImages180)
        {
            rotatedImage = new Mat();
            // A flip code of -1 flips both axes, which equals a 180-degree rotation.
            Core.flip(image, rotatedImage, -1);
            imageToWrite = rotatedImage;
        }
        int sourceWidth = imageToWrite.width();
        int sourceHeight = imageToWrite.height();
        // A header appears only for calibration image names that carry at least one annotation.
        bool hasCalibrationHeader = ShouldUseCalibrationDebugHeader(name, annotations);
        int calibrationHeaderHeight = GetCalibrationDebugHeaderHeight(name);
        Mat imageWithDebugText = null;
        if (hasCalibrationHeader)
        {
            // The new image is taller by the header height and starts black, and the source is
            // copied below the header band.
            imageWithDebugText = new Mat(sourceHeight + calibrationHeaderHeight, sourceWidth, imageToWrite.type(), new Scalar(0, 0, 0));
            Mat sourceArea = imageWithDebugText.submat(new Rect(0, calibrationHeaderHeight, sourceWidth, sourceHeight));
            imageToWrite.copyTo(sourceArea);
            sourceArea.release();
            imageToWrite = imageWithDebugText;
            Imgproc.putText(
                imageToWrite,
                fileName,
                new Point(20, 34),
                Imgproc.FONT_HERSHEY_SIMPLEX,
                0.7,
                new Scalar(0, 255, 255),
                1,
                Imgproc.LINE_AA
            );
        }
        if (annotations != null)
        {
            foreach (DebugTextAnnotation annotation in annotations)
            {
                Point position = annotation.Position;
                // Only annotations that do not keep their position are mirrored. For example, on a
                // 1920x1080 image, (12,28) moves to (1908,1052), and y never drops below 18.
                if (rotateForDebug && RotateDebugImages180 && !annotation.KeepPositionAfterRotation)
                {
                    position = new Point(Math.Max(0, sourceWidth - annotation.Position.x), Math.Max(18, sourceHeight - annotation.Position.y));
                }
                // Annotations that keep their position are not shifted down, so they are drawn
                // over the header band.
                if (hasCalibrationHeader && !annotation.KeepPositionAfterRotation)
                {
                    position = new Point(position.x, position.y + calibrationHeaderHeight);
                }
                // Clamping keeps text that was moved by mirroring or the header shift inside the
                // final image.
                position = ClampDebugTextPosition(position, imageToWrite.width(), imageToWrite.height());
                Imgproc.putText(
                    imageToWrite,
                    annotation.Text,
                    position,
                    Imgproc.FONT_HERSHEY_SIMPLEX,
                    annotation.FontScale,
                    annotation.Color,
                    annotation.Thickness,
                    Imgproc.LINE_AA
                );
            }
        }
        // Only the PNG encode and write are timed, and the time is added to impactPngMilliseconds
        // when measureImpactTiming is on.
        Stopwatch sw = measureImpactTiming? Stopwatch.StartNew(): null;
        Imgcodecs.imwrite(imagePath, imageToWrite);
        if (sw != null)
        {
            impactPngMilliseconds += sw.Elapsed.TotalMilliseconds;
        }
        imageWithDebugText?.release();
        rotatedImage?.release();
    }
    /// <summary>
    /// The name test is ordinal: it accepts a "calibration_" prefix or "calibration-transition-"
    /// anywhere in the name.
    /// </summary>
    private static bool ShouldUseCalibrationDebugHeader(string imageName, List<DebugTextAnnotation> annotations)
    {
        if (annotations == null || annotations.Count == 0)
        {
            return false;
        }
        return imageName.StartsWith("calibration_", StringComparison.Ordinal)
            || imageName.IndexOf("calibration-transition-", StringComparison.Ordinal) >= 0;
    }
    private static int GetCalibrationDebugHeaderHeight(string imageName)
    {
        // Names of the I/O control calibration images get their own header height; all other names
        // get the default height.
        if (imageName.StartsWith("calibration_05_io_control_", StringComparison.Ordinal))
        {
            return IoControlDebugHeaderHeight;
        }
        return CalibrationDebugHeaderHeight;
    }
};
