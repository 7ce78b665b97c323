using System;
using System.Collections.Generic;
using System.IO;

namespace FlashView.Core.Imaging;

/// <summary>
/// Walks the marker segments of a JPEG stream from the SOI up to the first SOS or EOI.
/// </summary>
public static class JpegSegmentReader
{
    public const byte App1 = 0xE1;

    /// <summary>"Exif\0\0"; the TIFF block follows it.</summary>
    public static ReadOnlySpan<byte> ExifSignature => "Exif\0\0"u8;

    /// <summary>"Exif" alone: some writers pad the signature with other bytes than two zeros; the TIFF
    /// block still starts 6 bytes into the payload.</summary>
    public static ReadOnlySpan<byte> ExifSignatureLax => "Exif"u8;

    public static ReadOnlySpan<byte> XmpSignature => "http://ns.adobe.com/xap/1.0/\0"u8;

    /// <summary>
    /// Yields every segment with a length field. Fill bytes (repeated 0xFF) and the standalone markers
    /// (TEM, RST0-7) are skipped; a stream that does not open with SOI yields nothing. The stream may be
    /// read between two steps: the walk seeks to the end of the segment it yielded.
    /// </summary>
    public static IEnumerable<JpegSegment> Read(Stream stream)
    {
        stream.Position = 0;
        if (stream.ReadByte() != 0xFF || stream.ReadByte() != 0xD8) yield break;
        while (true)
        {
            int b = stream.ReadByte();
            if (b != 0xFF) yield break;
            long markerStart;
            int marker;
            do
            {
                markerStart = stream.Position - 1;
                marker = stream.ReadByte();
            } while (marker == 0xFF);
            if (marker < 0 || marker == 0xD9 || marker == 0xDA) yield break;
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue;
            int hi = stream.ReadByte(), lo = stream.ReadByte();
            if (lo < 0) yield break;
            int length = (hi << 8) | lo;
            if (length < 2) yield break;
            var segment = new JpegSegment((byte)marker, markerStart, stream.Position, length - 2);
            if (segment.SegmentEnd > stream.Length) yield break;
            yield return segment;
            stream.Position = segment.SegmentEnd;
        }
    }

    /// <summary>True when the payload of <paramref name="segment"/> starts with <paramref name="signature"/>;
    /// the stream position is restored.</summary>
    public static bool HasSignature(Stream stream, ref readonly JpegSegment segment, ReadOnlySpan<byte> signature)
    {
        if (segment.DataLength < signature.Length) return false;
        long saved = stream.Position;
        try
        {
            Span<byte> head = stackalloc byte[signature.Length];
            stream.Position = segment.DataStart;
            stream.ReadExactly(head);
            return head.SequenceEqual(signature);
        }
        finally
        {
            stream.Position = saved;
        }
    }
}
