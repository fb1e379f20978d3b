/*
 * Times one pass of impact processing, frees its Mats, and flags frames where the scene changed
 * too much to use. ImpactProcessingScope installs itself as the current scope for its thread when
 * constructed. Check throws ImpactProcessingAbortedException once elapsed time, minus time the
 * excluded callback reports since the scope began, reaches the limit. Commit makes one last check
 * and then turns later checks off. ImpactFrameGuard compares downscaled before and after frames
 * inside the shooting-area mask.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using OpenCVForUnity.CoreModule;
using OpenCVForUnity.ImgprocModule;

internal sealed class ImpactProcessingScope : IDisposable
{
    /// <summary>
    /// Each thread has its own chain of scopes, and Dispose restores the previous one, so nested
    /// scopes must be disposed in reverse order of creation.
    /// </summary>
    [ThreadStatic] private static ImpactProcessingScope current;
    private readonly ImpactProcessingScope previous;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly HashSet<Mat> owned = new HashSet<Mat>();
    private readonly Func<double> excludedMilliseconds;
    private readonly double excludedAtStart;
    private readonly double limitMilliseconds;
    private bool committed;
    private bool disposed;

    public ImpactProcessingScope(Func<double> excluded = null, double limitMilliseconds = 5000.0)
    {
        previous = current;
        current = this;
        excludedMilliseconds = excluded;
        excludedAtStart = excluded?.Invoke() ?? 0;
        this.limitMilliseconds = limitMilliseconds;
    }
    public static void Check(string stage)
    {
        var scope = current;
        if (scope == null || scope.committed) return;
        // Example: clock at 6000 ms and the excluded counter rose from 200 to 1500, so elapsed is
        // 6000 - 1300 = 4700, under the default 5000. Max(0, ...) stops a falling counter from
        // adding time.
        var elapsed = scope.clock.Elapsed.TotalMilliseconds - Math.Max(0, (scope.excludedMilliseconds?.Invoke() ?? 0) - scope.excludedAtStart);
        if (elapsed >= scope.limitMilliseconds) throw new ImpactProcessingAbortedException($"processing-budget stage={stage} elapsed={elapsed:0}ms limit={scope.limitMilliseconds:0}ms");
    }
    public static T Own<T>(T value) where T : Mat
    {
        if (value != null) current?.owned.Add(value);
        return value;
    }
    public static void Commit()
    {
        Check("before-state-commit");
        if (current != null) current.committed = true;
    }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        current = previous;
        // The set holds each Mat only once, and Mats already disposed elsewhere are skipped.
        foreach (var mat in owned) if (!mat.IsDisposed) mat.Dispose();
        owned.Clear();
    }
}
internal sealed class ImpactProcessingAbortedException : Exception
{
    public ImpactProcessingAbortedException(string reason) : base(reason) { }
}
internal static class ImpactFrameGuard
{
    public static bool TryDescribeObstruction(Mat before, Mat after, Mat shootingArea, out string reason)
    {
        reason = null;
        if (before == null || after == null || before.empty() || after.empty() || before.rows() != after.rows() || before.cols() != after.cols()) return false;
        // Example: 1920x1080 gives scale 1/3 and a 640x360 frame. Frames already at or below 640
        // keep their size.
        var scale = Math.Min(1, 640.0 / Math.Max(after.cols(), after.rows()));
        var small = new Size(Math.Max(1, Math.Round(after.cols() * scale)), Math.Max(1, Math.Round(after.rows() * scale)));
        using var fixedFrame = new Mat();
        using var currentFrame = new Mat();
        using var mask = new Mat();
        using var diff = new Mat();
        using var eroded = new Mat();
        Imgproc.resize(before, fixedFrame, small, 0, 0, Imgproc.INTER_AREA);
        Imgproc.resize(after, currentFrame, small, 0, 0, Imgproc.INTER_AREA);
        if (fixedFrame.channels() > 1) Imgproc.cvtColor(fixedFrame, fixedFrame, Imgproc.COLOR_BGR2GRAY);
        if (currentFrame.channels() > 1) Imgproc.cvtColor(currentFrame, currentFrame, Imgproc.COLOR_BGR2GRAY);
        // Nearest-neighbour sampling keeps the mask's original pixel values instead of blending
        // edges.
        if (shootingArea != null && !shootingArea.empty()) Imgproc.resize(shootingArea, mask, small, 0, 0, Imgproc.INTER_NEAREST);
        else { mask.create(small, CvType.CV_8UC1); mask.setTo(new Scalar(255)); }
        var maskCount = Core.countNonZero(mask);
        if (maskCount == 0) return false;
        // The subtraction saturates at zero, so only pixels that became darker by more than 32
        // survive the threshold.
        Core.subtract(fixedFrame, currentFrame, diff);
        Imgproc.threshold(diff, diff, 32, 255, Imgproc.THRESH_BINARY);
        Core.bitwise_and(diff, mask, diff);
        var darkRatio = Core.countNonZero(diff) / (double)maskCount;
        if (darkRatio < 0.08) return false;
        // Example: for 640x360, 360 * 0.04 = 14.4 rounds up to 15, and OR 1 keeps the size odd.
        // Erosion then keeps only changed regions at least that wide.
        var kernelSize = Math.Max(3, (int)Math.Ceiling(Math.Min(small.width, small.height) * 0.04) | 1);
        using var kernel = Imgproc.getStructuringElement(Imgproc.MORPH_ELLIPSE, new Size(kernelSize, kernelSize));
        Imgproc.erode(diff, eroded, kernel);
        var broadCoreRatio = Core.countNonZero(eroded) / (double)maskCount;
        if (broadCoreRatio < 0.03) return false;
        reason = $"large-scene-change newDarkArea={darkRatio:P1} broadCore={broadCoreRatio:P1}; refresh background after clearing field";
        return true;
    }
}
