/*
 * Finds where a candidate's impact point lies by measuring the geometry of its contour. A body
 * axis starts as the long side of the minimum-area rectangle around all contour points. It is then
 * refined by fitting the centres of cross-sections cut from the source contours, and the result is
 * cached in the bodyAxis fields. The contact-plate and single-body paths both use that axis. Each
 * one locates where the contour ends along the axis and records the result through
 * SetMeasuredOrientation, which resets the shared debug lists first. Other helpers measure a V arm
 * in an edge image, test whether two arms cover the contour, and check difference-image support
 * for a bounded body.
 */
using System;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using System.Collections.Generic;
public partial class ArrowCandidate
{

    /// <summary>
    /// Measures a straight band of roughly expectedWidth around a seed segment in a
    /// one-byte-per-pixel edge image. Stations are sampled along the seed, extended by extent at
    /// both ends. At each station the edge pixel on each side nearest half the width is taken, and
    /// the run of paired stations around the middle is kept. Centre and boundary lines are fitted
    /// only if the widths agree; on failure arm stays default.
    /// </summary>
    private static bool TryMeasureCannyArm(
        Mat evidence,
        LineSegment seed,
        double expectedWidth,
        double extent,
        out PhysicalVArm arm,
        bool rectangleFallback = false)
    {
        arm = default;
        double length = Distance(seed.A, seed.B);
        // Seeds shorter than 4 pixels are rejected before dividing by the length.
        if (length < 4.0) return false;
        double dx = (seed.B.x - seed.A.x) / length;
        double dy = (seed.B.y - seed.A.y) / length;
        // The margin covers the extension along the seed plus the widest perpendicular search,
        // 0.5w + max(2, 0.35w), which never exceeds w + 3.
        int margin = (int)Math.Ceiling(extent + expectedWidth + 3);
        int left = Math.Max(0, (int)Math.Min(seed.A.x, seed.B.x) - margin);
        int top = Math.Max(0, (int)Math.Min(seed.A.y, seed.B.y) - margin);
        int right = Math.Min(evidence.cols(), (int)Math.Max(seed.A.x, seed.B.x) + margin + 1);
        int bottom = Math.Min(evidence.rows(), (int)Math.Max(seed.A.y, seed.B.y) + margin + 1);
        Rect roi = new Rect(left, top, right - left, bottom - top);
        // An empty region occurs when the padded seed box lies wholly outside the image.
        if (roi.width <= 0 || roi.height <= 0) return false;
        Mat local = evidence.submat(roi);
        // Edge pixels are copied once so the loops can index them as (y - top) * width + (x -
        // left) without further Mat calls.
        byte[] edges = new byte[roi.width * roi.height];
        local.get(0, 0, edges);
        local.release();
        List<Point> firstBoundary = new List<Point>();
        List<Point> secondBoundary = new List<Point>();
        List<Point> centers = new List<Point>();
        List<double> widths = new List<double>();
        // Stations are about 1.5 pixels apart, with at least 5; for length 20 and extent 4,
        // ceil(28 / 1.5) gives 19.
        int steps = Math.Max(5, (int)Math.Ceiling((length + extent * 2) / 1.5));
        Point[] firstSamples = new Point[steps];
        Point[] secondSamples = new Point[steps];
        for (int index = 0; index < steps; index++)
        {
            // t sits at cell centres from -extent to length + extent; with the numbers above,
            // station 0 lies at -4 + 28 * 0.5 / 19 ≈ -3.26.
            double t = -extent + (length + extent * 2) * (index + 0.5) / steps;
            double cx = seed.A.x + dx * t;
            double cy = seed.A.y + dy * t;
            Point best = null;
            Point bestOpposite = null;
            double bestScore = double.MaxValue;
            double bestOppositeScore = double.MaxValue;
            // Search perpendicular to the seed on both sides for the edge pixel
            // closest to half the expected width.
            double searchHalfWidth = expectedWidth * 0.5 + Math.Max(2.0, expectedWidth * 0.35);
            // For expectedWidth 6 the search spans ±5.1 in half-pixel steps, and the next line
            // skips |side| < 1.5.
            for (double side = -searchHalfWidth; side <= searchHalfWidth; side += 0.5)
            {
                // The central band is skipped so an edge on the centre line is not taken as a
                // boundary.
                if (Math.Abs(side) < Math.Max(0.65, expectedWidth * 0.25)) continue;
                // (-dy, dx) is the unit normal to the seed, so side is a signed perpendicular
                // offset.
                int x = (int)Math.Round(cx - dy * side);
                int y = (int)Math.Round(cy + dx * side);
                if (x < left || y < top || x >= right || y >= bottom || edges[(y - top) * roi.width + x - left] == 0)
                    continue;
                // Scores measure distance from the ideal half width; strict comparisons keep the
                // first pixel found on a tie.
                double score = Math.Abs(Math.Abs(side) - expectedWidth * 0.5);
                if (side < 0 && score < bestScore) { best = new Point(x, y); bestScore = score; }
                if (side > 0 && score < bestOppositeScore) { bestOpposite = new Point(x, y); bestOppositeScore = score; }
            }
            firstSamples[index] = best;
            secondSamples[index] = bestOpposite;
        }
        // The run starts at the fully paired station nearest the middle; on equal distance the
        // lower index wins.
        int seedIndex = steps / 2;
        int startSeed = -1;
        for (int index = 0; index < steps; index++)
        {
            if (firstSamples[index] == null || secondSamples[index] == null) continue;
            if (startSeed < 0 || Math.Abs(index - seedIndex) < Math.Abs(startSeed - seedIndex)) startSeed = index;
        }
        if (startSeed < 0) return false;
        int first = startSeed, last = startSeed;
        // The run grows outward in both directions and tolerates up to max(2, ceil(expectedWidth))
        // consecutive unpaired stations before stopping; first and last only move onto paired
        // stations.
        foreach (int direction in new[] { -1, 1 })
        {
            int misses = 0;
            for (int index = startSeed + direction; index >= 0 && index < steps; index += direction)
            {
                if (firstSamples[index] == null || secondSamples[index] == null)
                {
                    if (++misses > Math.Max(2, (int)Math.Ceiling(expectedWidth))) break;
                    continue;
                }
                misses = 0;
                if (direction < 0) first = index; else last = index;
            }
        }

        for (int index = first; index <= last; index++)
        {
            Point first1 = firstSamples[index];
            Point second = secondSamples[index];
            if (first1 == null || second == null) continue;
            firstBoundary.Add(first1);
            secondBoundary.Add(second);
            centers.Add(new Point((first1.x + second.x) * 0.5, (first1.y + second.y) * 0.5));
            widths.Add(Distance(first1, second));
        }
        // At least 3 paired stations are needed, and they must fill 65% of the run span, because
        // gaps inside the run are skipped above.
        if (centers.Count < 3 || centers.Count < (last - first + 1) * 0.65) return false;

        // Percentiles come from sorted indices; with 5 widths, p10 is index 0, the median index 2
        // and p90 index 4.
        widths.Sort();
        double median = widths[widths.Count / 2];
        double p10 = widths[widths.Count / 10];
        double p90 = widths[(widths.Count * 9) / 10];
        // The measured widths must form a narrow, consistent band.
        bool estimatedWidthIsConstrained =
            p90 - p10 <= Math.Max(2.0, median * (rectangleFallback ? 0.8 : 0.45)) &&
            p90 <= p10 * (rectangleFallback ? 2.0 : 1.6) + 0.5;
        // The rectangle fallback allows a wider spread, up to 0.8 of the median and a p90/p10
        // ratio of 2.0.
        if (!estimatedWidthIsConstrained) return false;
        arm = new PhysicalVArm(FitMeasuredLine(centers), FitMeasuredLine(firstBoundary), FitMeasuredLine(secondBoundary), median, false);
        // Each stored measurement pairs the two boundary points of one station as a cross-section
        // segment.
        for (int index = 0; index < firstBoundary.Count; index++)
            arm.Measurements.Add(new LineSegment(firstBoundary[index], secondBoundary[index]));
        return true;
    }

