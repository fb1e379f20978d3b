/*
 * Geometry and pixel-grid helpers that locate and test V-shaped strokes in edge and difference
 * images. The Mat-based methods walk rays and sample segments in an edge Mat to extend arm
 * endpoints, and check whether an arm is backed by edge or difference pixels; others intersect two
 * arms to place an apex. The mask-based methods work on flat arrays where pixel (x, y) sits at
 * index y * width + x within a region, and ToGlobalPoint adds originX/originY to give image
 * coordinates. BridgeSmallSupportedCannyGaps writes into the active array it receives, so later
 * component, endpoint and path searches on that array see the bridges. TryFindLongestEndpointPath
 * yields the pixel-index path that TryFindOpenVVertex scans for a vertex.
 */
using System;
using System.Collections.Generic;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;

public partial class ArrowCandidate {
    /// <summary>
    /// Walks outward along the ray from innerPoint through endpoint, one unit per step. At each
    /// step it snaps to the nonzero edge pixel nearest the predicted point within a 5x5 window.
    /// Predictions stay on the straight ray from the original endpoint, not from the last snapped
    /// pixel, so a snap can sit at most two pixels off the ray.
    /// </summary>
    private static Point ExtendCannyEndpoint(Mat edges, Point endpoint, Point innerPoint, double maximumExtension) {
        double directionX = endpoint.x - innerPoint.x;
        double directionY = endpoint.y - innerPoint.y;
        double directionLength = Math.Sqrt(directionX * directionX + directionY * directionY);
        // Coincident points give no direction, so the endpoint is returned unextended.
        if (directionLength < 0.001) return endpoint;
        directionX /= directionLength;
        directionY /= directionLength;
        Point current = endpoint;
        // For example, 3.2 gives 4 steps; zero or negative values still allow one step.
        int maximumSteps = Math.Max(1, (int)Math.Ceiling(maximumExtension));
        for (int step = 1; step <= maximumSteps; step++) {
            double predictedX = endpoint.x + directionX * step;
            double predictedY = endpoint.y + directionY * step;
            Point bestPoint = current;
            double bestDistance = double.MaxValue;
            for (int deltaY = -2; deltaY <= 2; deltaY++) {
                for (int deltaX = -2; deltaX <= 2; deltaX++) {
                    int x = (int)Math.Round(predictedX) + deltaX;
                    int y = (int)Math.Round(predictedY) + deltaY;
                    // Only the first channel is read, and any value above zero counts as an edge
                    // pixel.
                    if (x < 0 || x >= edges.cols() || y < 0 || y >= edges.rows() || edges.get(y, x)[0] <= 0.0) continue;
                    double candidateDistance = Math.Sqrt((x - predictedX) * (x - predictedX) + (y - predictedY) * (y - predictedY));
                    if (candidateDistance < bestDistance) {
                        bestDistance = candidateDistance;
                        bestPoint = new Point(x, y);
                    }
                }
            }
            // When no edge pixel is found, bestPoint stays equal to current and the distance is 0.
            // A snap back onto the same pixel also gives a distance below 0.5. Either case ends
            // the walk.
            if (Distance(bestPoint, current) < 0.5) break;
            current = bestPoint;
        }
        return current;
    }
    /// <summary>
    /// Tries all four end pairings in the order A-A, A-B, B-A, B-B and keeps the closest; ties keep
    /// the earlier pairing. For example, first (0,0)-(10,0) and second (12,1)-(20,8) give firstJoin
    /// (10,0), firstFar (0,0), secondJoin (12,1), secondFar (20,8), distance √5 ≈ 2.24.
    /// </summary>
    private static void FindClosestArmEndpoints(
        LineSegment first,
        LineSegment second,
        out Point firstJoin,
        out Point firstFar,
        out Point secondJoin,
        out Point secondFar,
        out double distance) {
        firstJoin = first.A;
        firstFar = first.B;
        secondJoin = second.A;
        secondFar = second.B;
        distance = double.MaxValue;
        Point[] firstPoints = { first.A, first.B };
        Point[] secondPoints = { second.A, second.B };
        for (int firstIndex = 0; firstIndex < firstPoints.Length; firstIndex++) {
            for (int secondIndex = 0; secondIndex < secondPoints.Length; secondIndex++) {
                double candidateDistance = Distance(firstPoints[firstIndex], secondPoints[secondIndex]);
                if (candidateDistance >= distance) continue;
                distance = candidateDistance;
                firstJoin = firstPoints[firstIndex];
                firstFar = firstPoints[1 - firstIndex];
                secondJoin = secondPoints[secondIndex];
                secondFar = secondPoints[1 - secondIndex];
            }
        }
    }
    /// <summary>
    /// The end nearer the apex becomes join. On equal distances, A is used.
    /// </summary>
    private static void OrientArmEndpointsAtApex(LineSegment arm, Point apex, out Point join, out Point far) {
        if (Distance(apex, arm.A) <= Distance(apex, arm.B)) {
            join = arm.A;
            far = arm.B;
            return;
        }
        join = arm.B;
        far = arm.A;
    }
    /// <summary>
    /// Intersects the lines firstJoin + t·(firstFar − firstJoin) and secondJoin + u·(secondFar −
    /// secondJoin). Here t and u are fractions of each arm's length: 0 at the join end and 1 at the
    /// far end.
    /// </summary>
    private static bool TryIntersectNearArmEndpoints(
        Point firstJoin,
        Point firstFar,
        Point secondJoin,
        Point secondFar,
        double maximumJoinDistance,
        out Point apex) {
        // This midpoint of the two join ends remains in apex whenever the method returns false.
        apex = new Point((firstJoin.x + secondJoin.x) * 0.5, (firstJoin.y + secondJoin.y) * 0.5);
        double firstX = firstFar.x - firstJoin.x;
        double firstY = firstFar.y - firstJoin.y;
        double secondX = secondFar.x - secondJoin.x;
        double secondY = secondFar.y - secondJoin.y;
        double denominator = firstX * secondY - firstY * secondX;
        // Parallel or near-parallel arms have no usable intersection.
        if (Math.Abs(denominator) < 0.001) return false;
        double deltaX = secondJoin.x - firstJoin.x;
        double deltaY = secondJoin.y - firstJoin.y;
        // These are Cramer's-rule solutions using 2D cross products. For example, joins (2,0) and
        // (0,2) with fars (10,0) and (0,10) give denominator 64 and t = u = −0.25, so the
        // intersection is (0,0), two units from each join.
        double firstParameter = (deltaX * secondY - deltaY * secondX) / denominator;
        double secondParameter = (deltaX * firstY - deltaY * firstX) / denominator;
        Point intersection = new Point(firstJoin.x + firstParameter * firstX, firstJoin.y + firstParameter * firstY);
        // The intersection may lie at most 55% of an arm's length beyond its join end, or 75% of
        // the way toward its far end. It must also be within maximumJoinDistance of both joins.
        if (Distance(intersection, firstJoin) > maximumJoinDistance ||
            Distance(intersection, secondJoin) > maximumJoinDistance ||
            firstParameter < -0.55 || secondParameter < -0.55 || firstParameter > 0.75 || secondParameter > 0.75) {
            return false;
        }
        apex = intersection;
        return true;
    }
    /// <summary>
    /// Unlike TryIntersectNearArmEndpoints, this intersects the infinite lines with no range or
    /// distance limits. Parallel arms return false with apex at (0,0).
    /// </summary>
    private static bool TryIntersectArmExtensions(
        Point firstStart,
        Point firstEnd,
        Point secondStart,
        Point secondEnd,
        out Point apex) {
        apex = new Point();
        double firstX = firstEnd.x - firstStart.x;
        double firstY = firstEnd.y - firstStart.y;
        double secondX = secondEnd.x - secondStart.x;
        double secondY = secondEnd.y - secondStart.y;
        double denominator = firstX * secondY - firstY * secondX;
        if (Math.Abs(denominator) < 0.001) return false;
        double deltaX = secondStart.x - firstStart.x;
        double deltaY = secondStart.y - firstStart.y;
        double firstParameter = (deltaX * secondY - deltaY * secondX) / denominator;
        apex = new Point(firstStart.x + firstParameter * firstX, firstStart.y + firstParameter * firstY);
        return true;
    }
    /// <summary>
    /// Returns the perpendicular distance to the infinite line, computed as |cross product| / line
    /// length. A degenerate line falls back to plain point distance.
    /// </summary>
    private static double DistancePointToLine(Point point, Point lineStart, Point lineEnd) {
        double directionX = lineEnd.x - lineStart.x;
        double directionY = lineEnd.y - lineStart.y;
        double directionLength = Math.Sqrt(directionX * directionX + directionY * directionY);
        if (directionLength < 0.001) return Distance(point, lineStart);
        return Math.Abs(directionY * point.x - directionX * point.y + lineEnd.x * lineStart.y - lineEnd.y * lineStart.x) / directionLength;
    }
    /// <summary>
    /// Samples steps + 1 evenly spaced points from first to second, both ends included, where steps
    /// is the rounded-up length. A sample counts when any pixel in its 3x3 neighbourhood is
    /// nonzero. At least 72% of samples must count; for length 10 that is 8 of 11.
    /// </summary>
    private static bool HasContinuousCannySupport(Mat edges, Point first, Point second) {
        if (edges == null || edges.empty()) return false;
        double deltaX = second.x - first.x;
        double deltaY = second.y - first.y;
        int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(deltaX * deltaX + deltaY * deltaY)));
        int supported = 0;
        for (int step = 0; step <= steps; step++) {
            int x = (int)Math.Round(first.x + deltaX * step / steps);
            int y = (int)Math.Round(first.y + deltaY * step / steps);
            bool foundEdge = false;
            // The !foundEdge test, together with the inner break, leaves both neighbourhood loops
            // at the first hit.
            for (int deltaY2 = -1; deltaY2 <= 1 && !foundEdge; deltaY2++) {
                for (int deltaX2 = -1; deltaX2 <= 1; deltaX2++) {
                    // Clamping means samples outside the image read the nearest border pixel
                    // instead of failing.
                    int sampleX = Math.Max(0, Math.Min(edges.cols() - 1, x + deltaX2));
                    int sampleY = Math.Max(0, Math.Min(edges.rows() - 1, y + deltaY2));
                    if (edges.get(sampleY, sampleX)[0] > 0.0) {
                        foundEdge = true;
                        break;
                    }
                }
            }
            if (foundEdge) supported++;
        }
        return supported >= Math.Ceiling((steps + 1) * 0.72);
    }
    /// <summary>
    /// Uses the same sampling as HasContinuousCannySupport but reads only the single clamped pixel.
    /// A sample counts when its value is at least 4.
    /// </summary>
    private static bool HasRawDifferenceSupport(Mat rawDifference, Point first, Point second) {
        if (rawDifference == null || rawDifference.empty()) return false;
        double deltaX = second.x - first.x;
        double deltaY = second.y - first.y;
        int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(deltaX * deltaX + deltaY * deltaY)));
        int supported = 0;
        for (int step = 0; step <= steps; step++) {
            int x = Math.Max(0, Math.Min(rawDifference.cols() - 1, (int)Math.Round(first.x + deltaX * step / steps)));
            int y = Math.Max(0, Math.Min(rawDifference.rows() - 1, (int)Math.Round(first.y + deltaY * step / steps)));
            if (rawDifference.get(y, x)[0] >= 4.0) supported++;
        }
        // A minimum of 2 stops very short segments from passing on one sample. Length 2 gives 3
        // samples, so 2 are needed.
        return supported >= Math.Max(2, (int)Math.Ceiling((steps + 1) * 0.65));
    }
    /// <summary>
    /// Returns true when both edge segments of the arm reach past the apex, on the side away from
    /// far, by at least max(2.5·scale, 1.5·Width). For scale 1 and Width 4 that is 6. Failing that,
    /// only arms flagged FromClosedContour get the band test on the contour Mat.
    /// </summary>
    private static bool PhysicalArmContinuesThroughApex(
        PhysicalVArm arm,
        Point apex,
        Point far,
        Mat acceptedCannyContour,
        double scale) {
        double directionX = far.x - apex.x;
        double directionY = far.y - apex.y;
        double directionLength = Math.Sqrt(directionX * directionX + directionY * directionY);
        if (directionLength < 0.001) return false;
        directionX /= directionLength;
        directionY /= directionLength;
        double firstExtent = GetFarthestEdgeExtentBehindApex(arm.FirstEdge, apex, directionX, directionY);
        double secondExtent = GetFarthestEdgeExtentBehindApex(arm.SecondEdge, apex, directionX, directionY);
        double minimumExtent = Math.Max(2.5 * scale, arm.Width * 1.5);
        if (firstExtent >= minimumExtent && secondExtent >= minimumExtent) return true;
        return (
            arm.FromClosedContour &&
            ClosedContourArmContinuesThroughApex(arm, apex, far, acceptedCannyContour, scale)
        );
    }
    /// <summary>
    /// Steps backward from the apex, away from far, one unit per sample, starting at max(2.5·scale,
    /// 0.75·Width). At each sample it probes two points offset ±Width/2 along the normal, i.e. both
    /// sides of a band as wide as the arm. A sample is supported only when both sides have an edge
    /// pixel nearby.
    /// </summary>
    private static bool ClosedContourArmContinuesThroughApex(
        PhysicalVArm arm,
        Point apex,
        Point far,
        Mat edges,
        double scale) {
        double directionX = far.x - apex.x;
        double directionY = far.y - apex.y;
        double directionLength = Math.Sqrt(directionX * directionX + directionY * directionY);
        if (directionLength < 0.001) return false;
        directionX /= directionLength;
        directionY /= directionLength;
        double normalX = -directionY;
        double normalY = directionX;
        double firstDistance = Math.Max(2.5 * scale, arm.Width * 0.75);
        double halfBandwidth = arm.Width * 0.5;
        // Scale 1 gives 6 samples and scale 2 gives 12.
        int sampleCount = Math.Max(5, (int)Math.Ceiling(6.0 * scale));
        int bothSidesSupported = 0;
        int consecutive = 0;
        int longestConsecutive = 0;
        for (int step = 0; step < sampleCount; step++) {
            double distance = firstDistance + step;
            double centerX = apex.x - directionX * distance;
            double centerY = apex.y - directionY * distance;
            Point firstPoint = new Point(centerX + normalX * halfBandwidth, centerY + normalY * halfBandwidth);
            Point secondPoint = new Point(centerX - normalX * halfBandwidth, centerY - normalY * halfBandwidth);
            bool supported = HasCannyNear(edges, firstPoint, scale) && HasCannyNear(edges, secondPoint, scale);
            if (supported) {
                bothSidesSupported++;
                consecutive++;
                longestConsecutive = Math.Max(longestConsecutive, consecutive);
            }
            else consecutive = 0;
        }
        // Requires both enough supported samples and an unbroken run. For scale 1 that is at least
        // 4 of 6 plus a run of 3; for scale 2, 7 of 12 plus a run of 6.
        return bothSidesSupported >= Math.Ceiling(sampleCount * 0.55) &&
            longestConsecutive >= Math.Max(3, (int)Math.Ceiling(3.0 * scale));
    }
    /// <summary>
    /// Searches a square of radius max(1, ceil(scale)) around the rounded point, so scale 2 checks
    /// 5x5. Pixels outside the image count as no edge.
    /// </summary>
    private static bool HasCannyNear(Mat edges, Point point, double scale) {
        int radius = Math.Max(1, (int)Math.Ceiling(scale));
        int centerX = (int)Math.Round(point.x);
        int centerY = (int)Math.Round(point.y);
        for (int deltaY = -radius; deltaY <= radius; deltaY++) {
            for (int deltaX = -radius; deltaX <= radius; deltaX++) {
                int x = centerX + deltaX;
                int y = centerY + deltaY;
                if (x >= 0 && x < edges.cols() && y >= 0 && y < edges.rows() && edges.get(y, x)[0] > 0.0) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Projects both segment ends onto the unit direction from the apex. Negative values lie behind
    /// the apex. Returns the larger behind-distance, or 0 if both ends are ahead; for example,
    /// projections 3 and −5 give 5.
    /// </summary>
    private static double GetFarthestEdgeExtentBehindApex(LineSegment edge, Point apex, double directionX, double directionY) {
        double firstParameter = (edge.A.x - apex.x) * directionX + (edge.A.y - apex.y) * directionY;
        double secondParameter = (edge.B.x - apex.x) * directionX + (edge.B.y - apex.y) * directionY;
        return Math.Max(0.0, -Math.Min(firstParameter, secondParameter));
    }
    /// <summary>
    /// True when at least one far end has a y more than max(3·scale, 3% of diagonal) greater than
    /// the apex y. For diagonal 200 and scale 1 the offset is 6.
    /// </summary>
    private static bool AreVArmDirectionsEligible(Point apex, Point firstFar, Point secondFar, double diagonal, double scale) {
        double minimumVerticalOffset = Math.Max(3.0 * scale, diagonal * 0.03);
        bool firstUpward = firstFar.y > apex.y + minimumVerticalOffset;
        bool secondUpward = secondFar.y > apex.y + minimumVerticalOffset;
        return firstUpward || secondUpward;
    }
    private static bool[] ReadBinaryMask(Mat mask) {
        // Any nonzero byte becomes true.
        byte[] values = ReadByteMask(mask);
        bool[] result = new bool[values.Length];
        for (int index = 0; index < values.Length; index++) result[index] = values[index] > 0;
        return result;
    }
    /// <summary>
    /// The array holds rows·cols bytes copied from (0,0), so flat index y·cols + x matches the
    /// indexing used by the grid helpers.
    /// </summary>
    private static byte[] ReadByteMask(Mat mask) {
        byte[] values = new byte[mask.rows() * mask.cols()];
        mask.get(0, 0, values);
        return values;
    }
    private static int CountActivePixels(bool[] active) {
        int result = 0;
        foreach (bool isActive in active) if (isActive) result++;
        return result;
    }
    /// <summary>
    /// Builds a 256-bin histogram and takes the median level, then returns median + 2 clamped to
    /// [4, 24]. For example, 60 zeros out of 100 values gives median 0, so the result is clamped up
    /// to 4. An empty or null input returns MaxValue, which no byte can reach.
    /// </summary>
    private static double CalculateRawSupportThreshold(byte[] rawDifference) {
        if (rawDifference == null || rawDifference.Length == 0) return double.MaxValue;
        int[] histogram = new int[256];
        foreach (byte value in rawDifference) histogram[value]++;
        int cumulative = 0;
        int medianLevel;
        // The loop stops at 254, so if the break is never hit, medianLevel ends at 255.
        for (medianLevel = 0; medianLevel < 255; medianLevel++) {
            cumulative += histogram[medianLevel];
            if (cumulative > rawDifference.Length / 2) break;
        }
        return Math.Min(24.0, Math.Max(4.0, medianLevel + 2.0));
    }
    /// <summary>
    /// Joins pairs of open endpoints whose gap lies in (1.5, 3.1] pixels. Adjacent pixels (1, √2)
    /// are excluded; gaps of 2, √5, 2√2 and 3 are allowed, while √10 is not. The rasterized line
    /// must add exactly 1 or 2 missing pixels, and its interior must have raw-difference support.
    /// Each endpoint takes part in at most one bridge. Bridge pixels are set in active directly.
    /// </summary>
    private static List<LineSegment> BridgeSmallSupportedCannyGaps(
        bool[] active,
        byte[] rawDifference,
        double rawSupportThreshold,
        int width,
        int height,
        int originX,
        int originY,
        bool is4KCamera) {
        List<LineSegment> bridges = new List<LineSegment>();
        if (rawDifference == null || rawDifference.Length != active.Length) return bridges;
        // Endpoints are collected once before any bridging, so pixels added by a bridge do not
        // change which pixels are treated as endpoints in this pass.
        List<int> allEndpoints = GetEndpoints(active, width, height);
        HashSet<int> remainingEndpoints = new HashSet<int>(allEndpoints);
        foreach (int endpoint in allEndpoints) {
            if (!remainingEndpoints.Contains(endpoint)) continue;
            int bestEndpoint = -1;
            int bestBridgeEnd = -1;
            double bestDistance = double.MaxValue;
            int endpointX = endpoint % width;
            int endpointY = endpoint / width;
            for (int deltaY = -3; deltaY <= 3; deltaY++) {
                // The 7x7 window covers every gap up to 3.1. Among valid candidates the nearest
                // wins, and on equal distance the first in scan order is kept.
                for (int deltaX = -3; deltaX <= 3; deltaX++) {
                    int candidateX = endpointX + deltaX;
                    int candidateY = endpointY + deltaY;
                    if (candidateX < 0 || candidateY < 0 || candidateX >= width || candidateY >= height) continue;
                    int candidate = candidateY * width + candidateX;
                    if (candidate == endpoint || !remainingEndpoints.Contains(candidate)) continue;
                    double gapDistance = Distance(ToPoint(endpoint, width), ToPoint(candidate, width));
                    if (gapDistance <= 1.5 || gapDistance > 3.1 || gapDistance >= bestDistance) continue;
                    // For example, endpoints (5,5) and (8,5) rasterize to four pixels. If (6,5)
                    // and (7,5) are inactive, two are missing, which is accepted.
                    List<int> bridgePixels = RasterizeLine(endpoint, candidate, width);
                    int missingPixels = 0;
                    foreach (int bridgePixel in bridgePixels)
                        if (!active[bridgePixel]) missingPixels++;
                    if (missingPixels < 1 || missingPixels > 2) continue;
                    if (!HasRawSupportAlongBridge(rawDifference, bridgePixels, width, height, rawSupportThreshold)) continue;
                    bestEndpoint = endpoint;
                    bestBridgeEnd = candidate;
                    bestDistance = gapDistance;
                }
            }
            if (bestEndpoint < 0) continue;
            foreach (int bridgePixel in RasterizeLine(bestEndpoint, bestBridgeEnd, width)) active[bridgePixel] = true;
            // Removing both ends keeps either of them from being paired again when the outer loop
            // reaches it.
            remainingEndpoints.Remove(bestEndpoint);
            remainingEndpoints.Remove(bestBridgeEnd);
            bridges.Add(new LineSegment(
                ToGlobalPoint(bestEndpoint, width, originX, originY),
                ToGlobalPoint(bestBridgeEnd, width, originX, originY)));
        }
        return bridges;
    }
    /// <summary>
    /// Finds an inner neighbour for each endpoint and requires each endpoint's stroke not to point
    /// toward the other endpoint. An endpoint with no active neighbour makes the test fail.
    /// </summary>
    private static bool EndpointsFaceGap(bool[] active, int first, int second, int width, int height) {
        int firstInner = GetEndpointInnerNeighbor(active, first, width, height);
        int secondInner = GetEndpointInnerNeighbor(active, second, width, height);
        if (firstInner < 0 || secondInner < 0) return false;
        return EndpointFacesAwayFromGap(first, firstInner, second, width)&&EndpointFacesAwayFromGap(second, secondInner, first, width);
    }
    /// <summary>
    /// Compares the direction from endpoint to inner with the direction from endpoint to
    /// otherEndpoint. A cosine of at most 0.6 means an angle of at least about 53 degrees between
    /// them.
    /// </summary>
    private static bool EndpointFacesAwayFromGap(
        int endpoint,
        int inner,
        int otherEndpoint,
        int width) {
        Point endpointPoint = ToPoint(endpoint, width);
        Point innerPoint = ToPoint(inner, width);
        Point otherPoint = ToPoint(otherEndpoint, width);
        double internalX = innerPoint.x - endpointPoint.x;
        double internalY = innerPoint.y - endpointPoint.y;
        double gapX = otherPoint.x - endpointPoint.x;
        double gapY = otherPoint.y - endpointPoint.y;
        double internalLength = Math.Sqrt(internalX * internalX + internalY * internalY);
        double gapLength = Math.Sqrt(gapX * gapX + gapY * gapY);
        if (internalLength < 0.001 || gapLength < 0.001) return false;
        double cosine = (internalX * gapX + internalY * gapY) / (internalLength * gapLength);
        return cosine <= 0.6;
    }
    /// <summary>
    /// Returns the first active 8-neighbour in row-major order, starting top-left, or −1. For a
    /// true endpoint this is its single neighbour.
    /// </summary>
    private static int GetEndpointInnerNeighbor(bool[] active, int node, int width, int height) {
        int x = node % width;
        int y = node / width;
        for (int deltaY = -1; deltaY <= 1; deltaY++) {
            for (int deltaX = -1; deltaX <= 1; deltaX++) {
                if (deltaX == 0 && deltaY == 0) continue;
                int nextX = x + deltaX;
                int nextY = y + deltaY;
                if (nextX < 0 || nextX >= width || nextY < 0 || nextY >= height) continue;
                int neighbor = nextY * width + nextX;
                if (active[neighbor]) return neighbor;
            }
        }
        return -1;
    }
    private static bool HasRawSupportAlongBridge(
        byte[] rawDifference,
        List<int> bridgePixels,
        int width,
        int height,
        double rawSupportThreshold) {
        // The first and last bridge pixels are the endpoints themselves and are not checked. A
        // bridge with no interior pixel therefore fails.
        if (bridgePixels == null || bridgePixels.Count < 3) return false;
        for (int bridgeIndex = 1; bridgeIndex < bridgePixels.Count - 1; bridgeIndex++)
            if (!HasRawSupportNear(rawDifference, bridgePixels[bridgeIndex], width, height, rawSupportThreshold)) return false;
        return true;
    }
    /// <summary>
    /// The 3x3 window includes the centre pixel itself.
    /// </summary>
    private static bool HasRawSupportNear(byte[] rawDifference, int node, int width, int height, double threshold) {
        int x = node % width;
        int y = node / width;
        for (int deltaY = -1; deltaY <= 1; deltaY++) {
            for (int deltaX = -1; deltaX <= 1; deltaX++) {
                int nextX = x + deltaX;
                int nextY = y + deltaY;
                if (nextX >= 0 && nextX < width && nextY >= 0 && nextY < height && rawDifference[nextY * width + nextX] >= threshold) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Breadth-first flood fill with 8-connectivity, seeded from the lowest unvisited active index.
    /// Every active pixel ends up in exactly one component, listed in visit order.
    /// </summary>
    private static List<List<int>> GetActiveComponents(bool[] active, int width, int height) {
        List<List<int>> result = new List<List<int>>();
        bool[] visited = new bool[active.Length];
        for (int start = 0; start < active.Length; start++) {
            if (!active[start] || visited[start]) continue;
            List<int> component = new List<int>();
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(start);
            visited[start] = true;
            while (queue.Count > 0) {
                int current = queue.Dequeue();
                component.Add(current);
                int x = current % width;
                int y = current / width;
                for (int deltaY = -1; deltaY <= 1; deltaY++) {
                    for (int deltaX = -1; deltaX <= 1; deltaX++) {
                        if (deltaX == 0 && deltaY == 0) continue;
                        int nextX = x + deltaX;
                        int nextY = y + deltaY;
                        if (nextX < 0 || nextX >= width || nextY < 0 || nextY >= height) continue;
                        int next = nextY * width + nextX;
                        if (!active[next] || visited[next]) continue;
                        visited[next] = true;
                        queue.Enqueue(next);
                    }
                }
            }
            result.Add(component);
        }
        return result;
    }
    /// <summary>
    /// A pixel with at most one active neighbour counts as an endpoint, so isolated pixels are
    /// included.
    /// </summary>
    private static List<int> GetEndpoints(bool[] active, int width, int height) {
        List<int> endpoints = new List<int>();
        for (int node = 0; node < active.Length; node++) if (active[node] && CountActiveNeighbors(active, node, width, height) <= 1) endpoints.Add(node);
        return endpoints;
    }
    /// <summary>
    /// Neighbours are counted in the whole active mask, not just within the component list.
    /// </summary>
    private static List<int> GetComponentEndpoints(List<int> component, bool[] active, int width, int height) {
        List<int> endpoints = new List<int>();
        foreach (int node in component) if (CountActiveNeighbors(active, node, width, height) <= 1) endpoints.Add(node);
        return endpoints;
    }
    private static int CountActiveNeighbors(bool[] active, int node, int width, int height) {
        int count = 0;
        int x = node % width, y = node / width;
        for (int deltaY = -1; deltaY <= 1; deltaY++) for (int deltaX = -1; deltaX <= 1; deltaX++) {
            if (deltaX == 0 && deltaY == 0) continue;
            int nextX = x + deltaX, nextY = y + deltaY;
            if (nextX >= 0 && nextX < width && nextY >= 0 && nextY < height && active[nextY * width + nextX]) count++;
        }
        return count;
    }
    /// <summary>
    /// Uses a double breadth-first sweep: from the first endpoint it finds the farthest endpoint by
    /// hop count, then the endpoint farthest from that one. It then takes the shortest hop path
    /// between those two. This yields the longest path when the component has no loops. Hops count
    /// diagonal moves as 1, while the returned length is Euclidean.
    /// </summary>
    private static bool TryFindLongestEndpointPath(List<int> component, bool[] active, int width, int height, out List<int> longestPath, out double longestPathLength) {
        longestPath = null;
        longestPathLength = 0.0;
        List<int> endpoints = GetComponentEndpoints(component, active, width, height);
        // A closed loop with no endpoints, or a single endpoint, gives no path.
        if (endpoints.Count < 2) return false;
        int firstFarthest = FindFarthestReachableEndpoint(active, width, height, endpoints[0], endpoints);
        int secondFarthest = FindFarthestReachableEndpoint(active, width, height, firstFarthest, endpoints);
        List<int> path = FindShortestPath(active, width, height, firstFarthest, secondFarthest);
        if (path == null || path.Count < 3) return false;
        longestPath = path;
        longestPathLength = GetPathLength(path, width);
        return true;
    }
    private static int FindFarthestReachableEndpoint(bool[] active, int width, int height, int start, List<int> endpoints) {
        // −1 marks pixels not yet reached. The search spreads through the whole mask but can only
        // reach the start's own component.
        int[] distances = new int[active.Length]; for (int node = 0; node < distances.Length; node++) distances[node] = -1;
        Queue<int> queue = new Queue<int>(); queue.Enqueue(start); distances[start] = 0;
        while (queue.Count > 0) {
            int current = queue.Dequeue(); int x = current % width; int y = current / width;
            for (int deltaY = -1; deltaY <= 1; deltaY++) for (int deltaX = -1; deltaX <= 1; deltaX++) {
                if (deltaX == 0 && deltaY == 0) continue; int nextX = x + deltaX; int nextY = y + deltaY;
                if (nextX < 0 || nextX >= width || nextY < 0 || nextY >= height) continue; int next = nextY * width + nextX;
                if (!active[next] || distances[next] >= 0) continue; distances[next] = distances[current] + 1; queue.Enqueue(next);
            }
        }
        int farthest = start; int farthestDistance = -1;
        // Unreachable endpoints keep −1 and never win. On equal distance the earlier endpoint in
        // the list is kept.
        foreach (int endpoint in endpoints) if (distances[endpoint] > farthestDistance) { farthest = endpoint; farthestDistance = distances[endpoint]; }
        return farthest;
    }
    private static List<int> FindShortestPath(bool[] active, int width, int height, int start, int end) {
        int[] parents = new int[active.Length]; for (int node = 0; node < parents.Length; node++) parents[node] = -1;
        // Setting the start's parent to itself marks it visited and gives the backtrack loop its
        // stop value.
        Queue<int> queue = new Queue<int>(); queue.Enqueue(start); parents[start] = start;
        while (queue.Count > 0) {
            int current = queue.Dequeue(); if (current == end) break;
            int x = current % width; int y = current / width;
            for (int deltaY = -1; deltaY <= 1; deltaY++) for (int deltaX = -1; deltaX <= 1; deltaX++) {
                if (deltaX == 0 && deltaY == 0) continue; int nextX = x + deltaX; int nextY = y + deltaY;
                if (nextX < 0 || nextX >= width || nextY < 0 || nextY >= height) continue; int next = nextY * width + nextX;
                if (!active[next] || parents[next] >= 0) continue; parents[next] = current; queue.Enqueue(next);
            }
        }
        // An unreachable end gives null. If start equals end, the result is just [start].
        if (parents[end] < 0) return null;
        List<int> result = new List<int>(); int pathNode = end;
        while (pathNode != start) { result.Add(pathNode); pathNode = parents[pathNode]; }
        result.Add(start); result.Reverse(); return result;
    }
    /// <summary>
    /// Tests each interior path pixel as an apex and keeps the best-scoring one. Arm lengths,
    /// lookahead, vertical offset and minimum endpoint separation all double when is4KCamera is
    /// set.
    /// </summary>
    private static bool TryFindOpenVVertex(
        List<int> fullPath,
        int width,
        int originX,
        int originY,
        bool is4KCamera,
        out Point apex,
        out List<Point> firstBranch,
        out List<Point> secondBranch,
        out bool directionRejected,
        out double score) {
        apex = new Point();
        firstBranch = new List<Point>();
        secondBranch = new List<Point>();
        directionRejected = false;
        score = double.MinValue;
        if (fullPath == null || fullPath.Count < 3) return false;
        // distances[i] is the Euclidean arc length from the path start to pixel i; a diagonal step
        // adds √2.
        double[] distances = new double[fullPath.Count];
        for (int index = 1; index < fullPath.Count; index++)
            distances[index] = distances[index - 1] + Distance(ToPoint(fullPath[index - 1], width), ToPoint(fullPath[index], width));
        double totalDistance = distances[distances.Length - 1];
        double coordinateScale = is4KCamera ? 2.0 : 1.0;
        double minimumArmDistance = 6.0 * coordinateScale;
        double curvatureLookahead = 4.0 * coordinateScale;
        double minimumVerticalOffset = 3.0 * coordinateScale;
        Point firstEndpointGlobal = ToGlobalPoint(fullPath[0], width, originX, originY);
        Point secondEndpointGlobal = ToGlobalPoint(fullPath[fullPath.Count - 1], width, originX, originY);
        for (int index = 1; index < fullPath.Count - 1; index++) {
            double firstArmDistance = distances[index];
            double secondArmDistance = totalDistance - firstArmDistance;
            if (firstArmDistance < minimumArmDistance || secondArmDistance < minimumArmDistance) continue;
            Point candidateGlobal = ToGlobalPoint(fullPath[index], width, originX, originY);
            // Each path end is classed as upward (smaller y) or downward (larger y) only when it
            // lies more than minimumVerticalOffset from the candidate's y. Otherwise it is
            // neither.
            bool firstBranchUpward = firstEndpointGlobal.y < candidateGlobal.y - minimumVerticalOffset;
            bool firstBranchDownward = firstEndpointGlobal.y > candidateGlobal.y + minimumVerticalOffset;
            bool secondBranchUpward = secondEndpointGlobal.y < candidateGlobal.y - minimumVerticalOffset;
            bool secondBranchDownward = secondEndpointGlobal.y > candidateGlobal.y + minimumVerticalOffset;
            bool hasOppositeBranches = (firstBranchUpward && secondBranchDownward) || (firstBranchDownward && secondBranchUpward);
            bool hasDownwardBranches = firstBranchDownward && secondBranchDownward;
            // Both ends upward, or either end inside the offset band, rejects the candidate.
            // directionRejected stays true even if a later candidate succeeds.
            if (!hasOppositeBranches && !hasDownwardBranches) {
                directionRejected = true;
                continue;
            }
            Point localPredecessor = GetGlobalPathPointAtDistance(fullPath, index, -1, curvatureLookahead, width, originX, originY);
            Point localSuccessor = GetGlobalPathPointAtDistance(fullPath, index, 1, curvatureLookahead, width, originX, originY);
            // The turn angle is measured between points about curvatureLookahead along the path on
            // each side. Since GetAcuteAngleDegrees folds angles to 0–90, the 6–80 range accepts
            // rays 6–80 or 100–174 degrees apart and rejects nearly straight runs.
            double localTurnAngle = GetAcuteAngleDegrees(candidateGlobal, localPredecessor, localSuccessor);
            if (localTurnAngle < 6.0 || localTurnAngle > 80.0) continue;
            double endpointAngle = GetAcuteAngleDegrees(candidateGlobal, firstEndpointGlobal, secondEndpointGlobal);
            if (endpointAngle < 6.0 || endpointAngle > 80.0) continue;
            if (Distance(firstEndpointGlobal, secondEndpointGlobal) < 8.0 * coordinateScale) continue;
            // The local turn angle dominates the score. For example, turn 40, endpoint angle 35
            // and shorter arm 20 give 400 + 35 + 1 = 436.
            double candidateScore = localTurnAngle * 10.0 + endpointAngle + Math.Min(firstArmDistance, secondArmDistance) * 0.05;
            if (candidateScore <= score) continue;
            score = candidateScore;
            apex = candidateGlobal;
            firstBranch = BuildGlobalPathBranch(fullPath, index, -1, width, originX, originY);
            secondBranch = BuildGlobalPathBranch(fullPath, index, 1, width, originX, originY);
        }
        // Each branch starts at the apex and runs to one path end, so both have more than one
        // point only after a candidate has been accepted.
        return firstBranch.Count > 1 && secondBranch.Count > 1;
    }
    /// <summary>
    /// Walks from startIndex in the step direction until the accumulated Euclidean length reaches
    /// requestedDistance. For example, diagonal steps of √2 reach 4 at the third pixel. If the path
    /// ends first, the last pixel reached is returned.
    /// </summary>
    private static Point GetGlobalPathPointAtDistance(
        List<int> path,
        int startIndex,
        int step,
        double requestedDistance,
        int width,
        int originX,
        int originY) {
        double accumulated = 0.0;
        int previous = path[startIndex];
        for (int index = startIndex + step; index >= 0 && index < path.Count; index += step) {
            int current = path[index];
            accumulated += Distance(ToPoint(previous, width), ToPoint(current, width));
            if (accumulated >= requestedDistance)
                return ToGlobalPoint(current, width, originX, originY);
            previous = current;
        }
        return ToGlobalPoint(previous, width, originX, originY);
    }
    private static List<Point> BuildGlobalPathBranch(
        List<int> fullPath,
        int apexIndex,
        int step,
        int width,
        int originX,
        int originY) {
        List<Point> branch = new List<Point>();
        // The apex is included as the first point of each branch.
        for (int index = apexIndex; index >= 0 && index < fullPath.Count; index += step)
            branch.Add(ToGlobalPoint(fullPath[index], width, originX, originY));
        return branch;
    }
    /// <summary>
    /// The absolute cosine folds the angle between the two rays into 0–90 degrees, so 150 degrees
    /// reads as 30. A zero-length ray returns 0, which falls below the 6-degree floor in
    /// TryFindOpenVVertex.
    /// </summary>
    private static double GetAcuteAngleDegrees(Point apex, Point first, Point second) {
        double firstX = first.x - apex.x, firstY = first.y - apex.y;
        double secondX = second.x - apex.x, secondY = second.y - apex.y;
        double firstLength = Math.Sqrt(firstX * firstX + firstY * firstY);
        double secondLength = Math.Sqrt(secondX * secondX + secondY * secondY);
        if (firstLength < 0.001 || secondLength < 0.001) return 0.0;
        double cosine = Math.Abs((firstX * secondX + firstY * secondY) / (firstLength * secondLength));
        // Clamping guards Acos against rounding slightly past 1.
        cosine = Math.Max(0.0, Math.Min(1.0, cosine));
        return Math.Acos(cosine) * 180.0 / Math.PI;
    }
    /// <summary>
    /// An integer Bresenham line with both ends included and 8-connected steps. For example, (5,5)
    /// to (8,6) gives (5,5), (6,5), (7,6), (8,6).
    /// </summary>
    private static List<int> RasterizeLine(int first, int second, int width) {
        List<int> result = new List<int>(); Point a = ToPoint(first, width); Point b = ToPoint(second, width);
        int x0 = (int)a.x, y0 = (int)a.y, x1 = (int)b.x, y1 = (int)b.y;
        int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0), stepX = x0 < x1 ? 1 : -1, stepY = y0 < y1 ? 1 : -1, error = dx - dy;
        while (true) {
            result.Add(y0 * width + x0); if (x0 == x1 && y0 == y1) break; int doubled = error * 2;
            if (doubled > -dy) { error -= dy; x0 += stepX; }
            if (doubled < dx) { error += dx; y0 += stepY; }
        }
        return result;
    }
    /// <summary>
    /// Sums Euclidean step lengths; null or single-pixel paths give 0.
    /// </summary>
    private static double GetPathLength(List<int> path, int width) {
        if (path == null || path.Count < 2) return 0.0;
        double length = 0.0;
        for (int index = 1; index < path.Count; index++) length += Distance(ToPoint(path[index - 1], width), ToPoint(path[index], width));
        return length;
    }
    private static double GetPathLength(List<Point> path) {
        if (path == null || path.Count < 2) return 0.0;
        double length = 0.0;
        for (int index = 1; index < path.Count; index++) length += Distance(path[index - 1], path[index]);
        return length;
    }
    /// <summary>
    /// Decodes a row-major index into region-local (x, y).
    /// </summary>
    private static Point ToPoint(int node, int width) { return new Point(node % width, node / width); }
    /// <summary>
    /// Adds the region origin to turn a local index into image coordinates.
    /// </summary>
    private static Point ToGlobalPoint(int node, int width, int originX, int originY) {
        Point local = ToPoint(node, width);
        return new Point(local.x + originX, local.y + originY);
    }
    private static double Distance(Point first, Point second) {
        double dx = first.x - second.x; double dy = first.y - second.y; return Math.Sqrt(dx * dx + dy * dy);
    }
}
