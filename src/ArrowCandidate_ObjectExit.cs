/*
 * Finds where a measured body leaves its outline, which way it leaves, and sets the impact centre
 * from that. The main method first clears every per-run output and merges the contour points. It
 * gets an orientation rectangle, then tries these in order: a compact plate for a two-arm body, a
 * fitted contact plate at either rectangle end, a single feathered shaft whose contrast contact
 * ends it, and finally the outer boundary interval at the exit front. The helpers project points
 * onto an axis and its perpendicular to measure widths, feather flares, contrast steps and plate
 * evidence. They share measuredExitShafts and the output fields, and PrepareShaftPixels must run
 * before the contrast search reads shaftPixels.
 */
using System;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;

public partial class ArrowCandidate
{
    // Determine the point and direction where the object leaves its measured body.
    private bool CalculateObjectExitOrientation(out string decision)
    {
        // Reset every output of a previous run first, because each branch below returns early and
        // leaves whatever it did not write; without this a failed call would leave stale geometry
        // for display and for the impact centre.
        measuredExitShafts.Clear();
        rejectedBodyPoint = null;
        reverseShaftDirection = false;
        exitDirectionX = exitDirectionY = 0d;
        BranchRejectionDetails = string.Empty;
        proposedContactCircleCenter = null; proposedContactCircleDiameter = 0d;
        proposedContactRim.Clear(); proposedContactSupports.Clear(); proposedContactMaximumResidualPoint = null;
        usedContactFitRim.Clear(); usedContactMaximumResidualPoint = null;
        usedVPaths.Clear(); usedVBridges.Clear(); usedEdgeMeasurements.Clear(); rejectedEdgeMeasurements.Clear();
        usedContactRimMeasurements.Clear(); usedContactCircleCenter = null; ContactCircleDiameter = 0d; PlateRejectionReason = string.Empty;
        usedOrientationRectangles.Clear(); usedLinePoints.Clear(); usedObjectExit = null;
        HasOrientedImpact = false; ImpactCenterMode = "Noch-nicht-ausgerichtet";

        // All contours are merged into one unordered point cloud, so later steps see only
        // positions and not which contour a point came from.
        var points = new List<Point>();
        // Complete contours use ObservedContours; otherwise SourceContours are used.
        foreach (var contour in HasCompleteContour ? ObservedContours : SourceContours)
        {
            points.AddRange(contour.toArray());
        }

        // Must run before any path reaches TryFindShaftContrastContact, which gives up when
        // shaftPixels is null.
        PrepareShaftPixels();
        // Kept as the reason when no orientation rectangle can be built.
        decision = "no observed object boundary";

        if (!TryGetOrientationRectangle(points, out var rectangleAxis, out var physicalExitPoints, out var rectangleWidth))
        {
            return false;
        }

        // A two-arm body no longer than three rectangle widths may be a
        // compact plate body rather than two shafts.
        bool twoArms = TryFindWholeBodyBend(points, out var joint, out var jointDirectionX, out var jointDirectionY, out var jointWidth);
        // Example: axis length 30 and rectangle width 12 give 30 <= 36, so the body is tried as a
        // compact plate, with no joint and with compactBodyOnly set.
        if (twoArms && Distance(rectangleAxis.A, rectangleAxis.B) <= rectangleWidth * 3d)
        {
            // Success here ends the run with the plate's centre as the impact centre and no shaft
            // direction.
            if (TryApplyRectanglePlate(points, rectangleAxis, out decision, null, 0d, true))
            {
                BranchDecision = "Zwei-Schenkel nicht bestaetigt: kompakter Tellerkoerper";
                BranchRejectionDetails = "verified contact plate; no independent measured shaft outside plate";
                reverseShaftDirection = false;
                return true;
            }
            // The failed compact trial may have filled the proposed-contact fields, so they are
            // cleared before the next plate trial starts.
            proposedContactCircleCenter = null; proposedContactCircleDiameter = 0d;
            proposedContactSupports.Clear(); proposedContactRim.Clear();
            proposedContactMaximumResidualPoint = null; usedContactFitRim.Clear();
        }

        if (twoArms)
        {
            // Re-anchor the axis so that B is the bend joint and A lies one rectangle length away
            // along the joint direction; the plate search then tests the joint end first, because
            // it measures width around axis.B.
            double length = Distance(rectangleAxis.A, rectangleAxis.B);
            rectangleAxis = new LineSegment(
                new Point(joint.x + jointDirectionX * length, joint.y + jointDirectionY * length),
                joint);
        }
        // For two arms the joint is passed, which limits the plate search to one trial at that end
        // and makes it require the plate near the joint.
        if (TryApplyRectanglePlate(points, rectangleAxis, out decision, twoArms ? joint : null, jointWidth, false)) { return true; }
        // The plate rejection is kept for diagnostics because decision is reused below.
        PlateRejectionReason = decision;

        string endDecision = string.Empty;
        // Starts as all points; a resolved terminal shaft narrows it to the points in a band along
        // its axis.
        var outwardPoints = points;
        if (!twoArms)
        {
            // Without a bend the vector exits the rectangle along the measured
            // body's long orientation.
            rectangleAxis = OrientRectangleExit(points, rectangleAxis, out reverseShaftDirection, out endDecision);

            // A single long shaft with exactly one feathered end, or with feathers at both ends
            // and a contrast contact, overrides the rectangle orientation.
            if (TryResolveTerminalShaft(
                points, out var orientedTerminalAxis, out var terminalExitPoints,
                out var terminalInternalContact, out var terminalDecision))
            {
                rectangleAxis = orientedTerminalAxis;
                outwardPoints = terminalExitPoints;
                endDecision = terminalDecision;
                // Here the reverse flag comes only from which axis end lies lower in the image.
                reverseShaftDirection = rectangleAxis.A.y > rectangleAxis.B.y;
                // A non-null start point means a contrast contact section was found between two
                // feathered ends.
                if (terminalInternalContact.A != null)
                {
                    // In this case the exit direction is the raw vector from the chosen start end
                    // to the contact section, not a negated unit direction as in the general path
                    // below.
                    exitDirectionX = rectangleAxis.B.x - rectangleAxis.A.x;
                    exitDirectionY = rectangleAxis.B.y - rectangleAxis.A.y;
                    usedObjectExit = terminalInternalContact;
                    ImpactCenterWorldSpace = GetLineMidpoint(terminalInternalContact);
                    ImpactCenterMode = "Rechteck-Objektaustritt";
                    HasOrientedImpact = true;
                    // The rectangle is rebuilt here only so it can be recorded for display.
                    if (TryGetOrientationRectangle(
                        points, out var terminalAxis, out var terminalExitPointsForRectangle, out var terminalWidth))
                    {
                        usedOrientationRectangles.Add(terminalExitPointsForRectangle);
                    }
                    decision = "accepted: observed shaft section at sustained contrast contact between two feather ends";
                    return true;
                }
            }

            double signedAxisLength = Distance(rectangleAxis.A, rectangleAxis.B);
            // A zero-length axis would make the unit direction below divide by zero.
            if (signedAxisLength < 0.001)
            {
                return false;
            }
            // Inward unit direction from B back toward A, with the joint at B. Example: A=(0,0),
            // B=(10,0) gives inward (-1,0), so the exit is measured at the front beyond x=10.
            jointDirectionX = (rectangleAxis.A.x - rectangleAxis.B.x) / signedAxisLength;
            jointDirectionY = (rectangleAxis.A.y - rectangleAxis.B.y) / signedAxisLength;
            joint = rectangleAxis.B;
            jointWidth = rectangleWidth;
        }
        // Outward is simply the reverse of the inward direction passed to TryMeasureObjectExit.
        double outwardX = -jointDirectionX;
        double outwardY = -jointDirectionY;
        if (!TryMeasureObjectExit(outwardPoints, joint, jointDirectionX, jointDirectionY, jointWidth, twoArms,
                                  out var exit, out var exitFront, out var exitInterval, out decision))
        {
            return false;
        }
        // Both ends come from the measured exit row, so the impact centre is the midpoint of real
        // boundary pixels rather than an axis intersection.
        var observedExitLeft = exit.A;
        var observedExitRight = exit.B;
        usedObjectExit = exit;
        exitDirectionX = outwardX;
        exitDirectionY = outwardY;
        ImpactCenterWorldSpace = GetLineMidpoint(exit);
        ImpactCenterMode = twoArms ? "Zwei-Schenkel-Objektaustritt" : "Rechteck-Objektaustritt";
        HasOrientedImpact = true;

        // Bound all points in a frame aligned with the outward direction: along is the projection
        // onto outward and across is the projection onto its perpendicular (-outY, outX).
        double minimumAlongAxis = double.MaxValue;
        double minimumAcrossAxis = double.MaxValue;
        double maximumAcrossAxis = double.MinValue;
        foreach (var point in points)
        {
            minimumAlongAxis = Math.Min(minimumAlongAxis, point.x * outwardX + point.y * outwardY);
            double axial = -point.x * outwardY + point.y * outwardX;
            minimumAcrossAxis = Math.Min(minimumAcrossAxis, axial);
            maximumAcrossAxis = Math.Max(maximumAcrossAxis, axial);
        }
        // Corners run from the rearmost projection to the exit front, mapped back to image
        // coordinates by RectangleFramePoint.
        List<Point> outwardRectangle = new List<Point>
        {
            RectangleFramePoint(minimumAlongAxis, minimumAcrossAxis, outwardX, outwardY),
            RectangleFramePoint(minimumAlongAxis, maximumAcrossAxis, outwardX, outwardY),
            RectangleFramePoint(exitFront, maximumAcrossAxis, outwardX, outwardY),
            RectangleFramePoint(exitFront, minimumAcrossAxis, outwardX, outwardY)
        };
        // Repeating the first corner closes the polygon for drawing.
        outwardRectangle.Add(outwardRectangle[0]);
        usedOrientationRectangles.Add(outwardRectangle);
        // nextPixelRow reports whether the exit interval was taken one pixel row behind the front.
        decision = $"accepted: {(twoArms ? "two-arm common outer boundary" : "single-body outer boundary")}; exit=({observedExitLeft.x:0.00},{observedExitLeft.y:0.00})-({observedExitRight.x:0.00},{observedExitRight.y:0.00}); nextPixelRow={exitInterval}; boundary=complete Canny object; no centre-line intersection{endDecision}";
        return true;
    }

