using System;
using FlashView.Core.Raw;

namespace FlashView.Infrastructure.Raw;

/// <summary>
/// Ergebnis einer RAW-Entwicklung: RGB24-Pixel, Abmessungen, verwendete Auto-Parameter,
/// Anzahl rekonstruierter Pixel und Dauer des abschliessenden Schritts.
/// </summary>
public sealed record RawDevelopResult(
    byte[] PixelsRgb24,
    int Width,
    int Height,
    RawAutoParams Auto,
    long ReconstructedPx,
    TimeSpan TailDuration);
