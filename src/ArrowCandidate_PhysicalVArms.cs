/*
 * Measures the shape of an arrow candidate in image coordinates. It searches body cross-sections
 * along an axis for an inward waist and decides whether a fitted round body is separated from the
 * shaft by a narrow neck or a waist. It also builds straight arm strips (PhysicalVArm) from Canny
 * contours and then deduplicates and merges those strips and boundary lines.
 * TryClassifyContactBody uses TryFindContactWaist twice: in strict two-sided mode through
 * HasBilateralIndentation, and in single-sided mode for the join just before the body centre. The
 * arm helpers share a few geometry routines: projection onto a unit direction, undirected angle,
 * overlap ratio and collinear gap. Their tolerances grow with the scale argument and most of them
 * have a fixed pixel floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;

public partial class ArrowCandidate
    {
        /// <summary>
        /// Locates the narrowest inward turn of the body along the axis inside the
        /// given join range. Unless a single-sided turn is allowed, both edges must
        /// be indented for a waist to be accepted.
        /// </summary>
        private bool TryFindContactWaist(
            LineSegment axis, double low, double high, bool allowSingleSide,
            double minimumWaistT, double maximumWaistT,
            out LineSegment waist, out double waistT, out bool singleSided, out string reason)
        {
            // Every out parameter is set before any return, so each failure path hands back an
            // empty segment, a NaN position and false.
            waist = new LineSegment();
            waistT = double.NaN;
            singleSided = false;
            // At most 128 cross-sections are requested between low and high, and each is treated
            // as a segment whose endpoints A and B sit on the two body edges.
            var sections = MeasureBodyCrossSections(axis, low, high, 128);
            double length = Distance(axis.A, axis.B);
            // The default reason is set before the early exit below, so a short axis or too few
            // sections still gets a readable explanation.
            reason = $"waist not measurable: axisLength={length:0.00}px sections={sections.Count}";
            // Fewer than five sections leaves no interior section with neighbours on both sides
            // beyond the three-section smoothing window, so no waist can be judged.
            if (length < 1 || sections.Count < 5) return false;
            // ux, uy is the unit axis direction. t is the projection of a section midpoint onto
            // it, measured from axis.A, and (-x*uy + y*ux) is the signed offset across the axis.
            double ux = (axis.B.x - axis.A.x) / length;
            double uy = (axis.B.y - axis.A.y) / length;
            var left = new double[sections.Count];
            var right = new double[sections.Count];
            var t = new double[sections.Count];
            for (int i = 0; i < sections.Count; i++)
            {
                var m = GetLineMidpoint(sections[i]);
                t[i] = (m.x - axis.A.x) * ux + (m.y - axis.A.y) * uy;
                int first = Math.Max(0, i - 1); int last = Math.Min(sections.Count - 1, i + 1);
                // Each edge offset is averaged over the section and its direct neighbours to
                // smooth pixel noise. The first and last sections have only one neighbour, so they
                // average two values instead of three.
                for (int j = first; j <= last; j++) { left[i] += -sections[j].A.x * uy + sections[j].A.y * ux; right[i] += -sections[j].B.x * uy + sections[j].B.y * ux; }
                left[i] /= last - first + 1; right[i] /= last - first + 1;
            }
            // best tracks only accepted waists. bestGap, bestT, bestSectionWidth and requiredGap
            // track the deepest indentation seen at all, and only the failure message uses them.
            double best = double.MinValue, bestGap = double.MinValue, bestSectionWidth = 0, bestT = double.NaN, requiredGap = 0, requiredInset = 0;
            int measured = 0;
            // The scan runs from the last interior section down to the first, so on equal
            // indentation the section with the higher index is kept because the comparisons below
            // are strict.
            for (int index = sections.Count - 2; index >= 1; index--)
            {
                // Sections whose t lies outside minimumWaistT..maximumWaistT are skipped and are
                // not counted in measured, so measured == 0 means the join range contained no
                // interior section.
                if (t[index] < minimumWaistT || t[index] > maximumWaistT) continue;
                measured++;
                double localBodyWidth = right[index] - left[index];
                // The required inset is 1.5 % of the local width with a floor of 0.75 px. For
                // example, a 40 px wide body needs 0.75 px, while a 100 px body needs 1.5 px.
                double minimumInset = Math.Max(0.75, localBodyWidth * 0.015);
                double maxLeft = 0, maxRight = 0, minDescendingLeft = 0, minDescendingRight = 0;
                for (int j = 0; j < sections.Count; j++)
                {
                    // Sections more than one step away are compared and the immediate neighbours
                    // are left out, because they were averaged into this section's edges. maxLeft
                    // is how far the A-side edge here lies above the earlier A-side edges, and
                    // minDescendingRight is how far earlier B-side edges lie above this one.
                    if (j < index - 1) { maxLeft = Math.Max(maxLeft, left[index] - left[j]); minDescendingRight = Math.Max(minDescendingRight, right[j] - right[index]); }
                    // The same measures are taken against the later sections. Every accumulator
                    // starts at 0, so each inset is never negative.
                    if (j > index + 1) { maxRight = Math.Max(maxRight, left[index] - left[j]); minDescendingLeft = Math.Max(minDescendingLeft, right[j] - right[index]); }
                }
                // The A-side inset counts only if that edge is pulled in on both sides, so it
                // takes the smaller of the before and after values. The B-side inset is built the
                // same way in descending.
                double bilateral = Math.Min(maxLeft, maxRight);
                double descending = Math.Min(minDescendingLeft, minDescendingRight);
                if (allowSingleSide)
                {
                    // Also compare each edge with the straight corridor between the
                    // sections a short distance before and after this one.
                    double sectionSpacing = (t[t.Length - 1] - t[0]) / (t.Length - 1);
                    // The corridor reaches about 15 % of the local body width to each side, and
                    // never fewer than two sections. For example, a 40 px width with 1.5 px
                    // spacing gives ceil(6 / 1.5) = 4 sections.
                    int localCorridorReach = Math.Max(2, (int)Math.Ceiling((localBodyWidth * 0.15) / Math.Max(0.001, sectionSpacing)));
                    int localFirst = Math.Max(0, index - localCorridorReach);
                    int localLast = Math.Min(sections.Count - 1, index + localCorridorReach);
                    // The corridor is used only when it has at least two sections on each side,
                    // which does not hold near the ends of the list.
                    if (localFirst <= index - 2 && localLast >= index + 2)
                    {
                        // Each edge is linearly interpolated between the corridor ends at this
                        // section's t. An edge lying inside that straight chord counts as an inset
                        // even when the far sections stick out less.
                        double localFraction = (t[index] - t[localFirst]) / (t[localLast] - t[localFirst]);
                        double localLeft = left[localFirst] + (left[localLast] - left[localFirst]) * localFraction;
                        double localRight = right[localFirst] + (right[localLast] - right[localFirst]) * localFraction;
                        bilateral = Math.Max(bilateral, left[index] - localLeft);
                        descending = Math.Max(descending, localRight - right[index]);
                    }
                }
                // This combined value is used only to track the best candidate for the failure
                // message. It is the larger side when single-sided turns are allowed, and
                // otherwise the weaker side.
                double indentation = allowSingleSide ? Math.Max(bilateral, descending) : Math.Min(bilateral, descending);
                if (indentation > bestGap)
                {
                    bestGap = indentation;
                    bestT = t[index];
                    bestSectionWidth = Distance(sections[index].A, sections[index].B);
                    requiredGap = minimumInset;
                }
                bool leftIndented = bilateral >= minimumInset;
                bool rightIndented = descending >= minimumInset;
                // A bit mask: 1 means the A side is indented, 2 means the B side is indented, and
                // 3 means both are.
                int indentationSides = (leftIndented ? 1 : 0) + (rightIndented ? 2 : 0);
                // In strict mode, once a waist has been found, the first section that fails ends
                // the search. The result is therefore the deepest section of the first contiguous
                // qualifying run met during the scan.
                if (indentationSides == 0 || (!allowSingleSide && indentationSides != 3)) { if (!allowSingleSide && !double.IsNaN(waistT)) break; continue; }
                // A two-sided waist is scored by its weaker side, and a one-sided waist by the
                // side that qualified.
                double currentGap = indentationSides == 3 ? Math.Min(bilateral, descending) :
                    indentationSides == 1 ? bilateral : descending;
                if (currentGap <= best) continue;
                // A waist is single-sided whenever only one bit of the mask is set, which can only
                // happen when allowSingleSide is true.
                best = currentGap; requiredInset = minimumInset; waist = sections[index]; singleSided = indentationSides != 3;
                var m = GetLineMidpoint(waist); waistT = (m.x - axis.A.x) * ux + (m.y - axis.A.y) * uy;
            }
            // waistT stays NaN until some section is accepted, so it serves as the success flag.
            if (!double.IsNaN(waistT))
            {
                reason = $"local waist measured: width={Distance(waist.A, waist.B):0.00}px " +
                    $"t={waistT:0.00}px indentation={best:0.00}px requiredInset={requiredInset:0.00}px " +
                    $"singleSided={singleSided} joinRange={minimumWaistT:0.00}..{maximumWaistT:0.00}px";
                return true;
            }
            // The failure message tells an empty join range apart from a range that held sections
            // but none with enough inset.
            reason = measured == 0 ?
                $"no measured cross-sections in plate/body join: joinRange={minimumWaistT:0.00}..{maximumWaistT:0.00}px sampledSections={sections.Count}" :
                $"no supported inward turn in plate/body join: bestIndentation={bestGap:0.00}px " +
                $"requiredInset={requiredGap:0.00}px width={bestSectionWidth:0.00}px " +
                $"t={bestT:0.00}px joinRange={minimumWaistT:0.00}..{maximumWaistT:0.00}px measuredSections={measured}";
            return false;
        }

        /// <summary>
        /// Decides whether a fitted round body is separated from the shaft, either
        /// by a run of narrower neck sections or by a local inward waist.
        /// </summary>
        private bool TryClassifyContactBody(
            List<Point> points, LineSegment axis, double low, double high,
            RotatedRect ellipse, double centerT, double axialRadius, double transverseDiameter, bool hasSeparatedPlate,
            out List<LineSegment> neck, out string reason)
        {
            // neck is returned empty when the body is accepted as a compact round body, and also
            // on the rejection paths that run before the neck search.
            neck = new List<LineSegment>();
            // Each point is rotated into the ellipse frame and divided by its semi-axes, so (u, v)
            // lies on the unit circle exactly when the point is on the ellipse.
            double angle = ellipse.angle * Math.PI / 180.0;
            double ca = Math.Cos(angle), sa = Math.Sin(angle);
            int support = 0;
            foreach (var p in points)
            {
                double x = p.x - ellipse.center.x;
                double y = p.y - ellipse.center.y;
                double u = (x * ca + y * sa) / (ellipse.size.width * 0.5);
                double v = (-x * sa + y * ca) / (ellipse.size.height * 0.5);
                // 1.5625 is 1.25 squared, so a point supports the fit when it lies within 1.25
                // times the ellipse's semi-axes.
                if (u * u + v * v <= 1.5625) support++;
            }
            // Nearly all points lie on the fitted ellipse and the axial extent is short.
            bool spherical = support >= points.Count * 0.85 && (high - low) <= axialRadius * 3;
            if (spherical)
            {
                // A compact round body with no inward turn on both edges anywhere in low..high is
                // accepted at once, because there is no waist in which to look for a shaft.
                if (!HasBilateralIndentation(axis, low, high))
                {
                    reason = "compact round body; shaft axis not observable";
                    return true;
                }
                // A round fit that covers a two-sided waist is accepted only when a separate plate
                // was already found, otherwise the whole candidate is rejected.
                if (!hasSeparatedPlate)
                {
                    reason = "round fit spans a bilateral waist; separate contact lobe required";
                    return false;
                }
            }
            // Look for a neck in the stretch just before the body centre.
            double start = Math.Max(low, centerT - axialRadius - transverseDiameter);
            double end = Math.Min(high, centerT - axialRadius * 0.5);
            var sections = MeasureBodyCrossSections(axis, start, end, 25);
            var candidates = new List<LineSegment>();
            var axisLength = Distance(axis.A, axis.B);
            double ux = (axis.B.x - axis.A.x) / axisLength, uy = (axis.B.y - axis.A.y) / axisLength;
            double previousT = double.MinValue, maximumStep = 0;
            // For the 70..95 window, minimumSections is max(5, min(25, 12)) = 12 and maximumStep
            // is 25 * 0.9 / 12 * 2.5 = 4.6875 px.
            int minimumSections = Math.Max(5, Math.Min(25, (int)((end - start) / 2.0)));
            maximumStep = (end - start) * 0.9 / minimumSections * 2.5;
            double narrowestSection = double.MaxValue;
            foreach (var section in sections)
            {
                var midpoint = GetLineMidpoint(section);
                double t = (midpoint.x - axis.A.x) * ux + (midpoint.y - axis.A.y) * uy;
                double width = Distance(section.A, section.B);
                narrowestSection = Math.Min(narrowestSection, width);
                // A run of neck candidates restarts when the axial step to this section is too
                // large, or when the section is not narrow enough. Because previousT starts at
                // double.MinValue, the first section always clears the empty list.
                if (t - previousT > maximumStep || transverseDiameter < width * 1.5)
                    candidates.Clear();
                previousT = t;
                // Only sections whose width is at most two thirds of transverseDiameter can be
                // part of a neck. A 20 px diameter allows widths up to about 13.3 px.
                if (transverseDiameter < width * 1.5) continue;
                candidates.Add(section);
                if (candidates.Count < 3) continue;
                var widths = new List<double>();
                foreach (var candidate in candidates)
                    widths.Add(Distance(candidate.A, candidate.B));
                widths.Sort(); double medianWidth = widths[widths.Count / 2];
                // A run of three or more is kept only while its widths spread by no more than
                // max(2 px, 45 % of the median width). Otherwise the oldest section is dropped and
                // the run slides forward.
                if (widths[widths.Count - 1] - widths[0] > Math.Max(2.0, medianWidth * 0.45))
                    candidates.RemoveAt(0);
                else
                    neck = new List<LineSegment>(candidates);
            }
            if (neck.Count < 3)
            {
                // Without a neck, search the join between shaft and body for a
                // local inward waist.
                double waistStart = Math.Max(low, centerT - transverseDiameter);
                double waistEnd = Math.Max(low, centerT - axialRadius * 1.5);
                double waistJoinEnd = Math.Min(high, centerT);
                if (TryFindContactWaist(axis, waistStart, high, true, waistEnd, waistJoinEnd, out LineSegment waist, out double waistT, out bool singleSided, out string waistReason))
                {
                    // On success the neck list is replaced by the single waist section, so callers
                    // get a one-element neck in this case.
                    neck.Clear();
                    neck.Add(waist);
                    reason = $"verified contact circle with local waist; " +
                        $"transverseDiameter={transverseDiameter:0.00}px; {waistReason}";
                    return true;
                }
                // narrowestSection still equals double.MaxValue only when the neck window produced
                // no sections at all.
                string proof = narrowestSection == double.MaxValue ?
                    "no measured neck sections" :
                    $"no three-section neck proof; narrowestSection={narrowestSection:0.00}px " +
                    $"acceptedNeckSections={neck.Count}";
                reason = $"verified circle without plate/body separation; " +
                    $"transverseDiameter={transverseDiameter:0.00}px; {proof}; {waistReason}";
                return false;
            }
            // The median neck width, the middle element after sorting, is used only in the success
            // message.
            var widths2 = neck.Select(n => Distance(n.A, n.B)).OrderBy(v => v).ToList();
            reason = $"plate wider than adjacent neck; transverseDiameter={transverseDiameter:0.00}px " +
                $"neckWidth={widths2[widths2.Count / 2]:0.00}px neckSections={neck.Count}";
            return true;
        }
        /// <summary>
        /// Strict two-sided mode over the whole range, with the accepted waist range equal to the
        /// measured range. Only the boolean result is kept.
        /// </summary>
        private bool HasBilateralIndentation(LineSegment axis, double low, double high)
            => TryFindContactWaist(axis, low, high, false, low, high, out LineSegment _, out double _, out bool _, out string _);

        /// <summary>
        /// Returns how far a point is from the ellipse in normalised units: |sqrt(u² + v²) - 1|.
        /// For example, a point at 1.5 times the semi-axes gives 0.5. theta is the point's angle in
        /// the normalised ellipse frame.
        /// </summary>
        private static double ContactEllipseResidual(RotatedRect ellipse, Point point, out double theta)
        {
            double angle = ellipse.angle * Math.PI / 180.0;
            double x = point.x - ellipse.center.x, y = point.y - ellipse.center.y;
            double u = (x * Math.Cos(angle) + y * Math.Sin(angle)) / (ellipse.size.width * 0.5);
            double v = (-x * Math.Sin(angle) + y * Math.Cos(angle)) / (ellipse.size.height * 0.5);
            theta = Math.Atan2(v, u);
            return Math.Abs(Math.Sqrt(u * u + v * v) - 1.0);
        }
        /// <summary>
        /// Checks that the gap between two edges stays roughly constant along a centre line, and
        /// reports the smallest, median and largest of five sampled widths.
        /// </summary>
        private static bool TryMeasureStablePhysicalArmWidth(
            LineSegment firstEdge, LineSegment secondEdge, LineSegment centerLine, double scale,
            out double medianWidth, out double minimumWidth, out double maximumWidth)
        {
            var localWidths = new double[5];
            for (int index = 0; index < localWidths.Length; index++)
            {
                // Samples are taken at 0, 0.25, 0.5, 0.75 and 1 of the way along centerLine.
                double progress = index / (double)(localWidths.Length - 1);
                var center = new Point(
                    centerLine.A.x + (centerLine.B.x - centerLine.A.x) * progress,
                    centerLine.A.y + (centerLine.B.y - centerLine.A.y) * progress);
                // The width at a sample is the sum of the sample point's distances to the two edge
                // lines as DistancePointToLine measures them. This equals the strip width only
                // while the centre line lies between the edges.
                localWidths[index] =
                    DistancePointToLine(center, firstEdge.A, firstEdge.B) +
                    DistancePointToLine(center, secondEdge.A, secondEdge.B);
            }
            Array.Sort(localWidths);
            minimumWidth = localWidths[0];
            medianWidth = localWidths[localWidths.Length / 2];
            maximumWidth = localWidths[localWidths.Length - 1];
            // A median that is near zero, NaN or infinite means the edges are degenerate, so the
            // strip is rejected before any ratio is formed.
            if (medianWidth < 1.0e-3 || double.IsNaN(medianWidth) || double.IsInfinity(medianWidth))
                return false;
            // For example, widths 6, 6.5, 7, 7.5 and 8 with scale 1 give a spread of 2, which is
            // within max(2, 3.15), and a ratio of 8 / 6 ≈ 1.33, which is within 1.6, so the strip
            // is accepted.
            double allowedSpread = Math.Max(2 * scale, medianWidth * 0.45);
            return maximumWidth - minimumWidth <= allowedSpread &&
                maximumWidth / Math.Max(0.25 * scale, minimumWidth) <= 1.6;
        }

        private static List<PhysicalVArm> BuildClosedContourPhysicalVArms(
            Mat acceptedCannyContour, double diagonal, double scale)
        {
            var result = new List<PhysicalVArm>();
            // findContours receives a clone, so acceptedCannyContour itself is never passed to it.
            var contourInput = acceptedCannyContour.clone();
            var contours = new List<MatOfPoint>();
            var hierarchy = new Mat();
            // RETR_EXTERNAL keeps only outermost contours, and CHAIN_APPROX_NONE keeps every
            // boundary pixel, so minAreaRect sees the full outline.
            Imgproc.findContours(contourInput, contours,
                hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_NONE);
            contourInput.release();
            hierarchy.release();
            // For scale 1 and diagonal 200, an arm must be at least 8 px long and between 0.75 px
            // and max(5, min(12, 20)) = 12 px wide.
            double minimumLength = Math.Max(4 * scale, diagonal * 0.04);
            double minimumWidth = Math.Max(0.75 * scale, 0.75);
            double maximumWidth = Math.Max(5 * scale, Math.Min(12 * scale, diagonal * 0.1));
            foreach (var contour in contours)
            {
                // Contours with fewer than four points are skipped. Every skipped or used contour
                // is released inside the loop.
                if (contour.rows() < 4) { contour.release(); continue; }
                var contour2f = new MatOfPoint2f(contour.toArray());
                var rect = Imgproc.minAreaRect(contour2f);
                contour2f.release();
                double length = Math.Max(rect.size.width, rect.size.height);
                double width = Math.Min(rect.size.width, rect.size.height);
                if (length < minimumLength || width < minimumWidth ||
                    width > maximumWidth || length < width * 1.35)
                { contour.release(); continue; }
                double angle = rect.angle;
                // rect.angle gives the direction of the rectangle's width side, so 90° is added
                // when height is the longer side to point along the long axis.
                if (rect.size.width < rect.size.height) angle += 90.0;
                double radians = angle * Math.PI / 180.0;
                double unitX = Math.Cos(radians), unitY = Math.Sin(radians);
                double perpendicularX = -unitY, perpendicularY = unitX;
                double halfLength = length * 0.5, halfWidth = width * 0.5;
                var center = rect.center;
                // The centre line runs half the length either side of the rectangle centre, and
                // each edge is that line shifted half the width along the perpendicular.
                var firstCenter = new Point(center.x - unitX * halfLength, center.y - unitY * halfLength);
                var secondCenter = new Point(center.x + unitX * halfLength, center.y + unitY * halfLength);
                var first = new LineSegment(
                    new Point(firstCenter.x + perpendicularX * halfWidth, firstCenter.y + perpendicularY * halfWidth),
                    new Point(secondCenter.x + perpendicularX * halfWidth, secondCenter.y + perpendicularY * halfWidth));
                var second = new LineSegment(
                    new Point(firstCenter.x - perpendicularX * halfWidth, firstCenter.y - perpendicularY * halfWidth),
                    new Point(secondCenter.x - perpendicularX * halfWidth, secondCenter.y - perpendicularY * halfWidth));
                // The final argument marks these arms as coming from a closed contour, and the
                // merge step keeps that mark only when both merged arms have it.
                result.Add(new PhysicalVArm(new LineSegment(firstCenter, secondCenter), first, second, width, true));
                contour.release();
            }
            return result;
        }
        private static List<LineSegment> SelectUniqueCannyBoundaryLines(
            List<LineSegment> source, double scale)
        {
            var ordered = new List<LineSegment>(source);
            // Lines are sorted longest first, so when two lines describe the same boundary the
            // longer one is kept and the shorter is dropped.
            ordered.Sort((left, right) =>
                Distance(right.A, right.B).CompareTo(Distance(left.A, left.B)));
            var result = new List<LineSegment>();
            foreach (var candidate in ordered)
            {
                // ImpactProcessingScope.Check is called once per candidate line with a fixed
                // label.
                ImpactProcessingScope.Check("unique-boundary-lines");
                bool matched = false;
                foreach (var accepted in result)
                {
                    // A candidate is dropped if it matches any line already kept, including a
                    // collinear continuation across a small gap, not just an overlapping
                    // duplicate.
                    if (AreSameOrContinuingCannyBoundary(accepted, candidate, scale))
                    {
                        matched = true;
                        break;
                    }
                }
                if (!matched) result.Add(candidate);
            }
            return result;
        }

        private static bool HaveFourDistinctPhysicalBoundaries(
            PhysicalVArm first, PhysicalVArm second, double scale)
        {
            // All four cross pairings are tested, so two arms count as distinct only if no edge of
            // one coincides with either edge of the other.
            return !AreSameCannyBoundary(first.FirstEdge, second.FirstEdge, scale) &&
                !AreSameCannyBoundary(first.FirstEdge, second.SecondEdge, scale) &&
                !AreSameCannyBoundary(first.SecondEdge, second.FirstEdge, scale) &&
                !AreSameCannyBoundary(first.SecondEdge, second.SecondEdge, scale);
        }

        private static bool HaveCompatiblePhysicalArmWidths(
            PhysicalVArm first, PhysicalVArm second, double scale)
        {
            double minimumWidth = Math.Min(first.Width, second.Width);
            double maximumWidth = Math.Max(first.Width, second.Width);
            // An arm narrower than a quarter of scale makes the pair incompatible, which also
            // keeps the ratio below from dividing by a tiny width.
            if (minimumWidth < 0.25 * scale) return false;

            // For example, with scale 1, widths 4 and 6 pass because the difference 2 is within
            // max(2, 1.8) and the ratio is 1.5. Widths 4 and 7 fail because the difference 3 is
            // too large.
            double allowedAbsoluteVariation = Math.Max(2 * scale, minimumWidth * 0.45);
            return (maximumWidth - minimumWidth) <= allowedAbsoluteVariation &&
                (maximumWidth / minimumWidth) <= 1.6;
        }

        private static List<PhysicalVArm> MergeContinuingPhysicalVArms(
            List<PhysicalVArm> source, double scale)
        {
            var result = new List<PhysicalVArm>(source);
            bool mergedPair = true;
            // After each merge the scan restarts from the beginning, because the merged arm can
            // now join arms it could not reach before. Each merge removes one entry, so the loop
            // ends.
            while (mergedPair)
            {
                mergedPair = false;
                for (int first = 0; first < result.Count - 1 && !mergedPair; first++)
                    for (int second = first + 1; second < result.Count; second++)
                    {
                        if (!TryMergeContinuingPhysicalVArms(
                            result[first], result[second], scale, out PhysicalVArm merged))
                            continue;
                        // The merged arm takes the first arm's position and the second arm is
                        // removed, so the earlier index survives.
                        result[first] = merged;
                        result.RemoveAt(second);
                        mergedPair = true;
                        break;
                    }
            }
            return result;
        }

        private static bool TryMergeContinuingPhysicalVArms(
            PhysicalVArm first, PhysicalVArm second, double scale,
            out PhysicalVArm merged)
        {
            // merged is set to first only because an out value is required. Callers read it only
            // when true is returned.
            merged = first;
            // The arms must be within 4° of each other, have compatible widths, and lie at most
            // max(5 × scale, 5) px apart along the first centre line.
            if (GetUndirectedLineAngleDegrees(first.CenterLine, second.CenterLine) > 4.0 ||
                !HaveCompatiblePhysicalArmWidths(first, second, scale) ||
                GetCollinearSegmentGap(first.CenterLine, second.CenterLine) >
                    Math.Max(5 * scale, 5))
                return false;

            double alignmentTolerance = Math.Max(1.5 * scale,
                Math.Min(first.Width, second.Width) * 0.45);
            // Each midpoint must lie close to the other arm's centre line, which rejects parallel
            // arms that sit side by side.
            if (DistancePointToLine(GetLineMidpoint(first.CenterLine),
                    second.CenterLine.A, second.CenterLine.B) > alignmentTolerance ||
                DistancePointToLine(GetLineMidpoint(second.CenterLine),
                    first.CenterLine.A, first.CenterLine.B) > alignmentTolerance)
                return false;

            // The longer centre line fixes the merged direction, so a short, slightly tilted piece
            // does not rotate the result.
            var reference = Distance(first.CenterLine.A, first.CenterLine.B) >=
                Distance(second.CenterLine.A, second.CenterLine.B)
                ? first.CenterLine : second.CenterLine;
            double referenceLength = Distance(reference.A, reference.B);
            if (referenceLength < 1.0e-3) return false;
            double unitX = (reference.B.x - reference.A.x) / referenceLength;
            double unitY = (reference.B.y - reference.A.y) / referenceLength;
            // The merged centre line spans the lowest to highest projection of all four endpoints
            // onto the reference direction, which covers both arms and any gap between them.
            var endpoints = new[] {
                first.CenterLine.A, first.CenterLine.B,
                second.CenterLine.A, second.CenterLine.B };
            double minProjection = double.MaxValue, maxProjection = double.MinValue;
            foreach (var endpoint in endpoints)
            {
                double projection = (endpoint.x - reference.A.x) * unitX +
                    (endpoint.y - reference.A.y) * unitY;
                minProjection = Math.Min(minProjection, projection);
                maxProjection = Math.Max(maxProjection, projection);
            }
            var centerLine = new LineSegment(
                new Point(reference.A.x + unitX * minProjection,
                    reference.A.y + unitY * minProjection),
                new Point(reference.A.x + unitX * maxProjection,
                    reference.A.y + unitY * maxProjection));
            double firstLength = Distance(first.CenterLine.A, first.CenterLine.B);
            double secondLength = Distance(second.CenterLine.A, second.CenterLine.B);
            // Width is weighted by centre-line length. For example, width 4 over 30 px and width 6
            // over 10 px give (120 + 60) / 40 = 4.5.
            double mergedWidth =
                (first.Width * firstLength + second.Width * secondLength) /
                Math.Max(1e-3, firstLength + secondLength);
            // The new edges are rebuilt parallel to the merged centre line at half the merged
            // width on each side, instead of reusing the old edge segments.
            double normalX = -unitY * mergedWidth * 0.5;
            double normalY = unitX * mergedWidth * 0.5;
            var firstEdge = new LineSegment(
                new Point(centerLine.A.x + normalX, centerLine.A.y + normalY),
                new Point(centerLine.B.x + normalX, centerLine.B.y + normalY));
            var secondEdge = new LineSegment(
                new Point(centerLine.A.x - normalX, centerLine.A.y - normalY),
                new Point(centerLine.B.x - normalX, centerLine.B.y - normalY));
            merged = new PhysicalVArm(centerLine, firstEdge, secondEdge,
                mergedWidth, first.FromClosedContour && second.FromClosedContour);
            return true;
        }

        private static bool AreSameCannyBoundary(
            LineSegment first, LineSegment second, double scale)
        {
            // Two lines count as the same boundary when they are within 5°, the second's midpoint
            // is close to the first line, and at least 70 % of the shorter line overlaps.
            double angleDifference = GetUndirectedLineAngleDegrees(first, second);
            if (angleDifference > 5.0) return false;
            double maximumOffset = Math.Max(0.45 * scale, 0.45);
            double firstOffset = DistancePointToLine(GetLineMidpoint(second), first.A, first.B);
            if (firstOffset > maximumOffset) return false;
            double overlap = GetLineOverlapRatio(first, second);
            return overlap >= 0.7;
        }

        private static bool AreSameOrContinuingCannyBoundary(
            LineSegment first, LineSegment second, double scale)
        {
            // Unlike AreSameCannyBoundary, no overlap is needed: two collinear pieces separated by
            // up to max(4 × scale, 4) px along the first line also match.
            if (GetUndirectedLineAngleDegrees(first, second) > 4.0) return false;
            double maximumOffset = Math.Max(0.45 * scale, 0.45);
            if (DistancePointToLine(GetLineMidpoint(second), first.A, first.B) > maximumOffset)
                return false;
            return GetCollinearSegmentGap(first, second) <= Math.Max(4 * scale, 4);
        }

        private static bool AreEquivalentPhysicalVArms(
            PhysicalVArm first, PhysicalVArm second, double scale)
        {
            // Arms are equivalent when their directions are within 6°, their centre lines overlap
            // by at least 60 % of the shorter one, and their midpoints are within the tolerance
            // below.
            if (GetUndirectedLineAngleDegrees(first.CenterLine, second.CenterLine) > 6.0 ||
                GetLineOverlapRatio(first.CenterLine, second.CenterLine) < 0.6)
                return false;
            var firstMid = GetLineMidpoint(first.CenterLine);
            var secondMid = GetLineMidpoint(second.CenterLine);
            // The midpoint tolerance grows with both widths. For example, widths 3 and 4 with
            // scale 1 allow max(3, 10.5) = 10.5 px.
            double tolerance = Math.Max(3 * scale,
                (first.Width + second.Width) * 1.5);
            return Distance(firstMid, secondMid) <= tolerance;
        }

        private static LineSegment AlignLineDirection(
            LineSegment reference, LineSegment candidate)
        {
            // The candidate is reversed when pairing its endpoints the other way round gives a
            // smaller total distance to the reference. On a tie the candidate is returned as it
            // is.
            double forward = Distance(reference.A, candidate.A) +
                Distance(reference.B, candidate.B);
            double reverse = Distance(reference.A, candidate.B) +
                Distance(reference.B, candidate.A);
            return forward <= reverse ? candidate :
                new LineSegment(candidate.B, candidate.A);
        }

        private static bool TryBuildOverlappingCenterLine(
            LineSegment first, LineSegment second, out LineSegment centerLine)
        {
            centerLine = new LineSegment();
            double firstLength = Distance(first.A, first.B);
            if (firstLength < 1.0e-3) return false;
            double unitX = (first.B.x - first.A.x) / firstLength;
            double unitY = (first.B.y - first.A.y) / firstLength;
            // The second line's endpoints are projected onto the first line's direction and then
            // clipped to 0..firstLength, giving the stretch where both lines overlap.
            double secondStart = (second.A.x - first.A.x) * unitX +
                (second.A.y - first.A.y) * unitY;
            double secondEnd = (second.B.x - first.A.x) * unitX +
                (second.B.y - first.A.y) * unitY;
            double minimum = Math.Max(0, Math.Min(secondStart, secondEnd));
            double maximum = Math.Min(firstLength, Math.Max(secondStart, secondEnd));
            // An overlap shorter than 0.75 px does not produce a centre line.
            if (maximum - minimum < 0.75) return false;
            var firstPointA = new Point(first.A.x + unitX * minimum,
                first.A.y + unitY * minimum);
            var firstPointB = new Point(first.A.x + unitX * maximum,
                first.A.y + unitY * maximum);
            var projectedA = ProjectPointOntoInfiniteLine(firstPointA, second);
            var projectedB = ProjectPointOntoInfiniteLine(firstPointB, second);
            // For example, first (0,0)-(10,0) and second (2,4)-(12,4) overlap over 2..10, those
            // points project to (2,4) and (10,4), and the centre line is (2,2)-(10,2).
            centerLine = new LineSegment(
                GetMidpoint(firstPointA, projectedA),
                GetMidpoint(firstPointB, projectedB));
            return true;
        }

        private static Point ProjectPointOntoInfiniteLine(Point point, LineSegment line)
        {
            double dx = line.B.x - line.A.x;
            double dy = line.B.y - line.A.y;
            double length2 = dx * dx + dy * dy;
            // A line whose squared length is below 1e-3 has no usable direction, so its A point is
            // returned.
            if (length2 < 1.0e-3) return line.A;
            // t is not clamped, so the result can lie beyond either endpoint of the segment.
            double t = ((point.x - line.A.x) * dx + (point.y - line.A.y) * dy) / length2;
            return new Point(line.A.x + dx * t, line.A.y + dy * t);
        }

        private static Point GetMidpoint(Point first, Point second)
            => new Point((first.x + second.x) * 0.5, (first.y + second.y) * 0.5);

        private static Point GetLineMidpoint(LineSegment line) => GetMidpoint(line.A, line.B);

        private static double GetUndirectedLineAngleDegrees(LineSegment first, LineSegment second)
        {
            double firstDx = first.B.x - first.A.x;
            double firstDy = first.B.y - first.A.y;
            double secondDx = second.B.x - second.A.x;
            double secondDy = second.B.y - second.A.y;
            double firstLength = Math.Sqrt(firstDx * firstDx + firstDy * firstDy);
            double secondLength = Math.Sqrt(secondDx * secondDx + secondDy * secondDy);
            // A degenerate line returns 180°, which is larger than every angle limit used in this
            // file, so such lines never match.
            if (firstLength < 1.0e-3 || secondLength < 1.0e-3) return 180.0;
            // The absolute cosine ignores direction, so the result is always between 0° and 90°.
            double cosine = Math.Abs((firstDx * secondDx + firstDy * secondDy) /
                (firstLength * secondLength));
            cosine = Math.Max(0.0, Math.Min(1.0, cosine));
            return Math.Acos(cosine) * 180.0 / Math.PI;
        }

        private static double GetLineOverlapRatio(LineSegment reference, LineSegment candidate)
        {
            double referenceDx = reference.B.x - reference.A.x;
            double referenceDy = reference.B.y - reference.A.y;
            double referenceLength = Math.Sqrt(referenceDx * referenceDx + referenceDy * referenceDy);
            double candidateLength = Distance(candidate.A, candidate.B);
            if (referenceLength < 1.0e-3 || candidateLength < 1.0e-3) return 0.0;
            referenceDx /= referenceLength; referenceDy /= referenceLength;
            double aProjection = (candidate.A.x - reference.A.x) * referenceDx +
                (candidate.A.y - reference.A.y) * referenceDy;
            double bProjection = (candidate.B.x - reference.A.x) * referenceDx +
                (candidate.B.y - reference.A.y) * referenceDy;
            double minimum = Math.Min(aProjection, bProjection);
            double maximum = Math.Max(aProjection, bProjection);
            double overlap = Math.Max(0.0, Math.Min(referenceLength, maximum) -
                Math.Max(0.0, minimum));
            // The overlap is clipped to the reference's extent and divided by the shorter length,
            // with a floor of 1. For example, a reference of length 10 and a candidate covering
            // 5..20 give 5 / 10 = 0.5.
            return overlap / Math.Max(1.0, Math.Min(referenceLength, candidateLength));
        }

        private static double GetLineMutualOverlapRatio(LineSegment reference, LineSegment candidate)
        {
            double referenceDx = reference.B.x - reference.A.x;
            double referenceDy = reference.B.y - reference.A.y;
            double referenceLength = Math.Sqrt(referenceDx * referenceDx + referenceDy * referenceDy);
            double candidateLength = Distance(candidate.A, candidate.B);
            if (referenceLength < 1.0e-3 || candidateLength < 1.0e-3) return 0.0;
            referenceDx /= referenceLength; referenceDy /= referenceLength;
            double aProjection = (candidate.A.x - reference.A.x) * referenceDx +
                (candidate.A.y - reference.A.y) * referenceDy;
            double bProjection = (candidate.B.x - reference.A.x) * referenceDx +
                (candidate.B.y - reference.A.y) * referenceDy;
            double overlap = Math.Max(0.0,
                Math.Min(referenceLength, Math.Max(aProjection, bProjection)) -
                Math.Max(0.0, Math.Min(aProjection, bProjection)));
            // Same overlap as GetLineOverlapRatio, but divided by the longer length. The same 10
            // and 5..20 case gives 5 / 15 ≈ 0.33.
            return overlap / Math.Max(1.0, Math.Max(referenceLength, candidateLength));
        }

        /// <summary>
        /// Returns the distance along the first line's direction between the first segment and the
        /// second segment's projection. Sideways offset is ignored, and any overlap or touching
        /// gives 0.
        /// </summary>
        private static double GetCollinearSegmentGap(LineSegment first, LineSegment second)
        {
            double dx = first.B.x - first.A.x, dy = first.B.y - first.A.y;
            double firstLength = Math.Sqrt(dx * dx + dy * dy);
            // A degenerate first line gives double.MaxValue, so every gap test against it fails.
            if (firstLength < 1.0e-3) return double.MaxValue;
            dx /= firstLength; dy /= firstLength;
            double a = (second.A.x - first.A.x) * dx + (second.A.y - first.A.y) * dy;
            double b = (second.B.x - first.A.x) * dx + (second.B.y - first.A.y) * dy;
            double minimum = Math.Min(a, b), maximum = Math.Max(a, b);
            if (maximum < 0) return -maximum;
            // For example, a first line of length 10 and second projections 13..20 give a gap of
            // 3.
            if (minimum > firstLength) return minimum - firstLength;
            return 0.0;
        }

        private static List<LineSegment> ExtendCannyArmEndpoints(
            Mat edges, List<LineSegment> sourceArms, double maximumExtension)
        {
            var result = new List<LineSegment>();
            foreach (var source in sourceArms)
            {
                // Each endpoint is passed to ExtendCannyEndpoint along with the opposite endpoint,
                // at most maximumExtension in the edges image.
                var firstEndpoint = ExtendCannyEndpoint(edges, source.A, source.B, maximumExtension);
                var secondEndpoint = ExtendCannyEndpoint(edges, source.B, source.A, maximumExtension);
                // An arm is kept only if its extended length is at least 75 % of the original. A
                // 20 px arm must stay at least 15 px long, otherwise it is dropped from the
                // result.
                if (Distance(firstEndpoint, secondEndpoint) >= Distance(source.A, source.B) * 0.75)
                    result.Add(new LineSegment(firstEndpoint, secondEndpoint));
            }
            return result;
        }
}
