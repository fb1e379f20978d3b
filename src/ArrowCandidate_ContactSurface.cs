/*
 * Finds an arrow's orientation and its contact plate from measured contour geometry. One path
 * tries every pair of measured physical arms, fits an axis to each, and keeps the pair whose axes
 * meet in a well-supported V apex. The other path fits a round lower plate near the high end of an
 * axis in several steps: it measures a diameter from cross-sections, places a circle on the lower
 * support, and checks that circle against the exterior contour points. If a measured waist allows
 * it, the circle is refitted once. The result can still be rejected if the shaft carries on past
 * the plate or has no distinct widening. Pixel positions are matched through a long key that puts
 * integer x in the high 32 bits and XORs in y as an unsigned 32-bit value. Debug fields are filled
 * only when CollectOrientationDebug is set.
 */
using System;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;

public partial class ArrowCandidate
{
    /// <summary>
    /// Tests each unordered pair (i &lt; j) once and keeps the surviving pair with the largest
    /// summed apex-to-far-end distance. On success it records arm A's path through
    /// SetMeasuredOrientation and arm B's path in usedVPaths. Both rectangles go to
    /// usedOrientationRectangles. The rejection text set first in decision is replaced only when a
    /// pair is accepted.
    /// </summary>
    private bool TryApplyPairedRectangleOrientation(Mat rawDifference, out string decision)
    {
        decision = "no supported pair of oriented arm rectangles";
        // Starting at MinValue lets the first surviving pair win. Because of the <= test below, a
        // tie keeps the pair found earlier.
        double bestDistance = double.MinValue;
        Point bestApex = null;
        LineSegment bestA = default(LineSegment);
        LineSegment bestB = default(LineSegment);
        List<Point> bestRectangleA = null;
        List<Point> bestRectangleB = null;
        List<LineSegment> bestMeasurementsA = null;
        List<LineSegment> bestMeasurementsB = null;
        // The bounding-rectangle diagonal is the apex distance limit, e.g. a 30×40 box gives 50.
        double maxApexDistance = Math.Sqrt(boundingRect.width * boundingRect.width + boundingRect.height * boundingRect.height);
        for (int i = 0; i < measuredPhysicalArms.Count; i++)
        {
            PhysicalVArm armA = measuredPhysicalArms[i];
            LineSegment rectangleA;
            List<Point> cornersA;
            // An arm whose rectangle cannot be fitted is skipped as the first member of every
            // pair. Arm B's rectangle is recomputed for each outer arm.
            if (!TryGetArmRectangle(armA, out rectangleA, out cornersA))
            {
                continue;
            }
            for (int j = i + 1; j < measuredPhysicalArms.Count; j++)
            {
                PhysicalVArm armB = measuredPhysicalArms[j];
                // Require four distinct boundary bands rather than merely the two halves of one
                // thick arm, and arm widths that are compatible with each other.
                if (!HaveFourDistinctPhysicalBoundaries(armA, armB, 1) ||
                    !HaveCompatiblePhysicalArmWidths(armA, armB, 1))
                {
                    continue;
                }
                LineSegment rectangleB;
                List<Point> cornersB;
                if (!TryGetArmRectangle(armB, out rectangleB, out cornersB))
                {
                    continue;
                }
                // Axes less than one degree apart are nearly parallel, so their intersection would
                // be far away and unstable.
                if (GetUndirectedLineAngleDegrees(rectangleA, rectangleB) < 1)
                {
                    continue;
                }
                Point apex;
                if (!TryIntersectArmExtensions(rectangleA.A, rectangleA.B, rectangleB.A, rectangleB.B, out apex))
                {
                    continue;
                }

                Point nearA, farA, nearB, farB;
                // The checks below reject the pair unless each far endpoint really lies farther
                // from the apex than its near endpoint.
                OrientArmEndpointsAtApex(rectangleA, apex, out nearA, out farA);
                OrientArmEndpointsAtApex(rectangleB, apex, out nearB, out farB);
                double maxWidth = Math.Max(armA.Width, armB.Width);
                // Each near end must lie within twice the wider arm's width of the apex, with a
                // minimum of 3 px; widths 4 and 6 give 12 px. The apex must also lie no more than
                // a quarter of the way along either arm. Raw difference support must run from each
                // arm's midpoint to its far end.
                double apexSearch = Math.Max(3, maxWidth * 2.0);
                // A true V apex is adjacent to both arm axes.
                if (Distance(apex, nearA) > apexSearch ||
                    Distance(apex, nearB) > apexSearch ||
                    Distance(apex, farA) <= Distance(apex, nearA) ||
                    Distance(apex, farB) <= Distance(apex, nearB) ||
                    !IsNearArmEnd(nearA, farA, apex) ||
                    !IsNearArmEnd(nearB, farB, apex) ||
                    !HasRawDifferenceSupport(rawDifference, GetMidpoint(nearA, farA), farA) ||
                    !HasRawDifferenceSupport(rawDifference, GetMidpoint(nearB, farB), farB))
                {
                    continue;
                }
                // The pair coverage test receives the arms with CenterLine replaced by the fitted
                // axes rather than their measured centre lines.
                PhysicalVArm completedA = armA;
                completedA.CenterLine = rectangleA;
                PhysicalVArm completedB = armB;
                completedB.CenterLine = rectangleB;
                if (!PairCoversWholeProjectile(
                    completedA,
                    completedB,
                    apex,
                    maxApexDistance))
                {
                    continue;
                }
                // Prefer the pair with the larger summed apex-to-observed-end distance.
                double supportedExtent = Distance(apex, farA) + Distance(apex, farB);
                // Example: far distances of 20 and 25 give 45, which replaces a previous best of
                // 40.
                if (supportedExtent <= bestDistance)
                {
                    continue;
                }
                bestDistance = supportedExtent;
                bestApex = apex;
                // The stored paths start at the apex, so the orientation runs from the apex
                // outward.
                bestA = new LineSegment(apex, farA);
                bestB = new LineSegment(apex, farB);
                bestRectangleA = cornersA;
                bestRectangleB = cornersB;
                bestMeasurementsA = armA.Measurements;
                bestMeasurementsB = armB.Measurements;
            }
        }
        if (bestApex == null)
        {
            return false;
        }
        // The pair's bestMeasurementsA go to SetMeasuredOrientation, and only an evenly spaced
        // sample of arm B's measurements is added for debugging.
        SetMeasuredOrientation(bestApex, "V-Plan-B-Rechtecke", bestA.A, bestA.B, bestMeasurementsA);
        usedVPaths.Add(new List<Point> { bestB.A, bestB.B });
        AddDebugMeasurements(bestMeasurementsB);
        usedOrientationRectangles.Add(bestRectangleA);
        usedOrientationRectangles.Add(bestRectangleB);
        decision = "accepted: two separate observed arm rectangles; centre-line intersection";
        return true;
    }

