using FlashView.Core.Imaging;

namespace FlashView.Infrastructure.Imaging;

/// Chooses the RAW embedded-preview source used by BOTH the decode path
/// (<see cref="ImageCodecService"/>) and the distance-tolerance prefetch
/// (<see cref="PrefetchService"/>). Byte-identical source choice is the difference
/// between decoded pixels matching the prefetched slot, or not — do not let the two
/// call sites drift.
internal static class RawPreviewSource
{
    /// <summary>
    /// Record equality compares the byte arrays by reference, not by content.
    /// </summary>
    internal sealed record Choice(
        byte[]? Jpeg,        // null ⇒ DNG-embedded Rgb raster is authoritative
        RgbPreview? Rgb,
        int Orientation,     // 1..8
        byte[]? Head,        // first bytes of the source TIFF IFD region (synthesized exif prefix)
        int FullW,           // CR3 preview native width, 0 on the full-size and non-CR3 paths
        int FullH,           // CR3 preview native height, 0 on the full-size and non-CR3 paths
        int RafNativeW,      // RAF-only — native width; 0 for other formats.
        int RafNativeH);     // RAF-only — native height; 0 for other formats.

    /// <summary>
    /// Picks the preview source for a RAW file. Throws <see cref="RawDecodeException"/> when
    /// no extractable embedded preview exists (the same exception the decoder raises itself).
    /// </summary>
    public static Choice Resolve(string path, string ext, bool cr3FullSize)
    {
        // Read once up front because every branch below prefers it over the container orientation.
        var xmpOrientation = XmpOrientationStore.Read(path);

        if (string.Equals(ext, ".raf", StringComparison.OrdinalIgnoreCase))
        {
            var raf = RafJpegExtractor.ExtractPreviewWithOrientation(path)
                ?? throw new RawDecodeException(path);
            // XMP wins over the container orientation: a rotation the
            // sidecar persists must hold on re-decode, not snap back.
            return new Choice(raf.Jpeg, Rgb: null, xmpOrientation ?? raf.Orientation, Head: null, 0, 0, raf.NativeW, raf.NativeH);
        }
        else if (FlashView.Core.Navigation.SupportedFormats.IsCr3(ext))
        {
            (byte[]? j, byte[]? h) cr3Preview;
            int fw = 0, fh = 0;
            if (cr3FullSize)
            {
                // Full-size [CMP1] sensor frame. When no acceptable frame survives,
                // fall back to the preview JPEG if it fits, then to the largest
                // embedded JPEG.
                var j = Cr3JpegExtractor.ExtractFullSizeJpeg(path, out var bestH, out var previewJ, out bool previewFit);
                // The preview JPEG is used only when it fits; otherwise this falls through to the
                // largest-JPEG scan.
                if (j == null && previewFit) j = previewJ;
                j ??= Cr3JpegExtractor.ExtractLargestJpeg(path);
                // The head comes from the full-size extraction even when the JPEG came from a
                // fallback.
                cr3Preview = (j, bestH);
            }
            else
            {
                var p = Cr3JpegExtractor.ExtractPreviewWithDims(path);
                cr3Preview = (p?.Jpeg, p?.Head);
                // FullW and FullH stay 0 when no preview is found, and the throw below follows.
                if (p != null) { fw = p.NativeW; fh = p.NativeH; }
            }
            var (cr3Jpeg, cr3Head) = cr3Preview;
            // Both CR3 paths meet here, so a null after every fallback means no usable preview.
            if (cr3Jpeg == null) throw new RawDecodeException(path);
            // XMP wins over the container orientation.
            return new Choice(cr3Jpeg, null, xmpOrientation ?? Cr3JpegExtractor.ReadContainerOrientation(path, true, cr3Head), cr3Head, fw, fh, 0, 0);
        }
        else
        {
            // tiffHead from this IFD walk is kept even if the JPEG later comes from the SOI/EOI
            // scan, so orientation still reads from it.
            var tiffJpeg = Cr3JpegExtractor.ExtractPreviewFromIfds(path, out var tiffHead);
            if (tiffJpeg == null)
            {
                // DNG-style RGB preview (NewSubfileType=1, Compression=1)?
                var rgb = Cr3JpegExtractor.ExtractUncompressedRgbPreview(path);
                // The RGB raster is tried only when the IFD walk found no JPEG, so an embedded
                // JPEG takes precedence.
                if (rgb != null)
                    // XMP wins over the container orientation.
                    return new Choice(null, rgb.Value, xmpOrientation ?? Cr3JpegExtractor.ReadContainerOrientation(path, false, tiffHead), tiffHead, 0, 0, 0, 0);
                // Fall back to a plain SOI/EOI scan for layouts the
                // IFD walker can't follow.
                tiffJpeg = Cr3JpegExtractor.ExtractLargestJpeg(path)
                        ?? throw new RawDecodeException(path);
            }
            // XMP wins over the container orientation.
            return new Choice(tiffJpeg, null, xmpOrientation ?? Cr3JpegExtractor.ReadContainerOrientation(path, false, tiffHead), tiffHead, 0, 0, 0, 0);
        }
    }
}
