namespace FlashView.App.Controls;

/// <summary>Zoom stop, fit-scale and scroll-offset math for the zoomable image view.</summary>
internal static class ZoomMath
{
    // Discrete zoom levels, smallest to largest.
    public static readonly double[] ZoomStops = [0.0625, 0.125, 0.25, 0.5, 0.75, 1.0, 1.5, 2.0, 3.0, 4.0, 6.0, 8.0];

    /// <summary>Next higher zoom stop strictly above <paramref name="current"/>.</summary>
    public static double NextStopUp(double current)
    {
        foreach (double s in ZoomStops)
            if (s > current * 1.001)
                return s;
        // At or above the largest stop the result stays at the largest stop.
        return ZoomStops[^1];
    }

    /// <summary>Next lower zoom stop strictly below <paramref name="current"/>.</summary>
    public static double NextStopDown(double current)
    {
        for (int i = ZoomStops.Length - 1; i >= 0; i--)
            if (ZoomStops[i] < current * 0.999)
                return ZoomStops[i];
        return ZoomStops[0];
    }

    /// <summary>Maximum fit-to-viewport upscale (largest stop).</summary>
    public static double MaxFitUpscale => ZoomStops[^1];

    public static double ComputeFitScale(double vpW, double vpH, int nw, int nh, bool allowUpscale = false)
    {
        // Any degenerate viewport or image size falls back to 1:1.
        if (vpW <= 0 || vpH <= 0 || nw <= 0 || nh <= 0)
            return 1.0;
        double fit = Math.Min(vpW / nw, vpH / nh);
        if (fit <= 0 || double.IsInfinity(fit) || double.IsNaN(fit))
            return 1.0;
        if (fit > 1.0)
            return allowUpscale ? Math.Min(fit, MaxFitUpscale) : 1.0;
        return fit;
    }

    public static double ClampScale(double scale)
    {
        // NaN or non-positive scales fall to the smallest stop rather than propagating.
        if (double.IsNaN(scale) || scale <= 0)
            return ZoomStops[0];
        return Math.Clamp(scale, ZoomStops[0], ZoomStops[^1]);
    }

    /// <summary>If content fits along one axis, centre the surface; otherwise
    /// negative scroll offset aligns the surface edge with the viewport origin.</summary>
    public static double ComputeImageTopOrLeft(double contentDim, double vpDim, double scrollOffset)
    {
        if (contentDim <= vpDim)
            return (vpDim - contentDim) / 2.0;
        return -scrollOffset;
    }

    /// <summary>Image-space pixel under a given content-pixel coordinate at the
    /// current zoom (zero if the surface has zero scale).</summary>
    public static double ComputeImagePixelAtPivot(double pivotCoord, double imgEdge, double oldScale)
    {
        if (oldScale <= 0)
            return 0;
        return (pivotCoord - imgEdge) / oldScale;
    }

    public static double? ComputeNewScrollOffset(double imgPx, double newScale, double pivotCoord, double vpDim, double newContentDim)
    {
        // Null means the new content fits along this axis and is centred, so there is no scroll
        // offset.
        if (newContentDim <= vpDim)
            return null;
        // Worked value: image pixel 100 at scale 2 under pivot 50 gives offset 150, clamped to the
        // scrollable range.
        return Math.Clamp(imgPx * newScale - pivotCoord, 0, newContentDim - vpDim);
    }

    /// <summary>Scroll offset that keeps the same image point under the pivot when the
    /// content is rescaled by <paramref name="sx"/>.</summary>
    public static double ComputeUpgradeScrollOffsetWithPivot(double oldOffset, double pivotCoord, double sx)
        => (oldOffset + pivotCoord) * sx - pivotCoord;

    /// <summary>Scroll offset that keeps the image point at the viewport centre in place when
    /// the content is rescaled by <paramref name="sx"/>.</summary>
    public static double ComputeUpgradeScrollOffsetWithViewportCenter(double oldOffset, double vpDim, double sx)
        => (oldOffset + vpDim / 2.0) * sx - vpDim / 2.0;

    public static bool ShouldAdoptUpgradeDims(int newW, int newH, int currentNW, int currentNH)
        => newW >= currentNW && newH >= currentNH;

    /// <summary>
    /// Adjusts the scale when the native width of the image source changes, so the
    /// displayed size is preserved.
    /// </summary>
    public static double RescaleForGrownReference(double scale, int oldNativeW, int newNativeW)
    {
        if (oldNativeW > 0 && newNativeW > 0 && newNativeW != oldNativeW)
            return ClampScale(scale * oldNativeW / newNativeW);
        return scale;
    }

    public static bool ShouldSkipFullRes(int previewW, int previewH, int screenFitWidth)
    {
        // Both preview sides must be more than 100 px below the screen-fit width for this to
        // return true.
        return previewW < screenFitWidth - 100 && previewH < screenFitWidth - 100;
    }

    public static bool UpgradeRequiresScrollAdjust(double sx, double sy)
        => Math.Abs(sx - 1.0) > 0.005 || Math.Abs(sy - 1.0) > 0.005;
}
