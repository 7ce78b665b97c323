namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Rohdaten der EXIF-Dekoder: TIFF-Tag-Nummer und Wert,
/// getrennt nach IFD, damit Tag 274 (Orientation, IFD0) und Tag 36867
/// (DateTimeOriginal, ExifIFD) in getrennten Tabellen liegen.
/// </summary>
public sealed class RawExifData
{
    /// <summary>Image File Directory 0 — Kamera, Orientation, DateTime, XResolution.</summary>
    public Dictionary<ushort, object> Ifd0 { get; init; } = new();
    /// <summary>ExifIFD — ISOSpeedRatings, DateTimeOriginal, ExposureTime, FNumber, FocalLength.</summary>
    public Dictionary<ushort, object> ExifIfd { get; init; } = new();
}
