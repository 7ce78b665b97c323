namespace FlashView.Core.Editing;

/// <summary>
/// Guided-filter noise reduction: splits BGRA into Y/Cb/Cr, smooths the chroma planes with a
/// guided filter at half resolution and the luma plane with half-resolution guided-filter
/// coefficients applied at full size, each blended toward the original by its strength.
/// </summary>
public static class GuidedChromaNr
{
    // Chroma guided-filter radius/eps at half resolution.
    private const int ChromaRadiusHalf = 2;
    /// <summary>
    /// Eps is on the 0..1 plane scale. Areas whose local variance is well below eps are flattened,
    /// while stronger variation is kept.
    /// </summary>
    private const float ChromaEps = 0.0012f;
    // Luma guided-filter radius/eps at half resolution.
    private const int LumaRadiusHalf = 1;
    private const float LumaEps = 0.0004f;

    /// <summary>Applies chroma (Cb/Cr) and luma (Y) guided-filter smoothing in
    /// one pass: RGB → Y/Cb/Cr → [chroma at <paramref name="chromaStrength"/>, luma at
    /// <paramref name="lumaStrength"/>, both 0..1 blend weights] → RGB. Returns a
    /// new BGRA buffer (<paramref name="bgra"/> is untouched).</summary>
    public static byte[] Apply(byte[] bgra, int width, int height,
        float chromaStrength, float lumaStrength)
    {
        int size = width * height;
        var y = new float[size];
        var cb = new float[size];
        var cr = new float[size];
        System.Threading.Tasks.Parallel.For(0, height, row =>
        {
            int idx = row * width;
            int src = row * width * 4;
            for (int x = 0; x < width; x++, idx++, src += 4)
            {
                float b = bgra[src] / 255f, g = bgra[src + 1] / 255f, r = bgra[src + 2] / 255f;
                float yy = 0.299f * r + 0.587f * g + 0.114f * b;
                y[idx] = yy;
                // The chroma channels are offset by 0.5 so they sit in about 0..1, close to the
                // luma range that the eps values assume.
                cb[idx] = (b - yy) * 0.564f + 0.5f;
                cr[idx] = (r - yy) * 0.713f + 0.5f;
            }
        });

        if (chromaStrength > 0f)
        {
            SmoothPlaneHalfRes(cb, width, height, chromaStrength);
            SmoothPlaneHalfRes(cr, width, height, chromaStrength);
        }

        if (lumaStrength > 0f)
        {
            FastGuidedInPlace(y, width, height, lumaStrength);
        }

        var output = new byte[bgra.Length];
        System.Threading.Tasks.Parallel.For(0, height, row =>
        {
            int idx = row * width;
            int i = row * width * 4;
            for (int x = 0; x < width; x++, idx++, i += 4)
            {
                float yy = y[idx];
                float nb = yy + (cb[idx] - 0.5f) / 0.564f;
                float nr = yy + (cr[idx] - 0.5f) / 0.713f;
                // G is recovered from the luma equation using the already-rebuilt R and B. This
                // must use the same weights as the forward transform.
                float ng = (yy - 0.299f * nr - 0.114f * nb) / 0.587f;
                output[i] = ToByte(nb);
                output[i + 1] = ToByte(ng);
                output[i + 2] = ToByte(nr);
                // Alpha is copied from the input unchanged; none of the passes touch it.
                output[i + 3] = bgra[i + 3];
            }
        });
        return output;
    }

    private static byte ToByte(float v) => (byte)Math.Clamp((int)(v * 255f + 0.5f), 0, 255);

