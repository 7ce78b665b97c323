using System.Buffers.Binary;
using System.Text;
using FlashView.Core.Imaging;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// The PRVW preview of a CR3 with the CMT1 TIFF block (IFD0, which holds the orientation) and the
/// pixel size of the full-size frame (0 when the file does not give it).
/// </summary>
public sealed record Cr3Preview(byte[] Jpeg, byte[]? Head, int NativeW, int NativeH);

/// <summary>
/// Finds the images a camera embeds in its RAW file, without decoding them: in a CR3 through its
/// ISO-BMFF box tree, in TIFF-based RAWs (DNG, CR2, NEF, ARW, RW2, ...) through the IFD chain and its
/// SubIFDs, and in any file by a plain SOI/EOI scan. Only baseline, extended and progressive JPEGs
/// count: the lossless JPEG that holds the sensor data of CR2 and DNG is skipped, WIC can't show it.
/// </summary>
public static class Cr3JpegExtractor
{
    // Canon's metadata box inside moov (CMT1..4, THMB), and the box that holds PRVW.
    private static readonly byte[] CanonUuid = Convert.FromHexString("85C0B687820F11E08111F4CE462B6A48");
    private static readonly byte[] PreviewUuid = Convert.FromHexString("EAF42B5E1C984B88B9FBB7DC406E4D16");

    private const ushort TagRw2JpgFromRaw = 0x002E;
    private const ushort TagNewSubfileType = 0x00FE;
    private const ushort TagWidth = 0x0100;
    private const ushort TagHeight = 0x0101;
    private const ushort TagBitsPerSample = 0x0102;
    private const ushort TagCompression = 0x0103;
    private const ushort TagPhotometric = 0x0106;
    private const ushort TagStripOffsets = 0x0111;
    private const ushort TagSamplesPerPixel = 0x0115;
    private const ushort TagStripByteCounts = 0x0117;
    private const ushort TagPlanarConfig = 0x011C;
    private const ushort TagSubIfds = 0x014A;
    private const ushort TagJpegOffset = 0x0201;
    private const ushort TagJpegLength = 0x0202;

    private const int MaxIfds = 64;
    private const int MaxImageBytes = 64 * 1024 * 1024;
    // Enough to hold the marker segments ahead of a JPEG's frame header.
    private const int SniffBytes = 64 * 1024;

    /// <summary>Orientation 1..8 from the CMT1 block (IFD0) of a CR3; 1 when it has none.</summary>
    public static int ReadOrientationFromCr3(string path) => Orientation(Cr3ExifParser.Parse(path)?.Ifd0);

    /// <summary>Orientation 1..8 from IFD0 of a TIFF-based RAW; 1 when it has none.</summary>
    public static int ReadOrientationFromTiff(string path) => Orientation(TiffRawExifParser.Parse(path)?.Ifd0);

    /// <summary>
    /// Orientation stored in the container: from <paramref name="head"/> (the TIFF block an
    /// extraction handed out) when it holds the tag, else read from the file.
    /// </summary>
    public static int ReadContainerOrientation(string path, bool isCr3, byte[]? head)
    {
        var ifd0 = head is null ? null : TiffRawExifParser.Parse(head)?.Ifd0;
        if (ifd0 is not null && ifd0.ContainsKey(JpegExifExtractor.TagOrientation)) return Orientation(ifd0);
        return isCr3 ? ReadOrientationFromCr3(path) : ReadOrientationFromTiff(path);
    }

    private static int Orientation(Dictionary<ushort, object>? ifd0)
        => ifd0 is not null && ifd0.TryGetValue(JpegExifExtractor.TagOrientation, out var v) && v is uint o && o is >= 1 and <= 8
            ? (int)o
            : 1;

    /// <summary>The PRVW JPEG of a CR3 with its CMT1 block and the full-size frame's size; null without PRVW.</summary>
    public static Cr3Preview? ExtractPreviewWithDims(string path)
    {
        var boxes = ReadCr3(path);
        return boxes.Preview is null ? null : new Cr3Preview(boxes.Preview, boxes.Head, boxes.FullW, boxes.FullH);
    }

