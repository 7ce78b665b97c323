/*
 * Builds a small PSD byte by byte and checks that its header, image resources, embedded EXIF and
 * raw composite are read. It also checks that the EXIF written for a bake reads back under a
 * non-Gregorian culture. The EXIF is itself a TIFF block, stored inside an image resource.
 */
using System.Globalization;
using System.Text;
using FlashView.Infrastructure.Imaging;
using FlashView.Infrastructure.Psd;
using static FlashView.Tests.Infrastructure.Fixtures;

namespace FlashView.Tests.Infrastructure;

public class PsdTests
{
    /// <summary>
    /// An image resource is made of the signature, the id, an empty name padded to two bytes, the
    /// size, the data, and one pad byte when the size is odd so the next resource starts on an even
    /// offset.
    /// </summary>
    private static byte[] Resource(int id, byte[] data)
        => [.. "8BIM"u8, .. BE16(id), 0, 0, .. BE32(data.Length), .. data, .. data.Length % 2 == 1 ? new byte[1] : []];

    [Fact]
    public void Psd_header_resources_exif_and_raw_composite_are_read()
    {
        byte[] exif = Tiff(
            (true, [(0x10F, 2, "NIKON"), (0x112, 3, 3u), (0x8769, 4, new Ifd(1))]),
            (false, [(0x9003, 2, "2023:01:02 03:04:05"), (0x9291, 2, "25")]));
        // Version info holds version 1, the has-real-merged-data flag set, and a writer name of 4
        // UTF-16 characters; the flag and the name come back as HasRealMergedData and Writer.
        byte[] version = [0, 0, 0, 1, 1, .. BE32(4), .. Encoding.BigEndianUnicode.GetBytes("Test")];
        byte[] resources = [.. Resource(1058, exif), .. Resource(1057, version)];
        byte[] psd =
        [
            .. "8BPS"u8, 0, 1, 0, 0, 0, 0, 0, 0, 0, 3, .. BE32(1), .. BE32(2), 0, 8, 0, 3,
            .. BE32(0), .. BE32(resources.Length), .. resources, .. BE32(0),
            0, 0, 10, 40, 20, 50, 30, 60, // raw composite: the R, G and B rows of a 2×1 image
        ];
        string path = Write("a.psd", psd);
        using var fs = File.OpenRead(path);

        var info = PsdReader.ReadInfo(fs);
        Assert.Equal((2, 1, 3, true, "Test"), (info.Header.Width, info.Header.Height, info.Orientation, info.HasRealMergedData, info.Writer));
        Assert.Null(info.RejectReason());
        Assert.Equal("NIKON", PsdExif.ReadAscii(info.Exif!, PsdExif.MakeTag));
        // The sub-second string "25" adds 250 ms to the capture time.
        Assert.Equal(new DateTime(2023, 1, 2, 3, 4, 5, 250), PsdExif.ReadCaptureDateTime(info.Exif!));
        // The planar rows R 10,40, G 20,50 and B 30,60 become two BGR32 pixels, 30,20,10,0 and
        // 60,50,40,0, with the fourth byte zero.
        Assert.Equal([30, 20, 10, 0, 60, 50, 40, 0], PsdReader.DecodeToBgr32(fs, info, default));
        Assert.Equal(("NIKON", 2), (ExifReader.ExtractTyped(path)!.Camera, ExifReader.ExtractTyped(path)!.PixelWidth));

        // The date written for a bake does not follow the user's calendar (Thai: the year 2566).
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try { Assert.Equal(new DateTime(2023, 1, 2, 3, 4, 5), PsdExif.ReadCaptureDateTime(PsdExif.Build(new DateTime(2023, 1, 2, 3, 4, 5), "", ""))); }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
