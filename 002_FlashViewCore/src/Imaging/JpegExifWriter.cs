using System;
using FlashView.Core.Editing;

namespace FlashView.Core.Imaging;

/// <summary>
/// Setzt ein APP1/Exif-Segment in einen JPEG-Strom ein, ohne die
/// Entropie-kodierten Daten anzufassen. Das Segment folgt direkt auf SOI und
/// traegt einen externen TIFF-Block.
/// </summary>
public static class JpegExifWriter
{
    private const int MaxSegmentLength = 65_535;

    /// <summary>
    /// Liefert den JPEG mit eingesetztem Exif-Segment (SOI, dann das Segment,
    /// der Rest unveraendert). <c>null</c> + <paramref name="error"/>, wenn kein
    /// JPEG vorliegt, der EXIF-Block leer ist, der Strom bereits ein APP1/Exif
    /// traegt oder der TIFF-Block zu gross ist.
    /// </summary>
    public static byte[]? TryInsertExif(byte[] jpeg, byte[] exifTiff, out string? error)
    {
        error = null;
        // A JPEG stream must open with the SOI marker FF D8, which is also what gets copied to the
        // front of the output.
        if (jpeg.Length < 2 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            error = "kein JPEG (SOI fehlt)";
            return null;
        }

        if (exifTiff.Length == 0)
        {
            error = "leerer EXIF-Block";
            return null;
        }

        // A second Exif APP1 would leave readers with two competing metadata blocks, so insertion
        // is refused.
        if (JpegOrientationInjector.HasExifApp1(jpeg))
        {
            error = "der Strom traegt bereits ein APP1/Exif";
            return null;
        }

        ReadOnlySpan<byte> signature = JpegSegmentReader.ExifSignature;
        // The segment length field counts itself (2 bytes) plus the payload but not the FF E1
        // marker.
        int segmentLength = 2 + signature.Length + exifTiff.Length;
        // The length is stored in 16 bits, so 65535 is the largest value it can encode.
        if (segmentLength > MaxSegmentLength)
        {
            error = $"APP1 waere {segmentLength} Byte gross (Grenze {MaxSegmentLength})";
            return null;
        }

        // Output size is the input plus the 2-byte marker plus segmentLength, which already
        // includes the length field.
        var output = new byte[jpeg.Length + 2 + segmentLength];
        int w = 0;
        output[w++] = 0xFF;
        output[w++] = 0xD8;
        output[w++] = 0xFF;
        output[w++] = 0xE1;
        output[w++] = (byte)(segmentLength >> 8);
        output[w++] = (byte)(segmentLength & 0xFF);
        signature.CopyTo(output.AsSpan(w));
        w += signature.Length;
        exifTiff.CopyTo(output, w);
        w += exifTiff.Length;
        // Copies everything after the original SOI, so the entropy-coded data stays
        // byte-identical.
        Array.Copy(jpeg, 2, output, w, jpeg.Length - 2);
        return output;
    }
}