    /// <summary>
    /// The full-size JPEG frame of a CR3 (the track whose sample entry holds a JPEG box); null when it
    /// is missing or not a whole JPEG. Also hands out the CMT1 block, the PRVW JPEG, and whether that
    /// preview can stand in for the frame (it has the frame's aspect ratio).
    /// </summary>
    public static byte[]? ExtractFullSizeJpeg(string path, out byte[]? head, out byte[]? previewJpeg, out bool previewFit)
    {
        var boxes = ReadCr3(path);
        head = boxes.Head;
        previewJpeg = boxes.Preview;
        previewFit = previewJpeg is not null && boxes.PreviewH > 0 && (boxes.FullH == 0
            || Math.Abs(boxes.FullW / (double)boxes.FullH - boxes.PreviewW / (double)boxes.PreviewH) < 0.02);
        if (boxes.FullOffset <= 0 || boxes.FullLength is <= 0 or > MaxImageBytes) return null;
        using var fs = OpenRead(path);
        if (boxes.FullOffset + boxes.FullLength > fs.Length) return null;
        var jpeg = ReadAt(fs, boxes.FullOffset, (int)boxes.FullLength);
        return HeaderEnd(jpeg, 0, jpeg.Length) >= 0 ? jpeg : null;
    }

    /// <summary>The largest whole JPEG anywhere in the file, found by its SOI and EOI markers.</summary>
    public static byte[]? ExtractLargestJpeg(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        ReadOnlySpan<byte> soi = [0xFF, 0xD8, 0xFF];
        ReadOnlySpan<byte> eoi = [0xFF, 0xD9];
        int bestStart = 0, bestLength = 0;
        for (int i = 0; ;)
        {
            int found = data.AsSpan(i).IndexOf(soi);
            if (found < 0) break;
            int start = i + found;
            int header = HeaderEnd(data, start, data.Length - start);
            // In the scan data a 0xFF is always followed by 0x00 or a restart marker, so the first
            // FF D9 after the headers ends this JPEG.
            int stop = header < 0 ? -1 : data.AsSpan(start + header).IndexOf(eoi);
            if (stop < 0)
            {
                i = start + 1;
                continue;
            }
            int length = header + stop + 2;
            if (length > bestLength) (bestStart, bestLength) = (start, length);
            // A JPEG nested in this one (the thumbnail in its EXIF) is smaller, so it is skipped.
            i = start + length;
        }
        return bestLength > 0 ? data.AsSpan(bestStart, bestLength).ToArray() : null;
    }

    public static byte[]? ExtractPreviewFromIfds(string path) => ExtractPreviewFromIfds(path, out _);

    /// <summary>
    /// The largest JPEG an IFD of a TIFF-based RAW points at (JPEGInterchangeFormat, a single JPEG
    /// strip, or Panasonic's JpgFromRaw); null when there is none. <paramref name="head"/> gets the
    /// file's first bytes up to the end of IFD0.
    /// </summary>
    public static byte[]? ExtractPreviewFromIfds(string path, out byte[]? head)
    {
        using var fs = OpenRead(path);
        long bestPos = 0, bestLength = 0;
        foreach (var ifd in ReadIfds(fs, out bool le, out head))
        {
            foreach (var (pos, length) in JpegCandidates(fs, ifd, le))
            {
                if (length <= bestLength || length > MaxImageBytes || pos <= 0 || pos + length > fs.Length) continue;
                var sniff = ReadAt(fs, pos, (int)Math.Min(length, SniffBytes));
                if (HeaderEnd(sniff, 0, sniff.Length) >= 0) (bestPos, bestLength) = (pos, length);
            }
        }
        return bestLength > 0 ? ReadAt(fs, bestPos, (int)bestLength) : null;
    }

