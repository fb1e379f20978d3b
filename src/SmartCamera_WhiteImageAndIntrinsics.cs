/*
 * Implements camera-facing work for the SmartCamera singleton, and most of it goes through the
 * shared imageProvider. It draws the recognition-area outline and forwards exposure, gain,
 * brightness and focus calls. It captures a white background by collecting three consecutive
 * white-verified grayscale frames and reducing them to a per-pixel median plus a per-pixel range
 * image. It also calibrates intrinsic camera geometry from ArUco board views and stores or
 * restores it in PlayerPrefs under a key built from the storage context, frame size, focus and
 * screen size. Capture methods switch imageProvider.PauseGrabbing on while reading frames, and the
 * restore-to-earlier-value methods put it back afterwards. Intrinsic calibration needs the call
 * order IntrinsicMatrixStart, then IntrinsicMatrixImage once per view, then IntrinsicMatrixEnd,
 * because they share the detected corner, id and per-view count lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using OpenCVForUnity.ArucoModule;
using OpenCVForUnity.Calib3dModule;
using OpenCVForUnity.CoreModule;
using Rect = OpenCVForUnity.CoreModule.Rect;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils.Helper;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.SceneManagement;

public partial class SmartCamera : Singleton<SmartCamera>
{
    // Draw the perspective-area outline over an arbitrary image.
    private void DrawRecognitionAreaBoundary(Mat image)
    {
        // Draws nothing unless a recognition-area mask exists for this image size and the corner
        // list is set; the mask is only checked for null here.
        if (GetRecognitionAreaMask(image.size()) == null || recognitionAreaCorners == null)
        {
            return;
        }

        using (MatOfPoint recognitionAreaPoints = new MatOfPoint(recognitionAreaCorners))
        {
            // Draws one closed outline through the recognition corners, one pixel thick, directly
            // into the given image.
            Imgproc.polylines(
                image,
                new List<MatOfPoint> { recognitionAreaPoints },
                true,
                new Scalar(255.0, 255.0, 0.0),
                1);
        }
    }

    /// <summary>
    /// Builds a mask for a sub-rectangle of the frame, used to score only pixels inside the
    /// recognition area.
    /// </summary>
    private Mat GetShootingAreaRoiMask(Size imageSize, Rect roi)
    {
        Mat recognitionAreaMask = GetRecognitionAreaMask(imageSize);
        if (recognitionAreaMask == null)
        {
            // With no recognition mask, every pixel of the ROI counts: the result is a new all-255
            // single-channel Mat of the ROI's size.
            return new Mat(roi.size(), CvType.CV_8UC1, new Scalar(255.0));
        }
        // submat is a view that shares memory with the recognition mask, so writing to it changes
        // the mask itself.
        return recognitionAreaMask.submat(roi);
    }

    /// <summary>
    /// These setters forward straight to the image provider and return whatever success flag it
    /// reports.
    /// </summary>
    public bool SetBrightness(int value)
    {
        return imageProvider.SetBrightness(value);
    }

    public bool SetExposure(int value)
    {
        return imageProvider.SetExposure(value);
    }
    public bool SetAutoExposure(bool value)
    {
        return imageProvider.SetAutoExposure(value);
    }
    public bool SetGain(int value)
    {
        return imageProvider.SetGain(value);
    }
    /// <summary>
    /// Reads the provider's current values into the three out parameters without changing them.
    /// </summary>
    public void GetCurrentParameters(out int exposure, out int gain, out int brightness)
    {
        imageProvider.GetCurrentParameters(out exposure, out gain, out brightness);
    }

    /// <summary>
    /// Coroutine that saves numImages frames named series_&lt;baseName&gt;_&lt;i&gt;_; for example,
    /// baseName "x" gives series_x_0_, series_x_1_ and so on.
    /// </summary>
    public System.Collections.IEnumerator SaveImageSeries(string baseName, int numImages)
    {
        // Pause background grabbing so each call returns a fresh captured frame
        imageProvider.PauseGrabbing = true;

        for (int i = 0; i < numImages; i++)
        {
            // The provider returns its internal buffer, so the frame has to be saved before the
            // next getImage call overwrites it.
            Mat captured = imageProvider.getImage(0);
            // Note: getImage returns a reference to the internal buffer; must use it
            // (save or copy it) before the next call. SaveImage does imwrite synchronously.
            SaveImage($"series_{baseName}_{i}_", true, captured);

            // Yield one frame so the camera triggers a new exposure for the next shot
            yield return null;
        }

        // Grabbing is set to false when the series ends, not to whatever value it had before the
        // coroutine started.
        imageProvider.PauseGrabbing = false;
    }

    /// <summary>
    /// Returns the mean of channel 0 inside the inner box between the four marker corners, scaled
    /// by coordinateScale, or -1 when there are not exactly four corners.
    /// </summary>
    private double getAverageWhiteColor(Mat img, double coordinateScale = 1.0)
    {
        if (cornersWorldSpace == null || cornersWorldSpace.Count != 4)
        {
            return -1.0;
        }

        // Bounding box of the 4 markers, scaled to the frame being measured
        int[] xValues = new int[]
        {
            (int)(cornersWorldSpace[0].x * coordinateScale),
            (int)(cornersWorldSpace[1].x * coordinateScale),
            (int)(cornersWorldSpace[2].x * coordinateScale),
            (int)(cornersWorldSpace[3].x * coordinateScale)
        };
        int[] yValues = new int[]
        {
            (int)(cornersWorldSpace[0].y * coordinateScale),
            (int)(cornersWorldSpace[1].y * coordinateScale),
            (int)(cornersWorldSpace[2].y * coordinateScale),
            (int)(cornersWorldSpace[3].y * coordinateScale)
        };

        // After sorting, indices 1 and 2 hold the two middle values; for x = 100, 110, 500, 510
        // the box runs from 110 to 500, which leaves out the marker bodies at each side.
        Array.Sort(xValues);
        Array.Sort(yValues);

        int minY = Math.Min(yValues[1], yValues[2]);
        int maxY = Math.Max(yValues[1], yValues[2]);
        int minX = Math.Min(xValues[1], xValues[2]);
        int maxX = Math.Max(xValues[1], xValues[2]);

        // submat end bounds are exclusive, so the box has exactly (maxY-minY)*(maxX-minX) pixels,
        // the same count used as the divisor below.
        using (Mat subMat = img.submat(minY, maxY, minX, maxX))
        {
            Scalar sum = Core.sumElems(subMat);
            int pixelCount = (maxY - minY) * (maxX - minX);
            return sum.val[0] / pixelCount;
        }
    }

    // Capture fresh whites continuously until the deadline; no forced end frame.
    // Three verified white exposures inside the shooting area are combined into a
    // temporal median.
    private Mat waitForWhiteImage(Mat frameGray, Mat whiteReference,
        string timeoutErrorReason, int whiteDebugAttempt = 0,
        string whiteDebugContext = null)
    {
        // Reset first so that every return path except the accepted-median path leaves the flag
        // false for the caller.
        lastWhiteImageSettlingSucceeded = false;
        // The caller's pause state is kept here and restored in the finally block, whichever path
        // exits the method.
        bool originalPause = imageProvider.PauseGrabbing;
        imageProvider.PauseGrabbing = true;
        List<Mat> acceptedFrames = new List<Mat>(3);
        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        int capturedFrames = 0;
        double lastWhiteArea = 0.0;
        int lastWhiteTiles = 0;
        int lastWhiteFrame = 0;
        string lastReason = "no camera frame";
        bool loggedCameraError = false;
        Mat captured = null;
        try
        {
            // Validation needs both a non-empty reference and a shooting-area mask with at least
            // one set pixel; otherwise no capture is attempted.
            Mat whiteValidationMask = IsComparableWhiteReference(whiteReference) ?
                GetShootingAreaMask(whiteReference.size()) : null;
            if (whiteValidationMask == null || Core.countNonZero(whiteValidationMask) == 0)
            {
                Debug.LogError("White image rejected: no calibrated shooting area/reference");
                return null;
            }

            // Decide visibility of the white background in the trusted reference first.
            using (WhiteBackgroundCheck validationCheck =
                new WhiteBackgroundCheck(whiteReference, whiteValidationMask))
            {
            // The visibility decision is calibrated on the reference image, so a reference showing
            // too little background rejects the whole attempt before any frame is read.
            if (!validationCheck.HasReference)
            {
                Debug.LogError("White image rejected: too little visible background in the trusted white reference");
                return null;
            }

            // Hides the mouse cursor before the capture loop starts.
            Cursor.visible = false;
            // Every rejected frame clears acceptedFrames, so the frames that reach the median are
            // always consecutive white-verified captures within one deadline.
            while (timer.Elapsed.TotalSeconds < WhiteImageSettlingTimeoutSeconds)
            {
                capturedFrames++;
                try
                {
                    // Camera read time is added to impactCameraMilliseconds only while impact
                    // timing is being measured; the finally block counts the time even when the
                    // read throws.
                    System.Diagnostics.Stopwatch cameraRead = measureImpactTiming ?
                        System.Diagnostics.Stopwatch.StartNew() : null;
                    try { captured = imageProvider.getImage(0); }
                    finally { if (cameraRead != null) impactCameraMilliseconds += cameraRead.Elapsed.TotalMilliseconds; }
                }
                catch (Exception readException)
                {
                    // A read exception drops the partial set; the error frame is saved only once
                    // per call, because loggedCameraError is set after the first save.
                    lastReason = "camera read exception";
                    ReleaseMatList(acceptedFrames); acceptedFrames.Clear();
                    if (!loggedCameraError)
                    {
                        SavePersistentCameraErrorFrame("camera-read-exception", null, "stage=" + timeoutErrorReason + " exception=" + readException.Message);
                        loggedCameraError = true;
                    }
                    continue;
                }
                DetectionPerformanceLog.Add($"post grab frame {capturedFrames - 1}");
                // Checked again after the read, so a frame that arrives after the deadline is
                // never accepted.
                if (timer.Elapsed.TotalSeconds >= WhiteImageSettlingTimeoutSeconds)
                {
                    lastReason = "white-background deadline reached during camera read";
                    break;
                }
                WebcamImageProvider webcamImageProvider = imageProvider as WebcamImageProvider;
                // Webcam providers must also report a successful read and valid dimensions; other
                // providers only need a non-empty frame. The frame size must equal the reference
                // size so that the mask applies pixel for pixel.
                bool frameReadValid = captured != null && !captured.empty() &&
                    (webcamImageProvider == null || webcamImageProvider.LastFrameReadSucceeded);
                bool frameSizeValid = frameReadValid &&
                    (webcamImageProvider == null || webcamImageProvider.LastFrameDimensionsValid) &&
                    captured.rows() == whiteReference.rows() && captured.cols() == whiteReference.cols();
                if (!frameSizeValid)
                {
                    lastReason = frameReadValid ? "camera frame size invalid" : "camera read failed";
                    ReleaseMatList(acceptedFrames); acceptedFrames.Clear();
                    if (!loggedCameraError)
                    {
                        SavePersistentCameraErrorFrame(frameReadValid ? "camera-frame-size-invalid" : "camera-read-failed", captured, $"stage={timeoutErrorReason} frame={capturedFrames}");
                        loggedCameraError = true;
                    }
                    continue;
                }
                // Grayscale input is copied as is and anything else is converted from BGR; both
                // results land in the caller-owned frameGray.
                if (captured.channels() == 1)
                {
                    captured.copyTo(frameGray);
                }
                else
                {
                    Imgproc.cvtColor(captured, frameGray, Imgproc.COLOR_BGR2GRAY);
                }

                // The white-area percentage and tile counts from this check are kept for the
                // success and timeout log lines.
                if (!validationCheck.IsWhite(frameGray, out lastWhiteArea, out lastWhiteTiles,
                    out lastWhiteFrame))
                {
                    lastReason = "white background not sufficiently visible";
                    ReleaseMatList(acceptedFrames); acceptedFrames.Clear();
                    DetectionPerformanceLog.Add("white background not yet visible; continue within same deadline");
                    continue;
                }

                // Cloned because frameGray is overwritten on the next iteration; the clones are
                // released in the finally block.
                acceptedFrames.Add(frameGray.clone());
                lastReason = "collecting verified white exposures";
                DetectionPerformanceLog.Add($"accepted white exposure {acceptedFrames.Count}/{ImpactTemporalMedianFrames}");
                // The median and range builders handle exactly three frames and return null for
                // any other count.
                if (acceptedFrames.Count >= ImpactTemporalMedianFrames)
                {
                    foreach (Mat accepted in acceptedFrames)
                    {
                        // Each accepted frame is blurred in place before combining, so the median
                        // works on smoothed values.
                        blurWrapper(accepted, accepted);
                    }
                    Mat settledBackground = BuildTemporalMedianImpactImage(acceptedFrames);
                    // This object holds the range image from the last settled background; the old
                    // one is released before it is replaced.
                    lastSettledTemporalNoise?.release();
                    lastSettledTemporalNoise = BuildTemporalRangeImage(acceptedFrames);
                    // Background brightness is measured only inside the shooting-area mask, giving
                    // the mean stored in backgroundImageAverageColor.
                    ImageQualityMetrics acceptedMetrics = GetImageQualityMetrics(settledBackground, whiteValidationMask);
                    backgroundImageAverageColor = acceptedMetrics.Mean;
                    // The median is copied into frameGray and is also returned as its own Mat,
                    // which the caller then owns.
                    settledBackground.copyTo(frameGray);
                    lastWhiteImageSettlingSucceeded = true;
                    timer.Stop();
                    GaltedorLog.Essential($"White background accepted: frames={capturedFrames} accepted={acceptedFrames.Count}/{ImpactTemporalMedianFrames} elapsed={timer.Elapsed.TotalSeconds:0.00}s whiteArea={lastWhiteArea:0.0}% whiteTiles={lastWhiteTiles}/{lastWhiteFrame} mean={acceptedMetrics.Mean:0.00} contrast={acceptedMetrics.Contrast:0.00} clipped={acceptedMetrics.ClippedPercent:0.00}% scope=shooting-area; no frame-equality or shift gate");
                    DetectionPerformanceLog.Add("median from three verified white exposures; no extra capture");
                    return settledBackground;
                }
            }

            // Timeout path: nothing is stored, and the earlier background and noise image stay as
            // they were.
            timer.Stop();
            string timeoutSummary =
                $"frames={capturedFrames} accepted={acceptedFrames.Count}/{ImpactTemporalMedianFrames} elapsed={timer.Elapsed.TotalSeconds:0.00}s whiteArea={lastWhiteArea:0.0}% tiles={lastWhiteTiles}/{lastWhiteFrame} reason={lastReason}";
            Debug.LogWarning(
                "White background timeout: " + timeoutSummary +
                "; no second attempt; previous background/masks retained");
            if (!string.IsNullOrEmpty(timeoutErrorReason))
            {
                // The error frame is saved only when a stage reason was supplied; captured is the
                // last frame read, or null if none arrived.
                SavePersistentCameraErrorFrame(timeoutErrorReason, captured, timeoutSummary, whiteReference);
            }
            // A debug image of the last rejected frame is written only for a positive attempt
            // number.
            if (whiteDebugAttempt > 0 && captured != null && !captured.empty())
            {
                using (Mat failedGray = new Mat())
                {
                    if (captured.channels() == 1)
                    {
                        captured.copyTo(failedGray);
                    }
                    else
                    {
                        Imgproc.cvtColor(captured, failedGray, Imgproc.COLOR_BGR2GRAY);
                    }
                    // Metrics stay at their default when the failed frame's size differs from the
                    // mask, since masked metrics need matching sizes.
                    ImageQualityMetrics failedMetrics = failedGray.rows() != whiteValidationMask.rows() || failedGray.cols() != whiteValidationMask.cols() ? default : GetImageQualityMetrics(failedGray, whiteValidationMask);
                    imageProvider.GetCurrentParameters(out int dbgE, out int dbgG, out int dbgB);
                    SaveOperatingWhiteTransitionDebug(whiteDebugAttempt, failedGray, failedMetrics, dbgE, dbgG, dbgB, $"abgelehnt: {whiteDebugContext ?? timeoutErrorReason}; Weissflaeche={lastWhiteArea:0.0}%; Bilder={acceptedFrames.Count}/3; Timeout", false);
                }
            }
            return null;
            }
        }
        finally
        {
            // Releases the accepted clones on every exit path; the returned median is a separate
            // Mat and is not in this list.
            ReleaseMatList(acceptedFrames);
            imageProvider.PauseGrabbing = originalPause;
        }
    }

    // Operating-condition white image retained across impact captures. It is deliberately
    // not a calibration asset and not persisted; it is usable when present and non-empty.
    private static bool IsComparableWhiteReference(Mat reference)
    {
        // A reference is comparable only when it is non-null and non-empty.
        return reference != null && !reference.empty();
    }
    /// <summary>
    /// Picks a white reference in priority order. With preferCurrentBackground set, a usable
    /// backgroundImage wins; otherwise the calibration reference comes first and backgroundImage is
    /// the fallback. Null means neither one is usable.
    /// </summary>
    private Mat GetTrustedWhiteReference(bool preferCurrentBackground)
    {
        if (preferCurrentBackground && IsComparableWhiteReference(backgroundImage))
        {
            return backgroundImage;
        }
        if (IsComparableWhiteReference(calibrationOperatingWhiteReference))
        {
            return calibrationOperatingWhiteReference;
        }
        return IsComparableWhiteReference(backgroundImage) ? backgroundImage : null;
    }
    // A white-image change that only differs by exposure level, staying below about 16 gray
    // levels over the known white area, is a normal characteristic of this camera. Keep this
    // local and explicit instead of silently changing the existing object/color threshold.
    private bool IsWhiteFrameStructurallyCompatible(Mat currentFrame, Mat referenceFrame, out double changedPercent, out double meanDifference, Mat scoringMaskOverride = null)
    {
        // The outputs stay at -1 and the result is true when no comparison is possible: reference
        // missing, current frame missing or empty, or sizes differ.
        changedPercent = -1.0;
        meanDifference = -1.0;
        if (!IsComparableWhiteReference(referenceFrame) || currentFrame == null || currentFrame.empty() ||
            currentFrame.rows() != referenceFrame.rows() || currentFrame.cols() != referenceFrame.cols())
        {
            return true;
        }

        Mat absoluteDifference = new Mat();
        Core.absdiff(referenceFrame, currentFrame, absoluteDifference);
        // A caller-supplied mask or the shooting-area mask is used as is; a full all-255 mask is
        // created only when neither exists, and only that one is released here.
        Mat whiteStructuralMask = scoringMaskOverride ?? GetShootingAreaMask(absoluteDifference.size());
        bool ownsMask = whiteStructuralMask == null;
        if (whiteStructuralMask == null)
        {
            whiteStructuralMask = new Mat(absoluteDifference.size(), CvType.CV_8UC1, new Scalar(255.0));
        }
        // Max(1) keeps the percentage finite for an empty mask. With 10000 mask pixels of which
        // 500 changed, changedPercent is 5.
        int whiteAreaPixels = Math.Max(1, Core.countNonZero(whiteStructuralMask));
        // Mean absolute gray difference over the masked pixels only.
        meanDifference = Core.mean(absoluteDifference, whiteStructuralMask).val[0];

        Mat significantDifference = new Mat();
        // Differences above 16 gray levels count as significant; at most 8% of the
        // white area may change, so a visible background change still fails.
        Imgproc.threshold(absoluteDifference, significantDifference, WhiteImageStructuralDifferenceThreshold, 255.0, Imgproc.THRESH_BINARY);
        // Only significant pixels inside the scoring mask are counted.
        Core.bitwise_and(significantDifference, whiteStructuralMask, significantDifference);
        changedPercent = Core.countNonZero(significantDifference) * 100.0 / whiteAreaPixels;

        absoluteDifference.release();
        significantDifference.release();
        if (ownsMask) whiteStructuralMask.release();
        // Both the changed-area limit and the mean-difference limit must hold for the frames to
        // count as compatible.
        return changedPercent <= WhiteImageStructuralChangedPercentLimit && meanDifference <= WhiteImageStructuralMeanDifferenceLimit;
    }

    // A physical white-state change can saturate a large part of the shooting area even
    // though the logical exposure is valid. Restore a usable separation before the
    // operating white image is accepted, using cheap ordered steps: reduce brightness,
    // then reduce gain, then darken one exposure step.
    private void CorrectWhiteImageExposure(Mat frameGray, ref double curBrightness, ref ImageQualityMetrics finalMetrics)
    {
        // Nothing to do when 18% or less of the white area is clipped; otherwise up to four
        // correction steps run while clipping stays above 18%.
        if (finalMetrics.ClippedPercent <= 18.0) return;
        for (int correction = 0; correction < 4 && finalMetrics.ClippedPercent > 18.0; correction++)
        {
            imageProvider.GetCurrentParameters(out int actualExposure, out int actualGain, out int actualBrightness);
            int correctedExposure = actualExposure, correctedGain = actualGain, correctedBrightness = actualBrightness;
            // Worked example: brightness 120 and gain 20 step to brightness 100, then 80, then
            // gain 10, then gain 0, and exposure is lowered only once brightness is at or below 80
            // and gain is 0.
            if (actualBrightness > 80) correctedBrightness = Math.Max(80, actualBrightness - 20);
            else if (actualGain > 0) correctedGain = Math.Max(0, actualGain - 10);
            else correctedExposure = actualExposure - 1;
            if (correctedExposure == actualExposure && correctedGain == actualGain && correctedBrightness == actualBrightness) break;
            CalibrationCameraParameters denseWhiteParameters = new CalibrationCameraParameters(correctedExposure, correctedGain, correctedBrightness);
            ApplyCalibrationCameraParameters(denseWhiteParameters);
            Debug.Log($"White image clipping {finalMetrics.ClippedPercent:0.00}% too high; trying {denseWhiteParameters}");
            // Re-measures after each change; curBrightness and finalMetrics reach the caller
            // through ref, so the caller sees the last measurement.
            finalMetrics = ReadSettledGrayFrame(frameGray, 3, Math.Max(8, imageProvider.Fps / 2), out curBrightness);
            Debug.Log($"White image exposure check: col={curBrightness:0.00} mean={finalMetrics.Mean:0.00} contrast={finalMetrics.Contrast:0.00} clipped={finalMetrics.ClippedPercent:0.00}%");
        }
    }

    /// <summary>
    /// Per-pixel median of three as max(min(a,b), min(max(a,b),c)). For a=200, b=180, c=190: min
    /// 180, max 200, min(200,190)=190, and max(180,190)=190 is the median.
    /// </summary>
    private static Mat BuildTemporalMedianImpactImage(IList<Mat> frames)
    {
        if (frames == null || frames.Count != 3) return null;
        using (Mat firstData = new Mat(), secondData = new Mat(), thirdData = new Mat())
        {
            Core.min(frames[0], frames[1], firstData);
            Core.max(frames[0], frames[1], secondData);
            Core.min(secondData, frames[2], thirdData);
            Mat median = new Mat();
            Core.max(firstData, thirdData, median);
            return median;
        }
    }

    /// <summary>
    /// Per-pixel spread of three frames, max minus min. For 200, 180 and 190 the range is 20;
    /// because max is never below min, the subtraction cannot go negative.
    /// </summary>
    private static Mat BuildTemporalRangeImage(IList<Mat> frames)
    {
        if (frames == null || frames.Count != 3) return null;
        using (Mat firstMin = new Mat(), firstMax = new Mat(), thirdMin = new Mat(), thirdMax = new Mat())
        {
            Core.min(frames[0], frames[1], firstMin);
            Core.max(frames[0], frames[1], firstMax);
            Core.min(firstMin, frames[2], thirdMin);
            Core.max(firstMax, frames[2], thirdMax);
            Mat range = new Mat();
            Core.subtract(thirdMax, thirdMin, range);
            return range;
        }
    }

    /// <summary>
    /// Uses a 9x9 Gaussian kernel for 4K cameras and 5x5 otherwise; sigma 0 lets OpenCV derive
    /// sigma from the kernel size.
    /// </summary>
    private void blurWrapper(Mat src, Mat dst)
    {
        Size kernelSize = new Size(5, 5);
        if (is4KCamera) kernelSize = new Size(9, 9);
        Imgproc.GaussianBlur(src, dst, kernelSize, 0, 0);
    }

    // Average n frames to suppress per-frame noise (float accumulation + /= n).
    private Mat getAverageImage(int numFrames)
    {
        // The caller's pause state is restored just before returning.
        bool originalPause = imageProvider.PauseGrabbing;
        imageProvider.PauseGrabbing = true;

        Mat accumulator = null;
        Mat frameGray = new Mat();
        Mat blurredGray = new Mat();

        for (int i = 0; i < numFrames; i++)
        {
            Mat frame = imageProvider.getImage(0);

            // The float accumulator is sized from the first frame, so all later frames must have
            // the same size.
            if (accumulator == null)
            {
                accumulator = Mat.zeros(frame.size(), CvType.CV_32FC1);
            }

            // Input frames are expected in BGR and are converted to gray and blurred before
            // accumulation.
            Imgproc.cvtColor(frame, frameGray, Imgproc.COLOR_BGR2GRAY);
            blurWrapper(frameGray, blurredGray);
            Imgproc.accumulate(blurredGray, accumulator);
        }

        accumulator /= numFrames;

        Mat result = new Mat();
        // Conversion back to 8-bit rounds the float mean; for pixel values 100, 101 and 103 the
        // mean 101.33 becomes 101.
        accumulator.convertTo(result, CvType.CV_8UC1);

        imageProvider.PauseGrabbing = originalPause;

        return result;
    }

    /// <summary>
    /// Builds the PlayerPrefs key, for example
    /// "Galtedor.ArucoGeometry.v1.&lt;context&gt;|frame=1920x1080|focus=40|screen=1920x1080". A
    /// change in any part makes geometry saved under the old key unreachable.
    /// </summary>
    private string GetIntrinsicGeometryKey(Size size)
    {
        imageProvider.GetCurrentOpticalParameters(out int focus, out _);
        // Key scoped to the storage context, frame size, focus and screen size.
        return "Galtedor.ArucoGeometry.v1." + perspectiveOutputCorrectionStorageContext +
            $"|frame={size.width}x{size.height}|focus={focus}|screen={screenWidth}x{screenHeight}";
    }

    /// <summary>
    /// Accepts only a 3x3 matrix with 14 finite distortion coefficients. Focal lengths must lie
    /// between 0.1 and 10 times the image size (for width 1920, fx between 192 and 19200), the
    /// principal point must fall inside the image, and the bottom row must be 0, 0, 1.
    /// </summary>
    private static bool IsValidIntrinsicGeometry(Mat matrix, Mat distortion, Size size)
    {
        if (matrix == null || matrix.empty() || matrix.rows() != 3 || matrix.cols() != 3 ||
            distortion == null || distortion.empty() || distortion.total() != 14) return false;
        double[] matrixData = new double[9];
        matrix.get(0, 0, matrixData);
        double[] distortionData = new double[14];
        distortion.get(0, 0, distortionData);
        foreach (double value in matrixData) if (double.IsNaN(value) || double.IsInfinity(value)) return false;
        foreach (double value in distortionData) if (double.IsNaN(value) || double.IsInfinity(value)) return false;
        return matrixData[0] > size.width * 0.1 && matrixData[0] < size.width * 10.0 &&
               matrixData[4] > size.height * 0.1 && matrixData[4] < size.height * 10.0 &&
               matrixData[2] >= 0.0 && matrixData[2] < size.width &&
               matrixData[5] >= 0.0 && matrixData[5] < size.height &&
               Math.Abs(matrixData[6]) < 0.000000001 && Math.Abs(matrixData[7]) < 0.000000001 &&
               Math.Abs(matrixData[8] - 1.0) < 0.000000001;
    }

    public bool TryRestoreIntrinsicGeometry(Mat suppliedMatrix, Mat suppliedDistortion)
    {
        // Cleared first, so every false return leaves the camera without restored intrinsic
        // geometry.
        HasIntrinsicGeometry = false;
        // The key is recomputed from the current frame size and focus, so a stored profile is only
        // found for the same camera setup.
        Size size = imageProvider.getImage(0).size();
        // Invoked after restore has selected camera/slot/focus; read the current tuple.
        intrinsicGeometryStorageKey = GetIntrinsicGeometryKey(size);
        string json = PlayerPrefs.GetString(intrinsicGeometryStorageKey, "");
        if (string.IsNullOrEmpty(json))
        {
            Debug.Log("No validated ArUco geometry for this camera/resolution/focus; measuring geometry with stored exposure/gain/brightness");
            return false;
        }
        StoredIntrinsicGeometry stored;
        // Malformed JSON is caught here and reported as a failed restore.
        try { stored = JsonUtility.FromJson<StoredIntrinsicGeometry>(json); }
        catch (ArgumentException) { return false; }
        // The stored record must be version 1 and hold exactly 9 matrix values and 14 distortion
        // values.
        if (stored == null || stored.version != 1 || stored.matrix == null || stored.matrix.Length != 9 ||
            stored.distortion == null || stored.distortion.Length != 14) return false;
        using (Mat matrix = new Mat(3, 3, CvType.CV_64FC1))
        using (Mat distortion = new Mat(1, 14, CvType.CV_64FC1))
        {
            matrix.put(0, 0, stored.matrix);
            distortion.put(0, 0, stored.distortion);
            // The stored values go through the same plausibility checks as freshly calibrated
            // geometry before they are used.
            if (!IsValidIntrinsicGeometry(matrix, distortion, size)) return false;
            // A directly supplied geometry must not conflict with the validated local geometry.
            if (suppliedMatrix != null && !suppliedMatrix.empty())
            {
                if (!IsValidIntrinsicGeometry(suppliedMatrix, suppliedDistortion, size)) return false;
                // Distortion is reshaped to one row so it can be compared element by element with
                // the 1x14 stored row. Any difference above 1e-7 rejects the restore and forces
                // recalibration.
                using (Mat distortionRow = suppliedDistortion.reshape(1, 1))
                if (Core.norm(suppliedMatrix, matrix, Core.NORM_INF) > 0.0000001 ||
                    Core.norm(distortionRow, distortion, Core.NORM_INF) > 0.0000001)
                {
                    Debug.Log("Stored frontend geometry differs from validated local profile; recalibrating geometry");
                    return false;
                }
            }
            // Only now does the provider receive the restored matrix and distortion.
            imageProvider.SetCameraMatrix(matrix, distortion);
        }
        HasIntrinsicGeometry = true;
        Debug.Log("Restored validated ArUco camera matrix and distortion; field homography and independent points will be measured again");
        return true;
    }

    private void SaveIntrinsicGeometry()
    {
        // Saves only after geometry exists, perspective control has succeeded, and a key was set
        // by IntrinsicMatrixStart or TryRestoreIntrinsicGeometry.
        if (!HasIntrinsicGeometry || !perspectiveControlSucceeded || string.IsNullOrEmpty(intrinsicGeometryStorageKey)) return;
        imageProvider.GetCameraMatrix(out Mat matrix, out Mat distortion);
        StoredIntrinsicGeometry stored = new StoredIntrinsicGeometry { matrix = new double[9], distortion = new double[14] };
        matrix.get(0, 0, stored.matrix);
        distortion.get(0, 0, stored.distortion);
        string json = JsonUtility.ToJson(stored);
        PlayerPrefs.SetString(intrinsicGeometryStorageKey, json);
        // PlayerPrefs.Save writes the new entry to disk right away instead of waiting for
        // application exit.
        PlayerPrefs.Save();
        // Mirror the ArUco geometry into the report folder alongside the
        // recognition images so the debug archive is self-contained.
        if (WriteDebugImages) System.IO.File.WriteAllText(System.IO.Path.Combine(DEBUG_IMAGE_PATH, "aruco_geometry.json"), json);
        Debug.Log("Validated ArUco geometry saved separately from legacy five-point correction");
    }

    /// <summary>
    /// Begins a calibration session: it drops any current geometry from the provider, fixes the
    /// storage key for this frame size and focus, and empties the lists that IntrinsicMatrixImage
    /// fills.
    /// </summary>
    public void IntrinsicMatrixStart(GridBoard board)
    {
        HasIntrinsicGeometry = false;
        imageProvider.SetCameraMatrix(null, null);
        // Scope to the active camera/resolution/view/focus.
        intrinsicGeometryStorageKey = GetIntrinsicGeometryKey(imageProvider.getImage(0).size());
        // Native corner Mats from an earlier session are released before the list is replaced.
        ReleaseMatList(detectedCorners);
        arucoBoard = board;
        detectedCorners = new List<Mat>();
        detectedIds = new List<int>();
        markerCounters = new List<int>();
        arucoCount = 0;
    }

    public void IntrinsicMatrixImage()
    {
        // Cloned so that the debug marker drawing does not change the provider's buffer.
        using (Mat captured = imageProvider.getImage(2).clone())
        {
            // The size of the last captured view is the image size passed to calibration in
            // IntrinsicMatrixEnd.
            imageSize = captured.size();
            Mat frameGray = new Mat();
            Imgproc.cvtColor(captured, frameGray, Imgproc.COLOR_BGR2GRAY);
            List<Mat> rejectedCorners = new List<Mat>();

            MatOfInt ids = new MatOfInt();
            List<Mat> corners = new List<Mat>();
            DetectorParameters parameters = DetectorParameters.create();
            // Sub-pixel corner refinement, with a tighter accuracy target and more iterations,
            // gives more precise corners for calibration.
            parameters.cornerRefinementMethod = Aruco.CORNER_REFINE_SUBPIX;
            parameters.cornerRefinementMinAccuracy = 0.01;
            parameters.cornerRefinementMaxIterations = 80;
            Aruco.detectMarkers(frameGray, arucoBoard.dictionary, corners, ids, parameters, rejectedCorners);
            // Uses the known board layout to recover markers that were first rejected, and adds
            // them to corners and ids.
            Aruco.refineDetectedMarkers(frameGray, arucoBoard, corners, ids, rejectedCorners);

            // Accept only images with more than four detected markers.
            if (ids.height() > 4)
            {
                // Ownership of the accepted corner Mats passes to detectedCorners. markerCounters
                // records how many markers this view added, so calibration can split the flat
                // corner and id lists back into views.
                detectedCorners.AddRange(corners);
                detectedIds.AddRange(ids.toList());
                markerCounters.Add(ids.height());
            }

            if (WriteDebugImages)
            {
                Singleton<SmartCamera>.Instance.SaveImage("raw_aruco" + arucoCount.ToString(), false, captured);
                Aruco.drawDetectedMarkers(captured, corners, ids, new Scalar(0.0, 0.0, 255.0));
                Singleton<SmartCamera>.Instance.SaveImage("aruco" + arucoCount.ToString(), false, captured);
            }

            // Corners from views with four or fewer markers were not kept, so they are released
            // here; five markers would have been kept.
            if (ids.height() <= 4) ReleaseMatList(corners);
            // Increases for every processed image, accepted or not, so debug file names stay
            // unique.
            arucoCount++;
            frameGray.release();
            ids.Dispose();
            parameters.Dispose();
            ReleaseMatList(rejectedCorners);
        }
    }

    // Returns:
    // - calibration reprojection error (the operational check)
    // - 99999.9 on an OpenCV exception
    // - double.PositiveInfinity when there are too few board views or the
    //   resulting geometry is rejected — a distinct result, so callers can
    //   tell "calibration impossible, retry with revised framing" apart from
    //   a usable reprojection error.
    public double IntrinsicMatrixEnd()
    {
        // Six valid board views are the accepted lower limit.
        if (markerCounters == null || markerCounters.Count < 6)
        {
            // With too few views, the collected corners are released and the list emptied, and
            // PositiveInfinity marks calibration as impossible.
            ReleaseMatList(detectedCorners);
            detectedCorners?.Clear();
            Debug.LogError("Intrinsic geometry rejected: fewer than six usable board observations");
            return Double.PositiveInfinity;
        }

        using (Mat cameraMatrix = new Mat())
        using (Mat distCoeffs = new Mat())
        {
        // Per-view extrinsics; only the camera matrix and distortion are kept.
        List<Mat> rvecs = new List<Mat>(), tvecs = new List<Mat>();

        // Converts the flat id list and the per-view counts into Mat form for
        // calibrateCameraAruco; the local markerCounters shadows the field.
        using (MatOfInt ids = new MatOfInt())
        {
            ids.fromList(detectedIds);
            using (MatOfInt markerCounters = new MatOfInt())
            {
                markerCounters.fromList(this.markerCounters);

                double repError = 99999.9;
                try
                {
                    // The rational, thin-prism and tilted models together give OpenCV's
                    // 14-coefficient distortion vector, which is the length
                    // IsValidIntrinsicGeometry requires.
                    repError = Aruco.calibrateCameraAruco(detectedCorners, ids, markerCounters, arucoBoard,
                        imageSize, cameraMatrix, distCoeffs, rvecs, tvecs,
                        Calib3d.CALIB_RATIONAL_MODEL | Calib3d.CALIB_THIN_PRISM_MODEL | Calib3d.CALIB_TILTED_MODEL);
                    Debug.Log("Aruco calibration result: " + repError.ToString());
                }
                catch (CvException ex)
                {
                    Debug.Log("Error calibrating intrinsic camera matrix");
                    Debug.Log(ex);
                    // An OpenCV failure returns 99999.9 before any validity check; the finally
                    // block still runs.
                    return 99999.9;
                }
                finally
                {
                    // Per-view rotations and translations and all collected corners are released
                    // whether calibration succeeded or threw.
                    ReleaseMatList(rvecs); ReleaseMatList(tvecs);
                    // detectedCorners are no longer referenced by the recognition flow.
                    ReleaseMatList(detectedCorners);
                    detectedCorners.Clear();
                }

                // Rejects a non-finite error, an error above 10 pixels, or an implausible matrix;
                // for example, an error of 0.4 with a valid matrix is accepted.
                if (Double.IsNaN(repError) || Double.IsInfinity(repError) || repError > 10.0 ||
                    !IsValidIntrinsicGeometry(cameraMatrix, distCoeffs, imageSize))
                {
                    Debug.LogError("Intrinsic geometry rejected: invalid matrix or excessive board reprojection error");
                    return Double.PositiveInfinity;
                }

                Debug.Log("Camera matrix:");
                Debug.Log(cameraMatrix.dump());
                // Once the provider holds the new geometry and the flag is set,
                // SaveIntrinsicGeometry can store it after perspective control succeeds.
                imageProvider.SetCameraMatrix(cameraMatrix, distCoeffs);
                HasIntrinsicGeometry = true;

                // Sanity capture: the undistorted frame should match the physically
                // determinable marker/reference geometries.
                if (WriteDebugImages)
                {
                    // Taken after SetCameraMatrix, so it shows the frame with the new geometry
                    // applied.
                    Mat testImage = imageProvider.getImage(0);
                    SaveImage("undistorted_test", false, testImage);
                }

                return repError;
            }
        }
        }
    }

    /// <summary>
    /// Reads the provider's current camera matrix and distortion into the out parameters.
    /// </summary>
    public void GetCameraMatrix(out Mat camMatrix, out Mat distCoeff)
    {
        imageProvider.GetCameraMatrix(out camMatrix, out distCoeff);
    }

    /// <summary>
    /// Forwards the autofocus switch to the image provider.
    /// </summary>
    public void SetAutoFocus(bool value)
    {
        imageProvider.SetAutoFocus(value);
    }
}