    /// <summary>
    /// Returns the outermost pixel row of the body along the outward direction as a left-to-right
    /// segment, with front as its outward projection. It refuses when that row splits into pieces
    /// separated by empty space.
    /// </summary>
    private bool TryMeasureObjectExit(List<Point> points, Point contact, double inwardX, double inwardY,
                                      double contactWidth, bool twoArms,
                                      out LineSegment exit, out double front, out bool inset, out string decision)
    {
        exit = default;
        front = double.MinValue;
        inset = false;
        decision = "no observed object exit boundary";
        // The caller passes the inward direction, so it is negated here to get the outward one.
        double outwardX = -inwardX, outwardY = -inwardY;
        var scoped = new List<Point>();
        // Half-size of the search window around a two-arm contact, at least 3 px. Example: contact
        // width 4 gives 12 px.
        double sideBand = Math.Max(3d, contactWidth * 3d);
        foreach (var p in points)
        {
            double along = p.x - contact.x, across = p.y - contact.y;
            // A single body keeps all points; two arms keep only points inside a square window
            // around the contact, measured along and across the inward axis, so the other arm's
            // far end cannot define the front.
            if (!twoArms ||
                (Math.Abs(along * inwardX + across * inwardY) <= sideBand &&
                 Math.Abs(-along * inwardY + across * inwardX) <= sideBand))
            {
                scoped.Add(p);
            }
        }
        // With no points in the window there is no front to measure.
        if (scoped.Count == 0) { return false; }
        foreach (var p in scoped)
        {
            // Front is the largest outward projection over the kept points.
            front = Math.Max(front, p.x * outwardX + p.y * outwardY);
        }
        Point left = null, right = null;
        double leftCross = double.MaxValue, rightCross = double.MinValue;
        foreach (var p in scoped)
        {
            // The exit row is every point within 1 px behind the front; its extremes in the across
            // direction become left and right.
            double depth = front - (p.x * outwardX + p.y * outwardY);
            if (depth > 1d) { continue; }
            double cross = -p.x * outwardY + p.y * outwardX;
            if (cross < leftCross) { leftCross = cross; left = p; }
            if (cross > rightCross) { rightCross = cross; right = p; }
        }
        if (left == null || right == null) { return false; }
        // Extremes no farther apart than one diagonal step mean the front is a single pixel or a
        // touching pair.
        if (Distance(left, right) <= Math.Sqrt(2d) + 0.01)
        {
            // If the front is a single isolated apex, use the interval one
            // pixel deeper when it is clearly wider.
            Point beardLeft = null, beardRight = null;
            double beardMinimum = double.MaxValue, beardMaximum = double.MinValue;
            foreach (var p in scoped)
            {
                double depth = front - (p.x * outwardX + p.y * outwardY);
                // The deeper row covers depths in (1, 2].
                if (depth <= 1d || depth > 2d) { continue; }
                double cross = -p.x * outwardY + p.y * outwardX;
                if (cross < beardMinimum) { beardMinimum = cross; beardLeft = p; }
                if (cross > beardMaximum) { beardMaximum = cross; beardRight = p; }
            }
            // The deeper row replaces the apex only if it is wider by more than 0.5 px. Example:
            // apex span 1.41 and deeper span 3 gives 3 > 1.91, so inset is set.
            if (beardLeft != null && beardMaximum - beardMinimum > rightCross - leftCross + 0.5)
            {
                left = beardLeft; right = beardRight; inset = true;
            }
        }
        // Collect the same depth band that supplied left and right, so the gap check tests the
        // interval actually used.
        var interval = new List<Point>();
        foreach (var point in scoped)
        {
            double depth = front - (point.x * outwardX + point.y * outwardY);
            if (inset ? depth > 1d && depth <= 2d : depth <= 1d) { interval.Add(point); }
        }
        // Ordering by across coordinate makes neighbouring entries adjacent across the row, so
        // each step is a lateral gap.
        interval.Sort((a, b) => (-a.x * outwardY + a.y * outwardX).CompareTo(-b.x * outwardY + b.y * outwardX));
        double largestLateralGap = 0d;
        for (int i = 1; i < interval.Count; i++)
        {
            largestLateralGap = Math.Max(largestLateralGap, Distance(interval[i - 1], interval[i]));
        }
        // Example: a single body with BodyWidth 4 allows gaps up to max(3, 6) = 6 px, so a gap of
        // 8 px rejects the row as two separate exits.
        double maximumLateralGap = Math.Max(3d, (twoArms ? Math.Max(BodyWidth, contactWidth) : BodyWidth) * 1.5);
        if (largestLateralGap > maximumLateralGap)
        {
            decision = $"separate exit intervals: no midpoint across empty space; gap={largestLateralGap:F1} width={BodyWidth:F1} contactWidth={contactWidth:F1} contact={contact} exit={left}/{right}; " + BranchDecision;
            return false;
        }
        // front stays at the outermost projection even when the inset row was used.
        exit = new LineSegment(left, right);
        decision = "observed exit interval";
        return true;
    }

