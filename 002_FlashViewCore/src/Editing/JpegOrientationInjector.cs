namespace FlashView.Core.Editing;

using System;
using FlashView.Core.Imaging;

/// <summary>
/// Setzt die EXIF-Orientation in einem fertigen JPEG-Bytestrom — ohne Re-Encode, also ohne
/// Qualitaetsverlust.
///
/// Prinzip: existiert bereits ein EXIF-APP1-Segment:
///  - enthaelt IFD0 schon einen Orientation-Eintrag, wird dessen Wert an Ort und Stelle ueberschrieben;
///  - sonst wird hinter das alte Segmentende ein neues IFD0 mit sortiert eingefuegtem
///    Orientation-Eintrag angehaengt, der IFD0-Zeiger im TIFF-Header darauf gesetzt und die
///    Segmentlaenge angepasst (Limit 64 KB, Pad-Byte bei ungerader TIFF-Laenge);
///  - fehlt das Segment, wird ein minimales EXIF-APP1 direkt hinter den SOI gesetzt.
/// </summary>
public static class JpegOrientationInjector
{
    /// <summary>Patcht <paramref name="jpeg"/> und liefert die neuen Bytes. Bei nicht-JPEG-Eingabe oder
    /// unlesbarer Struktur: Rueckgabe <c>false</c> mit <paramref name="error"/>, nichts wurde angefasst.</summary>
    public static bool TryInsertOrientation(byte[] jpeg, int orientation, out byte[] result, out string? error)
    {
        result = null;
        error = null;
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            error = "kein JPEG (SOI fehlt)";
            return false;
        }
        if (FindExifApp1(jpeg) is { } exif)
            return TryPatchExistingApp1(jpeg, (int)exif.DataStart, exif.DataLength, orientation,
                                        out result, out error);
        // Kein EXIF: minimales APP1 direkt hinter den SOI.
        var minimal = BuildMinimalExifApp1(orientation);
        // The result is the input plus exactly the 36 bytes of the minimal segment, inserted
        // directly after the SOI at offset 2.
        result = new byte[jpeg.Length + minimal.Length];
        result[0] = jpeg[0];
        result[1] = jpeg[1];
        minimal.CopyTo(result, 2);
        // Copies everything after the SOI, so the new APP1 sits ahead of every marker the input
        // carried, including any JFIF APP0.
        Array.Copy(jpeg, 2, result, 2 + minimal.Length, jpeg.Length - 2);
        return true;
    }

    /// <summary>Patcht ein vorhandenes EXIF-Segment. <paramref name="dataStart"/> = Offset von „Exif" im
    /// Segment, Layout: ff e1 [len hi][len lo] E x i f 0 0 T… − das Laengenfeld liegt also 2 Bytes
    /// VOR dem „Exif".</summary>
    private static bool TryPatchExistingApp1(byte[] jpeg, int dataStart, int dataLength, int orientation,
                                             out byte[]? result, out string? error)
    {
        result = null;
        error = null;
        // The length field sits 2 bytes before the signature; later it is rewritten in place once
        // the new segment length is known.
        int lengthPos = dataStart - 2;
        // The TIFF header follows the 6-byte "Exif\0\0" signature; every IFD offset below is
        // relative to this position.
        int tiffStart = dataStart + 6;
        int segEnd = dataStart + dataLength;
        // The TIFF header needs 8 bytes: the byte order, the magic 42 and the IFD0 pointer.
        if (tiffStart + 8 > segEnd)
        {
            error = "APP1/Exif zu kurz (kein TIFF-Header)";
            return false;
        }
        bool le;
        if (jpeg[tiffStart] == 0x49 && jpeg[tiffStart + 1] == 0x49)
            le = true;
        else if (jpeg[tiffStart] == 0x4D && jpeg[tiffStart + 1] == 0x4D)
            le = false;
        else
        {
            error = "TIFF-Header unlesbar (Endianness)";
            return false;
        }
        // The cast to int turns pointers of 2^31 and above into negative values, and the check
        // below then rejects them.
        int ifd0Rel = (int)ReadU32(jpeg, tiffStart + 4, le);
        long ifd0Abs = tiffStart + ifd0Rel;
        if (ifd0Abs < 0 || ifd0Abs + 2 > segEnd)
        {
            error = "IFD0-Offset zeigt aus dem Segment";
            return false;
        }
        int ifd0 = (int)ifd0Abs;
        int entryCount = ReadU16(jpeg, ifd0, le);
        int entriesStart = ifd0 + 2;
        // Each IFD entry is 12 bytes, and a 4-byte next-IFD pointer follows the table; for 5
        // entries that is ifd0 + 2 + 60.
        int nextOffsetPos = entriesStart + entryCount * 12;
        if (nextOffsetPos + 4 > segEnd)
        {
            error = "IFD0-Tabelle zeigt aus dem Segment";
            return false;
        }

        // Orientation schon vorhanden → 2/4 Bytes an Ort und Stelle ueberschreiben.
        for (int i = 0; i < entryCount; i++)
        {
            int entry = entriesStart + i * 12;
            if (ReadU16(jpeg, entry, le) != JpegExifExtractor.TagOrientation) continue;
            int type = ReadU16(jpeg, entry + 2, le);
            // Only SHORT and LONG keep the value inline at entry+8; any other type is rejected and
            // the input is left unchanged.
            if (type is not (3 or 4))
            {
                error = $"Orientation-Tag hat Typ {type} (erwartet SHORT/LONG)";
                return false;
            }
            // The clone keeps the caller's array untouched; only the 2 or 4 value bytes change, so
            // the length and offsets stay valid.
            result = (byte[])jpeg.Clone();
            int valuePos = entry + 8;
            if (type == 3) WriteU16(result, valuePos, (ushort)orientation, le);
            else WriteU32(result, valuePos, (uint)orientation, le);
            return true;
        }

        // Example: 5 old entries give 2 + 6*12 + 4 = 78 bytes for the new IFD0.
        int newIfd0Size = 2 + (entryCount + 1) * 12 + 4; // Zaehler + Eintraege + Next-IFD-Zeiger
        // The new IFD0 is appended after the old TIFF block, so all old offsets, including the
        // IFD1 thumbnail, stay valid.
        int newIfd0Rel = segEnd - tiffStart; // = Groesse des bisherigen TIFF-Blocks
        // TIFF offsets must be even, so one pad byte is inserted when the old block length is odd.
        int pad = newIfd0Rel & 1;
        newIfd0Rel += pad;
        // dataLength counts from the signature, so the 2 length bytes are added back here; 0xFFFD
        // keeps the segment with its marker within 64 KB.
        int newSegLen = dataLength + 2 /*Laengenfeld*/ + pad + newIfd0Size;
        if (newSegLen > 0xFFFD)
        {
            error = "APP1 würde 64-KB-Limit sprengen";
            return false;
        }
        result = new byte[jpeg.Length + pad + newIfd0Size];
        // The old IFD0 stays as unreferenced bytes inside the block, since only the header pointer
        // is moved.
        Array.Copy(jpeg, 0, result, 0, segEnd); // alles bis zum alten Segmentende (inkl. dessen Header)
        if (pad == 1) result[segEnd] = 0;
        // Der Rest des JPEG-Stroms folgt direkt hinter dem neuen IFD0.
        Array.Copy(jpeg, segEnd, result, segEnd + pad + newIfd0Size, jpeg.Length - segEnd);

        // Segmentlaenge (big-endian, inkl. der 2 Laengenbytes)
        result[lengthPos] = (byte)(newSegLen >> 8);
        result[lengthPos + 1] = (byte)newSegLen;
        // IFD0-Zeiger im TIFF-Header auf das neue IFD0 hinter dem alten Block setzen.
        WriteU32(result, tiffStart + 4, (uint)newIfd0Rel, le);

        // IFD0-Tabelle mit sortiertem Orientation-Eintrag schreiben.
        int newIfd0Pos = segEnd + pad; // Schreibposition des neuen IFD0
        WriteU16(result, newIfd0Pos, (ushort)(entryCount + 1), le);
        int outEntries = newIfd0Pos + 2;
        bool inserted = false;
        // The entries are copied from the old table in order, and Orientation goes in before the
        // first larger tag so that the tags stay sorted.
        for (int i = 0; i < entryCount; i++)
        {
            int entry = entriesStart + i * 12;
            int tagCode = ReadU16(jpeg, entry, le);
            if (!inserted && tagCode > JpegExifExtractor.TagOrientation)
            {
                outEntries = WriteOrientationEntry(result, outEntries, orientation, le);
                inserted = true;
            }
            Array.Copy(jpeg, entry, result, outEntries, 12);
            outEntries += 12;
        }
        if (!inserted)
            outEntries = WriteOrientationEntry(result, outEntries, orientation, le);
        // Next-IFD-Zeiger (IFD1) aus dem alten IFD0 uebernehmen.
        uint ifd1 = ReadU32(jpeg, nextOffsetPos, le);
        WriteU32(result, outEntries, ifd1, le);
        return true;
    }

    /// <summary>
    /// Writes one SHORT entry with count 1: the value takes the first 2 of the 4 inline bytes, and
    /// the other 2 are zeroed.
    /// </summary>
    private static int WriteOrientationEntry(byte[] buf, int pos, int orientation, bool le)
    {
        WriteU16(buf, pos, JpegExifExtractor.TagOrientation, le);
        WriteU16(buf, pos + 2, 3, le); // SHORT
        WriteU32(buf, pos + 4, 1, le);
        WriteU16(buf, pos + 8, (ushort)orientation, le);
        WriteU16(buf, pos + 10, 0, le);
        return pos + 12;
    }

    private static ushort ReadU16(byte[] b, int i, bool le) => le
        ? (ushort)(b[i] | (b[i + 1] << 8)) : (ushort)((b[i] << 8) | b[i + 1]);

    private static uint ReadU32(byte[] b, int i, bool le) => le
        ? (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24))
        : (uint)((b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]);

    private static void WriteU16(byte[] b, int i, ushort v, bool le)
    {
        if (le) { b[i] = (byte)v; b[i + 1] = (byte)(v >> 8); }
        else { b[i] = (byte)(v >> 8); b[i + 1] = (byte)v; }
    }

    private static void WriteU32(byte[] b, int i, uint v, bool le)
    {
        if (le) { b[i] = (byte)v; b[i + 1] = (byte)(v >> 8); b[i + 2] = (byte)(v >> 16); b[i + 3] = (byte)(v >> 24); }
        else { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
    }

    /// <summary>True when the stream carries an APP1 segment with an EXIF signature.</summary>
    internal static bool HasExifApp1(byte[] jpeg) => FindExifApp1(jpeg) is not null;

    /// <summary>Sucht das erste APP1-Segment mit EXIF-Signatur
    /// (<see cref="JpegSegmentReader.ExifSignatureLax"/>).</summary>
    internal static JpegSegment? FindExifApp1(byte[] jpeg)
    {
        // The stream is read-only over the same array, so the returned segment offsets index
        // straight into jpeg.
        var ms = new System.IO.MemoryStream(jpeg, writable: false);
        foreach (var segment in JpegSegmentReader.Read(ms))
        {
            // Fewer than 6 data bytes cannot hold the Exif signature.
            if (segment.Marker != JpegSegmentReader.App1 || segment.DataLength < 6) continue;
            if (JpegSegmentReader.HasSignature(ms, in segment, JpegSegmentReader.ExifSignatureLax))
                return segment;
        }
        return null;
    }

    /// <summary>Liest die Orientation aus IFD0 des EXIF-APP1; <c>null</c>, wenn kein EXIF vorhanden,
    /// die Struktur unlesbar ist oder der Eintrag fehlt.</summary>
    internal static int? ReadOrientation(byte[] jpeg)
    {
        if (FindExifApp1(jpeg) is not { } exif) return null;
        int tiffStart = (int)exif.DataStart + 6;
        int segEnd = (int)exif.SegmentEnd;
        if (tiffStart + 8 > segEnd) return null;
        bool le;
        // Only the first byte-order byte is checked here, unlike in the patch path, which checks
        // both.
        if (jpeg[tiffStart] == 0x49)
            le = true;
        else if (jpeg[tiffStart] == 0x4D)
            le = false;
        else
            return null;
        // The cast through int makes pointers of 2^31 and above negative, and the check on the
        // next line rejects them.
        long ifd0Abs = tiffStart + (long)(int)ReadU32(jpeg, tiffStart + 4, le);
        if (ifd0Abs < 0 || ifd0Abs + 2 > segEnd) return null;
        int ifd0 = (int)ifd0Abs;
        int entryCount = ReadU16(jpeg, ifd0, le);
        for (int i = 0; i < entryCount; i++)
        {
            int entry = ifd0 + 2 + i * 12;
            // Every entry is bounds-checked on its own, so a truncated table yields null instead
            // of an out-of-range read.
            if (entry + 12 > segEnd) return null;
            if (ReadU16(jpeg, entry, le) == JpegExifExtractor.TagOrientation)
                return ReadU16(jpeg, entry + 8, le);
        }
        return null;
    }

    /// <summary>Minimal-EXIF-APP1 (36 Byte): ff e1 00 22
    /// + Exif\0\0 + TIFF-LE (8 00) + IFD0 mit genau einem Tag 0x0112/SHORT/1/wert + nextIFD-Nullzeiger.</summary>
    internal static byte[] BuildMinimalExifApp1(int orientation) =>
    [
        0xFF, 0xE1, 0x00, 0x22, // Marker + Segmentlaenge (34)
        0x45, 0x78, 0x69, 0x66, 0x00, 0x00, // "Exif\0\0"
        0x49, 0x49, 0x2A, 0x00, // "II", 42
        0x08, 0x00, 0x00, 0x00, // IFD0-Offset 8 (relativ TIFF)
        0x01, 0x00, // 1 Eintrag
        0x12, 0x01, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, (byte)orientation, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];
}