    /// <summary>
    /// Point coverage, not support-width coverage, is the only acceptance
    /// criterion used here.  Contour points away from both arm tails must lie
    /// within 0.65 of a measured thickness (plus a small tolerance) of one of
    /// the two physical centre lines.
    /// Aspect ratio, perimeter and transfer are deliberately not consulted.
    /// </summary>
    private bool PairCoversWholeProjectile(
        PhysicalVArm first,
        PhysicalVArm second,
        Point apex,
        double diagonal)
    {
        // Each arm is reduced to the segment from the shared apex to its tail end.
        OrientArmEndpointsAtApex(first.CenterLine, apex, out _, out Point firstTail);
        OrientArmEndpointsAtApex(second.CenterLine, apex, out _, out Point secondTail);
        List<Point> points = GetAllPoints();
        int uncovered = 0;
        double largestUncovered = 0.0;
        foreach (Point point in points)
        {
            // A negative value means the point lies inside that arm's band of 0.65 widths.
            double firstDistance = PointSegmentDistance(point, apex, firstTail) - first.Width * 0.65;
            double secondDistance = PointSegmentDistance(point, apex, secondTail) - second.Width * 0.65;
            double coverage = Math.Min(firstDistance, secondDistance);
            // Points near either tail are exempt; for width 5 and diagonal 100 the exempt radius
            // is max(20, 16) = 20.
            if (Distance(point, firstTail) < Math.Max(first.Width * 4.0, diagonal * 0.16) ||
                Distance(point, secondTail) < Math.Max(second.Width * 4.0, diagonal * 0.16) ||
                coverage <= 2.0)
                continue;
            uncovered++;
            largestUncovered = Math.Max(largestUncovered, coverage);
        }
        // At most 20% of points may be uncovered, and no point may stick out more than max(4, 8%
        // of diagonal); an empty point list passes.
        return uncovered <= points.Count * 0.20 &&
               largestUncovered <= Math.Max(4.0, diagonal * 0.08);
    }