    /// <summary>
    /// Inverse of the along/across projection used above: along times (dx,dy) plus across times
    /// (-dy,dx).
    /// </summary>
    private static Point RectangleFramePoint(double along, double across, double dx, double dy)
    {
        return new Point(dx * along - dy * across, dy * along + dx * across);
    }

    /// <summary>
    /// Decides which end of the rectangle axis is the exit. It measures the body's median width,
    /// prefers a long, nearly parallel measured shaft, checks both shaft ends for feathers, and
    /// returns the axis flipped when only the end at B is feathered.
    /// </summary>
    private LineSegment OrientRectangleExit(
        List<Point> points, LineSegment axis, out bool reversed, out string decision)
    {
        reversed = false;
        decision = "; end direction: no distinct terminal feather";
        double length = Distance(axis.A, axis.B);
        // Axes under 1 px are returned unchanged because the normalised binning below would be
        // meaningless.
        if (length < 1d) { return axis; }
        double ux = (axis.B.x - axis.A.x) / length, uy = (axis.B.y - axis.A.y) / length;
        const int bins = 16;
        double[] minimumAcross = new double[bins], maximumAcross = new double[bins];
        for (int i = 0; i < bins; i++) { minimumAcross[i] = double.MaxValue; maximumAcross[i] = double.MinValue; }
        foreach (var point in points)
        {
            // The along position is normalised to 0..1 over the axis, and clamping puts points
            // beyond either end into the first or last of the 16 bins.
            double along = ((point.x - axis.A.x) * ux + (point.y - axis.A.y) * uy) / length;
            int index = Math.Max(0, Math.Min(bins - 1, (int)(along * bins)));
            double across = -(point.x - axis.A.x) * uy + (point.y - axis.A.y) * ux;
            minimumAcross[index] = Math.Min(minimumAcross[index], across);
            maximumAcross[index] = Math.Max(maximumAcross[index], across);
        }
        var widths = new List<double>();
        // Only the middle eight bins (4 to 11) are used, so flared ends do not inflate the width;
        // bins under 1 px wide are skipped.
        for (int i = 4; i < bins - 4; i++)
        {
            if (maximumAcross[i] - minimumAcross[i] >= 1d) { widths.Add(maximumAcross[i] - minimumAcross[i]); }
        }
        // At least three central bins are needed; their median becomes the body width.
        if (widths.Count < 3) { return axis; }
        widths.Sort();
        double bodyWidth = widths[widths.Count / 2];
        double measuredWidth = 0d;
        LineSegment measuredAxis = axis;
        // The longest measured shaft that is at least half the axis length and within 10 degrees
        // of it replaces both the width and the axis used for terminal testing.
        foreach (var shaft in measuredExitShafts)
        {
            var exitShaft = shaft;
            double w = Distance(exitShaft.CenterLine.A, exitShaft.CenterLine.B);
            if (w >= length * 0.5 && w > measuredWidth &&
                GetUndirectedLineAngleDegrees(axis, exitShaft.CenterLine) <= 10d)
            {
                measuredWidth = w;
                bodyWidth = exitShaft.Width;
                measuredAxis = exitShaft.CenterLine;
            }
        }
        // Only slender bodies are oriented. Example: width 5 requires an axis of at least 40 px.
        if (length < bodyWidth * 8d) { return axis; }
        // Resolve both ends of the measured shaft axis, not a rectangle branch.
        if (!TryGetShaftTerminals(points, new PhysicalVArm { CenterLine = measuredAxis, Width = bodyWidth },
            out var orientedAxis, out bool startHasFeather, out bool endHasFeather))
        {
            return axis;
        }
        // When the measured shaft runs opposite to the rectangle axis, its feather flags are
        // swapped so that start and end refer to axis.A and axis.B.
        if ((measuredAxis.B.x - measuredAxis.A.x) * ux + (measuredAxis.B.y - measuredAxis.A.y) * uy < 0d)
        {
            var swapped = startHasFeather; startHasFeather = endHasFeather; endHasFeather = swapped;
        }
        // Flipping happens only when the feather is at the end alone. A feather only at the start
        // keeps the orientation and changes only the message, and equal flags keep the default
        // message.
        reversed = endHasFeather && !startHasFeather;
        if (reversed)
        {
            decision = "; end direction: opposite measured terminal feather";
        }
        else if (startHasFeather && !endHasFeather)
        {
            decision = "; end direction: opposite measured terminal feather at axis start";
        }
        return reversed ? new LineSegment(axis.B, axis.A) : axis;
    }

