using System.Windows.Media;
using System.Windows.Media.Imaging;
using FlashView.Infrastructure.FileSystem;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Decoding and scaling of WPF bitmaps. Every bitmap returned is frozen, so it can leave the decode
/// thread.
/// </summary>
public static class BitmapHelper
{
    /// <summary>
    /// The width to decode a stored <paramref name="nativeW"/>×<paramref name="nativeH"/> image at so
    /// that its long edge is <paramref name="targetEdge"/>; never more than the native width. 0 (decode
    /// at full size) when the size or the target is unknown.
    /// </summary>
    public static int ClampDecodeWidth(int nativeW, int nativeH, int targetEdge)
    {
        if (nativeW <= 0 || nativeH <= 0 || targetEdge <= 0) return 0;
        int longEdge = Math.Max(nativeW, nativeH);
        if (longEdge <= targetEdge) return nativeW;
        return Math.Max(1, (int)Math.Round((double)nativeW * targetEdge / longEdge));
    }

    /// <summary>Decodes the image in <paramref name="stream"/> (read whole before returning), scaled to
    /// <paramref name="decodeWidth"/> when it is above 0.</summary>
    public static BitmapSource LoadJpeg(Stream stream, int decodeWidth = 0)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = stream;
        if (decodeWidth > 0) bmp.DecodePixelWidth = decodeWidth;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    /// <summary>A bitmap over tightly packed RGB24 pixels.</summary>
    public static BitmapSource FromRgb24(byte[] pixels, int width, int height)
    {
        var bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Rgb24, null, pixels, width * 3);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Scales down to <paramref name="width"/>; a wider target or one of 0 keeps the source.</summary>
    public static BitmapSource ScaleToWidth(BitmapSource source, int width)
        => Scale(source, width <= 0 ? 1 : (double)width / source.PixelWidth);

    /// <summary>Scales down so the long edge is <paramref name="longEdge"/>; never scales up.</summary>
    public static BitmapSource ScaleToLongEdge(BitmapSource source, int longEdge)
        => Scale(source, longEdge <= 0 ? 1 : (double)longEdge / Math.Max(source.PixelWidth, source.PixelHeight));

    private static BitmapSource Scale(BitmapSource source, double scale)
    {
        if (scale >= 1) return source;
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }

    /// <summary>
    /// Decodes the file at <paramref name="path"/> at decode width <paramref name="targetEdge"/> (0 for
    /// full size). A file locked for a moment (a writer, a virus scanner) is tried again up to
    /// <paramref name="attempts"/> times with a growing pause; the last failure propagates.
    /// </summary>
    public static BitmapSource LoadWithRetry(string path, int targetEdge, int attempts)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return LoadJpeg(fs, targetEdge);
            }
            catch (Exception ex) when (attempt < attempts && FileSwap.IsTransientLock(ex))
            {
                Thread.Sleep(50 * attempt);
            }
        }
    }
}
