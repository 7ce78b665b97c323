using System.Windows.Media.Imaging;

namespace FlashView.App.Services;

public static class BitmapBytes
{
    /// <summary>The memory a bitmap's pixels take (stride times height); 0 for none.</summary>
    public static long Of(BitmapSource? bitmap)
        => bitmap is null ? 0 : (bitmap.PixelWidth * (long)bitmap.Format.BitsPerPixel + 7) / 8 * bitmap.PixelHeight;
}
