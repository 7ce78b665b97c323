namespace FlashView.Core.Editing;

using System;

/// <summary>
/// Ein 3D-LUT als RAM-Gitter: <c>size</c>³ Punkte, je drei floats (R,G,B), r-schnell
/// (Index <c>((b · size + g) · size + r) · 3</c>). Die Auswertung interpoliert trilinear.
/// </summary>
public sealed class Lut3D
{
    /// <summary>Gitter-Kantenlaenge je Achse.</summary>
    public int Size { get; }

    /// <summary>RAM-Layout: <c>size · size · size · 3</c> floats, r-schnell.</summary>
    public float[] Data { get; }

    public Lut3D(int size, float[] data)
    {
        // At least 2 points per axis are needed because Sample divides by Size-1 and interpolates
        // between neighbours.
        if (size < 2)
            throw new ArgumentOutOfRangeException(nameof(size), "LUT-Gitter braucht mindestens 2 Stützstellen pro Achse.");
        // The product is done as a long so that a large size cannot overflow before the
        // comparison.
        var expected = (long)size * size * size * 3;
        if (data.Length != expected)
            throw new ArgumentException(
                $"LUT-Daten passen nicht zum Gitter: erwartet {expected} floats, bekommen {data.Length}.", nameof(data));
        Size = size;
        Data = data;
    }

    /// <summary>Identitaets-LUT mit Kantenlaenge <paramref name="size"/>.</summary>
    public static Lut3D Identity(int size)
    {
        // Unlike the constructor, this multiplies in int and lets the constructor reject a size
        // below 2.
        var data = new float[size * size * size * 3];
        int i = 0;
        for (int b = 0; b < size; b++)
            for (int g = 0; g < size; g++)
                for (int r = 0; r < size; r++)
                {
                    data[i++] = r / (float)(size - 1);
                    data[i++] = g / (float)(size - 1);
                    data[i++] = b / (float)(size - 1);
                }
        return new Lut3D(size, data);
    }

    /// <summary>Genau ein Gitterpunkt (r/g/b = 0…size-1), ohne Interpolation.</summary>
    public (float R, float G, float B) At(int r, int g, int b)
    {
        // Indices are not checked beyond the array bounds, so an r out of range lands on another
        // grid point.
        int o = ((b * Size + g) * Size + r) * 3;
        return (Data[o], Data[o + 1], Data[o + 2]);
    }

    /// <summary>Trilineare Auswertung fuer r/g/b in 0…1 (Eingaben werden geklemmt):
    /// die 8 umschliessenden Gitterpunkte werden je Kanal gemischt.</summary>
    public (float R, float G, float B) Sample(float r, float g, float b)
    {
        r = System.Math.Clamp(r, 0f, 1f);
        g = System.Math.Clamp(g, 0f, 1f);
        b = System.Math.Clamp(b, 0f, 1f);
        int maxI = Size - 1;
        float fx = r * maxI, fy = g * maxI, fz = b * maxI;
        // At input 1, x0 equals maxI and x1 is clamped to it, so tx is 0 and the index stays in
        // range.
        int x0 = (int)fx, x1 = System.Math.Min(x0 + 1, maxI);
        int y0 = (int)fy, y1 = System.Math.Min(y0 + 1, maxI);
        int z0 = (int)fz, z1 = System.Math.Min(z0 + 1, maxI);
        float tx = fx - x0, ty = fy - y0, tz = fz - z0;
        var y0z0 = LerpAt(x0, x1, y0, z0, tx);
        var y1z0 = LerpAt(x0, x1, y1, z0, tx);
        var y0z1 = LerpAt(x0, x1, y0, z1, tx);
        var y1z1 = LerpAt(x0, x1, y1, z1, tx);
        // The interpolation order is r first, then g, then b, which gives the same result as any
        // other order.
        var tzBottom = Lerp(y0z0, y1z0, ty);
        var tzTop = Lerp(y0z1, y1z1, ty);
        return Lerp(tzBottom, tzTop, tz);
    }

    /// <summary>Interpolation entlang r zwischen zwei Gitterpunkten.</summary>
    private (float R, float G, float B) LerpAt(int x0, int x1, int y, int z, float fx)
    {
        int a = ((z * Size + y) * Size + x0) * 3;
        int c = ((z * Size + y) * Size + x1) * 3;
        return (Data[a] + (Data[c] - Data[a]) * fx,
                Data[a + 1] + (Data[c + 1] - Data[a + 1]) * fx,
                Data[a + 2] + (Data[c + 2] - Data[a + 2]) * fx);
    }

    private static (float R, float G, float B) Lerp((float R, float G, float B) a, (float R, float G, float B) b, float f)
        => (a.R + (b.R - a.R) * f, a.G + (b.G - a.G) * f, a.B + (b.B - a.B) * f);
}