    // Measure the shaft's extent along its axis and report, for each end,
    // whether its terminal window widens markedly into a feather.
    private bool TryGetShaftTerminals(List<Point> points, PhysicalVArm shaft, out LineSegment axis,
        out bool firstFeather, out bool lastFeather, bool centeredFlare = true)
    {
        // Axis starts as the shaft centre line and both feather flags default to false, which is
        // what the caller sees when this returns false.
        axis = shaft.CenterLine; firstFeather = lastFeather = false;
        double length = Distance(axis.A, axis.B);
        // Shafts shorter than three widths have no room for separate terminal windows.
        if (length < shaft.Width * 3d) { return false; }
        Point start = axis.A;
        double fx = (axis.B.x - start.x) / length, fy = (axis.B.y - start.y) / length;
        // Extent starts as the centre line itself and grows to cover every point within 0.75 width
        // + 1 px of the axis line. Example: width 4 gives a 4 px band.
        double minimumAlong = 0d, maximumAlong = length;
        foreach (var point in points)
        {
            double along = point.x - start.x, across = point.y - start.y;
            if (Math.Abs(-along * fy + across * fx) > shaft.Width * 0.75 + 1d) { continue; }
            double p = along * fx + across * fy;
            minimumAlong = Math.Min(minimumAlong, p); maximumAlong = Math.Max(maximumAlong, p);
        }
        // Bins are half a width long, at least 1 px, and one extra bin covers the rounding at the
        // far end.
        double segment = Math.Max(1d, shaft.Width * 0.5);
        int segments = (int)Math.Ceiling((maximumAlong - minimumAlong) / segment) + 1;
        double[] left = new double[segments], right = new double[segments];
        // The local function reads left and right, so it is only valid after the binning loop
        // below has filled them.
        bool Flare(bool first)
        {
            // Each terminal window covers about four widths, capped at a third of the bins.
            // Example: width 4 gives 2 px bins and ceil(16/2)+1 = 9 bins.
            int windowSegments = Math.Min(segments / 3, (int)Math.Ceiling(shaft.Width * 4d / segment) + 1);
            int firstSegment = first ? 0 : Math.Max(0, segments - windowSegments);
            int lastSegmentExclusive = first ? windowSegments : segments;
            // Looser mode: at least two bins of at least 1.3 widths and one of at least 1.4
            // widths. Empty bins have negative width and never count.
            if (!centeredFlare)
            {
                int flaredSegments = 0;
                double maximumWidth = 0d;
                for (int i = firstSegment; i < lastSegmentExclusive; i++)
                {
                    double width = right[i] - left[i];
                    if (width >= shaft.Width * 1.3d) { flaredSegments++; }
                    maximumWidth = Math.Max(maximumWidth, width);
                }
                return flaredSegments >= 2 && maximumWidth >= shaft.Width * 1.4d;
            }
            for (int i = firstSegment; i + 1 < lastSegmentExclusive; i++)
            {
                double width = right[i] - left[i];
                double adjacentWidth = right[i + 1] - left[i + 1];
                // Centred mode skips pairs whose cross-section is offset from the axis, so a side
                // branch does not count as a feather.
                if (centeredFlare &&
                    (Math.Abs(right[i] + left[i]) > shaft.Width + 1d ||
                     Math.Abs(right[i + 1] + left[i + 1]) > shaft.Width + 1d))
                {
                    continue;
                }
                double localMinimum = Math.Min(width, adjacentWidth);
                double localMean = (width + adjacentWidth) * 0.5;
                double localMaximum = Math.Max(width, adjacentWidth);
                // Requiring both adjacent bins prevents a single foreign pixel
                // defining a terminal.
                if (localMinimum >= shaft.Width * 1.25d && localMean >= shaft.Width * 1.45d
                    && localMaximum >= Math.Max(shaft.Width * 1.75d, shaft.Width + 2d))
                {
                    return true;
                }
            }
            return false;
        }
        for (int i = 0; i < segments; i++) { left[i] = double.MaxValue; right[i] = double.MinValue; }
        foreach (var point in points)
        {
            double along = point.x - start.x, across = point.y - start.y;
            double p = along * fx + across * fy;
            double cross = -along * fy + across * fx;
            // Binning uses a wider band of three widths across, so a feather that spreads beyond
            // the extent band is still measured.
            if (p < minimumAlong || p > maximumAlong || Math.Abs(cross) > shaft.Width * 3d) { continue; }
            // The upper clamp catches points at exactly maximumAlong.
            int bin = Math.Min(segments - 1, (int)((p - minimumAlong) / segment));
            left[bin] = Math.Min(left[bin], cross); right[bin] = Math.Max(right[bin], cross);
        }
        firstFeather = Flare(true); lastFeather = Flare(false);
        // The returned axis keeps the centre line's direction, stretched to the measured extent.
        axis = new LineSegment(
            new Point(start.x + fx * minimumAlong, start.y + fy * minimumAlong),
            new Point(start.x + fx * maximumAlong, start.y + fy * maximumAlong));
        return true;
    }

