using System.Windows.Media.Imaging;

namespace FlashView.App.Services;

/// <summary>A thumbnail from <see cref="ThumbCache.GetThumb"/> with the source's native size;
/// <c>IsFallback</c> marks a cached thumb of another edge standing in for the requested one.</summary>
public readonly record struct ThumbCacheResult(BitmapSource Thumb, int NativeW, int NativeH, bool IsFallback = false);
