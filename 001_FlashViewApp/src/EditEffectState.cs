using FlashView.Core.Editing;

namespace FlashView.App;

/// <summary>
/// The edit view's GPU look as last applied: <paramref name="Reported"/> is the LUT the view model
/// asked for (null = none), <paramref name="Packed"/> the LUT whose texture is on the GPU (the
/// identity when only a vignette runs), and <paramref name="Attached"/> whether the effect is on the
/// viewer now (the before view takes it off).
/// </summary>
internal sealed record EditEffectState(Lut3D? Reported, Lut3D? Packed, double Vignette, bool Attached)
{
    /// <summary>A look or a vignette is on screen.</summary>
    public bool IsLive => this.Attached && (this.Reported is not null || Math.Abs(this.Vignette) >= 0.001);
}
