/*
 * Searches a cloud of observed points for a V-shaped bend, where two straight measured shafts meet
 * at one apex, and reports that apex, the unit direction bisecting the two arms and a shaft width.
 * FindMeasuredExitShafts builds shaft seeds from simplified contour edges, parallel edge pairs and
 * cross-section intervals. It grows each seed with ExtendExitMeasurementSeed, keeps those backed
 * by paired boundary sections, and splits, straightens, merges and deduplicates them through
 * SplitMeasuredShaftRuns and KeepStraightMeasuredShaftEdges. TryFindWholeBodyBend then tests every
 * pair of resulting shafts through a chain of geometric rejections, including
 * HasObservedShaftToContact and HasObservedShaftPastContact, and keeps the pair with the smallest
 * combined support error. Both main methods write decision and detail strings on the instance and,
 * when CollectOrientationDebug is set, its used and rejected measurement lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;

public partial class ArrowCandidate
{
    /// <summary>
    /// Returns true only when at least one shaft pair survives every test. On false, joint stays
    /// null and the three numeric outputs stay zero. The shafts found are appended to
    /// measuredExitShafts rather than replacing its contents.
    /// </summary>
    private bool TryFindWholeBodyBend(List<Point> points, out Point joint, out double inwardX, out double inwardY, out double width)
    {
        // Outputs are set first so every early return leaves joint null and the numbers at zero.
        joint = null;
        inwardX = inwardY = width = 0;

        // Both decision strings start with failure text so the early return below leaves them
        // meaningful. BranchDecision is overwritten at the end, and ShaftMeasurementDecision is
        // overwritten by FindMeasuredExitShafts.
        BranchDecision = "Zwei-Schenkel: keine zwei belegten Schaefte";
        ShaftMeasurementDecision = "no measurable body boundary";
        // Fewer than six points, or a missing or empty hull, stops the search before any contour
        // work.
        if (points.Count < 6 || Hull == null || Hull.empty())
        {
            return false;
        }

        List<Point[]> boundaries = new List<Point[]>();
        // Use every accepted frame contour as one boundary set. Freezing only the first contour makes all
        // vertices after the initial capture look like displaced shaft edges.
        foreach (MatOfPoint contour in HasCompleteContour ? ObservedContours : SourceContours)
        {
            boundaries.Add(contour.toArray());
        }

        List<PhysicalVArm> measuredShafts = FindMeasuredExitShafts(points, boundaries);
        measuredExitShafts.AddRange(measuredShafts);
        // Debug mode starts with the measurements of every shaft. The pair with the most confirmed
        // sections replaces them below, and the winning pair replaces them again.
        if (CollectOrientationDebug)
        {
            foreach (PhysicalVArm measuredShaft in measuredShafts)
            {
                usedEdgeMeasurements.AddRange(measuredShaft.Measurements);
            }
        }
        // MaxValue lets the first pair that passes every test become the current best. The
        // counters below only feed the rejection detail string written when no pair wins.
        double bestSupportError = double.MaxValue;
        int bestConfirmedPairCount = -1;
        int crossingRejections = 0;
        int distanceRejections = 0;
        int widthRejections = 0;
        int shortArmRejections = 0;
        int sameBranchRejections = 0;
        int angleRejections = 0;
        int spanRejections = 0;
        int shaftHitRejections = 0;

        // Every pair of distinct measured shafts is a candidate V. Paired boundary measurements determine each
        // actual direction; no feather, body contour, rectangle or seven-pixel angle heuristic can choose it.
        for (int firstShaft = 0; firstShaft < measuredShafts.Count; firstShaft++)
        {
            // Starting secondShaft after firstShaft visits each unordered pair once and never
            // pairs a shaft with itself.
            for (int secondShaft = firstShaft + 1; secondShaft < measuredShafts.Count; secondShaft++)
            {
                PhysicalVArm first = measuredShafts[firstShaft];
                PhysicalVArm second = measuredShafts[secondShaft];

                // Pairs whose extended center lines give no contact point are counted as
                // noIntersection.
                if (!TryIntersectArmExtensions(first.CenterLine.A, first.CenterLine.B, second.CenterLine.A,
                    second.CenterLine.B, out Point contact))
                {
                    crossingRejections++;
                    continue;
                }
                // Despite its name, this loop yields the distance from the contact to the nearest
                // observed point, because it keeps the minimum.
                double farthestContactDistance = double.MaxValue;
                foreach (Point candidate in points)
                {
                    farthestContactDistance = Math.Min(farthestContactDistance, Distance(contact, candidate));
                }
                // The contact must lie within max(3, twice the wider width) of some point. For
                // widths 2 and 4 the limit is 8.
                if (farthestContactDistance > Math.Max(3, Math.Max(first.Width, second.Width) * 2))
                {
                    distanceRejections++;
                    continue;
                }

                // Only the second output is kept; it is used as that arm's far end, measured from
                // the contact.
                OrientArmEndpointsAtApex(first.CenterLine, contact, out _, out Point firstShaftEnd);
                OrientArmEndpointsAtApex(second.CenterLine, contact, out _, out Point secondShaftEnd);

                double firstArmLength = Distance(contact, firstShaftEnd);
                double secondArmLength = Distance(contact, secondShaftEnd);
                // The length check uses each shaft's own center line, not the contact-to-end
                // distance. Each line must be at least max(3, 3 × width) long, so width 2 needs 6.
                if (Distance(first.CenterLine.A, first.CenterLine.B) < Math.Max(3, first.Width * 3) ||
                    Distance(second.CenterLine.A, second.CenterLine.B) < Math.Max(3, second.Width * 3))
                {
                    shortArmRejections++;
                    continue;
                }
                // Dx and Dy form the unit vector from the contact toward the far end. The arms are
                // built without MeasuredAxis, and the values read below come from the ref call
                // further down.
                ExitBranch firstArm = new ExitBranch
                {
                    Length = firstArmLength,
                    Width = first.Width,
                    Dx = (firstShaftEnd.x - contact.x) / firstArmLength,
                    Dy = (firstShaftEnd.y - contact.y) / firstArmLength
                };
                ExitBranch secondArm = new ExitBranch
                {
                    Length = secondArmLength,
                    Width = second.Width,
                    Dx = (secondShaftEnd.x - contact.x) / secondArmLength,
                    Dy = (secondShaftEnd.y - contact.y) / secondArmLength
                };

                List<LineSegment> confirmedFirst = first.Measurements;
                List<LineSegment> confirmedSecond = second.Measurements;
                // A pair is only as well confirmed as its shaft with fewer sections.
                int confirmedPairCount = Math.Min(confirmedFirst.Count, confirmedSecond.Count);
                // The joint == null test means this debug choice applies only until a first pair
                // is accepted; after that, only a new winner changes the lists.
                if (CollectOrientationDebug && joint == null && confirmedPairCount > bestConfirmedPairCount)
                {
                    bestConfirmedPairCount = confirmedPairCount;
                    usedEdgeMeasurements.Clear();
                    usedEdgeMeasurements.AddRange(confirmedFirst);
                    usedEdgeMeasurements.AddRange(confirmedSecond);
                }
                // Keep the two shaft branches as separate source masses. A thin contour chord can fill the apex gap
                // and make A-B-C look like one shaft at A or C.
                if (!TrySeparateMeasuredShafts(confirmedFirst, confirmedSecond, contact, ref firstArm, ref secondArm))
                {
                    sameBranchRejections++;
                    continue;
                }
                double shaftNear = Math.Min(firstArm.Width, secondArm.Width);
                double shaftFar = Math.Max(firstArm.Width, secondArm.Width);

                // A V is one physical tip, so its branch widths must belong to the same measured shaft scale.
                // Otherwise a thin chord from a separate contour fragment can be paired with the real shaft.
                // Measure the support by the wider branch: a thin chord must not create a stretched apex,
                // while the wider actual shaft defines the allowed misalignment.
                if (shaftFar > shaftNear * 2 + 1)
                {
                    widthRejections++;
                    continue;
                }

                // Measured shafts can be adjacent regions of one body when the actual apex is between them.
                // The line through their two confirmed centerlines then crosses their normal intervals, while a
                // real V always separates them. Compare the intervals, not only the two confirmed line midpoints.
                double firstNear = Math.Min(Distance(contact, firstArm.MeasuredAxis.A),
                    Distance(contact, firstArm.MeasuredAxis.B));
                double secondNear = Math.Min(Distance(contact, secondArm.MeasuredAxis.A),
                    Distance(contact, secondArm.MeasuredAxis.B));
                double firstFar = Math.Max(Distance(contact, firstArm.MeasuredAxis.A),
                    Distance(contact, firstArm.MeasuredAxis.B));
                double secondFar = Math.Max(Distance(contact, secondArm.MeasuredAxis.A),
                    Distance(contact, secondArm.MeasuredAxis.B));
                if (Math.Min(firstFar, secondFar) - Math.Max(firstNear, secondNear) < Math.Max(3, shaftNear * 2))
                {
                    sameBranchRejections++;
                    continue;
                }

                // For unit directions this is the absolute sine of the angle between the arms. At
                // 30° it is 0.5; multiplied by a shorter arm of 10 it gives 5, which passes a
                // width-2 limit of 2.
                double determinant = Math.Abs(firstArm.Dx * secondArm.Dy - firstArm.Dy * secondArm.Dx);
                // Two scale-aware erosion bounds give 2 x tolerance. tan(tolerance) is slightly below that only
                // when the width is a sizable fraction of arm length, so reject the singular case instead of
                // recomputing a divergent intersection from seven-pixel rounding.
                if (determinant * Math.Min(firstArm.Length, secondArm.Length) <
                    Math.Max(2, shaftNear))
                {
                    angleRejections++;
                    continue;
                }

                // Despite the names, these are the x and y parts of the sum of the two unit
                // directions, which bisects the opening of the V.
                double inwardDenominator = firstArm.Dx + secondArm.Dx;
                double inwardNumerator = firstArm.Dy + secondArm.Dy;
                double inwardMagnitude = Math.Sqrt(inwardDenominator * inwardDenominator +
                                                   inwardNumerator * inwardNumerator);
                // A near-zero sum means the arms point almost exactly opposite each other, so no
                // inward direction exists.
                if (inwardMagnitude < .02)
                {
                    angleRejections++;
                    continue;
                }
                // The tolerance grows with the wider width and as the angle closes. The .02 floor
                // caps it. With width 4 and determinant 0.5 it is 24.
                double measuredSupportTolerance = shaftFar * 3 /
                                                  Math.Max(.02, determinant);
                // A shaft counts as reaching the apex if the contact is near its exit ray, within
                // the tolerance or half the axis length, or if observed points fill the gap to the
                // contact.
                bool firstShaftVisible =
                    DistanceToExitRay(contact, firstArm.MeasuredAxis.A, firstArm.MeasuredAxis.B) <=
                    Math.Max(measuredSupportTolerance, Distance(firstArm.MeasuredAxis.A,
                        firstArm.MeasuredAxis.B) * .5) ||
                    HasObservedShaftToContact(points, firstArm.MeasuredAxis, contact, firstArm.Width);
                bool secondShaftVisible =
                    DistanceToExitRay(contact, secondArm.MeasuredAxis.A, secondArm.MeasuredAxis.B) <=
                    Math.Max(measuredSupportTolerance, Distance(secondArm.MeasuredAxis.A,
                        secondArm.MeasuredAxis.B) * .5) ||
                    HasObservedShaftToContact(points, secondArm.MeasuredAxis, contact, secondArm.Width);
                // A missing link to the apex is counted with the distant-contact rejections.
                if (!firstShaftVisible || !secondShaftVisible)
                {
                    distanceRejections++;
                    continue;
                }

                bool crossingShaftRun = false;
                // This loop includes the pair's own two shafts. An apex lying in the middle of any
                // straight run means that run passes straight through the apex, so the pair is not
                // a V.
                foreach (PhysicalVArm otherRun in measuredShafts)
                {
                    PhysicalVArm run = otherRun;
                    double otherLength = Distance(run.CenterLine.A, run.CenterLine.B);
                    // Runs shorter than three widths are too short to show an interior, so they
                    // are skipped.
                    if (otherLength < run.Width * 3)
                    {
                        continue;
                    }
                    // This is the contact's projection along the run's center line, measured from
                    // A in pixels.
                    double otherNear = ((contact.x - run.CenterLine.A.x) *
                        (run.CenterLine.B.x - run.CenterLine.A.x) +
                        (contact.y - run.CenterLine.A.y) * (run.CenterLine.B.y - run.CenterLine.A.y)) / otherLength;
                    // When the arms form an obtuse angle (negative dot product), the lateral
                    // tolerance triples from one width to three.
                    double malformedTolerance = run.Width *
                        (firstArm.Dx * secondArm.Dx + firstArm.Dy * secondArm.Dy < 0 ? 3 : 1);
                    if (DistancePointToLine(contact, run.CenterLine.A, run.CenterLine.B) < malformedTolerance &&
                        otherNear > run.Width * 3 && otherLength - otherNear > run.Width * 3)
                    {
                        crossingShaftRun = true;
                        break;
                    }

                    // The projection here is along the inward bisector, despite the variable name.
                    // Section midpoints more than 2 × shaftFar behind the apex count, except those
                    // within 3 × shaftFar of either arm end. Two such midpoints show a run
                    // continuing beyond the apex.
                    int branchCrossings = 0;
                    foreach (LineSegment crossing in run.Measurements)
                    {
                        Point score = GetLineMidpoint(crossing);
                        double scoreAlongFirst = ((score.x - contact.x) * inwardDenominator +
                                                  (score.y - contact.y) * inwardNumerator) / inwardMagnitude;
                        if (Distance(score, firstShaftEnd) <= shaftFar * 3 ||
                            Distance(score, secondShaftEnd) <= shaftFar * 3)
                        {
                            continue;
                        }
                        if (scoreAlongFirst < -shaftFar * 2)
                        {
                            branchCrossings++;
                        }
                    }
                    if (branchCrossings >= 2)
                    {
                        crossingShaftRun = true;
                        break;
                    }
                }
                if (crossingShaftRun)
                {
                    spanRejections++;
                    continue;
                }
                // Both orders are tested, because each arm's straight continuation past the apex
                // is checked separately.
                if (HasObservedShaftPastContact(points, contact, firstArm, secondArm) ||
                    HasObservedShaftPastContact(points, contact, secondArm, firstArm))
                {
                    spanRejections++;
                    continue;
                }

                // The exit is measured from the contact along the normalized inward bisector with
                // the wider width. Only success matters here, since the outputs are discarded, and
                // failure is reported as separateExits.
                if (!TryMeasureObjectExit(points, contact, inwardDenominator / inwardMagnitude,
                    inwardNumerator / inwardMagnitude,
                    shaftFar, true, out LineSegment exitSegment, out double bodyDistance,
                    out bool exitEnteredBody, out string exitDecision))
                {
                    shaftHitRejections++;
                    continue;
                }

                // At least half of the first measured shaft's sections must lie along one of the two arms.
                int segmentsAlongShaftExit = 0;
                // The first shaft in the list is always the reference, whichever pair is being
                // tested. Its section midpoints may lie within the mean of the two widths plus 1
                // of either arm line. With 7 sections, 4 must pass, since 4 × 2 = 8 is not below
                // 7.
                foreach (LineSegment segment in measuredShafts[0].Measurements)
                {
                    Point score = GetLineMidpoint(segment);
                    if (DistancePointToLine(score, contact, firstShaftEnd) <=
                        (measuredShafts[0].Width + firstArm.Width) * .5 + 1 ||
                        DistancePointToLine(score, contact, secondShaftEnd) <=
                        (measuredShafts[0].Width + secondArm.Width) * .5 + 1)
                    {
                        segmentsAlongShaftExit++;
                    }
                }
                if (segmentsAlongShaftExit * 2 < measuredShafts[0].Measurements.Count)
                {
                    sameBranchRejections++;
                    continue;
                }

                // Every measured shaft contributes, not only the pair. Each section midpoint adds
                // its distance to the nearer arm line. The shaft's mean distance is then weighted
                // by its center-line length and summed.
                double combinedSupportError = 0;
                foreach (PhysicalVArm measured in measuredShafts)
                {
                    PhysicalVArm shaft = measured;
                    double shaftSupportError = 0;
                    foreach (LineSegment section in shaft.Measurements)
                    {
                        Point sectionMidpoint = GetLineMidpoint(section);
                        shaftSupportError += Math.Min(
                            DistancePointToLine(sectionMidpoint, contact, firstShaftEnd),
                            DistancePointToLine(sectionMidpoint, contact, secondShaftEnd));
                    }
                    combinedSupportError += shaftSupportError /
                        shaft.Measurements.Count * Distance(shaft.CenterLine.A, shaft.CenterLine.B);
                }

                // A later/lower final boundary can round over the actual junction and grow both support spans.
                // Among confirmed endpoint intersections, retain the smallest common normal-support error instead.
                if (combinedSupportError >= bestSupportError)
                {
                    continue;
                }

                // These outputs are overwritten each time a better pair appears, so the final
                // values belong to the lowest-error pair.
                bestSupportError = combinedSupportError;
                joint = contact;
                BranchRejectionDetails =
                    $"confirmedPairs={confirmedFirst.Count}/{confirmedSecond.Count}; " +
                    $"measuredSpan={Distance(firstArm.MeasuredAxis.A, firstArm.MeasuredAxis.B):F1}/" +
                    $"{Distance(secondArm.MeasuredAxis.A, secondArm.MeasuredAxis.B):F1}; " +
                    $"joint=({contact.x:F1},{contact.y:F1}); shaftSupportError={combinedSupportError:F1}";
                // True when either arm end lies more than one wider width beyond the contact in
                // positive y.
                reverseShaftDirection = firstShaftEnd.y > contact.y + shaftFar ||
                    secondShaftEnd.y > contact.y + shaftFar;
                inwardX = inwardDenominator / inwardMagnitude;
                inwardY = inwardNumerator / inwardMagnitude;
                width = shaftFar;
                if (CollectOrientationDebug)
                {
                    usedEdgeMeasurements.Clear();
                    usedEdgeMeasurements.AddRange(confirmedFirst);
                    usedEdgeMeasurements.AddRange(confirmedSecond);
                    rejectedEdgeMeasurements.Clear();
                }
            }
        }

        // BranchDecision always reflects the final result; on success, BranchRejectionDetails
        // keeps the winner's summary written above.
        BranchDecision = joint != null
            ? "Zwei-Schenkel: zwei getrennte Schaefte mit gemessenen Kantenpaaren"
            : $"Zwei-Schenkel nicht bestaetigt: Schaftverlaeufe={measuredShafts.Count}, Paartrennung={sameBranchRejections}";
        if (joint != null)
        {
            // A previously recorded body point is discarded once a joint is confirmed.
            rejectedBodyPoint = null;
        }
        else
        {
            // Reports each rejection counter under its label. shaftHitRejections appears as
            // separateExits, and spanRejections appears as shaftPastContact.
            BranchRejectionDetails = $"noIntersection={crossingRejections} distantContact={distanceRejections} " +
                $"shaftPastContact={spanRejections} shortArms={shortArmRejections} sameShaft={sameBranchRejections} " +
                $"incompatibleWidths={widthRejections} unresolvedAngle={angleRejections} " +
                $"separateExits={shaftHitRejections}; no feather/body veto after confirmation";
        }
        return joint != null;
    }

    /// <summary>
    /// True when observed points continue arm's line beyond the contact, on the side opposite to
    /// arm. That pattern suggests a straight body crossing the apex rather than a V ending there.
    /// </summary>
    private static bool HasObservedShaftPastContact(List<Point> points, Point contact, ExitBranch arm,
        ExitBranch other)
    {
        HashSet<int> shaftLines = new HashSet<int>();
        foreach (Point point in points)
        {
            // When the arms point in broadly opposite directions, the other arm's own band lies
            // close to where arm's continuation would be. Points in that band, out to its length
            // plus one width, are ignored.
            double otherX = point.x - contact.x;
            double otherY = point.y - contact.y;
            double alongOther = otherX * other.Dx + otherY * other.Dy;
            double obliqueOther = Math.Abs(-otherX * other.Dy + otherY * other.Dx);
            if (arm.Dx * other.Dx + arm.Dy * other.Dy < 0 && alongOther >= 0 &&
                alongOther <= other.Length + other.Width && obliqueOther <= other.Width * .75 + 1)
            {
                continue;
            }
            // This is the distance past the contact in the direction opposite to arm, so positive
            // values lie on the continuation.
            double alongArm = -(otherX * arm.Dx + otherY * arm.Dy);
            double obliqueArm = Math.Abs(-otherX * arm.Dy + otherY * arm.Dx);

            // A real V shaft occupies a contiguous run of lines perpendicular to its direction.
            // Measure neither at the apex nor the other shaft's own contour.
            if (alongArm > arm.Width * 2 && obliqueArm <= arm.Width * .75 + 1)
            {
                // Accepted points are bucketed into one-pixel lines across the continuation, so
                // each line counts once however many points fall in it.
                shaftLines.Add((int)Math.Floor(alongArm));
            }
        }

        // From each occupied line, a forward window of max(4, ceil(3 × width)) lines must be at
        // least 80% occupied. Width 2 gives 6 lines, and 5 of them must be present.
        int bodyWidth = Math.Max(4, (int)Math.Ceiling(arm.Width * 3));
        foreach (int shaftLine in shaftLines)
        {
            int occupied = 0;
            for (int line = 0; line < bodyWidth; line++)
            {
                if (shaftLines.Contains(shaftLine + line))
                {
                    occupied++;
                }
            }
            if (occupied >= bodyWidth * .8)
            {
                return true;
            }
        }
        return false;
    }

    // Measured shafts can end short or clipped. The observed points must still form a contiguous line
    // between the apex and that shaft.
    private static bool HasObservedShaftToContact(List<Point> points, LineSegment measured, Point contact,
        double width)
    {
        // The measured segment's endpoint nearer the contact is where the gap to fill begins.
        Point near = Distance(measured.A, contact) < Distance(measured.B, contact) ? measured.A : measured.B;
        double length = Distance(near, contact);
        // An endpoint already within one pixel of the contact leaves no gap to check.
        if (length < 1)
        {
            return true;
        }
        double directionX = (contact.x - near.x) / length;
        double directionY = (contact.y - near.y) / length;
        // The contact must lie on the measured line, within max(1, half the width), or no filling
        // can count.
        if (DistancePointToLine(contact, measured.A, measured.B) > Math.Max(1, width * .5))
        {
            return false;
        }

        // One bin per pixel step, including both ends, so a gap of 10 gives 11 bins.
        bool[] occupied = new bool[(int)Math.Ceiling(length) + 1];
        foreach (Point point in points)
        {
            double offsetX = point.x - near.x;
            double offsetY = point.y - near.y;
            double along = offsetX * directionX + offsetY * directionY;
            double oblique = Math.Abs(-offsetX * directionY + offsetY * directionX);
            if (along >= 0 && along <= length && oblique <= width * .75 + 1)
            {
                // Points within the band, in the 0–length range along the gap, mark their rounded
                // step as occupied.
                occupied[(int)Math.Round(along)] = true;
            }
        }
        int occupiedCount = 0;
        int longestGap = 0;
        int currentGap = 0;
        foreach (bool line in occupied)
        {
            if (line)
            {
                occupiedCount++;
                currentGap = 0;
            }
            else
            {
                currentGap++;
                longestGap = Math.Max(longestGap, currentGap);
            }
        }
        // Requires at least 80% of bins filled and no empty run longer than max(2, width). With 11
        // bins, 9 must be filled.
        return occupiedCount >= occupied.Length * .8 && longestGap <= Math.Max(2, width);
    }

    /// <summary>
    /// Returns straight shaft runs, each backed by at least three paired cross-sections. Boundaries
    /// supply the edges and section intervals, while bodyContours are used only when checking
    /// boundary pairing.
    /// </summary>
    private List<PhysicalVArm> FindMeasuredExitShafts(List<Point> points, List<Point[]> boundaries)
    {
        ImpactProcessingScope.Check("shaft-measurement");
        // For a two-sided shaft, the thinned centerline is not necessarily the real outside end:
        // a curved apex can erode the first centerline point deeper than the outside contour. Measure
        // the source, revealable body and difference-mask contour boundaries independently and use the
        // line between those boundaries as the exit. Never infer shaft width as half of a single contour
        // mass: the two edges of a curved flat can measure exactly that much on each side of one centerline.
        List<Point[]> bodyContours = new List<Point[]>();
        // bodyContours always combines the source contours with the difference-mask outlines,
        // whatever contour set was passed as boundaries.
        foreach (MatOfPoint contour in SourceContours)
        {
            bodyContours.Add(contour.toArray());
        }
        bodyContours.AddRange(DifferenceBodyOutlines.Values);

        var edges = new List<LineSegment>();
        foreach (Point[] outline in boundaries)
        {
            using var outlinePoints = new MatOfPoint2f(outline);
            using var outlineApprox = new MatOfPoint2f();
            // Each outline is simplified with a 1-pixel tolerance and treated as closed. The
            // modulo adds the last-to-first edge, and edges shorter than 3 pixels are dropped.
            Imgproc.approxPolyDP(outlinePoints, outlineApprox, 1, true);
            Point[] vertices = outlineApprox.toArray();
            for (int vertex = 0; vertex < vertices.Length; vertex++)
            {
                Point first = vertices[vertex];
                Point second = vertices[(vertex + 1) % vertices.Length];
                if (Distance(first, second) >= 3)
                {
                    edges.Add(new LineSegment(first, second));
                }
            }
        }

        edges = SelectUniqueCannyBoundaryLines(edges, 1);

        var candidates = new List<ExitBranch>();

        // The orientation rectangle becomes the first seed, if its width is at least .75 and its
        // axis is at least three widths long.
        if (TryGetOrientationRectangle(points, out LineSegment orientationAxis, out _,
            out double orientationWidth) &&
            orientationWidth >= .75 && Distance(orientationAxis.A, orientationAxis.B) >= orientationWidth * 3)
        {
            candidates.Add(new ExitBranch { MeasuredAxis = orientationAxis, Width = orientationWidth });
        }

        for (int firstEdge = 0; firstEdge < edges.Count; firstEdge++)
        {
            for (int secondEdge = firstEdge + 1; secondEdge < edges.Count; secondEdge++)
            {
                // Every 64 inner iterations the processing scope is checked again during this
                // quadratic loop.
                if ((secondEdge & 63) == 0) ImpactProcessingScope.Check("shaft-edge-pairs");
                // Only edges within 10° of each other that overlap by at least 40% can be the two
                // sides of one shaft.
                if (GetUndirectedLineAngleDegrees(edges[firstEdge], edges[secondEdge]) > 10 ||
                    GetLineOverlapRatio(edges[firstEdge], edges[secondEdge]) < .4)
                {
                    continue;
                }
                LineSegment aligned = AlignLineDirection(edges[firstEdge], edges[secondEdge]);
                if (!TryBuildOverlappingCenterLine(edges[firstEdge], aligned, out LineSegment measuredAxis))
                {
                    continue;
                }

                // Width is the full distance between the two edges, measured from the first edge's
                // midpoint to the second edge's line.
                double width = DistancePointToLine(GetLineMidpoint(edges[firstEdge]), aligned.A, aligned.B);
                // For width 2 the axis must be at least max(3, 4) = 4 long.
                if (width < .75 || Distance(measuredAxis.A, measuredAxis.B) < Math.Max(3, width * 2))
                {
                    continue;
                }
                candidates.Add(new ExitBranch { MeasuredAxis = measuredAxis, Width = width });
            }
        }

        // Add oblique contour-band seeds. The canonical PCA arm can miss the actual separate V tip when its
        // outside edge overlaps the other tip. Close the boundary segments at each accepted cross-section.
        int observedSectionSeeds = 0;
        // Each edge's midpoint is sectioned across the body. The returned x and y are used as
        // start and end offsets along the edge normal (-boundaryY, boundaryX).
        foreach (var boundary in edges)
        {
            ImpactProcessingScope.Check("shaft-section-seeds");
            double boundaryLength = Distance(boundary.A, boundary.B);
            double boundaryX = (boundary.B.x - boundary.A.x) / boundaryLength;
            double boundaryY = (boundary.B.y - boundary.A.y) / boundaryLength;
            foreach (Point section in GetBodyIntervals(boundaries, boundary.A, boundaryX, boundaryY, boundaryLength * .5))
            {
                double width = section.y - section.x;
                // An interval is kept only when one of its ends lies within 1.5 of the edge
                // itself, so the edge bounds it.
                if (width < .75 || boundaryLength < Math.Max(3, width * 2) ||
                    Math.Min(Math.Abs(section.x), Math.Abs(section.y)) > 1.5)
                {
                    continue;
                }
                // The seed is the edge shifted to the interval's center along the normal. Interval
                // (0.2, 4.2) gives width 4, and the edge moves by 2.2.
                double centerS = (section.x + section.y) * .5;
                LineSegment seed = new LineSegment(
                    new Point(boundary.A.x - boundaryY * centerS, boundary.A.y + boundaryX * centerS),
                    new Point(boundary.B.x - boundaryY * centerS, boundary.B.y + boundaryX * centerS));
                // Seeds matching an existing candidate are skipped: within 4°, both endpoints
                // within .5 of its ray, and width within .5.
                if (candidates.Exists(existing => GetUndirectedLineAngleDegrees(seed, existing.MeasuredAxis) <= 4 &&
                        DistanceToExitRay(seed.A, existing.MeasuredAxis.A, existing.MeasuredAxis.B) <= .5 &&
                        DistanceToExitRay(seed.B, existing.MeasuredAxis.A, existing.MeasuredAxis.B) <= .5 &&
                        Math.Abs(width - existing.Width) <= .5))
                {
                    continue;
                }
                candidates.Add(new ExitBranch { MeasuredAxis = seed, Width = width });
                observedSectionSeeds++;
            }
        }

        var shafts = new List<PhysicalVArm>();
        double longestRejectedSeed = 0;
        int rejectedPairing = 0;
        int rejectedSection = 0;
        int rejectedWidth = 0;
        int rejectedCurvedEdges = 0;
        foreach (ExitBranch candidate in candidates)
        {
            ImpactProcessingScope.Check("shaft-seed-evaluation");
            LineSegment measuredAxis = candidate.MeasuredAxis;
            double width = candidate.Width;

            // Grow the centerline to the exterior end before measuring the shaft cross-sections.
            measuredAxis = ExtendExitMeasurementSeed(measuredAxis, width, points);
            double length = Distance(measuredAxis.A, measuredAxis.B);
            bool duplicateConfirmedShaft = false;
            foreach (PhysicalVArm existing in shafts)
            {
                // A grown seed duplicates an accepted shaft when it is within 4°, has both
                // endpoints within .35 width of the shaft's ray, and has a width within max(1, .35
                // × width).
                if (GetUndirectedLineAngleDegrees(measuredAxis, existing.CenterLine) <= 4 &&
                    DistanceToExitRay(measuredAxis.A, existing.CenterLine.A, existing.CenterLine.B) <= existing.Width * .35 &&
                    DistanceToExitRay(measuredAxis.B, existing.CenterLine.A, existing.CenterLine.B) <= existing.Width * .35 &&
                    Math.Abs(width - existing.Width) <= Math.Max(1, existing.Width * .35))
                {
                    duplicateConfirmedShaft = true;
                    break;
                }
            }
            if (duplicateConfirmedShaft)
            {
                continue;
            }
            ExitBranch exitBranch = new ExitBranch
            {
                Length = length,
                Width = width,
                Dx = (measuredAxis.B.x - measuredAxis.A.x) / length,
                Dy = (measuredAxis.B.y - measuredAxis.A.y) / length
            };
            List<Point> nearbyPoints = new List<Point>();
            foreach (Point point in points)
            {
                // Only points within 1.5 widths plus 1 of the axis ray take part in boundary
                // pairing.
                if (DistanceToExitRay(point, measuredAxis.A, measuredAxis.B) <= width * 1.5 + 1)
                {
                    nearbyPoints.Add(point);
                }
            }

            List<Point> rejectedPoints = CollectOrientationDebug ? new List<Point>() : null;
            if (!HasPairedShaftBoundaries(nearbyPoints, boundaries, bodyContours, measuredAxis.A, exitBranch,
                out List<LineSegment> branch, rejectedPoints, ref rejectedPairing))
            {
                rejectedSection++;
                // In debug mode, the rejected points of the longest failing seed are kept for
                // display.
                if (CollectOrientationDebug && length > longestRejectedSeed)
                {
                    longestRejectedSeed = length;
                    rejectedEdgeMeasurements.Clear();
                    rejectedEdgeMeasurements.AddRange(rejectedPoints);
                }
                continue;
            }

            var widths = new List<double>();
            foreach (LineSegment section in branch)
            {
                widths.Add(Distance(section.A, section.B));
            }
            widths.Sort();
            // Index Count / 2 takes the upper median; with 4 widths it is the third smallest.
            double median = widths[widths.Count / 2];
            List<List<LineSegment>> shaftRuns = SplitMeasuredShaftRuns(branch, median);
            if (shaftRuns.Count == 0)
            {
                rejectedWidth++;
                continue;
            }

            // A split can yield several runs. Each is fitted and stored separately, all with the
            // branch-wide median width.
            foreach (List<LineSegment> shaftRun in shaftRuns)
            {
                branch = shaftRun;
                var centers = new List<Point>();
                var sides = new List<Point>();
                var otherSides = new List<Point>();
                foreach (LineSegment section in branch)
                {
                    centers.Add(GetLineMidpoint(section));
                    sides.Add(section.A);
                    otherSides.Add(section.B);
                }
                // The center line comes from section midpoints, and the two edge lines come from
                // the A and B endpoints of the sections.
                PhysicalVArm measured = new PhysicalVArm(FitMeasuredLine(centers), FitMeasuredLine(sides),
                    FitMeasuredLine(otherSides), median);
                measured.Measurements = branch;

                // A separate body or another shaft can pair with this one as a short fake piece. Its
                // measurement midpoints are isolated from the shaft's centerline. Reject these without
                // requiring them to be thin.
                branch.RemoveAll(section =>
                    DistancePointToLine(GetLineMidpoint(section), measured.CenterLine.A, measured.CenterLine.B) >
                    Math.Max(1, median * .4));
                if (branch.Count < 3)
                {
                    rejectedSection++;
                    continue;
                }

                centers.Clear();
                sides.Clear();
                otherSides.Clear();
                foreach (LineSegment section in branch)
                {
                    centers.Add(GetLineMidpoint(section));
                    sides.Add(section.A);
                    otherSides.Add(section.B);
                }
                measured = new PhysicalVArm(FitMeasuredLine(centers), FitMeasuredLine(sides),
                    FitMeasuredLine(otherSides), median);
                measured.Measurements = branch;
                if (!KeepStraightMeasuredShaftEdges(ref measured))
                {
                    rejectedCurvedEdges++;
                    continue;
                }

                // Contour segmentation may split one physical shaft into adjacent pieces. Merge
                // only when measured cross-sections form one contiguous run; co-planar opposite boundaries
                // are evidence, and collinear but distant shafts stay separate.
                for (int existing = shafts.Count - 1; existing >= 0; existing--)
                {
                    if (TryMergeMeasuredExitShafts(shafts[existing], measured, out PhysicalVArm merged) &&
                        KeepStraightMeasuredShaftEdges(ref merged))
                    {
                        measured = merged;
                        shafts.RemoveAt(existing);
                    }
                }
                shafts.Add(measured);
            }
        }

        // Keep every independently paired run, but reject shorter tracks that lie entirely on a longer one.
        // The longest measured pairing of each covered edge group wins.
        shafts.Sort((a, b) => Distance(b.CenterLine.A, b.CenterLine.B).CompareTo(Distance(a.CenterLine.A, a.CenterLine.B)));
        // After sorting longest first, shorter shafts are removed from the end. A shaft goes when
        // it is within 4° of a longer one, has a similar width, and all its section midpoints lie
        // within max(.75, half width) of that longer ray.
        for (int candidateIndex = shafts.Count - 1; candidateIndex >= 0; candidateIndex--)
        {
            PhysicalVArm candidate = shafts[candidateIndex];
            for (int longerIndex = 0; longerIndex < candidateIndex; longerIndex++)
            {
                PhysicalVArm longer = shafts[longerIndex];
                if (GetUndirectedLineAngleDegrees(candidate.CenterLine, longer.CenterLine) <= 4 &&
                    Math.Abs(candidate.Width - longer.Width) <= Math.Max(1, longer.Width * .35) &&
                    candidate.Measurements.TrueForAll(section => DistanceToExitRay(GetLineMidpoint(section),
                        longer.CenterLine.A, longer.CenterLine.B) <= Math.Max(.75, longer.Width * .5)))
                {
                    shafts.RemoveAt(candidateIndex);
                    break;
                }
            }
        }

        if (CollectOrientationDebug)
        {
            // Rejected debug points that lie within .75 width plus 1 of any surviving shaft are
            // dropped.
            rejectedEdgeMeasurements.RemoveAll(removedPoint =>
            {
                return shafts.Exists(shaft => DistanceToExitRay(removedPoint, shaft.CenterLine.A, shaft.CenterLine.B) <=
                    shaft.Width * .75 + 1);
            });
        }
        ShaftMeasurementDecision = $"seeds={candidates.Count} observedSectionSeeds={observedSectionSeeds} tracks={shafts.Count} nonOpposingPairs={rejectedPairing} insufficientSections={rejectedSection} inconsistentWidths={rejectedWidth} curvedBoundaryPairs={rejectedCurvedEdges}";
        return shafts;
    }

    /// <summary>
    /// A section is a miss when its length differs from the width by more than max(1, .35 × width).
    /// One miss is skipped. The second consecutive miss closes the current run, which is kept only
    /// with three or more sections. For width 4, lengths 4, 4.2, 6, 4.1, 3.9 form a single run of
    /// four.
    /// </summary>
    private static List<List<LineSegment>> SplitMeasuredShaftRuns(List<LineSegment> sections, double width)
    {
        List<List<LineSegment>> runs = new List<List<LineSegment>>();
        List<LineSegment> current = new List<LineSegment>();
        int missing = 0;
        foreach (LineSegment section in sections)
        {
            if (Math.Abs(Distance(section.A, section.B) - width) > Math.Max(1, width * .35))
            {
                // Further consecutive misses go past 2 without matching again, so a long gap
                // starts only one new list.
                if (++missing == 2)
                {
                    if (current.Count >= 3)
                    {
                        runs.Add(current);
                    }
                    current = new List<LineSegment>();
                }
                continue;
            }
            missing = 0;
            current.Add(section);
        }

        if (current.Count >= 3)
        {
            runs.Add(current);
        }
        return runs;
    }

    private static bool KeepStraightMeasuredShaftEdges(ref PhysicalVArm shaft)
    {
        // On lightly rounded shafts the approximately co-planar opposite sections form a curved run
        // around a tapered wrist even though every individual section has the right width. The centerline
        // alone cannot reveal that. Keep only the section measurements whose boundary points lie on the
        // fitted edges; the surviving physical edges likewise must not diverge along their common run.
        double tolerance = Math.Max(1, shaft.Width * .2);
        List<LineSegment> straight = new List<LineSegment>();
        List<Point> centers = new List<Point>();
        List<Point> firstEdges = new List<Point>();
        List<Point> secondEdges = new List<Point>();
        foreach (var section in shaft.Measurements)
        {
            if (DistancePointToLine(section.A, shaft.FirstEdge.A, shaft.FirstEdge.B) > tolerance ||
                DistancePointToLine(section.B, shaft.SecondEdge.A, shaft.SecondEdge.B) > tolerance)
            {
                continue;
            }
            straight.Add(section);
            centers.Add(GetLineMidpoint(section));
            firstEdges.Add(section.A);
            secondEdges.Add(section.B);
        }
        if (straight.Count < 3)
        {
            return false;
        }

        // The lines are refitted only when some section was dropped; otherwise the original shaft
        // is reused.
        PhysicalVArm filtered = straight.Count == shaft.Measurements.Count ? shaft :
            new PhysicalVArm(FitMeasuredLine(centers), FitMeasuredLine(firstEdges),
                FitMeasuredLine(secondEdges), shaft.Width) { Measurements = straight };
        // The straightened run must keep a center line of at least max(3, 3 × width), and its two
        // edges must stay within 10° of each other. The ref argument changes only on success.
        if (Distance(filtered.CenterLine.A, filtered.CenterLine.B) < Math.Max(3, shaft.Width * 3) ||
            GetUndirectedLineAngleDegrees(filtered.FirstEdge, filtered.SecondEdge) > 10)
        {
            return false;
        }
        shaft = filtered;
        return true;
    }

    /// <summary>
    /// Extends the seed along its own direction to cover every point inside a band around its line.
    /// The start is never moved forward and the end never pulled back, because minimum starts at 0
    /// and maximum at the seed length.
    /// </summary>
    private static LineSegment ExtendExitMeasurementSeed(LineSegment seed, double width, List<Point> points)
    {
        double length = Distance(seed.A, seed.B);
        double directionX = (seed.B.x - seed.A.x) / length;
        double directionY = (seed.B.y - seed.A.y) / length;
        double minimum = 0;
        double maximum = length;
        // The band half-width is half the width plus max(1, .35 × width); width 4 gives 2 + 1.4 =
        // 3.4.
        double oblique = width * .5 + Math.Max(1, width * .35);
        foreach (Point point in points)
        {
            double x = point.x - seed.A.x;
            double y = point.y - seed.A.y;
            if (Math.Abs(-x * directionY + y * directionX) > oblique)
            {
                continue;
            }
            double along = x * directionX + y * directionY;
            minimum = Math.Min(minimum, along);
            maximum = Math.Max(maximum, along);
        }
        return new LineSegment(new Point(seed.A.x + minimum * directionX, seed.A.y + minimum * directionY),
            new Point(seed.A.x + maximum * directionX, seed.A.y + maximum * directionY));
    }
}