    /// <summary>
    /// The uncompressed 8-bit RGB preview a DNG may carry (NewSubfileType 1, Compression 1, chunky
    /// RGB), read from its strips; null when there is none.
    /// </summary>
    public static RgbPreview? ExtractUncompressedRgbPreview(string path)
    {
        using var fs = OpenRead(path);
        foreach (var ifd in ReadIfds(fs, out bool le, out _))
        {
            if (One(fs, ifd, TagNewSubfileType, le) != 1 || One(fs, ifd, TagCompression, le) != 1
                || One(fs, ifd, TagPhotometric, le) != 2 || One(fs, ifd, TagSamplesPerPixel, le) != 3
                || One(fs, ifd, TagPlanarConfig, le, missing: 1) != 1
                || Values(fs, ifd, TagBitsPerSample, le) is not [8, 8, 8])
                continue;
            long w = One(fs, ifd, TagWidth, le), h = One(fs, ifd, TagHeight, le);
            if (w == 0 || h == 0 || w * h * 3 > MaxImageBytes) continue;
            var pixels = new byte[w * h * 3];
            uint[] offsets = Values(fs, ifd, TagStripOffsets, le), counts = Values(fs, ifd, TagStripByteCounts, le);
            int filled = 0;
            for (int i = 0; i < offsets.Length && i < counts.Length && filled < pixels.Length; i++)
            {
                int n = (int)Math.Min(counts[i], pixels.Length - filled);
                if (offsets[i] + (long)n > fs.Length) break;
                fs.Position = offsets[i];
                fs.ReadExactly(pixels, filled, n);
                filled += n;
            }
            if (filled == pixels.Length) return new RgbPreview(pixels, (int)w, (int)h);
        }
        return null;
    }

    private static IEnumerable<(long Pos, long Length)> JpegCandidates(FileStream fs, Dictionary<ushort, IfdEntry> ifd, bool le)
    {
        yield return (One(fs, ifd, TagJpegOffset, le), One(fs, ifd, TagJpegLength, le));
        if (One(fs, ifd, TagCompression, le) is 6 or 7
            && Values(fs, ifd, TagStripOffsets, le) is [var offset] && Values(fs, ifd, TagStripByteCounts, le) is [var length])
            yield return (offset, length);
        if (ifd.TryGetValue(TagRw2JpgFromRaw, out var e) && e.Type == 7) yield return (e.ValuePos, e.Count);
    }

    /// <summary>
    /// Offset (from <paramref name="start"/>) where the scan data begins when the bytes hold a JPEG
    /// with a baseline, extended or progressive frame; -1 for anything else.
    /// </summary>
    private static int HeaderEnd(byte[] data, int start, int count)
    {
        if (count < 4 || data[start] != 0xFF || data[start + 1] != 0xD8 || data[start + 2] != 0xFF) return -1;
        using var ms = new MemoryStream(data, start, count, false);
        int end = -1;
        bool frame = false;
        foreach (var seg in JpegSegmentReader.Read(ms))
        {
            // C4, C8 and CC share the range but are tables, not frames.
            if (seg.Marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                if (seg.Marker is not (0xC0 or 0xC1 or 0xC2)) return -1;
                frame = true;
            }
            end = (int)seg.SegmentEnd;
        }
        return frame ? end : -1;
    }

    private readonly record struct IfdEntry(ushort Type, uint Count, long ValuePos);