    /// <summary>
    /// Projects p onto segment ab, clamps the parameter to [0, 1] and returns the distance to that
    /// point; a zero-length segment yields the distance to a.
    /// </summary>
    private static double PointSegmentDistance(Point p, Point a, Point b)
    {
        double lengthSquared = (b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y);
        double t = Math.Max(0.0, Math.Min(1.0, ((p.x - a.x) * (b.x - a.x) + (p.y - a.y) * (b.y - a.y)) / Math.Max(0.0001, lengthSquared)));
        return Distance(p, new Point(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t));
    }

    /// <summary>
    /// The first call computes the axis, and later calls return the cached line, sections, width
    /// and success flag unchanged.
    /// </summary>
    private bool TryMeasureBodyAxis(
        out LineSegment line,
        out List<LineSegment> measurements,
        out double shaftWidth)
    {
        if (bodyAxisComputed)
        {
            line = bodyAxis;
            measurements = bodyAxisSections;
            shaftWidth = bodyAxisWidth;
            return bodyAxisMeasured;
        }
        measurements = new List<LineSegment>();
        shaftWidth = 0.0;
        List<Point> points = GetAllPoints();
        // A failed rectangle returns before the cache is written, so the next call computes again.
        if (!TryGetOrientationRectangle(points, out line, out _, out _)) return false;

        bool measured = false;
        // The second pass measures again along the line fitted in the first pass; a break keeps
        // whatever the previous pass produced, including the unrefined rectangle axis.
        for (int pass = 0; pass < 2; pass++)
        {
            GetAxialRange(points, line, out double low, out double high);
            List<LineSegment> sections = MeasureBodyCrossSections(line, low, high);
            if (sections.Count < 3) break;

            List<double> widths = new List<double>();
            foreach (LineSegment section in sections) widths.Add(Distance(section.A, section.B));
            widths.Sort();
            // The reference width sits at the lower third of the sorted widths, so wide sections
            // do not inflate it; 9 widths use index 3.
            double shortWidth = widths[widths.Count / 3];

            // Keep only sections from the same physical body.  A projectile
            // and its target may intersect in OpenCV while remaining separate
            // in Unity; mixing their sections creates a fictitious shaft.
            List<Point> centres = new List<Point>();
            List<LineSegment> alignedSections = new List<LineSegment>();
            foreach (LineSegment section in sections)
            {
                // Sections more than twice the reference width plus one pixel are dropped as
                // belonging to another body.
                if (Distance(section.A, section.B) > shortWidth * 2.0 + 1.0) continue;
                alignedSections.Add(section);
                centres.Add(GetLineMidpoint(section));
            }
            if (centres.Count < 3) break;

            // The centre fit is oriented so A has the smaller y, giving the same direction as the
            // rectangle axis.
            LineSegment oriented = OrientLineDownward(FitMeasuredLine(centres));
            // A fit shorter than a fifth of the axial span is rejected and does not replace the
            // current line.
            if (Distance(oriented.A, oriented.B) < (high - low) * 0.2) break;
            line = oriented;
            shaftWidth = shortWidth;
            measurements = alignedSections;
            measured = true;
        }
        bodyAxis = line;
        bodyAxisSections = measurements;
        bodyAxisWidth = shaftWidth;
        bodyAxisMeasured = measured;
        bodyAxisComputed = true;
        return measured;
    }

