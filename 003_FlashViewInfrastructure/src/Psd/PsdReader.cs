using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FlashView.Infrastructure.Imaging;

namespace FlashView.Infrastructure.Psd;

/// <summary>Gelesene Metadaten. Die Bilddaten selbst sind hier nicht enthalten — sie bleiben im Stream
/// bis <see cref="PsdReader.DecodeComposite"/>.</summary>
public sealed class PsdInfo
{
    public required PsdHeader Header { get; init; }

    /// <summary>EXIF-Orientierung (EXIF tag 274), 1..8, bereits aus der Resource-Section
    /// ausgelesen — so weiss der Ladepfad schon vor dem Decode, ob Breite/Hoehe getauscht sind.</summary>
    public int Orientation { get; internal set; } = 1;

    /// <summary>Byte-Offset der Composite-Daten im Stream.</summary>
    public long ImageDataOffset { get; init; }

    /// <summary>Laenge der Layer&amp;Mask-Section.</summary>
    public long LayerSectionLength { get; init; }

    public long FileLength { get; init; }

    /// <summary>Eingebettetes Thumbnail (Resource 1036/1033): die JPEG-Bytes hinter dem
    /// 28-Byte-Kopf der Resource.</summary>
    public byte[]? ThumbnailJpeg { get; internal set; }

    /// <summary>Dimensionen des eingebetteten Thumbnails laut Resource-Kopf.</summary>
    public int ThumbWidth { get; internal set; }
    public int ThumbHeight { get; internal set; }

    /// <summary>Res 1060 — gesamtes XMP-Paket roh.</summary>
    public byte[]? Xmp { get; internal set; }

    /// <summary>Res 1058 — EXIF-Daten roh.</summary>
    public byte[]? Exif { get; internal set; }

    /// <summary>Res 1057 → hasRealMergedData. Bei <c>false</c> ist das Composite nicht verwendbar.</summary>
    public bool? HasRealMergedData { get; internal set; }

    /// <summary>Res 1057 → writerName.</summary>
    public string? Writer { get; internal set; }

    /// <summary>Res 1039 mit Inhalt vorhanden (ICC-Profil).</summary>
    public bool HasIccProfile { get; internal set; }

    /// <summary>Heuristik fuer ein leeres Composite: die Bilddaten hinter dem Offset sind kleiner als
    /// ein Sechzehntel der unkomprimierten Groesse.</summary>
    public bool CompositeLooksEmpty
    {
        get
        {
            // A zero offset means the sections were never parsed (PSB header-only info), so the
            // heuristic does not apply.
            if (ImageDataOffset <= 0) return false;
            long remaining = FileLength - ImageDataOffset;
            // The product is computed in long to avoid int overflow. Example: 1000x1000, 1 byte, 3
            // channels = 3,000,000 bytes; under 187,500 bytes remaining counts as empty.
            long uncompressed = (long)Header.Width * Header.Height * Header.BytesPerSample * Header.ColorChannels;
            return uncompressed > 0 && remaining < uncompressed / 16;
        }
    }

    public PsdUnsupportedReason? RejectReason()
    {
        // Header problems take precedence over composite checks.
        if (Header.UnsupportedReason() is { } r) return r;
        if (HasRealMergedData == false) return PsdUnsupportedReason.EmptyComposite;
        // The size heuristic is used only when resource 1057 is absent; an explicit true overrides
        // it.
        if (HasRealMergedData is null && CompositeLooksEmpty) return PsdUnsupportedReason.EmptyComposite;
        return null;
    }
}

