using System.Windows.Media.Imaging;
using FlashView.Core.Editing;

namespace FlashView.App.Effects;

/// <summary>Packs a <see cref="Lut3D"/> into a flat 2D texture for <see cref="Lut3DEffect"/>'s
/// <c>LutTexture</c> sampler. The N x N x N cube is laid out as an
/// <c>Nc x Nr</c> grid of N x N tiles (<c>Nc = ceil(sqrt(N))</c>); tile (tx, ty) holds blue slice
/// <c>bi = ty*Nc + tx</c>, with red along the tile's local x and green along local y — texel
/// (tx*N + r, ty*N + g). For N = 33: a 198 x 198 texture.</summary>
public static class LutTexturePacker {
    /// <summary>Tiles per row for an N x N x N cube: <c>ceil(sqrt(N))</c>. N = 33 -> 6.</summary>
    public static int GridColumns(int n) => (int)Math.Ceiling(Math.Sqrt(n));

    /// <summary>Builds the packed BGRA32 texture: an <c>Nc x Nr</c> grid of N x N tiles
    /// (<c>Nc = GridColumns(N)</c>, <c>Nr = ceil(N / Nc)</c>), tile <c>(tx, ty)</c> holding blue
    /// slice <c>bi = ty * Nc + tx</c>, red along the tile's x and green along its y. Unused grid
    /// cells (when N is not a multiple of Nc) stay zero.</summary>
    public static BitmapSource Pack(Lut3D lut) {
        int n = lut.Size;
        int nc = GridColumns(n);
        // Rows = ceil(n / nc); for N = 33, nc = 6 gives 6 rows, 36 cells for 33 slices.
        int nr = (n + nc - 1) / nc;
        int w = nc * n, h = nr * n;
        byte[] bytes = new byte[w * h * 4];
        var d = lut.Data;
        // Source data is read sequentially as RGB float triples with red fastest, then green, then
        // blue, matching the loop nesting.
        int src = 0;
        for (int bi = 0; bi < n; bi++) {
            int originX = (bi % nc) * n, originY = (bi / nc) * n;
            for (int g = 0; g < n; g++)
                for (int r = 0; r < n; r++) {
                    int dst = ((originY + g) * w + originX + r) * 4;
                    // BGRA32 byte order, so blue is written first from the triple's third
                    // component.
                    bytes[dst] = ToByte(d[src + 2]);
                    bytes[dst + 1] = ToByte(d[src + 1]);
                    bytes[dst + 2] = ToByte(d[src + 0]);
                    bytes[dst + 3] = 255;
                    src += 3;
                }
        }
        var bmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bytes, w * 4);
        // Freezing lets the bitmap be shared with the render thread and used as a shader sampler.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Rounds to nearest and clamps, so values outside 0..1 saturate; for example 0.5 gives 128.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp((int)(v * 255f + 0.5f), 0, 255);
}
