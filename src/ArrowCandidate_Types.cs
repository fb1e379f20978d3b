/*
 * Declares nested types for ArrowCandidate: a candidate state enum, data structs for a measured
 * arm (center line, two edges, width), an exit branch and a two-point segment, plus a helper that
 * tests whether a candidate's contour points lie along a shaft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using OpenCVForUnity.CoreModule;

public partial class ArrowCandidate
  {
        public enum CandidateState { STATE_CANDIDATE, STATE_MERGED, STATE_ALREADY_DETECTED, STATE_DISCARDED}

        /// <summary>
        /// Projects each contour point onto direction (dx, dy) from origin, giving an along-axis
        /// coordinate and a perpendicular offset; low and high are the smallest and largest along
        /// values.
        /// </summary>
        private static bool TryGetPhysicalVExitIntervals(ArrowCandidate part, PhysicalVArm shaft, Point origin, double dx, double dy, out double low, out double high)
        {
            low = double.MaxValue;
            high = double.MinValue;
            List<double> offsets = new List<double>();
            List<double> along = new List<double>();
            foreach (MatOfPoint contour in part.ObservedContours)
                foreach (Point p in contour.toArray())
                {
                    along.Add((p.x - origin.x) * dx + (p.y - origin.y) * dy);
                    offsets.Add(-(p.x - origin.x) * dy + (p.y - origin.y) * dx);
                }
            // With fewer than four points it returns false and leaves low and high at their
            // sentinels.
            if (offsets.Count < 4) return false;
            offsets.Sort(); along.Sort();
            low = along[0]; high = along[along.Count - 1];
            double center = offsets[offsets.Count / 2];
            // Passes when points start at most two widths behind origin, the median offset is
            // within max(2, width/2), and the 10th–90th percentile offset spread is at most
            // 2·width+1; for width 4 that is |center| ≤ 2 and spread ≤ 9.
            return low >= -shaft.Width * 2 && Math.Abs(center) <= Math.Max(2.0, shaft.Width * 0.5) && offsets[offsets.Count * 9 / 10] - offsets[offsets.Count / 10] <= shaft.Width * 2 + 1;
        }

        private struct PhysicalVArm
        {
                public LineSegment CenterLine, FirstEdge, SecondEdge;
                public double Width;
                public bool FromClosedContour;
                public List<LineSegment> Measurements;
                public PhysicalVArm(LineSegment centerLine, LineSegment firstEdge, LineSegment secondEdge, double width, bool fromClosedContour = false)
                { CenterLine = centerLine; FirstEdge = firstEdge; SecondEdge = secondEdge; Width = width; FromClosedContour = fromClosedContour; Measurements = new List<LineSegment>(); }
        }

        private struct ExitBranch
        {
                public double Length, Width, Dx, Dy;
                public LineSegment MeasuredAxis;
        }

        public struct LineSegment { public Point A, B; public LineSegment(Point a, Point b) { A = a; B = b; } }
    }
