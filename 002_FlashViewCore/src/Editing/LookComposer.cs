/*
 * Compose fills a size³ grid of RGB floats in Lut3D's r-fastest order. Each grid point starts as
 * its own coordinate, is optionally blended toward the look, and then passes through a fixed chain
 * of per-channel slider curves, while the lowest and highest outputs are tracked. The whole array
 * is then soft-clipped against that range. The curve helpers let values outside 0…1 through, so
 * overshoot survives until that final clip.
 */
namespace FlashView.Core.Editing;

using System;

/// <summary>
/// Slider-Zustaende eines Looks: Helligkeit, Kontrast, Saettigung, Waerme, Lichter und Tiefen,
/// jeweils im Bereich -1…1.
/// </summary>
public readonly record struct LookGrade(
    float Brightness, float Contrast, float Saturation, float Warmth, float Highlights, float Shadows)
{
    /// <summary>Alle Slider neutral.</summary>
    public static readonly LookGrade Neutral = new(0, 0, 0, 0, 0, 0);

    /// <summary>True, wenn alle sechs Werte exakt 0 sind.</summary>
    public bool IsNeutral => Brightness == 0 && Contrast == 0 && Saturation == 0 &&
                             Warmth == 0 && Highlights == 0 && Shadows == 0;
}

/// <summary>Komponiert Look-LUT und Slider-Stufen zu einem einzigen 3D-LUT.</summary>
public static class LookComposer
{
    /// <summary>
    /// Baut das Compositum-LUT: Look-LUT (nach <paramref name="lookStrength"/> gemischt) → Waerme →
    /// Helligkeit (Gamma) → Kontrast (Sigmoid) → Tiefen → Lichter → Saettigung; zum Schluss ein
    /// adaptiver Soft-Clip ueber das gemessene Min/Max.
    /// </summary>
    public static Lut3D Compose(Lut3D? look, float lookStrength, LookGrade grade, int size = 33)
    {
        var data = new float[size * size * size * 3];
        float maxIdx = size - 1;

        // Each slider is clamped to -1…1 before use. Brightness becomes the exponent 2^-b: +1
        // gives 0.5, which lifts values in 0…1; -1 gives 2; 0 gives exactly 1, which skips the
        // gamma step.
        float lightHelle = MathF.Pow(2f, -System.Math.Clamp(grade.Brightness, -1f, 1f));
        // The contrast exponent ranges over 0.4…1.6; values below 1 flatten the midtones.
        float gamma = 1f + System.Math.Clamp(grade.Contrast, -1f, 1f) * 0.6f;
        // The saturation factor ranges over 0…2; -1 gives 0, which collapses every channel to
        // luma.
        float saturationMatt = 1f + System.Math.Clamp(grade.Saturation, -1f, 1f);
        // Warmth 1 scales red by 1.08 and blue by 0.92; warmth -1 does the reverse.
        float rotFaktor = 1f + System.Math.Clamp(grade.Warmth, -1f, 1f) * 0.08f;
        float blauFaktor = 1f - System.Math.Clamp(grade.Warmth, -1f, 1f) * 0.08f;
        float licht = System.Math.Clamp(grade.Highlights, -1f, 1f) * 0.6f;
        float tiefen = System.Math.Clamp(grade.Shadows, -1f, 1f) * 0.6f;

        // Starting at 0 and 1 means only out-of-range outputs move the bounds, so the soft clip
        // returns early when everything stays inside 0…1.
        float minV = 0f, maxV = 1f;
        int i = 0;
        for (int b = 0; b < size; b++)
            for (int gr = 0; gr < size; gr++)
                for (int rr = 0; rr < size; rr++)
                {
                    float x = rr / maxIdx, y = gr / maxIdx, z = b / maxIdx;
                    // With strength 1 the look output replaces the coordinate; with 0.5 the point
                    // lands halfway.
                    if (look != null && lookStrength > 0f)
                    {
                        var (lr, lg, lb) = look.Sample(x, y, z);
                        x += (lr - x) * lookStrength;
                        y += (lg - y) * lookStrength;
                        z += (lb - z) * lookStrength;
                    }
                    x *= rotFaktor;
                    z *= blauFaktor;
                    if (lightHelle != 1f)
                    {
                        x = GammaSafe(x, lightHelle);
                        y = GammaSafe(y, lightHelle);
                        z = GammaSafe(z, lightHelle);
                    }
                    if (gamma != 1f)
                    {
                        x = SigmoidContrast(x, gamma);
                        y = SigmoidContrast(y, gamma);
                        z = SigmoidContrast(z, gamma);
                    }
                    // Sh adds s·x(1−x)², which peaks near x=1/3, and Hi adds h·x²(1−x), which
                    // peaks near 2/3; at strength 0.6 both move their peak by about 0.089.
                    if (tiefen != 0f) { x = Sh(x, tiefen); y = Sh(y, tiefen); z = Sh(z, tiefen); }
                    if (licht > 0f) { x = Hi(x, licht); y = Hi(y, licht); z = Hi(z, licht); }
                    else if (licht < 0f) { x = HiDown(x, -licht); y = HiDown(y, -licht); z = HiDown(z, -licht); }
                    if (saturationMatt != 1f)
                    {
                        float faktor = saturationMatt;
                        // Only an increase is adaptive; a decrease mixes toward luma with the
                        // plain factor.
                        if (saturationMatt > 1f)
                        {
                            // Bereits satte Farben und Hauttoene werden weniger verstaerkt.
                            float mx = MathF.Max(x, MathF.Max(y, z));
                            float mn = MathF.Min(x, MathF.Min(y, z));
                            float ac = mx - mn;
                            float satt = mx > 0.0001f ? System.Math.Clamp(ac / mx, 0f, 1f) : 0f;
                            // A grey pixel (satt 0) gets the full boost and a fully saturated one
                            // gets none.
                            float boost = (saturationMatt - 1f) * MathF.Pow(1f - satt, 1.5f);
                            float skinDampf = 1f - 0.6f * SkinWeight(x, y, z, ac);
                            faktor = 1f + boost * skinDampf;
                        }
                        // Mixing around this luma keeps the luma of the result unchanged.
                        float luma = 0.299f * x + 0.587f * y + 0.114f * z;
                        x = luma + (x - luma) * faktor;
                        y = luma + (y - luma) * faktor;
                        z = luma + (z - luma) * faktor;
                    }
                    data[i++] = x; data[i++] = y; data[i++] = z;
                    if (x < minV) minV = x; else if (x > maxV) maxV = x;
                    if (y < minV) minV = y; else if (y > maxV) maxV = y;
                    if (z < minV) minV = z; else if (z > maxV) maxV = z;
                }

        // This must run after the loop because the knee widths depend on the extremes of all grid
        // points.
        ApplyAdaptiveSoftClip(data, minV, maxV);
        return new Lut3D(size, data);
    }

