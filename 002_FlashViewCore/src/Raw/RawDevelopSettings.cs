namespace FlashView.Core.Raw;

/// <summary>The RAW develop sliders of an edit.</summary>
public sealed record RawDevelopSettings(float Exposure, float WarmthMired, float Tint, float Highlights, float Shadows, float Contrast, float Saturation, float Sharpen, bool Recover);