    /// <summary>
    /// The rectangle is fitted to both endpoints of every measurement layer, and only its success
    /// and corners are kept. The returned axis is replaced by a line fitted through the layer
    /// midpoints.
    /// </summary>
    private static bool TryGetArmRectangle(PhysicalVArm arm, out LineSegment axis, out List<Point> corners)
    {
        List<Point> points = new List<Point>();
        if (arm.Measurements != null)
        {
            foreach (LineSegment layer in arm.Measurements)
            {
                points.Add(layer.A);
                points.Add(layer.B);
            }
        }
        double width;
        if (!TryGetOrientationRectangle(points, out axis, out corners, out width))
        {
            return false;
        }
        // Measure centrelines, not silhouette midpoints, before fitting the final axis. The observed
        // rectangle has already supplied a reliable long axis.
        List<Point> centres = new List<Point>();
        foreach (LineSegment layer in arm.Measurements) centres.Add(GetLineMidpoint(layer));
        // At least three layer centres are needed before a line fit is attempted.
        if (centres.Count < 3) return false;
        axis = FitMeasuredLine(centres);
        return true;
    }

    /// <summary>
    /// Projects the apex onto the near-to-far direction as a fraction, where 0 is the near end and
    /// 1 is the far end. Any value up to 0.25 is accepted, including negative values for an apex
    /// beyond the near end. Example: near (0,0), far (20,0), apex (4,1) gives 80/400 = 0.2 and is
    /// accepted; apex (6,0) gives 0.3 and is rejected. Arms shorter than 1 px are rejected.
    /// </summary>
    private static bool IsNearArmEnd(Point near, Point far, Point apex)
    {
        double dx = far.x - near.x;
        double dy = far.y - near.y;
        double lengthSquared = dx * dx + dy * dy;
        if (lengthSquared < 1) return false;
        double alongFraction = ((apex.x - near.x) * dx + (apex.y - near.y) * dy) / lengthSquared;
        // A small tolerance is necessary for the observed rectangle to retain its exposed tip.
        return alongFraction <= .25;
    }

    /// <summary>
    /// Adds up to seven evenly spaced measurements, always including the first and last. Example:
    /// 13 measurements give indices i*12/6 = 0, 2, 4, 6, 8, 10, 12. A single measurement gives
    /// index 0.
    /// </summary>
    private void AddDebugMeasurements(List<LineSegment> measurements)
    {
        if (measurements == null || measurements.Count == 0) return;
        int requested = Math.Min(7, measurements.Count);
        for (int i = 0; i < requested; i++)
        {
            int index = requested == 1 ? 0 : i * (measurements.Count - 1) / (requested - 1);
            usedEdgeMeasurements.Add(measurements[index]);
        }
    }

