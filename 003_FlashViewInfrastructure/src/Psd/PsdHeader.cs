namespace FlashView.Infrastructure.Psd;

/// <summary>
/// The parsed file header of a <c>.psd</c> or <c>.psb</c> document.
/// </summary>
public sealed record PsdHeader(
    ushort Version,
    ushort Channels,
    int Height,
    int Width,
    ushort Depth,
    PsdColorMode ColorMode)
{
    /// <summary>A PSB (large document) file, header version 2.</summary>
    public bool IsPsb => Version == 2;

    /// <summary>Channels carrying image colour — 1 for grayscale, 3 otherwise.</summary>
    public int ColorChannels => ColorMode == PsdColorMode.Grayscale ? 1 : 3;

    /// <summary>
    /// With Depth checked as 8 or 16 by UnsupportedReason, this is 1 or 2.
    /// </summary>
    public int BytesPerSample => Depth / 8;

    /// <summary>
    /// Why this document is one the decoder can't handle, or null when it can.
    /// </summary>
    public PsdUnsupportedReason? UnsupportedReason()
    {
        // The checks run in a fixed order, so a document with several problems reports only the
        // first.
        if (IsPsb) return PsdUnsupportedReason.LargeDocument;
        if (ColorMode is not (PsdColorMode.Grayscale or PsdColorMode.Rgb))
            return PsdUnsupportedReason.ColorMode;
        if (Depth is not (8 or 16)) return PsdUnsupportedReason.Depth;
        // A document can carry more channels than its colour mode needs, but never fewer.
        if (Channels < ColorChannels) return PsdUnsupportedReason.ChannelCount;
        if (Width <= 0 || Height <= 0) return PsdUnsupportedReason.Malformed;
        return null;
    }
}