    private bool TryApplyContactOrientation(out string decision)
    {
        decision = "no distinct contact plate";
        List<Point> points = GetAllPoints();
        // Only the line is used: even when refinement fails, the rectangle axis comes back and is
        // accepted by the check below.
        TryMeasureBodyAxis(out LineSegment axis, out _, out _);
        if (axis.A == null || axis.B == null || Distance(axis.A, axis.B) < 0.001)
            return false;

        GetAxialRange(points, axis, out double low, out double high);
        bool found = TryFitContactSurface(
            points,
            axis,
            low,
            high,
            out Point contactCenter,
            out double contactRadius,
            out List<Point> rimMeasurements,
            out List<LineSegment> axialSections,
            out string reason);
        if (!found)
        {
            // A collinear feather may leave the primary end unexplained.  A
            // long, centrally reinforced and simple hanger/nut is still the
            // first explanation when reversing the principal line.
            axis = new LineSegment(axis.B, axis.A);
            // The axial range must be recomputed, because projections along the reversed axis are
            // mirrored.
            GetAxialRange(points, axis, out low, out high);
            found = TryFitContactSurface(
                points,
                axis,
                low,
                high,
                out contactCenter,
                out contactRadius,
                out rimMeasurements,
                out axialSections,
                out reason);
            if (found)
            {
                // A reversed fit counts only for a long hanging shaft. For radius 4 (diameter 8),
                // this needs at least 3 sections, an axial span of 40 or more, and a median shaft
                // width between 0.96 and 4.
                double diameter = contactRadius * 2.0;
                var shaftWidths = new List<double>();
                foreach (var section in axialSections) shaftWidths.Add(Distance(section.A, section.B));
                shaftWidths.Sort();
                double shaftWidth = shaftWidths.Count > 0 ? shaftWidths[shaftWidths.Count / 2] : 0;
                found = axialSections.Count >= 3 &&
                        high - low >= diameter * 5.0 &&
                        shaftWidth >= diameter * 0.12 &&
                        shaftWidth <= diameter * 0.5;
                // The prefix is added even when these checks fail, so a rejected decision still
                // carries it.
                reason = "upper plate on long hanging shaft: " + reason;
            }
        }
        if (!found)
        {
            decision = reason;
            return false;
        }

        // SetMeasuredOrientation clears the contact centre, diameter and rim list, so these must
        // be assigned after this call.
        SetMeasuredOrientation(contactCenter, "Auflageflaechen-Mittelpunkt", contactCenter, contactCenter, null);
        usedContactCircleCenter = contactCenter;
        ContactCircleDiameter = contactRadius * 2.0;
        // The path set just above is replaced by the fitted line through the axial section
        // midpoints; with fewer than 3 sections no path remains.
        usedVPaths.Clear();
        usedContactRimMeasurements.AddRange(rimMeasurements);
        if (axialSections.Count >= 3)
        {
            List<Point> axialCentres = new List<Point>();
            foreach (LineSegment section in axialSections) axialCentres.Add(GetLineMidpoint(section));
            LineSegment axialNeighbourhood = FitMeasuredLine(axialCentres);
            usedVPaths.Add(new List<Point> { axialNeighbourhood.A, axialNeighbourhood.B });
            AddDebugMeasurements(axialSections);
        }
        decision = "accepted: contact-surface centre; " + reason;
        return true;
    }

    private bool TryApplySingleBodyOrientation(Mat evidence, Mat rawDifference, out string decision)
    {
        decision = "no measured whole-body axis";
        // Orientation needs a refined axis, not just the rectangle.
        if (!TryMeasureBodyAxis(out LineSegment axis, out List<LineSegment> sections, out double width))
            return false;
        if (!AxisExplainsWholeBody(axis, width))
        {
            decision = "single axis leaves a separate body branch unexplained";
            return false;
        }
        // The axis may be reversed so that its high end lies away from a widened end.
        axis = OrientAxisAwayFromFeather(axis, width, out string feather);
        GetAxialRange(GetAllPoints(), axis, out double low, out double top);
        // The exit is searched at the high end of the possibly reversed axis; the local top holds
        // that high projection.
        if (!TryFindLowerAxisExit(axis, top, width, out Point exit)) return false;
        double lineLength = Distance(axis.A, axis.B);
        // This is the axis point at the low projection, the opposite end, which becomes the start
        // of the recorded path.
        Point oldHighEnd = new Point(
            axis.A.x + (axis.B.x - axis.A.x) / lineLength * low,
            axis.A.y + (axis.B.y - axis.A.y) / lineLength * low);

        SetMeasuredOrientation(exit, "Ausrichtung-Konturende", oldHighEnd, exit, sections);
        decision = string.Format("accepted: measured centre-line contour exit; sections={0} shaftWidth={1:0.00}px; {2}", sections.Count, width, feather);
        return true;
    }