    /// <summary>
    /// low and high are distances along the axis from axis.A. The method measures a plate diameter
    /// near high and drops a circle of that diameter onto the lower support found on the diameter's
    /// centre line. It then validates the circle against the outer exterior rim, refitting it at
    /// most once. Finally it rejects shaft continuation and non-widening ends and defers to
    /// TryClassifyContactBody. The outputs keep their defaults on every failure except
    /// shaftMeasurements, which the body classifier may already have set.
    /// </summary>
    private bool TryFitContactSurface(List<Point> points, LineSegment axis, double low, double high, out Point center, out double contactRadius, out List<Point> measurements, out List<LineSegment> shaftMeasurements, out string reason)
    {
        center = null;
        contactRadius = 0;
        measurements = new List<Point>();
        shaftMeasurements = new List<LineSegment>();
        reason = "insufficient measured plate boundary";
        double axisLength = Distance(axis.A, axis.B);
        // Rejects a degenerate axis, or a search range shorter than 4 px, before the axis is
        // divided by its length.
        if (axisLength < .001 || high - low < 4) return false;
        double ux = (axis.B.x - axis.A.x) / axisLength;
        double uy = (axis.B.y - axis.A.y) / axisLength;
        // Contour corners are truncated to integers here, while input points are rounded before
        // lookup. A point therefore matches only when its rounded position equals a corner's
        // truncated position.
        HashSet<long> observedCorners = new HashSet<long>();
        foreach (MatOfPoint contour in ObservedContours)
        {
            foreach (Point corner in contour.toArray())
            {
                observedCorners.Add(((long)(int)corner.x << 32) ^ (uint)(int)corner.y);
            }
        }
        List<Point> unique = new List<Point>();
        HashSet<long> seenPoints = new HashSet<long>();
        double lateralLimit = double.MaxValue;
        double outerLateral = double.MinValue;
        // Duplicates with the same rounded pixel are dropped. With a complete contour, only points
        // on an observed corner survive. The lateral range uses only points in the upper half of
        // [low, high]; low 10 and high 50 use points with along ≥ 30.
        foreach (Point raw in points)
        {
            long key = ((long)(int)Math.Round(raw.x) << 32) ^ (uint)(int)Math.Round(raw.y);
            if (!seenPoints.Add(key)) continue;
            if (HasCompleteContour && !observedCorners.Contains(key)) continue;
            unique.Add(raw);
            double alongRelative = (raw.x - axis.A.x) * ux + (raw.y - axis.A.y) * uy;
            if (alongRelative < (low + high) * .5) continue;
            // Lateral offset is the component along the left normal (-uy, ux) of the axis.
            double lateralRelative = -(raw.x - axis.A.x) * uy + (raw.y - axis.A.y) * ux;
            lateralLimit = Math.Min(lateralLimit, lateralRelative);
            outerLateral = Math.Max(outerLateral, lateralRelative);
        }
        // If no point reached the upper half, the extremes stay at MaxValue and MinValue. The
        // resulting spread is hugely negative and fails the check below.
        double outerDiameter = outerLateral - lateralLimit;
        // At least 12 distinct points and a lateral spread of 4 px are needed. A spread from -6 to
        // 5 gives 11 px, which becomes the diameter search width.
        if (unique.Count < 12 || outerDiameter < 4) return false;
        // Exterior points come from SourceContours, snapped onto the measured corner set when the
        // contour is complete.
        List<Point> measuredExterior = GetMeasuredExteriorPoints(observedCorners);
        HashSet<long> measuredExteriorKeys = new HashSet<long>();
        foreach (Point point in measuredExterior)
        {
            measuredExteriorKeys.Add(((long)(int)point.x << 32) ^ (uint)(int)point.y);
        }
        if (measuredExterior.Count < 12) return false;
        LineSegment supportDiameter;
        double plateBodyLimit;
        bool hasWaistBoundary;
        string localReason;
        // The diameter routine also reports where the plate body begins along the axis and whether
        // a waist was measured. Its reason is kept for the later failure message.
        if (!TryMeasureContactDiameter(
            axis,
            low,
            high,
            outerDiameter,
            measuredExteriorKeys,
            out supportDiameter,
            out plateBodyLimit,
            out hasWaistBoundary,
            out reason))
        {
            return false;
        }
        localReason = reason;

        double apexWidth = Distance(supportDiameter.A, supportDiameter.B);
        double diameter = apexWidth;
        double contactRadiusValue = diameter * .5;
        Point supportCenter = GetLineMidpoint(supportDiameter);
        // The diameter's midpoint fixes a lateral offset, and the axis is shifted sideways by that
        // offset to run through the diameter's centre. Example: axis (0,0)-(100,0) and midpoint
        // (80,3) give a line from (0,3) to (100,3).
        double supportLateral = -(supportCenter.x - axis.A.x) * uy +
                                (supportCenter.y - axis.A.y) * ux;
        LineSegment candidateDiameter = new LineSegment(
            new Point(axis.A.x - uy * supportLateral, axis.A.y + ux * supportLateral),
            new Point(axis.B.x - uy * supportLateral, axis.B.y + ux * supportLateral));

        // Search for the lower support along the centreline through the measured diameter.
        Point support;
        if (!TryFindLowerAxisExit(candidateDiameter, high, diameter, out support))
        {
            reason = "no lower boundary on the measured diameter centre axis";
            return false;
        }
        // With a complete contour, the support must have a measured contour pixel within its 3×3
        // neighbourhood.
        if (HasCompleteContour && !IsMeasuredContactPoint(support, measuredExteriorKeys))
        {
            reason = "lower plate support is a synthetic boundary, not a measured rim";
            return false;
        }
        // The circle centre sits one radius back from the support toward axis.A. Support at along
        // 90 with radius 8 puts the centre at along 82.
        Point candidateCenter = new Point(support.x - ux * contactRadiusValue, support.y - uy * contactRadiusValue);
        RotatedRect roundContact = new RotatedRect(
            candidateCenter,
            new Size(diameter, diameter),
            0.0);
        // Example state is captured only for the first proposal while none is recorded, so later
        // calls do not overwrite it.
        bool collectExampleState = CollectOrientationDebug && proposedContactCircleCenter == null;
        if (collectExampleState)
        {
            proposedContactCircleCenter = candidateCenter;
            proposedContactCircleDiameter = diameter;
            proposedContactSupports.Add(supportDiameter.A);
            proposedContactSupports.Add(supportDiameter.B);
            proposedContactSupports.Add(support);
        }
        // The viewpoint is above the carrier. Fit the complete measured lower silhouette. The upper
        // side may already be obscured by the arrow, so its absence must not prevent the lower-plate
        // diameter from being measured.
        List<Point> rim = new List<Point>();
        List<Point> fitCandidates = new List<Point>();
        foreach (Point point in measuredExterior)
        {
            double alongRelative = (point.x - axis.A.x) * ux + (point.y - axis.A.y) * uy;
            // Exclude the waist and carrier body itself; anything significantly above it cannot be
            // a lower-plate circle observation.
            if (alongRelative < plateBodyLimit - .5) continue;
            fitCandidates.Add(point);
            double lateralRelative = -(point.x - axis.A.x) * uy +
                                     (point.y - axis.A.y) * ux;
            // Allow the ordinary discrete rasterisation/centre-line error and reject points
            // laterally outside the measured diameter.
            if (Math.Abs(lateralRelative - supportLateral) > contactRadiusValue + 1.0) continue;
            // The lateral band is the radius plus 1 px around the diameter centre; radius 8 and
            // offset 3 keep laterals from -6 to 12.
            rim.Add(point);
        }
        int outerCandidateCount = rim.Count;
        // Only points on the per-cell lateral extremes remain, so interior edge fragments do not
        // count as rim.
        rim = SelectOuterContactRim(rim, axis.A, ux, uy);
        bool fittedRim = false;
        Point worstLowerPoint = null;
        string geometryReason;
        // Runs at most twice: first with the diameter-anchored circle, then once more with a
        // circle fitted below the waist. A second failure returns false because fittedRim is then
        // true.
        while (true)
        {
            List<double> rimAngles = new List<double>();
            List<KeyValuePair<double, double>> rimSamples = new List<KeyValuePair<double, double>>();
            double residualTotal = 0;
            double maximumResidual = 0;
            Point maximumResidualPoint = null;
            int lowerSupport = 0;
            int upperSupport = 0;
            foreach (Point point in rim)
            {
                double lateral = -(point.x - axis.A.x) * uy + (point.y - axis.A.y) * ux;
                double angle;
                double residual = ContactEllipseResidual(roundContact, point, out angle);
                rimSamples.Add(new KeyValuePair<double, double>(angle, residual));
                residualTotal += residual;
                if (maximumResidualPoint == null || residual > maximumResidual)
                {
                    maximumResidual = residual;
                    maximumResidualPoint = point;
                }
                // Points with a residual of at most 0.25 count as supported; the rest are counted
                // as outliers later.
                if (residual <= .25)
                {
                    rimAngles.Add(angle);
                    // Supported rim points are required on both sides of the diameter centre;
                    // otherwise splitting an arm and centre blocker would manufacture a symmetric
                    // circle around a foreground point.
                    if (lateral < supportLateral - contactRadiusValue * .25) lowerSupport++;
                    if (lateral > supportLateral + contactRadiusValue * .25) upperSupport++;
                }
            }
            if (collectExampleState)
            {
                proposedContactRim.AddRange(rim);
                proposedContactMaximumResidualPoint = maximumResidualPoint;
            }
            if (rimAngles.Count < 12 || lowerSupport < 3 || upperSupport < 3)
            {
                reason = "lower plate arc lacks measured support on both sides";
                return false;
            }
            // The mean includes unsupported points as well as supported ones.
            residualTotal /= rim.Count;

            // Span is 2π minus the largest gap between sorted supported angles, with the first
            // angle plus 2π closing the circle. Angles 0, 1 and 2 rad give gaps 1, 1 and 4.28, so
            // the span is 2.0 rad (about 115°), below the 120° needed.
            rimAngles.Sort();
            double largestAngularGap = 0;
            for (int i = 0; i < rimAngles.Count; i++)
            {
                double nextAngle = i + 1 < rimAngles.Count ? rimAngles[i + 1] : rimAngles[0] + Math.PI * 2;
                largestAngularGap = Math.Max(largestAngularGap, nextAngle - rimAngles[i]);
            }
            double angularSpan = Math.PI * 2 - largestAngularGap;
            int rejectedCandidates = rim.Count - rimAngles.Count;
            double longestUnsupportedArc = GetLongestUnsupportedContactArc(rimSamples, contactRadiusValue);
            geometryReason = string.Format(
                "outerRimPoints={0} innerRimPoints={1} arc={2:0.0}deg residual={3:0.000} maxResidual={4:0.000} outliers={5} unsupportedArc={6:0.0}deg plateBodyLimit={7:0.00} maxPoint=({8:0.00},{9:0.00})",
                rim.Count,
                outerCandidateCount - rim.Count,
                angularSpan * 180 / Math.PI,
                residualTotal,
                maximumResidual,
                rejectedCandidates,
                longestUnsupportedArc * 180 / Math.PI,
                plateBodyLimit,
                maximumResidualPoint.x,
                maximumResidualPoint.y);
            // Acceptance needs all of the following: a 120° span, a mean residual of at most 0.1,
            // and no unsupported run longer than 0.15 rad (about 8.6°). Outliers may number at
            // most max(1, ceil(5% of rim)); a rim of 40 allows 2 and a rim of 12 allows 1.
            if (angularSpan >= Math.PI * 2.0 / 3.0 &&
                residualTotal <= .1 &&
                rejectedCandidates <= Math.Max(1, (int)Math.Ceiling(rim.Count * .05)) &&
                longestUnsupportedArc <= .15)
            {
                worstLowerPoint = maximumResidualPoint;
                break;
            }
            // With a measured waist, refit the circle once to the outer rim below that waist to
            // recover a slightly deformed circle; otherwise reject the terminal.
            List<Point> separatedFitCandidates = SelectOuterContactRim(fitCandidates, axis.A, ux, uy);
            RotatedRect separatedRoundContact;
            // A refit needs three things: no previous refit, a measured waist, and a successful
            // circle fit whose centre lies past the waist.
            if (fittedRim ||
                !hasWaistBoundary ||
                !TryFitSeparatedContactCircle(separatedFitCandidates, axis, plateBodyLimit, out separatedRoundContact))
            {
                reason = string.Format(
                    "lower contact arc inconsistent: diameter={0:0.00}px locallyFitted={1} ({2}); ",
                    diameter,
                    fittedRim,
                    localReason) + geometryReason;
                return false;
            }

            // Centre, diameter, radius, lateral offset and centre line all take their values from
            // the refitted circle before the lower support is searched again.
            fittedRim = true;
            roundContact = separatedRoundContact;
            candidateCenter = roundContact.center;
            diameter = roundContact.size.width;
            contactRadiusValue = diameter * .5;
            supportLateral = -(candidateCenter.x - axis.A.x) * uy +
                             (candidateCenter.y - axis.A.y) * ux;
            candidateDiameter = new LineSegment(
                new Point(axis.A.x - uy * supportLateral, axis.A.y + ux * supportLateral),
                new Point(axis.B.x - uy * supportLateral, axis.B.y + ux * supportLateral));
            if (!TryFindLowerAxisExit(candidateDiameter, high, diameter, out support) ||
                (HasCompleteContour && !IsMeasuredContactPoint(support, measuredExteriorKeys)))
            {
                reason = "locally fitted plate lacks a measured lower boundary";
                return false;
            }
            // From here the inner-rim count in the message compares against all fit candidates,
            // not the first lateral band.
            outerCandidateCount = fitCandidates.Count;
            rim = separatedFitCandidates;
            if (collectExampleState)
            {
                proposedContactCircleCenter = candidateCenter;
                proposedContactCircleDiameter = diameter;
                proposedContactRim.Clear();
                proposedContactSupports[2] = support;
            }
        }

        // The centre's along-axis position is passed to the body classifier. The support's
        // position is the limit for the continuation test.
        double apexDistance = (candidateCenter.x - axis.A.x) * ux + (candidateCenter.y - axis.A.y) * uy;
        double supportDistance = (support.x - axis.A.x) * ux + (support.y - axis.A.y) * uy;
        int aboveSupport = 0;
        foreach (Point point in unique)
        {
            double along = (point.x - axis.A.x) * ux + (point.y - axis.A.y) * uy;
            // Input points more than 2 px beyond the support count as material past the plate;
            // three or more cause rejection.
            if (along > supportDistance + 2) aboveSupport++;
        }
        // Occasional blur/noise is normal. Several measured points above the plate support indicate
        // that the observed grey chain/shaft either never changed diameter or continues past it.
        if (aboveSupport >= 3)
        {
            reason = "observed shaft or nock continues beyond the proposed plate";
            return false;
        }

        // Explicitly reject a continuous diameter through a union of carrier and shaft/nock rather
        // than trusting arrow-specific prior geometry.
        List<double> crossSectionWidths = new List<double>();
        // The width at one third of the sorted list, taken from 64 cross-sections over [low,
        // high], is the typical body width. Nine widths use index 3.
        foreach (LineSegment crossSection in MeasureBodyCrossSections(axis, low, high, 64))
        {
            crossSectionWidths.Add(Distance(crossSection.A, crossSection.B));
        }
        crossSectionWidths.Sort();
        double naturalWidth = crossSectionWidths.Count >= 3 ?
                              crossSectionWidths[crossSectionWidths.Count / 3] :
                              0;
        // A long body (more than four diameters) whose diameter is under twice the typical width
        // is rejected. Example: length 100, diameter 12 and typical width 7 give 12 < 14, so it is
        // rejected.
        if (crossSectionWidths.Count >= 3 &&
            high - low > diameter * 4 &&
            diameter < naturalWidth * 2.0)
        {
            reason = "rounded long-shaft end without distinct plate expansion";
            return false;
        }
        string bodyReason;
        if (!TryClassifyContactBody(
            unique,
            axis,
            low,
            high,
            roundContact,
            apexDistance,
            contactRadiusValue,
            diameter,
            hasWaistBoundary,
            out shaftMeasurements,
            out bodyReason))
        {
            reason = bodyReason;
            return false;
        }

        // The measurements returned are the two diameter ends and the lower support, in that
        // order.
        center = candidateCenter;
        contactRadius = contactRadiusValue;
        measurements.Add(supportDiameter.A);
        measurements.Add(supportDiameter.B);
        measurements.Add(support);
        if (CollectOrientationDebug)
        {
            usedContactFitRim.Clear();
            usedContactFitRim.AddRange(rim);
            usedContactMaximumResidualPoint = worstLowerPoint;
        }
        reason = string.Format(
            "{0}; diameter={1:0.00}px edgeA=({2:0.00},{3:0.00}) edgeB=({4:0.00},{5:0.00}) bottom=({6:0.00},{7:0.00}) {8}; {9}",
            fittedRim ? "circle fitted to complete lower rim below measured waist" : "diameter-anchored lower plate",
            diameter,
            supportDiameter.A.x,
            supportDiameter.A.y,
            supportDiameter.B.x,
            supportDiameter.B.y,
            support.x,
            support.y,
            geometryReason,
            bodyReason);
        return true;
    }

