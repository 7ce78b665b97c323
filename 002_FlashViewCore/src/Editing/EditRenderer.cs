namespace FlashView.Core.Editing;

/// <summary>Whole-photo grading passes that run on the CPU over a tightly packed BGRA buffer
/// (<c>width*4</c> stride). Each pass mutates the buffer in place via parallel rows.</summary>
public static class EditRenderer
{
    /// <summary>Radius, as a fraction of the half-diagonal, at which the vignette falloff starts
    /// for slider values up to 0.5; above that the start moves in toward the center.</summary>
    public const float VignetteOuter = 0.4f;

    /// <summary>Trilinearly applies <paramref name="lut"/> over every pixel, mixing back the
    /// untouched original at <paramref name="strength"/> (0..1), then optionally
    /// adds a centered ±<paramref name="ditherAmplitude"/> ordered dither (0 = off).</summary>
    public static void ApplyLutInPlace(byte[] bgra, int width, int height, Lut3D lut, float strength, float ditherAmplitude)
    {
        // Rows are independent and each worker writes only its own row's bytes, so rows can run in
        // parallel without locks. Alpha at i+3 is never touched.
        System.Threading.Tasks.Parallel.For(0, height, row =>
        {
            int i = row * width * 4;
            for (int x = 0; x < width; x++, i += 4)
            {
                // Sample at the ORIGINAL color, then lerp the result toward it by the strength.
                float r0 = bgra[i + 2] / 255f, g0 = bgra[i + 1] / 255f, b0 = bgra[i] / 255f;
                (float r1, float g1, float b1) = lut.Sample(r0, g0, b0);
                // Strength 0 gives back the input colour and 1 gives the full LUT result. Values
                // outside 0..1 extrapolate, and the clamp at write time catches any overshoot.
                float r = r0 + (r1 - r0) * strength, g = g0 + (g1 - g0) * strength, b = b0 + (b1 - b0) * strength;
                if (ditherAmplitude > 0f)
                {
                    // The Bayer cell (0..63) maps to a threshold centred on zero, scaled by the
                    // amplitude, then 0.5 is added. At amplitude 1 the offset runs from about
                    // 0.008 to 0.992, so Floor acts as rounding with a spatially varying
                    // threshold.
                    float noise = 0.5f + ((Bayer8[row & 7, x & 7] + 0.5f) / 64f - 0.5f) * ditherAmplitude;
                    bgra[i]     = (byte)Math.Clamp((int)MathF.Floor(b * 255f + noise), 0, 255);
                    bgra[i + 1] = (byte)Math.Clamp((int)MathF.Floor(g * 255f + noise), 0, 255);
                    bgra[i + 2] = (byte)Math.Clamp((int)MathF.Floor(r * 255f + noise), 0, 255);
                }
                else
                {
                    // Without dither, adding 0.5 before truncation rounds to the nearest level.
                    // This is valid because the value is non-negative before the clamp.
                    bgra[i]     = (byte)Math.Clamp((int)(b * 255f + 0.5f), 0, 255);
                    bgra[i + 1] = (byte)Math.Clamp((int)(g * 255f + 0.5f), 0, 255);
                    bgra[i + 2] = (byte)Math.Clamp((int)(r * 255f + 0.5f), 0, 255);
                }
            }
        });
    }

    /// <summary>Radial image-centered vignette at <paramref name="sliderValue"/> (0..1). The RGB
    /// channels are scaled by the attenuation; alpha is left untouched. Darkening ramps in via the
    /// amount at sliders ≤ 0.5, then the falloff start moves toward the center above that, so at
    /// 1.0 the falloff begins at the image center.</summary>
    public static void ApplyVignette(byte[] bgra, int width, int height, float sliderValue)
    {
        if (sliderValue < 1e-4f || width <= 0 || height <= 0) return;
        float slider = Math.Clamp(sliderValue, 0f, 1f);
        // Amount reaches its maximum at slider 0.5. For example, slider 0.25 gives half-strength
        // darkening with the falloff still starting at VignetteOuter.
        float amount = MathF.Min(slider / 0.5f, 1f);
        // Above slider 0.5 the inner edge shrinks linearly from 0.4 to 0. For example, slider 0.75
        // gives inner 0.2.
        float inner  = VignetteOuter * (1f - Math.Clamp((slider - 0.5f) / 0.5f, 0f, 1f));
        // This is the half-diagonal in normalised 0..1 coordinates, so r reaches 1 exactly at the
        // corners whatever the aspect ratio.
        float maxR = MathF.Sqrt(0.5f);
        System.Threading.Tasks.Parallel.For(0, height, row =>
        {
            // Sampling at the pixel centre keeps the falloff symmetric: the first and last rows
            // give equal |dy|.
            float dy = (row + 0.5f) / height - 0.5f;
            int i = row * width * 4;
            for (int x = 0; x < width; x++, i += 4)
            {
                float dx = (x + 0.5f) / width - 0.5f;
                float r = MathF.Sqrt(dx * dx + dy * dy) / maxR;
                float atten = 1f - amount * Smoothstep(inner, 1f, r);
                bgra[i] = (byte)Math.Clamp((int)(bgra[i] * atten + 0.5f), 0, 255);
                bgra[i + 1] = (byte)Math.Clamp((int)(bgra[i + 1] * atten + 0.5f), 0, 255);
                bgra[i + 2] = (byte)Math.Clamp((int)(bgra[i + 2] * atten + 0.5f), 0, 255);
            }
        });
    }

