using System.Windows.Media.Imaging;
using FlashView.Core.Abstractions;
using FlashView.Core.Navigation;
using FlashView.Infrastructure.Psd;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// The image decoder of the loupe, the clipboard and the export: JPEG, PNG, HEIC and TIFF through
/// WIC, RAW files through their embedded preview (<see cref="RawPreviewSource"/>), PSD through its
/// composite. The result is upright (EXIF orientation applied) and frozen; its native size is the
/// full image's, also upright.
/// </summary>
public sealed class WicJpegDecoder : IImageDecoder
{
    /// <summary>
    /// Decodes at <paramref name="maxWidth"/> upright pixels wide (never wider than the image), or at
    /// full size when it is null. A RAW decoded at full size takes a CR3's full-size frame instead of
    /// its preview. Throws <see cref="CodecMissingException"/> when the HEIF codec is not installed and
    /// <see cref="RawDecodeException"/> when a RAW has no preview.
    /// </summary>
    public Task<DecodedImage> DecodeAsync(string path, int? maxWidth = null, CancellationToken ct = default)
        => Task.Run(() => Decode(path, maxWidth, ct), ct);

    private static DecodedImage Decode(string path, int? maxWidth, CancellationToken ct)
    {
        string ext = Path.GetExtension(path);
        if (SupportedFormats.Tier2Extensions.Contains(ext)) return DecodeRaw(path, ext, maxWidth);
        if (SupportedFormats.IsPsd(ext))
        {
            var full = PsdImageSource.Decode(path, ct);
            return Upright(BitmapHelper.ScaleToWidth(full, maxWidth ?? 0), 1, full.PixelWidth, full.PixelHeight);
        }
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 32 * 1024);
            var frame = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            int orientation = OrientationHelper.ReadFromMetadata(frame.Metadata as BitmapMetadata);
            int w = frame.PixelWidth, h = frame.PixelHeight;
            fs.Position = 0;
            return Upright(BitmapHelper.LoadJpeg(fs, DecodeWidth(w, h, orientation, maxWidth)), orientation, w, h);
        }
        catch (Exception ex) when (CodecMissingException.IsMissingCodec(ex, ext))
        {
            throw new CodecMissingException(path);
        }
    }

    private static DecodedImage DecodeRaw(string path, string ext, int? maxWidth)
    {
        var choice = RawPreviewSource.Resolve(path, ext, cr3FullSize: maxWidth is null);
        BitmapSource bmp;
        int w, h;
        if (choice.Jpeg is byte[] jpeg)
        {
            using var ms = new MemoryStream(jpeg, false);
            var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            (w, h) = (frame.PixelWidth, frame.PixelHeight);
            ms.Position = 0;
            bmp = BitmapHelper.LoadJpeg(ms, DecodeWidth(w, h, choice.Orientation, maxWidth));
        }
        else
        {
            var rgb = choice.Rgb!.Value;
            (w, h) = (rgb.Width, rgb.Height);
            bmp = BitmapHelper.ScaleToWidth(BitmapHelper.FromRgb24(rgb.Pixels, w, h), DecodeWidth(w, h, choice.Orientation, maxWidth));
        }
        // The container knows the size of the full image where the preview is smaller.
        if (choice.FullW > 0 && choice.FullH > 0) (w, h) = (choice.FullW, choice.FullH);
        else if (choice.RafNativeW > 0 && choice.RafNativeH > 0) (w, h) = (choice.RafNativeW, choice.RafNativeH);
        return Upright(bmp, choice.Orientation, w, h);
    }

    /// <summary>The stored width to decode at so the upright image is <paramref name="maxWidth"/> wide;
    /// 0 (full size) when no width is asked or the image is narrower.</summary>
    private static int DecodeWidth(int w, int h, int orientation, int? maxWidth)
    {
        if (maxWidth is not > 0 || w <= 0 || h <= 0) return 0;
        // Orientations 5..8 turn the image a quarter, so the upright width is the stored height.
        if (orientation is >= 5 and <= 8)
            return maxWidth < h ? Math.Max(1, (int)Math.Round((double)w * maxWidth.Value / h)) : 0;
        return maxWidth < w ? maxWidth.Value : 0;
    }

    private static DecodedImage Upright(BitmapSource bmp, int orientation, int nativeW, int nativeH)
    {
        var upright = OrientationHelper.Apply(bmp, orientation);
        if (!upright.IsFrozen) upright.Freeze();
        bool turned = orientation is >= 5 and <= 8;
        return new DecodedImage(upright.PixelWidth, upright.PixelHeight, upright)
        {
            NativeWidth = turned ? nativeH : nativeW,
            NativeHeight = turned ? nativeW : nativeH,
        };
    }
}