    /// <summary>
    /// Least-squares circle x²+y²+Dx+Ey+F=0, solved with SVD on coordinates centred at the mean.
    /// Centre = (-D/2, -E/2) and r² = (D/2)²+(E/2)²−F. Points on a radius-3 circle around their
    /// mean give D=E=0 and F=-9, so r² = 9.
    /// </summary>
    private static bool TryFitSeparatedContactCircle(List<Point> rim, LineSegment axis,
        double waistT, out RotatedRect circle)
    {
        circle = null;
        if (rim.Count < 12) return false;
        double cx = 0, cy = 0;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (Point p in rim)
        {
            cx += p.x; cy += p.y;
            minX = Math.Min(minX, p.x);
            maxX = Math.Max(maxX, p.x);
            minY = Math.Min(minY, p.y);
            maxY = Math.Max(maxY, p.y);
        }
        // Subtracting the mean keeps the squared terms in a range comparable to the linear ones.
        cx /= rim.Count; cy /= rim.Count;
        using (Mat A = new Mat(rim.Count, 3, CvType.CV_64F),
                   b = new Mat(rim.Count, 1, CvType.CV_64F),
                   solution = new Mat())
        {
            double[] left = new double[rim.Count * 3];
            double[] right = new double[rim.Count];
            for (int i = 0; i < rim.Count; i++)
            {
                double x = rim[i].x - cx, y = rim[i].y - cy;
                left[i * 3] = x; left[i * 3 + 1] = y; left[i * 3 + 2] = 1;
                right[i] = -(x * x + y * y);
            }
            A.put(0, 0, left);
            b.put(0, 0, right);
            // With DECOMP_SVD the overdetermined system is solved in the least-squares sense.
            if (!Core.solve(A, b, solution, Core.DECOMP_SVD)) return false;
            double dcx = -solution.get(0, 0)[0] * .5;
            double dcy = -solution.get(1, 0)[0] * .5;
            double radiusSquared = dcx * dcx + dcy * dcy - solution.get(2, 0)[0];
            Point center = new Point(dcx + cx, dcy + cy);
            // The centre is projected onto the axis direction, giving its distance from axis.A
            // along the axis.
            double length = Distance(axis.A, axis.B);
            double unitX = (center.x - axis.A.x) * (axis.B.x - axis.A.x) +
                           (center.y - axis.A.y) * (axis.B.y - axis.A.y);
            double along = unitX / length;
            // Rejects a non-finite fit, a radius under 2 px, or a centre outside the points'
            // bounding box. It also rejects a centre whose along-axis position falls before the
            // waist.
            if (double.IsNaN(radiusSquared) || double.IsInfinity(radiusSquared) ||
                radiusSquared < 4 ||
                center.x < minX || center.x > maxX || center.y < minY || center.y > maxY ||
                along < waistT)
            {
                return false;
            }
            double diameter = 2 * Math.Sqrt(radiusSquared);
            circle = new RotatedRect(center, new Size(diameter, diameter), 0);
            return true;
        }
    }