    /// <summary>
    /// Whole-target validation for a measured shaft.  The outer 15% at each
    /// end of the axial span is ignored; if more than 15% of the remaining
    /// contour points lie farther from the axis than the shaft tolerance,
    /// the axis is rejected.
    /// </summary>
    private bool AxisExplainsWholeBody(LineSegment axis, double width)
    {
        List<Point> points = GetAllPoints();
        GetAxialRange(points, axis, out double low, out double high);
        // ax and ay form the unit axis direction; the perpendicular distance below uses its
        // normal.
        double chord = Distance(axis.A, axis.B);
        double ax = (axis.B.x - axis.A.x) / chord;
        double ay = (axis.B.y - axis.A.y) / chord;
        int body = 0;
        int unexplained = 0;
        foreach (Point p in points)
        {
            double along = (p.x - axis.A.x) * ax + (p.y - axis.A.y) * ay;
            // Exclude both ends of the axial span.
            if (along < low + (high - low) * 0.15 || along > high - (high - low) * 0.15) continue;
            body++;
            double side = Math.Abs((-(p.x - axis.A.x) * ay + (p.y - axis.A.y) * ax));
            // The side tolerance is max(2, 0.8 * width); for width 5 a point farther than 4 pixels
            // is unexplained.
            if (side > Math.Max(2.0, width * 0.8)) unexplained++;
        }
        // A contour with no points in the central 70% of the span is rejected.
        return body > 0 && unexplained <= body * 0.15;
    }

    private LineSegment OrientAxisAwayFromFeather(LineSegment axis, double width, out string reason)
    {
        reason = "lower end in processing coordinates";
        GetAxialRange(GetAllPoints(), axis, out double low, out double high);
        // Bodies shorter than 8 widths are not tested and keep their direction.
        if (high - low < width * 8.0) return axis;
        // Up to 64 sections are sampled, more than the default 25, to resolve the ends.
        List<LineSegment> sections = MeasureBodyCrossSections(axis, low, high, 64);
        double lineLength = Distance(axis.A, axis.B);
        double ax = (axis.B.x - axis.A.x) / lineLength;
        double ay = (axis.B.y - axis.A.y) / lineLength;
        int lowExpanded = 0;
        int highExpanded = 0;
        foreach (LineSegment section in sections)
        {
            Point middle = GetLineMidpoint(section);
            double along = (middle.x - axis.A.x) * ax + (middle.y - axis.A.y) * ay;
            // Only sections at least 1.8 widths wide count as expanded.
            if (Distance(section.A, section.B) < width * 1.8) continue;
            if (along < low + (high - low) * 0.25) lowExpanded++;
            if (along > high - (high - low) * 0.25) highExpanded++;
        }
        // The axis is reversed only when the high quarter has at least 3 expanded sections and the
        // low quarter none, so the expansion ends up at the low end, away from the exit search.
        if (highExpanded >= 3 && lowExpanded == 0)
        {
            reason = "opposite measured lower-end feather expansion";
            return new LineSegment(axis.B, axis.A);
        }
        return axis;
    }

