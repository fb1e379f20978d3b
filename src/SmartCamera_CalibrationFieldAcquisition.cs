/*
 * Coroutine that calibrates a perspective mapping from camera image to screen using projected
 * ArUco markers. It shows the base pattern, waits for camera parameters to settle, then on each
 * frame converts the image to grayscale, detects markers and computes a transform from their
 * detected positions to their known screen positions. Five consecutive successful transforms are
 * averaged into PerspectiveTransform, after which screen corners are mapped, the shooting mask is
 * reset, autofocus is turned off and IsCalibrated is set. A failed frame clears the running sum,
 * and the attempt stops after a bounded number of frames.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UtilsModule;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public partial class SmartCamera : Singleton<SmartCamera>
{
    private IEnumerator AcquireCalibrationField(Mat frameGray, Action<ImageGenerator.CalibrationProjectionPattern> showPattern)
    {
        // When already calibrated, the existing matrix is kept and nothing is shown.
        if (IsCalibrated)
            yield break;

        showPattern?.Invoke(ImageGenerator.CalibrationProjectionPattern.Base);

        // Steps the settling coroutine by hand, yielding one frame per step, so it finishes before
        // sampling starts.
        IEnumerator settling = WaitForCameraParameterSettling(frameGray, "ArUco field acquisition", 2, CalibrationSettlingMaxFrames);
        while (settling.MoveNext())
            yield return null;

        yield return null;

        using (MatOfPoint2f markerPositionsScreenSpace = getMarkerPositionsScreenSpace(screenWidth, screenHeight))
        using (Mat transformSum = Mat.zeros(3, 3, CvType.CV_64FC1))
        {
            List<int> markerIds = new List<int>();
            int consecutiveCompleteFrames = 0;
            // Frame budget: with CalibrationSettlingAbsoluteMaxFrames below a camera Fps of 30,
            // this gives 30 * 8 = 240 frames.
            int remainingFrames = Math.Max(CalibrationSettlingAbsoluteMaxFrames, imageProvider.Fps) * 8;
            Stopwatch stopwatch = Stopwatch.StartNew();
            int frameCount = 0;

            while (!IsCalibrated && remainingFrames-- > 0)
            {
                yield return null;

                frameCount++;
                Imgproc.cvtColor(imageProvider.getImage(0), frameGray, Imgproc.COLOR_BGR2GRAY);

                List<Mat> corners = null;
                Mat ids = null;
                try
                {
                    try
                    {
                        // A missed detection breaks the run, so the sum is cleared and only
                        // unbroken runs are averaged.
                        if (!FindArUcoMarkers(frameGray, out corners, out ids, true))
                        {
                            consecutiveCompleteFrames = 0;
                            transformSum.setTo(new Scalar(0));
                            continue;
                        }

                        Converters.Mat_to_vector_int(ids, markerIds);

                        using (MatOfPoint2f markerPositionsWorldSpace = getMarkerPositionsWorldSpace(markerIds, corners))
                        using (Mat transform = Imgproc.getPerspectiveTransform(markerPositionsWorldSpace, markerPositionsScreenSpace))
                        {
                            Core.add(transformSum, transform, transformSum);
                            consecutiveCompleteFrames++;
                            // The average is taken only when the fifth transform in a row has been
                            // summed; setting IsCalibrated then ends the loop.
                            if (consecutiveCompleteFrames != 5)
                                continue;

                            if (PerspectiveTransform != null)
                                PerspectiveTransform.release();

                            // Element-wise mean of the five summed 3x3 matrices; the previous
                            // matrix was released just above.
                            PerspectiveTransform = transformSum / (double)consecutiveCompleteFrames;

                            cornersWorldSpace = transformPointsToWorldSpace(new List<Point>
                            {
                                new Point(0, 0),
                                new Point(screenWidth, 0),
                                new Point(0, screenHeight),
                                new Point(screenWidth, screenHeight)
                            });

                            ResetShootingAreaMask();
                            imageProvider.SetAutoFocus(false);
                            IsCalibrated = true;

                            Debug.Log("Perspective transform matrix:");
                            Debug.Log(PerspectiveTransform.dump());
                        }
                    }
                    catch (CvException e)
                    {
                        // An invalid marker set is treated like a missed detection and restarts
                        // the run.
                        consecutiveCompleteFrames = 0;
                        transformSum.setTo(new Scalar(0));
                        Debug.Log("Ignoring invalid projected ArUco marker set during perspective calibration: " + e.Message);
                    }
                }
                finally
                {
                    // Runs on every path, including continue, so each frame's corner and id mats
                    // are freed.
                    ReleaseMatList(corners);
                    if (ids != null)
                        ids.Dispose();
                }
            }

            Debug.Log(string.Format(
                "ArUco field acquisition completed: accepted={0} frames={1} consecutiveCompleteFrames={2}/5 elapsedMs={3:0.0}; camera parameters unchanged",
                IsCalibrated, frameCount, consecutiveCompleteFrames, stopwatch.Elapsed.TotalMilliseconds));
        }
    }
}
