/*
 * Measures an arrow candidate's shafts from image evidence and adds public entry points for
 * closing gaps in Canny contours and for checking how well the object contour covers the
 * difference image. PrepareShaftPixels copies a padded crop of the difference image, and
 * optionally a before-minus-after darkening image, into fields that ShaftPixel and
 * HasShaftInterior read. Because of this, it has to run before any pixel test.
 * HasPairedShaftBoundaries cuts cross-sections along an exit branch and pairs contour crossings
 * into shaft edges. When no pixel crop exists, it accepts those pairs through GetBodyIntervals
 * instead. TryMergeMeasuredExitShafts and TrySeparateMeasuredShafts turn the measured sections
 * into fitted axes and median widths.
 */
using System;
using System.Collections.Generic;
using OpenCVForUnity.ImgprocModule;
using OpenCVForUnity.CoreModule;

public partial class ArrowCandidate
{
    /// <summary>
    /// Merges two nearly collinear arms into one. The arms must be within 4 degrees of each other,
    /// their widths must be close, and the gap between them must be small. Each centerline endpoint
    /// must also lie near the other arm's line. The pooled measurements are ordered along the first
    /// arm's axis, de-duplicated and thinned to at most 12 sections, and then refitted. On false,
    /// merged is just first.
    /// </summary>
    private static bool TryMergeMeasuredExitShafts(PhysicalVArm first,PhysicalVArm second,out PhysicalVArm merged)
    {
        merged=first;
        double scale=Math.Min(first.Width,second.Width);
        if (GetUndirectedLineAngleDegrees(first.CenterLine,second.CenterLine)>4.0||
            Math.Abs(first.Width-second.Width)>Math.Max(1.0,scale*0.35)||
            GetCollinearSegmentGap(first.CenterLine,second.CenterLine)>Math.Max(4.0,scale*3.0)) return false;
        // Uses a lateral tolerance of 35% of the narrower width, but never less than half a pixel.
        // For widths 4 and 5, that gives 1.4 px.
        double maxDistance=Math.Max(0.5,scale*0.35);
        foreach (Point endpoint in new[]{first.CenterLine.A,first.CenterLine.B}) if (DistancePointToLine(endpoint,second.CenterLine.A,second.CenterLine.B)>maxDistance) return false;
        foreach (Point endpoint in new[]{second.CenterLine.A,second.CenterLine.B}) if (DistancePointToLine(endpoint,first.CenterLine.A,first.CenterLine.B)>maxDistance) return false;
        var combined=new List<LineSegment>(first.Measurements); combined.AddRange(second.Measurements);
        LineSegment axis=first.CenterLine; double length=Distance(axis.A,axis.B);
        if (length<1.0) return false;
        double dx=(axis.B.x-axis.A.x)/length, dy=(axis.B.y-axis.A.y)/length;
        // Orders sections by projecting each midpoint onto the first arm's unit axis.
        combined.Sort((a,b)=>{Point ma=GetLineMidpoint(a),mb=GetLineMidpoint(b);return (ma.x*dx+ma.y*dy).CompareTo(mb.x*dx+mb.y*dy);});
        // Drops a section when its midpoint is within max(0.75, half the narrower width) of the
        // last kept one. This removes overlapping measurements taken from both arms.
        var unique=new List<LineSegment>(); foreach (LineSegment segment in combined) if (unique.Count==0||Distance(GetLineMidpoint(unique[unique.Count-1]),GetLineMidpoint(segment))>=Math.Max(0.75,scale*0.5)) unique.Add(segment);
        var sampled=new List<LineSegment>(); int count=Math.Min(12,unique.Count); if (count<3) return false;
        // Takes evenly spaced indices that always include the first and last sections. With 20
        // unique sections and 12 samples, index 1 maps to round(19/11) = 2, and index 11 maps to
        // 19.
        for (int index=0;index<count;index++) sampled.Add(unique[(int)Math.Round(index*(unique.Count-1.0)/(count-1))]);
        var centers=new List<Point>();var widths=new List<double>();var firstEndpoints=new List<Point>();var secondEndpoints=new List<Point>();
        foreach (LineSegment segment in sampled)
        {
            centers.Add(GetLineMidpoint(segment));widths.Add(Distance(segment.A,segment.B));
            // Orders each section's endpoints by their signed side of the axis. This keeps one
            // edge line on one side and the other edge on the other side.
            Point a=segment.A,b=segment.B; if (-a.x*dy+a.y*dx>-b.x*dy+b.y*dx) { var temporary=a;a=b;b=temporary; }
            firstEndpoints.Add(a);secondEndpoints.Add(b);
        }
        // Uses the upper median width, widths[Count/2]. For four widths, that is the third
        // smallest.
        widths.Sort(); merged=new PhysicalVArm(FitMeasuredLine(centers),FitMeasuredLine(firstEndpoints),FitMeasuredLine(secondEndpoints),widths[widths.Count/2],false){Measurements=sampled};
        return true;
    }