    /// <summary>
    /// Cuts cross-sections perpendicular to the axis between projections low and high. At each
    /// station every source contour edge is intersected, and the two outermost crossings form the
    /// section. Gaps between the crossings are not detected.
    /// </summary>
    private List<LineSegment> MeasureBodyCrossSections(
        LineSegment axis,
        double low,
        double high,
        int maximumSamples = 25)
    {
        List<LineSegment> sections = new List<LineSegment>();
        double lineLength = Distance(axis.A, axis.B);
        if (lineLength < 0.001 || high - low < 1.0) return sections;
        double directionX = (axis.B.x - axis.A.x) / lineLength;
        double directionY = (axis.B.y - axis.A.y) / lineLength;
        List<Point[]> contours = new List<Point[]>();
        foreach (MatOfPoint source in SourceContours) contours.Add(source.toArray());
        // About one station per 2 pixels of span, clamped to between 5 and maximumSamples; a span
        // of 30 gives 15 stations.
        int samples = Math.Max(5, Math.Min(maximumSamples, (int)((high - low) / 2.0)));
        for (int index = 0; index < samples; index++)
        {
            // Stations stay inside the middle 90% of the range, keeping 5% away from each end.
            double t = low + (high - low) * (0.05 + 0.9 * (index + 0.5) / samples);
            List<Point> crossings = new List<Point>();
            foreach (Point[] contour in contours)
            {
                for (int i = 0; i < contour.Length; i++)
                {
                    Point a = contour[i];
                    Point b = contour[(i + 1) % contour.Length];
                    // Contour steps longer than 3 pixels are not intersected.
                    if (Distance(a, b) > 3.0) continue;
                    double at = (a.x - axis.A.x) * directionX + (a.y - axis.A.y) * directionY;
                    double bt = (b.x - axis.A.x) * directionX + (b.y - axis.A.y) * directionY;
                    // A positive product means both ends lie on the same side of the station;
                    // edges almost parallel to the cut are skipped to avoid dividing by a tiny
                    // difference.
                    if ((at - t) * (bt - t) > 0.0 || Math.Abs(at - bt) < 1.0e-4) continue;
                    double fraction = (t - at) / (bt - at);
                    crossings.Add(new Point(a.x + fraction * (b.x - a.x), a.y + fraction * (b.y - a.y)));
                }
            }
            if (crossings.Count < 2) continue;
            // Crossings are ordered by signed offset across the axis, so the first and last are
            // the outermost on either side.
            crossings.Sort((a, b) => (-a.x * directionY + a.y * directionX).CompareTo(-b.x * directionY + b.y * directionX));
            Point first = crossings[0];
            Point second = crossings[crossings.Count - 1];
            // Sections shorter than 0.75 pixels are discarded.
            if (Distance(first, second) >= 0.75) sections.Add(new LineSegment(first, second));
        }
        return sections;
    }

    public bool HasSupportedBoundedBody(Mat rawDifference)
    {
        if (rawDifference == null || rawDifference.empty() ||
            !TryGetOrientationRectangle(GetAllPoints(), out LineSegment axis, out _, out double width))
            return false;
        GetAxialRange(GetAllPoints(), axis, out double low, out double high);
        List<LineSegment> sections = MeasureBodyCrossSections(axis, low, high);
        if (sections.Count < 3) return false;
        int support = 0;
        foreach (LineSegment section in sections)
        {
            double length = Distance(section.A, section.B);
            if (length < 1.0) continue;
            double dx = (section.B.x - section.A.x) / length;
            double dy = (section.B.y - section.A.y) / length;
            // The difference image is read at the quarter, half and three-quarter points of each
            // section; after sorting, inside[1] is their median.
            double[] inside = new double[3];
            for (int i = 0; i < 3; i++)
                inside[i] = ReadGrayPixel(
                    rawDifference,
                    section.A.x + dx * length * (i + 1) / 4.0,
                    section.A.y + dy * length * (i + 1) / 4.0);
            System.Array.Sort(inside);
            // Outside reads sit beyond each section end by half its length, at least 2 pixels, and
            // the brighter of the two is compared.
            double endMargin = Math.Max(2.0, length * 0.5);
            double outsideEnd = Math.Max(
                ReadGrayPixel(rawDifference, section.A.x - dx * endMargin, section.A.y - dy * endMargin, 255),
                ReadGrayPixel(rawDifference, section.B.x + dx * endMargin, section.B.y + dy * endMargin, 255));
            // A section is supported when its median inside value is at least 4 and the brighter
            // outside value stays below max(4, 35% of it); inside 20 needs outside below 7.
            if (inside[1] >= 4.0 && outsideEnd < Math.Max(4.0, inside[1] * 0.35)) support++;
        }
        // At least 3 supported sections are needed, and at least 60% of all sections.
        if (support < 3 || support < sections.Count * 0.6) return false;

        // The supported cross-sections show that the object is a real body;
        // an open difference cap at either end bounds it along the axis.
        return HasDifferenceEndCap(axis, high, width, rawDifference) ||
               HasDifferenceEndCap(new LineSegment(axis.B, axis.A), Distance(axis.A, axis.B) - low, width, rawDifference);
    }

