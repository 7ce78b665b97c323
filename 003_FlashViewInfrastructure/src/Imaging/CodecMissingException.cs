using FlashView.Core.Navigation;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Decoder hat erkannt, daß das eigentliche Codec-Paket fehlt — eigener Fehlertyp,
/// damit der Aufrufer diesen Fall gesondert melden kann.
/// </summary>
public sealed class CodecMissingException : Exception
{
    private const int WincodecErrComponentNotFound = unchecked((int)0x88982F50);

    public string Path { get; }

    public CodecMissingException(string path)
        : base($"No codec available to decode: {path}")
    {
        Path = path;
    }

    /// <summary>
    /// Heuristik: HEIF/AVIF (SupportedFormats.IsHeif) + COM-HRESULT WINCODEC_ERR_
    /// COMPONENTNOTFOUND (0x88982F50) irgendwo in der InnerException-Kette. WIC gibt diesen
    /// HRESULT zurück, wenn ein Decoder ohne installiertes Codec-Paket aufgerufen wird.
    /// </summary>
    public static bool IsMissingCodec(Exception ex, string extension)
    {
        // Only HEIF/AVIF extensions are checked, so the same HRESULT from any other format never
        // counts as a missing codec.
        if (!SupportedFormats.IsHeif(extension)) return false;
        // The whole InnerException chain is walked because the COM error can be wrapped in outer
        // exceptions.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e.HResult == WincodecErrComponentNotFound) return true;
        }
        return false;
    }
}
