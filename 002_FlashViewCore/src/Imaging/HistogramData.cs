namespace FlashView.Core.Imaging;

/// <summary>
/// Per-channel tonal distribution of an image — the user-facing read-only view. Each channel has
/// <see cref="BinCount"/> bins indexed by 0–255 pixel value; the maximum single-bin count is
/// what the UI normalises against so the highest peak fills the panel height.
///
/// Stored as plain <c>int[]</c> rather than <c>long[]</c> — the worst-case bin value equals the
/// number of sampled pixels, which stays under int.MaxValue for any realistic image.
/// </summary>
public sealed class HistogramData
{
    /// <summary>Number of bins per channel — equals 256 so each bin is one 8-bit pixel value.</summary>
    public const int BinCount = 256;

    /// <summary>Red channel counts, indexed by pixel value (0 … 255).</summary>
    public int[] R { get; }

    /// <summary>Green channel counts, indexed by pixel value (0 … 255).</summary>
    public int[] G { get; }

    /// <summary>Blue channel counts, indexed by pixel value (0 … 255).</summary>
    public int[] B { get; }

    /// <summary>
    /// Luminance channel — perceptual brightness from Rec. 709 weights
    /// (Y = 0.2126 R + 0.7152 G + 0.0722 B), rounded to int and clamped to [0, 255].
    /// </summary>
    public int[] Luma { get; }

    /// <summary>Largest single-bin count across R, G, B. Zero when the result is empty.</summary>
    public int MaxRgb { get; }

    /// <summary>Largest single-bin count in <see cref="Luma"/>. Zero when the result is empty.</summary>
    public int MaxLuma { get; }

    /// <summary>
    /// The arrays are stored as passed, so the returned histogram shares them with FromBgra.
    /// </summary>
    private HistogramData(int[] r, int[] g, int[] b, int[] luma, int maxRgb, int maxLuma)
    {
        R = r;
        G = g;
        B = b;
        Luma = luma;
        MaxRgb = maxRgb;
        MaxLuma = maxLuma;
    }

    /// <summary>
    /// Computes RGB + luma histograms from an already-decoded BGRA32 buffer.
    ///
    /// <paramref name="sampleStride"/> is the column step within each row (1 = every pixel,
    /// 4 = every 4th pixel). The shape of the curve stays usable at larger steps because the
    /// summed bins are still large.
    /// </summary>
    public static HistogramData FromBgra(byte[] pixels, int width, int height, int stride, int sampleStride = 1)
    {
        if (pixels is null) throw new ArgumentNullException(nameof(pixels));
        if (width < 0 || height < 0) throw new ArgumentOutOfRangeException(nameof(width));
        // Each row needs at least four bytes per pixel; stride may be larger to allow row padding.
        if (stride < width * 4) throw new ArgumentOutOfRangeException(nameof(stride));
        // A step below 1 is treated as 1 instead of being rejected.
        if (sampleStride < 1) sampleStride = 1;

        var r = new int[BinCount];
        var g = new int[BinCount];
        var b = new int[BinCount];
        var luma = new int[BinCount];

        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            // Only columns are skipped; every row is read, so a step of 4 samples about a quarter
            // of the pixels.
            for (var x = 0; x < width; x += sampleStride)
            {
                var p = row + x * 4;
                // BGRA byte order — note blue is at the lowest offset.
                byte bl = pixels[p + 0];
                byte gr = pixels[p + 1];
                byte rd = pixels[p + 2];
                // Alpha is ignored; counts are not weighted by opacity.
                r[rd]++;
                g[gr]++;
                b[bl]++;
                // Rec. 709 weights.
                var l = (int)(0.2126 * rd + 0.7152 * gr + 0.0722 * bl + 0.5);
                // Guards the top bin in case floating-point rounding pushes the weighted sum past
                // 255.
                if (l > 255) l = 255;
                luma[l]++;
            }
        }

        // Both maxima stay zero when width or height is zero, since no pixel is counted.
        var maxRgb = 0;
        var maxLuma = 0;
        for (var i = 0; i < BinCount; i++)
        {
            // One shared maximum covers R, G and B, so the three curves scale against the same
            // peak.
            if (r[i] > maxRgb) maxRgb = r[i];
            if (g[i] > maxRgb) maxRgb = g[i];
            if (b[i] > maxRgb) maxRgb = b[i];
            if (luma[i] > maxLuma) maxLuma = luma[i];
        }

        return new HistogramData(r, g, b, luma, maxRgb, maxLuma);
    }
}
