using System.Text.Json.Serialization;

namespace FlashView.Core.Raw;

/// <summary>
/// Slider values of a RAW development. <see cref="Exposure"/> is in EV on top of the auto
/// exposure; <see cref="WarmthMired"/> shifts the white balance along the Planckian locus, 1 being
/// 100 mired warmer; <see cref="Tint"/> moves it towards magenta (positive) or green; Highlights,
/// Shadows, Contrast and Saturation run from -1 to 1 like the look sliders. <see cref="Sharpen"/>
/// is the unsharp-mask amount of the full-resolution develop; <see cref="Recover"/> rebuilds
/// clipped channels from neighbouring colour instead of clipping them to neutral.
/// </summary>
public sealed record RawDevelopSettings(
    float Exposure, float WarmthMired, float Tint, float Highlights, float Shadows,
    float Contrast, float Saturation, float Sharpen, bool Recover)
{
    /// <summary>The warmth under the name the grade snapshots use; not stored twice in recipes.</summary>
    [JsonIgnore]
    public float Warmth => WarmthMired;
}
