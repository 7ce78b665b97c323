using System.Windows.Media.Imaging;
using FlashView.Core.Domain;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// A gallery thumbnail with the display size of the full image (after orientation), and its EXIF
/// when it was asked for.
/// </summary>
public sealed record ThumbDecodeResult(BitmapSource Thumb, int NativeW, int NativeH)
{
    public ExifValues? Exif { get; init; }
}
