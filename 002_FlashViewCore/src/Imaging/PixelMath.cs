using System;
using System.Threading.Tasks;

namespace FlashView.Core.Imaging;

/// <summary>
/// Luma-/Farbformel-Helfer: BT.601- und BT.709-Luma, die Umrechnung von BGRA
/// nach Y'CbCr (BT.601) und die sRGB-Kodierkurve.
/// </summary>
internal static class PixelMath
{
    /// <summary>BT.601-Luma (SDTV): 0.299*R + 0.587*G + 0.114*B.</summary>
    public static float Luma601(float r, float g, float b) => 0.299f * r + 0.587f * g + 0.114f * b;

    /// <summary>BT.709-Luma (HDTV/sRGB): 0.2126*R + 0.7152*G + 0.0722*B.</summary>
    public static float Luma709(float r, float g, float b) => 0.2126f * r + 0.7152f * g + 0.0722f * b;

    /// <summary>BGRA (0..255 je Byte) -> Y'/Cb/Cr (jeweils 0..1) nach BT.601:
    /// Y' als Luma601, Cb = 0,564*(B-Y') + 0,5, Cr = 0,713*(R-Y') + 0,5.
    /// Parallel je Zeile.</summary>
    public static void BgraToYCbCr601(byte[] bgra, int width, int height, float[] y, float[] cb, float[] cr)
    {
        // Rows are independent and each writes only its own index range, so they need no locking.
        Parallel.For(0, height, row =>
        {
            // Assumes tightly packed rows with a stride of exactly width*4 bytes and output arrays
            // of at least width*height entries.
            int rowBase = row * width;
            int rowStart = rowBase * 4;
            int rowEnd = rowStart + width * 4;
            for (int p = rowStart, i = rowBase; p < rowEnd; p += 4, i++)
            {
                float b = bgra[p] / 255f;
                float g = bgra[p + 1] / 255f;
                float r = bgra[p + 2] / 255f;
                float lum = Luma601(r, g, b);
                y[i] = lum;
                // Cb and Cr are offset by 0.5 so a neutral grey maps to 0.5, e.g. white gives
                // Y'=1, Cb=0.5, Cr=0.5.
                cb[i] = (b - lum) * 0.564f + 0.5f;
                // 0.713 scales R minus Y' into roughly -0.5..0.5 before the offset.
                cr[i] = (r - lum) * 0.713f + 0.5f;
            }
        });
    }

    /// <summary>sRGB-Kodierkurve fuer lineare Werte 0..1: linear x 12,92 bis
    /// zur Schwelle 0,0031308, darueber 1,055*x^(1/2,4) - 0,055.</summary>
    public static float SrgbEncodeCurve(float linear)
        => linear <= 0.0031308f ? 12.92f * linear : 1.055f * MathF.Pow(linear, 1f / 2.4f) - 0.055f;
}
