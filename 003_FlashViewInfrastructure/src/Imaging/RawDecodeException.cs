namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Ein RAW war nicht ladbar, weil kein eingebettetes JPEG gefunden wurde.
/// </summary>
public sealed class RawDecodeException : System.Exception
{
    public string Path { get; }

    public RawDecodeException(string path)
        : base($"No embedded JPEG found in RAW: {path}")
    {
        // Kept separately so handlers can get the file without parsing the message.
        Path = path;
    }
}
