using System;

namespace FlashView.Core.Editing;

/// <summary>The built-in looks, baked as 3D LUTs.</summary>
public static class LutBaker
{
    /// <summary>Warm look: the composer's warmth with a touch of contrast and saturation.</summary>
    public static Lut3D BakeWarm(int size) => LookComposer.Compose(null, 0f, new LookGrade(0f, 0.1f, 0.1f, 0.6f, 0f, 0f), size);

    /// <summary>Black and white with the neutral filter (luma weights).</summary>
    public static Lut3D BakeBlackWhite(int size)
    {
        var (r, g, b) = BlackWhiteWeights(0f);
        return BakeBlackWhite(size, r, g, b);
    }

    /// <summary>Black and white: every point maps to the grey <c>r·R + g·G + b·B</c>, clamped to 0..1.</summary>
    public static Lut3D BakeBlackWhite(int size, float r, float g, float b)
    {
        var data = new float[size * size * size * 3];
        int i = 0;
        for (int bi = 0; bi < size; bi++)
            for (int gi = 0; gi < size; gi++)
                for (int ri = 0; ri < size; ri++)
                {
                    float grey = Math.Clamp((r * ri + g * gi + b * bi) / (size - 1), 0f, 1f);
                    data[i++] = grey; data[i++] = grey; data[i++] = grey;
                }
        return new Lut3D(size, data);
    }

    /// <summary>
    /// Channel weights of the black-and-white filter slider (-1..1): 0 is neutral luma, toward +1 a
    /// red filter (darker blues, lighter skin), toward -1 a blue filter. The weights sum to 1.
    /// </summary>
    public static (float R, float G, float B) BlackWhiteWeights(float filter)
    {
        float t = Math.Clamp(filter, -1f, 1f);
        (float R, float G, float B) to = t >= 0 ? (0.8f, 0.2f, 0f) : (0.05f, 0.25f, 0.7f);
        t = Math.Abs(t);
        return (0.299f + (to.R - 0.299f) * t, 0.587f + (to.G - 0.587f) * t, 0.114f + (to.B - 0.114f) * t);
    }
}
