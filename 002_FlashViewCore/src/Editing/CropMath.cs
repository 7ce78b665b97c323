using System;

namespace FlashView.Core.Editing;

/// <summary>Crop rectangle conversions.</summary>
public static class CropMath
{
    /// <summary>The whole pixels a pixel-space crop covers, clamped to a <paramref name="width"/> x
    /// <paramref name="height"/> image and at least 1 x 1.</summary>
    public static (int X, int Y, int Width, int Height) ToPixelRect(CropRect rect, int width, int height)
    {
        int x = Math.Clamp((int)Math.Round(rect.X), 0, Math.Max(0, width - 1));
        int y = Math.Clamp((int)Math.Round(rect.Y), 0, Math.Max(0, height - 1));
        int w = Math.Clamp((int)Math.Round(rect.Width), 1, Math.Max(1, width - x));
        int h = Math.Clamp((int)Math.Round(rect.Height), 1, Math.Max(1, height - y));
        return (x, y, w, h);
    }

    /// <summary>A normalised crop turned with its image by a quarter turn.</summary>
    public static CropRect RotateNormalized(CropRect rect, bool clockwise)
        => clockwise
            ? new CropRect(1 - rect.Y - rect.Height, rect.X, rect.Height, rect.Width)
            : new CropRect(rect.Y, 1 - rect.X - rect.Width, rect.Height, rect.Width);
}