    /// <summary>Every IFD reached from IFD0 through next-IFD links and SubIFDs, each read once.</summary>
    private static List<Dictionary<ushort, IfdEntry>> ReadIfds(FileStream fs, out bool le, out byte[]? head)
    {
        var ifds = new List<Dictionary<ushort, IfdEntry>>();
        head = null;
        if (!TiffHeader.TryRead(ReadAt(fs, 0, (int)Math.Min(fs.Length, 8)), 0, out le, out int magic, out int ifd0)
            || !TiffHeader.IsTiffLikeMagic(magic))
            return ifds;
        var pending = new Queue<long>();
        pending.Enqueue(ifd0);
        var seen = new HashSet<long>();
        while (pending.Count > 0 && ifds.Count < MaxIfds)
        {
            long off = pending.Dequeue();
            if (off < 8 || off + 2 > fs.Length || !seen.Add(off)) continue;
            int count = EndianBytes.U16(ReadAt(fs, off, 2), 0, le);
            long tableEnd = off + 2 + count * 12L + 4;
            if (tableEnd > fs.Length) continue;
            var table = ReadAt(fs, off + 2, count * 12 + 4);
            var ifd = new Dictionary<ushort, IfdEntry>();
            for (int p = 0; p < count * 12; p += 12)
            {
                ushort type = EndianBytes.U16(table, p + 2, le);
                uint n = EndianBytes.U32(table, p + 4, le);
                // Values of up to four bytes sit in the entry itself, longer ones at its offset.
                long valuePos = (long)TypeSize(type) * n <= 4 ? off + 2 + p + 8 : EndianBytes.U32(table, p + 8, le);
                ifd[EndianBytes.U16(table, p, le)] = new IfdEntry(type, n, valuePos);
            }
            if (ifds.Count == 0 && tableEnd <= SniffBytes * 16) head = ReadAt(fs, 0, (int)tableEnd);
            ifds.Add(ifd);
            uint next = EndianBytes.U32(table, count * 12, le);
            if (next != 0) pending.Enqueue(next);
            foreach (uint sub in Values(fs, ifd, TagSubIfds, le)) pending.Enqueue(sub);
        }
        return ifds;
    }

    private static int TypeSize(ushort type) => type switch
    {
        1 or 2 or 6 or 7 => 1,
        3 or 8 => 2,
        4 or 9 or 11 or 13 => 4,
        5 or 10 or 12 => 8,
        _ => 0,
    };

    /// <summary>The SHORT, LONG or IFD values of a tag; empty when it is missing or out of the file.</summary>
    private static uint[] Values(FileStream fs, Dictionary<ushort, IfdEntry> ifd, ushort tag, bool le)
    {
        if (!ifd.TryGetValue(tag, out var e) || e.Type is not (3 or 4 or 13) || e.Count is 0 or > 65536) return [];
        int size = e.Type == 3 ? 2 : 4;
        if (e.ValuePos + (long)size * e.Count > fs.Length) return [];
        var bytes = ReadAt(fs, e.ValuePos, size * (int)e.Count);
        var values = new uint[e.Count];
        for (int i = 0; i < values.Length; i++)
            values[i] = size == 2 ? EndianBytes.U16(bytes, i * 2, le) : EndianBytes.U32(bytes, i * 4, le);
        return values;
    }

    private static uint One(FileStream fs, Dictionary<ushort, IfdEntry> ifd, ushort tag, bool le, uint missing = 0)
        => Values(fs, ifd, tag, le) is [var v, ..] ? v : missing;

    private sealed class Cr3Boxes
    {
        public byte[]? Head, Preview;
        public int PreviewW, PreviewH, FullW, FullH;
        public long FullOffset, FullLength;
        // The trak being walked: its sample entry's size, whether it is the JPEG track, its first sample.
        public int TrakW, TrakH;
        public bool TrakJpeg;
        public long TrakOffset, TrakLength;
    }

    private static Cr3Boxes ReadCr3(string path)
    {
        using var fs = OpenRead(path);
        var boxes = new Cr3Boxes();
        WalkBoxes(fs, 0, fs.Length, boxes, 0);
        return boxes;
    }