    /// <summary>
    /// Sorts the caller's samples by angle and walks once around the circle from the first
    /// supported sample, adding 2π after wrapping. A run of unsupported samples resets at a
    /// supported sample or at an angular jump larger than 3/radius rad, which is 0.3 rad for radius
    /// 10. A run is measured from its first unsupported angle, so a lone unsupported sample
    /// contributes 0. The result is 2π when no sample is supported.
    /// </summary>
    private static double GetLongestUnsupportedContactArc(List<KeyValuePair<double, double>> samples, double radius)
    {
        // The extracted terminal may contain a shallow shoulder or a short blocker. The observed rim
        // is continuous, so measure the longest contiguous run of unsupported contour samples.
        // Parameter jumps larger than the angular resolution are not adjacent on the rim and
        // likewise start a new run.
        samples.Sort(delegate(KeyValuePair<double, double> a, KeyValuePair<double, double> b)
        {
            return a.Key.CompareTo(b.Key);
        });
        int firstSupport = samples.FindIndex(delegate(KeyValuePair<double, double> pair)
        {
            return pair.Value <= .25;
        });
        if (firstSupport < 0) return Math.PI * 2;
        double longest = 0, currentStart = double.NaN;
        double previousParameter = samples[firstSupport].Key;
        // The loop goes up to offset Count so that the start sample is revisited at +2π, closing
        // the last run.
        for (int offset = 1; offset <= samples.Count; offset++)
        {
            int index = (firstSupport + offset) % samples.Count;
            double parameter = samples[index].Key + (firstSupport + offset >= samples.Count ? Math.PI * 2 : 0);
            // Angular resolution at the observed radius, allowing modest contour decimation.
            if (parameter - previousParameter > 3.0 / Math.Max(1.0, radius))
                currentStart = double.NaN;
            previousParameter = parameter;
            if (samples[index].Value <= .25)
            {
                currentStart = double.NaN;
                continue;
            }
            if (double.IsNaN(currentStart)) currentStart = parameter;
            longest = Math.Max(longest, parameter - currentStart);
        }
        return longest;
    }

