/*
 * Declares the PSD header's color-mode and image-data compression codes as ushort enums, plus the
 * reasons a composite image cannot be decoded.
 */
using System.Buffers.Binary;

namespace FlashView.Infrastructure.Psd;

/// <summary>PSD-Farbmodus (PSD-Spec).</summary>
public enum PsdColorMode : ushort
{
    Bitmap = 0,
    Grayscale = 1,
    Indexed = 2,
    Rgb = 3,
    Cmyk = 4,
    /// <summary>
    /// Codes 5 and 6 have no member, so casting those header values yields an unnamed enum value.
    /// </summary>
    Multichannel = 7,
    Duotone = 8,
    Lab = 9,
}

/// <summary>Image-Data-Section-Kompression (PSD-Spec).</summary>
public enum PsdCompression : ushort
{
    Raw = 0,
    Rle = 1,
    Zip = 2,
    ZipPredicted = 3,
}

/// <summary>Grund, warum das Composite nicht dekodiert werden kann.</summary>
public enum PsdUnsupportedReason
{
    LargeDocument,
    ColorMode,
    Depth,
    Compression,
    ChannelCount,
    EmptyComposite,
    Malformed,
}
