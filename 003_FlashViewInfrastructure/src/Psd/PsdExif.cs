using System.Buffers.Binary;
using System.Text;
using FlashView.Core.Imaging;
using FlashView.Infrastructure.Imaging;

namespace FlashView.Infrastructure.Psd;

/// <summary>
/// Reads, rewrites and builds TIFF-header EXIF blocks: the kind a <c>.psd</c>
/// stores in image resource 1058 and a <c>.jpg</c> wraps in its APP1 segment.
/// </summary>
public static class PsdExif
{
    // TIFF tags, shared by the chunk-1058 block and the rebuilt APP1 alike.
    private const ushort TagImageWidth       = 0x0100;
    private const ushort TagImageLength      = 0x0101;
    private const ushort TagMake             = 0x010F;
    private const ushort TagModel            = 0x0110;
    public  const ushort MakeTag             = 0x010F;
    public  const ushort ModelTag            = 0x0110;
    private const ushort TagOrientation      = 0x0112;
    private const ushort TagDateTime         = 0x0132;
    private const ushort TagExifIfd          = 0x8769;
    private const ushort TagDateTimeOriginal = 0x9003;
    private const ushort TagSubSecTimeOriginal = 0x9291;
    private const ushort TagPixelXDimension  = 0xA002;
    private const ushort TagPixelYDimension  = 0xA003;

    private const ushort TypeShort = 3;
    private const ushort TypeLong  = 4;
    private const ushort TypeAscii = 2;

    /// <summary>
    /// The EXIF block from the APP1 segment of the JPEG at
    /// <paramref name="path"/>, without its signature. Null when the JPEG
    /// carries no EXIF or the file can't be read.
    /// </summary>
    public static byte[] ExtractFromJpeg(string path)
    {
        try { return ExtractFromJpegBytes(File.ReadAllBytes(path)); }
        catch { return null; }
    }

    /// <summary>
    /// <see cref="ExtractFromJpeg"/> over bytes already in hand.
    /// </summary>
    internal static byte[] ExtractFromJpegBytes(byte[] data)
    {
        var stream = new MemoryStream(data, false);
        foreach (var raw in JpegSegmentReader.Read(stream))
        {
            var seg = raw;
            if (seg.Marker != JpegSegmentReader.App1 ||
                !JpegSegmentReader.HasSignature(stream, ref seg, JpegSegmentReader.ExifSignature))
            {
                continue;
            }
            // The six signature bytes are skipped, so the returned block starts at the TIFF
            // byte-order mark.
            int s = (int)seg.DataStart + JpegSegmentReader.ExifSignature.Length;
            int e = (int)seg.SegmentEnd;
            // A segment that holds only the signature yields null rather than an empty array.
            return e > s ? data[s..e] : null;
        }
        return null;
    }

    /// <summary>
    /// Assembles a TIFF-header EXIF block — the layout <see cref="ExifReader"/>
    /// consumes, and the layout a <c>.jpg</c> wraps in its APP1 segment — from
    /// the fields given. Null when none is given.
    /// </summary>
    public static byte[] Build(DateTime? dateTaken, string make, string model)
    {
        if (dateTaken == null && string.IsNullOrWhiteSpace(make) && string.IsNullOrWhiteSpace(model))
            return null;

        var strings = new List<(ushort tag, byte[] bytes, bool inExif)>();
        void Str(ushort tag, string value, bool inExif = false)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // 'inExif' marks entries that go in the Exif sub-IFD rather than IFD0.
            strings.Add((tag, Encoding.ASCII.GetBytes(value.Trim() + "\0"), inExif));
        }

