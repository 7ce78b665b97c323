using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// EXIF orientation (tag 274) for WPF bitmaps: read from WIC metadata, and applied to the pixels.
/// </summary>
public static class OrientationHelper
{
    // JPEG keeps the tag in its APP1 block; TIFF and HEIF keep it in the IFD at the root.
    private static readonly string[] Queries = ["/app1/ifd/{ushort=274}", "/ifd/{ushort=274}"];

    /// <summary>The orientation 1..8 from the metadata; 1 when it is missing, unreadable or out of range.</summary>
    public static int ReadFromMetadata(BitmapMetadata? metadata)
    {
        if (metadata is null) return 1;
        foreach (var query in Queries)
        {
            try
            {
                int o = metadata.GetQuery(query) switch { ushort s => s, uint u => (int)u, _ => 0 };
                if (o is >= 1 and <= 8) return o;
            }
            catch
            {
                // A format without that metadata path throws; the next path is tried.
            }
        }
        return 1;
    }

    /// <summary>
    /// Shows <paramref name="source"/> in EXIF orientation <paramref name="orientation"/>: mirrored
    /// horizontally for 2, 4, 5 and 7, then turned clockwise (see OrientationMath). 1 and unknown
    /// values return the source itself; every other result is frozen.
    /// </summary>
    public static BitmapSource Apply(BitmapSource source, int orientation)
    {
        if (orientation is < 2 or > 8) return source;
        var transform = new TransformGroup();
        if (orientation is 2 or 4 or 5 or 7) transform.Children.Add(new ScaleTransform(-1, 1));
        int turns = orientation switch { 3 or 4 => 2, 6 or 7 => 1, 5 or 8 => 3, _ => 0 };
        if (turns > 0) transform.Children.Add(new RotateTransform(turns * 90));
        var result = new TransformedBitmap(source, transform);
        result.Freeze();
        return result;
    }
}
