using System.Collections.Generic;
using OpenCVForUnity.CoreModule;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// One scored camera setting of the projected-marker search.
    /// </summary>
    private struct ProjectedMarkerCandidateResult
    {
        public CalibrationCameraParameters Parameters;
        public int MarkerCount;
        public ImageQualityMetrics Metrics;
        public ProjectileVisibilityMetrics ProjectileMetrics;
        public double Score;
        public string SearchStage;
    }

    private enum CalibrationSearchAxis
    {
        Exposure,
        Gain,
        Brightness
    }

    private struct ImageQualityMetrics
    {
        public double Mean;
        public double Contrast;
        public double ClippedPercent;
    }

    /// <summary>
    /// How well the projected reference shapes show against the background for one camera
    /// setting. Hard rejections carry a reason and score -100000.
    /// </summary>
    private struct ProjectileVisibilityMetrics
    {
        public double CandidateScore;
        public bool IsHardRejected;
        public string HardRejectReason;
        public int CandidateCount;
        public double DetailPixelPercent, RawDetailPixelPercent, ObjectMean, BackgroundMean;
        public double BackgroundRange, WeakestBackgroundMean;
        public bool IsBackgroundWeak, IsBackgroundWeakSoft, IsStripeDemoted, IsPatternUnstable;
        public int ReferenceShapeCount;
        public double ReferenceShapeScore, ReferenceShapeAreaScore, ReferenceShapeBlackScore;
        public double ReferenceShapePlausibleAreaScore, ReferenceShapeUniformityScore;
        public double ReferenceShapeLocalContrastScore, ReferenceShapeWeakestLocalContrastScore;
        public double ReferenceShapeDiffScore, ReferenceShapeWeakestDiffScore;
        public double ReferenceShapePrecisionScore, ReferenceShapeWeakestPrecisionScore;
        public double ReferenceShapeExcessAreaPercent, ReferenceShapeWorstExcessAreaPercent;
        public int ReferenceShapeLocalRejectCount;
        public int ReferenceShapeFixedDetectorCount, ReferenceShapeDynamicDetectorCount, ReferenceShapeConfirmedDetectorCount;
        public List<ReferenceShapeDetection> ReferenceShapeDetections;
        public double ProfileStripeScore, ProfileStripeRowsPercent, ProfileStripeMaxResidual;
        public int StripeContourCount, StripeLineFragmentCount, StripeBandCount, TrueStripeLevel;
        public double StripeArtifactPercent, DominantStripeAngle, StripeSignalToReferenceRatio;
        public double DarkPixelPercent, HorizontalStripePercent, StripeRunPercent;
        public double EdgeLoadPercent, LargeAreaPercent, BlackClippedPercent, ClippedRoiPercent;
        public double ChangeNoisePercent, FalseChangePercent, ExpectedChangePercent;
        public double AverageZoneRecallPercent, PrimaryRecallPercent, WeakestZoneRecallPercent;
        public double BackgroundRepeatedChangePercent, BackgroundArtifactMaxArea;
        public int BackgroundArtifactCount, FineDamageCount;
        public int DynamicCannyLowThreshold, DynamicCannyHighThreshold;
        public double DynamicCannyNoiseGradient;
    }

    private struct ArUcoFieldCandidateResult
    {
        public CalibrationCameraParameters Parameters;
        public int ExpectedMarkerCount;
        public int DetectedMarkerCount;
        public double MarkerAreaPercent;
        public double FrameMean, FrameContrast, DetailScore, ClippedPercent;
        public double QualityScore, Score;
        public string SeenIds, MissingIds, UnexpectedIds;
        public string Stage;
    }

    private struct ArUcoCornerObservation
    {
        public int MarkerId;
        public Point OuterPoint;
        public CalibrationCameraParameters Parameters;
        public int FrameIndex;
        public double AreaPercent;
    }

    private struct CalibrationCannySettings
    {
        public int Low;
        public int High;
        public double NoiseGradient;
    }

    private class DebugTextAnnotation
    {
        public string Text;
        public Point Position;
        public double FontScale;
        public Scalar Color;
        public int Thickness;
        public bool KeepPositionAfterRotation;
    }

    private class ImpactDirectComponentInfo
    {
        public MatOfPoint Contour;
        public bool IsCompact, IsElongated, IsHorizontalBandLike, IsFieldSpanningBand;
    }

    private struct LineSegmentInfo
    {
        public Point Start, End;
        public double Length, Angle;
        public int AngleBucket, BandBucket;
    }

    private struct NewObjectEvidence
    {
        public int Rank;
        public double Score;
        public int NewPixels, ObjectPixels;
        public double Coherent, Added, Removed, OldFraction;
    }

    private class PerspectiveControlMatch
    {
        public string Label;
        public Point ScreenPoint, ExpectedWorldPoint, ActualWorldPoint;
        public double ScreenErrorX, ScreenErrorY, ScreenErrorLength;
    }

    private struct PerspectiveControlPairCandidate
    {
        public int ControlIndex;
        public int DetectedIndex;
        public double Distance;
    }

    private class PerspectiveOutputMatch
    {
        public string Label;
        public Point TargetWorldPoint, PredictedOutputWorldPoint, OutputScreenPoint, OutputWorldPoint;
        public double CameraErrorX, CameraErrorY, CameraErrorLength;
        public double PredictionErrorX, PredictionErrorY, PredictionErrorLength;
        public double ScreenErrorX, ScreenErrorY, ScreenErrorLength;
    }

    private struct ProfileStripeMetrics
    {
        public double StrongRowsPercent, MaxResidual, Score;
        public bool IsStripe;
        public int DirectContourCount, RepeatedLineFragmentCount, RepeatedBandCount;
    }

    private class ProjectedArucoDetection
    {
        public int MarkerId;
        public Mat Corners;
        public double AreaPercent;
        public bool IsGeometricallyRecovered;
    }

    private struct ProjectileEdgeGeometry
    {
        public double Length, Thickness, AxisX, AxisY, MeanX, MeanY;
        public Point ImpactEnd;
    }

    private class ReferenceShapeDetection
    {
        public string Label;
        public bool Found, FixedFound, DynamicFound, Confirmed;
        public string SelectedDetector;
        public Point ExpectedScreenPoint, ActualScreenPoint;
        public double AreaScore, BlackScore, ContrastScore, DiffScore, PrecisionScore, CombinedScore;
        public double Area, ExpectedArea, ExcessAreaPercent, ObjectMean;
    }

    private class StripeArtifactMetrics
    {
        public Mat Mask;
        public double PixelPercent, DominantAngle;
        public int LineFragmentCount, BandCount;
    }
}

/// <summary>
/// Frame formats named at the image provider calls; the provider reads the value as its skip count.
/// </summary>
public static class CameraColorFormat
{
    public const int FA_GRAY8 = 0;
    public const int FA_BGR8 = 0;
}
