/*
 * Finds arrow-like objects in a Canny edge image by grouping edges around thresholded regions of
 * an absolute-difference image, then scores, merges, filters and ranks them to select one new hit.
 * EnsureDifferenceBodies builds the shared impactDifferenceBodies list once per reset and gives
 * each qualifying body an oriented protection rectangle, first through PrepareImpactProtection and
 * then through ExtendImpactProtection. ClearDifferenceBodies releases those bodies and clears the
 * ready flag. AnalyzeCannyObjects first builds one candidate for each protected body and erases
 * that candidate's edge pixels. It then turns the remaining closed edges into candidates and
 * passes them to AssignDifferenceOwnership, which links them to bodies by list index. Evidence
 * ranks from GetNewObjectEvidenceRank then drive discarding, joining and the final sort.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.Events;
using OpenCVForUnity.UnityUtils;
using UnityEngine.UI;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.UnityUtils.Helper;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.Features2dModule;
using Size = OpenCVForUnity.CoreModule.Size;
using TMPro;
using DG.Tweening;
using Button = UnityEngine.UI.Button;
using Debug = UnityEngine.Debug;
using Rect = OpenCVForUnity.CoreModule.Rect;
using Point = OpenCVForUnity.CoreModule.Point;
using Random = UnityEngine.Random;


public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Returns all candidates, discarded ones included, along with the count of live ones and the
    /// top-ranked live one as the selection. touchesOld reports whether that selection has a
    /// nonzero old-contact class, and it stays false when nothing is selected. minimumArea is
    /// applied twice: once to the measured edge pixels of each protected body, and again to each
    /// candidate's area after joining.
    /// </summary>
    private ArrowDetectionPassResult AnalyzeCannyObjects(
        Mat inputEdges,
        Mat difference,
        int minimumArea,
        out bool touchesOld)
    {
        ImpactProcessingScope.Check("canny-object-analysis");
        var contours = new ArrowDetectionPassResult();
        touchesOld = false;
        // Body indices stored on candidates below refer to positions in impactDifferenceBodies, so
        // the list must be built and sorted before any candidate records one.
        EnsureDifferenceBodies(difference);
        // Works on a clone so the caller's edge image stays unchanged when the projection area is
        // masked out.
        using (var cleanEdges = inputEdges.clone())
        {
            ApplyProjectionAreaMask(cleanEdges, 0);
            var fullImageRoi = new Rect(0, 0, difference.cols(), difference.rows());
            var edgeContours = FindWorldContours(cleanEdges, fullImageRoi, false);
            // cannyObjects is the pool of edge pixels not yet claimed. Each accepted protected
            // proposal erases its pixels here, so the whole-image pass further down does not build
            // them again.
            using (var cannyObjects = cleanEdges.clone()) {
            // Bodies arrive in descending evidence-score order, so when two protection rectangles
            // cover the same Canny pixels, the stronger body claims them first.
            foreach (var body in impactDifferenceBodies) {
                if (body.ProtectionRectangle == null) {
                    continue;
                }
                using (var protectionMat = new MatOfPoint(body.ProtectionRectangle)) {
                    using (var bodyMat = new MatOfPoint2f(body.Contour.toArray())) {
                var components = new List<MatOfPoint>();
                var protection = body.ProtectionRectangle;
                // Corner 0 to 1 runs along the rectangle's length and corner 0 to 3 runs across
                // it, matching the corner order built in PrepareImpactProtection and
                // ExtendImpactProtection.
                var protectionAxisX = new Point(protection[1].x - protection[0].x, protection[1].y - protection[0].y);
                var protectionAxisY = new Point(protection[3].x - protection[0].x, protection[3].y - protection[0].y);
                var protectionAxisXLengthSqr = protectionAxisX.x * protectionAxisX.x + protectionAxisX.y * protectionAxisX.y;
                var protectionAxisYLengthSqr = protectionAxisY.x * protectionAxisY.x + protectionAxisY.y * protectionAxisY.y;
                // The projections below are dot products with the unscaled axes, so a distance of
                // d pixels appears as d times the axis length, and 3 times the length is a 3-pixel
                // margin. Example: an axis of length 10 gives lengthSqr 100 and tolerance 30, so
                // alongAxis in [-30, 130] means -3 to 13 pixels along the side.
                var protectionToleranceX = 3 * Math.Sqrt(protectionAxisXLengthSqr);
                var protectionToleranceY = 3 * Math.Sqrt(protectionAxisYLengthSqr);
                // Seeding with the four corners makes the bounding box cover the whole rectangle
                // even when no edge contour qualifies.
                var componentPoints = new List<Point>(protection);
                foreach (var edge in edgeContours) {
                    var edgePoints = edge.toArray();
                    var insideSamples = 0;
                    var sampledPoints = 0;
                    // Samples with a stride of length / 32, at least 1. A 100-point contour gets
                    // stride 3 and 34 samples, and a contour shorter than 32 points is sampled at
                    // every point.
                    for (var point = 0; point < edgePoints.Length; point += Math.Max(1, edgePoints.Length / 32)) {
                        var relativeX = edgePoints[point].x - protection[0].x;
                        var relativeY = edgePoints[point].y - protection[0].y;
                        var alongAxis = relativeX * protectionAxisX.x + relativeY * protectionAxisX.y;
                        var acrossAxis = relativeX * protectionAxisY.x + relativeY * protectionAxisY.y;
                        // alongAxis / lengthSqr is the fraction of the way along the side, so a
                        // value from 0 to lengthSqr means inside the rectangle on that axis.
                        var insideRectangle = alongAxis >= 0
                            && alongAxis <= protectionAxisXLengthSqr
                            && acrossAxis >= 0
                            && acrossAxis <= protectionAxisYLengthSqr;
                        var nearRectangle = alongAxis >= -protectionToleranceX
                            && alongAxis <= protectionAxisXLengthSqr + protectionToleranceX
                            && acrossAxis >= -protectionToleranceY
                            && acrossAxis <= protectionAxisYLengthSqr + protectionToleranceY;
                        // A point just outside the rectangle still counts when it lies within 3
                        // pixels of the body's outline, inside or outside it.
                        if (insideRectangle || (nearRectangle
                            && Math.Abs(Imgproc.pointPolygonTest(bodyMat, edgePoints[point], true)) <= 3))
                        {
                            insideSamples++;
                        }
                        sampledPoints++;
                    }
                    // An edge joins the body only when strictly more than half of its samples
                    // count. Exactly half is rejected.
                    if (insideSamples * 2 <= sampledPoints) {
                        continue;
                    }
                    components.Add(edge);
                    componentPoints.AddRange(edgePoints);
                }
                using (var measuredPoints = new MatOfPoint(componentPoints.ToArray())) {
                    var measuredBounds = PadImageRect(
                        Imgproc.boundingRect(measuredPoints),
                        1,
                        difference.cols(),
                        difference.rows());
                    // measuredMap is the filled protection rectangle plus the one-pixel outlines
                    // of the joined edges, limited to the shooting area. measuredArea is the
                    // number of unclaimed Canny pixels that fall inside it.
                    using (var measuredMap = Mat.zeros(measuredBounds.size(), CvType.CV_8UC1)) {
                    // localCanny is a view into cannyObjects, so the setTo further down erases
                    // pixels in the shared pool.
                    using (var localCanny = cannyObjects.submat(measuredBounds)) {
                    using (var measuredCanny = new Mat()) {
                        DrawWorldContours(measuredMap, new List<MatOfPoint> { protectionMat }, measuredBounds, -1);
                        DrawWorldContours(measuredMap, components, measuredBounds, 1);
                        using (var areaRoi = GetShootingAreaRoiMask(difference.size(), measuredBounds)) {
                            Core.bitwise_and(measuredMap, areaRoi, measuredMap);
                        }
                        Core.bitwise_and(localCanny, measuredMap, measuredCanny);
                        var measuredArea = Core.countNonZero(measuredCanny);
                        // Leaving here, or at any later continue for this body, skips the erase
                        // step, so these pixels stay available to the whole-image pass.
                        if (measuredArea < minimumArea) {
                            continue;
                        }
                        using (var closedMask = GetShootingAreaRoiMask(difference.size(), measuredBounds))
                        using (var differenceCrop = difference.submat(measuredBounds))
                        using (var impactRaw = BuildClosedCannySurface(measuredCanny, closedMask, differenceCrop)) {
                        var impactContours = FindWorldContours(impactRaw, measuredBounds, true);
                        if (impactContours.Count == 0) {
                            continue;
                        }

                        // The proposal keeps the protection rectangle and the body's threshold. A
                        // non-null ProtectionRectangle is also what makes the later ownership pass
                        // leave it alone.
                        var proposal = new ArrowCandidate(
                            impactContours, FindWorldContours(measuredCanny, measuredBounds, false), measuredArea) {
                            DifferenceEvidence = difference,
                            ProtectionRectangle = protection,
                            MinimumShaftContrast = body.ProtectionThreshold
                        };
                        // On rejection the body's rectangle is cleared, so no later step treats
                        // the body as protected. The proposal's hull and contours are released
                        // because the proposal is not added to the results.
                        if (IsBroadDifferenceAroundCandidate(body, proposal)) {
                            Debug.Log(string.Format(
                                "Arrow protection frame rejected before edge assignment: frameBounds={0} measuredBounds={1}; broad in both axes; complete primary contours retained for object evaluation",
                                body.Bounds,
                                proposal.BoundingRect));
                            body.ProtectionRectangle = null;
                            proposal.Hull.release();
                            foreach (var contour in proposal.SourceContours) {
                                contour.release();
                            }
                            foreach (var contour in proposal.ObservedContours) {
                                contour.release();
                            }
                            continue;
                        }
                        // The index is stored rather than the object, so it matches the indices
                        // assigned in the ownership pass and the per-body counts built further
                        // down.
                        var bodyId = impactDifferenceBodies.IndexOf(body);
                        proposal.PreMaskBodyIds.Add(bodyId);
                        proposal.DifferenceBodyOutlines[bodyId] = body.Outline
                            ?? (body.Outline = body.Contour.toArray());
                        contours.Candidates.Add(proposal);
                        }
                        }
                        // Reached only for an accepted proposal. It erases that proposal's
                        // measured pixels from the pool inside measuredMap.
                        localCanny.setTo(new Scalar(0), measuredMap);
                    }
                    }
                }
                    }
                }
            }

            // Second pass: the Canny pixels that remain are closed into surfaces within the
            // recognition area. Each resulting contour becomes a candidate if it overlaps
            // remaining edges.
            using (var impactRaw = BuildClosedCannySurface(cannyObjects, GetRecognitionAreaMask(difference.size(), 0), difference)) {
                // The overlap test reads a masked clone, so the projection masking does not alter
                // cannyObjects.
                using (var cleanCannyObjects = cannyObjects.clone()) {
                ApplyProjectionAreaMask(impactRaw, 0);
                ApplyProjectionAreaMask(cleanCannyObjects, 0);
                var impactRoi = new Rect(0, 0, impactRaw.cols(), impactRaw.rows());
                var impactContours = FindWorldContours(impactRaw, impactRoi, true);
                foreach (var contourMat in impactContours) {
                    var contourBounds = Imgproc.boundingRect(contourMat);
                    using (var contourMask = Mat.zeros(contourBounds.size(), CvType.CV_8UC1))
                    using (var localCanny = cleanCannyObjects.submat(contourBounds))
                    using (var overlap = new Mat()) {
                        DrawWorldContours(contourMask, new List<MatOfPoint> { contourMat }, contourBounds, -1);
                        Core.bitwise_and(localCanny, contourMask, overlap);
                        var overlapArea = Core.countNonZero(overlap);
                        // A contour with no remaining edge pixels inside it is released and
                        // dropped. Contours that become candidates are kept alive by those
                        // candidates.
                        if (overlapArea == 0) {
                            contourMat.release();
                            continue;
                        }
                        var components = new List<MatOfPoint> { contourMat };
                        var candidate = new ArrowCandidate(
                            components, FindWorldContours(overlap, contourBounds, false), overlapArea);
                        contours.Candidates.Add(candidate);
                    }
                }
                }
            }
        }

        // The original edge contours served only for membership tests, so all of them are released
        // here.
        foreach (var edge in edgeContours) {
            edge.release();
        }
        DetectionPerformanceLog.Add("closed Canny objects before fragment evaluation");
        // Must run before the stripe checks and evidence ranking, so that unprotected candidates
        // receive body ids and the before, after and difference images.
        AssignDifferenceOwnership(contours.Candidates, difference);
        var recognitionMask = GetRecognitionAreaMask(difference.size(), 0);
        // Without a recognition mask the whole image is the region; otherwise the region is the
        // mask's bounding box.
        var imageRoi = recognitionMask == null
            ? new Rect(0, 0, difference.cols(), difference.rows())
            : GetMaskBoundingRect(recognitionMask, difference.cols(), difference.rows());
        // Stripe rejection takes two passes. The first discards and collects direct artifacts. The
        // second discards live candidates judged to be residue of those, so it sees the complete
        // rejected list.
        var rejectedImpactStripeFragments = new List<ArrowCandidate>();
        foreach (var candidate in contours.Candidates) {
            if (!IsImpactStripeArtifact(candidate, difference.size(), imageRoi)) {
                continue;
            }
            rejectedImpactStripeFragments.Add(candidate);
            candidate.Discard();
        }
        foreach (var candidate in contours.Candidates) {
            if (!candidate.IsCandidate
                || !IsResidualOfRejectedImpactStripe(candidate, rejectedImpactStripeFragments, difference)) {
                continue;
            }
            candidate.Discard();
        }
        // Counts how many live candidates claim each difference body.
        var preMaskBodyCounts = new Dictionary<int, int>();
        foreach (var candidate in contours.Candidates) {
            if (!candidate.IsCandidate) {
                continue;
            }
            foreach (var bodyId in candidate.PreMaskBodyIds) {
                int count;
                preMaskBodyCounts[bodyId] = preMaskBodyCounts.TryGetValue(bodyId, out count)
                    ? count + 1
                    : 1;
            }
        }
        // When more than one live candidate claims the same body, each of them is flagged as
        // needing its own local evidence, and its stored entry in impactObjectEvidence is removed.
        // Example: candidates claiming bodies {2} and {2,5} give body 2 a count of 2, so both are
        // flagged.
        foreach (var candidate in contours.Candidates) {
            if (!candidate.IsCandidate) {
                continue;
            }
            foreach (var bodyId in candidate.PreMaskBodyIds) {
                if (preMaskBodyCounts[bodyId] > 1) {
                    candidate.RequiresLocalNewEvidence = true;
                    impactObjectEvidence.Remove(candidate);
                    break;
                }
            }
        }
        // Rank 0 is what the later steps treat as new darkening. Any other rank ends in the
        // candidate being discarded.
        var evidenceRanks = new Dictionary<ArrowCandidate, int>();
        foreach (var candidate in contours.Candidates) {
            if (candidate.IsCandidate) {
                evidenceRanks[candidate] = GetNewObjectEvidenceRank(candidate);
            }
        }
        // Runs two association passes over all candidates. Only the second pass gives true as the
        // last argument of TryJoinCannyObjects.
        for (var associationPass = 0;
            associationPass < 2;
            associationPass++)
        {
        foreach (var candidate in contours.Candidates) {
             ImpactProcessingScope.Check("object-association");
            if (!candidate.IsCandidate) {
                continue;
            }
            var changed = true;
            // A successful join changes the candidate's shape and rank, so every other candidate
            // is tried again until a full scan joins nothing.
            while (changed) {
                changed = false;
                foreach (var other in contours.Candidates) {
                    ImpactProcessingScope.Check("object-pair-association");
                    if (ReferenceEquals(candidate, other) || !other.IsCandidate) {
                        continue;
                    }
                    if (TryJoinCannyObjects(
                        candidate, other, difference, contours.Candidates, evidenceRanks,
                        associationPass == 1)) {
                        // Rank is recomputed right after a join, so later join attempts in the
                        // same scan use the merged candidate's evidence.
                        evidenceRanks[candidate] = GetNewObjectEvidenceRank(candidate);
                        changed = true;
                    }
                }
            }
        }
        }
        // Holds each surviving candidate's old-contact class; the values 0, 1 and 2 are handled
        // below. It is filled before the discard by rank, so every candidate still live after this
        // loop has an entry.
        var oldContactRanks = new Dictionary<ArrowCandidate, int>();
        foreach (var candidate in contours.Candidates) {
            if (!candidate.IsCandidate) {
                continue;
            }
            // Candidates below the area floor after joining are discarded before any evidence is
            // measured.
            if (candidate.Area < minimumArea) {
                candidate.Discard();
                continue;
            }
            evidenceRanks[candidate] = GetNewObjectEvidenceRank(candidate);
            // A candidate with rank 0 that is judged unanchored old motion is demoted to rank 1,
            // which discards it in the next check.
            if (evidenceRanks[candidate] == 0 && IsUnanchoredOldMotion(candidate)) {
                evidenceRanks[candidate] = 1;
                Debug.Log(string.Format(
                    "Arrow new-hit anchor missing: measuredPixels={0:0}; difference-body evidence does not overlap a locally new measured object",
                    candidate.Area));
            }
            oldContactRanks[candidate] = GetOldArrowContactClass(candidate, minimumArea);
            // Any nonzero rank discards the candidate but leaves it in the list, which the log
            // notes is for debugging only.
            if (evidenceRanks[candidate] != 0) {
                candidate.Discard();
                var evidence = GetNewObjectEvidence(candidate);
                Debug.Log(string.Format(
                    "Arrow candidate not a new hit: measuredPixels={0:0}; newPixels={1} coherent={2:0.0} added={3:0.0} removed={4:0.0} score={5:0.0}; geometry retained for debug only",
                    candidate.Area,
                    evidence.NewPixels,
                    evidence.Coherent,
                    evidence.Added,
                    evidence.Removed,
                    evidence.Score));
                continue;
            }
            // A class-2 contact whose evidence rank is 0 is lowered to class 1, and the change is
            // logged.
            if (oldContactRanks[candidate] == 2 && evidenceRanks[candidate] == 0) {
                oldContactRanks[candidate] = 1;
                Debug.Log(string.Format(
                    "Arrow collision body retained despite wobble overlap: measuredPixels={0:0}; signed new darkening confirmed",
                    candidate.Area));
            }
            // Class 2 marks the candidate as already detected; otherwise its provisional
            // orientation is recalculated.
            if (oldContactRanks[candidate] == 2) {
                candidate.MarkAlreadyDetected();
            } else {
                candidate.RecalculateProvisionalOrientation();
            }
        }
        // Live candidates sort ahead of discarded ones. Pairs of live candidates are ordered by
        // CompareNewObjectPriority, and pairs of discarded ones compare equal.
        contours.Candidates.Sort((a, b) => a.IsCandidate == b.IsCandidate
            ? a.IsCandidate
                ? CompareNewObjectPriority(a, b, minimumArea)
                : 0
            : a.IsCandidate ? -1 : 1);
        // After sorting, the first live candidate becomes the selection, and the count covers all
        // live candidates.
        foreach (var candidate in contours.Candidates) {
            if (candidate.IsCandidate) {
                contours.ValidCandidateCount++;
                if (contours.SelectedCandidate == null) {
                    contours.SelectedCandidate = candidate;
                }
            }
        }
        if (contours.SelectedCandidate != null) {
            var selected = contours.SelectedCandidate;
            // oldContactRanks has an entry for the selection because every live candidate went
            // through the class lookup above.
            touchesOld = oldContactRanks[selected] != 0;
            var selectedEvidence = GetNewObjectEvidence(selected);
            // The evidence source reads fixed-difference-body only when the selection owns at
            // least one body and was not flagged for sharing one.
            Debug.Log(string.Format(
                "Arrow Canny object selected: candidates={0} measuredPixels={1:0} newDarkening={2} oldClass={3} newPixels={4} newSupport={5:0.0} backgroundOrMaskContact={6:P1} evidenceSource={7} differenceBodies={8} observedComponents={9}; completeness not assumed",
                contours.ValidCandidateCount,
                selected.Area, evidenceRanks[selected] == 0, oldContactRanks[selected],
                selectedEvidence.NewPixels, selectedEvidence.Score,
                selectedEvidence.OldFraction,
                selected.PreMaskBodyIds.Count > 0
                    && !selected.RequiresLocalNewEvidence
                    ? "fixed-difference-body" : "candidate-local",
                selected.PreMaskBodyIds.Count, selected.ObservedContours.Count));
        }
        DetectionPerformanceLog.Add("whole Canny object association and ranking");
        return contours;
        }
    }
    /// <summary>
    /// Gives every candidate the difference, background and ranking-frame images, then links
    /// unprotected candidates to difference bodies. It calls EnsureDifferenceBodies first, so body
    /// indices exist even when this method runs on its own.
    /// </summary>
    private void AssignDifferenceOwnership(
        List<ArrowCandidate> candidates,
        Mat difference)
    {
        EnsureDifferenceBodies(difference);
        foreach (var candidate in candidates) {
            candidate.DifferenceEvidence = difference;
            candidate.BeforeEvidence = backgroundImage;
            candidate.AfterEvidence = impactRankingFrame;
            AssignDifferenceOwnership(candidate);
        }
        DetectionPerformanceLog.Add("ABS-diff ownership before old-contact classification");
    }
    /// <summary>
    /// Releases each body's contour and evidence hull and empties the list. Clearing the ready flag
    /// makes the next EnsureDifferenceBodies call rebuild from a new difference image.
    /// </summary>
    private void ClearDifferenceBodies() {
        foreach (var body in impactDifferenceBodies) {
            body.EvidenceCandidate?.Hull?.release();
            body.Contour.release();
        }
        impactDifferenceBodies.Clear();
        impactDifferenceBodiesReady = false;
    }
    /// <summary>
    /// Builds the bodies only once until ClearDifferenceBodies runs. Later calls return at once,
    /// even when given a different difference image.
    /// </summary>
    private void EnsureDifferenceBodies(Mat difference)
    {
        if (impactDifferenceBodiesReady) {
            return;
        }
        // Because the flag is set before building, any call made while the list is being built
        // returns at once.
        impactDifferenceBodiesReady = true;
        using (var bodyMask = new Mat())
        {
            var recognitionMask = GetRecognitionAreaMask(difference.size(), 0);
            // With no recognition mask, a full 255 mask stands in so that the percentile covers
            // every pixel.
            using (var fullRecognitionMask = recognitionMask == null
                ? new Mat(difference.size(), CvType.CV_8UC1, new Scalar(255))
                : null)
            {
                var minimum = GetMaskedDifferencePercentile(
                    difference,
                    recognitionMask ?? fullRecognitionMask,
                    0.5);
                // The threshold sits 4 above the median difference of the recognition area but
                // never below 6. Example: a median of 3 gives 7, and a median of 1 gives 6.
                // THRESH_BINARY keeps only pixels strictly above the threshold.
                var threshold = Math.Max(6, minimum + 4);
                Imgproc.threshold(difference, bodyMask, threshold, 255, Imgproc.THRESH_BINARY);
            }
            ApplyProjectionAreaMask(bodyMask, 0);
            var imageRoi = new Rect(0, 0, difference.cols(), difference.rows());
            foreach (var contour in FindWorldContours(bodyMask, imageRoi, true)) {
                impactDifferenceBodies.Add(new ImpactDifferenceBody {
                    Contour = contour,
                    Bounds = Imgproc.boundingRect(contour)
                });
            }
        }
        // Every body is prepared before any is extended, because extension reads the evidence that
        // preparation stores for the other bodies.
        foreach (var body in impactDifferenceBodies) {
            PrepareImpactProtection(body, difference);
        }
        foreach (var body in impactDifferenceBodies) {
            ExtendImpactProtection(body);
        }
        // Sorts bodies by stored evidence score, highest first; bodies without evidence sort as
        // score 0. Indices taken from this list afterward depend on this order.
        impactDifferenceBodies.Sort((a, b) => {
            var first = a.EvidenceCandidate != null && impactObjectEvidence.TryGetValue(
                a.EvidenceCandidate, out var rankedA) ? rankedA.Score : 0d;
            var second = b.EvidenceCandidate != null && impactObjectEvidence.TryGetValue(
                b.EvidenceCandidate, out var rankedB) ? rankedB.Score : 0d;
            return second.CompareTo(first);
        });
        DetectionPerformanceLog.Add("oriented ABS-diff protection frames");
    }
    /// <summary>
    /// Measures new-object evidence for one difference body. Only when its rank is 0 does it build
    /// an oriented protection rectangle, with corners 0 to 1 along the longer side and 0 to 3
    /// across it. ProtectionThreshold is set to the seed threshold used, or 0 when no threshold was
    /// applied.
    /// </summary>
    private void PrepareImpactProtection(
        ImpactDifferenceBody body,
        Mat difference)
    {
        // Tiny bodies (area under 7) and bodies wider or taller than
        // ProjectileEdgePairMinimumParallelOverlap of the image get no evidence and no rectangle.
        if (Math.Abs(Imgproc.contourArea(body.Contour)) < 7
            || body.Bounds.width > difference.cols() * ProjectileEdgePairMinimumParallelOverlap
            || body.Bounds.height > difference.rows() * ProjectileEdgePairMinimumParallelOverlap)
        {
            return;
        }
        // The evidence is stored under the candidate, so ExtendImpactProtection and the body sort
        // can read its score.
        var evidenceContour = new ArrowCandidate(body.Contour, -1);
        body.EvidenceCandidate = evidenceContour;
        var evidence = MeasureNewObjectEvidence(evidenceContour);
        impactObjectEvidence[evidenceContour] = evidence;
        if (evidence.Rank != 0)
        {
            return;
        }
        // Works in the body's bounds padded by 2 pixels and clipped to the image.
        var localRect = PadImageRect(body.Bounds, 2, difference.cols(), difference.rows());
        using (var localDifference = difference.submat(localRect))
        using (var localMask = Mat.zeros(localRect.size(), CvType.CV_8UC1))
        using (var seed = new Mat()) {
            DrawWorldContours(localMask, new List<MatOfPoint> { body.Contour }, localRect, -1);
            var collisionStrength = 0d;
            // When the old fraction is above ImpactWeakMinimumSeedCoverage, the seed is only the
            // stronger part of the body: pixels above max(8, 80th percentile ×
            // OperatingWhiteBackgroundPercentile) within it. Otherwise the whole filled body is
            // the seed. A nonzero collisionStrength marks the first case.
            if (evidence.OldFraction > ImpactWeakMinimumSeedCoverage) {
                collisionStrength = Math.Max(
                    8,
                    GetMaskedDifferencePercentile(
                        localDifference,
                        localMask,
                        0.8) * OperatingWhiteBackgroundPercentile);
                Imgproc.threshold(localDifference, seed, collisionStrength, 255,
                    Imgproc.THRESH_BINARY);
                Core.bitwise_and(seed, localMask, seed);
            } else {
                // Measured unexplained difference is the skeleton. Do not add
                // a percentile difference blob and then treat that blob as the
                // object's authoritative protection rectangle.
                localMask.copyTo(seed);
            }
            var protectionContours = FindWorldContours(seed, localRect, true);
            MatOfPoint protectedShaft = null;
            // Keeps the seed contour with the largest absolute area; when areas tie, the first one
            // is kept.
            foreach (var contour in protectionContours)
            {
                if (protectedShaft == null
                    || Math.Abs(Imgproc.contourArea(contour))
                    > Math.Abs(Imgproc.contourArea(protectedShaft)))
                {
                    protectedShaft = contour;
                }
            }
            if (protectedShaft != null
                && Math.Abs(Imgproc.contourArea(protectedShaft)) >= 7)
            {
                using (var shaftMat = new MatOfPoint2f(protectedShaft.toArray()))
                {
                var rect = Imgproc.minAreaRect(shaftMat);
                // In the thresholded case, a compact body (long side at most 3 × short side) that
                // HasSupportedBoundedBody accepts takes its direction from the whole body's
                // rectangle instead of the seed's.
                if (collisionStrength > 0) {
                    using (var bodyMat = new MatOfPoint2f(body.Contour.toArray()))
                    {
                    var bodyRect = Imgproc.minAreaRect(bodyMat);
                    if (Math.Max(bodyRect.size.width, bodyRect.size.height)
                        <= Math.Min(bodyRect.size.width, bodyRect.size.height) * 3
                        && evidenceContour.HasSupportedBoundedBody(difference))
                    {
                        rect = bodyRect;
                        Debug.Log(
                            "Arrow compact protection: direction from complete filled difference body");
                    }
                }
                }

                var corners = new Point[4];
                rect.points(corners);
                var width01 = Distance(corners[0], corners[1]);
                var width12 = Distance(corners[1], corners[2]);
                // Picks the longer of the two adjacent sides as the rectangle's length axis.
                var firstSide = width01 >= width12 ? 0 : 1;
                var protectionStart = corners[firstSide];
                var protectionEnd = corners[firstSide + 1];
                var protectionLength = Distance(protectionStart, protectionEnd);
                // Rectangles whose long side is under 3 pixels give no protection.
                if (protectionLength >= 3)
                {
                    var axisX = (protectionEnd.x - protectionStart.x) / protectionLength;
                    var axisY = (protectionEnd.y - protectionStart.y) / protectionLength;

                    // Maps a point given as a distance along the axis and an offset across it into
                    // image coordinates around the rectangle's center.
                    Point SegmentCorner(double localX, double localY)
                    {
                        return new Point(
                            rect.center.x + axisX * localX - axisY * localY,
                            rect.center.y + axisY * localX + axisX * localY);
                    }
                    // The along range starts at half the length in each direction and grows to
                    // cover any body point within crossPadding of the axis. Example: a 20 × 4
                    // rectangle gives crossPadding 4 and a range of -10 to 10. A body point at
                    // along 13, across 1 raises the maximum to 13, so the corners run from -12 to
                    // 15 along and -4 to 4 across.
                    var localWidth = Math.Min(rect.size.width, rect.size.height);
                    var minimumLocalY = -protectionLength * 0.5;
                    var maximumLocalY = protectionLength * 0.5;
                    var crossPadding = localWidth * 0.5 + 2;
                    foreach (var point in body.Contour.toArray()) {
                        var dx = point.x - rect.center.x;
                        var dy = point.y - rect.center.y;
                        if (Math.Abs(-dx * axisY + dy * axisX) > crossPadding) {
                            continue;
                        }
                        var along = dx * axisX + dy * axisY;
                        minimumLocalY = Math.Min(minimumLocalY, along);
                        maximumLocalY = Math.Max(maximumLocalY, along);
                    }
                    body.ProtectionRectangle = new[] {
                        SegmentCorner(minimumLocalY - 2, -crossPadding),
                        SegmentCorner(maximumLocalY + 2, -crossPadding),
                        SegmentCorner(maximumLocalY + 2, crossPadding),
                        SegmentCorner(minimumLocalY - 2, crossPadding)
                    };
                    body.ProtectionThreshold = collisionStrength;
                    Debug.Log(string.Format(
                        "Arrow difference protection: oriented whole-body rectangle; bounds={0},{1},{2},{3} collisionStrength={4:0.0} newPixels={5}; no old/background cuts inside",
                        localRect.x, localRect.y, localRect.width, localRect.height,
                        collisionStrength, evidence.NewPixels));
                }
                }
            }
            foreach (var contour in protectionContours) {
                contour.release();
            }
        }
    }
    /// <summary>
    /// Lengthens an elongated protection rectangle along its axis to cover neighboring bodies that
    /// have strong added evidence and lie wholly within its width. It reads the other bodies'
    /// contours, not their rectangles, so the order in which bodies are extended does not change
    /// the result.
    /// </summary>
    private void ExtendImpactProtection(ImpactDifferenceBody body) {
        if (body.ProtectionRectangle == null) {
            return;
        }
        var protection = body.ProtectionRectangle;
        var start = protection[0];
        var end = protection[1];
        var length = Distance(start, end);
        var width = Distance(end, protection[2]);
        // Only rectangles at least 3 times longer than they are wide are extended.
        if (length < width * 3) {
            return;
        }
        var axisX = (end.x - start.x) / length;
        var axisY = (end.y - start.y) / length;
        // Local frame with its origin at corner 0: x runs along the length and y runs across
        // toward corner 3, so y from 0 to width covers the rectangle.
        Point Corner(double localX, double localY) {
            return new Point(
                start.x + (axisX * localX) - (axisY * localY),
                start.y + (axisY * localX) + (axisX * localY));
        }
        var minimumLocalX = 0d;
        var maximumLocalX = length;
        // A neighbor qualifies only with a score of at least 2 and added evidence more than 1.25
        // times its removed evidence.
        foreach (var other in impactDifferenceBodies) {
            if (ReferenceEquals(other, body)
                || other.EvidenceCandidate == null
                || !impactObjectEvidence.TryGetValue(other.EvidenceCandidate, out var otherEvidence)
                || otherEvidence.Score < 2
                || otherEvidence.Added <= otherEvidence.Removed * 1.25)
            {
                continue;
            }
            var otherMinimum = double.MaxValue;
            var otherMaximum = double.MinValue;
            var crossesBody = true;
            // Every point of the neighbor must fall within the rectangle's width; a single point
            // outside rejects it.
            foreach (var point in other.Contour.toArray()) {
                var dx = point.x - start.x;
                var dy = point.y - start.y;
                var localY = (-dx * axisY) + dy * axisX;
                if (localY < 0 || localY > width) {
                    crossesBody = false;
                    break;
                }
                var localX = dx * axisX + dy * axisY;
                otherMinimum = Math.Min(otherMinimum, localX);
                otherMaximum = Math.Max(otherMaximum, localX);
            }
            // Neighbors that start beyond length ×
            // ImpactOutputDiagnosticMarkerChangedPercentMinimum, or end before -length ×
            // ImpactWeakMinimumSeedCoverage, along the axis are ignored. Each remaining neighbor
            // widens the range to its own extent plus 2.
            if (!crossesBody || otherMinimum > length * ImpactOutputDiagnosticMarkerChangedPercentMinimum
                || otherMaximum < -length * ImpactWeakMinimumSeedCoverage)
            {
                continue;
            }
            minimumLocalX = Math.Min(minimumLocalX, otherMinimum - 2);
            maximumLocalX = Math.Max(maximumLocalX, otherMaximum + 2);
        }
        // With no qualifying neighbor, the existing corners are left untouched.
        if (minimumLocalX == 0 && maximumLocalX == length) {
            return;
        }
        body.ProtectionRectangle = new[] {
            Corner(minimumLocalX, 0), Corner(maximumLocalX, 0),
            Corner(maximumLocalX, width), Corner(minimumLocalX, width)
        };
    }
    /// <summary>
    /// Links a candidate without a protection rectangle to every difference body whose outline
    /// holds at least half of its sampled points, storing that body's index and outline. Protected
    /// candidates already carry their body from the first pass.
    /// </summary>
    private void AssignDifferenceOwnership(ArrowCandidate candidate)
    {
        if (candidate.ProtectionRectangle != null)
        {
            return;
        }
        var bounds = candidate.BoundingRect;
        var candidatePoints = candidate.GetAllPoints();
        for (var i = 0; i < impactDifferenceBodies.Count; i++) {
            var body = impactDifferenceBodies[i];
            var contour = body.Contour;
            var otherBounds = body.Bounds;
            // The comparisons are inclusive, so boxes that only touch still count as overlapping.
            var overlaps = bounds.x <= otherBounds.x + otherBounds.width
                && otherBounds.x <= bounds.x + bounds.width
                && bounds.y <= otherBounds.y + otherBounds.height
                && otherBounds.y <= bounds.y + bounds.height;
            // Skips bodies much larger than the candidate: a body's longer side may be at most
            // twice the candidate's longer side plus 4, so a 10 × 6 candidate allows up to 24.
            if (!overlaps || Math.Max(otherBounds.width, otherBounds.height)
                > Math.Max(bounds.width, bounds.height) * 2 + 4)
            {
                continue;
            }
            var outline = body.Outline ?? (body.Outline = contour.toArray());
            using (var outlineMat = new MatOfPoint2f(outline)) {
                var sampled = 0;
                var inside = 0;
                var stride = Math.Max(1, candidatePoints.Count / 32);
                for (var point = 0; point < candidatePoints.Count; point += stride) {
                    sampled++;
                    // pointPolygonTest with distances is positive inside the outline, so the -1.5
                    // limit also accepts points up to 1.5 pixels outside it.
                    if (Imgproc.pointPolygonTest(outlineMat, candidatePoints[point], true) >= -1.5) {
                        inside++;
                    }
                }
                // Needs at least one inside sample and at least half of all samples. A candidate
                // with no points takes no samples and is linked to no body.
                if (inside > 0 && inside * 2 >= sampled) {
                    candidate.PreMaskBodyIds.Add(i);
                    candidate.DifferenceBodyOutlines[i] = outline;
                }
            }
        }
    }
}
