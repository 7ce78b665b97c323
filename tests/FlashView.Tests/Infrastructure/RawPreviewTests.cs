/*
 * Builds small RAW containers in memory (a DNG-like TIFF, a CR3 box tree and a RAF) and checks
 * that the extractors find the displayable preview, the full-size frame, the orientation and the
 * EXIF values. Two tests share the Dng helper. Each file is written to its own temp folder.
 */
using FlashView.Infrastructure.Imaging;
using static FlashView.Tests.Infrastructure.Fixtures;

namespace FlashView.Tests.Infrastructure;

public class RawPreviewTests
{
    private static readonly byte[] CanonUuid = Convert.FromHexString("85C0B687820F11E08111F4CE462B6A48");
    private static readonly byte[] PreviewUuid = Convert.FromHexString("EAF42B5E1C984B88B9FBB7DC406E4D16");

    // DNG-like: IFD0 is an RGB thumbnail with the camera tags, IFD1 a JPEG thumbnail; the SubIFDs
    // hold the lossless sensor data (the largest JPEG) and the baseline preview.
    private static string Dng(out byte[] preview)
    {
        var p = preview = Jpeg(500);
        // raw uses the 0xC3 lossless frame and, at 3000 bytes, is the largest JPEG; the extractors
        // must pass over it and return the 500-byte baseline preview.
        byte[] raw = Jpeg(3000, frame: 0xC3), thumb = Jpeg(10);
        // IFD0 and IFD1 are chained. IFD0's SubIFDs entry points at IFDs 2 and 3 and its Exif
        // entry at IFD 4. The RGB strip holds the 6 bytes 1 to 6, which is 2×1 pixels of 3
        // samples.
        return Write("a.dng", Tiff(
            (true, [(0xFE, 4, 1u), (0x100, 3, 2u), (0x101, 3, 1u), (0x102, 3, new uint[] { 8, 8, 8 }), (0x103, 3, 1u),
                (0x106, 3, 2u), (0x10F, 2, "Pentax"), (0x110, 2, "Pentax K-1"), (0x111, 4, new byte[] { 1, 2, 3, 4, 5, 6 }),
                (0x112, 3, 8u), (0x115, 3, 3u), (0x117, 4, 6u), (0x14A, 4, new Ifd(2, 3)), (0x8769, 4, new Ifd(4))]),
            (true, [(0x201, 4, thumb), (0x202, 4, (uint)thumb.Length)]),
            (false, [(0xFE, 4, 0u), (0x103, 3, 7u), (0x111, 4, raw), (0x117, 4, (uint)raw.Length)]),
            (false, [(0xFE, 4, 1u), (0x103, 3, 7u), (0x111, 4, p), (0x117, 4, (uint)p.Length)]),
            (false, [(0x829A, 5, (1, 250)), (0x829D, 5, (28, 10)), (0x8827, 3, 400u),
                (0x9003, 2, "2024:05:06 07:08:09"), (0x9291, 2, "5")])));
    }