    /// <summary>
    /// Clears the shaft buffers first, so a candidate with no difference evidence leaves all three
    /// fields null. Callers test shaftPixels for null to choose between pixel mode and contour
    /// mode.
    /// </summary>
    private void PrepareShaftPixels()
    {
        shaftPixels=null;shaftDarkening=null;shaftPixelBounds=null;
        if (DifferenceEvidence==null||DifferenceEvidence.empty()) return;
        // Pads the bounding box by twice the body width, with at least 4 px, so that samples
        // beyond a shaft's edges still fall inside the crop. The pad is then clamped to the image.
        Rect bounds=BoundingRect; int extra=(int)Math.Ceiling(Math.Max(4.0,BodyWidth*2.0));
        int left=Math.Max(0,bounds.x-extra),top=Math.Max(0,bounds.y-extra),right=Math.Min(DifferenceEvidence.cols(),bounds.x+bounds.width+extra),bottom=Math.Min(DifferenceEvidence.rows(),bounds.y+bounds.height+extra);
        shaftPixelBounds=new Rect(left,top,right-left,bottom-top);
        // Copies the crop row by row into a flat array with one byte per pixel. ShaftPixel indexes
        // it as row*width+column.
        using (Mat crop=DifferenceEvidence.submat(shaftPixelBounds)){shaftPixels=new byte[crop.rows()*crop.cols()];crop.get(0,0,shaftPixels);}
        if (BeforeEvidence!=null&&AfterEvidence!=null)
            using (Mat before=BeforeEvidence.submat(shaftPixelBounds))
            using (Mat after=AfterEvidence.submat(shaftPixelBounds))
            using (Mat darkening=new Mat()) { Core.subtract(before,after,darkening); shaftDarkening=new byte[shaftPixels.Length];darkening.get(0,0,shaftDarkening); }
    }
    /// <summary>
    /// Rounds to the nearest pixel and returns 0 for points outside the crop. Callers must have a
    /// prepared crop, and must have a darkening buffer when they pass darkening=true.
    /// </summary>
    private double ShaftPixel(double x,double y,bool darkening=false)
    {
        int localX=(int)Math.Round(x)-shaftPixelBounds.x,localY=(int)Math.Round(y)-shaftPixelBounds.y;
        if (localX<0||localY<0||localX>=shaftPixelBounds.width||localY>=shaftPixelBounds.height) return 0.0;
        return (darkening?shaftDarkening:shaftPixels)[localY*shaftPixelBounds.width+localX];
    }
    /// <summary>
    /// Tests a candidate edge pair at distance at along the branch. low and high are signed offsets
    /// on the normal (-Dy, Dx). The pair passes only if the strip between them is bright enough,
    /// darkened enough when darkening data exists, clearly brighter than just outside, and
    /// continuously filled.
    /// </summary>
    private bool HasShaftInterior(Point origin,ExitBranch branch,double at,double low,double high)
    {
        double x=origin.x+branch.Dx*at,y=origin.y+branch.Dy*at;double Sample(double s){return ShaftPixel(x-branch.Dy*s,y+branch.Dx*s);};
        // Example: low=-2 and high=2 sample offsets -1, 0 and 1. The outside samples then sit at
        // -3 and 3.
        double span=high-low,first=Sample(low+span*0.25),center=Sample((low+high)*0.5),last=Sample(high-span*0.25);
        double interior=(first+center+last)/3.0;if (interior<MinimumShaftContrast) return false;
        if (shaftDarkening!=null)
        {
            double darkening=0;
            for (int index=1;index<=3;index++){double s=low+span*index*0.25;darkening+=ShaftPixel(x-branch.Dy*s,y+branch.Dx*s,true);}
            // When darkening data exists, the mean darkening must reach half the mean difference.
            // This rejects strips that changed without getting darker.
            if (darkening/3.0<interior*0.5) return false;
        }
        // The brighter of the two outside samples must stay below the interior mean by max(2, 8%).
        // With an interior mean of 40, an outside value of 36.8 or more rejects the pair.
        double outside=Math.Max(Sample(low-Math.Max(1.0,span*0.25)),Sample(high+Math.Max(1.0,span*0.25)));if (interior<=outside+Math.Max(2.0,interior*0.08)) return false;
        double coverage=Math.Max(2.0,interior*0.55);
        // Scans the middle 60% in 0.75 px steps. Any sample below max(2, 55% of the interior mean)
        // breaks the pair. With low=-2 and high=2, the samples are at -1.2, -0.45, 0.3 and 1.05.
        for (double s=low+span*0.2;s<=high-span*0.2;s+=0.75) if (Sample(s)<coverage) return false;
        return center>=coverage;
    }
    /// <summary>
    /// Cuts 3 to 12 cross-sections from 5% to 95% of the branch length. For each one, it keeps the
    /// best-scoring pair of boundary crossings that proves to be a real shaft interior. Example:
    /// length 40 and width 4 give ceil(10) = 10 sections. It succeeds with at least three sections
    /// that span max(2, 1.5 * width) along the branch. rejectedPairs counts pairs that fit the
    /// width rules but fail the interior test.
    /// </summary>
    private bool HasPairedShaftBoundaries(List<Point> assigned,List<Point[]> boundaries,List<Point[]> bodyBoundaries,Point origin,ExitBranch branch,out List<LineSegment> sections,List<Point> rejected,ref int rejectedPairs)
    {
        sections=new List<LineSegment>();
        int sampleCount=Math.Min(12,Math.Max(3,(int)Math.Ceiling(branch.Length / Math.Max(1.0, branch.Width))));
        for (int index=0;index<sampleCount;index++)
        {
            ImpactProcessingScope.Check("paired-shaft-sections");
            double at=branch.Length*(0.05+index*0.9/Math.Max(1,sampleCount-1));double low=double.MaxValue,high=double.MinValue;
            foreach (Point candidate in assigned)
            {
                double cx=candidate.x-origin.x,cy=candidate.y-origin.y;
                if (Math.Abs(cx*branch.Dx+cy*branch.Dy-at)>branch.Length/12.0) continue;
                double signed=-cx*branch.Dy+cy*branch.Dx;low=Math.Min(low,signed);high=Math.Max(high,signed);
            }
            // Skips this cross-section when no assigned point projects within a twelfth of the
            // branch length of it.
            if (low>high) continue;
            // Offsets are measured from the branch axis, so the expected shaft center is offset 0.
            double expectedMiddle=0;
            var intersections=new List<double>();
            foreach (Point[] contour in boundaries)
                for (int index2=0;index2<contour.Length;index2++)
                {
                    // Uses only contour steps up to 3 px long, which are squared lengths of 9 or
                    // less. Longer jumps are skipped rather than interpolated.
                    Point p=contour[index2],q=contour[(index2+1)%contour.Length];double sx=q.x-p.x,sy=q.y-p.y;if (sx*sx+sy*sy>9.0) continue;
                    double px=p.x-origin.x,py=p.y-origin.y;double startAt=px*branch.Dx+py*branch.Dy,endAt=startAt+sx*branch.Dx+sy*branch.Dy;
                    // Keeps a step only if it reaches or crosses the cross-section and is not
                    // parallel to it. The crossing is then linearly interpolated into a signed
                    // offset.
                    if ((startAt-at)*(endAt-at)>0||Math.Abs(endAt-startAt)<0.0001) continue;
                    double amount=(at-startAt)/(endAt-startAt);intersections.Add(-(px+amount*sx)*branch.Dy+(py+amount*sy)*branch.Dx);
                }
            intersections.Sort();
            // In pixel mode the interval list stays empty and HasShaftInterior decides instead.
            // Otherwise the inside intervals of the boundaries are used. If no interval at least
            // 0.75 wide covers the axis, the body boundaries are used instead.
            List<Point> pairs=shaftPixels!=null?new List<Point>():GetBodyIntervals(boundaries,origin,branch.Dx,branch.Dy,at);
            if (shaftPixels==null&&!pairs.Exists(interval=>interval.y-interval.x>=0.75&&interval.x<=expectedMiddle&&interval.y>=expectedMiddle)) pairs=GetBodyIntervals(bodyBoundaries,origin,branch.Dx,branch.Dy,at);
            var pairSet=new List<Point>();
            foreach (Point pair in pairs)
            {
                double pairLeft=double.MaxValue,pairRight=double.MinValue;
                foreach (double value in intersections)
                    if (value>=pair.x-1.5&&value<=pair.y+1.5){pairLeft=Math.Min(pairLeft,value);pairRight=Math.Max(pairRight,value);}
                double localMiddle=(pair.x+pair.y)*0.5;
                // An interval confirms a pair only when the outermost crossings within 1.5 px of
                // it straddle its middle.
                if (pairLeft<localMiddle&&pairRight>localMiddle) pairSet.Add(new Point(pairLeft,pairRight));
            }
            intersections.RemoveAll(value=>Math.Abs(value-expectedMiddle)>branch.Width*1.5+1.0);
            double best=double.MaxValue;double bestLeft=0,bestRight=0;
            for (int left=0;left<intersections.Count;left++)
                for (int right=left+1;right<intersections.Count;right++)
                {
                    double width=intersections[right]-intersections[left];
                    // Example for width 4: the accepted widths run from 2 to 9, and the pair's
                    // middle must lie within 3.5 of the axis.
                    if (width<Math.Max(0.75,branch.Width*0.5)||width>branch.Width*2.0+1.0||Math.Abs((intersections[left]+intersections[right])*0.5-expectedMiddle)>branch.Width*0.75+0.5) continue;
                    bool internalShaft=shaftPixels!=null&&HasShaftInterior(origin,branch,at,intersections[left],intersections[right]);
                    foreach (Point pair in pairSet) if (Math.Abs(intersections[left]-pair.x)<0.0001&&Math.Abs(intersections[right]-pair.y)<0.0001){internalShaft=true;break;}
                    if (!internalShaft){ rejectedPairs++;continue; }
                    // Lower is better. Crossings at -2.1 and 1.9 have middle -0.1 and width 4,
                    // which gives a score of 0.1.
                    double score=Math.Abs((intersections[left]+intersections[right])*0.5-expectedMiddle)+Math.Abs(width-branch.Width);
                    if (score<best){best=score;bestLeft=intersections[left];bestRight=intersections[right];}
                }
            if (best<double.MaxValue)
            {
                double middleX=origin.x+branch.Dx*at,middleY=origin.y+branch.Dy*at;
                // Stores the section as a segment across the branch, from the left edge to the
                // right edge, in image coordinates.
                sections.Add(new LineSegment(new Point(middleX-branch.Dy*bestLeft,middleY+branch.Dx*bestLeft),new Point(middleX-branch.Dy*bestRight,middleY+branch.Dx*bestRight)));
            }
            else if (rejected!=null) foreach (double value in intersections)
                if (Math.Abs(value-expectedMiddle)<=branch.Width*1.5+1.0) rejected.Add(new Point(origin.x+branch.Dx*at-branch.Dy*value,origin.y+branch.Dy*at+branch.Dx*value));
        }
        if (sections.Count<3) return false;
        var progress=new List<double>();foreach(LineSegment section in sections){Point midpoint=GetLineMidpoint(section);progress.Add((midpoint.x-origin.x)*branch.Dx+(midpoint.y-origin.y)*branch.Dy);}
        // Sections are added in increasing order of at, so this measures the distance from the
        // first kept section to the last one along the branch.
        return progress[progress.Count-1]-progress[0]>=Math.Max(2.0,branch.Width*1.5);
    }
    /// <summary>
    /// Finds where each closed contour crosses the line at distance at along the direction (dx,
    /// dy). It sorts the signed offsets and pairs them as inside intervals by the even-odd rule. It
    /// then merges overlapping intervals from all contours. Example: crossings at -3, -1, 2 and 4
    /// give (-3,-1) and (2,4).
    /// </summary>
    private static List<Point> GetBodyIntervals(List<Point[]> contours,Point origin,double dx,double dy,double at)
    {
        var coordinates=new List<Point>();
        foreach (Point[] contour in contours)
        {
            // Use the sub-pixel boundary where the arrow passes through this
            // section.
            var intersections=new List<double>();
            for (int index=0;index<contour.Length;index++)
            {
                Point start=contour[index],end=contour[(index+1)%contour.Length];
                double startAt=(start.x-origin.x)*dx+(start.y-origin.y)*dy;
                double endAt=(end.x-origin.x)*dx+(end.y-origin.y)*dy;
                // This half-open test counts a vertex lying exactly on the line only once. It also
                // ensures startAt differs from endAt before the division.
                if ((startAt<=at)==(endAt<=at)) continue;
                double amount=(at-startAt)/(endAt-startAt);
                intersections.Add(-(start.x-origin.x+amount*(end.x-start.x))*dy+
                    (start.y-origin.y+amount*(end.y-start.y))*dx);
            }
            intersections.Sort();
            // An unmatched last crossing is ignored.
            for (int index=0;index+1<intersections.Count;index+=2)
                coordinates.Add(new Point(intersections[index],intersections[index+1]));
        }
        coordinates.Sort((a,b)=>a.x.CompareTo(b.x));
        var merged=new List<Point>();
        foreach (Point interval in coordinates)
        {
            // Touching intervals, where start equals the previous end, are merged. The previous
            // interval is extended in place.
            if (merged.Count==0||interval.x>merged[merged.Count-1].y) merged.Add(interval);
            else merged[merged.Count-1].y=Math.Max(merged[merged.Count-1].y,interval.y);
        }
        return merged;
    }
    /// <summary>
    /// Fits a center trace to each arm's section midpoints and writes the median widths, directions
    /// and measured axes back to the arms. The widths are written even when the method later
    /// returns false. Both section lists must be non-empty.
    /// </summary>
    private static bool TrySeparateMeasuredShafts(List<LineSegment> first,List<LineSegment> second,Point joint,ref ExitBranch armA,ref ExitBranch armB)
    {
        var firstCenters=new List<Point>();var secondCenters=new List<Point>();
        foreach (LineSegment section in first) firstCenters.Add(GetLineMidpoint(section));
        foreach (LineSegment section in second) secondCenters.Add(GetLineMidpoint(section));
        LineSegment firstTrace=FitMeasuredLine(firstCenters),secondTrace=FitMeasuredLine(secondCenters);

        var firstWidths=new List<double>();var secondWidths=new List<double>();
        foreach (LineSegment section in first) firstWidths.Add(Distance(section.A,section.B));
        foreach (LineSegment section in second) secondWidths.Add(Distance(section.A,section.B));
        firstWidths.Sort();secondWidths.Sort();armA.Width=firstWidths[firstWidths.Count/2];armB.Width=secondWidths[secondWidths.Count/2];

        // Orients each trace so that its A end is the one nearer the joint. The derived direction
        // then points away from the joint.
        if (Distance(joint,firstTrace.A)>Distance(joint,firstTrace.B)) firstTrace=new LineSegment(firstTrace.B,firstTrace.A);
        if (Distance(joint,secondTrace.A)>Distance(joint,secondTrace.B)) secondTrace=new LineSegment(secondTrace.B,secondTrace.A);
        double firstLength=Distance(firstTrace.A,firstTrace.B),secondLength=Distance(secondTrace.A,secondTrace.B);
        if (firstLength<1||secondLength<1) return false;
        armA.Dx=(firstTrace.B.x-firstTrace.A.x)/firstLength;armA.Dy=(firstTrace.B.y-firstTrace.A.y)/firstLength;
        armB.Dx=(secondTrace.B.x-secondTrace.A.x)/secondLength;armB.Dy=(secondTrace.B.y-secondTrace.A.y)/secondLength;
        armA.MeasuredAxis=firstTrace;armB.MeasuredAxis=secondTrace;
        // The cross product is the sine of the angle between the arms. Multiplied by the shorter
        // arm length, it gives their sideways spread at that tip. Example: a sine of 0.2 and a
        // length of 30 give 6, which passes for width 4.
        if (Math.Abs(armA.Dx*armB.Dy-armA.Dy*armB.Dx)*Math.Min(armA.Length,armB.Length)<Math.Max(2.0,Math.Min(armA.Width,armB.Width))) return false;

        double tolerance=(armA.Width+armB.Width)*0.5+0.5;
        int firstBeyond=0,secondBeyond=0;
        foreach (Point center in firstCenters) if (DistancePointToLine(center,secondTrace.A,secondTrace.B)>tolerance) firstBeyond++;
        foreach (Point center in secondCenters) if (DistancePointToLine(center,firstTrace.A,firstTrace.B)>tolerance) secondBeyond++;
        // Each arm needs at least three section centers, and at least half of its centers, farther
        // than the mean width plus 0.5 from the other arm's trace. Otherwise the two arms still
        // look like one shaft.
        return firstBeyond>=3&&secondBeyond>=3&&firstBeyond*2>=firstCenters.Count&&secondBeyond*2>=secondCenters.Count;
    }
    /// <summary>
    /// Returns the distance from p to the segment from origin to end. Points before origin or past
    /// end are measured to that endpoint. A segment shorter than 0.001 is treated as the single
    /// point origin.
    /// </summary>
    private static double DistanceToExitRay(Point p,Point origin,Point end)
    {
        double length=Distance(origin,end);
        if (length<0.001) return Distance(p,origin);
        double dx=(end.x-origin.x)/length,dy=(end.y-origin.y)/length;
        double along=(p.x-origin.x)*dx+(p.y-origin.y)*dy;
        if (along<0.0) return Distance(p,origin);
        if (along>length) return Distance(p,end);
        return Math.Abs(-(p.x-origin.x)*dy+(p.y-origin.y)*dx);
    }

