/*
 * Draws the arrow-detection debug images and builds the cached masks that limit detection to the
 * shooting area. The candidate image layers a grayscale difference, old-arrow mask outlines, a
 * tinted winner area and candidate outlines, with a legend stacked 26 pixels per line. Candidates
 * are de-duplicated by boundary and drawn with the winner last. The result image marks earlier
 * hits and the chosen impact. GetShootingAreaMask and GetRecognitionAreaMask share cached Mats:
 * the recognition mask is cut from the shooting mask, so ResetShootingAreaMask clears both. Each
 * temporary Mat is released once it has been saved.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using OpenCVForUnity.CoreModule;
using Rect = OpenCVForUnity.CoreModule.Rect;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.ImgcodecsModule;
using OpenCVForUnity.UnityUtils;

public partial class SmartCamera : Singleton<SmartCamera>
{
    void SaveArrowAbsDiffContourDebugImage(
        Mat difference,
        Mat oldArrowMaskBefore,
        Mat oldArrowWobbleMaskBefore,
        List<ArrowCandidate> candidates,
        ArrowCandidate selectedCandidate,
        Mat selectedProjectileMask,
        int minimumCandidateLabelArea,
        bool detectionUsedFallback,
        bool detectionUsedDirectAbsDiff)
    {
        Mat display = new Mat();
        // The single-channel difference image is expanded to BGR so the overlays below can use
        // colour.
        Imgproc.cvtColor(difference, display, Imgproc.COLOR_GRAY2BGR);
        // The wobble reserve is outlined first and the exact mask second, so where the two
        // boundaries coincide the orange exact line stays visible.
        DrawOldArrowMaskBoundary(display, oldArrowWobbleMaskBefore,
            new Scalar(255, 0, 255)); // magenta
        DrawOldArrowMaskBoundary(display, oldArrowMaskBefore,
            new Scalar(0, 165, 255)); // orange

        int winnerProjectileArea = 0;
        if (selectedProjectileMask != null && !selectedProjectileMask.empty())
        {
            // The area reported in the legend is the non-zero pixel count of the winner mask; it
            // stays 0 when no mask was passed.
            winnerProjectileArea = Core.countNonZero(selectedProjectileMask);
            Mat tintedBackground = display.clone();
            // Inside the mask the pixels become 55% blue and 45% original. Because copyTo uses the
            // mask as well, pixels outside the winner are left unchanged.
            tintedBackground.setTo(new Scalar(255, 0, 0), selectedProjectileMask);
            Core.addWeighted(tintedBackground, 0.55, display, 0.45, 0.0, tintedBackground);
            tintedBackground.copyTo(display, selectedProjectileMask);
            tintedBackground.release();
        }

        List<DebugTextAnnotation> annotations = new List<DebugTextAnnotation>();
        annotations.Add(DebugText("Blau gefuellt=Gewinnerflaeche  Rot=andere/verworfen (keine Maskenaufnahme)  Gruen=Teilezuordnung, keine Zusatzkante  Orange=exakte Altmaske  Magenta=Wackelreserve",
            12, 28, 0.52, true, null, 2));
        // The shared Canny legend is shown when at least one candidate has orientation
        // measurements, or when a winner exists.
        bool showSharedCannyContour = candidates.Exists(delegate (ArrowCandidate candidate)
        {
            return candidate.HasOrientationMeasurements;
        });
        // Legend rows start at y=54 below the fixed first row at y=28 and move down 26 pixels per
        // added row. For example, a winner with a contact circle puts the circle legend at
        // 54+26*3=132, or at 158 when the extra Canny row is present.
        int nextLine = 54;
        if (showSharedCannyContour || selectedCandidate != null)
        {
            annotations.Add(DebugText("Hellgrau=Canny-Kanten  Dunkelgruen=Schutzrahmen  Gruen=Austrittsrahmen  Ocker/Tuerkis=Austrittskanten  Rot=Treffer",
                12, nextLine, 0.52, true, null, 2));
            nextLine += 26;
        }
        if (selectedCandidate != null)
        {
            OldArrowOverlapMetrics selectedOverlap = MeasureOldArrowOverlap(selectedCandidate);
            annotations.Add(DebugText(string.Format("Treffpunktmodus={0}  Kontur=gemeinsames Canny-Gesamtobjekt  uebernommene Flaeche={1} Pixel",
                selectedCandidate.ImpactCenterMode, winnerProjectileArea), 12, nextLine, 0.52, true, null, 2));
            nextLine += 26;
            annotations.Add(DebugText(selectedCandidate.BranchDecision, 12, nextLine, 0.52, true, null, 2));
            // The impact type is placed on the same row as the branch decision, just to the right
            // of that text, before nextLine advances.
            AddImpactTypeAnnotation(annotations, selectedCandidate, selectedCandidate.BranchDecision,
                display.cols(), nextLine, 0.52);
            nextLine += 26;
            if (showSharedCannyContour)
            {
                annotations.Add(DebugText("Ocker=gepruefte Kantenpaare  Kleine Magentakreuze=gescheiterter Messversuch  Bestaetigte Schaefte bleiben trotz Feder erhalten",
                    12, nextLine, 0.52, true, null, 2));
                nextLine += 26;
            }
            if (selectedCandidate.ContactCircleDiameter > 0)
            {
                annotations.Add(DebugText(string.Format("Weiss=Tellerkreis D={0:0.00}px  Ocker=Pruefrand/Durchmesser  Tuerkis=Anlagepunkt  Grosses Magentakreuz=max. Kreisabweichung",
                    selectedCandidate.ContactCircleDiameter), 12, nextLine, 0.52, true, null, 2));
                nextLine += 26;
            }
            if (selectedCandidate.HasRejectedContactCircle)
            {
                annotations.Add(DebugText("Orange=verworfener Kreis  Ocker=Pruefrand  Tuerkis=Durchmesser/Anlagepunkt  Grosses Magentakreuz=max. Kreisabweichung; Grund im Log",
                    12, nextLine, 0.52, true, null, 2));
                nextLine += 26;
            }
            annotations.Add(DebugText(string.Format("Altmaske: exakt={0:0.0}%  Reserve={1:0.0}%  ausserhalb={2:0.0}%",
                selectedOverlap.ExactOverlapFraction * 100.0,
                selectedOverlap.WobbleOverlapFraction * 100.0,
                selectedOverlap.OutsideWobbleFraction * 100.0), 12, nextLine, 0.52, true, null, 2));
            nextLine += 26;
            if (selectedCandidate.ImpactCenterMode == "Zwei-Schenkel-Objektaustritt")
            {
                annotations.Add(DebugText("Zwei Schenkel gemeinsam: Treffer mittig zwischen den aeusseren Kanten am gemeinsamen Austritt",
                    12, nextLine, 0.52, true, null, 2));
            }
        }

        // The drawing order puts the winner last so its outline is painted over any overlapping
        // candidates.
        List<ArrowCandidate> debugCandidates = GetDebugCandidatesWinnerLast(candidates, selectedCandidate);
        foreach (ArrowCandidate cand in debugCandidates)
        {
            // Reference identity is used, so a different candidate object with equal values is not
            // treated as the winner.
            bool isSelectedCandidate = System.Object.ReferenceEquals(cand, selectedCandidate);
            DrawArrowCandidateDebug(display, cand, isSelectedCandidate, detectionUsedFallback);
            if (!cand.ShouldDrawDebugLabel)
            {
                continue;
            }
            // Losing candidates smaller than minimumCandidateLabelArea get no text label, but
            // their outline was still drawn above. The winner is always labelled when its label
            // flag is set.
            if (isSelectedCandidate || cand.Area >= minimumCandidateLabelArea)
            {
                annotations.Add(ProjectileDebugLabel(display, cand,
                    (cand.IsCandidate ? cand.CannyDebugLabel : "") + (detectionUsedDirectAbsDiff && cand.IsCandidate ? "AD " : "") + string.Format("{0:0}", cand.Area),
                    GetArrowCandidateDebugColor(cand, isSelectedCandidate, detectionUsedFallback)));
            }
        }
        if (selectedCandidate != null)
        {
            List<Point> impactPointSourceSpace = new List<Point>();
            // The impact centre goes through transformImpactPointToScreenSpace and then
            // transformPointsToWorldSpace before the cross is drawn. The result image uses the
            // same chain for its markers.
            impactPointSourceSpace.Add(transformImpactPointToScreenSpace(selectedCandidate.ImpactCenterWorldSpace));
            Point impactPoint = transformPointsToWorldSpace(impactPointSourceSpace)[0];
            ArrowCandidate.DrawPixelCross(display, impactPoint, new Scalar(0, 255, 255), 1);
        }
        SaveImageWithAnnotations("12-candidates", true, display, annotations, true);
        display.release();
    }

    void AddImpactTypeAnnotation(
        List<DebugTextAnnotation> annotations,
        ArrowCandidate candidate,
        string precedingText,
        int imageWidth,
        double y,
        double scale)
    {
        if (candidate == null)
        {
            return;
        }

        // A circular contact needs both an oriented impact and a positive circle diameter. It
        // takes precedence over the exit-direction text.
        bool hasCircularContact = candidate.HasOrientedImpact &&
            candidate.ContactCircleDiameter > 0;
        string text = hasCircularContact
            ? "Tellertreffer"
            : candidate.GetDebugExitDirection(RotateDebugImages180);
        // The annotation is skipped when the candidate reports no exit direction and there is no
        // circular contact.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Colours are BGR: red for a plate hit, blue for an upward exit, green for any other exit
        // text.
        Scalar color = hasCircularContact
            ? new Scalar(0, 0, 255)
            : text == "Austritt oben" ? new Scalar(255, 0, 0)
            : new Scalar(0, 220, 0);
        if (candidate.HasConfirmedHitFromAbove(RotateDebugImages180))
        {
            text += " / Treffer von oben";
        }

        // The preceding text is drawn at x=12, so starting at 28 plus its width leaves a 16-pixel
        // gap.
        double xValue = 28 + Imgproc.getTextSize(precedingText, Imgproc.FONT_HERSHEY_SIMPLEX, scale, 2, new int[1]).width;
        double textWidth = Imgproc.getTextSize(text, Imgproc.FONT_HERSHEY_SIMPLEX, scale, 2, new int[1]).width;
        double maximumWidth = imageWidth - 12;
        // Text that would run past 12 pixels from the right edge is shrunk. For example, with
        // xValue=828, textWidth=200 and imageWidth=1000, the limit is 988. The text is scaled by
        // 160/200, giving 0.52 to 0.416, and is still drawn. Below a scale of 0.3 it is dropped
        // entirely.
        if (xValue + textWidth > maximumWidth)
        {
            scale *= Math.Max(0, maximumWidth - xValue) / Math.Max(1, textWidth);
            if (scale < 0.3)
            {
                return;
            }
        }
        annotations.Add(DebugText(text, xValue, y, scale, true, color, 2));
    }

    void SaveArrowResultDebugImage(Mat impactFrame, ArrowCandidate selectedCandidate, int oldArrowMinDistance)
    {
        Mat display = new Mat();
        Imgproc.cvtColor(impactFrame, display, Imgproc.COLOR_GRAY2BGR);
        List<DebugTextAnnotation> annotations = new List<DebugTextAnnotation>();
        annotations.Add(DebugText("Rot=Treffer  Gelb=aktive Ausgabe  Ocker/Tuerkis=Austrittskanten  Kreise=fruehere Treffer",
            12, 28, 0.52, true, null, 2));
        AddImpactTypeAnnotation(annotations, selectedCandidate,
            "Rot=Treffer  Gelb=aktive Ausgabe  Ocker/Tuerkis=Austrittskanten  Kreise=fruehere Treffer",
            display.cols(), 28, 0.52);
        if (selectedCandidate != null)
        {
            string modeText = "Treffpunktmodus=" + selectedCandidate.ImpactCenterMode + "  " + selectedCandidate.BranchDecision;
            double textWidth = Imgproc.getTextSize(modeText, Imgproc.FONT_HERSHEY_SIMPLEX, 0.52, 2, new int[1]).width;
            // The mode line is only ever shrunk, never enlarged. For example, on a 1920-pixel-wide
            // image with text 2400 pixels wide, the factor is 1896/2400≈0.79, so the scale is
            // about 0.41.
            double scale = 0.52 * Math.Min(1, Math.Max(1, display.cols() - 24) / Math.Max(1, textWidth));
            annotations.Add(DebugText(modeText, 12, 54, scale, true, null, 2));
        }

        foreach (Point oldImpact in oldImpactsWorldSpace)
        {
            // An earlier impact within half a pixel of the current impact on both axes is skipped,
            // so the new hit is not also drawn as a previous one.
            if (selectedCandidate != null &&
                Math.Abs(oldImpact.x - selectedCandidate.ImpactCenterWorldSpace.x) < 0.5 &&
                Math.Abs(oldImpact.y - selectedCandidate.ImpactCenterWorldSpace.y) < 0.5)
            {
                continue;
            }
            // The red circle of radius oldArrowMinDistance sits at the stored position. The small
            // yellow circle sits at the same point after the screen/world transform chain.
            Imgproc.circle(display, oldImpact, oldArrowMinDistance, new Scalar(0, 0, 255));
            List<Point> oldImpactSourceSpace = new List<Point>();
            oldImpactSourceSpace.Add(transformImpactPointToScreenSpace(oldImpact));
            Point oldImpactPoint = transformPointsToWorldSpace(oldImpactSourceSpace)[0];
            Imgproc.circle(display, oldImpactPoint, 6, new Scalar(0, 255, 255), 1, Imgproc.LINE_AA);
        }

        if (selectedCandidate != null)
        {
            selectedCandidate.DrawResultMarkers(display);
            List<Point> newImpactSourceSpace = new List<Point>();
            newImpactSourceSpace.Add(transformImpactPointToScreenSpace(selectedCandidate.ImpactCenterWorldSpace));
            Point newImpactPoint = transformPointsToWorldSpace(newImpactSourceSpace)[0];
            ArrowCandidate.DrawPixelCross(display, newImpactPoint, new Scalar(0, 255, 255), 1);
        }
        SaveImageWithAnnotations("14-result", true, display, annotations, true);
        display.release();
    }

    void SaveOldArrowMaskDebugImage()
    {
        // Nothing is saved when there is no old-arrow mask yet.
        if (oldArrowMask == null || oldArrowMask.empty())
        {
            return;
        }

        Mat display = BuildOldArrowMaskDebugImage(oldArrowMask, oldArrowCannyContourMask);
        SaveImageWithAnnotations(
            "15-old-mask-after",
            true,
            display,
            new List<DebugTextAnnotation> {
                DebugText("Weiss=frei  Schwarz+Dunkelgrau=exakte Altmaske  Dunkelgrau=gespeicherter Gewinner-Canny-Kern",
                    12, 28, 0.52, true, null, 2)
            },
            true);
        display.release();
    }

    static Mat BuildOldArrowMaskAdditionDebugImage(Mat exactAddition, Mat cannyContourMask)
    {
        if (exactAddition == null || exactAddition.empty())
        {
            return new Mat();
        }
        // The canvas starts white and turns black wherever exactAddition is non-zero.
        Mat display = new Mat(exactAddition.size(), CvType.CV_8UC3, new Scalar(255, 255, 255));
        display.setTo(new Scalar(0, 0, 0), exactAddition);
        // The Canny mask is overlaid only when its dimensions match; otherwise it is ignored and
        // only the black-and-white addition is shown.
        if (cannyContourMask != null && !cannyContourMask.empty() &&
            cannyContourMask.rows() == exactAddition.rows() && cannyContourMask.cols() == exactAddition.cols())
        {
            Mat cannyInsideAddition = new Mat();
            // Only Canny pixels that fall inside the addition are greyed, so Canny edges outside
            // it do not appear.
            Core.bitwise_and(cannyContourMask, exactAddition, cannyInsideAddition);
            display.setTo(new Scalar(96, 96, 96), cannyInsideAddition);
            cannyInsideAddition.release();
        }
        return display;
    }

    static Mat BuildOldArrowMaskDebugImage(Mat exactMask, Mat cannyContourMask)
    {
        if (exactMask == null || exactMask.empty())
        {
            return new Mat();
        }
        // Unlike the addition image, this one turns black where exactMask is zero; the inverted
        // mask selects those pixels.
        Mat display = new Mat(exactMask.size(), CvType.CV_8UC3, new Scalar(255, 255, 255));
        Mat outsideMask = new Mat();
        Core.bitwise_not(exactMask, outsideMask);
        display.setTo(new Scalar(0, 0, 0), outsideMask);
        if (cannyContourMask != null && !cannyContourMask.empty() &&
            cannyContourMask.rows() == exactMask.rows() && cannyContourMask.cols() == exactMask.cols())
        {
            Mat cannyInsideExact = new Mat();
            // The Canny overlay is limited to the zero pixels of exactMask that were blackened
            // above.
            Core.bitwise_and(cannyContourMask, outsideMask, cannyInsideExact);
            display.setTo(new Scalar(96, 96, 96), cannyInsideExact);
            cannyInsideExact.release();
        }
        outsideMask.release();
        return display;
    }

    void SaveExtendedArrowChangeDiagnostics(ArrowChangeDebugData debugData)
    {
        if (debugData == null)
        {
            return;
        }
        // Each diagnostic image is written only when every mask it needs is present, so a partly
        // filled debug record produces a subset of the files.
        if (debugData.WeakMask != null && debugData.MediumMask != null && debugData.StrongMask != null)
        {
            Mat levelDisplay = Mat.zeros(debugData.WeakMask.size(), CvType.CV_8UC3);
            // Levels are painted weak, then medium, then strong. A pixel in several levels
            // therefore shows the strongest level's colour.
            levelDisplay.setTo(new Scalar(255, 0, 0), debugData.WeakMask);
            levelDisplay.setTo(new Scalar(0, 165, 255), debugData.MediumMask);
            levelDisplay.setTo(new Scalar(0, 0, 255), debugData.StrongMask);
            SaveImageWithAnnotations("11-01-absdiff-levels", true, levelDisplay,
                new List<DebugTextAnnotation> {
                    DebugText(string.Format("Blau=schwach  Orange=mittel  Rot=stark  begrenzte Grossflaechen={0}",
                        debugData.RestrictedWeakComponentCount), 12, 28, 0.52, true, null, 2)
                },
                true);
            levelDisplay.release();
        }

        if (debugData.DirectCandidateMask != null && debugData.RejectedDirectMask != null)
        {
            Mat directDisplay = Mat.zeros(debugData.DirectCandidateMask.size(), CvType.CV_8UC3);
            directDisplay.setTo(new Scalar(0, 255, 0), debugData.DirectCandidateMask);
            // Rejected pixels are painted after candidate pixels, so any overlap shows red.
            directDisplay.setTo(new Scalar(0, 0, 255), debugData.RejectedDirectMask);
            SaveImageWithAnnotations("11-02-direct-absdiff-components", true, directDisplay,
                new List<DebugTextAnnotation> {
                    DebugText("Gruen=begrenzte direkte ABS-Diff-Komponente  Rot=Flaeche/Streifen verworfen",
                        12, 28, 0.52, true, null, 2)
                },
                true);
            directDisplay.release();
        }

        if (debugData.LocalStrongPlanAMask != null)
        {
            Mat localDisplay = new Mat();
            Imgproc.cvtColor(debugData.LocalStrongPlanAMask, localDisplay, Imgproc.COLOR_GRAY2BGR);
            SaveImageWithAnnotations("11-03-local-strong-plan-a", true, localDisplay,
                new List<DebugTextAnnotation> {
                    DebugText("Weiss=lokale Projektilflaeche: starker Kern mit direkt verbundenem ABS-Diff",
                        12, 28, 0.52, true, null, 2)
                },
                true);
            localDisplay.release();
        }

        if (debugData.CannyEdges != null)
        {
            Mat houghSource = new Mat();
            Imgproc.cvtColor(debugData.CannyEdges, houghSource, Imgproc.COLOR_GRAY2BGR);
            Mat lines = new Mat();
            // The minimum line length of 50 and the maximum gap of 110 are doubled for the 4K
            // camera, keeping them proportional to the larger image.
            int distanceScale = is4KCamera ? 2 : 1;
            // The Hough transform uses a 1-pixel distance step and a 1-degree angle step, with
            // CalibrationDynamicCannyMaximumLow as its vote threshold.
            Imgproc.HoughLinesP(debugData.CannyEdges, lines, 1,
                Math.PI / 180.0, CalibrationDynamicCannyMaximumLow,
                50 * distanceScale, 110 * distanceScale);
            if (lines.total() > 0)
            {
                // HoughLinesP returns one four-int row per segment (x1, y1, x2, y2). The whole
                // buffer is read at once and walked in steps of four.
                int[] lineData = new int[lines.cols() * lines.rows() * lines.channels()];
                lines.get(0, 0, lineData);
                for (int i = 0; i + 3 < lineData.Length; i += 4)
                {
                    Imgproc.line(houghSource, new Point(lineData[i], lineData[i + 1]),
                        new Point(lineData[i + 2], lineData[i + 3]), new Scalar(0, 255, 0), 1);
                }
            }
            SaveImageWithAnnotations("11-04-canny-hough", true, houghSource,
                new List<DebugTextAnnotation> {
                    DebugText("Weiss=letzte Plan-B-Canny-Grenze  Gruen=Hough-Linie",
                        12, 28, 0.52, true, null, 2)
                },
                true);
            lines.release();
            houghSource.release();
        }
    }

    static void DrawOldArrowMaskBoundary(Mat image, Mat oldMask, Scalar color)
    {
        if (oldMask == null || oldMask.empty())
        {
            return;
        }
        Mat outsideMask = new Mat();
        // The outline traced is that of the zero pixels of oldMask, the same inversion
        // BuildOldArrowMaskDebugImage uses.
        Core.bitwise_not(oldMask, outsideMask);
        Mat contourMask = outsideMask.clone();
        List<MatOfPoint> contours = new List<MatOfPoint>();
        Mat hierarchy = new Mat();
        // RETR_EXTERNAL keeps only outermost contours, so holes inside a region are not outlined.
        Imgproc.findContours(contourMask, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
        Imgproc.drawContours(image, contours, -1, color, 1);
        foreach (MatOfPoint contour in contours)
        {
            contour.release();
        }
        hierarchy.release();
        contourMask.release();
        outsideMask.release();
    }

    DebugTextAnnotation ProjectileDebugLabel(Mat image, ArrowCandidate cand, string text, Scalar color)
    {
        Rect rect = cand.BoundingRect;
        // With 180° rotation the box is mirrored to match the rotated image. For example, x=100
        // and width=50 on a 1920-wide image give 1920-100-50=1770.
        int xValue = RotateDebugImages180 ? image.cols() - rect.x - rect.width : rect.x;
        int yValue = RotateDebugImages180 ? image.rows() - rect.y - rect.height : rect.y;
        Size textSize = Imgproc.getTextSize(text, Imgproc.FONT_HERSHEY_SIMPLEX, 0.75, 1, new int[1]);
        // The label goes 6 pixels right of the box. If it would reach the right edge, it moves to
        // the left of the box. If it then starts left of 0, it is placed at x=6 just below the
        // box.
        int labelX = xValue + rect.width + 6;
        if (labelX + textSize.width >= image.cols())
        {
            labelX = xValue - (int)textSize.width - 6;
        }
        double labelY = yValue + rect.height * 0.5;
        if (labelX < 0)
        {
            labelX = 6;
            labelY = yValue + rect.height + textSize.height + 6;
        }
        return DebugText(text, labelX, labelY, 0.75, true, color, 1);
    }

    static List<ArrowCandidate> GetDebugCandidatesWinnerLast(List<ArrowCandidate> candidates,
        ArrowCandidate selected)
    {
        List<ArrowCandidate> drawCandidates = new List<ArrowCandidate>();
        List<HashSet<long>> pointSetsByCandidate = new List<HashSet<long>>();
        // The winner is placed first so that, when another candidate has an identical boundary,
        // the winner is the one kept.
        List<ArrowCandidate> allCandidates = new List<ArrowCandidate>();
        if (selected != null)
        {
            allCandidates.Add(selected);
        }
        allCandidates.AddRange(candidates);
        foreach (ArrowCandidate candidate in allCandidates)
        {
            // Candidates whose label flag is false are excluded from the list entirely.
            if (!candidate.ShouldDrawDebugLabel || drawCandidates.Contains(candidate))
            {
                continue;
            }
            HashSet<long> pointSet = new HashSet<long>();
            foreach (Point point in candidate.GetObjectBoundaryPoints())
            {
                // Each point is packed as x in the high 32 bits and y in the low 32 bits, so
                // distinct integer coordinates give distinct keys. For example, (3, 5) gives
                // (3<<32)^5.
                pointSet.Add((((long)(int)point.x) << 32) ^ (uint)(int)point.y);
            }
            bool isDuplicate = false;
            for (int i = 0; i < pointSetsByCandidate.Count; i++)
            {
                // The count comparison is a quick reject before the full set comparison.
                // Candidates with exactly the same boundary pixels count as duplicates regardless
                // of order.
                if (pointSet.Count == pointSetsByCandidate[i].Count && pointSet.SetEquals(pointSetsByCandidate[i]))
                {
                    isDuplicate = true;
                    break;
                }
            }
            if (!isDuplicate)
            {
                drawCandidates.Add(candidate);
                pointSetsByCandidate.Add(pointSet);
            }
        }
        if (selected != null)
        {
            // The winner is moved to the end so it is drawn last. It is appended even when its
            // label flag excluded it above.
            drawCandidates.Remove(selected);
            drawCandidates.Add(selected);
        }
        return drawCandidates;
    }

    void DrawArrowCandidateDebug(Mat image, ArrowCandidate cand,
        bool isSelectedCandidate, bool isFallbackPass)
    {
        Scalar color = GetArrowCandidateDebugColor(cand, isSelectedCandidate, isFallbackPass);
        cand.drawOnImage(image, isSelectedCandidate, false, color);
    }

    Scalar GetArrowCandidateDebugColor(ArrowCandidate cand, bool isSelectedCandidate, bool isFallbackPass)
    {
        return cand.GetDebugLabelColor(isSelectedCandidate);
    }

    static bool EnableLocalNormalizedArrowFallback()
    {
        // Always returns false, so any caller that tests it takes the false branch.
        return false;
    }

    void ApplyProjectionAreaMask(Mat image, int borderWidthScreenSpace = 0)
    {
        // When no mask can be built, the image is returned unchanged rather than blanked.
        Mat recognitionMask = GetRecognitionAreaMask(image.size(), borderWidthScreenSpace);
        if (recognitionMask == null)
        {
            return;
        }

        // The AND runs in place, zeroing every pixel outside the recognition area.
        Core.bitwise_and(image, recognitionMask, image);
    }

    /// <summary>
    /// Both masks are cleared together. The recognition mask is intersected with the shooting mask
    /// and its cache check does not look at the shooting corners, so it must be rebuilt whenever
    /// the shooting mask is.
    /// </summary>
    void ResetShootingAreaMask()
    {
        recognitionAreaMask?.release();
        recognitionAreaMask = null;
        recognitionAreaCorners = null;
        shootingAreaMask?.release();
        shootingAreaMask = null;
        shootingAreaCorners = null;
    }

    Mat GetShootingAreaMask(Size imageSize)
    {
        // A mask needs exactly four corners and a non-empty perspective transform; otherwise null
        // is returned.
        if (cornersWorldSpace == null || cornersWorldSpace.Count != 4 || PerspectiveTransform == null || PerspectiveTransform.empty())
        {
            return null;
        }

        // The cached mask is rebuilt when the image size changes or when any corner coordinate
        // differs exactly from the stored copy.
        bool cornersChanged = shootingAreaMask == null ||
            shootingAreaCorners == null ||
            shootingAreaMask.cols() != (int)imageSize.width ||
            shootingAreaMask.rows() != (int)imageSize.height;
        for (int i = 0; !cornersChanged && i < 4; i++)
        {
            cornersChanged = shootingAreaCorners[i].x != cornersWorldSpace[i].x ||
                shootingAreaCorners[i].y != cornersWorldSpace[i].y;
        }
        if (!cornersChanged)
        {
            return shootingAreaMask;
        }

        ResetShootingAreaMask();
        shootingAreaMask = Mat.zeros(imageSize, CvType.CV_8UC1);
        // The corners are copied into new Points, so later changes to cornersWorldSpace are
        // detected by the comparison above.
        shootingAreaCorners = cornersWorldSpace.ConvertAll(p => new Point(p.x, p.y)).ToArray();

        // fillPoly joins points in the order given, so the stored corners are used in the order 0,
        // 1, 3, 2.
        Point[] corners = {
            shootingAreaCorners[0],
            shootingAreaCorners[1],
            shootingAreaCorners[3],
            shootingAreaCorners[2]
        };
        // The coordinates are rounded before being stored as integer polygon points, rather than
        // truncated.
        using (MatOfPoint maskArea = new MatOfPoint(Array.ConvertAll(corners,
                p => new Point(Math.Round(p.x), Math.Round(p.y)))))
        {
            Imgproc.fillPoly(shootingAreaMask, new List<MatOfPoint> { maskArea }, new Scalar(255));
        }

        Debug.Log("Shared shooting area mask created: white checks and differences; inset=0px");
        return shootingAreaMask;
    }

    Mat GetRecognitionAreaMask(Size imageSize, int borderWidthScreenSpace = 0)
    {
        Mat sourceBounds = GetShootingAreaMask(imageSize);
        if (sourceBounds == null)
        {
            return null;
        }
        // The recognition area is inset by at least 10 screen pixels.
        int totalBorder = Math.Max(10, borderWidthScreenSpace);
        // The cache is keyed on the border and the screen size. ResetShootingAreaMask nulls the
        // mask to force a rebuild.
        if (recognitionAreaMask != null &&
            recognitionAreaBorder == totalBorder &&
            recognitionScreenWidth == screenWidth &&
            recognitionScreenHeight == screenHeight)
        {
            return recognitionAreaMask;
        }

        recognitionAreaMask?.release();
        recognitionAreaMask = Mat.zeros(imageSize, CvType.CV_8UC1);
        recognitionAreaCorners = null;
        recognitionAreaBorder = totalBorder;
        recognitionScreenWidth = screenWidth;
        recognitionScreenHeight = screenHeight;

        // If the screen is no wider or taller than twice the border, the mask stays all zero and
        // ApplyProjectionAreaMask blanks the whole image. For example, a border of 10 with
        // screenWidth 20 does this.
        if (screenWidth <= totalBorder * 2 || screenHeight <= totalBorder * 2)
        {
            return recognitionAreaMask;
        }

        // The safety border is applied in screen space, complete for every corner.
        List<Point> recognitionCornersSourceSpace;
        using (Mat screenToCapture = PerspectiveTransform.inv())
        {
            // The inset rectangle is built in screen coordinates and mapped back through the
            // inverse perspective transform. On a 1920x1080 screen with border 10, its corners are
            // (10,10), (1910,10), (1910,1070) and (10,1070), already in perimeter order.
            recognitionCornersSourceSpace = transformPoints(new List<Point> {
                new Point(totalBorder, totalBorder),
                new Point(screenWidth - totalBorder, totalBorder),
                new Point(screenWidth - totalBorder, screenHeight - totalBorder),
                new Point(totalBorder, screenHeight - totalBorder)
            }, screenToCapture);
        }

        recognitionAreaCorners = recognitionCornersSourceSpace.ConvertAll(
            p => new Point(Math.Round(p.x), Math.Round(p.y))).ToArray();
        using (MatOfPoint recognitionArea = new MatOfPoint(recognitionAreaCorners))
        {
            Imgproc.fillPoly(recognitionAreaMask, new List<MatOfPoint> { recognitionArea }, new Scalar(255));
        }

        // The intersection keeps the recognition area inside the shooting area even where the
        // mapped inset would extend beyond it.
        Core.bitwise_and(recognitionAreaMask, shootingAreaMask, recognitionAreaMask);
        Debug.Log(string.Format(
            "Recognition area mask created: ABS-diff ownership, primary, secondary and candidates; inset={0}px screen space; markerOuterInset={1}px; no small-arrow expansion",
            totalBorder, 10));
        return recognitionAreaMask;
    }
}
