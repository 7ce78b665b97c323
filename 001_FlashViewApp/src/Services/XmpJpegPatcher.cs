/*
 * Reads and rewrites the XMP packet stored in a JPEG's APP1 segment. FindXmpSeg walks the segments
 * and returns the byte offsets of the first APP1 (0xE1) whose payload starts with the XMP
 * signature. Read decodes that packet as UTF-8 and parses it. Write reads the old packet, lets
 * XmpXmlCodec merge the review into it, then rewrites the whole file atomically. The rewrite
 * copies the bytes before the segment, writes a new APP1 or none, and copies the rest; with no
 * existing segment, the new APP1 goes right after the 2-byte SOI.
 */
using System.IO;
using FlashView.Core.Domain;
using FlashView.Core.Imaging;
using FlashView.Infrastructure.Imaging;

namespace FlashView.App.Services;

/// <summary>
/// Liest und schreibt die eingebettete XMP-Bewertung direkt im JPEG (APP1-Segment), damit
/// Lightroom Classic sie beim Ordner-Import erkennt. Reine Datei-/Metadaten-Arbeit ohne
/// Imaging-Dependency – nutzt XmpXmlCodec, JpegSegmentReader und AtomicFile.
/// </summary>
internal static class XmpJpegPatcher
{
    // JPEG XMP-Header: "http://ns.adobe.com/xap/1.0/\0" – aus dem Kern (einmalige Quelle).
    private static readonly byte[] XmpNs = JpegSegmentReader.XmpSignature.ToArray();

    /// <summary>
    /// MarkerStart is the segment's first marker byte and MarkerEnd the first byte after it, so
    /// skipping [MarkerStart, MarkerEnd) removes exactly one segment.
    /// </summary>
    private readonly record struct JpegXmpSeg(int MarkerStart, int XmpStart, int XmpLen, int MarkerEnd);

    public static ReviewMetadata Read(string path)
    {
        using var jpeg = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096);
        var seg = FindXmpSeg(jpeg, path);
        // No XMP segment means no embedded review, reported as null.
        if (seg is not { } s) return null;
        jpeg.Seek(s.XmpStart, SeekOrigin.Begin);
        var buf = new byte[s.XmpLen];
        jpeg.ReadExactly(buf);
        return XmpXmlCodec.ParseXml(System.Text.Encoding.UTF8.GetString(buf));
    }

    public static void Write(string path, ReviewMetadata review, ColorLabelFormat format)
    {
        string existingXml = null;
        JpegXmpSeg? seg;
        using (var jpeg = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
        {
            seg = FindXmpSeg(jpeg, path);
            if (seg is { } s)
            {
                jpeg.Seek(s.XmpStart, SeekOrigin.Begin);
                var buf = new byte[s.XmpLen];
                jpeg.ReadExactly(buf);
                existingXml = System.Text.Encoding.UTF8.GetString(buf);
            }
        }

        // A null result means nothing is left to store, so the segment is dropped below.
        var builtXml = XmpXmlCodec.BuildXml(existingXml, review, format);
        var newBytes = builtXml != null ? System.Text.Encoding.UTF8.GetBytes(builtXml) : null;
        // Without an old segment and without new content, the file is not rewritten at all.
        if (seg is null && newBytes is null) return; // nothing to do

        AtomicFile.Write(path, output =>
        {
            // Source is re-opened here, within the atomic write.
            using var jpeg = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            if (seg is null)
            {
                // Clean case: insert of a new APP1 right after SOI.
                CopyBytes(jpeg, output, 2);
                // newBytes cannot be null here, because the case with both values null returned
                // early.
                WriteApp1(output, newBytes!);
                jpeg.CopyTo(output);
            }
            else if (newBytes is null)
            {
                // Review fully cleared: drop only the XMP APP1.
                CopyBytes(jpeg, output, seg.Value.MarkerStart);
                // Seeking past MarkerEnd skips the old APP1, so it is left out of the output.
                jpeg.Seek(seg.Value.MarkerEnd, SeekOrigin.Begin);
                jpeg.CopyTo(output);
            }
            else
            {
                // Replace the existing XMP APP1 at the same position.
                CopyBytes(jpeg, output, seg.Value.MarkerStart);
                WriteApp1(output, newBytes);
                jpeg.Seek(seg.Value.MarkerEnd, SeekOrigin.Begin);
                jpeg.CopyTo(output);
            }
        });
    }

    // ---- JPEG segment helpers ---------------------------------------

    private static JpegXmpSeg? FindXmpSeg(Stream jpeg, string path)
    {
        try
        {
            // Fewer than 2 bytes cannot even hold SOI; the throw is logged and rethrown below.
            if (jpeg.Length < 2) throw new EndOfStreamException($"Datei zu kurz fuer ein JPEG ({jpeg.Length} Bytes)");
            foreach (var segment in JpegSegmentReader.Read(jpeg))
            {
                if (segment.Marker != 0xE1) continue;
                var s = segment;
                if (!JpegSegmentReader.HasSignature(jpeg, ref s, XmpNs)) continue;
                // The packet is the segment data without the signature, so XmpLen is DataLength
                // minus the signature length.
                int xmpStart = (int)s.DataStart + XmpNs.Length;
                int xmpLen = s.DataLength - XmpNs.Length;
                return new JpegXmpSeg((int)s.MarkerStart, xmpStart, xmpLen, (int)s.SegmentEnd);
            }
            return null;
        }
        catch (Exception ex)
        {
            // Only the file name is logged; rethrowing lets Read and Write fail for the caller.
            AppLog.Warn($"XMP FindSegment failed: {Path.GetFileName(path)}", ex);
            throw;
        }
    }

    private static void WriteApp1(Stream output, byte[] xmpBytes)
    {
        // The 16-bit length counts its own 2 bytes, the signature and the packet, but not FF E1: a
        // 29-byte signature plus 1000 bytes gives 1031, written as 0x04 0x07.
        int payloadLen = 2 + XmpNs.Length + xmpBytes.Length;
        if (payloadLen > 0xFFFF) throw new InvalidOperationException("XMP too large for JPEG APP1");
        output.WriteByte(0xFF);
        output.WriteByte(0xE1);
        output.WriteByte((byte)(payloadLen >> 8));
        output.WriteByte((byte)(payloadLen & 0xFF));
        output.Write(XmpNs);
        output.Write(xmpBytes);
    }

    private static void CopyBytes(Stream from, Stream to, int count)
    {
        // The buffer is capped at 81920 bytes; count 100000 copies 81920 then 18080, count 0
        // copies nothing, and a short source makes ReadExactly throw.
        var buf = new byte[Math.Min(count, 81920)];
        int remaining = count;
        while (remaining > 0)
        {
            int chunk = Math.Min(buf.Length, remaining);
            from.ReadExactly(buf, 0, chunk);
            to.Write(buf, 0, chunk);
            remaining -= chunk;
        }
    }
}