    /// <summary>Chroma smoothing: the guided filter runs on a 2× downsampled plane, its output is
    /// bilinear-upsampled to full size and blended in — `out = plane + (smoothed − plane)·strength`.
    /// Mutates <paramref name="plane"/> in place.</summary>
    internal static void SmoothPlaneHalfRes(float[] plane, int width, int height, float strength)
    {
        // This rounds up, so an odd width or height still has a half-resolution cell for its last
        // pixel. For example, 5 gives 3.
        int hw = (width + 1) / 2, hh = (height + 1) / 2;
        var half = Down2(plane, width, height, hw, hh);
        var (al, be) = GuidedCoeffs(half, hw, hh, ChromaRadiusHalf, ChromaEps);
        // halfOut = a·half + b, then upsample-and-blend straight into the full-res plane.
        System.Threading.Tasks.Parallel.For(0, hh, hy =>
        {
            int hr = hy * hw;
            for (int hx = 0; hx < hw; hx++)
            {
                int i = hr + hx;
                half[i] = al[i] * half[i] + be[i];
            }
        });
        UpsampleBlendInPlace(plane, width, height, half, hw, hh, strength);
    }

    /// <summary>Guided-filter coefficients computed on a 2× downsampled plane, bilinear-upsampled
    /// and applied to the full-size plane, blended in with the strength as the weight. Mutates
    /// <paramref name="plane"/> in place.</summary>
    internal static void FastGuidedInPlace(float[] plane, int width, int height, float strength)
    {
        int hw = (width + 1) / 2, hh = (height + 1) / 2;
        var (al, be) = GuidedCoeffs(Down2(plane, width, height, hw, hh), hw, hh, LumaRadiusHalf, LumaEps);
        // output = a·plane + b with a/b bilinear-upsampled to FULL size, blended back into the
        // source — a direct 1:1 write, no intermediate full-size buffer.
        System.Threading.Tasks.Parallel.For(0, height, yy =>
        {
            // Full-res row → half-res coordinate.
            float sy = (yy + 0.5f) / 2.0f - 0.5f;
            // The bilinear taps are clamped to the half-resolution grid, so the borders repeat the
            // edge coefficient rather than reading outside the grid.
            int h0 = Math.Clamp((int)MathF.Floor(sy), 0, hh - 1), h1 = Math.Min(h0 + 1, hh - 1);
            float vy = Math.Clamp(sy - h0, 0f, 1f);
            int row = yy * width;
            for (int x = 0; x < width; x++)
            {
                float sx = (x + 0.5f) / 2.0f - 0.5f;
                int w0 = Math.Clamp((int)MathF.Floor(sx), 0, hw - 1), w1 = Math.Min(w0 + 1, hw - 1);
                float vx = Math.Clamp(sx - w0, 0f, 1f);
                float topA = al[h0 * hw + w0] + (al[h0 * hw + w1] - al[h0 * hw + w0]) * vx;
                float botA = al[h1 * hw + w0] + (al[h1 * hw + w1] - al[h1 * hw + w0]) * vx;
                float topB = be[h0 * hw + w0] + (be[h0 * hw + w1] - be[h0 * hw + w0]) * vx;
                float botB = be[h1 * hw + w0] + (be[h1 * hw + w1] - be[h1 * hw + w0]) * vx;
                float upA = topA + (botA - topA) * vy;
                float upB = topB + (botB - topB) * vy;
                // The coefficients are smooth at half resolution, but they are applied to the
                // full-resolution plane, which keeps the edges at full detail.
                float filtered = upA * plane[row] + upB;
                plane[row] += (filtered - plane[row]) * strength;
                row++;
            }
        });
    }