    private bool HasDifferenceEndCap(LineSegment axis, double end, double width, Mat difference)
    {
        // The exit must lie near the given end along the axis before the difference image is
        // sampled.
        if (!TryFindLowerAxisExit(axis, end, width, out Point exit))
            return false;
        double lineLength = Distance(axis.A, axis.B);
        double dx = (axis.B.x - axis.A.x) / lineLength;
        double dy = (axis.B.y - axis.A.y) / lineLength;
        // Samples are taken max(2, width / 2) pixels from the exit: the first back along the axis,
        // the second past the exit.
        double outside = Math.Max(2.0, width * 0.5);
        double beyond = ReadGrayPixel(difference, exit.x - dx * outside, exit.y - dy * outside);
        double stillObject = ReadGrayPixel(difference, exit.x + dx * outside, exit.y + dy * outside, 255.0);
        // The sample back along the axis must reach 4, and the sample past the exit must stay
        // below max(4, 35% of it).
        return beyond >= 4.0 && stillObject < Math.Max(4.0, beyond * 0.35);
    }

    /// <summary>
    /// Orders endpoints so A has the smaller image y; when the two y values agree within 1e-6, A
    /// has the smaller x.
    /// </summary>
    private static LineSegment OrientLineDownward(LineSegment line)
    {
        return line.A.y > line.B.y + 0.000001 ||
               (Math.Abs(line.A.y - line.B.y) <= 0.000001 && line.A.x > line.B.x)
            ? new LineSegment(line.B, line.A)
            : line;
    }

    /// <summary>
    /// Returns the minimum and maximum projections of the points onto the axis direction, measured
    /// from axis.A; an empty list leaves low at MaxValue and high at MinValue.
    /// </summary>
    private static void GetAxialRange(List<Point> points, LineSegment axis, out double low, out double high)
    {
        low = double.MaxValue;
        high = double.MinValue;
        double lineLength = Math.Max(0.001, Distance(axis.A, axis.B));
        double dx = (axis.B.x - axis.A.x) / lineLength;
        double dy = (axis.B.y - axis.A.y) / lineLength;
        foreach (Point p in points)
        {
            double projection = (p.x - axis.A.x) * dx + (p.y - axis.A.y) * dy;
            low = Math.Min(low, projection);
            high = Math.Max(high, projection);
        }
    }

    /// <summary>
    /// Finds the farthest point along the axis where a short contour edge crosses the infinite axis
    /// line. It succeeds only when that point lies within max(2, width) of maximum; for maximum 50
    /// and width 3, an exit at 48 passes and one at 46 fails.
    /// </summary>
    private bool TryFindLowerAxisExit(LineSegment line, double maximum, double width, out Point tip)
    {
        tip = null;
        double lineLength = Distance(line.A, line.B);
        double dx = (line.B.x - line.A.x) / lineLength;
        double dy = (line.B.y - line.A.y) / lineLength;
        double exit = double.MinValue;
        foreach (MatOfPoint source in SourceContours)
        {
            List<Point> pts = source.toList();
            for (int i = 0; i < pts.Count; i++)
            {
                Point a = pts[i], b = pts[(i + 1) % pts.Count];
                if (Distance(a, b) > 3.0) continue;
                // da and db are the signed perpendicular distances of the edge ends from the axis
                // line; a sign change marks a crossing.
                double da = -(a.x - line.A.x) * dy + (a.y - line.A.y) * dx;
                double db = -(b.x - line.A.x) * dy + (b.y - line.A.y) * dx;
                if (da * db > 0 || Math.Abs(da - db) < 0.0001) continue;
                // The crossing is linearly interpolated along the edge and then projected onto the
                // axis.
                double fraction = da / (da - db);
                double along = ((a.x + (b.x - a.x) * fraction) - line.A.x) * dx +
                               ((a.y + (b.y - a.y) * fraction) - line.A.y) * dy;
                exit = Math.Max(exit, along);
            }
        }
        if (exit == double.MinValue || maximum - exit > Math.Max(2.0, width))
            return false;
        tip = new Point(line.A.x + dx * exit, line.A.y + dy * exit);
        return true;
    }