/// <summary>PSD-Dekoder. Getrennt in Header/Metadaten (<see cref="ReadInfo"/>) und den teuren
/// Composite-Decode (<see cref="DecodeComposite"/>), damit Metadaten ohne Bild-Decode gelesen
/// werden koennen.</summary>
public static class PsdReader
{
    public static PsdInfo ReadInfo(Stream stream)
    {
        var r = new PsdBinaryReader(stream);
        if (r.ReadSignature() != "8BPS")
            throw new PsdUnsupportedException(PsdUnsupportedReason.Malformed, "Keine PSD-Datei (Signatur '8BPS' fehlt).");

        ushort version = r.ReadUInt16();
        r.Skip(6);                                        // reserved
        ushort channels = r.ReadUInt16();
        int height = r.ReadInt32();
        int width = r.ReadInt32();
        ushort depth = r.ReadUInt16();
        var mode = (PsdColorMode)r.ReadUInt16();

        var header = new PsdHeader(version, channels, height, width, depth, mode);
        // For PSB only the header is read; ImageDataOffset stays 0 and no resources are applied.
        if (header.IsPsb) return new PsdInfo { Header = header, FileLength = stream.Length };

        uint colorModeLen = r.ReadUInt32();
        r.Skip(colorModeLen);

        uint resourceLen = r.ReadUInt32();
        // The section end is fixed up front so parsing can resume there however far ReadResources
        // got.
        long resourceEnd = r.Position + resourceLen;
        var resources = ReadResources(r, resourceEnd);      // alle relevanten vor dem Sprung

        // ReadResources may stop early or leave the position anywhere, so the jump is required
        // before the layer length is read.
        r.Position = resourceEnd;
        uint layerLen = r.ReadUInt32();
        r.Skip(layerLen);

        var info = new PsdInfo
        {
            Header = header,
            ImageDataOffset = r.Position,
            LayerSectionLength = layerLen,
            FileLength = stream.Length,
        };
        // Resources are applied only after the whole section is read; ReadThumbnail's check makes
        // 1036 win over 1033 in either order.
        foreach (var res in resources)
            ApplyResource(info, res);
        return info;
    }

    /// <summary>Liest die Image-Resources bis <paramref name="end"/>. Eine falsche Signatur oder ein
    /// ueber das Sektionsende hinausragender Payload beendet den Scan; die bis dahin gelesenen
    /// Resources bleiben erhalten.</summary>
    private static List<PsdResource> ReadResources(PsdBinaryReader r, long end)
    {
        var list = new List<PsdResource>();
        // 12 bytes is the smallest block header: signature 4, id 2, empty padded name 2, size 4.
        while (r.Position + 12 <= end)
        {
            if (r.ReadSignature() != "8BIM") break;
            ushort id = r.ReadUInt16();
            r.SkipPascalString();
            uint size = r.ReadUInt32();
            // Odd payloads carry one pad byte: size 5 advances 6 bytes.
            long next = r.Position + size + (size & 1);     // pad auf gerade Laenge
            if (next > end) break;

            // Payloads ueber 16 MiB werden nicht gelesen, sondern als leer gefuehrt.
            byte[] data = size <= 16u * 1024u * 1024u ? r.ReadBytes((int)size) : [];
            list.Add(new PsdResource(id, data));
            r.Position = next;
        }
        return list;
    }

    /// <summary>
    /// Wertet eine Resource aus, nachdem die gesamte Resource-Section gelesen ist.
    /// 1036/1033 = Thumbnail (1036 hat Vorrang), 1039 = ICC, 1057 = realMergedData+Writer,
    /// 1058 = EXIF, 1060 = XMP.
    /// </summary>
    private static void ApplyResource(PsdInfo info, PsdResource res)
    {
        switch (res.Id)
        {
            case PsdResource.IccProfile:   // resICC profile
                info.HasIccProfile = res.Data.Length != 0;
                break;
            case PsdResource.Exif:   // resEXIF data
                info.Exif = res.Data;
                info.Orientation = PsdExif.ReadOrientation(res.Data);
                break;
            case PsdResource.Xmp:   // XMP metadata
                info.Xmp = res.Data;
                break;
            case PsdResource.ThumbnailOld:   // resThumbnail
            case PsdResource.Thumbnail:
                ReadThumbnail(info, res);
                break;
            case PsdResource.VersionInfo:   // version info
                ReadVersionInfo(info, res);
                break;
        }
    }

