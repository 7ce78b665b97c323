namespace FlashView.Infrastructure.Psd;

/// <summary>
/// One block from the Image Resources section, keyed by its resource ID.
/// </summary>
public sealed record PsdResource(ushort Id, byte[] Data)
{
    /// <summary>The old thumbnail resource ID.</summary>
    public const ushort ThumbnailOld = 1033;

    /// <summary>The thumbnail resource ID.</summary>
    public const ushort Thumbnail = 1036;

    /// <summary>The embedded ICC profile.</summary>
    public const ushort IccProfile = 1039;

    /// <summary>Resolution info (DPI).</summary>
    public const ushort ResolutionInfo = 1005;

    /// <summary>EXIF data — an embedded TIFF block.</summary>
    public const ushort Exif = 1058;

    /// <summary>XMP metadata.</summary>
    public const ushort Xmp = 1060;

    /// <summary>Version info.</summary>
    public const ushort VersionInfo = 1057;
}