    /// <summary>
    /// Bins points by rounded along-axis position and keeps those within 1 px of the bin's minimum
    /// or maximum lateral offset. Laterals -5, -4.2, -1, 0.5 and 6 in one bin keep -5, -4.2 and 6.
    /// </summary>
    private static List<Point> SelectOuterContactRim(List<Point> points, Point origin,
        double dx, double dy)
    {
        // One-dimensional exterior envelope in the plate-local coordinate system: for each
        // along-axis cell, the smallest and largest lateral offsets form the observed rim; an
        // internal edge fragment lies inward of them.
        Dictionary<int, Point> envelope = new Dictionary<int, Point>();
        foreach (Point p in points)
        {
            double px = p.x - origin.x, py = p.y - origin.y;
            int along = (int)Math.Floor(px * dx + py * dy + .5);
            double lateral = -px * dy + py * dx;
            Point range;
            if (!envelope.TryGetValue(along, out range))
            {
                envelope[along] = new Point(lateral, lateral);
            }
            else
            {
                // Point is a reference type, so changing range updates the stored bin in place; x
                // holds the minimum lateral offset and y the maximum.
                range.x = Math.Min(range.x, lateral);
                range.y = Math.Max(range.y, lateral);
            }
        }
        List<Point> rim = new List<Point>();
        foreach (Point p in points)
        {
            double px = p.x - origin.x, py = p.y - origin.y;
            int along = (int)Math.Floor(px * dx + py * dy + .5);
            double lateral = -px * dy + py * dx;
            Point range = envelope[along];
            // Subpixel contour coordinates at a shared observed point can straddle discrete cell
            // boundaries by roughly one pixel. Keep such points; only points clearly interior to the
            // one-dimensional observed envelope are an inner continuation.
            if (lateral - range.x <= 1 || range.y - lateral <= 1) rim.Add(p);
        }
        return rim;
    }

