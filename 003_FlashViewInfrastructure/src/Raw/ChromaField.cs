namespace FlashView.Infrastructure.Raw;

/// <summary>
/// Coarse field of the local colour (camera-native, white-balanced) of unclipped pixels, used to
/// rebuild clipped channels: a clipped channel takes the value the neighbouring chroma implies from
/// the channels that still hold data. Read-only once built, so Reconstruct is safe in parallel loops.
/// </summary>
internal sealed class ChromaField
{
    /// <summary>Cells along the long edge, so preview and full resolution get the same field.</summary>
    private const int CellsLong = 128;
    /// <summary>A channel at or above this share of its ceiling counts as clipped.</summary>
    private const float ClipShare = 0.98f;

    private readonly float[] _chroma;
    private readonly int _cell, _gw, _gh;

    private ChromaField(float[] chroma, int cell, int gw, int gh)
    {
        _chroma = chroma;
        _cell = cell;
        _gw = gw;
        _gh = gh;
    }

    public static ChromaField Build(ushort[] proxyRgb, int w, int h, float[] clipCeiling)
    {
        int cell = Math.Max(1, (Math.Max(w, h) + CellsLong - 1) / CellsLong);
        int gw = (w + cell - 1) / cell, gh = (h + cell - 1) / cell;
        var sums = new double[gw * gh * 3];
        float tr = clipCeiling[0] * ClipShare * 65535f, tg = clipCeiling[1] * ClipShare * 65535f, tb = clipCeiling[2] * ClipShare * 65535f;
        // Each cell row sums its own pixel rows, so the rows run in parallel without sharing cells.
        Parallel.For(0, gh, gy =>
        {
            for (int y = gy * cell; y < Math.Min(h, (gy + 1) * cell); y++)
            {
                long o = (long)y * w * 3;
                for (int x = 0; x < w; x++, o += 3)
                {
                    ushort r = proxyRgb[o], g = proxyRgb[o + 1], b = proxyRgb[o + 2];
                    if (r >= tr || g >= tg || b >= tb)
                        continue;
                    // Plain sums weight bright pixels, nearest to the highlights, the most.
                    int c = (gy * gw + x / cell) * 3;
                    sums[c] += r;
                    sums[c + 1] += g;
                    sums[c + 2] += b;
                }
            }
        });

        // Cells without unclipped data take the mean of their filled neighbours, ring by ring; with
        // no data at all the field stays neutral.
        var known = new bool[gw * gh];
        var chroma = new float[gw * gh * 3];
        bool any = false;
        for (int i = 0; i < known.Length; i++)
        {
            double s = sums[i * 3] + sums[i * 3 + 1] + sums[i * 3 + 2];
            known[i] = s > 0;
            any |= known[i];
            for (int c = 0; c < 3; c++)
                chroma[i * 3 + c] = known[i] ? (float)(3 * sums[i * 3 + c] / s) : 1f;
        }
        for (bool grew = any; grew;)
        {
            grew = false;
            var next = (bool[])known.Clone();
            for (int gy = 0; gy < gh; gy++)
                for (int gx = 0; gx < gw; gx++)
                {
                    int i = gy * gw + gx;
                    if (known[i]) continue;
                    float r = 0, g = 0, b = 0;
                    int n = 0;
                    for (int ny = Math.Max(0, gy - 1); ny <= Math.Min(gh - 1, gy + 1); ny++)
                        for (int nx = Math.Max(0, gx - 1); nx <= Math.Min(gw - 1, gx + 1); nx++)
                        {
                            int j = ny * gw + nx;
                            if (!known[j]) continue;
                            r += chroma[j * 3]; g += chroma[j * 3 + 1]; b += chroma[j * 3 + 2];
                            n++;
                        }
                    if (n == 0) continue;
                    chroma[i * 3] = r / n; chroma[i * 3 + 1] = g / n; chroma[i * 3 + 2] = b / n;
                    next[i] = grew = true;
                }
            known = next;
        }
        return new ChromaField(chroma, cell, gw, gh);
    }

    /// <summary>
    /// Rebuilds the clipped channels of the pixel at (<paramref name="x"/>, <paramref name="y"/>)
    /// (values 0..1): from the unclipped channels scaled by the local chroma, or, when all are
    /// clipped, as the local chroma just bright enough to hold every clipped value. No channel is
    /// lowered. Returns whether the pixel had a clipped channel.
    /// </summary>
    public bool Reconstruct(ref float r, ref float g, ref float b, float[] ceil, int x, int y)
    {
        bool cr = r >= ceil[0] * ClipShare, cg = g >= ceil[1] * ClipShare, cb = b >= ceil[2] * ClipShare;
        if (!cr && !cg && !cb)
            return false;

        // Bilinear between cell centres.
        float fx = Math.Clamp((x + 0.5f) / _cell - 0.5f, 0f, _gw - 1), fy = Math.Clamp((y + 0.5f) / _cell - 0.5f, 0f, _gh - 1);
        int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, _gw - 1), y1 = Math.Min(y0 + 1, _gh - 1);
        float tx = fx - x0, ty = fy - y0;
        Span<float> k = stackalloc float[3];
        for (int c = 0; c < 3; c++)
        {
            float top = _chroma[(y0 * _gw + x0) * 3 + c] * (1 - tx) + _chroma[(y0 * _gw + x1) * 3 + c] * tx;
            float bottom = _chroma[(y1 * _gw + x0) * 3 + c] * (1 - tx) + _chroma[(y1 * _gw + x1) * 3 + c] * tx;
            k[c] = Math.Max(1e-4f, top * (1 - ty) + bottom * ty);
        }

        float scale;
        if (cr && cg && cb)
            scale = Math.Max(r / k[0], Math.Max(g / k[1], b / k[2]));
        else
            scale = ((cr ? 0 : r) + (cg ? 0 : g) + (cb ? 0 : b)) / ((cr ? 0 : k[0]) + (cg ? 0 : k[1]) + (cb ? 0 : k[2]));
        if (cr) r = Math.Max(r, scale * k[0]);
        if (cg) g = Math.Max(g, scale * k[1]);
        if (cb) b = Math.Max(b, scale * k[2]);
        return true;
    }
}