    private static void ReadThumbnail(PsdInfo info, PsdResource res)
    {
        // 28 bytes is the thumbnail header; a resource with nothing after it is ignored.
        if (res.Data.Length <= 28) return;
        try
        {
            using var s = new MemoryStream(res.Data);
            var r = new PsdBinaryReader(s);
            uint format = r.ReadUInt32();
            int tw = r.ReadInt32(), th = r.ReadInt32();
            // Width and height are read before the format check but stored only for JPEG
            // thumbnails.
            if (format != 1) return;                                // 0 = veraltetes kRawRGB -> ignorieren
            // 1036 hat Vorrang vor 1033
            if (res.Id == PsdResource.ThumbnailOld && info.ThumbnailJpeg is not null) return;
            // Everything after the 28-byte header is taken as JPEG; the remaining header fields
            // are not validated.
            info.ThumbnailJpeg = res.Data[28..];
            info.ThumbWidth = tw;
            info.ThumbHeight = th;
        }
        catch { /* ignore malformed embedded thumbnail */ }
    }

    private static void ReadVersionInfo(PsdInfo info, PsdResource res)
    {
        try
        {
            using var s = new MemoryStream(res.Data);
            var r = new PsdBinaryReader(s);
            r.ReadUInt32();                                          // version
            // The flag is stored before the writer name is read, so a truncated name still keeps
            // it.
            info.HasRealMergedData = r.ReadByte() != 0;
            info.Writer = r.ReadUnicodeString();
        }
        catch { /* ignore malformed version-info */ }
    }

    /// <summary>
    /// Dekodiert die Composite-Daten in eine frozen BGR32 <see cref="BitmapSource"/>,
    /// orientierungskorrigiert. Der Stream wird dazu auf <see cref="PsdInfo.ImageDataOffset"/>
    /// positioniert. Wirft <see cref="PsdUnsupportedException"/> fuer nichtunterstuetzte Varianten.
    /// </summary>
    public static BitmapSource DecodeComposite(Stream stream, PsdInfo info, CancellationToken ct = default)
    {
        // Rejection is checked before the stream is touched.
        if (info.RejectReason() is { } reason)
            throw new PsdUnsupportedException(reason, $"Composite nicht verwendbar: {reason}.");

        var hdr = info.Header;
        byte[] bgr = DecodeToBgr32(stream, info, ct);

        // The stride width*4 matches the buffer layout produced by DecodeToBgr32.
        var raw = BitmapSource.Create(hdr.Width, hdr.Height, 96, 96, PixelFormats.Bgr32, null, bgr, hdr.Width * 4);
        raw.Freeze();

        var oriented = OrientationHelper.Apply(raw, info.Orientation);
        // Callers always get a frozen bitmap, whether or not the orientation step produced a new
        // one.
        if (!oriented.IsFrozen) oriented.Freeze();
        return oriented;
    }

