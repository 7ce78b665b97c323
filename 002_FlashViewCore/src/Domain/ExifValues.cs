/*
 * Immutable record of optional EXIF fields, each null when absent.
 */
using System;

namespace FlashView.Core.Domain;

public sealed record ExifValues(
    string? Camera, string? Lens, double? FocalLengthMm, double? Aperture,
    double? ShutterSeconds, int? Iso, double? ExposureBiasEv, DateTime? DateTaken,
    int? PixelWidth, int? PixelHeight, string? Artist, string? Copyright)
{
    /// <summary>
    /// True once any listed field holds a value, so an all-null instance reports false.
    /// </summary>
    public bool HasAny =>
        Camera is not null || Lens is not null || FocalLengthMm is not null ||
        Aperture is not null || ShutterSeconds is not null || Iso is not null ||
        ExposureBiasEv is not null || DateTaken is not null ||
        PixelWidth is not null ||
        Artist is not null || Copyright is not null;
}
