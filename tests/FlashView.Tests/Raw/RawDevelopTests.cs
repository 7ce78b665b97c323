/*
 * Runs the raw development engine on small synthetic frames. Frame builds a linear frame from 0–1
 * floats with fixed camera multipliers, clip ceilings and an identity colour matrix. Develop
 * develops it at full resolution with auto parameters computed from that same frame and reads back
 * one 8-bit pixel. The tests cover neutral tone and its response to exposure and warmth, highlight
 * rebuilding, agreement of the preview LUT with the full path, the mu-law round trip, and DNG
 * matrix interpolation.
 */
using FlashView.Core.Raw;
using FlashView.Infrastructure.Raw;

namespace FlashView.Tests.Raw;

public class RawDevelopTests
{
    // Camera white balance with red the largest multiplier: green clips at half scale, blue at 3/4.
    private static readonly float[] Ceil = [1f, 0.5f, 0.75f];
    /// <summary>
    /// Tests change single fields of this record with `with`, so the other values stay fixed
    /// between compared runs.
    /// </summary>
    private static readonly RawDevelopSettings Defaults = new(0, 0, 0, 0, 0, 0, 0, 0.5f, true);

    private static RawLinearFrame Frame(int w, int h, Func<int, int, (float R, float G, float B)> pixel)
    {
        // Interleaved RGB, three ushorts per pixel.
        var px = new ushort[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (r, g, b) = pixel(x, y);
                int o = (y * w + x) * 3;
                (px[o], px[o + 1], px[o + 2]) = ((ushort)(r * 65535), (ushort)(g * 65535), (ushort)(b * 65535));
            }
        // The multipliers 2, 1 and 1.5 relative to the largest (2) give the ceilings 1, 0.5 and
        // 0.75. The identity matrix passes camera RGB through as sRGB.
        return new RawLinearFrame
        {
            Pixels = px, Width = w, Height = h, CamMul = [2, 1, 1.5f, 1], ClipCeiling = Ceil,
            CamToSrgb = new float[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } },
            Make = "Test", Model = "Test", UsedAdobeMatrix = false,
        };
    }

    private static (int R, int G, int B) Develop(RawLinearFrame frame, RawDevelopSettings s, int x = 0, int y = 0)
    {
        var engine = new RawDevelopEngine();
        // Auto parameters come from the frame being developed, just as the preview test computes
        // them.
        var res = engine.DevelopFullRes(frame, s, engine.ComputeAutoParams(frame));
        int o = (y * res.Width + x) * 3;
        return (res.PixelsRgb24[o], res.PixelsRgb24[o + 1], res.PixelsRgb24[o + 2]);
    }

    [Fact]
    public void Grey_develops_neutral_brighter_with_exposure_and_redder_when_warmer()
    {
        // 0.05 scales to 3276 in every channel, a dim neutral grey.
        var grey = Frame(8, 8, (_, _) => (0.05f, 0.05f, 0.05f));
        var plain = Develop(grey, Defaults);
        // The grey must land well inside the 8-bit range, so that the brighter and warmer
        // comparisons below have room to move.
        Assert.InRange(plain.R, 30, 225);
        Assert.True(plain.R == plain.G && plain.G == plain.B, $"{plain}");

        var brighter = Develop(grey, Defaults with { Exposure = 1 });
        Assert.True(brighter.G > plain.G + 10, $"{brighter} vs {plain}");

        var warmer = Develop(grey, Defaults with { WarmthMired = 1 });
        Assert.True(warmer.R > warmer.B + 10, $"{warmer}");
    }

    [Fact]
    public void Clipped_highlight_is_rebuilt_from_neighbouring_chroma_and_not_left_magenta()
    {
        // A near-neutral bright area whose middle is clipped in every channel: as decoded it is
        // magenta (1, 0.5, 0.75).
        var frame = Frame(64, 64, (x, y) => x is >= 24 and < 40 && y is >= 24 and < 40 ? (1f, 0.5f, 0.75f) : (0.4f, 0.4f, 0.4f));
        var engine = new RawDevelopEngine();
        var res = engine.DevelopFullRes(frame, Defaults with { Sharpen = 0 }, engine.ComputeAutoParams(frame));
        // Pixel (32, 32) is the middle of the patch, as far as possible from unclipped neighbours.
        int o = (32 * 64 + 32) * 3;
        var (r, g, b) = (res.PixelsRgb24[o], res.PixelsRgb24[o + 1], res.PixelsRgb24[o + 2]);
        // Channels must agree within 3 and be near white; leaving the patch at its decoded values
        // would keep red well above green.
        Assert.True(Math.Abs(r - g) <= 3 && Math.Abs(b - g) <= 3 && g > 240, $"{r},{g},{b}");
        // Exactly the 256 patch pixels are reported as rebuilt; none of the surround is.
        Assert.Equal(16 * 16, res.ReconstructedPx);
    }

    [Fact]
    public void Preview_lut_on_the_mu_law_proxy_agrees_with_the_full_develop()
    {
        // Most sliders are non-zero and mixed in sign, so the LUT has to reproduce every
        // adjustment together.
        var settings = new RawDevelopSettings(0.4f, -0.3f, 0.2f, -0.5f, 0.6f, 0.3f, 0.4f, 0, true);
        var frame = Frame(4, 4, (_, _) => (0.21f, 0.09f, 0.04f));
        var auto = new RawDevelopEngine().ComputeAutoParams(frame);
        var full = Develop(frame, settings);

        var lut = RawPreviewLut.Bake(auto, settings, 33);
        // The LUT is indexed by mu-law encoded linear values, so the raw values are encoded before
        // sampling.
        var (r, g, b) = lut.Sample(MuLawShaper.Encode(0.21f), MuLawShaper.Encode(0.09f), MuLawShaper.Encode(0.04f));
        // LUT output is on a 0–1 scale; times 255 it must be within 3 of the 8-bit develop. The
        // develop also saw the values truncated to ushort.
        Assert.InRange(r * 255 - full.R, -3, 3);
        Assert.InRange(g * 255 - full.G, -3, 3);
        Assert.InRange(b * 255 - full.B, -3, 3);
    }

    [Fact]
    public void Mu_law_decode_inverts_encode()
    {
        Assert.Equal(0f, MuLawShaper.Encode(0f));
        // 1 maps to 1 within 5 decimal places, so the curve spans the full 0–1 range at both ends.
        Assert.Equal(1f, MuLawShaper.Encode(1f), 5);
        foreach (var x in new[] { 0.0005f, 0.02f, 0.3f, 0.9f })
            Assert.Equal(x, MuLawShaper.Decode(MuLawShaper.Encode(x)), 5);
    }

    [Fact]
    public void Dng_matrices_interpolate_by_temperature_and_the_missing_camera_fails_plainly()
    {
        // This entry point throws NotSupportedException instead of returning a matrix.
        Assert.Throws<NotSupportedException>(() => DngColor.RgbCamR6M3(1.0, out _));

        // A camera that sees linear sRGB: XYZ-to-camera is XYZ-to-sRGB at both illuminants.
        double[,] xyzToSrgb = { { 3.2404542, -1.5371385, -0.4985314 }, { -0.9692660, 1.8760108, 0.0415560 }, { 0.0556434, -0.2040259, 1.0572252 } };
        // The sRGB colour of a 4000 K Planckian white; its R/B ratio is the temperature cue passed
        // to RgbCam.
        var white = DngColor.PlanckSrgb(4000);
        // Both illuminant matrices are equal, so any interpolation between them must give the
        // identity back.
        var m = DngColor.RgbCam(xyzToSrgb, xyzToSrgb, white.R / white.B, out double kelvin);
        // The recovered temperature must be within 1 %, here 40 K, of 4000.
        Assert.Equal(4000, kelvin, 0.01 * 4000);
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                Assert.Equal(r == c ? 1f : 0f, m[r, c], 3);
    }
}
