using OpenCVForUnity.CoreModule;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Measures the active geometry on patterns the calibration never saw. The nine validation
    /// crosses are found against a clean base and mapped to the screen (Points, Mean, Maximum);
    /// then a ring is shown where the active output mapping puts each found cross, and the ring
    /// centres found again give Rings, RingMean and RingMaximum. Unmeasured values stay infinite.
    /// </summary>
    private IEnumerator VerifyIndependentGeometry(
        Action<ImageGenerator.CalibrationProjectionPattern> showPattern,
        Action<List<Vector2>> showOutput,
        GeometryValidationResult result)
    {
        if (PerspectiveTransform == null || PerspectiveTransform.empty() || showPattern == null || showOutput == null)
        {
            result.Failure = "no geometry or projection callbacks";
            yield break;
        }
        List<ImageGenerator.CalibrationControlPoint> validationPoints =
            ImageGenerator.GetGeometryValidationPoints(screenWidth, screenHeight);
        Mat frameGray = new Mat();
        Mat baseFrame = null;
        Mat crossFrame = null;
        Mat ringFrame = null;
        try
        {
            // Two frames pass after each pattern switch so the change is shown before settling is judged.
            showPattern(ImageGenerator.CalibrationProjectionPattern.CleanBase);
            yield return null;
            yield return null;
            IEnumerator settling = WaitForCameraParameterSettling(frameGray, result.Name + " geometry validation base", 2, CalibrationSettlingMaxFrames);
            while (settling.MoveNext()) yield return null;
            baseFrame = imageProvider.getImage(0).clone();

            showPattern(ImageGenerator.CalibrationProjectionPattern.GeometryValidation);
            settling = WaitForProjectedPatternSettling(baseFrame, frameGray, result.Name + " geometry validation crosses", 2, 9, 0.010);
            while (settling.MoveNext()) yield return null;
            List<List<PerspectiveControlMatch>> crossMeasurements = new List<List<PerspectiveControlMatch>>();
            for (int repetition = 0; repetition < 3; repetition++)
            {
                if (repetition > 0) yield return null;
                crossFrame?.release();
                crossFrame = imageProvider.getImage(0).clone();
                crossMeasurements.Add(DetectPerspectiveControlMatches(crossFrame, validationPoints, baseFrame));
            }
            List<PerspectiveControlMatch> crosses = AggregatePerspectiveControlMatches(crossMeasurements, validationPoints);
            result.Points = crosses.Count;
            if (crosses.Count > 0) MeasureGeometryErrors(crosses.ConvertAll(match => match.ScreenErrorLength), out result.Mean, out result.Maximum);

            PerspectiveOutputCorrectionModel correction = UsesCorrectedPerspectiveOutput ? correctedPerspectiveOutputModel : null;
            List<Vector2> ringScreenPoints = new List<Vector2>();
            List<Point> predictedWorldPoints = new List<Point>();
            foreach (PerspectiveControlMatch cross in crosses)
            {
                Point output = TransformCameraPointToOutput(cross.ActualWorldPoint, PerspectiveTransform, correction);
                ringScreenPoints.Add(new Vector2((float)output.x, (float)output.y));
                predictedWorldPoints.Add(cross.ActualWorldPoint);
            }
            showOutput(ringScreenPoints);
            settling = WaitForProjectedPatternSettling(crossFrame, frameGray, result.Name + " geometry validation rings", 2, 9, 0.005);
            while (settling.MoveNext()) yield return null;
            List<List<PerspectiveOutputMatch>> ringMeasurements = new List<List<PerspectiveOutputMatch>>();
            for (int repetition = 0; repetition < 3; repetition++)
            {
                if (repetition > 0) yield return null;
                ringFrame?.release();
                ringFrame = imageProvider.getImage(0).clone();
                ringMeasurements.Add(DetectPerspectiveOutputMatches(ringFrame, crossFrame, crosses, ringScreenPoints,
                    predictedWorldPoints, PerspectiveTransform, correction, true));
            }
            List<PerspectiveOutputMatch> rings = AggregatePerspectiveOutputMatches(ringMeasurements, PerspectiveTransform, correction);
            result.Rings = rings.Count;
            if (rings.Count > 0) MeasureGeometryErrors(rings.ConvertAll(match => match.ScreenErrorLength), out result.RingMean, out result.RingMaximum);
            GaltedorLog.Essential("Independent geometry validation " + result.Name + ": " + result.Describe());
        }
        finally
        {
            showPattern(ImageGenerator.CalibrationProjectionPattern.CleanBase);
            frameGray.release();
            baseFrame?.release();
            crossFrame?.release();
            ringFrame?.release();
        }
    }

    private static void MeasureGeometryErrors(List<double> errors, out double mean, out double maximum)
    {
        double total = 0d;
        maximum = 0d;
        foreach (double error in errors)
        {
            total += error;
            maximum = Math.Max(maximum, error);
        }
        mean = total / errors.Count;
    }
}
