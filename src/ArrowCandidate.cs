/*
 * Holds one detected object region, built from one or more OpenCV contours, and derives its
 * geometry: pixel area, convex hull, bounding box, an estimated body width and an averaged lowest
 * boundary point. Each path that changes the contours (both constructors, SetCompleteContour,
 * MergeChild and AdoptAcceptedCannyContour) ends in calculateProperties, which recomputes that
 * geometry and clears the cached axis and orientation flags. The drawing methods read this
 * geometry and the measurement lists to overlay debug markers on an image, skipping candidates
 * already merged into another. Impact modes are stored as German strings and mapped to English
 * labels for display.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ArrowCandidate
{
    /// <summary>
    /// Always the first entry of SourceContours after any of the contour-setting paths; Hull is
    /// rebuilt from all source contours by calculateProperties.
    /// </summary>
    public OpenCVForUnity.CoreModule.MatOfPoint Contour;
    public OpenCVForUnity.CoreModule.MatOfPoint2f Hull;
    private byte[] shaftPixels;
    private byte[] shaftDarkening;
    private OpenCVForUnity.CoreModule.Rect shaftPixelBounds;
    private OpenCVForUnity.CoreModule.Point rejectedBodyPoint;
    private bool reverseShaftDirection;
    private double exitDirectionX;
    private double exitDirectionY;
    private bool exitOrientationEvaluated;
    private bool exitOrientationDebug;
    private string exitOrientationDecision;
    private List<PhysicalVArm> collisionShafts;
    private bool bodyAxisComputed;
    private bool bodyAxisMeasured;
    private LineSegment bodyAxis;
    private double bodyAxisWidth;
    private bool collisionAxisComputed;
    private LineSegment collisionAxis;
    private double collisionWidth;
    public OpenCVForUnity.CoreModule.Point BottommostPointWorldSpace;
    public OpenCVForUnity.CoreModule.Point BottommostPointScreenSpace;
    public OpenCVForUnity.CoreModule.Point ImpactCenterWorldSpace;
    private CandidateState state;
    private double actualPixelArea;
    private OpenCVForUnity.CoreModule.Rect boundingRect;
    private double hullArea;
    private OpenCVForUnity.CoreModule.Point usedContactCircleCenter;
    private OpenCVForUnity.CoreModule.Point proposedContactCircleCenter;
    private double proposedContactCircleDiameter;
    private OpenCVForUnity.CoreModule.Point proposedContactMaximumResidualPoint;
    private OpenCVForUnity.CoreModule.Point usedContactMaximumResidualPoint;
    /// <summary>
    /// Nullable so drawing can tell whether an exit segment was chosen; when set, A and B get
    /// separate cross markers in drawOnImage and DrawResultMarkers.
    /// </summary>
    private LineSegment? usedObjectExit;

    /// <summary>
    /// True only when the camera is ceiling mounted, an impact was oriented, no contact circle was
    /// accepted (diameter zero or below) and the shaft direction is reversed; any single false
    /// condition gives false.
    /// </summary>
    public bool HasConfirmedHitFromAbove(bool ceilingMounted)
    {
        return ceilingMounted && HasOrientedImpact && ContactCircleDiameter <= 0d && reverseShaftDirection;
    }

    /// <summary>
    /// Classifies the stored exit vector for a debug label, or returns an empty string when no
    /// oriented impact exists, a contact circle was accepted, or the vector is near zero (|x|+|y|
    /// below 0.001).
    /// </summary>
    public string GetDebugExitDirection(bool rotate180)
    {
        if (!HasOrientedImpact || ContactCircleDiameter > 0 || (System.Math.Abs(exitDirectionX) + System.Math.Abs(exitDirectionY)) < 0.001)
        {
            return string.Empty;
        }

        // Sideways when the vertical part is under a quarter of the horizontal, i.e. within about
        // 14 degrees of horizontal; for x=1, y=0.2 this gives sideways, for x=1, y=0.3 it falls
        // through.
        if (System.Math.Abs(exitDirectionY) < System.Math.Abs(exitDirectionX) * 0.25)
        {
            return "Austritt seitlich";
        }

        // Image y grows downward, so a negative y means the exit points up; rotate180 flips the
        // sign, turning y=-0.5 into +0.5 and the label into the downward one.
        if ((exitDirectionY * (rotate180 ? -1d : 1d)) < 0)
        {
            return "Austritt oben";
        }

        return "Austritt unten";
    }

    public readonly List<OpenCVForUnity.CoreModule.MatOfPoint> SourceContours = new List<OpenCVForUnity.CoreModule.MatOfPoint>();
    public readonly List<OpenCVForUnity.CoreModule.MatOfPoint> ObservedContours = new List<OpenCVForUnity.CoreModule.MatOfPoint>();
    public bool HasCompleteContour { get; private set; }
    public readonly HashSet<int> PreMaskBodyIds = new HashSet<int>();
    public readonly Dictionary<int, OpenCVForUnity.CoreModule.Point[]> DifferenceBodyOutlines = new Dictionary<int, OpenCVForUnity.CoreModule.Point[]>();
    public bool RequiresLocalNewEvidence { get; set; }
    public bool HasOrientedImpact { get; private set; }
    /// <summary>
    /// Maps each known German mode string to an English label; any other value is returned
    /// unchanged, so new modes still display.
    /// </summary>
    public string ImpactCenterModeEnglish
    {
        get
        {
            switch (ImpactCenterMode)
            {
                case "V-Mittellinienschnitt": return "paired-body centre-line intersection";
                case "Auflageflaechen-Mittelpunkt": return "contact-surface centre";
                case "Ausrichtung-Konturende": return "oriented contour endpoint";
                case "Plan-B-Rechteck": return "rectangle-guided object exit";
                case "V-Plan-B-Rechtecke": return "paired oriented rectangle centre-line intersection";
                case "Rechteck-Objektaustritt": return "rectangle object exit midpoint";
                case "Zwei-Schenkel-Objektaustritt": return "two-arm common outer exit midpoint";
                case "Noch-nicht-ausgerichtet": return "orientation pending";
                case "Vorlaeufige-Rechteckausrichtung": return "provisional rectangle orientation";
                case "Kantenpaar": return "paired edges";
                default: return ImpactCenterMode;
            }
        }
    }
    public string ImpactCenterMode { get; private set; } = "Noch-nicht-ausgerichtet";
    public double BodyWidth { get; private set; } = 1d;
    public bool HasProjectileEdgePair { get; private set; }
    public bool HasUsedLinePoints => usedLinePoints.Count > 0;
    public bool IsCandidate => state == CandidateState.STATE_CANDIDATE;
    /// <summary>
    /// True for every state except merged, so a merged child never gets its own label.
    /// </summary>
    public bool ShouldDrawDebugLabel => IsCandidate || state != CandidateState.STATE_MERGED;
    /// <summary>
    /// Pixel count supplied at construction or by merge/adoption, unlike ContourArea, which sums
    /// polygon areas and is recomputed on each read.
    /// </summary>
    public double Area => actualPixelArea;
    public double ContourArea
    {
        get
        {
            double area = 0d;
            foreach (var contour in SourceContours) area += System.Math.Abs(OpenCVForUnity.ImgprocModule.Imgproc.contourArea(contour));
            return area;
        }
    }
    public OpenCVForUnity.CoreModule.Rect BoundingRect => boundingRect;
    /// <summary>
    /// Guards the divisor at 1 so an empty or degenerate hull cannot divide by zero; for Area 200
    /// and hullArea 400 the ratio is 0.5.
    /// </summary>
    public double FillRatio => Area / Math.Max(1d, hullArea);
    public double ContactCircleDiameter { get; private set; }
    /// <summary>
    /// A fit was proposed (a centre exists) but not accepted (diameter not positive).
    /// </summary>
    public bool HasRejectedContactCircle => ContactCircleDiameter <= 0d && proposedContactCircleCenter != null;
    public bool HasOrientationMeasurements => usedEdgeMeasurements.Count > 0 || rejectedEdgeMeasurements.Count > 0 || usedContactRimMeasurements.Count > 0;
    public bool NeedsOrientationRepair => !HasOrientedImpact;
    private List<OpenCVForUnity.CoreModule.Point> usedLinePoints = new List<OpenCVForUnity.CoreModule.Point>();
    private readonly List<List<OpenCVForUnity.CoreModule.Point>> usedVPaths = new List<List<OpenCVForUnity.CoreModule.Point>>();
    private readonly List<LineSegment> usedVBridges = new List<LineSegment>();
    private List<LineSegment> rectangleBoundarySeeds = new List<LineSegment>();
    private readonly List<LineSegment> reconstructedBridges = new List<LineSegment>();
    public IReadOnlyList<LineSegment> ReconstructedBridges => reconstructedBridges;
    private List<LineSegment> bodyAxisSections = new List<LineSegment>();
    private List<PhysicalVArm> measuredPhysicalArms = new List<PhysicalVArm>();
    private readonly List<PhysicalVArm> measuredExitShafts = new List<PhysicalVArm>();
    private readonly List<LineSegment> usedEdgeMeasurements = new List<LineSegment>();
    private readonly List<OpenCVForUnity.CoreModule.Point> rejectedEdgeMeasurements = new List<OpenCVForUnity.CoreModule.Point>();
    private readonly List<OpenCVForUnity.CoreModule.Point> usedContactRimMeasurements = new List<OpenCVForUnity.CoreModule.Point>();
    private readonly List<OpenCVForUnity.CoreModule.Point> proposedContactRim = new List<OpenCVForUnity.CoreModule.Point>();
    private readonly List<OpenCVForUnity.CoreModule.Point> proposedContactSupports = new List<OpenCVForUnity.CoreModule.Point>();
    private readonly List<OpenCVForUnity.CoreModule.Point> usedContactFitRim = new List<OpenCVForUnity.CoreModule.Point>();
    public string PlateRejectionReason { get; private set; } = string.Empty;
    public string BranchDecision { get; private set; } = string.Empty;
    public string ShaftMeasurementDecision { get; private set; } = string.Empty;
    public string BranchRejectionDetails { get; private set; } = string.Empty;
    public string CannyDebugLabel { get; set; } = string.Empty;
    /// <summary>
    /// Write-only from outside: callers hand in the evidence mats, and only this class reads them.
    /// </summary>
    public OpenCVForUnity.CoreModule.Mat DifferenceEvidence { private get; set; }
    public OpenCVForUnity.CoreModule.Mat BeforeEvidence { private get; set; }
    public OpenCVForUnity.CoreModule.Mat AfterEvidence { private get; set; }
    private readonly List<List<OpenCVForUnity.CoreModule.Point>> usedOrientationRectangles = new List<List<OpenCVForUnity.CoreModule.Point>>();
    public OpenCVForUnity.CoreModule.Point[] ProtectionRectangle { get; set; }
    public double MinimumShaftContrast { get; set; }
    public bool CollectOrientationDebug { get; set; }
    private OpenCVForUnity.CoreModule.Point projectileEdgePairImpactCenter;
    /// <summary>
    /// A negative pixelArea (the default) means "compute it": the absolute contour area with a
    /// floor of 1; an explicit 0 is kept as 0.
    /// </summary>
    public ArrowCandidate(OpenCVForUnity.CoreModule.MatOfPoint contour, double pixelArea = -1)
    {
        Contour = contour;
        SourceContours.Add(contour);
        actualPixelArea = pixelArea >= 0 ? pixelArea : Math.Max(1d, Math.Abs(OpenCVForUnity.ImgprocModule.Imgproc.contourArea(contour)));
        calculateProperties();
    }


    public ArrowCandidate(List<OpenCVForUnity.CoreModule.MatOfPoint> contours, List<OpenCVForUnity.CoreModule.MatOfPoint> observed, int pixelArea)
    {
        SetCompleteContour(contours, observed, pixelArea);
    }

    /// <summary>
    /// An empty contour list returns at once and leaves every field as it was, including
    /// HasCompleteContour; otherwise both lists are replaced, not appended.
    /// </summary>
    public void SetCompleteContour(List<OpenCVForUnity.CoreModule.MatOfPoint> contours, List<OpenCVForUnity.CoreModule.MatOfPoint> observed, int pixelArea)
    {
        if (contours.Count == 0) return;
        SourceContours.Clear();
        SourceContours.AddRange(contours);
        ObservedContours.Clear();
        ObservedContours.AddRange(observed);
        Contour = contours[0];
        actualPixelArea = pixelArea;
        HasCompleteContour = true;
        calculateProperties();
    }

    public List<OpenCVForUnity.CoreModule.Point> GetObjectBoundaryPoints()
    {
        return GetAllPoints();
    }

    /// <summary>
    /// Recomputes all derived geometry from SourceContours; every contour change must end here, or
    /// Hull, bounds and BodyWidth would describe the previous contours.
    /// </summary>
    private void calculateProperties()
    {
        ImpactProcessingScope.Check("candidate-properties");
        // Both contour lists are handed to ImpactProcessingScope.Own before any geometry work.
        foreach (var contour in SourceContours) ImpactProcessingScope.Own(contour);
        foreach (var contour in ObservedContours) ImpactProcessingScope.Own(contour);
        // Marks the axes, collision shafts and exit orientation as not computed and clears
        // HasOrientedImpact, so nothing derived from the old contours counts as current.
        bodyAxisComputed = false;
        collisionAxisComputed = false;
        collisionShafts = null;
        exitOrientationEvaluated = false;
        HasOrientedImpact = false;
        double areaSum = 0;
        double lengthSum = 0;
        foreach (var contour in SourceContours)
        {
            areaSum += System.Math.Abs(OpenCVForUnity.ImgprocModule.Imgproc.contourArea(contour));
            lengthSum += contour.total();
        }
        // Estimates width as 2·area/perimeter, using point count as the perimeter: a thin strip of
        // width w and length L has area about w·L and about 2L boundary points, so area 300 with
        // 100 points gives 6; the result is floored at 1.
        BodyWidth = Math.Max(1d, 2d * areaSum / Math.Max(1d, lengthSum));

        var points = GetObjectBoundaryPoints();
        // With no boundary points the geometry is set to empty defaults and the width keeps its
        // computed value.
        if (points.Count == 0)
        {
            Hull = ImpactProcessingScope.Own(new OpenCVForUnity.CoreModule.MatOfPoint2f());
            BottommostPointWorldSpace = new OpenCVForUnity.CoreModule.Point();
            boundingRect = new OpenCVForUnity.CoreModule.Rect();
            hullArea = 0;
            return;
        }

        // Releases the previous native hull before a new one replaces it.
        Hull?.release();
        var matOfPoint = new OpenCVForUnity.CoreModule.MatOfPoint();
        matOfPoint.fromList(points);
        var hullIndices = new OpenCVForUnity.CoreModule.MatOfInt();
        // convexHull returns indices into the point list, which are mapped back to points so the
        // hull keeps the original coordinates.
        OpenCVForUnity.ImgprocModule.Imgproc.convexHull(matOfPoint, hullIndices);
        var indicesList = hullIndices.toList();
        var hullPoints = new List<OpenCVForUnity.CoreModule.Point>();
        foreach (var index in indicesList)
        {
            hullPoints.Add(points[index]);
        }
        Hull = ImpactProcessingScope.Own(new OpenCVForUnity.CoreModule.MatOfPoint2f());
        Hull.fromList(hullPoints);
        hullArea = Math.Abs(OpenCVForUnity.ImgprocModule.Imgproc.contourArea(Hull));

        // Very thin or sparse outlines make the ratio estimate unreliable; in that case the
        // shorter side of the minimum-area rectangle is used when it is larger.
        if (BodyWidth < 1.5d && hullArea > 1d)
        {
            var rotatedRect = OpenCVForUnity.ImgprocModule.Imgproc.minAreaRect(Hull);
            BodyWidth = Math.Max(BodyWidth, Math.Min(rotatedRect.size.width, rotatedRect.size.height));
        }

        boundingRect = OpenCVForUnity.ImgprocModule.Imgproc.boundingRect(matOfPoint);

        // Image y grows downward, so the largest y is the lowest point.
        double maxY = double.MinValue;
        for (int i = 0; i < points.Count; i++)
        {
            if (points[i].y > maxY) maxY = points[i].y;
        }

        // Points within 2 px of the lowest row count as the bottom, and their mean x is used; for
        // bottom points at x 50, 52, 54 with maxY 120 the result is (52, 120).
        var bottomPoints = new List<OpenCVForUnity.CoreModule.Point>();
        foreach (var p in points)
        {
            if (p.y >= maxY - 2)
                bottomPoints.Add(p);
        }

        double avgX = 0;
        foreach (var p in bottomPoints)
        {
            avgX += p.x;
        }

        BottommostPointWorldSpace = new OpenCVForUnity.CoreModule.Point(bottomPoints.Count > 0 ? avgX / bottomPoints.Count : points[0].x, maxY);

        matOfPoint.release();
        hullIndices.release();
    }

    public List<OpenCVForUnity.CoreModule.Point> GetAllPoints()
    {
        var all = new List<OpenCVForUnity.CoreModule.Point>();
        foreach (var contour in SourceContours)
        {
            all.AddRange(contour.toList());
        }
        return all;
    }

    /// <summary>
    /// The selected live candidate gets one colour; every other case gets the second colour, which
    /// the unselected and rejected drawing also uses.
    /// </summary>
    public OpenCVForUnity.CoreModule.Scalar GetDebugLabelColor(bool isSelectedCandidate = false)
    {
        if (IsCandidate && isSelectedCandidate)
            return new OpenCVForUnity.CoreModule.Scalar(255, 0, 0);

        return new OpenCVForUnity.CoreModule.Scalar(0, 0, 255);
    }

    /// <summary>
    /// Draws only live candidates in full; other non-merged states get just their contours, checked
    /// edges and area text, and merged ones draw nothing.
    /// </summary>
    public void drawOnImage(OpenCVForUnity.CoreModule.Mat image, bool isSelectedCandidate = false, bool drawText = true, OpenCVForUnity.CoreModule.Scalar contourColor = null)
    {
        if (IsCandidate)
        {
            var color = contourColor ?? GetDebugLabelColor(isSelectedCandidate);
            OpenCVForUnity.ImgprocModule.Imgproc.drawContours(image, SourceContours, -1, color, 1);
            if (isSelectedCandidate && HasCompleteContour) OpenCVForUnity.ImgprocModule.Imgproc.drawContours(image, ObservedContours, -1, new OpenCVForUnity.CoreModule.Scalar(180, 180, 180), 1);
            if (ProtectionRectangle != null)
            {
                // DrawDebugPath draws an open polyline, so the first corner is appended again to
                // close the rectangle.
                var path = new List<OpenCVForUnity.CoreModule.Point>(ProtectionRectangle) { ProtectionRectangle[0] };
                DrawDebugPath(image, path, new OpenCVForUnity.CoreModule.Scalar(0d, 130d, 0d));
            }

            foreach (var rectangle in usedOrientationRectangles) DrawDebugPath(image, rectangle, new OpenCVForUnity.CoreModule.Scalar(0d, 180d, 0d));
            if (usedVPaths.Count > 0)
            {
                DrawDebugPath(image, usedVPaths[0], new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 0d));
                if (usedVPaths.Count > 1) DrawDebugPath(image, usedVPaths[1], new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 255d));
                foreach (var path in usedVPaths) if (path.Count >= 2) { DrawPixelCross(image, path[0], new OpenCVForUnity.CoreModule.Scalar(160d, 160d, 0d), 3); DrawPixelCross(image, path[path.Count - 1], new OpenCVForUnity.CoreModule.Scalar(160d, 160d, 0d), 3); }
            }
            foreach (var bridge in usedVBridges) OpenCVForUnity.ImgprocModule.Imgproc.line(image, bridge.A, bridge.B, new OpenCVForUnity.CoreModule.Scalar(0d, 255d, 0d), 1);
            foreach (var point in usedLinePoints) DrawPixelCross(image, point, new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 0d), 3);
            DrawCheckedEdgeMeasurements(image);
            if (isSelectedCandidate && HasRejectedContactCircle)
            {
                // Uses OpenCV's shift of 8 fractional bits: the centre is scaled by 256 and the
                // radius by 128 (diameter/2·256), so a diameter of 10.5 becomes a radius value of
                // 1344 and draws at sub-pixel precision.
                OpenCVForUnity.ImgprocModule.Imgproc.circle(image, new OpenCVForUnity.CoreModule.Point(Math.Round(proposedContactCircleCenter.x * 256d), Math.Round(proposedContactCircleCenter.y * 256d)), (int)Math.Round(proposedContactCircleDiameter * 128d), new OpenCVForUnity.CoreModule.Scalar(0d, 165d, 255d), 1, OpenCVForUnity.ImgprocModule.Imgproc.LINE_8, 8);
                foreach (var point in proposedContactRim) DrawPixelCross(image, point, new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
                // The support lines and markers are drawn only when exactly three supports were
                // stored.
                if (proposedContactSupports.Count == 3)
                {
                    OpenCVForUnity.ImgprocModule.Imgproc.line(image, proposedContactSupports[0], proposedContactSupports[1], new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
                    DrawPixelCross(image, proposedContactSupports[0], new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 0d), 3);
                    DrawPixelCross(image, proposedContactSupports[1], new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 0d), 3);
                    DrawPixelCross(image, proposedContactSupports[2], new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 0d), 2);
                }
                if (proposedContactMaximumResidualPoint != null) DrawPixelCross(image, proposedContactMaximumResidualPoint, new OpenCVForUnity.CoreModule.Scalar(255d, 0d, 255d), 2);
            }
            if (usedContactCircleCenter != null && ContactCircleDiameter > 0)
            {
                OpenCVForUnity.ImgprocModule.Imgproc.circle(image, new OpenCVForUnity.CoreModule.Point(Math.Round(usedContactCircleCenter.x * 256d), Math.Round(usedContactCircleCenter.y * 256d)), (int)Math.Round(ContactCircleDiameter * 128d), new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 255d), 1, OpenCVForUnity.ImgprocModule.Imgproc.LINE_8, 8);
                foreach (var point in usedContactFitRim) DrawPixelCross(image, point, new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
            }
            if (ContactCircleDiameter > 0 && usedContactRimMeasurements.Count == 3)
            {
                OpenCVForUnity.ImgprocModule.Imgproc.line(image, usedContactRimMeasurements[0], usedContactRimMeasurements[1], new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
                DrawPixelCross(image, usedContactRimMeasurements[0], new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
                DrawPixelCross(image, usedContactRimMeasurements[1], new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
                DrawPixelCross(image, usedContactRimMeasurements[2], new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 0d), 2);
            }
            if (ContactCircleDiameter > 0 && usedContactMaximumResidualPoint != null) DrawPixelCross(image, usedContactMaximumResidualPoint, new OpenCVForUnity.CoreModule.Scalar(255d, 0d, 255d), 2);
            if (usedObjectExit.HasValue)
            {
                var exit = usedObjectExit.Value;
                OpenCVForUnity.ImgprocModule.Imgproc.line(image, exit.A, exit.B, new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
                DrawPixelCross(image, exit.A, new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 4);
                DrawPixelCross(image, exit.B, new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 0d), 3);
            }
            foreach (var bridge in reconstructedBridges)
            {
                OpenCVForUnity.ImgprocModule.Imgproc.line(image, bridge.A, bridge.B, new OpenCVForUnity.CoreModule.Scalar(0d, 255d, 0d), 1);
            }
            if (isSelectedCandidate && rejectedBodyPoint != null)
            {
                DrawPixelCross(image, rejectedBodyPoint, new OpenCVForUnity.CoreModule.Scalar(0d, 0d, 255d), 3);
            }
            if (isSelectedCandidate && HasOrientedImpact) DrawPixelCross(image, ImpactCenterWorldSpace, new OpenCVForUnity.CoreModule.Scalar(0d, 0d, 255d), 2);
            if (drawText)
            {
                // The area label is anchored at the averaged bottom point computed in
                // calculateProperties.
                OpenCVForUnity.ImgprocModule.Imgproc.putText(image, Area.ToString(), BottommostPointWorldSpace, 0, 1, color, 2, 16);
            }
        }
        else if (state != CandidateState.STATE_MERGED)
        {
            OpenCVForUnity.ImgprocModule.Imgproc.drawContours(image, SourceContours, -1, new OpenCVForUnity.CoreModule.Scalar(0, 0, 255), 1);
            DrawCheckedEdgeMeasurements(image);
            if (drawText)
            {
                OpenCVForUnity.ImgprocModule.Imgproc.putText(image, Area.ToString(), BottommostPointWorldSpace, 0, 1, new OpenCVForUnity.CoreModule.Scalar(0, 0, 255), 2, 16);
            }
        }
    }

    /// <summary>
    /// Accepted edge measurements are drawn as segments with endpoint crosses; rejected ones only
    /// as single crosses in a separate colour.
    /// </summary>
    private void DrawCheckedEdgeMeasurements(Mat image)
    {
        foreach (var segment in usedEdgeMeasurements)
        {
            OpenCVForUnity.ImgprocModule.Imgproc.line(image, segment.A, segment.B, new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
            DrawPixelCross(image, segment.A, new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
            DrawPixelCross(image, segment.B, new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 1);
        }
        foreach (var point in rejectedEdgeMeasurements) DrawPixelCross(image, point, new OpenCVForUnity.CoreModule.Scalar(255d, 0d, 255d), 1);
    }

    /// <summary>
    /// Fewer than two points draws nothing; each consecutive pair is joined, without closing the
    /// path.
    /// </summary>
    private static void DrawDebugPath(Mat image, List<OpenCVForUnity.CoreModule.Point> points, OpenCVForUnity.CoreModule.Scalar color)
    {
        if (points == null || points.Count < 2) return;
        for (int i = 1; i < points.Count; i++) OpenCVForUnity.ImgprocModule.Imgproc.line(image, points[i - 1], points[i], color, 1);
    }

    public void DrawResultMarkers(Mat image)
    {
        if (usedObjectExit.HasValue) { DrawPixelCross(image, usedObjectExit.Value.A, new OpenCVForUnity.CoreModule.Scalar(0d, 190d, 190d), 4); DrawPixelCross(image, usedObjectExit.Value.B, new OpenCVForUnity.CoreModule.Scalar(255d, 255d, 0d), 3); }
        DrawPixelCross(image, ImpactCenterWorldSpace, new OpenCVForUnity.CoreModule.Scalar(0d, 0d, 255d), 2);
    }

    /// <summary>
    /// Rounds the centre to whole pixels and draws a plus sign whose arms reach radius pixels each
    /// way; radius 3 at (10.4, 5.6) draws from (7,6) to (13,6) and from (10,3) to (10,9).
    /// </summary>
    public static void DrawPixelCross(Mat image, OpenCVForUnity.CoreModule.Point point, OpenCVForUnity.CoreModule.Scalar color, int radius)
    {
        var x = Math.Round(point.x);
        var y = Math.Round(point.y);
        OpenCVForUnity.ImgprocModule.Imgproc.line(image, new OpenCVForUnity.CoreModule.Point(x - radius, y), new OpenCVForUnity.CoreModule.Point(x + radius, y), color, 1);
        OpenCVForUnity.ImgprocModule.Imgproc.line(image, new OpenCVForUnity.CoreModule.Point(x, y - radius), new OpenCVForUnity.CoreModule.Point(x, y + radius), color, 1);
    }

    /// <summary>
    /// Absorbs a child into this candidate, marks the child merged so drawing skips it, and
    /// recomputes geometry from the combined contours.
    /// </summary>
    public void MergeChild(ArrowCandidate child)
    {
        RequiresLocalNewEvidence |= child.RequiresLocalNewEvidence;
        // Zero means unset: an unset parent takes the child's value, otherwise the smaller
        // positive value wins, so 20 and 12 give 12 while 20 and 0 keep 20.
        if (MinimumShaftContrast == 0d) MinimumShaftContrast = child.MinimumShaftContrast;
        else if (child.MinimumShaftContrast > 0d) MinimumShaftContrast = Math.Min(MinimumShaftContrast, child.MinimumShaftContrast);
        // If either side had a protection rectangle, it is rebuilt as the minimum-area rectangle
        // around both candidates' points, grown by 4 px in width and height (2 px per side).
        if (ProtectionRectangle != null || child.ProtectionRectangle != null)
        {
            var parentPoints = GetAllPoints();
            parentPoints.AddRange(child.GetAllPoints());
            using (var points = new OpenCVForUnity.CoreModule.MatOfPoint2f(parentPoints.ToArray()))
            {
                var rectangle = OpenCVForUnity.ImgprocModule.Imgproc.minAreaRect(points);
                rectangle.size.width += 4d;
                rectangle.size.height += 4d;
                ProtectionRectangle = new OpenCVForUnity.CoreModule.Point[4];
                rectangle.points(ProtectionRectangle);
            }
        }
        child.state = CandidateState.STATE_MERGED;
        SourceContours.AddRange(child.SourceContours);
        ObservedContours.AddRange(child.ObservedContours);
        HasCompleteContour |= child.HasCompleteContour;
        PreMaskBodyIds.UnionWith(child.PreMaskBodyIds);
        // On a duplicate body id the child's outline overwrites the parent's.
        foreach (var outline in child.DifferenceBodyOutlines) DifferenceBodyOutlines[outline.Key] = outline.Value;
        reconstructedBridges.AddRange(child.reconstructedBridges);
        // Pixel areas are summed rather than recomputed, so overlapping pixels would be counted
        // twice.
        actualPixelArea += child.actualPixelArea;
        calculateProperties();
    }

    public void AddReconstructedBridge(OpenCVForUnity.CoreModule.Point start, OpenCVForUnity.CoreModule.Point end)
    {
        reconstructedBridges.Add(new LineSegment(start, end));
    }

    /// <summary>
    /// Replaces the source contours with the outer contours found in a binary evidence mask;
    /// returns false and leaves the contours unchanged when the mask is null, empty or has no
    /// contours.
    /// </summary>
    public bool AdoptAcceptedCannyContour(OpenCVForUnity.CoreModule.Mat evidence)
    {
        // Cleared before the early returns, so even a failed adoption forces the body axis to be
        // recomputed.
        bodyAxisComputed = false;
        if (evidence == null || evidence.empty()) return false;
        var adoptedContours = new List<OpenCVForUnity.CoreModule.MatOfPoint>();
        // findContours runs on a clone so the caller's evidence mask stays untouched.
        var clone = evidence.clone();
        var hierarchy = new OpenCVForUnity.CoreModule.Mat();
        // RETR_EXTERNAL keeps only outer boundaries, and CHAIN_APPROX_NONE keeps every boundary
        // pixel, which the point-count width estimate in calculateProperties relies on.
        OpenCVForUnity.ImgprocModule.Imgproc.findContours(clone, adoptedContours, hierarchy, OpenCVForUnity.ImgprocModule.Imgproc.RETR_EXTERNAL, OpenCVForUnity.ImgprocModule.Imgproc.CHAIN_APPROX_NONE);
        clone.release(); hierarchy.release();
        if (adoptedContours.Count == 0) return false;
        SourceContours.Clear(); SourceContours.AddRange(adoptedContours);
        Contour = adoptedContours[0];
        // The area becomes the count of non-zero mask pixels, not the contour polygon area;
        // ObservedContours and HasCompleteContour are left as they were.
        actualPixelArea = OpenCVForUnity.CoreModule.Core.countNonZero(evidence);
        calculateProperties();
        return true;
    }
}