    /// <summary>Guided-filter coefficients with the plane as its own guide:
    /// `a = var/(var+eps)`, `b = (1−a)·mean`, both then box-filtered together. Buffers are reused
    /// in place where possible rather than allocating.</summary>
    private static (float[] A, float[] B) GuidedCoeffs(float[] p, int w, int h, int r, float eps)
    {
        int size = w * h;
        var pp = new float[size];
        System.Threading.Tasks.Parallel.For(0, h, row =>
        {
            int idx = row * w;
            for (int x = 0; x < w; x++, idx++) pp[idx] = p[idx] * p[idx];
        });
        var meanP = new float[size];
        var meanPP = new float[size];
        BoxPair(p, pp, w, h, r, meanP, meanPP);
        System.Threading.Tasks.Parallel.For(0, h, row =>
        {
            int idx = row * w;
            for (int x = 0; x < w; x++, idx++)
            {
                // Rounding can make the variance slightly negative, and clamping to 0 keeps a
                // between 0 and 1.
                float variance = Math.Max(0f, meanPP[idx] - meanP[idx] * meanP[idx]);
                float a = variance / (variance + eps);
                pp[idx] = a; // `pp` is no longer needed from here; reuse it as `A`
                // Since b = (1−a)·mean, meanP is overwritten here as b. It is no longer needed as
                // a mean after this point.
                meanP[idx] = meanP[idx] * (1f - a); // b' = (1−a)·b
            }
        });
        var B = new float[size];
        // Mean-filtering a and b gives the averaged coefficients of the standard guided filter.
        // meanPP is free at this point and is reused as the output for A.
        BoxPair(pp, meanP, w, h, r, meanPP, B);
        return (meanPP, B); // `meanPP` doubles as the filtered `A` to avoid one more allocation
    }

    /// <summary>Separable box mean over the (2r+1)² window applied to two source planes at once,
    /// rows then columns, dividing by the true in-bounds count at the borders. Each worker keeps
    /// its own prefix-sum scratch.</summary>
    private static void BoxPair(float[] srcA, float[] srcB, int w, int h, int r,
        float[] dstA, float[] dstB)
    {
        var tmpA = new float[srcA.Length];
        var tmpB = new float[srcB.Length];
        // Each worker keeps its own double-precision prefix buffer. Doubles limit cancellation
        // error when large prefix sums are subtracted.
        System.Threading.Tasks.Parallel.For(0, h, () => (A: new double[w + 1], B: new double[w + 1]),
            (row, _, scratch) =>
            {
                var (scratchA, scratchB) = scratch;
                int baseP = row * w;
                scratchA[0] = 0.0;
                scratchB[0] = 0.0;
                for (int x = 0; x < w; x++)
                {
                    scratchA[x + 1] = scratchA[x] + srcA[baseP + x];
                    scratchB[x + 1] = scratchB[x] + srcB[baseP + x];
                }
                for (int x = 0; x < w; x++)
                {
                    int left = Math.Max(0, x - r), right = Math.Min(w - 1, x + r);
                    // Border windows divide by the real in-bounds count, unlike the clamped box
                    // blur in EditRenderer. For example, with r 2 at x 0 the count is 3.
                    float invCount = 1f / (right - left + 1);
                    tmpA[baseP + x] = (float)(scratchA[right + 1] - scratchA[left]) * invCount;
                    tmpB[baseP + x] = (float)(scratchB[right + 1] - scratchB[left]) * invCount;
                }
                return scratch;
            }, _ => { });
        System.Threading.Tasks.Parallel.For(0, w, () => (A: new double[h + 1], B: new double[h + 1]),
            (col, _, scratch) =>
            {
                var (scratchA, scratchB) = scratch;
                scratchA[0] = 0.0;
                scratchB[0] = 0.0;
                for (int y = 0; y < h; y++)
                {
                    scratchA[y + 1] = scratchA[y] + tmpA[y * w + col];
                    scratchB[y + 1] = scratchB[y] + tmpB[y * w + col];
                }
                for (int y = 0; y < h; y++)
                {
                    int up = Math.Max(0, y - r), down = Math.Min(h - 1, y + r);
                    float invCount = 1f / (down - up + 1);
                    dstA[y * w + col] = (float)(scratchA[down + 1] - scratchA[up]) * invCount;
                    dstB[y * w + col] = (float)(scratchB[down + 1] - scratchB[up]) * invCount;
                }
                return scratch;
            }, _ => { });
    }