    private static float GammaSafe(float x, float gamma) =>
        x >= 0f ? MathF.Pow(x, gamma) : -MathF.Pow(-x, gamma);

    private static float Sh(float x, float s) => x + s * x * (1f - x) * (1f - x);

    private static float Hi(float x, float h) => x + h * x * x * (1f - x);

    /// <summary>
    /// The compression only acts from 0.45 upward and is fully weighted by 0.95. Example at
    /// strength 0.6 (k=0.72), x=0.8: compressed 0.699, weight 0.784, result about 0.721.
    /// </summary>
    private static float HiDown(float x, float strength)
    {
        float xc = System.Math.Clamp(x, 0f, 1f);
        float k = strength * 1.2f;
        float komprimiert = xc / (1f + k * (1f - xc));
        float gewicht = SmoothStep(0.45f, 0.95f, xc);
        return x + gewicht * (komprimiert - xc);
    }

    private static float SmoothStep(float e0, float e1, float x)
    {
        float t = System.Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Only r≥g≥b counts; hue=(g−b)/chroma in 0…1 peaks at 0.5 and reaches 0 at 0.25 and 0.75.
    /// Example r=0.8, g=0.6, b=0.4: hue 0.5, weight 1, so the boost is cut to 40%.
    /// </summary>
    private static float SkinWeight(float r, float g, float b, float chroma)
    {
        if (chroma < 0.0001f || r < g || g < b) return 0f;
        float hue = (g - b) / chroma;
        return System.Math.Clamp(1f - MathF.Abs(hue - 0.5f) * 4f, 0f, 1f);
    }

    /// <summary>
    /// x^a/(x^a+(1−x)^a) keeps 0, 0.5 and 1 fixed. With a=1.6, x=0.25 maps to about 0.147; any
    /// excess outside 0…1 is added back unchanged.
    /// </summary>
    private static float SigmoidContrast(float x, float a)
    {
        float xc = System.Math.Clamp(x, 0f, 1f);
        float f;
        if (xc <= 0f) f = 0f;
        else if (xc >= 1f) f = 1f;
        else
        {
            float p = MathF.Pow(xc, a);
            f = p / (p + MathF.Pow(1f - xc, a));
        }
        return f + (x - xc);
    }

    /// <summary>Adaptiver Soft-Clip: das Knie richtet sich nach dem Ueber-/Unterschwingen ueber
    /// 1 bzw. unter 0 (hoechstens 0.2); danach wird auf 0…1 geklemmt.</summary>
    internal static void ApplyAdaptiveSoftClip(float[] data, float minV, float maxV)
    {
        // The knee width is the overshoot capped at 0.2. Example maxV=1.1: knie1=0.1, so v=1.1
        // maps to 0.9+0.1·tanh(2) ≈ 0.996.
        float overshoot1 = System.Math.Max(0f, maxV - 1f);
        float undershoot0 = System.Math.Max(0f, -minV);
        float knie1 = System.Math.Min(0.2f, overshoot1);
        float knie0 = System.Math.Min(0.2f, undershoot0);
        if (knie1 <= 0f && knie0 <= 0f) return;
        for (int i = 0; i < data.Length; i++)
        {
            float v = data[i];
            if (knie1 > 0f && v > 1f - knie1)
                v = 1f - knie1 + knie1 * MathF.Tanh((v - (1f - knie1)) / knie1);
            if (knie0 > 0f && v < knie0)
                v = knie0 + knie0 * MathF.Tanh((v - knie0) / knie0);
            data[i] = System.Math.Clamp(v, 0f, 1f);
        }
    }
}