    /// <summary>
    /// Uses the raw difference as evidence, adopts an accepted Canny contour
    /// when one is given and re-evaluates the object's exit orientation.
    /// </summary>
    public bool ApplyOpenVApexCorrection(Mat acceptedCannyContour,Mat rawDifference,bool is4KCamera,out string decision,bool isLocalSecondaryEvidence = false)
    {
        // Clearing the evaluated flag makes ApplyObjectExitOrientation recompute against the new
        // difference image and any adopted contour.
        DifferenceEvidence=rawDifference;exitOrientationEvaluated=false;
        if (acceptedCannyContour!=null&&!acceptedCannyContour.empty()) AdoptAcceptedCannyContour(acceptedCannyContour);
        return ApplyObjectExitOrientation(out decision);
    }

    /// <summary>
    /// Produce validated Canny evidence for OpenV-style closed V analysis
    /// without changing the public candidate's ordinary geometry gate.
    /// </summary>
    public Mat CreateValidatedGapClosedCannyEvidence(Mat acceptedCannyContour,Mat rawDifference,bool is4KCamera,out List<LineSegment> localBridges)
    {
        if (acceptedCannyContour==null||acceptedCannyContour.empty())
        {
            // An empty input still returns a non-null bridge list and an empty Mat.
            localBridges=new List<LineSegment>();
            return new Mat();
        }
        return CreateTemporaryVContourEvidence(acceptedCannyContour,rawDifference,is4KCamera,out localBridges);
    }

