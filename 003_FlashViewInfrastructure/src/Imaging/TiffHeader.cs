using FlashView.Core.Imaging;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// TIFF/EP container header reader — the 8-byte header every TIFF, Canon CR2, Nikon NEF
/// and Sony ARW starts with at a given file offset.
/// </summary>
internal static class TiffHeader
{
    /// <summary>Reads a TIFF/TIFF-EP header at <paramref name="tiffStart"/>.
    /// Returns false if the magic bytes aren't "II" / "MM" — the bytes don't look
    /// like TIFF and any downstream parse would be undefined.</summary>
    public static bool TryRead(ReadOnlySpan<byte> d, int tiffStart,
                               out bool le, out int magic, out int ifd0)
    {
        le = false; magic = 0; ifd0 = 0;
        // 8L widens the sum to long, so a tiffStart near int.MaxValue can't overflow past the
        // bound check.
        if (tiffStart < 0 || tiffStart + 8L > d.Length) return false;
        le = d[tiffStart] == (byte)'I' && d[tiffStart + 1] == (byte)'I';
        // Mixed byte-order marks such as "IM" or "MI" are rejected.
        if (!le) { if (d[tiffStart] != (byte)'M' || d[tiffStart + 1] != (byte)'M') return false; }
        magic = EndianBytes.U16(d, tiffStart + 2, le);
        // ifd0 is returned as read and may be negative or beyond d, so callers must bound it
        // before use.
        ifd0  = EndianBytes.I32(d, tiffStart + 4, le);
        return true;
    }

    /// <summary>Standard TIFF magic plus the vendor variants some RAW formats
    /// use in place of it.</summary>
    public static bool IsTiffLikeMagic(int magic) => magic switch
    {
        42                       => true,    // standard TIFF / DNG / Canon CR2
        85                       => true,    // Panasonic .RW2
        20306                    => true,    // Olympus .ORF ("RO")
        21330                    => true,    // Olympus .ORF ("RS")
        _                        => false,
    };
}
