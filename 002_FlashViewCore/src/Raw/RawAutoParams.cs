namespace FlashView.Core.Raw;

/// <summary>
/// Result of the auto analysis of one RAW frame, shared by the preview LUT and the
/// full-resolution develop: <see cref="WhitePoint"/> is the linear level (0..1) at which a neutral
/// tone clips, i.e. the lowest per-channel clip ceiling; <see cref="ExposureEv"/> is the exposure
/// that brings the frame's mean tone towards middle grey, on top of mapping the white point to 1.
/// </summary>
public sealed record RawAutoParams(float WhitePoint, float ExposureEv);