    // Orient the single measured shaft away from its feathered end and keep
    // only the points along it as exit candidates.
    private bool TryResolveTerminalShaft(
        List<Point> points, out LineSegment axis, out List<Point> exitPoints,
        out LineSegment internalContact, out string decision)
    {
        // Exit points default to all points, and internalContact stays default, so its start point
        // is null unless a contrast contact is found.
        axis = default; exitPoints = points; internalContact = default(LineSegment);
        decision = string.Empty;
        // Only applies when exactly one pre-mask body is present and at least one shaft was
        // measured.
        if (measuredExitShafts.Count == 0 || PreMaskBodyIds.Count != 1)
        {
            return false;
        }
        var shaft = measuredExitShafts[0];
        // Only the first measured shaft is used, and its centre line must be at least eight widths
        // long.
        if (!TryGetShaftTerminals(points, shaft, out axis, out bool startFeather, out bool endFeather)
            || Distance(shaft.CenterLine.A, shaft.CenterLine.B) < shaft.Width * 8d)
        {
            return false;
        }
        // A second pass with the looser flare rule feeds the two-feather test only; the strict
        // flags are used for single-end orientation.
        TryGetShaftTerminals(points, shaft, out _, out bool lowerStartFeather, out bool lowerEndFeather, false);
        // Coverage holds only if every point lies within three widths of the shaft's centre line,
        // so no side body is attached.
        bool centeredCoverage = points.TrueForAll(p =>
            DistancePointToLine(p, shaft.CenterLine.A, shaft.CenterLine.B) <= shaft.Width * 3d);
        // Flares at both ends of a shaft that covers all points indicate an
        // internal overlap; look for its contrast step along the axis.
        if (lowerStartFeather & lowerEndFeather & centeredCoverage
            && TryFindShaftContrastContact(axis, shaft.Width, out internalContact))
        {
            // Start the axis at the end whose half shows more difference
            // evidence and end it at the contact section.
            var section = GetLineMidpoint(internalContact);
            // Difference evidence is sampled at the middle of each half between an axis end and
            // the contact; the stronger half supplies the start, and ties go to axis.A.
            double leftScore = ReadGrayPixel(DifferenceEvidence,
                (axis.A.x + section.x) * 0.5, (axis.A.y + section.y) * 0.5, 0d);
            double rightScore = ReadGrayPixel(DifferenceEvidence,
                (axis.B.x + section.x) * 0.5, (axis.B.y + section.y) * 0.5, 0d);
            // The axis ends at the contact midpoint, so the caller's exit direction points from
            // the chosen end into the contact.
            axis = new LineSegment(
                leftScore >= rightScore ? axis.A : axis.B,
                section);
            decision = "; end direction: two feather ends with measured contrast contact";
            return true;
        }
        // Single-end orientation needs exactly one strict feather; none or two give no direction.
        if (startFeather == endFeather) { return false; }
        // After this flip A is the feathered end and B the plain end, where the caller measures
        // the exit.
        if (endFeather) { axis = new LineSegment(axis.B, axis.A); }
        double length = Distance(axis.A, axis.B);
        double dx = (axis.B.x - axis.A.x) / length, dy = (axis.B.y - axis.A.y) / length;
        Point start = axis.A;
        // Only points within 0.75 width + 1 px of the oriented axis stay, so off-axis branches
        // cannot push the exit front outward.
        exitPoints = points.FindAll(p => Math.Abs(-(p.x - start.x) * dy + (p.y - start.y) * dx) <= shaft.Width * 0.75 + 1d);
        decision = "; end direction: opposite terminal feather of the measured shaft; off-axis branches do not extend its exit";
        return exitPoints.Count >= 3;
    }

