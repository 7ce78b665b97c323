/*
 * Decodes a thumbnail and reports the full image's display size, plus EXIF on request, choosing a
 * path by extension. RAW (Tier2) files go through embedded-preview extraction, PSD through
 * PsdImageSource, and all other files through the WPF BitmapDecoder. Orientation comes from
 * metadata, or for RAW from the XMP sidecar first. Values 5 to 8 swap the reported width and
 * height, and the bitmap is rotated by OrientationHelper and frozen. EXIF is read through wrappers
 * that turn any exception into null.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;
using FlashView.Infrastructure.Psd;

namespace FlashView.Infrastructure.Imaging;

public static class WicThumbnailDecoder
{
    /// <summary>
    /// RAW is tested before PSD, and PSD before the standard path. Only the standard path turns a
    /// missing-codec error into CodecMissingException. The PSD branch ignores withExif, so its
    /// result carries no Exif.
    /// </summary>
    public static ThumbDecodeResult Decode(string path, int targetEdge, bool withExif = false)
    {
        string ext = Path.GetExtension(path);
        if (SupportedFormats.Tier2Extensions.Contains(ext))
        {
            return DecodeRawThumb(path, ext, targetEdge, withExif);
        }

        if (SupportedFormats.IsPsd(ext))
        {
            var (img, width, height) = PsdImageSource.DecodeThumb(path, targetEdge, CancellationToken.None);
            return new ThumbDecodeResult(img, width, height);
        }

        try
        {
            return DecodeStandard(path, ext, targetEdge, withExif);
        }
        catch (Exception ex) when (CodecMissingException.IsMissingCodec(ex, ext))
        {
            throw new CodecMissingException(path);
        }
    }

    // Best-effort: beschädigte Metadaten dürfen eine funktionierende Thumb nicht
    // als "kann nicht geöffnet" markieren.
    private static ExifValues? SafeJpegExif(BitmapMetadata? meta, int w, int h)
    {
        try { return ExifReader.ExtractJpegMetadata(meta, w, h); }
        catch { return null; }
    }

    private static ExifValues? SafeRawExif(string path, string ext)
    {
        // RAW EXIF is read from the file by path. Any failure gives null, just as for the JPEG
        // wrapper.
        try { return ExifReader.ExtractRaw(path, ext); }
        catch { return null; }
    }

    private static ExifValues? SafeJpegBytesExif(byte[] jpeg)
    {
        // Used for RAF, where the EXIF is read from the extracted preview JPEG bytes rather than
        // from the RAW file.
        try
        {
            using var ms = new MemoryStream(jpeg);
            return ExifReader.ExtractJpegStream(ms);
        }
        catch { return null; }
    }

    private static ThumbDecodeResult DecodeStandard(string path, string ext, int targetEdge, bool withExif)
    {
        // SequentialScan: EXIF/IFD-Metadaten und eingebettete Thumbnail liegen am Dateianfang;
        // lineare Reads lassen den Cache-Manager vorausschauen.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 32 * 1024, FileOptions.SequentialScan);
        // The using keeps the stream open to the end of the method, which covers the later reads
        // of Metadata and Thumbnail from baseFrame.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0)
        {
            // A file that decodes to zero frames is reported as an exception, not as an empty
            // thumbnail.
            throw new InvalidOperationException("no frames");
        }

        BitmapFrame baseFrame = decoder.Frames[0];
        int orientation = OrientationHelper.ReadFromMetadata(baseFrame.Metadata as BitmapMetadata);
        int nativeW = baseFrame.PixelWidth;
        int nativeH = baseFrame.PixelHeight;
        int dispW = nativeW, dispH = nativeH;
        // EXIF orientations 5 to 8 involve a quarter turn, so display width and height swap:
        // 6000x4000 stored with orientation 6 is reported as 4000x6000.
        if (orientation is >= 5 and <= 8)
        {
            (dispW, dispH) = (dispH, dispW);
        }

        // The decode width is taken from the stored, unrotated size, because decoding works on
        // stored pixels and rotation happens afterward.
        int decodeWidth = BitmapHelper.ClampDecodeWidth(nativeW, nativeH, targetEdge);
        ImageLog.Info?.Invoke($"Thumb path={Path.GetFileName(path)} native={dispW}x{dispH} target={targetEdge} eff={decodeWidth}");

        BitmapSource? raw = null;
        // HEIC: eingebettete Thumbnail ist zu klein und unscharf —
        // immer skaliert dekodieren.
        bool usedEmbed = false;
        if (!SupportedFormats.IsHeif(ext))
        {
            try
            {
                BitmapSource? embed = baseFrame.Thumbnail;
                // The embedded thumbnail is used only if its long edge reaches the target. A
                // 160x120 embed with a target of 256 fails the test and falls through to a scaled
                // decode, as does any exception while reading it.
                if (embed is not null && Math.Max(embed.PixelWidth, embed.PixelHeight) >= targetEdge)
                {
                    if (embed.CanFreeze)
                    {
                        embed.Freeze();
                    }

                    raw = embed;
                    usedEmbed = true;
                }
            }
            catch
            {
                raw = null;
            }
        }

        if (!usedEmbed)
        {
            // DecodeScaled opens the file again by path instead of reusing the open stream.
            raw = DecodeScaled(path, decodeWidth);
        }

        // raw is set here either way: it is either the embedded thumbnail or the scaled decode.
        raw = OrientationHelper.Apply(raw!, orientation);
        if (raw.CanFreeze)
        {
            raw.Freeze();
        }

        ImageLog.Info?.Invoke($"Thumb done path={Path.GetFileName(path)} out={raw.PixelWidth}x{raw.PixelHeight} embed={usedEmbed}");
        // EXIF best-effort — ein kaputtes APP1-Segment darf eine
        // funktionierende Thumb nicht zur roten X-Kachel machen.
        var exif = withExif ? SafeJpegExif(baseFrame.Metadata as BitmapMetadata, baseFrame.PixelWidth, baseFrame.PixelHeight) : null;
        // The reported size is the oriented full-image size, not the thumbnail's pixel size. EXIF
        // is given the frame's stored width and height.
        return new ThumbDecodeResult(raw, dispW, dispH) { Exif = exif };
    }

    /// <summary>
    /// Takes one of three routes. RAF uses its own extractor. CR3 uses its preview plus header
    /// dimensions. Other RAW types try the IFD preview, then an uncompressed RGB preview, then the
    /// largest JPEG. Every route that ends with no image throws RawDecodeException.
    /// </summary>
    private static ThumbDecodeResult DecodeRawThumb(string path, string ext, int targetEdge, bool withExif)
    {
        bool isCr3 = SupportedFormats.IsCr3(ext);
        bool isRaf = string.Equals(ext, ".raf", StringComparison.OrdinalIgnoreCase);
        byte[]? jpeg;
        int nativeW, nativeH, orientation;

        // Der XMP-Sidecar gewinnt IMMER vor der in der RAW-Datei eingebetteten Orientierung,
        // sonst weichen Galerie und fokussiertes Bild voneinander ab.
        int? sidecarOrient = XmpOrientationStore.Read(path);
        // The RAF extractor supplies its own orientation and native size, so the preview header is
        // not read for them.
        if (isRaf)
        {
            var preview = RafJpegExtractor.ExtractPreviewWithOrientation(path);
            if (preview is null)
            {
                throw new RawDecodeException(path);
            }

            jpeg = preview.Jpeg;
            orientation = sidecarOrient ?? preview.Orientation;
            nativeW = preview.NativeW;
            nativeH = preview.NativeH;
        }
        else
        {
            // Header hints are only filled for CR3; for other formats they stay 0, so the later
            // size override cannot apply.
            int headerHintW = 0, headerHintH = 0;
            if (isCr3)
            {
                var cr3 = Cr3JpegExtractor.ExtractPreviewWithDims(path);
                jpeg = cr3?.Jpeg;
                if (cr3 is not null)
                {
                    headerHintW = cr3.NativeW;
                    headerHintH = cr3.NativeH;
                }
            }
            else
            {
                jpeg = Cr3JpegExtractor.ExtractPreviewFromIfds(path);
            }

            // RW2 ohne JPEG-Preview: unkomprimiertes RGB-Vorschaubild verwenden.
            if (jpeg is null && !isCr3)
            {
                // An RGB preview ends the method early through its own decode path. The sidecar
                // still wins over the TIFF orientation.
                var rgbProbe = Cr3JpegExtractor.ExtractUncompressedRgbPreview(path);
                if (rgbProbe is not null)
                {
                    var rgb = rgbProbe.Value;
                    int uRot = sidecarOrient ?? Cr3JpegExtractor.ReadOrientationFromTiff(path);
                    return DecodeRgbThumb(rgb, uRot, targetEdge, withExif ? SafeRawExif(path, ext) : null);
                }

                byte[]? big = Cr3JpegExtractor.ExtractLargestJpeg(path);
                if (big is null)
                {
                    throw new RawDecodeException(path);
                }

                jpeg = big;
            }

            // Only CR3 without a preview reaches this check with null, since CR3 skips the
            // fallbacks above.
            if (jpeg is null)
            {
                throw new RawDecodeException(path);
            }

            // Breite+Höhe der Vorschau als Paar übernehmen.
            using var ms = new MemoryStream(jpeg);
            // The preview is parsed here only for its pixel size; the actual decode happens
            // further down.
            BitmapFrame bfHdr = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
            nativeW = bfHdr.PixelWidth;
            nativeH = bfHdr.PixelHeight;
            // Die CR3-Header-Maße überstimmen die Vorschaugröße, wenn sie größer sind
            // und dasselbe Seitenverhältnis haben; sonst bleibt es bei den JPEG-Maßen.
            if (headerHintW > nativeW && headerHintH > nativeH
                && Math.Abs(headerHintW / (double)headerHintH - nativeW / (double)nativeH) < 0.02)
            {
                // Example: a CR3 header of 6000x4000 (ratio 1.5) and a preview of 1620x1080 (ratio
                // 1.5) differ by 0, which is below 0.02, so 6000x4000 is used. A 6000x3376 header
                // (about 1.78) keeps 1620x1080.
                nativeW = headerHintW;
                nativeH = headerHintH;
            }

            // Without a sidecar, CR3 reads orientation from its own container, and other RAW types
            // read it from TIFF tags.
            orientation = sidecarOrient ?? (isCr3 ? Cr3JpegExtractor.ReadOrientationFromCr3(path) : Cr3JpegExtractor.ReadOrientationFromTiff(path));
        }

        int dw = nativeW, dh = nativeH;
        if (orientation is >= 5 and <= 8)
        {
            (dw, dh) = (dh, dw);
        }

        using var jpegStream = new MemoryStream(jpeg);
        // JPEG wird downsampled-dekodiert, aber nie über die
        // eingebettete Vorschaugröße hinaus hochskaliert.
        var decoded = BitmapHelper.LoadJpeg(jpegStream, ClampToStoredLongEdge(jpeg, targetEdge));
        decoded = OrientationHelper.Apply(decoded, orientation);
        if (decoded.CanFreeze)
        {
            decoded.Freeze();
        }

        // RAF takes EXIF from the preview bytes; the other RAW types take it from the file path.
        var exif = withExif ? (isRaf ? SafeJpegBytesExif(jpeg) : SafeRawExif(path, ext)) : null;
        return new ThumbDecodeResult(decoded, dw, dh) { Exif = exif };
    }

    // Zielkante an der Größe des gespeicherten JPEG clampen.
    private static int ClampToStoredLongEdge(byte[] jpeg, int targetEdge)
    {
        try
        {
            using var ms = new MemoryStream(jpeg);
            BitmapFrame bf = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
            return BitmapHelper.ClampDecodeWidth(bf.PixelWidth, bf.PixelHeight, targetEdge);
        }
        catch
        {
            // If the header cannot be read, the target is passed on unclamped.
            return targetEdge;
        }
    }

    private static ThumbDecodeResult DecodeRgbThumb(RgbPreview rgb, int orientation, int targetEdge, ExifValues? exif)
    {
        int dw = rgb.Width, dh = rgb.Height;
        if (orientation is >= 5 and <= 8)
        {
            (dw, dh) = (dh, dw);
        }

        // The full RGB buffer becomes a bitmap first, then it is scaled to the clamped width and
        // then rotated, so rotation runs on the smaller image.
        var bmp = BitmapHelper.FromRgb24(rgb.Pixels, rgb.Width, rgb.Height);
        bmp = BitmapHelper.ScaleToWidth(bmp, BitmapHelper.ClampDecodeWidth(rgb.Width, rgb.Height, targetEdge));
        bmp = OrientationHelper.Apply(bmp, orientation);
        if (bmp.CanFreeze)
        {
            bmp.Freeze();
        }

        return new ThumbDecodeResult(bmp, dw, dh) { Exif = exif };
    }

    /// <summary>
    /// Receives the clamped decode width from DecodeStandard, despite the parameter name.
    /// </summary>
    private static BitmapSource DecodeScaled(string path, int targetEdge)
    {
        // Mehrere Versuche gegen transiente Sperren bei gleichzeitigen Decodes.
        return BitmapHelper.LoadWithRetry(path, targetEdge, attempts: 4);
    }
}
