/*
 * Decides, from measured contour geometry, whether two arrow candidates touch as end-to-end
 * continuations of one shaft or as arms meeting at a joint, and returns short cross-sections at
 * the touching ends. Shaft axes come from GetCollisionShafts, which caches per-arm shafts, and
 * from TryGetCollisionShaft, which caches one line fitted through all observed points; both caches
 * are filled on first use. The continuation and joint tests try these shafts pairwise and end in
 * DescribeCollisionAxes and CollisionEndSection. Further methods detect foreign branches, compare
 * measured completeness with a primary candidate, and manage the cached object-exit orientation
 * and the candidate state.
 */
using DG.Tweening;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.UnityUtils;
using Rect = OpenCVForUnity.CoreModule.Rect; // Disambiguate from UnityEngine.Rect
using OpenCVForUnity.ImgprocModule;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Video;
using Debug = UnityEngine.Debug;

/// <summary>
/// Represents a candidate for a detected arrow in the scene
/// </summary>
public partial class ArrowCandidate
{
    /// <summary>
    /// Replaces the approximate opened mask contour with the measured camera-image outline.
    /// The original projector contour remains the canonical geometry that is projected.
    /// </summary>
    public void AdoptObservedObjectContours(List<MatOfPoint> contours, int area)
    {
        // An empty list leaves the current contours in place; otherwise the first contour becomes
        // Contour and calculateProperties recomputes the derived values from the new outline and
        // area.
        if (contours.Count == 0) return;
        SourceContours.Clear();
        SourceContours.AddRange(contours);
        Contour = contours[0];
        actualPixelArea = area;
        calculateProperties();
    }
    /// <summary>
    /// Fits one line through every observed contour point and caches it with its transverse width,
    /// which is clamped to at least 1. Succeeds only if the cached axis has both endpoints and is
    /// at least 2 pixels long.
    /// </summary>
    private bool TryGetCollisionShaft(out LineSegment axis, out double width)
    {
        if (!collisionAxisComputed)
        {
            // The flag is set before fitting, so a candidate with too few points is not refitted
            // on later calls.
            collisionAxisComputed = true;
            collisionAxis = new LineSegment();
            collisionWidth = 0;
            List<Point> points = new List<Point>();
            foreach (MatOfPoint contour in ObservedContours) points.AddRange(contour.toArray());
            if (points.Count >= 2)
            {
                collisionAxis = FitMeasuredLine(points);
                collisionWidth = Math.Max(1, MeasureTransverseWidth(points, collisionAxis));
            }
        }
        axis = collisionAxis;
        width = collisionWidth;
        return axis.A != null && axis.B != null && Distance(axis.A, axis.B) >= 2;
    }
    /// <summary>
    /// Tries four sources in order and stops at the first success: every pair of per-arm shafts, a
    /// thin single-edge piece seen from either side, and finally the two whole-candidate fitted
    /// axes. coveredContinuation loosens the width and alignment limits in DescribeCollisionAxes.
    /// </summary>
    public bool TryDescribeCollisionContinuation(ArrowCandidate other, out LineSegment firstSection, out LineSegment secondSection, bool coveredContinuation = false)
    {
        firstSection = secondSection = new LineSegment();
        foreach (PhysicalVArm first in GetCollisionShafts())
            foreach (PhysicalVArm second in other.GetCollisionShafts())
                if (DescribeCollisionAxes(first.CenterLine, first.Width, second.CenterLine, second.Width, out firstSection, out secondSection, coveredContinuation))
                    return true;
        if (TryDescribeSingleEdgeContinuation(other, out firstSection, out secondSection))
            return true;
        // The output arguments are swapped so that firstSection still belongs to this candidate.
        if (other.TryDescribeSingleEdgeContinuation(this, out secondSection, out firstSection))
            return true;
        return TryGetCollisionShaft(out LineSegment a, out double wa)
            && other.TryGetCollisionShaft(out LineSegment b, out double wb)
            && DescribeCollisionAxes(a, wa, b, wb, out firstSection, out secondSection, coveredContinuation);
    }
    /// <summary>
    /// Accepts only a part that has no exit shafts and whose fitted width is at most 1.5 px, so it
    /// is a single thin edge. The edge must lie within 10 degrees of one of this candidate's
    /// shafts, beyond one of its ends, and close to its axis.
    /// </summary>
    private bool TryDescribeSingleEdgeContinuation(ArrowCandidate part, out LineSegment shaftSection, out LineSegment edgeSection)
    {
        shaftSection = edgeSection = new LineSegment();
        if (part.GetCollisionShafts().Count != 0
            || !part.TryGetCollisionShaft(out LineSegment edge, out double edgeWidth)
            || edgeWidth > 1.5)
            return false;
        foreach (PhysicalVArm shaft in GetCollisionShafts())
        {
            LineSegment axis = shaft.CenterLine;
            if (GetUndirectedLineAngleDegrees(axis, edge) > 10) continue;
            double length = Distance(axis.A, axis.B);
            double dx = (axis.B.x - axis.A.x) / length;
            double dy = (axis.B.y - axis.A.y) / length;
            // These local functions give shaft-frame coordinates from A. With A=(0,0) and
            // B=(10,0), the point (12,1) has along 12 and across 1.
            double AlongA(Point point) => (point.x - axis.A.x) * dx + (point.y - axis.A.y) * dy;
            double AcrossA(Point point) => -(point.x - axis.A.x) * dy + (point.y - axis.A.y) * dx;
            double edgeAlongMin = Math.Min(AlongA(edge.A), AlongA(edge.B)), edgeAlongMax = Math.Max(AlongA(edge.A), AlongA(edge.B));
            // An edge whose along-range overlaps the shaft's span (0 to length) sits beside the
            // shaft rather than beyond one of its ends, so it is skipped.
            if (edgeAlongMin < length && edgeAlongMax > 0) continue;
            double edgeAcrossA = AcrossA(edge.A), edgeAcrossB = AcrossA(edge.B);
            // Both edge endpoints must stay within 0.75 of the shaft width plus 1 of the axis; for
            // width 4 that is 4 px. A product below -1 means the endpoints lie clearly on opposite
            // sides of the axis.
            if (Math.Max(Math.Abs(edgeAcrossA), Math.Abs(edgeAcrossB)) > shaft.Width * 0.75 + 1
                || edgeAcrossA * edgeAcrossB < -1) continue;
            FindClosestArmEndpoints(axis, edge, out Point shaftNear, out Point shaftFar,
                out Point edgeNear, out Point edgeFar, out _);
            shaftSection = CollisionEndSection(axis, shaftNear, shaft.Width);
            edgeSection = CollisionEndSection(edge, edgeNear, edgeWidth);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Reports whether two complete shaft collisions separate different pieces at the end
    /// of one shared physical shaft, e.g. a third arrow on top of a two-arrow stack.
    /// </summary>
    public bool AreSerialCollisionParts(ArrowCandidate first, ArrowCandidate second, Point end)
    {
        // For each shaft, near is the endpoint closest to end, and (dx, dy) is the unit direction
        // from far toward near. The intervals that TryGetPhysicalVExitIntervals reports for both
        // parts must overlap by at most one shaft width. Their midpoints must also differ by more
        // than one width, since the sums compare doubled midpoints. Example with width 3: [0,10]
        // and [12,20] give an overlap of -2 and a sum difference of 22, which is more than 6.
        foreach (PhysicalVArm shaft in GetCollisionShafts())
        {
            LineSegment axis = shaft.CenterLine;
            Point near = Distance(axis.A, end) < Distance(axis.B, end) ? axis.A : axis.B;
            Point far = near == axis.A ? axis.B : axis.A;
            double length = Distance(near, far);
            double dx = (near.x - far.x) / length, dy = (near.y - far.y) / length;
            if (TryGetPhysicalVExitIntervals(first, shaft, near, dx, dy, out double firstNear, out double firstFar)
                && TryGetPhysicalVExitIntervals(second, shaft, near, dx, dy, out double secondNear, out double secondFar)
                && Math.Min(firstFar, secondFar) - Math.Max(firstNear, secondNear) <= shaft.Width
                && Math.Abs(firstNear + firstFar - (secondNear + secondFar)) > shaft.Width * 2)
                return true;
        }
        // No shaft yields two such separated intervals, or this candidate has no shafts.
        return false;
    }
    /// <summary>
    /// Computes the shafts once and caches them in collisionShafts, after PrepareShaftPixels has
    /// run. Observed contours are used when the contour is complete, otherwise the source contours.
    /// FindMeasuredExitShafts receives the pooled points and the separate outlines.
    /// </summary>
    private List<PhysicalVArm> GetCollisionShafts()
    {
        if (collisionShafts != null) return collisionShafts;
        PrepareShaftPixels();
        List<Point[]> outlines = (HasCompleteContour ? ObservedContours : SourceContours)
            .ConvertAll(contour => contour.toArray());
        List<Point> points = new List<Point>();
        foreach (Point[] outline in outlines) points.AddRange(outline);
        collisionShafts = FindMeasuredExitShafts(points, outlines);
        return collisionShafts;
    }
    public bool TryDescribeCollisionJoint(ArrowCandidate other, out LineSegment firstSection, out LineSegment secondSection)
    {
        return TryDescribeCollisionJoint(other, null, out firstSection, out secondSection);
    }
    /// <summary>
    /// Runs the joint test with tip supplying the boundary points and the stricter tip limits; the
    /// sections themselves are discarded.
    /// </summary>
    public bool HasSharedObservedCollisionTip(ArrowCandidate other, ArrowCandidate tip)
    {
        if (!TryDescribeCollisionJoint(other, tip, out _, out _)) return false;
        return true;
    }
    /// <summary>
    /// Tests every pair of shafts from both candidates and returns the sections for the first pair
    /// that meets at a joint. The arms must have similar widths, must spread apart enough, and
    /// their extended lines must intersect. Neither arm may run through the joint, and both must
    /// have contour points close to it.
    /// </summary>
    private bool TryDescribeCollisionJoint(ArrowCandidate other, ArrowCandidate tip, out LineSegment firstSection, out LineSegment secondSection)
    {
        firstSection = secondSection = new LineSegment();
        foreach (PhysicalVArm first in GetCollisionShafts())
        foreach (PhysicalVArm second in other.GetCollisionShafts())
        {
            LineSegment a = first.CenterLine, b = second.CenterLine;
            double width = Math.Max(first.Width, second.Width);
            // A tip wider than 1.6 times the larger arm width plus 0.5 cannot be the meeting point
            // of these arms.
            if (tip != null && tip.BodyWidth > width * 1.6 + .5) continue;
            if (width > Math.Min(first.Width, second.Width) * 1.6 + .5) continue;
            // This is the lateral spread of the shorter arm relative to the other arm. At 5
            // degrees and length 20 it is about 1.7, which is below 2, so the pair is skipped; at
            // 30 degrees it is 10, which passes for width 4.
            if (Math.Sin(GetUndirectedLineAngleDegrees(first.CenterLine, second.CenterLine) * Math.PI / 180) * Math.Min(Distance(first.CenterLine.A, first.CenterLine.B), Distance(second.CenterLine.A, second.CenterLine.B)) < Math.Max(2, width)) continue;
            if (!TryIntersectArmExtensions(a.A, a.B, b.A, b.B, out Point joint)) continue;
            // After orientation, near is the arm endpoint closest to the joint and far the
            // opposite end.
            OrientArmEndpointsAtApex(first.CenterLine, joint, out Point nearA, out Point farA);
            OrientArmEndpointsAtApex(second.CenterLine, joint, out Point nearB, out Point farB);
            if (tip != null)
            {
                // Adding the unit vectors from the joint to both far ends gives the bisector of
                // the V opening. A length below 0.02 means the arms point almost exactly opposite,
                // so no opening direction exists.
                double along = (farA.x - joint.x) / Distance(farA, joint) + (farB.x - joint.x) / Distance(farB, joint);
                double across = (farA.y - joint.y) / Distance(farA, joint) + (farB.y - joint.y) / Distance(farB, joint);
                double length = Math.Sqrt(along * along + across * across);
                if (length < .02) continue;
                bool comesFromOtherArm = false;
                foreach (MatOfPoint contour in tip.ObservedContours)
                foreach (Point point in contour.toArray())
                    if (((point.x - joint.x) * along + (point.y - joint.y) * across) / length < -Math.Max(3, width * 3)) comesFromOtherArm = true;
                if (comesFromOtherArm) continue;
            }
            bool PastJoint(Point near, Point far)
            {
                // A negative dot product means near and far lie on opposite sides of the joint.
                // Example with width 4: offsets (-2,0) and (10,0) give -20, which is below -16, so
                // the joint lies inside the arm.
                return (near.x - joint.x) * (far.x - joint.x) + (near.y - joint.y) * (far.y - joint.y) < -width * width;
            }
            if (PastJoint(nearA, farA) || PastJoint(nearB, farB)) continue;
            Point NearestBoundary(ArrowCandidate owner, LineSegment axis)
            {
                Point result = null;
                double best = double.MaxValue;
                foreach (MatOfPoint contour in owner.ObservedContours)
                foreach (Point point in contour.toArray())
                {
                    if (DistancePointToLine(point, axis.A, axis.B) > width) continue;
                    double d = Distance(point, joint);
                    if (d < best) { result = point; best = d; }
                }
                return result;
            }
            // With a tip, both boundaries come from the tip's contours; otherwise each arm uses
            // its own candidate's outline.
            Point firstEdge = NearestBoundary(tip ?? this, first.CenterLine);
            Point secondEdge = NearestBoundary(tip ?? other, second.CenterLine);
            if (firstEdge == null || secondEdge == null) continue;
            // Stop at the beginning of the merged joint. The complete local body must lie within
            // this distance and may not already extend through the opposite arm.
            if (Math.Min(Distance(firstEdge, joint), Distance(secondEdge, joint)) > Math.Max(3, width * 2)) continue;
            // With a tip, both boundaries must be within the limit, not just the closer one.
            if (tip != null && Math.Max(Distance(firstEdge, joint), Distance(secondEdge, joint)) > Math.Max(3, width * 2)) continue;
            // The sections are placed at the boundary points nearest the joint, not at the joint
            // itself.
            firstSection = CollisionEndSection(first.CenterLine, firstEdge, first.Width);
            secondSection = CollisionEndSection(second.CenterLine, secondEdge, second.Width);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Looks for a straight outline edge that meets a shaft near one of its ends at a clear angle,
    /// but does not itself run along any shaft. Such an edge signals a foreign branch. Returns
    /// false when there are no shafts.
    /// </summary>
    public bool HasUnpairedShaftBranch()
    {
        List<PhysicalVArm> shafts = GetCollisionShafts();
        if (shafts.Count == 0) return false;
        List<Point[]> outlines = ObservedContours.ConvertAll(contour => contour.toArray());
        int measuredOutlineCount = outlines.Count;
        // A measured crossed tip occasionally falls just below the sensitive mask threshold.
        // Such a thin, nearly straight segment is a foreign branch; exact candidate spacing and
        // thresholds remain untouched for the normal whole-object paths.
        if (PreMaskBodyIds.Count == 1) outlines.AddRange(DifferenceBodyOutlines.Values);
        // Outlines at index measuredOutlineCount or higher are the added difference outlines; the
        // code treats them with shorter length limits and a visibility test.
        for (int outlineIndex = 0; outlineIndex < outlines.Count; outlineIndex++)
        using (MatOfPoint2f measured = new MatOfPoint2f(outlines[outlineIndex]))
        using (MatOfPoint2f simplified = new MatOfPoint2f())
        {
            // approxPolyDP with tolerance 1 on a closed curve turns each outline into straight
            // edges; the modulo below closes the polygon from the last vertex to the first.
            Imgproc.approxPolyDP(measured, simplified, 1, true);
            Point[] points = simplified.toArray();
            for (int i = 0; i < points.Length; i++)
            {
                LineSegment edge = new LineSegment(points[i], points[(i + 1) % points.Length]);
                double edgeLength = Distance(edge.A, edge.B);
                foreach (PhysicalVArm shaft in shafts)
                {
                    double angle = GetUndirectedLineAngleDegrees(edge, shaft.CenterLine) * Math.PI / 180;
                    LineSegment axis = shaft.CenterLine;
                    // The edge length times the sine of its angle to the shaft is how far the edge
                    // reaches sideways from the shaft. Example: shaft width 3 and a measured edge
                    // of 12 at 30 degrees give 6; the length passes max(10, 9) and the reach
                    // passes max(2, 3).
                    double edgeWidth = Math.Max(1, edgeLength * Math.Sin(angle));
                    double shaftLimit = outlineIndex >= measuredOutlineCount
                        ? Math.Max(4, shaft.Width * 2)
                        : Math.Max(10, shaft.Width * 3);
                    if (edgeLength < shaftLimit || edgeWidth < Math.Max(2, shaft.Width)
                        || !TryIntersectArmExtensions(edge.A, edge.B, axis.A, axis.B, out Point joint)) continue;
                    // Another shaft edge necessarily passes the complete-edge angle test at its
                    // merged joint. A branch must remain physically separate from every shaft.
                    if (shafts.Exists(other => DistancePointToLine(edge.A, other.CenterLine.A, other.CenterLine.B) <= other.Width
                            && DistancePointToLine(edge.B, other.CenterLine.A, other.CenterLine.B) <= other.Width
                            && GetUndirectedLineAngleDegrees(edge, other.CenterLine) < 10))
                        continue;
                    double edgeDistance = Math.Min(Distance(edge.A, joint), Distance(edge.B, joint));
                    double armDistance = Math.Min(Distance(axis.A, joint), Distance(axis.B, joint));
                    // The crossing must lie within max(4, 4×width) of an edge endpoint and within
                    // max(4, 3×width) of a shaft endpoint, so the edge meets the shaft near its
                    // end.
                    if (edgeDistance > Math.Max(4, shaft.Width * 4) || armDistance > Math.Max(4, shaft.Width * 3)) continue;
                    if (outlineIndex >= measuredOutlineCount)
                    {
                        // The foreign crossing is often below the visible diff threshold. Keep a
                        // synthetic branch only where no measured object outline exists.
                        int visiblePoints = 0;
                        const int sampleCount = 5;
                        // Samples lie at 10, 30, 50, 70 and 90 percent of the edge. The counter
                        // counts samples with no measured outline point within 2 px, and at least
                        // 3 of the 5 must be such samples.
                        for (int sample = 0; sample < sampleCount; sample++)
                        {
                            double ratio = (sample + .5) / sampleCount;
                            Point point = new Point(edge.A.x + (edge.B.x - edge.A.x) * ratio,
                                                    edge.A.y + (edge.B.y - edge.A.y) * ratio);
                            bool visible = false;
                            for (int assigned = 0; assigned < measuredOutlineCount && !visible; assigned++)
                                foreach (Point measuredPoint in outlines[assigned])
                                    if (Distance(point, measuredPoint) <= 2) { visible = true; break; }
                            if (!visible) visiblePoints++;
                        }
                        if (visiblePoints < 3) continue;
                    }
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Evaluates the primary's exit orientation first, because the comparisons below read its mode,
    /// impact center and measured shafts. Returns true when this candidate shows geometry the
    /// primary lacks: a contact circle, a two-arm exit, or a measured shaft clearly longer than the
    /// primary's matching shaft.
    /// </summary>
    public bool HasMeasuredCompletionComparedWith(ArrowCandidate primary)
    {
        primary.ApplyObjectExitOrientation(out _);
        // A mask object pair can share a live edge with a measured body whose crossing contains a
        // differently-coloured split. The ordinary directed-arm comparison below is otherwise too
        // strict for such a shallow isolated measured-area strip. Keep the already existing measured
        // area available for a single projected continuation rather than projecting both masks.
        if (primary.ImpactCenterMode == "Zwei-Schenkel-Objektaustritt"
            && PreMaskBodyIds.Overlaps(primary.PreMaskBodyIds)) return false;
        if (ContactCircleDiameter > 0 && primary.ContactCircleDiameter <= 0) return true;
        if (ImpactCenterMode == "Zwei-Schenkel-Objektaustritt") return true;
        // A rectangle is the expected geometry of the projected opposite tip. Together with an
        // accepted differently-colored impact circle it must not suppress that visible black tip.
        if (ImpactCenterMode == "Rechteck-Objektaustritt"
            && primary.ImpactCenterMode == "Rechteck-Objektaustritt")
        {
            // Only primary shafts with an endpoint within max(3, 3×width) of the primary impact
            // center and a length of at least 3 widths take part. This candidate's impact center
            // is then split into along and across offsets in that shaft's frame.
            foreach (PhysicalVArm shaft in primary.measuredExitShafts)
            {
                LineSegment axis = shaft.CenterLine;
                if (Math.Min(Distance(axis.A, primary.ImpactCenterWorldSpace), Distance(axis.B, primary.ImpactCenterWorldSpace)) > Math.Max(3, shaft.Width * 3)) continue;
                double length = Distance(axis.A, axis.B);
                if (length < shaft.Width * 3) continue;
                double x = ImpactCenterWorldSpace.x - primary.ImpactCenterWorldSpace.x;
                double y = ImpactCenterWorldSpace.y - primary.ImpactCenterWorldSpace.y;
                double along = Math.Abs(x * (axis.B.x - axis.A.x) / length + y * (axis.B.y - axis.A.y) / length);
                double across = Math.Abs(-x * (axis.B.y - axis.A.y) / length + y * (axis.B.x - axis.A.x) / length);
                // An impact center beyond the tested rectangle belongs to its later fragment,
                // not to the projection footprint, but only when it still follows the shaft.
                if (across > Math.Max(2, shaft.Width) && along < across * 2) return false;
            }
        }
        foreach (PhysicalVArm shaft in measuredExitShafts)
        {
            LineSegment axis = shaft.CenterLine;
            double width = shaft.Width;
            double length = Distance(axis.A, axis.B);
            // Shafts shorter than max(6, 3×width) are too short to compare and are ignored.
            if (length >= Math.Max(6, width * 3))
            {
                PhysicalVArm? representing = null;
                foreach (PhysicalVArm other in primary.measuredExitShafts)
                {
                    // An objectively measured shaft may be merely truncated by the mask. It is
                    // complete only when the newly measured shaft contains that same body extent.
                    if (GetUndirectedLineAngleDegrees(axis, other.CenterLine) > 10
                        || DistancePointToLine(GetLineMidpoint(axis), other.CenterLine.A, other.CenterLine.B) > Math.Max(2, Math.Max(width, other.Width)))
                        continue;
                    // Among the primary shafts within 10 degrees whose line passes near this
                    // shaft's midpoint, the longest one represents it.
                    if (representing == null || Distance(other.CenterLine.A, other.CenterLine.B) > Distance(representing.Value.CenterLine.A, representing.Value.CenterLine.B))
                        representing = other;
                }
                // Completion means no matching primary shaft exists, or this shaft is longer by at
                // least max(3, 2×width). Example with width 2: length 20 against 15 needs 19 or
                // more, so it counts.
                if (!representing.HasValue || length >= Distance(representing.Value.CenterLine.A, representing.Value.CenterLine.B) + Math.Max(3, width * 2))
                    return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Measures a short local axis at each given end and compares them with the default strict
    /// limits. Example: body widths 3 and 2 with a gap of 5 give a radius of max(8, 18, 10) = 18.
    /// Gaps below 1 px are rejected before any measuring.
    /// </summary>
    public bool TryDescribeLocalCollisionContinuation(ArrowCandidate other, Point nearFirst, Point nearSecond, out LineSegment firstSection, out LineSegment secondSection)
    {
        firstSection = secondSection = new LineSegment();
        double gap = Distance(nearFirst, nearSecond);
        if (gap < 1) return false;
        double width = Math.Max(BodyWidth, other.BodyWidth);
        double radius = Math.Max(8, Math.Max(width * 6, gap * 2));
        if (!TryMeasureLocalShaft(nearFirst, nearSecond, radius, out LineSegment firstAxis, out double firstWidth) ||
            !other.TryMeasureLocalShaft(nearSecond, nearFirst, radius, out LineSegment secondAxis, out double secondWidth)) return false;
        // This companion measurement serves only the branch decision. Never redirect
        // the real projector axis before that decision has completed.
        return DescribeCollisionAxes(firstAxis, firstWidth, secondAxis, secondWidth, out firstSection, out secondSection);
    }
    /// <summary>
    /// Measures only the body adjoining a candidate endpoint, so two detached pieces do
    /// not become one phantom collision shaft.
    /// </summary>
    private bool TryMeasureLocalShaft(Point end, Point towards, double radius, out LineSegment axis, out double width)
    {
        axis = new LineSegment(); width = 0;
        double length = Distance(end, towards);
        double dx = (towards.x - end.x) / length, dy = (towards.y - end.y) / length;
        List<Point> points = new List<Point>();
        foreach (MatOfPoint contour in ObservedContours)
        foreach (Point point in contour.toArray())
        {
            double along = point.x - end.x, across = point.y - end.y;
            if (along * along + across * across <= radius * radius
                && along * dx + across * dy <= BodyWidth
                && Math.Abs(-along * dy + across * dx) <= Math.Max(2, BodyWidth * 1.5)) points.Add(point);
        }
        if (points.Count < 4) return false;
        axis = FitMeasuredLine(points);
        width = Math.Max(1, MeasureTransverseWidth(points, axis));
        return Distance(axis.A, axis.B) >= 2;
    }
    /// <summary>
    /// Accepts two axes as end-to-end pieces of one shaft. The longer axis must reach 4 times the
    /// larger width, and the closest ends must be at least 1 px apart with the far ends pointing
    /// away from each other. The shorter axis must lie along the longer one's line. When the
    /// shorter axis is below 3 widths (branchBody), the width-ratio and angle limits are replaced
    /// by a later width check.
    /// </summary>
    private static bool DescribeCollisionAxes(LineSegment a, double widthA, LineSegment b, double widthB, out LineSegment firstSection, out LineSegment secondSection, bool coveredContinuation = false)
    {
        firstSection = secondSection = new LineSegment();
        double lengthA = Distance(a.A, a.B), lengthB = Distance(b.A, b.B);
        double minWidth = Math.Min(widthA, widthB), maxWidth = Math.Max(widthA, widthB);
        bool branchBody = Math.Min(lengthA, lengthB) < maxWidth * 3;
        // A covered continuation tolerates one extra pixel of width mismatch instead of half a
        // pixel.
        double aligned = coveredContinuation ? 1 : .5;
        if (Math.Max(lengthA, lengthB) < maxWidth * 4
            || (!branchBody && (maxWidth > minWidth * 1.6 + aligned
                || GetUndirectedLineAngleDegrees(a, b) > 10))) return false;
        FindClosestArmEndpoints(a, b, out Point nearA, out Point farA, out Point nearB, out Point farB, out double gap);
        if (gap < 1) return false;
        // The clear requirement separates end-to-end colliding branches from near-parallel pieces.
        if ((farA.x - nearA.x) * (farB.x - nearB.x) + (farA.y - nearA.y) * (farB.y - nearB.y) >= 0) return false;
        LineSegment shorter = lengthA < lengthB ? a : b, longer = lengthA < lengthB ? b : a;
        double shorterWidth = lengthA < lengthB ? widthA : widthB, longerWidth = lengthA < lengthB ? widthB : widthA;
        // Example: a longer width of 8 allows 2.8 px of offset in the normal case, or the mean
        // width plus 0.5 for a covered continuation, never less than 2.
        double mergedWidth = Math.Max(2, coveredContinuation
            ? (shorterWidth + longerWidth) * .5 + .5 : longerWidth * .35);
        if (DistancePointToLine(shorter.A, longer.A, longer.B) > mergedWidth
            || DistancePointToLine(shorter.B, longer.A, longer.B) > mergedWidth
            || (branchBody && shorterWidth > longerWidth * 1.6 + .5)) return false;
        firstSection = CollisionEndSection(a, nearA, widthA);
        secondSection = CollisionEndSection(b, nearB, widthB);
        return true;
    }
    /// <summary>
    /// Returns a segment perpendicular to the axis, centered on end and as long as width. With axis
    /// (0,0)-(10,0), end (10,0) and width 4, it runs from (10,2) to (10,-2).
    /// </summary>
    private static LineSegment CollisionEndSection(LineSegment axis, Point end, double width)
    {
        double length = Distance(axis.A, axis.B);
        double normalX = -(axis.B.y - axis.A.y) / length * width * .5;
        double normalY = (axis.B.x - axis.A.x) / length * width * .5;
        return new LineSegment(new Point(end.x + normalX, end.y + normalY), new Point(end.x - normalX, end.y - normalY));
    }
    /// <summary>
    /// Uses only points whose projection falls strictly inside the middle 70 percent of the axis,
    /// away from the rounded ends. It returns the spread between the 90th and 10th percentile of
    /// their signed offsets, or 0 with fewer than four points. With 20 offsets, indices 18 and 2
    /// are used, so outliers at either side are dropped.
    /// </summary>
    private static double MeasureTransverseWidth(List<Point> points, LineSegment axis)
    {
        double length = Distance(axis.A, axis.B);
        // Dividing by at least 1 avoids a zero division for a degenerate axis.
        double dirX = (axis.B.x - axis.A.x) / Math.Max(1, length), dirY = (axis.B.y - axis.A.y) / Math.Max(1, length);
        List<double> offsets = new List<double>();
        foreach (Point point in points)
        {
            double along = (point.x - axis.A.x) * dirX + (point.y - axis.A.y) * dirY;
            if (along <= length * .15 || along >= length * .85) continue;
            offsets.Add(-(point.x - axis.A.x) * dirY + (point.y - axis.A.y) * dirX);
        }
        if (offsets.Count < 4) return 0;
        offsets.Sort();
        return offsets[offsets.Count * 9 / 10] - offsets[offsets.Count / 10];
    }
    /// <summary>
    /// Rounds to the nearest pixel and reads row y, column x. It returns missing for a null, empty
    /// or multi-channel image and for positions outside the image.
    /// </summary>
    private static double ReadGrayPixel(Mat image, double x, double y, double missing = 0)
    {
        if (image == null || image.empty() || image.channels() != 1)
            return missing;
        int px = (int)Math.Round(x), py = (int)Math.Round(y);
        return px >= 0 && py >= 0 && px < image.cols() && py < image.rows()
            ? image.get(py, px)[0]
            : missing;
    }
    /// <summary>
    /// Sets the provisional rectangle orientation.
    /// Used for the initial guess for the orientation of the projection.
    /// </summary>
    private void SetProvisionalOrientation()
    {
        // If no orientation rectangle is found, the impact center keeps its previous value while
        // the mode and the oriented flag are still reset.
        HasOrientedImpact = false;
        ImpactCenterMode = "Vorlaeufige-Rechteckausrichtung";
        usedLinePoints.Clear();
        if (TryGetOrientationRectangle(GetAllPoints(), out LineSegment bestSegment, out List<Point> bestLinePoints, out _))
            ImpactCenterWorldSpace = bestSegment.B;
    }
    public void RecalculateProvisionalOrientation()
    {
        // Clearing the flag forces the next ApplyObjectExitOrientation call to recompute the
        // decision.
        exitOrientationEvaluated = false;
        SetProvisionalOrientation();
    }
    /// <summary>
    /// Applies the common object-exit decision to visual, timing and projection state.
    /// </summary>
    public bool ApplyObjectExitOrientation(out string decision)
    {
        // A candidate can first be analyzed only for display and later become the
        // projected candidate. Re-evaluate it once when debugging is requested.
        if (!exitOrientationEvaluated || (CollectOrientationDebug && !exitOrientationDebug))
        {
            CalculateObjectExitOrientation(out exitOrientationDecision);
            exitOrientationEvaluated = true;
            exitOrientationDebug = CollectOrientationDebug;
        }
        // The decision string comes from the cache, and the result is HasOrientedImpact as it
        // stands after any evaluation.
        decision = exitOrientationDecision;
        return HasOrientedImpact;
    }
    /// <summary>
    /// Resets the impact center to the provisional rectangle orientation.
    /// </summary>
    public void CalculateImpactCenter(List<LineSegment> lineSegments, bool is4KCamera)
    {
        // exitOrientationEvaluated is not cleared here, so a previously cached exit decision is
        // still returned by ApplyObjectExitOrientation.
        SetProvisionalOrientation();
    }
    /// <summary>
    /// Merges a child candidate into this one and fixes the impact center at the edge-pair point.
    /// </summary>
    /// <param name="child">The candidate merged into this one.</param>
    public void MergeProjectileEdgePair(ArrowCandidate child, Point impactCenter)
    {
        // The child is merged before the impact center is fixed. The edge-pair point is also
        // stored separately from ImpactCenterWorldSpace, and the mode is set to "Kantenpaar".
        MergeChild(child);
        HasProjectileEdgePair = true;
        projectileEdgePairImpactCenter = impactCenter;
        ImpactCenterWorldSpace = impactCenter;
        ImpactCenterMode = "Kantenpaar";
    }
    public void MarkAlreadyDetected()
    {
        // Only the state changes; contours and the cached shafts stay as they are.
        state = CandidateState.STATE_ALREADY_DETECTED;
    }
    public void Discard()
    {
        state = CandidateState.STATE_DISCARDED;
    }
}