    /// <summary>
    /// Records the impact point and mode and clears every used debug list and the contact-circle
    /// fields. It then stores a single path from first to last and adds any measurements, null
    /// included.
    /// </summary>
    private void SetMeasuredOrientation(Point impact, string mode, Point first, Point last, List<LineSegment> measurements)
    {
        ImpactCenterWorldSpace = impact;
        ImpactCenterMode = mode;
        HasOrientedImpact = true;
        usedLinePoints.Clear();
        usedVPaths.Clear();
        usedVPaths.Add(new List<Point> { first, last });
        usedEdgeMeasurements.Clear();
        usedContactRimMeasurements.Clear();
        usedContactCircleCenter = null;
        ContactCircleDiameter = 0.0;
        AddDebugMeasurements(measurements);
    }

    private static bool TryGetOrientationRectangle(
        List<Point> points,
        out LineSegment axis,
        out List<Point> corners,
        out double width)
    {
        axis = default;
        corners = new List<Point>();
        width = 0.0;
        if (points.Count < 2) return false;
        using (MatOfPoint2f measurementPoints = new MatOfPoint2f())
        {
            measurementPoints.fromList(points);
            // The minimum-area rectangle supplies the axis along its longer side, and its shorter
            // side becomes the returned width.
            RotatedRect rect = Imgproc.minAreaRect(measurementPoints);
            double length = Math.Max(rect.size.width, rect.size.height);
            width = Math.Min(rect.size.width, rect.size.height);
            if (length < 0.001) return false;
            // 90 degrees are added when the reported width is the short side, so the angle follows
            // the long side.
            double angle = (rect.angle + (rect.size.width < rect.size.height ? 90 : 0)) * Math.PI / 180.0;
            double ux = Math.Cos(angle) * length * 0.5;
            double uy = Math.Sin(angle) * length * 0.5;
            // OpenCV may describe an upright line with either endpoint as its
            // minimum-area angle, so the axis is oriented consistently here.
            axis = OrientLineDownward(new LineSegment(
                new Point(rect.center.x - ux, rect.center.y - uy),
                new Point(rect.center.x + ux, rect.center.y + uy)));
            Point[] cornerPoints = new Point[4];
            rect.points(cornerPoints);
            corners.AddRange(cornerPoints);
            // The first corner is repeated to close the outline.
            corners.Add(cornerPoints[0]);
        }
        return true;
    }

    public bool ApplyRectangleOrientationFallback(out string decision)
    {
        // The rectangle fallback uses the object-exit orientation unchanged.
        return ApplyObjectExitOrientation(out decision);
    }

    private bool TryMeasureOpenBodyExit(LineSegment axis, double high, double width, out Point tip, out List<LineSegment> sections)
    {
        tip = null;
        // Up to 16 sections are cut from the last max(4, 2 * width) of the span before high; they
        // come back ordered by increasing projection.
        sections = MeasureBodyCrossSections(axis, high - Math.Max(4.0, width * 2.0), high, 16);
        if (sections.Count < 2) return false;
        List<Point> centres = new List<Point>();
        foreach (LineSegment section in sections) centres.Add(GetLineMidpoint(section));
        LineSegment fitted = FitMeasuredLine(centres);
        // The local centre line must stay within 25 degrees of the body axis.
        if (GetUndirectedLineAngleDegrees(fitted, axis) > 25.0) return false;
        double chord = Distance(axis.A, axis.B);
        if (chord < 0.001) return false;
        double dx = (axis.B.x - axis.A.x) / chord, dy = (axis.B.y - axis.A.y) / chord;
        // The fit is turned to point the same way as the axis so that high stays the far end.
        if ((fitted.B.x - fitted.A.x) * dx + (fitted.B.y - fitted.A.y) * dy < 0.0)
            fitted = new LineSegment(fitted.B, fitted.A);
        // The far end is projected again along the local line, which can differ from the axis.
        GetAxialRange(GetAllPoints(), fitted, out _, out high);
        if (TryFindLowerAxisExit(fitted, high, width, out tip))
            return true;
        // If no contour crossing lies near that end, the last section midpoint is extended along
        // the local line to high. This is allowed only when the gap is at most max(2, width / 2).
        Point last = GetLineMidpoint(sections[sections.Count - 1]);
        double fittedLength = Math.Max(0.001, Distance(fitted.A, fitted.B));
        double fx = (fitted.B.x - fitted.A.x) / fittedLength, fy = (fitted.B.y - fitted.A.y) / fittedLength;
        double along = (last.x - fitted.A.x) * fx + (last.y - fitted.A.y) * fy;
        if (high - along > Math.Max(2.0, width * 0.5)) return false;
        tip = new Point(last.x + fx * (high - along), last.y + fy * (high - along));
        return true;
    }
}
