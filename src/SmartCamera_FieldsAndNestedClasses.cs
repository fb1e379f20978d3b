/*
 * Keeps the shared state and helper types that calibration and impact detection work from: status
 * text, evidence per arrow candidate, edge-detector thresholds and lists of reference points.
 * CalibrationGeometryState copies the camera's perspective, intrinsic matrices and corner points
 * so they can be put back later. GeometryValidationResult scores how far nine test crosses and
 * nine hit markers miss their targets against a scale. PerspectiveOutputCorrectionModel shifts a
 * screen point by a displacement blended over four triangles fanned around a centre point.
 * WhiteBackgroundCheck builds per-tile brightness thresholds once from a reference frame and
 * projection, then judges each later frame against them.
 */
using DG.Tweening;
using Newtonsoft.Json.Linq;
using OpenCVForUnity.Aruco;
using OpenCVForUnity.Calib3dModule;
using OpenCVForUnity.ContribModule;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.DnnModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.UnityUtils;
using OpenCVForUnity.UnityUtils.Helper;
using OpenCVForUnity.XimgprocModule;
using SimpleFileBrowser;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Vuplex.WebView;
using Rect = OpenCVForUnity.CoreModule.Rect;


public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Like the other status texts below, this starts as an empty string rather than null and can
    /// only be set from inside SmartCamera.
    /// </summary>
    public string CalibrationError
    {
        get;
        private set;
    } = "";
    public string CalibrationWarning
    {
        get;
        private set;
    } = "";
    public string CalibrationGeometrySummary
    {
        get;
        private set;
    } = "";
    private string perspectiveOutputCorrectionStorageContext = "unknown-camera";
    private double calibrationOperatingWhiteMean = -1;
    private double calibrationOperatingWhiteClippedPercent = -1;
    public string LastImpactAbortReason
    {
        get;
        private set;
    } = "";
    private readonly Dictionary<ArrowCandidate, NewObjectEvidence> impactObjectEvidence =
        new Dictionary<ArrowCandidate, NewObjectEvidence>();
    private readonly Dictionary<ArrowCandidate, NewObjectEvidence> impactLocalObjectEvidence =
        new Dictionary<ArrowCandidate, NewObjectEvidence>();
    private readonly List<ImpactDifferenceBody> impactDifferenceBodies = new List<ImpactDifferenceBody>();
    private readonly List<Point> impactOutputDiagnosticKnownWorldPoints = new List<Point>();
    private List<Point> oldImpactsWorldSpace = new List<Point>();
    private List<Point> cornersWorldSpace = new List<Point>();
    private int whiteDebugImpactCounter = -1;
    /// <summary>
    /// Plain holder with no release method, so the native Contour matrix must be released by
    /// whoever creates or drops the body.
    /// </summary>
    private class ImpactDifferenceBody
    {
        public MatOfPoint Contour;
        public Rect Bounds;
        public Point[] Outline;
        public ArrowCandidate EvidenceCandidate;
        public Point[] ProtectionRectangle;
        public double ProtectionThreshold;
    }
    /// <summary>
    /// Snapshot of calibration geometry. Every native matrix is cloned on capture, so later changes
    /// to the camera do not alter the snapshot. Apply clones the perspective again, so the same
    /// snapshot can be applied more than once and disposed without freeing the camera's live
    /// transform.
    /// </summary>
    private sealed class CalibrationGeometryState : IDisposable
    {
        private readonly Mat perspective;
        private readonly Mat matrix;
        private readonly Mat distortion;
        private readonly List<Point> corners;
        private readonly bool hasIntrinsic;
        private readonly string storageKey;
        public CalibrationGeometryState(SmartCamera camera)
        {
            // Unlike Apply, this calls clone without a null check, so the camera must already hold
            // a perspective transform when a snapshot is taken.
            perspective = camera.PerspectiveTransform.clone();
            Mat cameraMatrix;
            Mat distortionCoefficients;
            camera.imageProvider.GetCameraMatrix(out cameraMatrix, out distortionCoefficients);
            // The provider may return no intrinsics; the null stays null and is handed back
            // unchanged by Apply.
            matrix = cameraMatrix?.clone();
            distortion = distortionCoefficients?.clone();
            // Each point is rebuilt so the snapshot does not share Point objects with the camera's
            // list.
            corners = camera.cornersWorldSpace.ConvertAll(point => new Point(point.x, point.y));
            hasIntrinsic = camera.HasIntrinsicGeometry;
            storageKey = camera.intrinsicGeometryStorageKey;
        }
        public void Apply(SmartCamera camera)
        {
            // The snapshot's own matrix and distortion instances are passed on here without
            // cloning.
            camera.imageProvider.SetCameraMatrix(matrix, distortion);
            // The current transform's native memory is freed before the field is overwritten with
            // the snapshot's clone.
            camera.PerspectiveTransform?.release();
            camera.PerspectiveTransform = perspective.clone();
            camera.cornersWorldSpace = corners.ConvertAll(point => new Point(point.x, point.y));
            camera.HasIntrinsicGeometry = hasIntrinsic;
            camera.intrinsicGeometryStorageKey = storageKey;
            // The output correction and shooting-area mask are reset only after all geometry is
            // restored, and the camera is marked calibrated last.
            camera.ClearPerspectiveOutputCorrection();
            camera.ResetShootingAreaMask();
            camera.IsCalibrated = true;
        }
        public void Dispose()
        {
            perspective.Dispose();
            matrix?.Dispose();
            distortion?.Dispose();
        }
    }
    /// <summary>
    /// Accuracy report for one geometry. The error fields start at positive infinity, so anything
    /// that was never measured counts as incomplete and fails every target.
    /// </summary>
    private sealed class GeometryValidationResult
    {
        public readonly string Name;
        public int Points;
        public int Rings;
        public double Mean = double.PositiveInfinity;
        public double Maximum = double.PositiveInfinity;
        public double RingMean = double.PositiveInfinity;
        public double RingMaximum = double.PositiveInfinity;
        public string Failure = "";
        public GeometryValidationResult(string name)
        {
            Name = name;
        }
        public bool Complete
        {
            get
            {
                // Complete needs exactly nine crosses and nine rings, no failure text, and four
                // errors that are finite and non-negative.
                return Points == 9 && Rings == 9 && string.IsNullOrEmpty(Failure) && FiniteError(Mean) &&
                       FiniteError(Maximum) && FiniteError(RingMean) && FiniteError(RingMaximum);
            }
        }
        /// <summary>
        /// Rejects negative, infinite and NaN errors.
        /// </summary>
        private static bool FiniteError(double error)
        {
            return error >= 0d && !double.IsInfinity(error) && !double.IsNaN(error);
        }
        public double Quality(double scale)
        {
            if (!Complete) { return double.PositiveInfinity; }
            // The targets are a mean error of 2·scale and a maximum error of 4·scale, and the
            // result is the worst ratio against them. Example with scale 1, means 1.5 and 1.0, and
            // maxima 3 and 5: max(1.5/2, 5/4) = 1.25, which is above 1, so the targets are not
            // met.
            return Math.Max(Math.Max(Mean, RingMean) / (2d * scale), Math.Max(Maximum, RingMaximum) / (4d * scale));
        }
        public bool MeetsTargets(double scale)
        {
            return Complete && Quality(scale) <= 1d;
        }
        public string DescribeForConfirmation(bool refined, double scale)
        {
            // Chooses one of three endings: targets met, complete but missed, or incomplete.
            string targetState = MeetsTargets(scale)
                ? "met."
                : Complete
                    ? "not met. The displayed geometry remains active."
                    : "check incomplete. Accuracy not confirmed.";
            return string.Format(CultureInfo.InvariantCulture,
                "Geometry in use: {0}.\nTest crosses: {1}/9; mean/maximum deviation: {2}.\nHit markers: {3}/9; mean/maximum deviation: {4}.\nAccuracy targets: mean {5:0.00} px / maximum {6:0.00} px; {7}",
                refined ? "Refined geometry" : "Basic geometry", Points, FormatErrors(Mean, Maximum), Rings,
                FormatErrors(RingMean, RingMaximum), 2d * scale, 4d * scale, targetState);
        }
        /// <summary>
        /// Both values must be finite to be printed, so the default infinity shows as "not
        /// measured".
        /// </summary>
        private static string FormatErrors(double mean, double maximum)
        {
            if (!double.IsNaN(mean) && !double.IsInfinity(mean) && !double.IsNaN(maximum) && !double.IsInfinity(maximum))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:0.00}/{1:0.00} px", mean, maximum);
            }
            return "not measured";
        }
        /// <summary>
        /// Log form of the report. Unlike the confirmation text, this uses the current culture and
        /// prints the raw values, including infinity.
        /// </summary>
        public string Describe()
        {
            return string.Format(
                "crosses={0}/9 mean/max={1:0.00}/{2:0.00}px rings={3}/9 mean/max={4:0.00}/{5:0.00}px failure={6}",
                Points, Mean, Maximum, Rings, RingMean, RingMaximum, Failure);
        }
    }
    /// <summary>
    /// These public fields can be edited in the Unity inspector. The aperture is the Sobel kernel
    /// size passed to Canny.
    /// </summary>
    public int CannyThresholdA = 40;
    public int CannyThresholdB = 200;
    public int CannyApertureSize = 3;
    /// <summary>
    /// The secondary thresholds are half of the primary pair (20/100 against 40/200).
    /// </summary>
    private int ImpactSecondaryCannyThresholdA
    {
        get;
        set;
    } = 20;
    private int ImpactSecondaryCannyThresholdB
    {
        get;
        set;
    } = 100;
    // Average color of the solid backgrund image. used to detect whether the screen is showing the solid background image
    private double backgroundImageAverageColor = -1;
    private OpenCVForUnity.CoreModule.Mat matEdges = new OpenCVForUnity.CoreModule.Mat();
    private OpenCVForUnity.CoreModule.Mat matAbsDiff = new OpenCVForUnity.CoreModule.Mat();
    private int calibrationSettlingFrameBudget = 9;
    private int calibrationPatternSettlingFrameBudget = 9;
    private int calibrationSettlingDiscardFrames = 3;
    private string selectedCalibrationReason = "";
    private int selectedFocus = -1;
    private int selectedWhiteBalance = -1;
    private string lastArucoSeenIds = "";
    private string lastArucoMissingIds = "";
    private string lastArucoUnexpectedIds = "";
    /// <summary>
    /// Because this is a struct, each read hands out a copy, and the shared start values cannot be
    /// changed through it.
    /// </summary>
    private static readonly CalibrationCameraParameters CalibrationStartParameters =
        new CalibrationCameraParameters(-6, 0, 128);
    private static readonly int[] ProjectedArUcoMarkerIds = new int[] { 1, 3, 5, 7 };
    private struct CalibrationCameraParameters
    {
        public int Exposure;
        public int Gain;
        public int Brightness;
        public CalibrationCameraParameters(int exposure, int gain, int brightness)
        {
            Exposure = exposure;
            Gain = gain;
            Brightness = brightness;
        }
        public override string ToString()
        {
            return string.Format("exposure={0} gain={1} brightness={2}", Exposure, Gain, Brightness);
        }
    }
    /// <summary>
    /// LockedScoringMask is a native matrix that this class does not release.
    /// </summary>
    private class ArUcoFieldSearchState
    {
        public bool Succeeded;
        public CalibrationCameraParameters LockedParameters;
        public Mat LockedScoringMask;
    }
    /// <summary>
    /// Confirmed needs two successful validations. The attempt and capture counters are tracked
    /// apart and do not affect it.
    /// </summary>
    private class ProjectedMarkerValidationState
    {
        public int Attempts;
        public int CaptureAttempts;
        public int UnstableCaptures;
        public int Successes;
        public double LastScore;
        public ProjectileVisibilityMetrics LastMetrics;
        public bool Confirmed
        {
            get { return Successes >= 2; }
        }
    }
    /// <summary>
    /// Release frees each mask and sets it to null, so a second call does nothing and later
    /// null-conditional uses skip freed masks.
    /// </summary>
    private class ArrowChangeDebugData
    {
        public OpenCVForUnity.CoreModule.Mat StrongMask;

        public OpenCVForUnity.CoreModule.Mat MediumMask;
        public OpenCVForUnity.CoreModule.Mat WeakMask;

        public OpenCVForUnity.CoreModule.Mat CannyEdges;

        public OpenCVForUnity.CoreModule.Mat DirectCandidateMask;
        public OpenCVForUnity.CoreModule.Mat RejectedDirectMask;

        public OpenCVForUnity.CoreModule.Mat LocalStrongPlanAMask;

        public bool WeakGrowthRestricted;

        public int RestrictedWeakComponentCount;

        public void Release()
        {
            StrongMask?.release();
            MediumMask?.release();
            WeakMask?.release();
            CannyEdges?.release();
            DirectCandidateMask?.release();
            RejectedDirectMask?.release();
            LocalStrongPlanAMask?.release();
            StrongMask = null;
            MediumMask = null;
            WeakMask = null;
            CannyEdges = null;
            DirectCandidateMask = null;
            RejectedDirectMask = null;
            LocalStrongPlanAMask = null;
        }
    }
    /// <summary>
    /// Five matched points, the four corners plus the centre at index 4, define four triangles that
    /// fan out from the centre. A screen point is moved by the blended camera-to-output
    /// displacement of the triangle that holds it, which gives a piecewise-linear correction.
    /// </summary>
    private sealed class PerspectiveOutputCorrectionModel
    {
        public static readonly string[] PointLabels = { "tl", "tr", "bl", "br", "c" };
        /// <summary>
        /// Each row starts with the centre: (c,tl,tr), (c,tr,br), (c,br,bl) and (c,bl,tl).
        /// </summary>
        private static readonly int[,] TrianglePointIndices = { { 4, 0, 1 }, { 4, 1, 3 }, { 4, 3, 2 }, { 4, 2, 0 } };
        public readonly Point[] CameraPoints;
        public readonly Point[] OutputPoints;
        /// <summary>
        /// The inputs are deep-copied, so later edits to the caller's arrays do not change the
        /// model.
        /// </summary>
        public PerspectiveOutputCorrectionModel(Point[] cameraPoints, Point[] outputPoints)
        {
            CameraPoints = CopyPoints(cameraPoints);
            OutputPoints = CopyPoints(outputPoints);
        }
        public bool IsValid
        {
            get
            {
                // Both arrays must have exactly five points. Only the camera-side triangles are
                // checked, each needing twice its area to be at least 0.001 in size, while the
                // output points are not checked.
                if (CameraPoints == null || OutputPoints == null ||
                    CameraPoints.Length != PointLabels.Length || OutputPoints.Length != PointLabels.Length)
                {
                    return false;
                }
                for (int triangle = 0; triangle < TrianglePointIndices.GetLength(0); triangle++)
                {
                    Point first = CameraPoints[TrianglePointIndices[triangle, 0]];
                    Point second = CameraPoints[TrianglePointIndices[triangle, 1]];
                    Point third = CameraPoints[TrianglePointIndices[triangle, 2]];
                    if (Math.Abs(TriangleAreaTwice(first, second, third)) < 0.001) { return false; }
                }
                return true;
            }
        }
        public PerspectiveOutputCorrectionModel Clone()
        {
            return new PerspectiveOutputCorrectionModel(CameraPoints, OutputPoints);
        }
        /// <summary>
        /// If the point lies inside a triangle (all weights at least −1e−6), the search stops
        /// there. Otherwise the triangle with the largest smallest weight wins, which is the one
        /// the point lies least far outside. On failure the output equals the input.
        /// </summary>
        public bool TryTransform(Point baseScreenPoint, out Point outputPoint)
        {
            outputPoint = baseScreenPoint;
            if (!IsValid) { return false; }
            int selectedTriangle = -1;
            double selectedMinimum = double.MinValue;
            double selectedFirstWeight = 0;
            double selectedSecondWeight = 0;
            double selectedThirdWeight = 0;
            for (int triangle = 0; triangle < TrianglePointIndices.GetLength(0); triangle++)
            {
                int firstIndex = TrianglePointIndices[triangle, 0];
                int secondIndex = TrianglePointIndices[triangle, 1];
                int thirdIndex = TrianglePointIndices[triangle, 2];
                double firstWeight;
                double secondWeight;
                double thirdWeight;
                if (!TryGetBarycentricWeights(baseScreenPoint, CameraPoints[firstIndex], CameraPoints[secondIndex],
                        CameraPoints[thirdIndex], out firstWeight, out secondWeight, out thirdWeight))
                {
                    continue;
                }
                double minimum = Math.Min(firstWeight, Math.Min(secondWeight, thirdWeight));
                // Since the search starts at double.MinValue, the first triangle with usable
                // weights is always taken, and a tie moves the pick to the later triangle.
                if (minimum >= selectedMinimum)
                {
                    selectedTriangle = triangle;
                    selectedMinimum = minimum;
                    selectedFirstWeight = firstWeight;
                    selectedSecondWeight = secondWeight;
                    selectedThirdWeight = thirdWeight;
                }
                if (minimum >= -0.000001) { break; }
            }
            if (selectedTriangle < 0) { return false; }
            int selectedFirst = TrianglePointIndices[selectedTriangle, 0];
            int selectedSecond = TrianglePointIndices[selectedTriangle, 1];
            int selectedThird = TrianglePointIndices[selectedTriangle, 2];
            // Clamping and renormalising keep outside points from being extrapolated. Example:
            // weights (0.6, 0.5, −0.1) clamp to (0.6, 0.5, 0), sum to 1.1, and become about
            // (0.545, 0.455, 0), so only the two nearest vertices' displacements are blended.
            selectedFirstWeight = Math.Max(0, Math.Min(1, selectedFirstWeight));
            selectedSecondWeight = Math.Max(0, Math.Min(1, selectedSecondWeight));
            selectedThirdWeight = Math.Max(0, Math.Min(1, selectedThirdWeight));
            double weightSum = selectedFirstWeight + selectedSecondWeight + selectedThirdWeight;
            if (weightSum < 0.000001) { return false; }
            selectedFirstWeight /= weightSum;
            selectedSecondWeight /= weightSum;
            selectedThirdWeight /= weightSum;
            Point firstDelta = new Point(
                OutputPoints[selectedFirst].x - CameraPoints[selectedFirst].x,
                OutputPoints[selectedFirst].y - CameraPoints[selectedFirst].y);
            Point secondDelta = new Point(
                OutputPoints[selectedSecond].x - CameraPoints[selectedSecond].x,
                OutputPoints[selectedSecond].y - CameraPoints[selectedSecond].y);
            Point thirdDelta = new Point(
                OutputPoints[selectedThird].x - CameraPoints[selectedThird].x,
                OutputPoints[selectedThird].y - CameraPoints[selectedThird].y);
            // The blended displacement is added to the input point. Inside a triangle this equals
            // the weighted sum of the output points, and outside it keeps the point and shifts it
            // by the clamped blend.
            outputPoint = new Point(
                baseScreenPoint.x + firstDelta.x * selectedFirstWeight + secondDelta.x * selectedSecondWeight +
                thirdDelta.x * selectedThirdWeight,
                baseScreenPoint.y + firstDelta.y * selectedFirstWeight + secondDelta.y * selectedSecondWeight +
                thirdDelta.y * selectedThirdWeight);
            return true;
        }
        /// <summary>
        /// Standard barycentric weights, with the third set to 1 minus the others so all three sum
        /// to 1. Example: triangle (0,0), (2,0), (0,2) with point (0.5,0.5) gives a denominator of
        /// 4, a first weight of (−1+3)/4 = 0.5, a second of 1/4 = 0.25 and a third of 0.25.
        /// </summary>
        private static bool TryGetBarycentricWeights(Point point, Point first, Point second, Point third,
            out double firstWeight, out double secondWeight, out double thirdWeight)
        {
            firstWeight = 0;
            secondWeight = 0;
            thirdWeight = 0;
            double denominator = (second.y - third.y) * (first.x - third.x) + (third.x - second.x) * (first.y - third.y);
            if (Math.Abs(denominator) < 0.000001) { return false; }
            firstWeight = ((second.y - third.y) * (point.x - third.x) + (third.x - second.x) * (point.y - third.y)) /
                          denominator;
            secondWeight = ((third.y - first.y) * (point.x - third.x) + (first.x - third.x) * (point.y - third.y)) /
                           denominator;
            thirdWeight = 1 - firstWeight - secondWeight;
            return true;
        }
        /// <summary>
        /// Signed value whose sign depends on winding order, which is why IsValid compares its
        /// absolute value.
        /// </summary>
        private static double TriangleAreaTwice(Point first, Point second, Point third)
        {
            return (second.x - first.x) * (third.y - first.y) - (second.y - first.y) * (third.x - first.x);
        }
        private static Point[] CopyPoints(Point[] points)
        {
            // A null input stays null, and IsValid then reports the model as invalid.
            if (points == null) { return null; }
            Point[] identity = new Point[points.Length];
            for (int index = 0; index < points.Length; index++)
            {
                identity[index] = new Point(points[index].x, points[index].y);
            }
            return identity;
        }
    }
    private struct OldArrowOverlapMetrics
    {
        public int CandidatePixels;
        public int ExactOverlapPixels;
        public int WobbleOverlapPixels;
        public int OutsideWobblePixels;
        /// <summary>
        /// Each fraction falls back to 0 when there are no candidate pixels, avoiding division by
        /// zero. Example: 150 exact-overlap pixels out of 200 give 0.75.
        /// </summary>
        public double ExactOverlapFraction
        {
            get { return CandidatePixels <= 0 ? 0 : (double)ExactOverlapPixels / CandidatePixels; }
        }
        public double WobbleOverlapFraction
        {
            get { return CandidatePixels <= 0 ? 0 : (double)WobbleOverlapPixels / CandidatePixels; }
        }
        public double OutsideWobbleFraction
        {
            get { return CandidatePixels <= 0 ? 0 : (double)OutsideWobblePixels / CandidatePixels; }
        }
    }
    /// <summary>
    /// Holds the chosen reference region and the rejection counts. Its masks and rejected contours
    /// are native, so Release must be called once the result is no longer used.
    /// </summary>
    private class CalibrationReferenceSearchResult
    {
        public readonly List<MatOfPoint> RejectedContours = new List<MatOfPoint>();
        public Rect SearchRect;
        public Mat SelectedMask;
        public Point SelectedCenter;
        public Rect SelectedBounds;
        public double SelectedArea;
        public double SelectedSignalMean;
        public double SelectedCoveragePercent;
        public double SelectedPrecisionPercent;
        public double SelectedExcessPercent;
        public double SelectedMatchScore;
        public Mat SelectedCrossMask;
        public double NoiseLevel;
        public double WeakThreshold;
        public double StrongThreshold;
        public bool SelectedTouchesSearchBorder;
        public int RejectedCount;
        public int RejectedSearchBorderCount;
        public int RejectedStripeShapeCount;
        public int RejectedOversizedCount;
        public int RejectedMissingSecondAxisCount;
        public int RejectedFillRatioCount;
        public int RejectedSmallAreaCount;
        public int RejectedEdgeSupportCount;
        public int RejectedWeakSignalCount;
        public int RejectedLowerScoreCount;
        public bool Found
        {
            // Found needs a non-empty mask and a positive area; a mask alone is not enough.
            get { return SelectedMask != null && !SelectedMask.empty() && SelectedArea > 0d; }
        }
        public void Release()
        {
            if (SelectedMask != null) { SelectedMask.release(); SelectedMask = null; }
            if (SelectedCrossMask != null) { SelectedCrossMask.release(); SelectedCrossMask = null; }
            // Every rejected contour is released and the list is cleared, so calling Release again
            // does not free them a second time.
            foreach (MatOfPoint contour in RejectedContours) { contour.release(); }
            RejectedContours.Clear();
        }
    }
    private class ArrowDetectionPassResult
    {
        public List<ArrowCandidate> Candidates = new List<ArrowCandidate>();
        public ArrowCandidate SelectedCandidate;
        public int ValidCandidateCount;
    }

    /// <summary>
    /// A grayscale patch stored row-major in Pixels with stride Width and placed at (X,Y) in the
    /// full image. PositiveLimit and NegativeLimit hold one limit per local row, for gradients that
    /// get brighter and darker downward.
    /// </summary>
    private sealed class SecondaryStripeContext
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public byte[] Pixels;
        public double[] PositiveLimit;
        public double[] NegativeLimit;

        public bool IsRepeatedHorizontalEdge(int x, int y, double strengthTolerance = 1d)
        {
            // Callers pass full-image coordinates. Border pixels of the patch are rejected because
            // the 3×3 Sobel window would reach outside it.
            x -= X;
            y -= Y;
            if (x < 1 || x >= Width - 1 || y < 1 || y >= Height - 1) { return false; }
            int index = y * Width + x;
            int gradientX =
                Pixels[index - Width + 1] + 2 * Pixels[index + 1] + Pixels[index + Width + 1] -
                Pixels[index - Width - 1] - 2 * Pixels[index - 1] - Pixels[index + Width - 1];
            int gradientY =
                Pixels[index + Width - 1] + 2 * Pixels[index + Width] + Pixels[index + Width + 1] -
                Pixels[index - Width - 1] - 2 * Pixels[index - Width] - Pixels[index - Width + 1];
            // A row whose limit is 0 or less never matches. Example: gy = 100, gx = 30 and a limit
            // of 120 pass, since 30 ≤ 35 and 100 ≤ 120·tolerance, while a stronger edge of gy =
            // 130 fails.
            double relativeLimit = gradientY > 0 ? PositiveLimit[y] : NegativeLimit[y];
            return gradientY != 0 && relativeLimit > 0d &&
                   Math.Abs(gradientX) <= Math.Abs(gradientY) * 0.35 &&
                   Math.Abs(gradientY) <= relativeLimit * strengthTolerance;
        }
    }

    /// <summary>
    /// Decides whether a frame shows the white background by comparing a brightness percentile
    /// inside fixed tiles of the fully white projected area with thresholds taken from a reference
    /// frame.
    /// </summary>
    private sealed class WhiteBackgroundCheck : IDisposable
    {
        private readonly OpenCVForUnity.CoreModule.Size size;
        private int referencePixels;
        public bool HasReference { get; }
        private readonly OpenCVForUnity.CoreModule.Mat gray = new OpenCVForUnity.CoreModule.Mat();
        private readonly OpenCVForUnity.CoreModule.Mat mask = new OpenCVForUnity.CoreModule.Mat();
        private readonly List<Tile> tiles = new List<Tile>();
        private struct Tile { public Rect Bounds; public int Pixels; public double MinimumWhite; }
        public WhiteBackgroundCheck(Mat reference, Mat projection)
        {
            // Images are shrunk to at most 480 columns and never enlarged. Example: 1920×1080
            // gives a scale of 0.25 and a size of 480×270.
            double scale = Math.Min(1d, 480d / reference.cols());
            size = new OpenCVForUnity.CoreModule.Size(Math.Round(reference.cols() * scale), Math.Round(reference.rows() * scale));
            using (Mat resizedReference = new Mat())
            {
                OpenCVForUnity.ImgprocModule.Imgproc.resize(reference, resizedReference, size, 0, 0,
                    OpenCVForUnity.ImgprocModule.Imgproc.INTER_AREA);
                OpenCVForUnity.ImgprocModule.Imgproc.resize(projection, mask, size, 0, 0,
                    OpenCVForUnity.ImgprocModule.Imgproc.INTER_AREA);
                // Only fully white projection pixels (255) remain in the mask.
                OpenCVForUnity.ImgprocModule.Imgproc.threshold(mask, mask, 254, 255,
                    OpenCVForUnity.ImgprocModule.Imgproc.THRESH_BINARY);
                int maskCount = OpenCVForUnity.CoreModule.Core.countNonZero(mask);
                // With no white pixels, HasReference keeps its default of false, the tile list
                // stays empty and IsWhite always returns false.
                if (maskCount == 0) { return; }
                Rect fullRect = OpenCVForUnity.ImgprocModule.Imgproc.boundingRect(mask);
                double fullMinimum = GetMaskedDifferencePercentile(resizedReference, mask, OperatingWhiteBackgroundPercentile);
                for (int yIndex = 0; yIndex < 4; yIndex++)
                {
                    for (int xIndex = 0; xIndex < 6; xIndex++)
                    {
                        // Each tile's right edge uses the same expression as the next tile's left
                        // edge, so integer division leaves no gaps. Example: a rect at x=10 that
                        // is 100 wide gives column edges at 10, 26, 43 and so on.
                        int left = fullRect.x + xIndex * fullRect.width / 6;
                        int top = fullRect.y + yIndex * fullRect.height / 4;
                        int right = fullRect.x + (xIndex + 1) * fullRect.width / 6;
                        int bottom = fullRect.y + (yIndex + 1) * fullRect.height / 4;
                        // A bounding rect narrower than 6 or shorter than 4 pixels gives empty
                        // tiles, which are skipped.
                        if (right <= left || bottom <= top) { continue; }
                        Rect bounds = new Rect(left, top, right - left, bottom - top);
                        using (Mat tileMask = mask.submat(bounds))
                        {
                            int pixelCount = OpenCVForUnity.CoreModule.Core.countNonZero(tileMask);
                            if (pixelCount < 16) { continue; }
                            using (Mat referenceTile = resizedReference.submat(bounds))
                            {
                                double minimum = GetMaskedDifferencePercentile(referenceTile, tileMask,
                                    OperatingWhiteBackgroundPercentile);
                                // Tiles whose reference brightness is below the absolute
                                // tolerance, or below 35% of the whole-area value, are too dark to
                                // test. Kept tiles store the reference value minus the larger of
                                // the absolute and relative tolerances.
                                if (minimum < Math.Max(OperatingWhiteAbsoluteTolerance, fullMinimum * 0.35)) { continue; }
                                tiles.Add(new Tile { Bounds = bounds, Pixels = pixelCount,
                                    MinimumWhite = minimum -
                                        Math.Max(OperatingWhiteAbsoluteTolerance, minimum * OperatingWhiteRelativeTolerance) });
                                referencePixels += pixelCount;
                            }
                        }
                    }
                }
                // A reference only counts if the kept tiles cover at least a quarter of the white
                // mask pixels.
                HasReference = tiles.Count > 0 && referencePixels >= maskCount * 0.25;
            }
        }
        /// <summary>
        /// Resizes the frame into the shared gray buffer, so it must be comparable to the
        /// reference. Coverage is the share of reference pixels in tiles that meet their
        /// thresholds. Example: 9,000 matched out of 10,000 gives 90%, which passes the 85% bar.
        /// </summary>
        public bool IsWhite(Mat frame, out double coveragePercent, out int whiteTiles, out int referenceTiles)
        {
            coveragePercent = 0d;
            whiteTiles = 0;
            referenceTiles = tiles.Count;
            if (!HasReference) { return false; }
            OpenCVForUnity.ImgprocModule.Imgproc.resize(frame, gray, size, 0, 0,
                OpenCVForUnity.ImgprocModule.Imgproc.INTER_AREA);
            int matchedPixels = 0;
            foreach (Tile tile in tiles)
            {
                using (Mat grayTile = gray.submat(tile.Bounds))
                using (Mat maskTile = mask.submat(tile.Bounds))
                {
                    if (GetMaskedDifferencePercentile(grayTile, maskTile, OperatingWhiteBackgroundPercentile) < tile.MinimumWhite)
                    {
                        continue;
                    }
                    whiteTiles++;
                    matchedPixels += tile.Pixels;
                }
            }
            // Math.Max guards the division when no reference pixels exist.
            coveragePercent = matchedPixels * 100d / Math.Max(1, referencePixels);
            return coveragePercent >= 85d;
        }
        /// <summary>
        /// Frees the two native buffers; the size and tiles need no release.
        /// </summary>
        public void Dispose()
        {
            gray.release();
            mask.release();
        }
    }

    /// <summary>
    /// Flattened intrinsic data for serialisation, with version defaulting to 1.
    /// </summary>
    [Serializable]
    private class StoredIntrinsicGeometry
    {
        public double[] matrix;
        public double[] distortion;
        public int version = 1;
    }

    private List<Point> lastPerspectiveControlDetectedWorldPoints = new List<Point>();
    private List<Point> lastPerspectiveControlExpectedWorldPoints = new List<Point>();
    private List<Point> lastPerspectiveOutputDetectedWorldPoints = new List<Point>();
}