        Str(MakeTag, make);
        Str(ModelTag, model);
        // The same stamp feeds both DateTime in IFD0 and DateTimeOriginal in the sub-IFD; a null
        // date adds neither.
        var stamp = dateTaken?.ToString("yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        Str(TagDateTime, stamp);
        Str(TagDateTimeOriginal, stamp, inExif: true);

        // The fraction of a second goes in its own tag rather than the seconds
        // string; without it the capture time truncates to whole seconds.
        int cs = dateTaken is DateTime t ? t.Millisecond / 10 : 0;
        if (cs > 0) Str(TagSubSecTimeOriginal, cs.ToString("D2"), inExif: true);

        // ByteOrder 'II', magic 42, IFD0 offset 8. The Exif sub-IFD follows
        // IFD0 and the long string values follow both, so every offset is
        // known before writing. IFD0 entries are written in tag-id order; the
        // Exif IFD pointer (0x8769) sorts after all of them.
        var ifd0Strings = strings.Where(s => !s.inExif).OrderBy(s => s.tag).ToList();
        var exifStrings = strings.Where(s => s.inExif).ToList();

        // One extra entry for the fixed Orientation and one for the Exif IFD pointer when the
        // sub-IFD has entries.
        int ifd0Entries = ifd0Strings.Count + 1 /* Orientation */ + (exifStrings.Count > 0 ? 1 : 0);

        // Each IFD is a two-byte count, twelve bytes per entry, and a four-byte next-IFD offset;
        // for example, Make, Model and DateTime plus Orientation and the pointer give 2 + 5 × 12 +
        // 4 = 66 bytes.
        int ifd0Bytes = 2 + ifd0Entries * 12 + 4;
        int exifBytes = exifStrings.Count > 0 ? 2 + exifStrings.Count * 12 + 4 : 0;

        int ifd0Off = 8;
        int exifOff = ifd0Off + ifd0Bytes;
        int valuesStart = exifOff + exifBytes;

        // Inline strings are counted here as well, so the buffer can end with unused zero bytes
        // past the last long value.
        int total = valuesStart + strings.Sum(s => s.bytes.Length);
        var buf = new byte[total];
        var span = buf.AsSpan();

        buf[0] = (byte)'I'; buf[1] = (byte)'I';
        BinaryPrimitives.WriteUInt16LittleEndian(span[2..], 42);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], (uint)ifd0Off);

        // Strings longer than four bytes land after the tables.
        int cursor = valuesStart;
        int pos = ifd0Off;

        BinaryPrimitives.WriteUInt16LittleEndian(span[pos..], (ushort)ifd0Entries);
        pos += 2;

        void WriteEntry(ushort tag, ushort type, uint count, uint value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(pos),     tag);
            BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(pos + 2), type);
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(pos + 4), count);
            BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(pos + 8), value);
            pos += 12;
        }

        void WriteAll(List<(ushort tag, byte[] bytes, bool inExif)> list)
        {
            foreach (var s in list)
            {
                if (s.bytes.Length <= 4)
                {
                    // The ASCII value sits in the entry's own cell.
                    uint inline = 0;
                    // Bytes are packed low byte first, matching the 'II' order, so the first
                    // character sits at the lowest address of the cell.
                    for (int i = 0; i < s.bytes.Length; i++)
                        inline |= (uint)s.bytes[i] << (8 * i);
                    WriteEntry(s.tag, TypeAscii, (uint)s.bytes.Length, inline);
                }
                else
                {
                    s.bytes.CopyTo(buf, cursor);
                    WriteEntry(s.tag, TypeAscii, (uint)s.bytes.Length, (uint)cursor);
                    cursor += s.bytes.Length;
                }
            }
        }

        // Splitting at 0x0112 keeps IFD0 in ascending tag order with Orientation written between
        // Make/Model and DateTime.
        WriteAll(ifd0Strings.Where(s => s.tag < TagOrientation).ToList());
        WriteEntry(TagOrientation, TypeShort, 1, 1); // Orientation 1: upright.
        WriteAll(ifd0Strings.Where(s => s.tag > TagOrientation).ToList());
        // The Exif IFD pointer comes last, and only when the sub-IFD has entries.
        if (exifStrings.Count > 0)
            WriteEntry(TagExifIfd, TypeLong, 1, (uint)exifOff);

        // A zero next-IFD offset ends the chain after IFD0; the Exif sub-IFD is reached only
        // through its pointer.
        BinaryPrimitives.WriteUInt32LittleEndian(span[pos..], 0);
        pos += 4;

        if (exifStrings.Count > 0)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[pos..], (ushort)exifStrings.Count);
            pos += 2;
            WriteAll(exifStrings);
            BinaryPrimitives.WriteUInt32LittleEndian(span[pos..], 0);
        }

        return buf;
    }

    /// <summary>
    /// Rewrites an EXIF block's pixel dimensions and resets its Orientation to
    /// 1 (upright). A save folds rotation and mirroring into the pixels, so the
    /// EXIF riding along with the image must describe what was actually
    /// written.
    /// </summary>
    public static byte[] Normalize(byte[] exif, int width, int height)
    {
        // The caller's array is never modified; every rewrite goes to the copy.
        var buf = (byte[])exif.Clone();
        try
        {
            if (buf.Length < 8) return buf;
            // 0x4D is 'M' (big-endian) and 0x49 is 'I'; any other first byte returns the copy
            // untouched.
            bool big = buf[0] == 0x4D;
            if (!big && buf[0] != 0x49) return buf;

            uint exifIfd = 0;
            WalkIfd(buf, ReadUInt32(buf, 4, big), big, (tag, pos, type) =>
            {
                switch (tag)
                {
                    case TagImageWidth:  WriteValue(buf, pos, type, (uint)width, big);  break;
                    case TagImageLength: WriteValue(buf, pos, type, (uint)height, big); break;
                    case TagOrientation: WriteValue(buf, pos, type, 1, big);            break;
                    case TagExifIfd:     exifIfd = ReadUInt32(buf, pos, big);           break;
                }
            });

            // The upper bound keeps the offset within what the int casts in WalkIfd can hold.
            if (exifIfd > 0 && exifIfd < int.MaxValue)
            {
                WalkIfd(buf, exifIfd, big, (tag, pos, type) =>
                {
                    if (tag == TagPixelXDimension) WriteValue(buf, pos, type, (uint)width, big);
                    else if (tag == TagPixelYDimension) WriteValue(buf, pos, type, (uint)height, big);
                });
            }
        }
        catch { /* keep whatever was rewritten up to the bad entry */ }
        return buf;
    }

    /// <summary>
    /// An IFD0 ASCII entry's string, or null when the block is malformed, the
    /// tag is absent, or the recorded value is empty.
    /// </summary>
    public static string ReadAscii(byte[] exif, ushort tag)
    {
        if (exif == null || exif.Length < 8) return null;
        string result = null;
        try
        {
            bool big = exif[0] == 0x4D;
            WalkIfd(exif, ReadUInt32(exif, 4, big), big, (t, pos, type) =>
            {
                if (t != tag || type != TypeAscii) return;
                // The value cell follows the four-byte count, so the count is read at pos - 4.
                int count = (int)ReadUInt32(exif, pos - 4, big);
                // Values of four bytes or less sit in the cell itself; longer ones are stored at
                // the offset the cell holds.
                int offset = count <= 4 ? pos : (int)ReadUInt32(exif, pos, big);
                if (offset < 0 || count <= 0 || offset + count > exif.Length) return;
                result = Encoding.ASCII.GetString(exif, offset, count).TrimEnd('\0', ' ');
            });
        }
        catch { /* keep whatever decoded before the malformed entry */ }
        // A value made only of padding counts as absent.
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// The 'photo taken' timestamp from an EXIF block — the Exif sub-IFD's
    /// <c>DateTimeOriginal</c>, stamped with <c>SubSecTimeOriginal</c> when the
    /// block carries one. Null when the block has no parseable date.
    /// </summary>
    public static DateTime? ReadCaptureDateTime(byte[] exif)
    {
        // A missing or unreadable date makes the sub-second lookup unnecessary, so it is skipped.
        if (ReadCaptureDate(exif) is not string text) return null;
        if (!DateTime.TryParseExact(text, "yyyy:MM:dd HH:mm:ss",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None, out var parsed))
            return null;
        return ExifReader.WithSubSec(parsed, ReadSubSecOriginal(exif));
    }

    /// <summary>
    /// The sub-second digits from an EXIF block's <c>SubSecTimeOriginal</c>
    /// (0x9291, an Exif sub-IFD entry recorded ASCII). Null when the block has
    /// none, or its value is empty.
    /// </summary>
    public static string ReadSubSecOriginal(byte[] exif)
    {
        if (exif == null || exif.Length < 8) return null;
        try
        {
            bool big = exif[0] == 0x4D;
            uint exifIfd = 0;
            WalkIfd(exif, ReadUInt32(exif, 4, big), big, (tag, pos, _) =>
            {
                if (tag == TagExifIfd) exifIfd = ReadUInt32(exif, pos, big);
            });
            if (exifIfd == 0) return null;

            string sub = null;
            WalkIfd(exif, exifIfd, big, (tag, pos, type) =>
            {
                if (tag != TagSubSecTimeOriginal || type != TypeAscii) return;
                int count = (int)ReadUInt32(exif, pos - 4, big);
                int offset = count <= 4 ? pos : (int)ReadUInt32(exif, pos, big);
                if (offset < 0 || count <= 0 || offset + count > exif.Length) return;
                sub = Encoding.ASCII.GetString(exif, offset, count).TrimEnd('\0', ' ');
            });
            return string.IsNullOrWhiteSpace(sub) ? null : sub;
        }
        catch { return null; }
    }

    /// <summary>The EXIF orientation (1–8) from an APP1 block, or 1 (upright).</summary>
    public static int ReadOrientation(byte[] exif)
    {
        if (exif == null || exif.Length < 8) return 1;
        int o = 1;
        try
        {
            bool big = exif[0] == 0x4D;
            WalkIfd(exif, ReadUInt32(exif, 4, big), big, (tag, pos, _) =>
            {
                // A later Orientation entry overwrites an earlier one, so the last entry wins.
                if (tag == TagOrientation) o = ReadUInt16(exif, pos, big);
            });
        }
        catch { }
        // Values outside 1–8, including an unreadable block, fall back to 1.
        return o is >= 1 and <= 8 ? o : 1;
    }

    /// <summary>
    /// The capture-date string (EXIF <c>"YYYY:MM:DD HH:MM:SS"</c>) from an
    /// APP1 block, reading the Exif sub-IFD's DateTimeOriginal (36867).
    /// </summary>
    public static string ReadCaptureDate(byte[] exif)
    {
        if (exif == null || exif.Length < 8) return null;
        try
        {
            bool big = exif[0] == 0x4D;
            uint exifIfd = 0;
            WalkIfd(exif, ReadUInt32(exif, 4, big), big, (tag, pos, _) =>
            {
                if (tag == TagExifIfd) exifIfd = ReadUInt32(exif, pos, big);
            });
            if (exifIfd == 0) return null;

            string date = null;
            WalkIfd(exif, exifIfd, big, (tag, pos, _) =>
            {
                if (tag != TagDateTimeOriginal) return;
                uint offset = ReadUInt32(exif, pos, big);
                // Only the 19-character "YYYY:MM:DD HH:MM:SS" prefix is read; the entry's count
                // and type are not checked, so an inline value is read at its cell as if it were
                // an offset.
                if (offset + 19 <= exif.Length)
                    date = Encoding.ASCII.GetString(exif, (int)offset, 19);
            });
            return date;
        }
        catch { return null; }
    }

    /// <summary>
    /// Calls onEntry with the tag, the position of the entry's four-byte value cell and the type.
    /// It stops at the first entry that would run past the buffer and never follows next-IFD links.
    /// </summary>
    private static void WalkIfd(byte[] buf, uint offset, bool big,
        Action<ushort, int, ushort> onEntry)
    {
        // The uint sum avoids a negative index, but an offset over int.MaxValue wraps when it is
        // cast.
        if (offset + 2 > buf.Length) return;
        ushort count = ReadUInt16(buf, (int)offset, big);
        for (int i = 0; i < count; i++)
        {
            int pos = (int)offset + 2 + i * 12;
            if (pos + 12 > buf.Length) return;
            ushort tag = ReadUInt16(buf, pos, big);
            ushort type = ReadUInt16(buf, pos + 2, big);
            onEntry(tag, pos + 8, type);
        }
    }

    /// <summary>
    /// Overwrites an entry's value cell with one SHORT or LONG; entries of any
    /// other type are left alone.
    /// </summary>
    private static void WriteValue(byte[] buf, int pos, ushort type, uint value, bool big)
    {
        if (type == TypeShort)
        {
            if (big) BinaryPrimitives.WriteUInt16BigEndian(buf.AsSpan(pos, 2), (ushort)value);
            else BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(pos, 2), (ushort)value);
            // A SHORT fills only the first two bytes of the four-byte cell, so the rest is zeroed.
            buf[pos + 2] = 0; buf[pos + 3] = 0;
        }
        else if (type == TypeLong)
        {
            if (big) BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(pos, 4), value);
            else BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(pos, 4), value);
        }
    }

    private static ushort ReadUInt16(byte[] b, int pos, bool big)
        => big ? BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(pos, 2))
               : BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pos, 2));

    private static uint ReadUInt32(byte[] b, int pos, bool big)
        => big ? BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(pos, 4))
               : BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos, 4));
}