    /// <summary>
    /// Returns a copy of the Canny contour in which small gaps supported by
    /// the raw difference are closed, together with the bridges that were used.
    /// </summary>
    public static Mat CreateSupportedGapClosedCannyEvidence(Mat cannyContour,Mat rawDifference,bool is4KCamera,out List<LineSegment> bridges)
    {
        bridges=new List<LineSegment>();
        if (cannyContour==null||cannyContour.empty()) return new Mat();
        // Works on a clone, so the caller's contour is never modified.
        Mat result=cannyContour.clone();
        if (rawDifference==null||rawDifference.empty()||rawDifference.rows()!=result.rows()||
            rawDifference.cols()!=result.cols()||rawDifference.channels()!=1) return result;
        bool[] objectMask=ReadBinaryMask(result);byte[] raw=ReadByteMask(rawDifference);
        double supportThreshold=CalculateRawSupportThreshold(raw);
        bridges=BridgeSmallSupportedCannyGaps(objectMask,raw,supportThreshold,result.cols(),result.rows(),0,0,is4KCamera);
        if (bridges.Count>0)
        {
            var bytes=new byte[objectMask.Length];
            // After bridging, the mask array is written back as 0/255 bytes. This happens only
            // when a bridge was found.
            for (int index=0;index<objectMask.Length;index++) bytes[index]=objectMask[index]?(byte)255:(byte)0;
            result.put(0,0,bytes);
        }
        return result;
    }