    private static float Smoothstep(float edge0, float edge1, float x)
    {
        // When edge0 equals edge1 this divides by zero. With inner at most 0.4 and edge1 fixed at
        // 1, the vignette never hits that case.
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>Unsharp mask on luminance with a box-blur radius of
    /// <paramref name="radiusFraction"/> of the image width, applied as an equal RGB offset.</summary>
    public static void ApplyUnsharpMask(byte[] bgra, int width, int height, float amount, float radiusFraction)
    {
        if (amount <= 1e-4f || width < 3 || height < 3) return;
        // The radius scales with width, so one fraction gives the same look at any resolution. The
        // minimum of 1 keeps tiny fractions from turning the pass into a no-op.
        int radius = Math.Max(1, (int)MathF.Round(radiusFraction * width));
        int pixels = width * height;

        var lum = new float[pixels];
        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            int row = y * width;
            int src = row * 4;
            for (int x = 0; x < width; x++, row++, src += 4)
                lum[row] = (0.2126f * bgra[src + 2] + 0.7152f * bgra[src + 1] + 0.0722f * bgra[src]) / 255f;
        });

        float[] blur = BoxBlurSeparable(lum, width, height, radius);

        System.Threading.Tasks.Parallel.For(0, height, y =>
        {
            int row = y * width;
            int i = row * 4;
            for (int x = 0; x < width; x++, row++, i += 4)
            {
                // The same offset is added to B, G and R, so hue is roughly kept and only
                // brightness detail is boosted. The per-channel clamp can still shift hue at the
                // extremes.
                float delta = amount * (lum[row] - blur[row]) * 255f;
                bgra[i] = (byte)Math.Clamp((int)(bgra[i] + delta + 0.5f), 0, 255);
                bgra[i + 1] = (byte)Math.Clamp((int)(bgra[i + 1] + delta + 0.5f), 0, 255);
                bgra[i + 2] = (byte)Math.Clamp((int)(bgra[i + 2] + delta + 0.5f), 0, 255);
            }
        });
    }

    /// <summary>
    /// Composites redact regions onto the pixel buffer, clipped to each region's oriented border:
    /// <list type="bullet">
    /// <item><see cref="RedactStyle.Black"/> paints black over the region.</item>
    /// <item><see cref="RedactStyle.Mosaic"/> averages each pixel block of the region's bounding
    /// box and paints that mean color over the block's pixels inside the region.</item>
    /// <item><see cref="RedactStyle.Blur"/> runs a three-pass box blur over the bounding box and
    /// paints the blurred pixels inside the region.</item>
    /// </list>
    /// </summary>
    public static void ApplyRedactions(byte[] bgra, int width, int height,
        System.Collections.Generic.IReadOnlyList<RedactRegion>? regions, RedactStyle style, float strength)
    {
        if (regions == null || regions.Count == 0 || width <= 0 || height <= 0) return;
        float s = Math.Clamp(strength, 0f, 1f);
        foreach (var region in regions)
        {
            var corners = RedactMath.Corners(region);
            // The seeds are inverted (min starts at the maximum and max at 0), so the first corner
            // always sets both bounds.
            int minX = width, minY = height, maxX = 0, maxY = 0;
            foreach (var (cx, cy) in corners)
            {
                minX = Math.Min(minX, (int)Math.Floor(cx));
                minY = Math.Min(minY, (int)Math.Floor(cy));
                maxX = Math.Max(maxX, (int)Math.Ceiling(cx));
                maxY = Math.Max(maxY, (int)Math.Ceiling(cy));
            }
            minX = Math.Clamp(minX, 0, width - 1);
            minY = Math.Clamp(minY, 0, height - 1);
            maxX = Math.Clamp(maxX, 0, width - 1);
            maxY = Math.Clamp(maxY, 0, height - 1);
            // Clamping each bound separately can leave the box inverted only in degenerate cases,
            // and this guard skips those.
            if (maxX < minX || maxY < minY) continue;
            int bw = maxX - minX + 1, bh = maxY - minY + 1;

            RedactMath.RedactMask mask = new(region);
            switch (style)
            {
                case RedactStyle.Black:
                    System.Threading.Tasks.Parallel.For(0, bh, yy =>
                    {
                        int y = minY + yy;
                        for (int xx = 0; xx < bw; xx++)
                        {
                            int x = minX + xx;
                            // Coverage is tested at the pixel centre, so a pixel counts as inside
                            // only when its centre lies in the oriented region.
                            if (!mask.Contains(x + 0.5, y + 0.5)) continue;
                            int p = (y * width + x) * 4;
                            bgra[p] = bgra[p + 1] = bgra[p + 2] = 0;
                        }
                    });
                    break;

                case RedactStyle.Mosaic:
                    // Block edge is a fraction of the image width, so one 0..1 value means the
                    // same thing for every source resolution; never smaller than 4 px.
                    ApplyMosaic(bgra, width, mask, minX, minY, bw, bh,
                        Math.Max(4, (int)MathF.Round((0.001f + s * 0.0128f) * width)));
                    break;

                default: // Blur
                    ApplyRegionBlur(bgra, width, mask, minX, minY, bw, bh,
                        Math.Max(2, (int)MathF.Round((0.0015f + s * 0.012f) * width)));
                    break;
            }
        }
    }

    /// <summary>Mosaic: blocks are anchored to the bounding box's top-left corner; each block's
    /// mean color is painted over its pixels that lie inside the mask.</summary>
    private static void ApplyMosaic(byte[] bgra, int width, RedactMath.RedactMask mask,
        int minX, int minY, int bw, int bh, int block)
    {
        // This is ceiling division, so a partial last block row is still covered. For example, bh
        // 10 with block 4 gives 3 block rows.
        int blockRows = (bh + block - 1) / block;
        System.Threading.Tasks.Parallel.For(0, blockRows, br =>
        {
            int yy = br * block;
            // Edge blocks are trimmed to the bounding box, so their mean uses only the pixels that
            // exist.
            int by = Math.Min(block, bh - yy);
            for (int xx = 0; xx < bw; xx += block)
            {
                int bx = Math.Min(block, bw - xx);
                // The mean is taken over the whole block, including pixels outside the mask. Only
                // the painting is limited to the mask.
                long r = 0, g = 0, b = 0;
                int n = 0;
                for (int py = 0; py < by; py++)
                {
                    int p = ((minY + yy + py) * width + (minX + xx)) * 4;
                    for (int px = 0; px < bx; px++, p += 4) { b += bgra[p]; g += bgra[p + 1]; r += bgra[p + 2]; n++; }
                }
                if (n == 0) continue;
                byte mr = (byte)(r / n), mg = (byte)(g / n), mb = (byte)(b / n);
                for (int py = 0; py < by; py++)
                {
                    int y = minY + yy + py;
                    for (int px = 0; px < bx; px++)
                    {
                        int x = minX + xx + px;
                        if (!mask.Contains(x + 0.5, y + 0.5)) continue;
                        int p = (y * width + x) * 4;
                        bgra[p] = mb; bgra[p + 1] = mg; bgra[p + 2] = mr;
                    }
                }
            }
        });
    }

    /// <summary>Region blur: per channel, box-blur the bbox (3 passes), paint the masked
    /// pixels.</summary>
    private static void ApplyRegionBlur(byte[] bgra, int width, RedactMath.RedactMask mask,
        int minX, int minY, int bw, int bh, int radius)
    {
        int n = bw * bh;
        // Buffers are sized to the bounding box rather than the image, and the three are reused
        // across all three channels.
        var src = new float[n];
        var scratch = new float[n];
        var dst = new float[n];
        for (int c = 0; c < 3; c++)
        {
            System.Threading.Tasks.Parallel.For(0, bh, yy =>
            {
                int p = ((minY + yy) * width + minX) * 4 + c;
                int o = yy * bw;
                for (int x = 0; x < bw; x++, p += 4, o++)
                    src[o] = bgra[p];
            });
            // Three-pass box blur, clamped at the bbox edge.
            BoxBlurInto(src, scratch, dst, bw, bh, radius);
            BoxBlurInto(dst, scratch, src, bw, bh, radius);
            BoxBlurInto(src, scratch, dst, bw, bh, radius);
            System.Threading.Tasks.Parallel.For(0, bh, yy =>
            {
                int y = minY + yy;
                for (int xx = 0; xx < bw; xx++)
                {
                    int x = minX + xx;
                    if (!mask.Contains(x + 0.5, y + 0.5)) continue;
                    bgra[(y * width + x) * 4 + c] =
                        (byte)Math.Clamp((int)(dst[yy * bw + xx] + 0.5f), 0, 255);
                }
            });
        }
    }

    /// <summary>Horizontal then vertical uniform-sum box blur with a sliding window, clamped at the
    /// edges. The caller owns the scratch/dst storage so a channel loop can reuse the same
    /// allocation.</summary>
    private static void BoxBlurInto(float[] src, float[] scratch, float[] dst,
        int w, int h, int radius)
    {
        // The window always holds 2r+1 samples. Clamped indices repeat the edge pixel instead of
        // shrinking the count, so borders keep their weight.
        float norm = 1f / (2 * radius + 1);
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            int row = y * w;
            float sum = 0f;
            // This primes the sum for x = 0. Indices below 0 are clamped to the first pixel, so it
            // is counted r+1 times.
            for (int d = -radius; d <= radius; d++)
                sum += src[row + Math.Clamp(d, 0, w - 1)];
            for (int x = 0; x < w; x++)
            {
                scratch[row + x] = sum * norm;
                // Sliding the window means adding the sample entering on the right and dropping
                // the one leaving on the left. Cost per pixel stays constant whatever the radius.
                sum += src[row + Math.Clamp(x + radius + 1, 0, w - 1)]
                     - src[row + Math.Clamp(x - radius, 0, w - 1)];
            }
        });
        System.Threading.Tasks.Parallel.For(0, w, x =>
        {
            float sum = 0f;
            for (int d = -radius; d <= radius; d++)
                sum += scratch[Math.Clamp(d, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                dst[y * w + x] = sum * norm;
                sum += scratch[Math.Clamp(y + radius + 1, 0, h - 1) * w + x]
                     - scratch[Math.Clamp(y - radius, 0, h - 1) * w + x];
            }
        });
    }

    /// <summary>
    /// This follows the same edge-clamped sliding-window scheme as BoxBlurInto but allocates its
    /// own output.
    /// </summary>
    private static float[] BoxBlurSeparable(float[] src, int w, int h, int radius)
    {
        var tmp = new float[w * h];
        var dst = new float[w * h];
        float norm = 1f / (2 * radius + 1);
        System.Threading.Tasks.Parallel.For(0, h, y =>
        {
            int row = y * w;
            float sum = 0f;
            for (int d = -radius; d <= radius; d++)
                sum += src[row + Math.Clamp(d, 0, w - 1)];
            for (int x = 0; x < w; x++)
            {
                tmp[row + x] = sum * norm;
                sum += src[row + Math.Clamp(x + radius + 1, 0, w - 1)]
                     - src[row + Math.Clamp(x - radius, 0, w - 1)];
            }
        });
        System.Threading.Tasks.Parallel.For(0, w, x =>
        {
            float sum = 0f;
            for (int d = -radius; d <= radius; d++)
                sum += tmp[Math.Clamp(d, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                dst[y * w + x] = sum * norm;
                sum += tmp[Math.Clamp(y + radius + 1, 0, h - 1) * w + x]
                     - tmp[Math.Clamp(y - radius, 0, h - 1) * w + x];
            }
        });
        return dst;
    }

    private static readonly byte[,] Bayer8 =
    {
        { 0, 32,  8, 40,  2, 34, 10, 42},
        {48, 16, 56, 24, 50, 18, 58, 26},
        {12, 44,  4, 36, 14, 46,  6, 38},
        {60, 28, 52, 20, 62, 30, 54, 22},
        { 3, 35, 11, 43,  1, 33,  9, 41},
        {51, 19, 59, 27, 49, 17, 57, 25},
        {15, 47,  7, 39, 13, 45,  5, 37},
        {63, 31, 55, 23, 61, 29, 53, 21}
    };
}
