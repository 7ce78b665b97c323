using FlashView.Core.Editing;
using FlashView.Infrastructure.Imaging;
using static FlashView.Tests.Infrastructure.Fixtures;

namespace FlashView.Tests.Editing;

public class RotateTests
{
    [Fact]
    public void Rotating_a_RAW_turns_the_orientation_of_its_file_into_the_XMP_sidecar_and_leaves_the_file()
    {
        // A TIFF-based RAW shot upside down (orientation 3).
        byte[] bytes = Tiff((true, [(0x112, 3, 3u)]));
        string raw = Write("a.NEF", bytes);

        int current = OrientationWriter.ReadRawOrientation(raw, isCr3: false);
        Assert.Equal(3, current);
        Assert.True(OrientationWriter.TryWriteRawOrientation(raw, OrientationMath.RotateCw(current), out _));

        // The sidecar wins over the file's own tag from now on.
        Assert.Equal(8, OrientationWriter.ReadRawOrientation(raw, isCr3: false));
        Assert.True(File.Exists(Path.ChangeExtension(raw, ".xmp")));
        Assert.Equal(bytes, File.ReadAllBytes(raw));
    }

    [Fact]
    public void A_quarter_turn_moves_a_redaction_with_its_uncropped_source()
    {
        // 4000x3000 source, however it is cropped: the region turns against the source's size.
        var turned = RedactGeometry.RotateQuarterAll([new RedactRegion(1200, 900, 200, 100, 0)], 4000, 3000, true);
        Assert.Equal(new RedactRegion(2100, 1200, 100, 200, 0), turned[0]);
        Assert.Equal(new RedactRegion(1200, 900, 200, 100, 0), RedactGeometry.RotateQuarterAll(turned, 3000, 4000, false)[0]);
    }
}
