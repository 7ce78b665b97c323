using FlashView.Core.Imaging;

namespace FlashView.Core.Raw;

/// <summary>
/// Tone maths shared by the full-resolution RAW develop and the preview LUT, so that both map the
/// same linear sRGB value to the same display value.
/// </summary>
public static class RawToneMath
{
    /// <summary>4x4 ordered dither offsets in [0, 1), row-major, mean 0.5.</summary>
    public static readonly float[] Bayer4 =
    [
        0.5f / 16, 8.5f / 16, 2.5f / 16, 10.5f / 16,
        12.5f / 16, 4.5f / 16, 14.5f / 16, 6.5f / 16,
        3.5f / 16, 11.5f / 16, 1.5f / 16, 9.5f / 16,
        15.5f / 16, 7.5f / 16, 13.5f / 16, 5.5f / 16,
    ];

    /// <summary><paramref name="m"/> times the column vector (r, g, b).</summary>
    public static (float, float, float) Mat(float[,] m, float r, float g, float b) => new Mat3(m).Apply(r, g, b);

    /// <summary>The luminance the curve works on (BT.709).</summary>
    public static float Luma(float r, float g, float b) => PixelMath.Luma709(r, g, b);

    /// <summary>
    /// The develop curve for one set of auto parameters and settings: exposure and white balance as
    /// per-channel gains, contrast, highlights and shadows on log luminance around middle grey,
    /// saturation around luminance (an increase damped on saturated colours), an exponential shoulder that rolls values above 0.8 off towards
    /// 1, and the sRGB curve.
    /// </summary>
    public readonly struct Curve
    {
        private const float MidGrey = 0.18f, Shoulder = 0.8f, MiredPerUnit = 100f, TintEv = 0.3f;

        private readonly float _gr, _gg, _gb, _slope, _hi, _sh, _sat;

        public Curve(RawAutoParams auto, RawDevelopSettings s)
        {
            // Warmth moves the white along the Planckian locus from D65: the gains are the shifted
            // white over D65's, so a positive value (a lower temperature) raises red over blue.
            double mired = 1e6 / 6504 + s.WarmthMired * MiredPerUnit;
            var d65 = DngColor.PlanckSrgb(6504);
            var shifted = DngColor.PlanckSrgb(1e6 / Math.Max(mired, 1));
            float wr = (float)(shifted.R / d65.R), wg = (float)(shifted.G / d65.G) * MathF.Pow(2f, -s.Tint * TintEv);
            float wb = (float)(shifted.B / d65.B);
            // Normalised to unit luminance, so white balance does not change brightness.
            float gain = MathF.Pow(2f, auto.ExposureEv + s.Exposure) / auto.WhitePoint / PixelMath.Luma709(wr, wg, wb);
            _gr = gain * wr;
            _gg = gain * wg;
            _gb = gain * wb;
            _slope = 1f + 0.4f * s.Contrast;
            _hi = 0.5f * s.Highlights;
            _sh = 0.5f * s.Shadows;
            _sat = 1f + s.Saturation;
        }

        /// <summary>Linear sRGB in 0..1 (frame units) to display sRGB in 0..1.</summary>
        public (float, float, float) Apply(float r, float g, float b)
        {
            // Clamped to the range the mu-law proxy carries, so preview and full develop see the
            // same input.
            r = Math.Clamp(r, 0f, 1f) * _gr;
            g = Math.Clamp(g, 0f, 1f) * _gg;
            b = Math.Clamp(b, 0f, 1f) * _gb;
            float lum = PixelMath.Luma709(r, g, b);
            if (lum > 1e-7f)
            {
                // l is the tone in EV from middle grey; highlights act above it, shadows below.
                float l = MathF.Log2(lum / MidGrey);
                float k = MathF.Pow(2f, l * (_slope - 1f) + _hi * Knee(l) + _sh * Knee(-l));
                r *= k; g *= k; b *= k; lum *= k;
                float sat = _sat;
                if (sat > 1f)
                {
                    // An increase is damped on colours that are already saturated, as the look
                    // sliders do; it also keeps the weakest channel from crossing zero, a kink the
                    // preview LUT could not follow.
                    float mx = MathF.Max(r, MathF.Max(g, b));
                    sat = 1f + (sat - 1f) * MathF.Pow(MathF.Min(r, MathF.Min(g, b)) / mx, 1.5f);
                }
                r = MathF.Max(0f, lum + (r - lum) * sat);
                g = MathF.Max(0f, lum + (g - lum) * sat);
                b = MathF.Max(0f, lum + (b - lum) * sat);
            }
            return (Display(r), Display(g), Display(b));
        }

        /// <summary>0 at and below middle grey, easing in and levelling off at 3 EV of effect.</summary>
        private static float Knee(float l) => l > 0f ? 3f * (1f - MathF.Exp(-l * l / 6f)) : 0f;

        private static float Display(float x) => PixelMath.SrgbEncodeCurve(
            x <= Shoulder ? x : Shoulder + (1f - Shoulder) * (1f - MathF.Exp(-(x - Shoulder) / (1f - Shoulder))));
    }
}