    private static void WalkBoxes(FileStream fs, long start, long end, Cr3Boxes found, int depth)
    {
        var hdr = new byte[16];
        for (long pos = start; pos + 8 <= end && depth < 8;)
        {
            fs.Position = pos;
            fs.ReadExactly(hdr, 0, 8);
            long size = EndianBytes.U32(hdr, 0, false);
            string type = Encoding.ASCII.GetString(hdr, 4, 4);
            long body = pos + 8;
            if (size == 1)
            {
                // A 64-bit size follows the type.
                if (body + 8 > end) return;
                fs.ReadExactly(hdr, 0, 8);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(hdr);
                body += 8;
            }
            else if (size == 0)
            {
                size = end - pos; // the box runs to the end of its parent
            }
            long boxEnd = pos + size;
            if (size < body - pos || boxEnd > end) return;
            long length = boxEnd - body;
            switch (type)
            {
                case "moov" or "mdia" or "minf" or "stbl":
                    WalkBoxes(fs, body, boxEnd, found, depth + 1);
                    break;
                case "trak":
                    (found.TrakW, found.TrakH, found.TrakJpeg, found.TrakOffset, found.TrakLength) = (0, 0, false, 0, 0);
                    WalkBoxes(fs, body, boxEnd, found, depth + 1);
                    if (found.TrakJpeg && found.FullLength == 0)
                        (found.FullW, found.FullH, found.FullOffset, found.FullLength) = (found.TrakW, found.TrakH, found.TrakOffset, found.TrakLength);
                    break;
                case "stsd":
                    // Version, flags and entry count, then the sample entries.
                    WalkBoxes(fs, body + 8, boxEnd, found, depth + 1);
                    break;
                case "uuid" when length >= 16:
                    fs.ReadExactly(hdr, 0, 16);
                    if (hdr.AsSpan().SequenceEqual(CanonUuid)) WalkBoxes(fs, body + 16, boxEnd, found, depth + 1);
                    // Eight bytes sit between the preview box's uuid and PRVW.
                    else if (hdr.AsSpan().SequenceEqual(PreviewUuid)) WalkBoxes(fs, body + 24, boxEnd, found, depth + 1);
                    break;
                case "CRAW":
                {
                    // A visual sample entry: width and height at 32 and 34, then its own boxes.
                    var entry = ReadAt(fs, pos, (int)Math.Min(size, 4096));
                    if (entry.Length < 36) break;
                    found.TrakW = EndianBytes.U16(entry, 32, false);
                    found.TrakH = EndianBytes.U16(entry, 34, false);
                    found.TrakJpeg = entry.AsSpan(36).IndexOf("JPEG"u8) >= 0;
                    break;
                }
                case "stsz" when length >= 12:
                {
                    // Version/flags, a size for every sample (0 when they differ), count, sizes.
                    var b = ReadAt(fs, body, (int)Math.Min(length, 16));
                    long sample = EndianBytes.U32(b, 4, false);
                    found.TrakLength = sample == 0 && b.Length >= 16 ? EndianBytes.U32(b, 12, false) : sample;
                    break;
                }
                case "co64" when length >= 16:
                    found.TrakOffset = (long)BinaryPrimitives.ReadUInt64BigEndian(ReadAt(fs, body + 8, 8));
                    break;
                case "stco" when length >= 12:
                    found.TrakOffset = EndianBytes.U32(ReadAt(fs, body + 8, 4), 0, false);
                    break;
                case "CMT1":
                    found.Head ??= ReadAt(fs, body, (int)Math.Min(length, SniffBytes * 16));
                    break;
                case "PRVW" when length >= 16:
                {
                    // Six bytes, width, height, two bytes, the JPEG's length, the JPEG.
                    var b = ReadAt(fs, body, 16);
                    long jpegLength = EndianBytes.U32(b, 12, false);
                    if (jpegLength == 0 || jpegLength > Math.Min(length - 16, MaxImageBytes)) break;
                    var jpeg = ReadAt(fs, body + 16, (int)jpegLength);
                    if (HeaderEnd(jpeg, 0, jpeg.Length) < 0) break;
                    found.Preview = jpeg;
                    found.PreviewW = EndianBytes.U16(b, 6, false);
                    found.PreviewH = EndianBytes.U16(b, 8, false);
                    break;
                }
            }
            pos = boxEnd;
        }
    }

    private static FileStream OpenRead(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 32 * 1024);

    private static byte[] ReadAt(FileStream fs, long pos, int count)
    {
        var bytes = new byte[count];
        fs.Position = pos;
        fs.ReadExactly(bytes);
        return bytes;
    }
}
