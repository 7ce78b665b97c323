namespace FlashView.Infrastructure.Raw;

/// <summary>
/// Entwicklungsfehler mit Stufe und Datei.
/// </summary>
public sealed class RawDevelopException(string path, string stage, string message)
    : Exception($"RAW-Entwicklung ({stage}) von {path} fehlgeschlagen: {message}")
{
    /// <summary>
    /// Kept apart so callers can report the file and the stage without parsing the message.
    /// </summary>
    public string Path { get; } = path;
    public string Stage { get; } = stage;
}
