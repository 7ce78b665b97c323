using System;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Ergebnis der RAF-Vorschau-Extraktion: eingebettetes JPEG + Quell-Orientation + Pixelmaße.
/// </summary>
public sealed record RafPreview(byte[] Jpeg, int Orientation, int NativeW, int NativeH);

/// <summary>
/// Extrahiert das eingebettete JPEG aus Fujifilm-RAF-Dateien.
///
/// RAF-Header: Magic "FUJIFILMCCD-RAW" am Offset 0; der JPEG-Offset steht an Byte-Offset 84 (u32 BE),
/// die JPEG-Länge an Byte-Offset 88 (u32 BE).
/// </summary>
public static class RafJpegExtractor
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FUJIFILMCCD-RAW");
    private const int MaxPreviewBytes = 64 * 1024 * 1024;

    /// <summary>Liest die Header-Pointer und kopiert das JPEG-Preview. Null, wenn kein gültiges Preview vorliegt.</summary>
    public static byte[]? ExtractPreviewJpeg(string rafPath)
    {
        using var fs = new FileStream(rafPath, FileMode.Open, FileAccess.Read, FileShare.Read, 32768, FileOptions.SequentialScan);

        var head = new byte[100];
        // FileStream.Read may return fewer bytes than asked, so the header is filled in a loop.
        int got = 0; // voller Lesedurchlauf (Robustheit gegen Short-Reads)
        while (got < head.Length)
        {
            int n = fs.Read(head, got, head.Length - got);
            if (n == 0) return null; // Datei kürzer als der Header
            got += n;
        }
        for (int i = 0; i < Magic.Length; i++)
            if (head[i] != Magic[i]) return null; // kein RAF

        // Both pointers are read as signed int, so values of 2^31 or more come out negative and
        // are rejected by the checks below.
        int offset  = ReadBeUInt32(head, 84);
        int jpgLen0 = ReadBeUInt32(head, 88);
        // Nur der erste Verweis, keine Fallbacks.
        if (offset <= 0 || jpgLen0 <= 0 || jpgLen0 > MaxPreviewBytes) return null;
        // Cast to long so offset + length cannot overflow int; e.g. offset 0x7FFFFFF0 plus a 64 MB
        // length would wrap.
        if ((long)offset + jpgLen0 > fs.Length) return null;

        fs.Seek(offset, SeekOrigin.Begin);
        var data = new byte[jpgLen0];
        int read = 0;
        while (read < jpgLen0)
        {
            int n = fs.Read(data, read, jpgLen0 - read);
            // A short file ends the loop early; the signature check below still runs on the
            // partial buffer.
            if (n == 0) break;
            read += n;
        }
        // An embedded JPEG must begin FF D8 FF (SOI followed by a marker), otherwise the pointer
        // is treated as invalid.
        if (read < 3 || data[0] != 0xFF || data[1] != 0xD8 || data[2] != 0xFF) return null;
        return data;
    }

    private static int ReadBeUInt32(byte[] b, int o)
        => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

    /// <summary>
    /// Preview-JPEG samt Quell-Orientation aus dem EXIF des JPEGs (+ Pixelmaße). Null, wenn kein Preview gefunden wurde.
    /// </summary>
    public static RafPreview? ExtractPreviewWithOrientation(string rafPath)
    {
        byte[]? bytes = ExtractPreviewJpeg(rafPath);
        if (bytes == null) return null;

        using var ms = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
        // Frames[0] assumes a decodable JPEG; a corrupt preview makes Create or this index throw
        // to the caller.
        var frame = decoder.Frames[0];
        int orientation = OrientationHelper.ReadFromMetadata(frame.Metadata as BitmapMetadata);
        return new RafPreview(bytes, orientation, frame.PixelWidth, frame.PixelHeight);
    }
}
