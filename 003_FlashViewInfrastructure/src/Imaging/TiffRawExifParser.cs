using System;
using System.Collections.Generic;
using System.IO;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Minimaler TIFF-IFD-Parser für RAW-Metadaten (NEF/CR2/DNG/ARW).
/// </summary>
public static class TiffRawExifParser
{
    private const ushort TagExifIfdPointer = 0x8769;

    /// <summary>Liest IFD0 und ExifIFD aus der RAW-Datei. Null, wenn IFD0 nicht lesbar ist.</summary>
    public static RawExifData? Parse(string path)
    {
        byte[] bytes;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 32768, FileOptions.SequentialScan))
        {
            // TIFF-IFD0 + ExifIFD liegen im Datei-Header; gelesen werden höchstens die ersten 512 KB.
            int read = (int)Math.Min(fs.Length, 512 * 1024);
            bytes = new byte[read];
            int got = 0;
            while (got < read)
            {
                int n = fs.Read(bytes, got, read - got);
                // A premature end leaves the tail of the buffer zero-filled.
                if (n == 0) break;
                got += n;
            }
        }
        return Parse(bytes);
    }

    /// <summary>IFD0 and ExifIFD from a TIFF block in memory, such as the EXIF of a JPEG APP1.</summary>
    public static RawExifData? Parse(byte[] bytes)
    {
        var ifd0 = Cr3ExifParser.ParseTiffIfd(bytes, 0);
        if (ifd0 == null) return null;

        Dictionary<ushort, object>? exifIfd = null;
        if (ifd0.TryGetValue(TagExifIfdPointer, out var ptrObj) && TryGetUInt(ptrObj, out uint exifOff))
        {
            // "II" marks little-endian TIFF; any other byte order mark is parsed as big-endian.
            bool le = bytes[0] == 0x49 && bytes[1] == 0x49;
            exifIfd = Cr3ExifParser.ParseIfdAt(bytes, 0, (int)exifOff, le);
        }

        return new RawExifData { Ifd0 = ifd0, ExifIfd = exifIfd ?? new Dictionary<ushort, object>() };
    }

    private static bool TryGetUInt(object v, out uint result)
    {
        switch (v)
        {
            case uint u: result = u; return true;
            // The pointer may be stored as int; negative values are rejected so the cast to uint
            // cannot wrap.
            case int i when i >= 0: result = (uint)i; return true;
            default: result = 0; return false;
        }
    }
}
