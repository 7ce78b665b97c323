using System;
using System.Globalization;

namespace FlashView.Core.Editing;

/// <summary>
/// Reads a 3D LUT in the <c>.cube</c> text format: <c>LUT_3D_SIZE N</c>, then N³ lines of
/// <c>R G B</c> with red changing fastest, the layout of <see cref="Lut3D"/>. Comments (<c>#</c>)
/// and other keywords (TITLE, DOMAIN_MIN/MAX) are skipped.
/// </summary>
public static class CubeLutParser
{
    /// <summary>The LUT the text describes. Throws <see cref="FormatException"/> for a 1D LUT, a
    /// missing size, a line that is not three numbers, or a point count other than N³.</summary>
    public static Lut3D Parse(string text)
    {
        int size = 0, n = 0;
        float[]? data = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (char.IsLetter(line[0]))
            {
                if (parts[0] == "LUT_1D_SIZE") throw new FormatException("1D-LUTs werden nicht unterstuetzt.");
                if (parts[0] == "LUT_3D_SIZE" && parts.Length == 2 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out size))
                    data = new float[size * size * size * 3];
                continue;
            }
            if (data is null || parts.Length != 3 || n + 3 > data.Length)
                throw new FormatException($"Unerwartete Zeile in der .cube-Datei: '{line}'.");
            foreach (var p in parts)
                data[n++] = float.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        if (data is null || n != data.Length)
            throw new FormatException($"Die .cube-Datei hat {n / 3} statt {size * size * size} Stuetzstellen.");
        return new Lut3D(size, data);
    }
}
