namespace FlashView.Core.Imaging;

/// <summary>EXIF tag numbers read from a JPEG's APP1 block.</summary>
public static class JpegExifExtractor
{
    public const ushort TagOrientation = 0x0112;
}
