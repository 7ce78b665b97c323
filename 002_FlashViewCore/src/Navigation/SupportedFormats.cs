using System;
using System.Collections.Frozen;
using System.Linq;

namespace FlashView.Core.Navigation;

/// <summary>
/// Supported image formats.
/// Tier 1: JPEG, PNG, HEIC, HEIF, TIFF
/// Tier 2 (camera RAW): CR3, CR2, NEF, NRW, ARW, SR2, DNG, ORF, PEF, RW2, RAF, 3FR, FFF, SRW
/// </summary>
public static class SupportedFormats
{
    /// <summary>
    /// Repeats the JPEG, HEIF and TIFF sets; an extension added to one of those must also go here
    /// or IsSupported rejects it.
    /// </summary>
    public static readonly FrozenSet<string> Tier1Extensions = new[]
    {
        ".jpg", ".jpeg", ".jpe", ".jfif",  // JPEG
        ".png",                              // PNG
        ".heic", ".heif", ".hif",            // HEIC/HEIF
        ".tif", ".tiff"                      // TIFF
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// HEIF/HEIC file extensions
    /// </summary>
    public static readonly FrozenSet<string> HeifExtensions = new[]
    {
        ".heic", ".heif", ".hif"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// TIFF file extensions
    /// </summary>
    public static readonly FrozenSet<string> TiffExtensions = new[]
    {
        ".tif", ".tiff"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    public static readonly FrozenSet<string> Tier2Extensions = new[]
    {
        ".cr3", ".cr2",   // Canon
        ".nef", ".nrw",   // Nikon
        ".arw", ".sr2",   // Sony
        ".dng",           // Adobe / others
        ".orf",           // Olympus
        ".pef",           // Pentax
        ".rw2",           // Panasonic
        ".raf",           // Fujifilm
        ".3fr",           // Hasselblad
        ".fff",           // Imacon
        ".srw"            // Samsung
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// JPEG file extensions
    /// </summary>
    public static readonly FrozenSet<string> JpegExtensions = new[]
    {
        ".jpg", ".jpeg", ".jpe", ".jfif"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    public static readonly FrozenSet<string> PsdExtensions = new[]
    {
        ".psd"
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Must stay below the three sets it joins: static fields initialize in text order, so moving
    /// it up would read them as null and fail the type initializer. Overlapping entries collapse
    /// into one.
    /// </summary>
    public static readonly FrozenSet<string> AllExtensions = Tier1Extensions
        .Concat(Tier2Extensions)
        .Concat(PsdExtensions)
        .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Expects the leading dot and ignores case, so ".JPG" matches but "jpg" does not.
    /// </summary>
    public static bool IsSupported(string extension) => AllExtensions.Contains(extension);
    public static bool IsPsd(string extension) => PsdExtensions.Contains(extension);
    public static bool IsJpeg(string extension) => JpegExtensions.Contains(extension);
    public static bool IsHeif(string extension) => HeifExtensions.Contains(extension);
    public static bool IsCr3(string extension) => string.Equals(extension, ".cr3", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// TIFF counts as raw-like even though it is also Tier 1; ".psd" does not.
    /// </summary>
    public static bool IsRawLike(string extension) => Tier2Extensions.Contains(extension) || TiffExtensions.Contains(extension);
}
