using FlashView.Core.Editing;
using FlashView.Core.Raw;

namespace FlashView.Infrastructure.Raw;

/// <summary>
/// Bakes the RAW develop into a 3D LUT whose input is the mu-law encoded linear sRGB proxy of the
/// edit session and whose output is display sRGB, through the same <see cref="RawToneMath.Curve"/>
/// as the full-resolution develop.
/// </summary>
public static class RawPreviewLut
{
    public static Lut3D Bake(RawAutoParams auto, RawDevelopSettings settings, int size) =>
        Bake(auto, settings, null, 0f, size);

    /// <summary>As above, with <paramref name="look"/> laid over the develop at
    /// <paramref name="strength"/>, as the look-only LUT of the edit view would lay it.</summary>
    public static Lut3D Bake(RawAutoParams auto, RawDevelopSettings settings, Lut3D? look, float strength, int size)
    {
        var curve = new RawToneMath.Curve(auto, settings);
        var lookLut = look is null ? null : LookComposer.Compose(look, strength, LookGrade.Neutral, size);
        var linear = new float[size];
        for (int i = 0; i < size; i++)
            linear[i] = MuLawShaper.Decode(i / (size - 1f));

        var data = new float[size * size * size * 3];
        int o = 0;
        // r fastest, as Lut3D lays out its grid.
        for (int b = 0; b < size; b++)
            for (int g = 0; g < size; g++)
                for (int r = 0; r < size; r++)
                {
                    var (x, y, z) = curve.Apply(linear[r], linear[g], linear[b]);
                    if (lookLut is not null)
                        (x, y, z) = lookLut.Sample(x, y, z);
                    data[o++] = x;
                    data[o++] = y;
                    data[o++] = z;
                }
        return new Lut3D(size, data);
    }
}
