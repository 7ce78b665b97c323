using System;
using FlashView.Core.Imaging;

namespace FlashView.Core.Editing;

/// <summary>Measured noise of a photo: the standard deviation of the luma and chroma planes on
/// the 0..1 scale of <see cref="GuidedChromaNr"/>, at the half resolution its filters work at.</summary>
public readonly record struct NoiseProfile(float Luma, float Chroma);

/// <summary>
/// Estimates noise for the automatic noise reduction and maps it to the NR sliders. Each plane is
/// halved (<see cref="GuidedChromaNr.Down2ForEstimate"/>), its 3x3 local mean subtracted, and the
/// median of the absolute residual taken as a robust deviation, so edges and texture count little.
/// </summary>
public static class NoiseEstimator
{
    private const int Bins = 2048;
    private const float BinMax = 0.25f;

    // For white noise the residual against a 3x3 mean has sigma * sqrt(8/9); the median absolute
    // value of a normal deviate is 0.6745 sigma.
    private const float MedianToSigma = 1f / (0.6745f * 0.9428f);

    // Sigma at which each slider reaches 1, and the luma noise left alone (fine grain).
    private const float ChromaFull = 0.02f;
    private const float LumaFloor = 0.003f;
    private const float LumaFull = 0.02f;

    // A RAW develop has no in-camera chroma smoothing, so some chroma NR is always recommended.
    private const float RawChromaMin = 0.25f;

    public static NoiseProfile Estimate(byte[] bgra, int width, int height)
    {
        int size = width * height;
        var y = new float[size];
        var cb = new float[size];
        var cr = new float[size];
        // Same planes as GuidedChromaNr.Apply.
        PixelMath.BgraToYCbCr601(bgra, width, height, y, cb, cr);
        int hw = Math.Max(1, width / 2), hh = Math.Max(1, height / 2);
        return new NoiseProfile(Sigma(y, width, height, hw, hh),
            (Sigma(cb, width, height, hw, hh) + Sigma(cr, width, height, hw, hh)) / 2);
    }

    /// <summary>Chroma and luma NR strengths (0..1) for a decoded photo.</summary>
    public static (float Chroma, float Luma) RecommendNr(NoiseProfile profile)
        => (Math.Clamp(profile.Chroma / ChromaFull, 0f, 1f),
            Math.Clamp((profile.Luma - LumaFloor) / (LumaFull - LumaFloor), 0f, 1f));

    /// <summary>As <see cref="RecommendNr"/>, with at least <c>RawChromaMin</c> chroma NR.</summary>
    public static (float Chroma, float Luma) RecommendNrForRaw(NoiseProfile profile)
    {
        var (chroma, luma) = RecommendNr(profile);
        return (Math.Max(chroma, RawChromaMin), luma);
    }

    private static float Sigma(float[] plane, int width, int height, int hw, int hh)
    {
        var half = GuidedChromaNr.Down2ForEstimate(plane, width, height, hw, hh);
        var mean = GuidedChromaNr.BoxFilter(half, hw, hh, 1);
        // The median comes from a histogram of the residuals, which avoids sorting millions of
        // values; a bin stands for its lower edge, so a flat plane gives 0, and larger residuals land
        // in the last bin.
        var histogram = new int[Bins];
        for (int i = 0; i < half.Length; i++)
            histogram[Math.Min(Bins - 1, (int)(Math.Abs(half[i] - mean[i]) / BinMax * Bins))]++;
        int seen = 0;
        for (int bin = 0; bin < Bins; bin++)
        {
            seen += histogram[bin];
            if (seen * 2 >= half.Length) return bin * BinMax / Bins * MedianToSigma;
        }
        return BinMax * MedianToSigma;
    }
}