    // Find the station along the axis where the shaft pixels step between two
    // homogeneous levels and measure the contour's cross-section there.
    private bool TryFindShaftContrastContact(
        LineSegment axis, double width, out LineSegment section)
    {
        section = default(LineSegment);
        // It needs sampled shaft pixels and rejects scenes with more than one body.
        if (shaftPixels == null || PreMaskBodyIds.Count > 1)
        {
            return false;
        }
        double length = Distance(axis.A, axis.B);
        double ux = (axis.B.x - axis.A.x) / length, uy = (axis.B.y - axis.A.y) / length;
        // One station is taken per pixel along the axis; the axis must span at least ten widths.
        // Example: width 4 needs 40 stations.
        int stations = (int)Math.Floor(length);
        if (stations < width * 10d) { return false; }
        var linePixel = new double[stations];
        for (int i = 0; i < stations; i++)
        {
            // Three samples at -0.2, 0 and +0.2 widths across the axis; taking their median lets
            // one stray pixel not shift the station value.
            var samples = new double[3];
            for (int j = 0; j < 3; j++)
            {
                double side = (j - 1) * width * 0.2;
                samples[j] = ShaftPixel(axis.A.x + ux * i - uy * side,
                                        axis.A.y + uy * i + ux * side, false);
            }
            Array.Sort(samples);
            linePixel[i] = samples[1];
        }
        // The window is at least 3 stations, about two widths, and stations within two windows of
        // either end are never tested.
        int window = Math.Max(3, (int)Math.Ceiling(width * 2d));
        double bestScore = 0d;
        int bestStation = -1;
        for (int i = window * 2; i < stations - window * 2; i++)
        {
            var backBins = new List<double>();
            var frontBins = new List<double>();
            for (int j = 1; j <= window; j++)
            {
                backBins.Add(linePixel[i - j]);
                frontBins.Add(linePixel[i + j]);
            }
            backBins.Sort();
            frontBins.Sort();
            // The medians of the window stations behind and ahead of the station give the two
            // levels.
            double back = backBins[window / 2];
            double front = frontBins[window / 2];
            double contrast = Math.Abs(back - front);
            // The darker level must reach 6, the brighter must be 1.6 times the darker, and they
            // must differ by 12. Example: 10 and 20 fail on contrast; 10 and 25 pass.
            if (Math.Min(back, front) < 6d
                || Math.Max(back, front) < Math.Min(back, front) * 1.6d
                || contrast < 12d)
            {
                continue;
            }
            // Homogeneity requires 80% of the stations on each side, outside the end window, to
            // lie nearer their own side's level than the other.
            int backHomogeneous = 0, frontHomogeneous = 0;
            for (int j = window; j < i; j++)
            {
                if (Math.Abs(linePixel[j] - back) < Math.Abs(linePixel[j] - front)) { backHomogeneous++; }
            }
            for (int j = i + 1; j < stations - window; j++)
            {
                if (Math.Abs(linePixel[j] - front) < Math.Abs(linePixel[j] - back)) { frontHomogeneous++; }
            }
            int backLength = i - window, frontLength = stations - window - i - 1;
            if (backHomogeneous < backLength * 0.8d || frontHomogeneous < frontLength * 0.8d) { continue; }
            // Weight the step contrast by the local neighbour difference to
            // prefer a sharp transition.
            double score = contrast * Math.Abs(linePixel[i - 1] - linePixel[i + 1]);
            // The comparison is strict, so the earliest station wins ties and a zero score is
            // never chosen.
            if (score > bestScore) { bestScore = score; bestStation = i; }
        }
        if (bestStation < 0) { return false; }
        double minimum = double.MaxValue, maximum = double.MinValue;
        // The cross-section comes from contour edges that cross the perpendicular at the best
        // station; the index wraps so each contour is treated as closed.
        foreach (var contour in ObservedContours)
        {
            var vertices = contour.toArray();
            for (int index = 0; index < vertices.Length; index++)
            {
                var a = vertices[index];
                var b = vertices[(index + 1) % vertices.Length];
                // Edges longer than 3 px are skipped as jumps rather than boundary steps.
                if (Distance(a, b) > 3d) { continue; }
                double aStation = (a.x - axis.A.x) * ux + (a.y - axis.A.y) * uy;
                double bStation = (b.x - axis.A.x) * ux + (b.y - axis.A.y) * uy;
                if ((aStation <= bestStation) == (bStation <= bestStation)) { continue; }
                // Linear interpolation gives the crossing point on the station line.
                double t = (bestStation - aStation) / (bStation - aStation);
                var px = a.x + (b.x - a.x) * t; var py = a.y + (b.y - a.y) * t;
                double u = -(px - axis.A.x) * uy + (py - axis.A.y) * ux;
                // Only crossings within one width of the axis count, so other contour parts at the
                // same station are ignored.
                if (Math.Abs(u) <= width) { minimum = Math.Min(minimum, u); maximum = Math.Max(maximum, u); }
            }
        }
        // The section must have crossings on both sides of the axis and span at least half a
        // width.
        if (minimum < 0 && maximum > 0 && maximum - minimum >= width * 0.5d)
        {
            section = new LineSegment(
                new Point(axis.A.x + ux * bestStation - uy * minimum, axis.A.y + uy * bestStation + ux * minimum),
                new Point(axis.A.x + ux * bestStation - uy * maximum, axis.A.y + uy * bestStation + ux * maximum));
            return true;
        }
        // Without a crossing contour edge, fall back to the contour vertices
        // near the station.
        minimum = double.MaxValue; maximum = double.MinValue;
        // Vertices within max(1.5, half width) px of the station stand in for edge crossings, with
        // the same side and span rules.
        foreach (var contour in ObservedContours)
        {
            foreach (var vertex in contour.toArray())
            {
                double along = vertex.x - axis.A.x, across = vertex.y - axis.A.y;
                if (Math.Abs(along * ux + across * uy - bestStation) > Math.Max(1.5d, width * 0.5d)) { continue; }
                double u = -along * uy + across * ux;
                if (Math.Abs(u) > width) { continue; }
                minimum = Math.Min(minimum, u); maximum = Math.Max(maximum, u);
            }
        }
        if (minimum >= 0 || maximum <= 0 || maximum - minimum < width * 0.5d) { return false; }
        section = new LineSegment(
            new Point(axis.A.x + ux * bestStation - uy * minimum, axis.A.y + uy * bestStation + ux * minimum),
            new Point(axis.A.x + ux * bestStation - uy * maximum, axis.A.y + uy * bestStation + ux * maximum));
        return true;
    }