    /// <summary>
    /// Decodiert das Composite in einen BGR32-Byte-Puffer (<c>PixelWidth * 4</c> Bytes je Zeile,
    /// von oben). BitmapSource-Erzeugung und Orientierung erledigt <see cref="DecodeComposite"/>.
    /// </summary>
    internal static byte[] DecodeToBgr32(Stream stream, PsdInfo info, CancellationToken ct)
    {
        var hdr = info.Header;

        // Explicit positioning makes the decode independent of where earlier reads left the
        // stream.
        stream.Position = info.ImageDataOffset;
        var r = new PsdBinaryReader(stream);
        var compression = (PsdCompression)r.ReadUInt16();

        int width = hdr.Width, height = hdr.Height;
        // One row of one channel: a 16-bit, 1000 px wide image gives 2000 bytes.
        int rowBytes = width * hdr.BytesPerSample;               // eine Kanalzeile
        int colorChannels = hdr.ColorChannels;
        // Only the color channels are decoded; alpha and other extra channels stored after them
        // are skipped.
        int rows = height * colorChannels;
        // Entry i is the start of row i in source, and the last entry is the total length.
        long[] rowOffsets = new long[rows + 1];

        byte[] source;
        if (compression == PsdCompression.Raw)
        {
            for (int i = 0; i < rows; i++)
                rowOffsets[i + 1] = rowOffsets[i] + rowBytes;
            // Checked in long before allocating so a huge header cannot overflow the int size.
            if ((long)rowBytes * rows > int.MaxValue)
                throw new PsdUnsupportedException(PsdUnsupportedReason.Malformed, "Composite zu gross fuer einen Puffer.");
            source = new byte[rowBytes * rows];
            stream.ReadExactly(source);
        }
        else if (compression == PsdCompression.Rle)
        {
            // The count table is indexed up to rows, so the channel count must cover the color
            // mode.
            if (hdr.Channels < colorChannels)
                throw new PsdUnsupportedException(PsdUnsupportedReason.Malformed, "Zu wenige Kanaele fuer den Farbmodus.");
            int countsTotal = height * hdr.Channels;
            var counts = new int[countsTotal];
            // Counts for all channels, extra ones included, must be consumed so the stream lands
            // on the first packed row.
            for (int i = 0; i < countsTotal; i++) counts[i] = r.ReadUInt16();
            for (int i = 0; i < rows; i++)
                rowOffsets[i + 1] = rowOffsets[i] + counts[i];
            long sum = rowOffsets[rows];
            if (sum > int.MaxValue)
                throw new PsdUnsupportedException(PsdUnsupportedReason.Malformed, "Composite zu gross fuer einen Puffer.");
            source = new byte[sum];
            stream.ReadExactly(source);
        }
        else
        {
            throw new PsdUnsupportedException(PsdUnsupportedReason.Compression, $"Kompression {compression} im Composite.");
        }

        // Cancellation is checked once after the bulk read; the parallel loop observes the token
        // through ParallelOptions.
        ct.ThrowIfCancellationRequested();

        int stride = width * 4;
        if ((long)stride * height > int.MaxValue)
            throw new PsdUnsupportedException(PsdUnsupportedReason.Malformed, "Bild zu gross fuer einen Puffer.");
        // The fourth byte of each pixel stays zero; Bgr32 ignores it.
        var bgr = new byte[stride * height];

        bool raw = compression == PsdCompression.Raw;
        int bytesPerSample = hdr.BytesPerSample;
        var parallelOptions = new ParallelOptions { CancellationToken = ct };
        // Ein PackBits-Zeilenbuffer je Arbeiter, statt pro Zeile zu allokieren.
        Parallel.For(0, rows, parallelOptions,
            () => new byte[rowBytes],
            (idx, _, scratch) =>
            {
                // Rows are channel-major, as PSD stores them: with height 100, idx 250 is channel
                // 2, row 50.
                int channel = idx / height;
                int y = idx % height;                               // PSD-Zeile 0 = oben

                var rowData = source.AsSpan((int)rowOffsets[idx], (int)(rowOffsets[idx + 1] - rowOffsets[idx]));
                ReadOnlySpan<byte> rowBytes;
                if (raw)
                {
                    rowBytes = rowData;                              // RAW: direkt (Big-Endian-Samples)
                }
                else
                {
                    PackBits.Decode(rowData, scratch);                   // PackBits-Zeile dekodieren
                    rowBytes = scratch;
                }

                // PSD-Kanaele R, G, B → BGR32-Bytes 2, 1, 0; je Sample wird das hoechstwertige Byte genommen.
                int dstChannel = colorChannels == 1 ? 0 : 2 - channel;
                int dst = y * stride + dstChannel;
                int sample = 0, s = 0;
                while (s < width)
                {
                    bgr[dst + s * 4] = rowBytes[sample];
                    s++;
                    sample += bytesPerSample;
                }

                if (colorChannels == 1)                              // Graustufe: Gruen/Rot aus Blau übernehmen
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte v = bgr[(y * stride) + (x * 4)];
                        bgr[(y * stride) + (x * 4) + 1] = v;
                        bgr[(y * stride) + (x * 4) + 2] = v;
                    }
                }

                return scratch;
            },
            _ => { });

        return bgr;
    }
}