    /// <summary>
    /// Emits each contour corner once if no complete contour exists or if the corner is itself
    /// measured. Otherwise it emits the nearest measured pixel in the 3×3 neighbourhood, and
    /// corners with none are dropped.
    /// </summary>
    private List<Point> GetMeasuredExteriorPoints(HashSet<long> measured)
    {
        List<Point> result = new List<Point>();
        HashSet<long> seenResults = new HashSet<long>();
        foreach (MatOfPoint contour in SourceContours)
        {
            foreach (Point corner in contour.toArray())
            {
                int x = (int)corner.x, y = (int)corner.y;
                long key = ((long)x << 32) ^ (uint)y;
                if (!HasCompleteContour || measured.Contains(key))
                {
                    if (seenResults.Add(key)) result.Add(corner);
                    continue;
                }

                // Prefer the nearest measured 8-connected neighbour, but never use the unmeasured
                // point itself.
                Point best = null;
                // Orthogonal neighbours (distance 1) beat diagonal ones (2). Ties keep the first
                // found in row-major scan order because of the >= skip.
                int bestDistance = int.MaxValue;
                for (int ny = y - 1; ny <= y + 1; ny++)
                {
                    for (int nx = x - 1; nx <= x + 1; nx++)
                    {
                        int distance = (nx - x) * (nx - x) + (ny - y) * (ny - y);
                        if (distance >= bestDistance) continue;
                        if (!measured.Contains(((long)nx << 32) ^ (uint)ny)) continue;
                        best = new Point(nx, ny);
                        bestDistance = distance;
                    }
                }
                if (best != null)
                {
                    key = ((long)(int)best.x << 32) ^ (uint)(int)best.y;
                    if (seenResults.Add(key)) result.Add(best);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Scans up to 128 cross-sections over the last 1.5× searchWidth before high, clamped to low,
    /// and picks the first qualifying one from the high-index end. It then looks for a separated
    /// disc beyond a waist, or otherwise for a narrowing and re-widening below the chosen section.
    /// </summary>
    private bool TryMeasureContactDiameter(LineSegment axis, double low, double high,
        double searchWidth, HashSet<long> measured, out LineSegment diameter,
        out double plateBodyLimit, out bool hasWaist, out string reason)
    {
        diameter = default(LineSegment);
        plateBodyLimit = high;
        hasWaist = false;
        reason = "no stable lower plate diameter before the upper body";
        List<LineSegment> crossSections = MeasureBodyCrossSections(
            axis,
            Math.Max(low, high - searchWidth * 1.5),
            high,
            128);
        if (crossSections.Count < 5) return false;
        double axisLength = Distance(axis.A, axis.B);
        double ux = (axis.B.x - axis.A.x) / axisLength;
        double uy = (axis.B.y - axis.A.y) / axisLength;
        // Three-point moving average of widths; the two end entries average only two widths.
        double[] smoothed = new double[crossSections.Count];
        for (int i = 0; i < crossSections.Count; i++)
        {
            int first = Math.Max(0, i - 1);
            int last = Math.Min(crossSections.Count - 1, i + 1);
            for (int j = first; j <= last; j++) smoothed[i] += Distance(crossSections[j].A, crossSections[j].B);
            smoothed[i] /= (last - first + 1);
        }
        for (int i = crossSections.Count - 2; i >= 2; i--)
        {
            double width = Distance(crossSections[i].A, crossSections[i].B);
            // Sections narrower than 4 px are skipped.
            if (width < 4) continue;
            Point middle = GetLineMidpoint(crossSections[i]);
            double distance = (middle.x - axis.A.x) * ux + (middle.y - axis.A.y) * uy;
            // The section's midpoint must sit about half its width before high, within max(2, 20%
            // of width). High 100 and width 10 expect a distance of 95 ± 2.
            if (Math.Abs(high - distance - width * .5) > Math.Max(2, width * .2)) continue;
            // Tolerance is 2.5% of width, but at least 0.75 px; it lets the two lower-index
            // smoothed widths exceed this one only slightly.
            double tolerance = Math.Max(.75, width * .025);
            // Accept a broad lower diameter only when the two preceding widths are not larger.
            bool peak = smoothed[i - 1] <= smoothed[i] + tolerance &&
                        smoothed[i - 2] <= smoothed[i] + tolerance;
            if (!peak) continue;
            // With a complete contour, both ends of the crossing must lie on the measured boundary.
            if (HasCompleteContour &&
                (!IsMeasuredContactPoint(crossSections[i].A, measured) ||
                 !IsMeasuredContactPoint(crossSections[i].B, measured))) continue;

            diameter = crossSections[i];
            plateBodyLimit = distance;

            // A lower, rounded contact surface can be physically separate from the carrier/waist.
            // Prefer its own maximum diameter beyond a measured waist.
            double separatedLimit = distance - width * .65;
            // The separated-waist search runs from 0.3 widths past the section down to 0.65 widths
            // before it.
            double separatedStart = distance + width * .3;
            LineSegment separatedWaist;
            double separatedWaistT;
            bool separatedHadWaist;
            string separatedReason;
            bool hasSeparatedContact = TryFindContactWaist(
                axis,
                Math.Max(low, high - searchWidth * 1.5),
                high,
                true,
                separatedLimit,
                separatedStart,
                out separatedWaist,
                out separatedWaistT,
                out separatedHadWaist,
                out separatedReason);
            // The widest measured section at or past the separated waist becomes the diameter. At
            // least 4 px is needed before the waist result is used.
            if (hasSeparatedContact)
            {
                double separatedMaximum = 0;
                for (int j = 0; j < crossSections.Count; j++)
                {
                    Point separatedMiddle = GetLineMidpoint(crossSections[j]);
                    double along = (separatedMiddle.x - axis.A.x) * ux +
                                   (separatedMiddle.y - axis.A.y) * uy;
                    if (along < separatedWaistT) continue;
                    double separatedWidth = Distance(crossSections[j].A, crossSections[j].B);
                    if (separatedWidth <= separatedMaximum) continue;
                    if (HasCompleteContour &&
                        (!IsMeasuredContactPoint(crossSections[j].A, measured) ||
                         !IsMeasuredContactPoint(crossSections[j].B, measured))) continue;
                    separatedMaximum = separatedWidth;
                    diameter = crossSections[j];
                }
                if (separatedMaximum >= 4)
                {
                    plateBodyLimit = separatedWaistT;
                    hasWaist = true;
                    reason = "lower contact disk separated from carrier at measured waist";
                    return true;
                }
            }
            // This lower portion may be a stepped plate, straight waist, or dome. Search downward for
            // the first width whose adjacent measurements stop contracting, then take the maximum
            // measured width from that waist onward.
            int waist = i;
            // Walks to lower indices for at most one width of axis distance while tracking the
            // narrowest smoothed width. A waist counts once it is narrower than the chosen section
            // by more than the flat tolerance and a later index is wider than it by the same
            // amount.
            for (int j = i - 1; j >= 1; j--)
            {
                Point jMiddle = GetLineMidpoint(crossSections[j]);
                double along = (jMiddle.x - axis.A.x) * ux + (jMiddle.y - axis.A.y) * uy;
                if (distance - along > width) break;
                if (smoothed[j] < smoothed[waist]) waist = j;
                double flatTolerance = Math.Max(1, width * .03);
                if (smoothed[waist] >= smoothed[i] - flatTolerance ||
                    smoothed[j] <= smoothed[waist] + flatTolerance) continue;
                Point waistMiddle = GetLineMidpoint(crossSections[waist]);
                plateBodyLimit = (waistMiddle.x - axis.A.x) * ux + (waistMiddle.y - axis.A.y) * uy;
                hasWaist = true;
                // The widest measured section from the waist onward replaces the diameter only if
                // it is wider than the current one.
                double maximum = Distance(diameter.A, diameter.B);
                for (int k = waist; k < crossSections.Count; k++)
                {
                    double candidate = Distance(crossSections[k].A, crossSections[k].B);
                    if (candidate <= maximum) continue;
                    if (HasCompleteContour &&
                        (!IsMeasuredContactPoint(crossSections[k].A, measured) ||
                         !IsMeasuredContactPoint(crossSections[k].B, measured))) continue;
                    maximum = candidate;
                    diameter = crossSections[k];
                }
                reason = "maximum measured diameter of lower disk below first waist";
                break;
            }
            // When no waist is found, the chosen section stays as the diameter and plateBodyLimit
            // stays at its own along-axis position.
            return true;
        }
        return false;
    }

    /// <summary>
    /// A point counts as measured if any key in the 3×3 neighbourhood of its rounded pixel is in
    /// the set.
    /// </summary>
    private static bool IsMeasuredContactPoint(Point point, HashSet<long> measured)
    {
        int x = (int)Math.Round(point.x);
        int y = (int)Math.Round(point.y);
        for (int ny = y - 1; ny <= y + 1; ny++)
        {
            for (int nx = x - 1; nx <= x + 1; nx++)
            {
                if (measured.Contains(((long)nx << 32) ^ (uint)ny)) return true;
            }
        }
        return false;
    }
}
