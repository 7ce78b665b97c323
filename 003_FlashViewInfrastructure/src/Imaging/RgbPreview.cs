namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// RGB preview pixel buffer with its dimensions.
/// </summary>
public readonly record struct RgbPreview(byte[] Pixels, int Width, int Height);
