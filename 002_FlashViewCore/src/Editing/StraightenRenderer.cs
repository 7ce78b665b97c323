using System;
using System.Threading.Tasks;

namespace FlashView.Core.Editing;

/// <summary>
/// CPU per-pixel bicubic straighten renderer.
/// </summary>
public static class StraightenRenderer
{
    /// <summary>BGRA32 → rotated BGRA32. θ≈0 short-circuits to a clean copy; else sample each destination pixel from
    /// the source via inverse rotation + bicubic. Outside the source = opaque black. Parallelised per row.</summary>
    public static byte[] RotateBicubic(byte[] bgra, int width, int height, double angleDegrees)
    {
        var dst = new byte[bgra.Length];
        // Below a millionth of a degree the output is a straight copy, alpha included, with no
        // resampling blur.
        if (Math.Abs(angleDegrees) < 1e-6) { Array.Copy(bgra, dst, bgra.Length); return dst; }
        // The straighten direction is CW in display (y-down) coords ⇒ in standard math coords it's −θ.
        var rad = -angleDegrees * Math.PI / 180;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        double cx = width / 2.0, cy = height / 2.0;
        var maxX = width - 1; var maxY = height - 1;
        Parallel.For(0, height, y =>
        {
            double dy = y - cy;
            var rowOff = y * width * 4;
            // Per-row buffers keep the parallel rows from sharing mutable state; each row writes
            // only its own span of dst.
            var pw4 = new double[4];
            var ph4 = new double[4];
            for (int x = 0; x < width; x++)
            {
                double dx = x - cx;
                // R(dx,dy) with R = [[c,-s],[s,c]].
                double sx = (dx * cos) - (dy * sin) + cx;
                double sy = (dx * sin) + (dy * cos) + cy;
                var outOff = rowOff + (x * 4);
                // The bounds test uses width−1 and height−1, so any point inside is between real
                // pixels and only the outer taps need clamping.
                if (sx < 0 || sx > maxX || sy < 0 || sy > maxY)
                {
                    dst[outOff + 0] = 0; dst[outOff + 1] = 0; dst[outOff + 2] = 0; dst[outOff + 3] = 255;
                    continue;
                }
                int x0 = (int)Math.Floor(sx);
                int y0 = (int)Math.Floor(sy);
                (pw4[0], pw4[1], pw4[2], pw4[3]) = StraightenMath.CubicWeights(sx - x0);
                (ph4[0], ph4[1], ph4[2], ph4[3]) = StraightenMath.CubicWeights(sy - y0);
                double b = 0, g = 0, r = 0;
                for (int j = 0; j < 4; j++)
                {
                    // Clamping the taps repeats edge pixels, so samples near the border never read
                    // outside the buffer.
                    int sy0 = Clamp(y0 - 1 + j, 0, maxY) * width * 4;
                    double rowB = 0, rowG = 0, rowR = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        int sx0 = Clamp(x0 - 1 + i, 0, maxX);
                        int idx = sy0 + sx0 * 4;
                        double wi = pw4[i];
                        rowB += bgra[idx + 0] * wi; rowG += bgra[idx + 1] * wi; rowR += bgra[idx + 2] * wi;
                    }
                    b += rowB * ph4[j]; g += rowG * ph4[j]; r += rowR * ph4[j];
                }
                // Catmull-Rom can overshoot below 0 or above 255 near sharp edges; ToByte clamps
                // and rounds. Alpha is always written as 255, so source transparency is dropped.
                dst[outOff + 0] = ToByte(b); dst[outOff + 1] = ToByte(g); dst[outOff + 2] = ToByte(r); dst[outOff + 3] = 255;
            }
        });
        return dst;
    }

    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    /// <summary>
    /// Adding 0.5 before the cast rounds to nearest, since the cast truncates.
    /// </summary>
    private static byte ToByte(double v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v + 0.5);
}
