/*
 * Tests the JPEG byte helpers on a minimal hand-built file. JpegSegmentReader walks the marker
 * segments, skipping fill bytes and stopping at scan data. JpegOrientationInjector adds or
 * rewrites the orientation, and JpegExifWriter inserts an EXIF block only once. The walk test also
 * checks that HasSignature can run in the middle of an enumeration over the same stream.
 */
using FlashView.Core.Editing;
using FlashView.Core.Imaging;

namespace FlashView.Tests.Core;

public class JpegTests
{
    // SOI, APP0 (JFIF, 4 payload bytes), fill bytes before a DQT, SOS, EOI.
    private static readonly byte[] PlainJpeg =
    [
        0xFF, 0xD8,
        0xFF, 0xE0, 0x00, 0x06, (byte)'J', (byte)'F', (byte)'I', (byte)'F',
        0xFF, 0xFF, 0xFF, 0xDB, 0x00, 0x03, 0x00,
        0xFF, 0xDA, 0x00, 0x02, 0x11, 0x22,
        0xFF, 0xD9,
    ];

    [Fact]
    public void Orientation_written_into_a_jpeg_is_read_back_and_rewritten_in_place()
    {
        Assert.True(JpegOrientationInjector.TryInsertOrientation(PlainJpeg, 6, out var withExif, out _));
        Assert.Equal(6, JpegOrientationInjector.ReadOrientation(withExif));
        // The first insert grows the file by exactly 36 bytes; the second keeps the length, so the
        // new value is written into the existing block.
        Assert.Equal(PlainJpeg.Length + 36, withExif.Length);

        Assert.True(JpegOrientationInjector.TryInsertOrientation(withExif, 3, out var rewritten, out _));
        Assert.Equal(3, JpegOrientationInjector.ReadOrientation(rewritten));
        Assert.Equal(withExif.Length, rewritten.Length);
    }

    [Fact]
    public void Segment_walk_skips_fill_bytes_and_stops_at_scan_data()
    {
        var segments = JpegSegmentReader.Read(new MemoryStream(PlainJpeg)).ToList();

        Assert.Equal([0xE0, 0xDB], segments.Select(s => s.Marker));
        // APP0's marker is at 2; its data starts after the 2-byte marker and 2-byte length at 6,
        // and its length field 6 minus those 2 bytes gives 4.
        Assert.Equal(2, segments[0].MarkerStart);
        Assert.Equal(6, segments[0].DataStart);
        Assert.Equal(4, segments[0].DataLength);
        // Bytes 10 and 11 are fill, so the DQT marker is taken from the FF at 12; its length 3
        // leaves one data byte, and the SOS segment is never listed.
        Assert.Equal(12, segments[1].MarkerStart);
        Assert.Equal(segments[1].DataStart + 1, segments[1].SegmentEnd);
        Assert.Null(JpegOrientationInjector.ReadOrientation(PlainJpeg));
        // A stream that does not start with the JPEG start marker yields no segments.
        Assert.Empty(JpegSegmentReader.Read(new MemoryStream([0x89, 0x50, 0x4E, 0x47])));
    }

    [Fact]
    public void Signature_check_restores_the_stream_position_mid_walk()
    {
        var stream = new MemoryStream(PlainJpeg);
        var found = new List<bool>();
        foreach (var segment in JpegSegmentReader.Read(stream))
        {
            var s = segment;
            // HasSignature reads from the stream the walk is still using; only because it restores
            // the position does the walk go on to find the DQT segment.
            found.Add(JpegSegmentReader.HasSignature(stream, ref s, "JFIF"u8));
        }
        Assert.Equal([true, false], found);
    }

    [Fact]
    public void Exif_block_goes_in_once_and_a_second_insert_is_refused()
    {
        // A small TIFF payload; only whether the insert succeeds matters here.
        byte[] tiff = [0x49, 0x49, 0x2A, 0x00, 0x08, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
        var once = JpegExifWriter.TryInsertExif(PlainJpeg, tiff, out var error);
        Assert.NotNull(once);
        Assert.Null(error);
        // A second insert into a file that already has the block must return null and report an
        // error.
        Assert.Null(JpegExifWriter.TryInsertExif(once!, tiff, out error));
        Assert.NotNull(error);
    }
}
