namespace FlashView.Infrastructure.Raw;

/// <summary>
/// Mu-law shaping of linear values for the 8-bit RAW proxy: y = ln(1 + mu x) / ln(1 + mu), close
/// to logarithmic over about ten stops, so shadows keep their steps after the develop brightens them.
/// </summary>
internal static class MuLawShaper
{
    private const float Mu = 1023f;
    private static readonly float LnMu1 = MathF.Log(1f + Mu);

    /// <summary>Linear 0..1 (clamped) to the encoded value 0..1.</summary>
    public static float Encode(float linear) => MathF.Log(1f + Mu * Math.Clamp(linear, 0f, 1f)) / LnMu1;

    /// <summary>The inverse of <see cref="Encode"/>.</summary>
    public static float Decode(float encoded) => (MathF.Exp(encoded * LnMu1) - 1f) / Mu;
}
