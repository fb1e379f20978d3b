/*
 * Builds binary change masks for arrow detection from frame differences and draws them back onto
 * images. Most helpers share one pattern: find the external contours of a mask, fill each one,
 * then AND it with the source mask to get that component's exact pixels, and keep or reject it by
 * overlap with seeds or by its shape. BuildLegacyPrimaryArrowChangeEdgeMask combines Canny edges
 * with a percentile-thresholded difference, sorting components into compact, elongated and
 * rejected groups. GetMaskedDifferencePercentile supplies its threshold. Results go into Mats the
 * caller passes in, and the temporary Mats and contours made here are released before each method
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;
using UnityEngine;
using static OpenCVForUnity.CoreModule.Core;
using Rect = OpenCVForUnity.CoreModule.Rect;

public partial class SmartCamera
{
	// Expands strong seeds through weaker plausible arrow-partition differences.
	private int BuildStrongSeededLocalArrowMask(Mat directCandidateMask, Mat strongMask, Mat weakSupport, Mat outputMask)
	{
		// outputMask is reallocated and zeroed, so the early return below still leaves an all-zero
		// mask and reports 0 components.
		outputMask.create(directCandidateMask.size(), CvType.CV_8UC1);
		outputMask.setTo(new Scalar(0));
		if (countNonZero(directCandidateMask) == 0 || countNonZero(strongMask) == 0)
		{
			return 0;
		}

		// A 3x3 dilation of the strong mask lets a candidate component count as seeded when a
		// strong pixel lies on it or touches it diagonally or orthogonally.
		Mat strongSupport = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(3, 3));
		Mat strongSupportMask = new Mat();
		Imgproc.dilate(strongMask, strongSupportMask, strongSupport);
		// findContours is given a clone, so directCandidateMask stays intact for the per-component
		// AND below.
		Mat contourMask = directCandidateMask.clone();
		List<MatOfPoint> contours = new List<MatOfPoint>();
		Mat hierarchy = new Mat();
		Imgproc.findContours(contourMask, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
		Mat componentMask = Mat.zeros(directCandidateMask.size(), CvType.CV_8UC1);
		Mat overlap = new Mat();
		int retainedComponents = 0;
		foreach (MatOfPoint contour in contours)
		{
			componentMask.setTo(new Scalar(0));
			// Filling the external contour also fills any holes, and ANDing with the candidate
			// mask removes them again, so componentMask holds exactly that component's pixels.
			Imgproc.drawContours(componentMask, new List<MatOfPoint> { contour }, -1, new Scalar(255), -1);
			bitwise_and(componentMask, directCandidateMask, componentMask);
			bitwise_and(componentMask, strongSupportMask, overlap);
			if (countNonZero(overlap) > 0)
			{
				bitwise_or(outputMask, componentMask, outputMask);
				retainedComponents++;
			}
		}
		if (retainedComponents > 0)
		{
			Mat weakSupportElement = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(3, 3));
			Mat expanded = new Mat();
			Mat restrictedSupport = new Mat();
			// Each pass adds only weakSupport pixels next to the current mask, so growth follows
			// weak paths for at most three pixels. A weak pixel four steps from every retained
			// pixel is never reached. The returned count reflects seeded components only, not this
			// growth.
			for (int pass = 0; pass < 3; pass++)
			{
				Imgproc.dilate(outputMask, expanded, weakSupportElement);
				bitwise_and(expanded, weakSupport, restrictedSupport);
				bitwise_or(outputMask, restrictedSupport, outputMask);
			}
			weakSupportElement.release(); expanded.release(); restrictedSupport.release();
		}
		strongSupport.release(); strongSupportMask.release(); contourMask.release(); hierarchy.release();
		componentMask.release(); overlap.release();
		foreach (MatOfPoint contour in contours) { contour.release(); }
		return retainedComponents;
	}

	private static void BuildNoiseAdaptiveDifferenceMask(
		Mat difference,
		Mat temporalNoise,
		Mat scoringMask,
		double scalarFloor,
		double noiseMargin,
		Mat outputMask)
	{
		Mat scalarMask = new Mat();
		// THRESH_BINARY keeps values strictly above the threshold, so floor minus 0.5 keeps
		// integer differences at or above scalarFloor; a floor of 12 gives 11.5, which passes 12
		// and drops 11.
		Imgproc.threshold(difference, scalarMask, scalarFloor - 0.5d, 255d, Imgproc.THRESH_BINARY);
		// With a null or empty noise image, only the scalar floor and the scoring mask apply.
		if (temporalNoise != null && !temporalNoise.empty())
		{
			Mat noiseThreshold = new Mat();
			Mat noiseMask = new Mat();
			// Per-pixel gate: the difference must exceed noise times ImpactNoiseScale plus
			// noiseMargin. For example, noise 4, scale 2 and margin 3 would require a difference
			// above 11 at that pixel.
			Core.multiply(temporalNoise, new Scalar(ImpactNoiseScale), noiseThreshold);
			Core.add(noiseThreshold, new Scalar(noiseMargin), noiseThreshold);
			Core.compare(difference, noiseThreshold, noiseMask, Core.CMP_GT);
			Core.bitwise_and(scalarMask, noiseMask, scalarMask);
			noiseThreshold.release(); noiseMask.release();
		}
		bitwise_and(scalarMask, scoringMask, outputMask);
		scalarMask.release();
	}

	private static void GrowMaskWithinSupport(Mat seeds, Mat support, Mat output, int maximumRadius)
	{
		// Seeds outside support are dropped before any growth, so seeds that never touch support
		// give an empty output.
		bitwise_and(seeds, support, output);
		if (countNonZero(output) == 0 || maximumRadius <= 0)
		{
			return;
		}

		// A rectangular 3x3 element grows the mask by one pixel per pass in all eight directions,
		// and the AND keeps the growth inside support.
		Mat element = Imgproc.getStructuringElement(Imgproc.MORPH_RECT, new Size(3, 3));
		Mat expanded = new Mat();
		int previousPixels = countNonZero(output);
		for (int pass = 0; pass < maximumRadius; pass++)
		{
			Imgproc.dilate(output, expanded, element);
			bitwise_and(expanded, support, expanded);
			bitwise_or(output, expanded, output);
			int currentPixels = countNonZero(output);
			// The loop stops early once a pass adds nothing. For example, a single seed at one end
			// of a one-pixel-wide support line with radius 4 covers 5 pixels.
			if (currentPixels == previousPixels)
			{
				break;
			}
			previousPixels = currentPixels;
		}
		expanded.release(); element.release();
	}

	/// <summary>
	/// Retains candidate connected components only when they overlap a preserved seed mask. Confident
	/// swept-route references deliberately avoid expanding a small seed into an implausibly large component
	/// filled by an unrelated moving subject; uncertain references retain the previous recall-oriented behavior.
	/// </summary>
	private static int RetainSeededChangeComponents(
		Mat supportMask,
		Mat seedMask,
		Mat outputMask,
		int maximumWholeComponentPixels = 0,
		int restrictedGrowthRadius = 0,
		double minimumSeedCoverage = 0d)
	{
		// The output must represent only this invocation.
		outputMask.create(supportMask.size(), CvType.CV_8UC1);
		outputMask.setTo(new Scalar(0));
		if (countNonZero(supportMask) == 0 || countNonZero(seedMask) == 0)
		{
			return 0;
		}

		Mat contourMask = supportMask.clone();
		List<MatOfPoint> contours = new List<MatOfPoint>();
		Mat hierarchy = new Mat();
		Imgproc.findContours(contourMask, contours, hierarchy, Imgproc.RETR_EXTERNAL, Imgproc.CHAIN_APPROX_SIMPLE);
		Mat componentMask = Mat.zeros(supportMask.size(), CvType.CV_8UC1);
		Mat seedOverlap = new Mat();
		Mat restrictedSupport = new Mat();
		int retainedComponents = 0;
		Mat restrictedSupportElement = null;
		if (restrictedGrowthRadius > 0)
		{
			// The growth radius becomes an odd ellipse diameter; radius 2 gives a 5x5 element.
			int elementSize = restrictedGrowthRadius * 2 + 1;
			restrictedSupportElement = Imgproc.getStructuringElement(
				Imgproc.MORPH_ELLIPSE,
				new Size(elementSize, elementSize));
		}
		foreach (MatOfPoint contour in contours)
		{
			componentMask.setTo(new Scalar(0));
			Imgproc.drawContours(componentMask, new List<MatOfPoint> { contour }, -1, new Scalar(255), -1);
			bitwise_and(componentMask, supportMask, componentMask);
			bitwise_and(componentMask, seedMask, seedOverlap);
			int seedPixels = countNonZero(seedOverlap);
			if (seedPixels > 0)
			{
				int componentPixels = countNonZero(componentMask);
				// The restricted branch needs all four conditions. With the default zeros, every
				// seeded component is kept whole. For example, a 1000-pixel component with 20 seed
				// pixels has coverage 0.02; with a 500-pixel limit and 0.1 minimum coverage, only
				// its seeds dilated by the radius and clipped to the component are kept.
				if (maximumWholeComponentPixels > 0
					&& componentPixels > maximumWholeComponentPixels
					&& seedPixels / Math.Max(1, (double)componentPixels) < minimumSeedCoverage
					&& restrictedSupportElement != null)
				{
					Imgproc.dilate(seedOverlap, restrictedSupport, restrictedSupportElement);
					bitwise_and(restrictedSupport, componentMask, restrictedSupport);
					bitwise_or(outputMask, restrictedSupport, outputMask);
					retainedComponents++;
				}
				else
				{
					bitwise_or(outputMask, componentMask, outputMask);
					retainedComponents++;
				}
			}
			// Each contour is released as soon as its component is processed, because the contours
			// are not used after this loop.
			contour.release();
		}

		contourMask.release(); hierarchy.release(); componentMask.release();
		seedOverlap.release(); restrictedSupport.release();
		restrictedSupportElement?.release();
		return retainedComponents;
	}


	private void BuildLegacyPrimaryArrowChangeEdgeMask(
		Mat previousFrame,
		Mat changedFrame,
		Mat difference,
		Mat edges,
		Mat elongatedSupport)
	{
		// difference, edges and elongatedSupport are outputs; edges starts as Canny run on the
		// absolute difference, not on either frame.
		absdiff(previousFrame, changedFrame, difference);
		Imgproc.Canny(difference, edges,
			CannyThresholdA, CannyThresholdB, CannyApertureSize, CannyUseL2Gradient);
		elongatedSupport.create(difference.size(), CvType.CV_8UC1);
		elongatedSupport.setTo(new Scalar(0));
		// When no shooting area mask exists, a full-frame mask is made here, and only that locally
		// made mask is released at the end.
		Mat shootingMask = GetShootingAreaMask(difference.size());
		bool allocatedShootingMask = shootingMask == null;
		if (shootingMask == null)
		{
			shootingMask = new Mat(difference.size(), CvType.CV_8UC1, new Scalar(255));
		}
		Rect usableRect = GetMaskBoundingRect(shootingMask, difference.width(), difference.height());
		// The usable pixel count is kept at least 1, so the area limits derived from it stay
		// positive.
		int usablePixels = Math.Max(1, countNonZero(shootingMask));
		bitwise_and(edges, shootingMask, edges);
		SaveImage("2a-canny-primary", true, edges);

		Mat directSimpleMask = Mat.zeros(difference.size(), CvType.CV_8UC1);
		Mat compactMask = Mat.zeros(difference.size(), CvType.CV_8UC1);
		Mat elongatedMask = Mat.zeros(difference.size(), CvType.CV_8UC1);
		Mat rejectedMask = Mat.zeros(difference.size(), CvType.CV_8UC1);
		double difference995 = GetMaskedDifferencePercentile(difference, shootingMask, 0.995d);
		// The direct threshold is the masked 99.5th percentile plus 3, clamped to 1..255; a
		// percentile of 20 gives 23, and thresholding at 22.5 keeps differences of 23 and above.
		double compactAbsdiffThreshold = ClampDouble(difference995 + 3d, 1d, 255d);
		int compactAccepted = 0;
		int elongatedAccepted = 0;
		int rejectedCandidates = 0;

		Imgproc.threshold(difference, directSimpleMask,
			compactAbsdiffThreshold - 0.5d, 255d, Imgproc.THRESH_BINARY);
		bitwise_and(directSimpleMask, shootingMask, directSimpleMask);

		Mat contourMask = directSimpleMask.clone();
		List<MatOfPoint> contours = new List<MatOfPoint>();
		Mat hierarchy = new Mat();
		Imgproc.findContours(
			contourMask,
			contours,
			hierarchy,
			Imgproc.RETR_EXTERNAL,
			Imgproc.CHAIN_APPROX_SIMPLE);
		Mat componentMask = Mat.zeros(difference.size(), CvType.CV_8UC1);
		// Each size limit scales with the usable area or rectangle but has a floor; for example,
		// the compact area is never below 64 pixels and the compact width and height never below
		// 12.
		double compactMaximumArea = Math.Max(
			64d, usablePixels * ImpactCompactMaximumAreaPercent);
		double compactMaximumWidth = Math.Max(12d, usableRect.width * ImpactCompactMaximumDimensionPercent);
		double compactMaximumHeight = Math.Max(12d, usableRect.height * ImpactCompactMaximumDimensionPercent);
		double elongatedMaximumArea = Math.Max(
			256d, usablePixels * ImpactElongatedMaximumAreaPercent);
		double elongatedMaximumSpan = Math.Max(
			CalibrationReferenceUsableCoverage,
			Math.Max(usableRect.width, usableRect.height) * ImpactElongatedMaximumSpanPercent);
		double elongatedMaximumThickness = Math.Max(
			8d,
			Math.Min(usableRect.width, usableRect.height)
				* ImpactElongatedMaximumThicknessPercent);
		List<ImpactDirectComponentInfo> components =
			new List<ImpactDirectComponentInfo>();
		int horizontalBandLikeCount = 0;
		foreach (MatOfPoint contour in contours)
		{
			Rect boundingBox = Imgproc.boundingRect(contour);
			if (boundingBox.width <= 0 || boundingBox.height <= 0)
			{
				continue;
			}
			componentMask.setTo(new Scalar(0));
			Imgproc.drawContours(
				componentMask,
				new List<MatOfPoint> { contour },
				-1,
				new Scalar(255),
				-1);
			bitwise_and(componentMask, directSimpleMask, componentMask);
			int componentPixels = countNonZero(componentMask);
			// The axis-aligned aspect ratio guards against a zero-sized side; a 30x10 box gives 3.
			// Compact components are only possible in SmallArrowMode.
			double shortSide = Math.Max(
				1d,
				(double)Math.Min(boundingBox.width, boundingBox.height));
			double aspectRatio = Math.Max(boundingBox.width, boundingBox.height) / shortSide;
			bool isCompact = Singleton<GlobalSettings>.Instance.SmallArrowMode
				&& componentPixels >= ImpactCompactMinimumPixels
				&& componentPixels <= compactMaximumArea
				&& boundingBox.width <= compactMaximumWidth
				&& boundingBox.height <= compactMaximumHeight
				&& aspectRatio <= ImpactCompactMaximumAspectRatio;
			// The rotated minimum-area box measures length and thickness regardless of the
			// component's orientation.
			MatOfPoint2f points = new MatOfPoint2f(contour.toArray());
			RotatedRect rotatedBounds = Imgproc.minAreaRect(points);
			double longSideLength = Math.Max(
				rotatedBounds.size.width,
				rotatedBounds.size.height);
			double shortSideLength = Math.Max(
				1d,
				Math.Min(rotatedBounds.size.width, rotatedBounds.size.height));
			double bandAngle = rotatedBounds.angle;
			// The angle is shifted so it follows the long side before it is normalized.
			if (rotatedBounds.size.width < rotatedBounds.size.height) { bandAngle += 90d; }
			bandAngle = NormalizeStripeAngle(bandAngle);
			// This is the long side projected onto the horizontal, as a percentage of the usable
			// width; a 200-pixel side at angle 0 in a 400-pixel-wide area gives 50.
			double horizontalRunPercent = Math.Abs(Math.Cos(
				bandAngle * Math.PI / 180d)) * longSideLength * 100d
				/ Math.Max(1d, usableRect.width);
			bool horizontalBandLike = Math.Abs(bandAngle) <= 28d
				&& horizontalRunPercent >= ImpactElongatedHorizontalRunPercent;
			// A horizontal band spanning a large share of the usable width is field-spanning;
			// it does not count towards the bounded horizontal stripe family.
			bool horizontalBandFamilyExtent = horizontalBandLike
				&& horizontalRunPercent >= ImpactElongatedFieldSpanningRunPercent;
			bool isElongated = componentPixels >= 4
				&& componentPixels <= elongatedMaximumArea
				&& longSideLength <= elongatedMaximumSpan
				&& shortSideLength <= elongatedMaximumThickness
				&& longSideLength / shortSideLength >= ImpactElongatedMinimumAspectRatio;
			points.release();
			// Classification and acceptance are separate passes, because acceptance needs the
			// stripe family count, which is only known after every component has been seen.
			components.Add(new ImpactDirectComponentInfo
			{
				Contour = contour,
				IsCompact = isCompact,
				IsElongated = isElongated,
				IsHorizontalBandLike = horizontalBandLike,
				IsFieldSpanningBand = horizontalBandFamilyExtent
			});
			if (isElongated && horizontalBandLike && !horizontalBandFamilyExtent)
			{
				horizontalBandLikeCount++;
			}
		}
		// Three or more bounded elongated horizontal bands form a stripe family; its
		// horizontal members are then rejected instead of being accepted as elongated
		// components. Field-spanning bands are always rejected.
		bool orthogonalStripeFamily = horizontalBandLikeCount >= ImpactElongatedStripeFamilyMinimum;
		foreach (ImpactDirectComponentInfo component in components)
		{
			MatOfPoint contour = component.Contour;
			// The compact check comes first, so a component that is both compact and elongated
			// ends up in the compact mask.
			if (component.IsCompact)
			{
				Mat compactDetailTarget = compactMask;
				List<MatOfPoint> compactContours = new List<MatOfPoint>();
				compactContours.Add(contour);
				Imgproc.drawContours(compactDetailTarget, compactContours, -1, new Scalar(255), -1);
				compactAccepted++;
				continue;
			}
			if (component.IsElongated
				&& !component.IsFieldSpanningBand
				&& (!orthogonalStripeFamily || !component.IsHorizontalBandLike))
			{
				Mat elongatedMaskTarget = elongatedMask;
				List<MatOfPoint> elongatedContours = new List<MatOfPoint>();
				elongatedContours.Add(contour);
				Imgproc.drawContours(
					elongatedMaskTarget,
					elongatedContours,
					-1,
					new Scalar(255),
					-1);
				elongatedAccepted++;
				continue;
			}
			Mat rejectedMaskTarget = rejectedMask;
			List<MatOfPoint> rejectedContours = new List<MatOfPoint>();
			rejectedContours.Add(contour);
			Imgproc.drawContours(
				rejectedMaskTarget,
				rejectedContours,
				-1,
				new Scalar(255),
				-1);
			rejectedCandidates++;
		}

		// Filled contours can include hole pixels, and these ANDs restrict each group to pixels
		// that actually passed the threshold.
		bitwise_and(compactMask, directSimpleMask, compactMask);
		bitwise_and(elongatedMask, directSimpleMask, elongatedMask);
		bitwise_and(rejectedMask, directSimpleMask, rejectedMask);
		if (Singleton<GlobalSettings>.Instance.SmallArrowMode)
		{
			// Only compact components are merged into edges; elongated ones reach the caller
			// through elongatedSupport instead.
			bitwise_or(edges, compactMask, edges);
		}
		elongatedMask.copyTo(elongatedSupport);
		componentMask.release(); contourMask.release(); hierarchy.release();
		foreach (MatOfPoint contour in contours)
		{
			contour.release();
		}
		SaveImage("2c-absdiff-direct-threshold", true, directSimpleMask);
		SaveImage("2d-absdiff-compact-components", true, compactMask);
		SaveImage("2e-absdiff-rejected-components", true, rejectedMask);
		SaveImage("2f-absdiff-elongated-components", true, elongatedMask);
		// The logged output pixels are counted after the compact merge, so they include both Canny
		// edges and compact pixels.
		int outputPixels = countNonZero(edges);
		Debug.Log(string.Format(
			"Arrow ABS diff simple primary: canny={0}/{1} " +
			"p99.5={2:0.0} compactThreshold={3:0.0} compactAccepted={4} " +
			"elongatedAccepted={5} horizontalFamily={6} repeatedHorizontalFamily={7} rejected={8} " +
			"outputPixels={9}",
			CannyThresholdA,
			CannyThresholdB,
			difference995,
			compactAbsdiffThreshold,
			compactAccepted,
			elongatedAccepted,
			horizontalBandLikeCount,
			orthogonalStripeFamily,
			rejectedCandidates,
			outputPixels));
		DetectionPerformanceLog.Add(
			"post simple canny and compact absdiff supplement");
		directSimpleMask.release(); compactMask.release();
		elongatedMask.release(); rejectedMask.release();
		if (allocatedShootingMask)
		{
			shootingMask.release();
		}
	}


	private static double GetMaskedDifferencePercentile(
		Mat difference,
		Mat mask,
		double percentile)
	{
		Mat histogram = new Mat();
		MatOfInt channels = new MatOfInt(0);
		MatOfInt histSize = new MatOfInt(256);
		MatOfFloat rangesMat = new MatOfFloat(0f, 256f);
		List<Mat> images = new List<Mat> { difference };
		// The histogram has 256 bins over 0..256 on channel 0, counting only pixels inside the
		// mask, so the bin sum equals the masked pixel count.
		Imgproc.calcHist(images, channels, mask, histogram, histSize, rangesMat);
		double totalPixels = Core.sumElems(histogram).val[0];
		double result = GetHistogramPercentile(
			histogram, totalPixels, percentile);
		histogram.release(); channels.release(); histSize.release(); rangesMat.release();
		return result;
	}


	private static MatOfPoint OffsetContour(
		MatOfPoint contour,
		int offsetX,
		int offsetY)
	{
		// The points are copied into a new MatOfPoint that the caller must release; with an ROI
		// origin of (100,50), the point (3,4) becomes (103,54).
		MatOfPoint offsetContour = new MatOfPoint();
		var points = contour.toList();
		for (int i = 0; i < points.Count; i++)
		{
			points[i] = new Point(points[i].x + offsetX, points[i].y + offsetY);
		}
		offsetContour.fromList(points);
		return offsetContour;
	}


	private static void DrawOffsetMaskContours(
		Mat image,
		Mat roiMask,
		Rect roiRect,
		Scalar color,
		int thickness = 1)
	{
		// A null or empty mask draws nothing.
		if (roiMask == null || roiMask.empty())
		{
			return;
		}
		Mat contourMask = roiMask.clone();
		List<MatOfPoint> roiContours = new List<MatOfPoint>();
		List<MatOfPoint> offsetContours = new List<MatOfPoint>();
		Mat hierarchy = new Mat();
		Imgproc.findContours(
			contourMask,
			roiContours,
			hierarchy,
			Imgproc.RETR_EXTERNAL,
			Imgproc.CHAIN_APPROX_SIMPLE);
		foreach (MatOfPoint contour in roiContours)
		{
			offsetContours.Add(OffsetContour(contour, roiRect.x, roiRect.y));
		}
		// Outlines of the ROI mask's external contours are drawn at full-image positions; a
		// negative thickness fills them, as usual in OpenCV.
		Imgproc.drawContours(image, offsetContours, -1, color, thickness);
		foreach (MatOfPoint contour in roiContours)
		{
			contour.release();
		}
		foreach (MatOfPoint contour in offsetContours)
		{
			contour.release();
		}
		contourMask.release(); hierarchy.release();
	}

}