    // A measured rectangle branch with a proportionally wider contact end is a
    // body, not a shaft. Fit its supporting surface as a circle/disk.
    private bool TryApplyRectanglePlate(List<Point> points, LineSegment axis, out string decision,
                                        Point confirmedJoint = null, double jointWidth = 0d, bool compactBodyOnly = false)
    {
        // Decides whether one end of the axis is a contact plate, fitted as a circle, rather than
        // part of a shaft. It checks the end at axis.B, flipping the axis between trials, and
        // accepts the first end that passes every test.
        decision = "no distinct plate";
        var rejections = new List<string>();
        // Two trials, one per axis end, unless a confirmed joint limits the search to that joint's
        // end.
        for (int trial = 0; trial < (confirmedJoint == null ? 2 : 1); trial++)
        {
            // The axial range is recomputed each trial because the axis may have been flipped.
            GetAxialRange(points, axis, out double lowerAlong, out double upperAlong);
            // Seeded with the joint width and raised by any measured shaft at least eight widths
            // long, so the end must be broader than the widest real shaft.
            double maximumShaftWidth = jointWidth;
            foreach (var shaft in measuredExitShafts)
            {
                var measuredShaft = shaft;
                if (Distance(measuredShaft.CenterLine.A, measuredShaft.CenterLine.B) >= measuredShaft.Width * 8d)
                {
                    maximumShaftWidth = Math.Max(maximumShaftWidth, measuredShaft.Width);
                }
            }
            // Example: width 4 needs the points within 8 px of B along the axis to span at least
            // 12 px across; otherwise no circle is fitted at this end.
            if (maximumShaftWidth > 0d && !HasBroadContactEnd(points, axis, maximumShaftWidth))
            {
                rejections.Add("contact end is not wider than the measured shaft (no circle search)");
                axis = new LineSegment(axis.B, axis.A);
                continue;
            }
            if (TryFitContactSurface(points, axis, lowerAlong, upperAlong,
                out var center, out double radius, out var rim, out var supports, out decision))
            {
                double diameter = radius * 2d;
                // Example: diameter 10 and axial length 35 gives 35 > 30, so a compact body is
                // rejected as not explained by the plate.
                if (compactBodyOnly &&
                    (upperAlong - lowerAlong > diameter * 3d || HasIndependentShaftOutsidePlate(center, radius)))
                {
                    // A compact body is only a plate when the plate explains it
                    // and no separate shaft remains outside.
                    rejections.Add("plate does not explain the compact body; independent shaft remains");
                    axis = new LineSegment(axis.B, axis.A);
                    continue;
                }
                // The plate centre must lie within radius + joint width of the confirmed joint.
                if (confirmedJoint != null && Distance(center, confirmedJoint) > radius + jointWidth)
                {
                    rejections.Add("plate away from confirmed two-shaft contact (free end)");
                    axis = new LineSegment(axis.B, axis.A);
                    continue;
                }
                // At a confirmed joint the plate must be a filled disk.
                if (confirmedJoint != null && !HasMeasuredContactDisk(center, radius))
                {
                    rejections.Add("shaft opening is not a filled contact disk");
                    continue;
                }
                // Median width of the neck sections supporting the plate.
                var widths = new List<double>();
                // Median neck width, taken from the support intervals the fit returned.
                foreach (var interval in supports) { widths.Add(Distance(interval.A, interval.B)); }
                widths.Sort();
                // Example: on the second trial with diameter 10 the plate needs at least three
                // neck sections, length at least 50 and neck width between 1.2 and 5 px.
                double shaftWidth = widths.Count == 0 ? 0d : widths[widths.Count / 2];
                // The first end is accepted directly; the opposite end needs a
                // long narrow shaft hanging from the plate.
                if (trial == 0 || (supports.Count >= 3 && upperAlong - lowerAlong >= diameter * 5d &&
                    shaftWidth >= diameter * 0.12d && shaftWidth <= diameter * 0.5d))
                {
                    // An accepted plate becomes the impact centre, and its rim measurements are
                    // recorded.
                    ImpactCenterWorldSpace = center;
                    ImpactCenterMode = "Auflageflaechen-Mittelpunkt";
                    HasOrientedImpact = true;
                    usedContactCircleCenter = center;
                    ContactCircleDiameter = diameter;
                    usedContactRimMeasurements.AddRange(rim);
                    decision = "accepted: distinct contact plate; " + decision;
                    return true;
                }
                // Replaces the fit's own decision so the rejection below reports the failed
                // hanging-shaft test.
                decision = $"upper plate lacks long hanging shaft: length={upperAlong - lowerAlong:0.00}px diameter={diameter:0.00}px shaftWidth={shaftWidth:0.00}px neckSections={supports.Count}";
            }
            // Reached when the fit failed or the second-end test failed; the axis is flipped for
            // the next trial.
            rejections.Add((trial == 0 ? "lower end" : "upper end") + ": " + decision);
            axis = new LineSegment(axis.B, axis.A);
        }
        // All trial rejections are joined into one reason, which the caller stores as
        // PlateRejectionReason.
        decision = string.Join(" | ", rejections);
        return false;
    }
    /// <summary>
    /// A shaft is independent when at least three of its cross-sections lie fully outside radius +
    /// shaft width and the first and last of them span max(diameter, three widths).
    /// </summary>
    private bool HasIndependentShaftOutsidePlate(Point center, double radius)
    {
        foreach (var shaft in measuredExitShafts)
        {
            var measuredShaft = shaft;
            var external = new List<Point>();
            foreach (var measurement in measuredShaft.Measurements)
            {
                if (Distance(measurement.A, center) > radius + measuredShaft.Width &&
                    Distance(measurement.B, center) > radius + measuredShaft.Width)
                {
                    external.Add(GetLineMidpoint(measurement));
                }
            }
            if (external.Count >= 3 && Distance(external[0], external[external.Count - 1]) >= Math.Max(radius * 2d, measuredShaft.Width * 3d))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The centre and four points at half radius on the image axes are tested; at least four of the
    /// five must lie inside or on some source contour.
    /// </summary>
    private bool HasMeasuredContactDisk(Point center, double radius)
    {
        var samples = new[]
        {
            center,
            new Point(center.x - radius * 0.5d, center.y),
            new Point(center.x + radius * 0.5d, center.y),
            new Point(center.x, center.y - radius * 0.5d),
            new Point(center.x, center.y + radius * 0.5d)
        };
        int supported = 0;
        foreach (var sample in samples)
        {
            foreach (var contour in SourceContours)
            {
                // Each contour is converted to a MatOfPoint2f for pointPolygonTest and disposed
                // after each test.
                using (var mat = new MatOfPoint2f(contour.toArray()))
                {
                    // With measureDist false the test returns the sign only, so >= 0 counts points
                    // on the edge too; break counts each sample once.
                    if (Imgproc.pointPolygonTest(mat, sample, false) >= 0)
                    {
                        supported++; break;
                    }
                }
            }
        }
        return supported >= 4;
    }

    /// <summary>
    /// Measures the span across the axis of all points within two widths along it from B, on both
    /// sides; the end is broad when the span reaches three widths. With no points in range the span
    /// is negative and the result is false.
    /// </summary>
    private static bool HasBroadContactEnd(List<Point> points, LineSegment axis, double width)
    {
        double length = Distance(axis.A, axis.B);
        if (length < 0.001) { return false; }
        double ux = (axis.B.x - axis.A.x) / length, uy = (axis.B.y - axis.A.y) / length;
        double minimumAcross = double.MaxValue, maximumAcross = double.MinValue;
        foreach (var point in points)
        {
            double along = point.x - axis.B.x, across = point.y - axis.B.y;
            if (Math.Abs(along * ux + across * uy) > width * 2d) { continue; }
            double measured = -along * uy + across * ux;
            minimumAcross = Math.Min(minimumAcross, measured);
            maximumAcross = Math.Max(maximumAcross, measured);
        }
        return maximumAcross - minimumAcross >= width * 3d;
    }
}
