/*
 * Looks for a newly landed projectile by comparing one impact frame with the stored background,
 * and turns it into a screen-space hit. ProcessImpactImageCore builds an edge mask from the
 * background difference and ranks candidates with AnalyzeCannyObjects. It may run a second local
 * Canny search, which replaces the selection only when ShouldUseCannyCompletion approves. It then
 * resolves the chosen candidate's exit orientation to get the impact point. An emitted hit extends
 * the old-arrow masks, and UpdateImpactReference can replace the background so the next shot is
 * compared against a frame that already holds this projectile. The other three methods build masks
 * that keep edge or difference pixels near a candidate's contours and inside the projection area.
 */
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera : Singleton<SmartCamera>
{
    /// <summary>
    /// Returns true only when one hit point was added to impactPoints; on false, impactPoints is an
    /// empty list. Shared buffers such as matAbsDiff, matEdges and backgroundImage are read and
    /// rewritten in place.
    /// </summary>
    private bool ProcessImpactImageCore(Mat impactFrame, Mat confirmationFrame, bool allowLiveFallbackConfirmation, out List<Vector2> impactPoints)
    {
        DetectionPerformanceLog.Add("Start processing impact image");
        // Per-shot evidence and difference bodies are cleared first so that ranking state from the
        // previous impact cannot influence this one.
        impactRankingFrame = impactFrame;
        impactObjectEvidence.Clear();
        impactLocalObjectEvidence.Clear();
        ClearDifferenceBodies();
        // SmallArrowMode takes priority over the camera size. For example, a 4K camera without
        // small-arrow mode gets a contour area of 25 and a local candidate area of 600, while
        // small-arrow mode gets 5 and 7 on any camera.
        int minimumContourArea = GlobalSettings.Instance.SmallArrowMode ? 5 :
            is4KCamera ? 25 : 10;
        int projectionAreaMargin = 10;
        int minimumLocalCandidateArea = GlobalSettings.Instance.SmallArrowMode ? 7 :
            is4KCamera ? 600 : 250;

        // Copies of the old masks are taken before anything updates them, so the debug images can
        // show the state before this shot. They exist only when debug images are written and stay
        // null otherwise.
        Mat previousOldMask = WriteDebugImages && oldArrowMask != null && !oldArrowMask.empty() ?
            ImpactProcessingScope.Own(oldArrowMask.clone()) : null;
        Mat previousWobbleMask = WriteDebugImages && oldArrowWobbleMask != null && !oldArrowWobbleMask.empty() ?
            ImpactProcessingScope.Own(oldArrowWobbleMask.clone()) : null;
        SaveImage("04-background-before", true, backgroundImage);

        // Fills matAbsDiff and matEdges from the background and the impact frame. matAbsDiff stays
        // the raw-difference input for every later candidate analysis in this method.
        BuildPrimaryChangeEdgeMask(backgroundImage, impactFrame, matAbsDiff, matEdges, true);
        SaveImage("06-absdiff-raw", true, matAbsDiff);

        if (WriteDebugImages)
        {
            Mat cannyColor = new Mat();
            Imgproc.cvtColor(matEdges, cannyColor, Imgproc.COLOR_GRAY2BGR);
            SaveImageWithAnnotations("07-canny-primary", true, cannyColor,
                new List<DebugTextAnnotation>
                {
                    DebugText($"Weiss=feste Canny-Kante aus ABS-Diff  Schwellen={CannyThresholdA}/{CannyThresholdB}")
                });
            cannyColor.release();
        }
        DetectionPerformanceLog.Add("Post absdiff");

        DetectionPerformanceLog.Add("Post fixed primary canny");
        ImpactProcessingScope.Check("primary-canny");
        // Candidate analysis works on its own clone, so matEdges can stay a reusable shared
        // buffer. This clone is released explicitly at the end of the method.
        Mat cannyProcessed = ImpactProcessingScope.Own(matEdges.clone());

        if (WriteDebugImages)
        {
            Mat finalCannyColor = new Mat();
            Imgproc.cvtColor(cannyProcessed, finalCannyColor, Imgproc.COLOR_GRAY2BGR);
            DrawRecognitionAreaBoundary(finalCannyColor);
            SaveImageWithAnnotations("08-canny-projection-area", true, finalCannyColor,
                new List<DebugTextAnnotation>
                {
                    DebugText($"Weiss=Canny  Tuerkis=Schussfeld durch ArUco-Aussenecken  Randabstand={projectionAreaMargin}px Bildschirm")
                });
            finalCannyColor.release();

            if (previousOldMask != null)
            {
                Mat previousMaskDebug = BuildOldArrowMaskDebugImage(previousOldMask, oldArrowCannyContourMask);
                SaveImageWithAnnotations("09-old-mask-before", true, previousMaskDebug,
                    new List<DebugTextAnnotation>
                    {
                        DebugText("Weiss=frei  Schwarz+Dunkelgrau=exakte Altmaske  Dunkelgrau=gespeicherter Gewinner-Canny-Kern")
                    });
                previousMaskDebug.release();
            }

            // The old-arrow exclusion is applied only to a throwaway clone for the debug view. The
            // candidates keep the full primary edges, including those touching old projectiles.
            Mat singleResultContourSource = cannyProcessed.clone();
            ApplyOldArrowExclusionMask(singleResultContourSource, false);
            Mat singleResultContourColor = new Mat();
            Imgproc.cvtColor(singleResultContourSource, singleResultContourColor, Imgproc.COLOR_GRAY2BGR);
            SaveImageWithAnnotations("10-after-old-mask", true, singleResultContourColor,
                new List<DebugTextAnnotation>
                {
                    DebugText("Weiss=ausserhalb Altmaske; nur Kontaktansicht, Kandidaten behalten die vollstaendigen Kanten")
                });
            singleResultContourSource.release();
            singleResultContourColor.release();
        }
        DetectionPerformanceLog.Add("Post exact oldArrowMask independent filter");

        // The out flag reports whether the selected candidate was accepted while touching an old
        // projectile. This flag is the one later used for logging and classification unless the
        // second pass takes over.
        ArrowDetectionPassResult detectionPass = AnalyzeCannyObjects(cannyProcessed, matAbsDiff, minimumLocalCandidateArea, out bool selectedCandidateAcceptedOldContact);

        // Missing objects and local Canny ranking.
        Mat usedCannyProcessed = null;
        Rect missingObjectBounds = null;
        Point[][] missingCandidateRegions = null;
        Mat missingCannyProcessed = null;
        int missingCannyPixels = -1;
        bool usedMissingObjectSeed = false;
        bool missingObjectSearchRan = false;
        // This flag only shapes the log messages. FindMissingCannyObject runs whether or not it is
        // set.
        bool missingObjectSearchNeeded = detectionPass.SelectedCandidate != null &&
            selectedCandidateAcceptedOldContact;
        // A null edge result means no region needed a second Canny pass. In that case nothing
        // below changes the primary selection, and a log line is written only when the primary
        // choice touched an old projectile.
        usedCannyProcessed = FindMissingCannyObject(matAbsDiff, cannyProcessed, minimumLocalCandidateArea,
            out missingObjectBounds, out missingCandidateRegions, detectionPass.Candidates, out missingCannyProcessed, out missingCannyPixels);
        ImpactProcessingScope.Own(usedCannyProcessed);
        ImpactProcessingScope.Own(missingCannyProcessed);

        if (usedCannyProcessed != null)
        {
            missingObjectSearchRan = true;
            ArrowDetectionPassResult missingDetectionPass = AnalyzeCannyObjects(usedCannyProcessed,
                matAbsDiff, minimumLocalCandidateArea, out bool missingCandidateAcceptedOldContact);
            ArrowCandidate missingObjectCandidate = missingDetectionPass.SelectedCandidate;
            bool acceptMissingObjectCandidate = ShouldUseCannyCompletion(detectionPass.SelectedCandidate,
                missingObjectCandidate, missingCannyProcessed, missingObjectBounds,
                missingCannyPixels, minimumLocalCandidateArea, out int missingCannyBoundaryPixels);

            // Second-pass candidates are always merged into the list and the count, so the debug
            // images and the logged count cover both passes. For example, 3 primary plus 2
            // secondary valid candidates give a count of 5. The selection itself changes only when
            // the completion was approved.
            detectionPass.Candidates.AddRange(missingDetectionPass.Candidates);
            detectionPass.ValidCandidateCount += missingDetectionPass.ValidCandidateCount;
            if (acceptMissingObjectCandidate)
            {
                detectionPass.SelectedCandidate = missingObjectCandidate;
                selectedCandidateAcceptedOldContact = missingCandidateAcceptedOldContact;
                usedMissingObjectSeed = true;
            }

            Debug.Log($"Arrow missing-object Canny search: beforeOldContact={missingObjectSearchNeeded} combinedCandidates={missingDetectionPass.ValidCandidateCount} completedBoundaryPixels={missingCannyBoundaryPixels} selectedCompletedPass={acceptMissingObjectCandidate}; extra edge count alone is not a completion");
        }
        else if (missingObjectSearchNeeded)
        {
            Debug.Log("Arrow missing-object check before old-contact hit: no new body/shaft region lacking primary Canny support; no secondary Canny run");
        }
        DetectionPerformanceLog.Add("missing-object check and local Canny ranking");
        // The second-pass edge mask is needed only by ShouldUseCannyCompletion, so it is disposed
        // as soon as that decision is made.
        missingCannyProcessed?.Dispose();
        List<ArrowCandidate> candidates = detectionPass.Candidates;
        int validCandidateCount = detectionPass.ValidCandidateCount;
        ArrowCandidate candidate = detectionPass.SelectedCandidate;
        // Computed from the evidence rank before the exit orientation is tried. It can still let
        // UpdateImpactReference refresh the background when the candidate is later discarded and
        // no hit is emitted.
        bool confirmedHitFromAbove = candidate != null && GetNewObjectEvidenceRank(candidate) == 0;

        string objectExitDecision = "no selected candidate";
        bool objectExitResolved = false;
        if (candidate != null)
        {
            // Only the orientation step is timed, and its time adds to impactGeometryMilliseconds
            // across calls.
            Stopwatch objectExitStopwatch = Stopwatch.StartNew();
            candidate.CollectOrientationDebug = WriteDebugImages;
            // A false result means the candidate has no usable exit orientation. It is then
            // discarded further down and produces no impact point.
            objectExitResolved = candidate.ApplyObjectExitOrientation(out objectExitDecision);
            impactGeometryMilliseconds += objectExitStopwatch.Elapsed.TotalMilliseconds;
            if (usedMissingObjectSeed)
            {
                candidate.CannyDebugLabel = ImpactSecondaryCannyLabel + " Suche ";
            }
        }

        if (missingObjectSearchRan)
        {
            if (WriteDebugImages)
            {
                // The using blocks free the three debug Mats even if drawing or saving throws.
                using (Mat combinedSource = cannyProcessed.clone())
                using (Mat combinedContourMask = new Mat())
                using (Mat combinedCannyColor = new Mat())
                {
                    Imgproc.cvtColor(combinedSource, combinedCannyColor, Imgproc.COLOR_GRAY2BGR);
                    if (usedMissingObjectSeed && candidate != null)
                    {
                        // Draws the winner's observed contours and subtracts the primary edges,
                        // which leaves only the edges contributed by the second pass. These are
                        // limited to the projection area and painted cyan, which is (255,255,0) in
                        // BGR order.
                        combinedContourMask.create(combinedSource.size(), CvType.CV_8UC1);
                        combinedContourMask.setTo(new Scalar(0));
                        Imgproc.drawContours(combinedContourMask, candidate.ObservedContours, -1,
                            new Scalar(255), 1);
                        Core.subtract(combinedContourMask, combinedSource, combinedContourMask);
                        ApplyProjectionAreaMask(combinedContourMask);
                        combinedCannyColor.setTo(new Scalar(255, 255, 0), combinedContourMask);
                    }

                    List<DebugTextAnnotation> debugAnnotations = new List<DebugTextAnnotation>
                    {
                        DebugText("Weiss=vollstaendige Primaerkanten  Tuerkis=uebernommene " + ImpactSecondaryCannyLabel + "-Kanten")
                    };
                    debugAnnotations.Add(DebugText(usedMissingObjectSeed ? ImpactSecondaryCannyLabel + " uebernommen" :
                        ImpactSecondaryCannyLabel + " geprueft, kein vorrangiger neuer Kandidat: Primaer bleibt", 12, 80));

                    List<DebugTextAnnotation> finalAnnotations = debugAnnotations;
                    if (missingObjectBounds != null)
                    {
                        if (missingCandidateRegions != null)
                        {
                            // Each permitted second-pass search region is outlined in yellow,
                            // (0,255,255) in BGR. Each temporary MatOfPoint is disposed right
                            // after it is drawn.
                            foreach (Point[] regionPoints in missingCandidateRegions)
                            {
                                using (MatOfPoint regionContour = new MatOfPoint(regionPoints))
                                {
                                    Imgproc.drawContours(combinedCannyColor, new List<MatOfPoint> { regionContour }, -1,
                                        new Scalar(0, 255, 255), 1, Imgproc.LINE_8);
                                }
                            }
                        }
                        finalAnnotations.Add(DebugText("Gelb=tatsaechlich zugelassener " + ImpactSecondaryCannyLabel +
                            "-Suchbereich in Objektausrichtung; ausserhalb keine Ergaenzung", 12, 54));
                    }

                    SaveImageWithAnnotations("11-canny-completion", true, combinedCannyColor,
                        finalAnnotations);
                }
            }
            DetectionPerformanceLog.Add("whole-body Canny search debug and orientation");
        }

        if (candidate == null)
        {
            Debug.Log("Arrow detection found no credible new Canny change candidate");
        }

        // When the second pass won, its edge image is the source for the old-mask addition, so the
        // mask matches the edges that produced the chosen candidate.
        Mat maskSourceCannyProcessed = usedMissingObjectSeed ? usedCannyProcessed : cannyProcessed;
        Mat missingObjectRankingUpdate = null;
        Mat missingObjectRankingContour = null;
        string missingObjectRankingSource = usedMissingObjectSeed ? ImpactSecondaryCannyLabel + "-Objektsuche" : "08-Canny-Projektionsflaeche";
        string missingObjectRankingDescription = usedMissingObjectSeed ? "local Canny " + ImpactSecondaryCannyLabel + " object search" : "08 Canny projection area";
        if (candidate != null)
        {
            // The addition is built before the exit orientation is known to succeed. It reaches
            // the old masks only if a hit is emitted and the mask has pixels.
            missingObjectRankingUpdate = BuildUniformOldArrowMaskAddition(candidate, maskSourceCannyProcessed,
                null, false, out missingObjectRankingContour);
            ImpactProcessingScope.Own(missingObjectRankingUpdate);
            ImpactProcessingScope.Own(missingObjectRankingContour);
            if (!string.IsNullOrEmpty(candidate.PlateRejectionReason))
            {
                Debug.Log("Arrow contact plate rejected: " + candidate.PlateRejectionReason);
            }
            Debug.Log("Arrow shaft measurement: " + candidate.ShaftMeasurementDecision);
            Debug.Log("Arrow branch decision: " + candidate.BranchDecision);
            if (!string.IsNullOrEmpty(candidate.BranchRejectionDetails))
            {
                Debug.Log("Arrow branch rejection details: " + candidate.BranchRejectionDetails);
            }

            if (objectExitResolved)
            {
                if (candidate.HasConfirmedHitFromAbove(RotateDebugImages180))
                {
                    Debug.Log("Arrow hit direction: Treffer von oben; confirmed shaft/end orientation, not debug position");
                }
                Debug.Log($"Arrow impact point from projectile orientation: mode={candidate.ImpactCenterModeEnglish} world=({candidate.ImpactCenterWorldSpace.x:0.00},{candidate.ImpactCenterWorldSpace.y:0.00}) {objectExitDecision}");
                DetectionPerformanceLog.Add("selected projectile orientation applied");
            }
            else
            {
                // Without a resolved exit there is no impact point. The candidate is released and
                // nulled so that no output, history entry or old-mask update happens for it.
                Debug.LogWarning("Arrow object exit unavailable: no observed boundary; impact not emitted; reason=" + objectExitDecision);
                candidate.Discard();
                candidate = null;
            }
        }

        impactPoints = new List<Vector2>();
        // Commit is reached only once the selection is final, before any output is produced.
        ImpactProcessingScope.Commit();

        if (candidate != null)
        {
            if (usedMissingObjectSeed)
            {
                Point screenResult = transformPointToScreenSpace(candidate.ImpactCenterWorldSpace);
                Debug.Log($"Arrow detection controlled secondary Canny used: candidates={validCandidateCount} area={candidate.Area:0} class={(selectedCandidateAcceptedOldContact ? "old-contact" : "independent-new")} screen=({screenResult.x:0.00},{screenResult.y:0.00})");
            }
            else if (selectedCandidateAcceptedOldContact)
            {
                Debug.Log($"Arrow detection selected a fixed-Canny candidate with old-projectile contact from {validCandidateCount} candidates; joining is logged separately");
            }
            else if (validCandidateCount > 1)
            {
                Debug.Log($"Arrow detection selected best independent candidate from {validCandidateCount} candidates");
            }
            Debug.Log($"Arrow impact point mode={candidate.ImpactCenterModeEnglish} world=({candidate.ImpactCenterWorldSpace.x:0.00},{candidate.ImpactCenterWorldSpace.y:0.00})");
            // The history stores the world-space point, and only the emitted point is converted to
            // screen space.
            oldImpactsWorldSpace.Add(candidate.ImpactCenterWorldSpace);
            // World->screen affects only outputs and the debug overlay.
            Point screenPoint = transformImpactPointToScreenSpace(candidate.ImpactCenterWorldSpace);
            impactPoints.Add(new Vector2((float)screenPoint.x, (float)screenPoint.y));
        }

        // A separate clone is made for the debug image and released at the end. It is null when
        // debug output is off or no candidate survived.
        Mat selectedCandidateContour = WriteDebugImages && candidate != null ?
            missingObjectRankingUpdate?.clone() : null;

        DetectionPerformanceLog.Add("accepted whole-object mask assembly (before debug)");

        if (WriteDebugImages)
        {
            SaveArrowAbsDiffContourDebugImage(matAbsDiff, previousOldMask, previousWobbleMask, candidates, candidate,
                selectedCandidateContour, minimumLocalCandidateArea, usedMissingObjectSeed, false);

            if (missingObjectRankingUpdate != null && !missingObjectRankingUpdate.empty())
            {
                Mat missingRankingMaskDebug = BuildOldArrowMaskAdditionDebugImage(missingObjectRankingUpdate,
                    missingObjectRankingContour);
                // The width given in the annotation is 5 pixels on a 4K camera and 3 otherwise,
                // matching the width reported in the old-mask log.
                int missingRankingWidthPixels = is4KCamera ? 5 : 3;
                SaveImageWithAnnotations("13-selected-old-mask-addition", true, missingRankingMaskDebug,
                    new List<DebugTextAnnotation>
                    {
                        DebugText((candidate != null ?
                            "Oldmask-Zuwachs wird uebernommen" :
                            "Nur vorbereitet, NICHT in Oldmask uebernommen") + "  Quelle=" + missingObjectRankingSource),
                        DebugText($"Weiss=frei  Schwarz/Grau=Kandidat  Dunkelgrau=beobachtete Kanten  Canny={CountMaskPixels(missingObjectRankingContour)}  Maske={CountMaskPixels(missingObjectRankingUpdate)}  Breite={missingRankingWidthPixels}x{missingRankingWidthPixels}", 12, 52)
                    });
                missingRankingMaskDebug.release();
            }

            SaveArrowResultDebugImage(impactFrame, candidate, minimumContourArea);
        }
        DetectionPerformanceLog.Add("post candidate selection");

        // A hit counts only if a point was actually emitted. The old masks grow only when there is
        // a hit and the addition has at least one pixel. The Canny contour mask is updated before
        // the exact mask.
        bool hitEmitted = impactPoints.Count > 0;
        if (hitEmitted && CountMaskPixels(missingObjectRankingUpdate) > 0)
        {
            Debug.Log($"Arrow capture old-mask addition: winnerSource={missingObjectRankingDescription} includesAllRedContours=False hitEmitted={hitEmitted} cannyPixels={CountMaskPixels(missingObjectRankingContour)} exactPixels={CountMaskPixels(missingObjectRankingUpdate)} exactWidth={(is4KCamera ? 5 : 3)}x{(is4KCamera ? 5 : 3)}");
            UpdateOldArrowCannyContourMask(missingObjectRankingContour);
            UpdateOldArrowMasks(missingObjectRankingUpdate);
            DetectionPerformanceLog.Add("post accepted whole-object old-mask");
        }

        // A false result leaves the previous background in place, so the next frame is still
        // compared against the scene without this change.
        if (UpdateImpactReference(impactFrame, hitEmitted, confirmedHitFromAbove))
        {
            DetectionPerformanceLog.Add("post bg image clone");
            Debug.Log(hitEmitted ?
                "Arrow detection updated background image after detected impact" :
                "Arrow detection updated background after confirmed new object with unresolved exit; no hit emitted, old masks unchanged");
        }
        else
        {
            Debug.Log("Arrow detection kept previous background image after no arrows detected");
            DetectionPerformanceLog.Add("kept previous bg image");
        }

        if (WriteDebugImages)
        {
            SaveOldArrowMaskDebugImage();
        }

        // Releases every Mat created or cloned in this method. The nullable ones are guarded
        // because the branches above may never have created them.
        cannyProcessed.release();
        usedCannyProcessed?.release();
        missingObjectRankingUpdate?.release();
        missingObjectRankingContour?.release();
        selectedCandidateContour?.release();
        previousOldMask?.release();
        previousWobbleMask?.release();
        return hitEmitted;
    }

    /// <summary>
    /// Returns false and changes nothing for a null or empty frame, or when there is neither an
    /// emitted hit nor a confirmed new object.
    /// </summary>
    private bool UpdateImpactReference(Mat frame, bool hitEmitted, bool confirmedNewObject)
    {
        if (frame == null || frame.empty() || (!hitEmitted && !confirmedNewObject))
            return false;

        // After an emitted hit the frame Mat itself becomes the background and is shared from then
        // on. In the other case a private clone is stored. The old background is released before
        // being replaced.
        Mat nextBackground = hitEmitted ? frame : frame.clone();
        backgroundImage?.release();
        backgroundImage = nextBackground;
        backgroundTemporalNoise?.release();
        // The settled noise map is copied only if its size matches the frame. For example, a
        // 1080x1920 map with a 2160x3840 frame gives a zero CV_8UC1 map of frame size instead.
        backgroundTemporalNoise = lastSettledTemporalNoise != null &&
            !lastSettledTemporalNoise.empty() &&
            lastSettledTemporalNoise.rows() == frame.rows() &&
            lastSettledTemporalNoise.cols() == frame.cols() ?
            lastSettledTemporalNoise.clone() : Mat.zeros(frame.size(), CvType.CV_8UC1);
        return true;
    }

    /// <summary>
    /// Returns an empty Mat when an input is missing or the repair mask has no pixels. Otherwise it
    /// returns the candidate's 1-pixel contour plus the outlines of repair components that touch
    /// the candidate's neighbourhood and pass the stripe and difference checks. The result is
    /// clipped to the projection area, and the caller owns it.
    /// </summary>
    private Mat SelectSupportedProjectileRepair(ArrowCandidate candidate, Mat repair, Mat rawDifference)
    {
        if (candidate == null || repair == null || repair.empty())
            return new Mat();
        if (rawDifference == null || rawDifference.empty() || Core.countNonZero(repair) == 0)
            return new Mat();

        // Repair pixels lying on old projectiles are removed from a working copy, so no repair
        // component is built on earlier hits.
        Mat supportedRepair = repair.clone();
        ApplyOldArrowExclusionMask(supportedRepair, false);

        Mat resultContour = Mat.zeros(repair.size(), CvType.CV_8UC1);
        Imgproc.drawContours(resultContour, candidate.SourceContours, -1, new Scalar(255), 1);
        // The candidate contour is widened by an ellipse of 9 pixels on 4K and 5 otherwise, which
        // lets repair edges a few pixels away still count as touching.
        Mat dilationKernel = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE,
            new Size(is4KCamera ? 9 : 5, is4KCamera ? 9 : 5));
        Mat supportedContour = new Mat();
        Imgproc.dilate(resultContour, supportedContour, dilationKernel);

        List<MatOfPoint> independentComponents;
        using (Mat rawChanges = new Mat())
        using (Mat rawWorkMask = new Mat())
        using (Mat rawHierarchy = new Mat())
        using (Mat componentMask = Mat.zeros(repair.size(), 0))
        using (Mat componentOverlap = new Mat())
        using (Mat projectileBoundaryMask = Mat.zeros(repair.size(), 0))
        {
            // Raw difference pixels above 4 become 255. Only those inside the repair mask's
            // bounding rectangle are kept, so the support can grow only within the repair's
            // extent.
            Imgproc.threshold(rawDifference, rawChanges,
                4, 255, Imgproc.THRESH_BINARY);
            Rect repairBounds = GetMaskBoundingRect(repair, repair.cols(), repair.rows());
            using (Mat repairBoundingRegion = Mat.zeros(repair.size(), 0))
            {
                Imgproc.rectangle(repairBoundingRegion, repairBounds.tl(), repairBounds.br(),
                    new Scalar(255), -1);
                Core.bitwise_and(rawChanges, repairBoundingRegion, rawChanges);
            }
            rawChanges.copyTo(rawWorkMask);
            independentComponents = new List<MatOfPoint>();
            Imgproc.findContours(rawWorkMask, independentComponents, rawHierarchy,
                Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_NONE);

            // Each raw-change component that touches the widened contour is filled, widened once
            // more and added to the support zone. This extends support along difference areas
            // connected to the candidate but never to detached blobs.
            foreach (MatOfPoint component in independentComponents)
            {
                componentMask.setTo(new Scalar(0));
                Imgproc.drawContours(componentMask, new List<MatOfPoint> { component }, -1, new Scalar(255), -1);
                Core.bitwise_and(componentMask, supportedContour, componentOverlap);
                if (Core.countNonZero(componentOverlap) > 0)
                {
                    Core.bitwise_or(projectileBoundaryMask, componentMask, projectileBoundaryMask);
                }
                component.release();
            }
            Imgproc.dilate(projectileBoundaryMask, projectileBoundaryMask, dilationKernel);

            Core.bitwise_or(supportedContour, projectileBoundaryMask, supportedContour);
        }

        List<MatOfPoint> repairContours = new List<MatOfPoint>();
        Mat repairHierarchy = new Mat();
        Mat repairWorkMask = supportedRepair.clone();
        Imgproc.findContours(repairWorkMask, repairContours, repairHierarchy,
            Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_NONE);

        Mat repairComponentMask = Mat.zeros(repair.size(), 0);
        Mat repairOverlap = new Mat();
        Mat result = resultContour.clone();
        // Repair components are drawn as 1-pixel outlines, so both the overlap test and the area
        // passed to ArrowCandidate count outline pixels, not filled area.
        foreach (MatOfPoint repairContour in repairContours)
        {
            repairComponentMask.setTo(new Scalar(0));
            Imgproc.drawContours(repairComponentMask, new List<MatOfPoint> { repairContour }, -1, new Scalar(255), 1);
            Core.bitwise_and(repairComponentMask, supportedContour, repairOverlap);
            if (Core.countNonZero(repairOverlap) == 0)
            {
                repairContour.release();
                continue;
            }

            ArrowCandidate repairInfo = new ArrowCandidate(repairContour, Core.countNonZero(repairComponentMask));
            // Only outlines that pass both checks are added to the result. Each temporary
            // candidate's hull and contour are released whether it is kept or not.
            if (!IsImpactStripeArtifact(repairInfo, repair.size(), null) &&
                HasCandidateDifferenceSupport(repairInfo, rawDifference))
            {
                Core.bitwise_or(result, repairComponentMask, result);
            }
            repairInfo.Hull.release();
            repairContour.release();
        }

        ApplyProjectionAreaMask(result);

        repairOverlap.release();
        repairComponentMask.release();
        repairHierarchy.release();
        repairWorkMask.release();
        supportedContour.release();
        dilationKernel.release();
        resultContour.release();
        supportedRepair.release();
        return result;
    }

    /// <summary>
    /// The outputs are set to zero first, so every early return leaves defined values. An empty Mat
    /// is returned when neither input has pixels, and an all-zero mask of input size when there is
    /// no candidate or no edge evidence.
    /// </summary>
    private Mat BuildAcceptedProjectileMask(ArrowCandidate candidate, Mat edgeEvidence, Mat rawDifference,
        out bool usedLocalDifferenceSurfaceCompletion, out int baseSurfacePixels,
        out int addedSurfacePixels, out double supportThreshold)
    {
        usedLocalDifferenceSurfaceCompletion = false;
        baseSurfacePixels = 0;
        addedSurfacePixels = 0;
        supportThreshold = 0;
        // The raw difference sets the mask size when it is available, so the result lines up with
        // the difference image used for completion.
        Mat sizeSource = rawDifference != null && !rawDifference.empty() ? rawDifference : edgeEvidence;
        if (sizeSource == null || sizeSource.empty()) return new Mat();
        Mat edgeProjectileMask = Mat.zeros(sizeSource.size(), CvType.CV_8UC1);
        if (candidate == null || edgeEvidence == null || edgeEvidence.empty()) return edgeProjectileMask;

        // Both branches fill the candidate's source contours. An edge pair is always widened by a
        // 3x3 (5x5 on 4K) rectangle, while a single edge is widened only when
        // IsLongSingleProjectileEdge accepts it.
        if (candidate.HasProjectileEdgePair)
        {
            Imgproc.drawContours(edgeProjectileMask, candidate.SourceContours, -1, new Scalar(255), -1);
            int edgeClosingSize = is4KCamera ? 5 : 3;
            Mat edgeClosingKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT,
                new Size(edgeClosingSize, edgeClosingSize));
            Imgproc.dilate(edgeProjectileMask, edgeProjectileMask, edgeClosingKernel);
            edgeClosingKernel.release();
        }
        else
        {
            Imgproc.drawContours(edgeProjectileMask, candidate.SourceContours, -1, new Scalar(255), -1);
            if (IsLongSingleProjectileEdge(candidate))
            {
                int closingSize = is4KCamera ? 5 : 3;
                Mat edgeClosingKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT,
                    new Size(closingSize, closingSize));
                Imgproc.dilate(edgeProjectileMask, edgeProjectileMask, edgeClosingKernel);
                edgeClosingKernel.release();
            }
        }

        ApplyProjectionAreaMask(edgeProjectileMask);
        // The base count is taken after clipping to the projection area. It therefore reports only
        // usable pixels, before any completion is added.
        baseSurfacePixels = Core.countNonZero(edgeProjectileMask);
        if (ShouldCompleteAcceptedProjectileSurface(candidate, edgeProjectileMask))
        {
            Mat completedMask;
            // The filled edge mask is replaced only when completion succeeds. The old mask is then
            // released and the completed one returned, and on failure the edge mask is returned
            // unchanged.
            if (TryCompleteAcceptedProjectileSurfaceFromDifference(candidate,
                edgeProjectileMask, rawDifference, out completedMask,
                out addedSurfacePixels, out supportThreshold))
            {
                edgeProjectileMask.release();
                edgeProjectileMask = completedMask;
                usedLocalDifferenceSurfaceCompletion = true;
            }
        }

        return edgeProjectileMask;
    }
    /// <summary>
    /// Returns the edge evidence kept within a margin around the accepted mask, plus the accepted
    /// Canny contour, clipped to the projection area. The caller owns the result, and it is an
    /// empty Mat when the candidate or the edges are missing.
    /// </summary>
    private Mat BuildCandidateGapSearchEdges(ArrowCandidate candidate, Mat edgeEvidence,
        Mat acceptedProjectileMask, Mat acceptedCannyContour)
    {
        if (candidate == null || edgeEvidence == null || edgeEvidence.empty())
            return new Mat();

        Mat searchRegion = acceptedProjectileMask != null && !acceptedProjectileMask.empty() ?
            acceptedProjectileMask.clone() : Mat.zeros(edgeEvidence.size(), CvType.CV_8UC1);
        // When the accepted mask is missing or blank, the candidate's 1-pixel source contours
        // serve as the search region instead.
        if (Core.countNonZero(searchRegion) == 0)
        {
            Imgproc.drawContours(searchRegion, candidate.SourceContours, -1, new Scalar(255), 1);
        }

        // A 5x5 kernel grows the region by 2 pixels on each side, and a 9x9 kernel on 4K grows it
        // by 4. Edges farther from the region are dropped by the AND below.
        int regionSearchMargin = is4KCamera ? 9 : 5;
        Mat searchKernel = Imgproc.getStructuringElement(Imgproc.MORPH_RECT,
            new Size(regionSearchMargin, regionSearchMargin));
        Imgproc.dilate(searchRegion, searchRegion, searchKernel);

        Mat localEvidence = new Mat();
        Core.bitwise_and(edgeEvidence, searchRegion, localEvidence);

        // The accepted contour is merged only when its size matches the evidence, because
        // bitwise_or needs equal sizes. Otherwise it is left out and the local edges alone are
        // returned.
        if (acceptedCannyContour != null && !acceptedCannyContour.empty() &&
            acceptedCannyContour.rows() == localEvidence.rows() &&
            acceptedCannyContour.cols() == localEvidence.cols())
        {
            Core.bitwise_or(localEvidence, acceptedCannyContour, localEvidence);
        }

        ApplyProjectionAreaMask(localEvidence);

        searchKernel.release();
        searchRegion.release();
        return localEvidence;
    }
}
