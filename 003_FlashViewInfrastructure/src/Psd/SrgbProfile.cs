using System.IO;

namespace FlashView.Infrastructure.Psd;

/// <summary>
/// Systemweites sRGB-ICC-Profil aus dem Windows-Farbverzeichnis, einmalig geladen und gecacht.
/// Null, wenn die Datei fehlt oder nicht lesbar ist.
/// </summary>
public static class SrgbProfile
{
    private static readonly object _gate = new();
    private static byte[]? _cached;
    private static bool _tried;

    public static byte[]? TryLoad()
    {
        // The lock ensures only one thread reads the file.
        lock (_gate)
        {
            if (_tried) return _cached;
            // Set before loading, so a missing or unreadable file is never retried; later calls
            // return null without touching the disk.
            _tried = true;
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "spool", "drivers", "color", "sRGB Color Space Profile.icm");
                if (File.Exists(path)) _cached = File.ReadAllBytes(path);
            }
            catch { /* kein Profil */ }
            return _cached;
        }
    }
}
