using System.Diagnostics;
using FlashView.Core.Raw;

namespace FlashView.Infrastructure.Raw;

/// <summary>
/// RAW development from the linear frame: auto analysis (white point and exposure anchor) and the
/// full-resolution develop to RGB24 (highlight reconstruction, camera matrix, the shared tone
/// curve, unsharp mask).
/// </summary>
public sealed class RawDevelopEngine
{
    /// <summary>Samples taken for the auto analysis, at most.</summary>
    private const int AnalysisSamples = 1 << 18;
    /// <summary>The auto exposure only brightens, and by at most this many EV.</summary>
    private const float MaxAutoEv = 2f;

    public string? LastAnchorDiag { get; private set; }

    public string? LastAnalysisDiag { get; private set; }

    /// <summary>
    /// White point: the lowest channel ceiling, where a neutral tone clips. Exposure: the EV that
    /// brings the log-mean luminance, relative to the white point, to middle grey, between 0 and
    /// <see cref="MaxAutoEv"/>.
    /// </summary>
    public RawAutoParams ComputeAutoParams(RawLinearFrame frame)
    {
        var px = frame.Pixels;
        var m = new Mat3(frame.CamToSrgb);
        float white = Math.Min(frame.ClipCeiling[0], Math.Min(frame.ClipCeiling[1], frame.ClipCeiling[2]));
        int step = Math.Max(1, (int)Math.Sqrt((double)frame.Width * frame.Height / AnalysisSamples));
        double logSum = 0;
        long n = 0, clipped = 0;
        for (int y = step / 2; y < frame.Height; y += step)
            for (int x = step / 2; x < frame.Width; x += step)
            {
                long o = ((long)y * frame.Width + x) * 3;
                var (r, g, b) = m.Apply(px[o] / 65535f, px[o + 1] / 65535f, px[o + 2] / 65535f);
                float lum = RawToneMath.Luma(r, g, b) / white;
                if (lum >= 1f) clipped++;
                logSum += Math.Log(Math.Max(lum, 1e-4f));
                n++;
            }
        double mean = n > 0 ? Math.Exp(logSum / n) : 0.18;
        float ev = (float)Math.Clamp(Math.Log2(0.18 / mean), 0, MaxAutoEv);
        LastAnchorDiag = $"anchor: log-mean {mean:0.0000} of white, {ev:+0.00;-0.00} EV";
        LastAnalysisDiag = $"white {white:0.000}, {n} samples, {100.0 * clipped / Math.Max(1, n):0.0}% clipped";
        return new RawAutoParams(white, ev);
    }

    public RawDevelopResult DevelopFullRes(RawLinearFrame frame, RawDevelopSettings settings, RawAutoParams auto)
    {
        var sw = Stopwatch.StartNew();
        int w = frame.Width, h = frame.Height;
        var px = frame.Pixels;
        var ceil = frame.ClipCeiling;
        var m = new Mat3(frame.CamToSrgb);
        var curve = new RawToneMath.Curve(auto, settings);
        // Without recovery every channel is clipped at the white point, so clipped areas turn
        // neutral instead of magenta.
        var field = settings.Recover ? ChromaField.Build(px, w, h, ceil) : null;
        float white = auto.WhitePoint;
        var rgb = new byte[(long)w * h * 3];
        long reconstructed = 0;
        Parallel.For(0, h, () => 0L, (y, _, count) =>
        {
            long o = (long)y * w * 3;
            for (int x = 0; x < w; x++, o += 3)
            {
                float r = px[o] / 65535f, g = px[o + 1] / 65535f, b = px[o + 2] / 65535f;
                if (field is null)
                {
                    r = Math.Min(r, white); g = Math.Min(g, white); b = Math.Min(b, white);
                }
                else if (field.Reconstruct(ref r, ref g, ref b, ceil, x, y))
                    count++;
                var (lr, lg, lb) = m.Apply(r, g, b);
                var (dr, dg, db) = curve.Apply(lr, lg, lb);
                rgb[o] = (byte)(dr * 255f + 0.5f);
                rgb[o + 1] = (byte)(dg * 255f + 0.5f);
                rgb[o + 2] = (byte)(db * 255f + 0.5f);
            }
            return count;
        }, count => Interlocked.Add(ref reconstructed, count));
        if (settings.Sharpen > 0f)
            Sharpen(rgb, w, h, settings.Sharpen);
        return new RawDevelopResult(rgb, w, h, auto, reconstructed, sw.Elapsed);
    }

    /// <summary>Unsharp mask on luminance with a 3x3 binomial blur; the same offset goes to all
    /// three channels, so colours do not fringe.</summary>
    private static void Sharpen(byte[] rgb, int w, int h, float amount)
    {
        var lum = new float[(long)w * h];
        Parallel.For(0, h, y =>
        {
            for (long i = (long)y * w; i < (long)(y + 1) * w; i++)
                lum[i] = RawToneMath.Luma(rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2]);
        });
        Parallel.For(0, h, y =>
        {
            int ya = Math.Max(0, y - 1), yb = Math.Min(h - 1, y + 1);
            for (int x = 0; x < w; x++)
            {
                int xa = Math.Max(0, x - 1), xb = Math.Min(w - 1, x + 1);
                float blur = (Row(lum, ya, w, xa, x, xb) + 2 * Row(lum, y, w, xa, x, xb) + Row(lum, yb, w, xa, x, xb)) / 16f;
                float d = amount * (lum[(long)y * w + x] - blur);
                long o = ((long)y * w + x) * 3;
                for (int c = 0; c < 3; c++)
                    rgb[o + c] = (byte)Math.Clamp(rgb[o + c] + d + 0.5f, 0f, 255f);
            }
        });
    }

    private static float Row(float[] lum, int y, int w, int xa, int x, int xb)
    {
        long o = (long)y * w;
        return lum[o + xa] + 2 * lum[o + x] + lum[o + xb];
    }
}
