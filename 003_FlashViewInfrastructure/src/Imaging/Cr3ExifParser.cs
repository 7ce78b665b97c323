/*
 * Pulls EXIF tags out of a CR3 file by reading at most the first 256 KB into memory and scanning
 * that buffer for the ASCII markers "CMT1" and "CMT2". The bytes right after each marker are
 * parsed as a TIFF header, and then the first IFD it points to is walked. Each IFD becomes a
 * dictionary that maps a tag number to a scalar value. Parse returns null only when neither marker
 * yields an IFD. If just one is missing, its slot is filled with an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Lightweight CR3 / ISOBMFF EXIF parser.
/// Scans the file for Canon CMT1 (IFD0) and CMT2 (Exif IFD) markers,
/// reads only the first 256 KB, and walks the embedded TIFF IFD structure.
/// Returns null if EXIF cannot be found.
/// </summary>
public static class Cr3ExifParser
{
    public static RawExifData? Parse(string cr3Path)
    {
        byte[] data;
        using (var fs = new FileStream(cr3Path, FileMode.Open,
                                       FileAccess.Read, FileShare.Read,
                                       bufferSize: 32 * 1024,
                                       FileOptions.SequentialScan))
        {
            // Caps the read at 262,144 bytes, and a shorter file is read whole. The loop is needed
            // because FileStream.Read may return fewer bytes than requested.
            int count = (int)Math.Min(fs.Length, 256 * 1024L);
            data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = fs.Read(data, read, count - read);
                // A zero return means end of stream, so any unfilled tail of the buffer stays
                // zero.
                if (n == 0) break;
                read += n;
            }
        }

        // Only the first occurrence of each marker is used. The TIFF header is taken to start
        // immediately after the four marker bytes.
        var ifd0 = FindAndParseIfd(data, "CMT1");
        var exif = FindAndParseIfd(data, "CMT2");
        if (ifd0 is null && exif is null) return null;

        return new RawExifData
        {
            Ifd0    = ifd0 ?? new Dictionary<ushort, object?>(),
            ExifIfd = exif ?? new Dictionary<ushort, object?>()
        };
    }

    private static Dictionary<ushort, object?>? FindAndParseIfd(byte[] data, string marker)
    {
        byte[] pattern = Encoding.ASCII.GetBytes(marker);
        int idx = IndexOf(data, pattern, 0);
        if (idx < 0) return null;
        int tiffStart = idx + pattern.Length;
        return ParseTiffIfd(data, tiffStart);
    }

    /// <summary>Parse a TIFF header and return tags from the first IFD.</summary>
    public static Dictionary<ushort, object?>? ParseTiffIfd(byte[] data, int tiffStart)
    {
        // Eight bytes are required: two for byte order, two for the magic value and four for the
        // IFD offset.
        if (tiffStart + 8 > data.Length) return null;
        bool le;
        // "II" selects little-endian and "MM" selects big-endian. Any other pair rejects the
        // header.
        if      (data[tiffStart] == 0x49 && data[tiffStart+1] == 0x49) le = true;
        else if (data[tiffStart] == 0x4D && data[tiffStart+1] == 0x4D) le = false;
        else return null;

        int magic = ReadUShort(data, tiffStart + 2, le);
        if (magic != 0x2A && magic != 0x55 && magic != 0x4F52 && magic != 0x5352)
            return null;

        // The IFD offset is relative to the TIFF start. For example, an offset of 8 places the IFD
        // eight bytes after the byte-order mark.
        int ifdOffset = ReadInt(data, tiffStart + 4, le);
        return ParseIfdAt(data, tiffStart, tiffStart + ifdOffset, le);
    }

    /// <summary>Walk one IFD at an absolute buffer position.</summary>
    public static Dictionary<ushort, object?>? ParseIfdAt(byte[] data, int tiffStart, int ifdPos, bool le)
    {
        if (ifdPos + 2 > data.Length) return null;
        int count = ReadUShort(data, ifdPos, le);
        // Each entry is 12 bytes: tag, type, count, then an inline value or an offset. For
        // example, 10 entries need 2 + 120 = 122 bytes from ifdPos.
        if (ifdPos + 2 + count * 12 > data.Length) return null;

        var result = new Dictionary<ushort, object?>();
        for (int i = 0; i < count; i++)
        {
            int entry = ifdPos + 2 + i * 12;
            ushort tag   = (ushort)ReadUShort(data, entry,     le);
            ushort type  = (ushort)ReadUShort(data, entry + 2, le);
            int    cnt   =          ReadInt(data,   entry + 4, le);

            int typeSize = TiffTypeSize(type);
            // Entries whose type is unsupported (size 0) or whose count is non-positive are
            // dropped silently.
            if (typeSize == 0 || cnt <= 0) continue;
            long valueBytes = (long)typeSize * cnt;

            int valuePos;
            // Values of up to four bytes sit in the entry itself. For example, two SHORTs (4
            // bytes) are inline, while one RATIONAL (8 bytes) is reached through an offset.
            if (valueBytes <= 4)
                valuePos = entry + 8;                   // value stored inline
            else
            {
                int off = ReadInt(data, entry + 8, le); // offset relative to tiffStart
                valuePos = tiffStart + off;
                if (valuePos < 0 || valuePos + valueBytes > data.Length)
                    continue;
            }

            var value = ReadTiffValue(data, valuePos, type, cnt, le);
            // Null results are not stored. A repeated tag keeps the later entry's value.
            if (value is not null) result[tag] = value;
        }
        return result;
    }

    /// <summary>
    /// Yields one scalar per entry. SHORT, LONG and SLONG are accepted only when the count is 1,
    /// and rationals read only their first pair. Type 7 has a size but no case, so it yields null.
    /// </summary>
    private static object? ReadTiffValue(byte[] data, int offset, ushort type, int count, bool le)
    {
        switch (type)
        {
            case 2: // ASCII
            {
                var bytes = new byte[count];
                Array.Copy(data, offset, bytes, 0, count);
                // Trailing NULs and surrounding whitespace are stripped, and an empty result
                // becomes null.
                string s = Encoding.UTF8.GetString(bytes).TrimEnd('\0').Trim();
                return string.IsNullOrEmpty(s) ? null : s;
            }
            case 1: // BYTE
                return (uint)data[offset];

            case 3: // SHORT
                if (count != 1) return null;
                return (uint)ReadUShort(data, offset, le);

            case 4: // LONG
                if (count != 1) return null;
                return (uint)ReadInt(data, offset, le);

            case 5: // RATIONAL (unsigned)
            {
                uint num = (uint)ReadInt(data, offset,     le);
                uint den = (uint)ReadInt(data, offset + 4, le);
                // A zero denominator gives null. For example, 1/250 gives 0.004.
                return den != 0 ? (double)num / den : null;
            }
            case 9: // SLONG
                if (count != 1) return null;
                return ReadInt(data, offset, le);

            case 10: // SRATIONAL (signed)
            {
                int num = ReadInt(data, offset,     le);
                int den = ReadInt(data, offset + 4, le);
                return den != 0 ? (double)num / den : null;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns the per-element byte size. Zero marks a type that ParseIfdAt skips.
    /// </summary>
    private static int TiffTypeSize(ushort type) => type switch
    {
        1  => 1,  // BYTE
        2  => 1,  // ASCII
        3  => 2,  // SHORT
        4  => 4,  // LONG
        5  => 8,  // RATIONAL
        7  => 1,  // UNDEFINED
        9  => 4,  // SLONG
        10 => 8,  // SRATIONAL
        _  => 0
    };

    /// <summary>
    /// For example, bytes 2A 00 read as 42 in little-endian and as 0x2A00 in big-endian.
    /// </summary>
    internal static int ReadUShort(byte[] d, int p, bool le) =>
        le ? d[p] | (d[p+1] << 8)
           : (d[p] << 8) | d[p+1];

    /// <summary>
    /// A top byte of 0x80 or above yields a negative int. The uint casts in ReadTiffValue
    /// reinterpret it as unsigned.
    /// </summary>
    internal static int ReadInt(byte[] d, int p, bool le) =>
        le ? d[p] | (d[p+1] << 8) | (d[p+2] << 16) | (d[p+3] << 24)
           : (d[p] << 24) | (d[p+1] << 16) | (d[p+2] << 8) | d[p+3];

    /// <summary>
    /// A plain byte-by-byte scan that returns the first match index at or after startPos, or -1 if
    /// there is none.
    /// </summary>
    private static int IndexOf(byte[] data, byte[] pattern, int startPos)
    {
        int limit = data.Length - pattern.Length;
        for (int i = startPos; i <= limit; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
                if (data[i + j] != pattern[j]) { match = false; break; }
            if (match) return i;
        }
        return -1;
    }
}