    /// <summary>
    /// Reports whether supported difference components that touch the object
    /// contour have a noticeable boundary outside the contour's neighbourhood.
    /// </summary>
    public bool HasIncompleteDifferenceCoverage(Mat difference,bool is4KCamera,out string reason)
    {
        reason="no missing supported boundary";
        if (difference==null||difference.empty()) return false;
        int scale=is4KCamera?2:1;
        // Example: a 40x20 box on a non-4K camera gives max(5, 14) = 14 px of margin.
        int neighbourhood=Math.Max(5*scale,(int)(Math.Max(boundingRect.width,boundingRect.height)*0.35));
        int left=Math.Max(0,boundingRect.x-neighbourhood),top=Math.Max(0,boundingRect.y-neighbourhood);
        int right=Math.Min(difference.cols(),boundingRect.x+boundingRect.width+neighbourhood);
        int bottom=Math.Min(difference.rows(),boundingRect.y+boundingRect.height+neighbourhood);
        var region=new Rect(left,top,right-left,bottom-top);
        if (region.width<=0||region.height<=0) return false;

        using (Mat raw=difference.submat(region))
        using (Mat supported=new Mat())
        using (Mat objectBoundary=Mat.zeros(raw.size(),CvType.CV_8UC1))
        using (Mat objectZone=new Mat())
        using (Mat supportedComponents=new Mat())
        using (Mat exitHierarchy=new Mat())
        using (Mat component=Mat.zeros(raw.size(),CvType.CV_8UC1))
        using (Mat claimed=Mat.zeros(raw.size(),CvType.CV_8UC1))
        using (Mat overlap=new Mat())
        using (Mat eroded=new Mat())
        using (Mat intersection=new Mat())
        using (Mat dilationElement=Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE,new Size(4*scale+1,4*scale+1)))
        {
            double supportThreshold=CalculateRawSupportThreshold(ReadByteMask(raw));
            // Thresholding at threshold-0.5 keeps pixels strictly above that value. For an integer
            // threshold, this means pixels at or above the threshold.
            Imgproc.threshold(raw,supported,supportThreshold-0.5,255,Imgproc.THRESH_BINARY);

            // Only the object contour itself is drawn as the reference boundary.
            foreach (MatOfPoint sourceContour in SourceContours)
            {
                Point[] points=sourceContour.toArray();
                for (int index=0;index<points.Length;index++) points[index]=new Point(points[index].x-left,points[index].y-top);
                using (var localContour=new MatOfPoint(points))
                    Imgproc.drawContours(objectBoundary,new List<MatOfPoint>{localContour},-1,new Scalar(255),1);
            }
            // The elliptical element of 4*scale+1 px widens the drawn contour into a zone about
            // 2*scale px on each side.
            Imgproc.dilate(objectBoundary,objectZone,dilationElement);

            supported.copyTo(supportedComponents);
            var components=new List<MatOfPoint>();
            Imgproc.findContours(supportedComponents,components,exitHierarchy,Imgproc.RETR_EXTERNAL,Imgproc.CHAIN_APPROX_NONE);
            foreach (MatOfPoint contour in components)
            {
                component.setTo(new Scalar(0));
                // A thickness of -1 fills the whole external component, including any holes,
                // before testing its overlap with the zone.
                Imgproc.drawContours(component,new List<MatOfPoint>{contour},-1,new Scalar(255),-1);
                Core.bitwise_and(component,objectZone,overlap);
                // Only components that touch the contour zone are claimed. Components elsewhere in
                // the region are ignored.
                if (Core.countNonZero(overlap)>0) Core.bitwise_or(claimed,component,claimed);
                contour.release();
            }

            // Verify only the boundary, not its interior: subtracting a
            // one-pixel erosion leaves the outline of the claimed components.
            using (Mat smallElement=Imgproc.getStructuringElement(Imgproc.MORPH_RECT,new Size(3,3)))
            {
                Imgproc.erode(claimed,eroded,smallElement);
                Core.subtract(claimed,eroded,eroded);
            }

            // claimedLength is the total outline length of the claimed components. uncoveredLength
            // is the part of that outline lying outside the contour zone.
            int claimedLength=Core.countNonZero(eroded);
            Core.bitwise_not(objectZone,intersection);
            Core.bitwise_and(eroded,intersection,intersection);
            int uncoveredLength=Core.countNonZero(intersection);
            reason=string.Format("ABS-diff boundary uncovered={0}/{1} threshold={2:0.0}",uncoveredLength,claimedLength,supportThreshold);
            // Require a small but real extra support boundary.
            return uncoveredLength>=8*scale&&uncoveredLength>claimedLength*0.18;
        }
    }
}