    [Fact]
    public void Tiff_raw_gives_its_largest_displayable_jpeg_rgb_preview_and_orientation()
    {
        string path = Dng(out var preview);

        Assert.Equal(preview, Cr3JpegExtractor.ExtractPreviewFromIfds(path, out var head));
        Assert.Equal(preview, Cr3JpegExtractor.ExtractLargestJpeg(path));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, Cr3JpegExtractor.ExtractUncompressedRgbPreview(path)!.Value.Pixels);
        Assert.Equal(8, Cr3JpegExtractor.ReadOrientationFromTiff(path));
        // The path names no file, so the orientation 8 has to come from the head bytes that the
        // first call returned.
        Assert.Equal(8, Cr3JpegExtractor.ReadContainerOrientation("missing.dng", false, head));
        Assert.True(head!.Length < new FileInfo(path).Length);
    }

    [Fact]
    public async Task Exif_values_are_read_from_the_tiff_block_and_formatted()
    {
        string path = Dng(out _);

        var v = ExifReader.ExtractRaw(path, ".dng")!;
        // The rationals 28/10 and 1/250 give the aperture 2.8 and 0.004 s, and the sub-second "5"
        // adds 500 ms to the date.
        Assert.Equal(("Pentax K-1", 2.8, 0.004, 400), (v.Camera, v.Aperture, v.ShutterSeconds, v.Iso));
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, 500), v.DateTaken);

        var shown = await new ExifReader().ReadAsync(path);
        // ReadAsync formats the same values for display, with the shutter shown as the fraction
        // 1/250.
        Assert.Equal(("f/2.8", "1/250 s", "400", "2024-05-06 07:08:09"), (shown.Aperture, shown.ShutterSpeed, shown.Iso, shown.DateTaken));
        Assert.Equal(("2 s", "50 mm"), (ExifReader.FormatShutter(2), ExifReader.FormatFocalLength(50)));
    }

    [Fact]
    public void Cr3_box_tree_gives_preview_full_size_frame_and_orientation()
    {
        byte[] cmt1 = Tiff((true, [(0x112, 3, 6u)])), prvw = Jpeg(100), full = Jpeg(400);
        byte[] ftyp = Box("ftyp", "crx "u8.ToArray());
        byte[] preview = Box("uuid", PreviewUuid, new byte[8],
            Box("PRVW", new byte[6], BE16(300), BE16(200), new byte[2], BE32(prvw.Length), prvw));
        // Moov is a function because moov has to hold the absolute offset of the full-size JPEG,
        // which lies after moov; co64 writes that offset as a zero high word followed by the low
        // word.
        byte[] Moov(long fullAt) => Box("moov",
            Box("uuid", CanonUuid, Box("CMT1", cmt1)),
            Box("trak", Box("mdia", Box("minf", Box("stbl",
                Box("stsd", new byte[8], Box("CRAW", new byte[24], BE16(600), BE16(400), new byte[50], Box("JPEG", new byte[4]))),
                Box("stsz", new byte[4], BE32(full.Length), BE32(1)),
                Box("co64", new byte[4], BE32(1), BE32(0), BE32(fullAt)))))));
        // The offset field has a fixed width, so Moov(0) is as long as the final moov. The JPEG
        // starts after ftyp, moov, the preview box and the 8-byte mdat header.
        long at = ftyp.Length + Moov(0).Length + preview.Length + 8;
        string path = Write("a.cr3", [.. ftyp, .. Moov(at), .. preview, .. Box("mdat", full)]);

        var p = Cr3JpegExtractor.ExtractPreviewWithDims(path)!;
        // The preview JPEG comes back with the CMT1 TIFF as its head.
        Assert.Equal([.. prvw, .. cmt1], [.. p.Jpeg, .. p.Head!]);
        // The native size is the 600×400 of the CRAW entry, not the 300×200 written in PRVW.
        Assert.Equal((600, 400), (p.NativeW, p.NativeH));
        Assert.Equal(full, Cr3JpegExtractor.ExtractFullSizeJpeg(path, out var head, out var previewJpeg, out bool fit));
        Assert.Equal([.. cmt1, .. prvw], [.. head!, .. previewJpeg!]);
        Assert.True(fit);
        Assert.Equal(6, Cr3JpegExtractor.ReadOrientationFromCr3(path));
        Assert.Equal(6, Cr3JpegExtractor.ReadContainerOrientation("missing.cr3", true, head));
    }

    [Fact]
    public void Raf_preview_is_found_through_its_header_and_its_exif_read_from_the_jpeg()
    {
        byte[] jpeg = Jpeg(50, exif: Tiff((true, [(0x10F, 2, "FUJIFILM"), (0x110, 2, "X-T5")])));
        byte[] header = new byte[100];
        "FUJIFILMCCD-RAW"u8.CopyTo(header);
        // At offset 84 the header gives the JPEG's start, right after the 100-byte header, and at
        // 88 its length.
        BE32(100).CopyTo(header, 84);
        BE32(jpeg.Length).CopyTo(header, 88);
        string path = Write("a.raf", [.. header, .. jpeg]);

        Assert.Equal(jpeg, RafJpegExtractor.ExtractPreviewJpeg(path));
        var v = ExifReader.ExtractRaw(path, ".raf")!;
        // The size 32×16 is the frame size of the JPEG, and the camera joins Make and Model.
        Assert.Equal(("FUJIFILM X-T5", 32, 16), (v.Camera, v.PixelWidth, v.PixelHeight));
    }

    [Fact]
    public void Thumbnail_decode_width_fits_the_long_edge_and_never_upscales()
    {
        Assert.Equal(256, BitmapHelper.ClampDecodeWidth(6000, 4000, 256));
        // In portrait the long edge is the height, so the width becomes 4000 × 256 / 6000 ≈ 170.7,
        // rounded to 171.
        Assert.Equal(171, BitmapHelper.ClampDecodeWidth(4000, 6000, 256));
        // An image narrower than the target keeps its 200 px width.
        Assert.Equal(200, BitmapHelper.ClampDecodeWidth(200, 100, 256));
    }
}
