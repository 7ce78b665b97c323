using System.Buffers;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FlashView.Infrastructure.Psd;

/// <summary>
/// Schreibt ein flaches PSD (nur Composite, ohne Ebenen): RLE-komprimierte RGB-Bilddaten,
/// Resource-Bloecke (Aufloesung, Versionsinfo, ICC, EXIF, XMP) und ein frisch kodiertes
/// Vorschaubild.
/// </summary>
public static class PsdWriter
{
    private const int ThumbMaxEdge = 256;

    /// <summary>Groesste erlaubte Kantenlaenge in px fuer das PSD-Format (PSB wird nicht geschrieben).</summary>
    public const int MaxEdge = 30_000;

    /// <summary>Schreibt <paramref name="source"/> als flaches PSD (RGB, 8 Bit, RLE). Das
    /// Zielformat hat keinen Alphakanal; die Quelle wird nach <see cref="PixelFormats.Bgra32"/>
    /// gewandelt und nur die Farbkanaele werden geschrieben. Geschrieben wird in eine tmp-Datei,
    /// die danach ueber das Ziel verschoben wird.</summary>
    public static void WriteFlatRgb(string path, BitmapSource source,
        byte[]? iccProfile = null, byte[]? exif = null, byte[]? xmp = null)
    {
        // Converting to Bgra32 fixes the B, G, R, A byte layout that WriteRleImageData relies on.
        var src = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight;
        // Checked before the pixel copy so oversize input fails without allocating the buffer.
        if (w > MaxEdge || h > MaxEdge)
            throw new PsdUnsupportedException(PsdUnsupportedReason.Malformed,
                $"PSD fasst hoechstens {MaxEdge} px je Kante, angefragt {w}x{h}.");

        int stride = w * 4;
        byte[] bgra = new byte[stride * h];
        src.CopyPixels(bgra, stride, 0);

        // The temp file sits beside the target, so the target is replaced only after a complete
        // write.
        string tmp = path + ".fvtmp";
        try
        {
            // WriteTo closes its stream on return, so the file is no longer open when it is moved.
            WriteTo(tmp, bgra, w, h, stride, iccProfile, exif, xmp, src);
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception propagates.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    private static void WriteTo(string path, byte[] bgra, int w, int h, int stride,
        byte[]? iccProfile, byte[]? exif, byte[]? xmp, BitmapSource bmp)
    {
        using var stream = File.Create(path, 1 << 20);
        var wr = new PsdBinaryWriter(stream);

        // Header (Reader: PsdReader.ReadInfo)
        wr.WriteAscii("8BPS");
        wr.WriteUInt16(1);                                       // version
        wr.WriteZeros(6);                                        // reserved
        wr.WriteUInt16(3);                                       // channels (RGB)
        // Height comes before width, matching the order PsdReader.ReadInfo reads.
        wr.WriteUInt32((uint)h);
        wr.WriteUInt32((uint)w);
        wr.WriteUInt16(8);                                       // depth
        wr.WriteUInt16((ushort)PsdColorMode.Rgb);
        wr.WriteUInt32(0);                                       // color mode data section

        // Resource Section
        long resourceLenPos = wr.BeginLengthBlock();
        WriteResolutionInfo(wr);                                 // 1005: 72 dpi
        // Without this flag set to true, PsdReader would fall back to the empty-composite
        // heuristic.
        WriteVersionInfo(wr);                                    // 1057: hasRealMergedData = true (Composite valid)
        if (iccProfile is { Length: > 0 }) WriteResource(wr, PsdResource.IccProfile, iccProfile);
        if (exif is { Length: > 0 })       WriteResource(wr, PsdResource.Exif, PsdExif.Normalize(exif, w, h));
        if (xmp is { Length: > 0 })        WriteResource(wr, PsdResource.Xmp, xmp);
        // The thumbnail is built from the converted source, not from the copied pixel buffer.
        var thumb = BuildThumbnailResource(bmp);
        if (thumb is not null)             WriteResource(wr, PsdResource.Thumbnail, thumb);
        // Back-fills the resource section length once all blocks are written.
        wr.EndLengthBlock(resourceLenPos);

        wr.WriteUInt32(0);                                       // layer and mask section: keine

        WriteRleImageData(wr, bgra, w, h, stride);
    }

    /// <summary>Image-Resource-Block: 12-Byte-Header + Daten, auf gerade Laenge gepadded (wie der Reader erwartet).</summary>
    private static void WriteResource(PsdBinaryWriter wr, ushort id, ReadOnlySpan<byte> data)
    {
        wr.WriteAscii("8BIM");
        wr.WriteUInt16(id);
        wr.WriteUInt16(0);                                       // leerer Pascal-Name, auf gerade Laenge gepadded
        wr.WriteUInt32((uint)data.Length);
        wr.WriteBytes(data);
        // The pad byte is not counted in the length, matching the reader's size + (size & 1).
        if ((data.Length & 1) != 0) wr.WriteByte(0);
    }

    /// <summary>ResInfo 1005: 72 dpi horizontal und vertikal (16.16-Festkomma).</summary>
    private static void WriteResolutionInfo(PsdBinaryWriter wr)
    {
        using var payload = new MemoryStream();
        var p = new PsdBinaryWriter(payload);
        // 72 << 16 is 72.0 in 16.16 fixed point.
        p.WriteUInt32(72 << 16);                                 // hResolution
        p.WriteInt16(1); p.WriteInt16(1);                        // hResUnit (1 = ppi) / widthUnit (1 = inch)
        p.WriteUInt32(72 << 16);                                 // vResolution
        p.WriteInt16(1); p.WriteInt16(1);                        // vResUnit / heightUnit
        WriteResource(wr, PsdResource.ResolutionInfo, payload.ToArray());
    }

    /// <summary>Version-Info 1057: hasRealMergedData = true plus Writer-/Reader-Name "FlashView".</summary>
    private static void WriteVersionInfo(PsdBinaryWriter wr)
    {
        using var payload = new MemoryStream();
        var p = new PsdBinaryWriter(payload);
        p.WriteUInt32(1);                                        // version
        p.WriteByte(1);                                          // hasRealMergedData = true
        p.WriteUnicodeString("FlashView");                       // writerName
        p.WriteUnicodeString("FlashView");                       // readerName
        p.WriteUInt32(1);                                        // fileVersion
        WriteResource(wr, PsdResource.VersionInfo, payload.ToArray());
    }

    /// <summary>
    /// Eingebettetes Thumbnail 1036: das Bild auf hoechstens <see cref="ThumbMaxEdge"/> px verkleinert,
    /// als Bgr24 JPEG-kodiert und mit dem 28-Byte-Kopf versehen. Null, wenn das Kodieren scheitert.
    /// </summary>
    private static byte[]? BuildThumbnailResource(BitmapSource bmp)
    {
        try
        {
            // Capped at 1 so small images are not enlarged: 1024x768 gives 0.25, so 256x192.
            double scale = Math.Min(1.0, (double)ThumbMaxEdge / Math.Max(bmp.PixelWidth, bmp.PixelHeight));
            // Bgr24 because JPEG has no alpha and the header declares 24 bpp.
            BitmapSource flat = new FormatConvertedBitmap(new TransformedBitmap(bmp, new ScaleTransform(scale, scale)),
                PixelFormats.Bgr24, null, 0);

            using var jpeg = new MemoryStream();
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(flat));
            encoder.Save(jpeg);

            int tw = flat.PixelWidth, th = flat.PixelHeight;
            // Rows are padded to 4 bytes: tw = 255 gives 768 instead of 765.
            int widthBytes = (tw * 24 + 31) / 32 * 4;            // 24 bpp, auf 4 Byte ausgerichtet

            using var payload = new MemoryStream();
            var p = new PsdBinaryWriter(payload);
            p.WriteUInt32(1);                                    // format = 1 (kJpegRGB)
            p.WriteUInt32((uint)tw);
            p.WriteUInt32((uint)th);
            p.WriteUInt32((uint)widthBytes);                     // widthbytes
            // Uncompressed size, followed by the compressed JPEG size; six UInt32 and two UInt16
            // fields make up the 28-byte header the reader skips.
            p.WriteUInt32((uint)(widthBytes * th));
            p.WriteUInt32((uint)jpeg.Length);
            p.WriteUInt16(24);
            p.WriteUInt16(1);                                    // planes
            p.WriteBytes(jpeg.ToArray());
            return payload.ToArray();
        }
        catch { return null; }
    }

    /// <summary>RLE-Bilddaten: je Kanal je Zeile ein PackBits-Paket; die Zeilenlaengentabelle steht voran.</summary>
    private static void WriteRleImageData(PsdBinaryWriter wr, byte[] bgra, int w, int h, int stride)
    {
        wr.WriteUInt16((ushort)PsdCompression.Rle);
        long lengthRowsPos = wr.Position;
        // Three channels only; the alpha byte is never written.
        int rows = h * 3;
        // The lengths are known only after encoding, so the table is zeroed now and patched at the
        // end.
        wr.WriteZeros(rows * 2);                                 // Platzhalter-Laengen-Tabelle

        var lengths = new ushort[rows];
        var rowBuffer = new byte[w];
        // Both buffers are reused for every row and channel.
        var packBuffer = new byte[PackBits.MaxEncodedLength(w)];
        for (int channel = 0; channel < 3; channel++)            // PSD-Kanalreihenfolge: R, G, B
        {
            int srcByte = 2 - channel;                           // BGRA-Speicher: B, G, R, A
            for (int y = 0; y < h; y++)
            {
                int srcRow = y * stride + srcByte;
                for (int x = 0; x < w; x++)
                    rowBuffer[x] = bgra[srcRow + (x * 4)];
                int encoded = PackBits.Encode(rowBuffer, packBuffer);
                // Index channel*h+y matches the channel-major row order the reader expects.
                lengths[(channel * h) + y] = (ushort)encoded;
                wr.WriteBytes(packBuffer.AsSpan(0, encoded));
            }
        }

        long end = wr.Position;
        wr.Position = lengthRowsPos;
        foreach (ushort v in lengths)
            wr.WriteUInt16(v);
        // Restores the position to the end of the image data after the patch.
        wr.Position = end;
    }

}