    /// <summary>2×2 area average down to hw×hh, clamped at the last row/column.</summary>
    internal static float[] Down2ForEstimate(float[] plane, int width, int height, int hw, int hh) =>
        Down2(plane, width, height, hw, hh);
    private static float[] Down2(float[] plane, int width, int height, int hw, int hh)
    {
        var half = new float[hw * hh];
        System.Threading.Tasks.Parallel.For(0, hh, hy =>
        {
            // The last row and column are clamped for odd sizes, so the lone edge pixel is counted
            // twice in the average.
            int y0 = hy * 2, y1 = Math.Min(y0 + 1, height - 1);
            for (int hx = 0; hx < hw; hx++)
            {
                int x0 = hx * 2, x1 = Math.Min(x0 + 1, width - 1);
                half[hy * hw + hx] = 0.25f * (plane[y0 * width + x0] + plane[y0 * width + x1]
                                            + plane[y1 * width + x0] + plane[y1 * width + x1]);
            }
        });
        return half;
    }

    /// <summary>Bilinear-upsamples <paramref name="half"/> (hw×hh) to full size and blends it into
    /// <paramref name="plane"/> (width×height) in place via <paramref name="strength"/>; the
    /// full-size upsampled intermediate is never materialized.</summary>
    private static void UpsampleBlendInPlace(float[] plane, int width, int height,
        float[] half, int hw, int hh, float strength)
    {
        System.Threading.Tasks.Parallel.For(0, height, yy =>
        {
            // Pixel-centre mapping places full-resolution pixel yy between half-resolution cells.
            // For example, yy 3 gives sy 1.25, which is cell 1 with weight 0.25 toward cell 2.
            float sy = (yy + 0.5f) / 2.0f - 0.5f;
            int y0 = Math.Clamp((int)MathF.Floor(sy), 0, hh - 1);
            int y1 = Math.Min(y0 + 1, hh - 1);
            float vy = Math.Clamp(sy - y0, 0f, 1f);
            int row = yy * width;
            for (int x = 0; x < width; x++)
            {
                float sx = (x + 0.5f) / 2.0f - 0.5f;
                int x0 = Math.Clamp((int)MathF.Floor(sx), 0, hw - 1);
                int x1 = Math.Min(x0 + 1, hw - 1);
                float vx = Math.Clamp(sx - x0, 0f, 1f);
                float top = half[y0 * hw + x0] + (half[y0 * hw + x1] - half[y0 * hw + x0]) * vx;
                float bot = half[y1 * hw + x0] + (half[y1 * hw + x1] - half[y1 * hw + x0]) * vx;
                float smoothed = top + (bot - top) * vy;
                plane[row] += (smoothed - plane[row]) * strength;
                row++;
            }
        });
    }

    /// <summary>Single-plane separable box mean with the same in-bounds border handling as
    /// <c>BoxPair</c>.</summary>
    internal static float[] BoxFilter(float[] src, int width, int height, int radius)
    {
        var tmp = new float[src.Length];
        var dst = new float[src.Length];
        System.Threading.Tasks.Parallel.For(0, height, () => new double[width + 1],
            (row, _, prefix) =>
            {
                int baseIdx = row * width;
                prefix[0] = 0.0;
                for (int x = 0; x < width; x++)
                    prefix[x + 1] = prefix[x] + src[baseIdx + x];
                for (int x = 0; x < width; x++)
                {
                    int left = Math.Max(0, x - radius);
                    int right = Math.Min(width - 1, x + radius);
                    tmp[baseIdx + x] = (float)((prefix[right + 1] - prefix[left]) / (right - left + 1));
                }
                return prefix;
            }, _ => { });
        System.Threading.Tasks.Parallel.For(0, width, () => new double[height + 1],
            (col, _, prefix) =>
            {
                prefix[0] = 0.0;
                for (int y = 0; y < height; y++)
                    prefix[y + 1] = prefix[y] + tmp[y * width + col];
                for (int y = 0; y < height; y++)
                {
                    int up = Math.Max(0, y - radius);
                    int down = Math.Min(height - 1, y + radius);
                    dst[y * width + col] = (float)((prefix[down + 1] - prefix[up]) / (down - up + 1));
                }
                return prefix;
            }, _ => { });
        return dst;
    }
}
