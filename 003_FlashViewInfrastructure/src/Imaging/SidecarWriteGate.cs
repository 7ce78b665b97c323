using System;
using System.Collections.Concurrent;
using System.IO;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Prozessweites Lock-Objekt pro Sidecar-Pfad, damit Schreibzugriffe auf dieselbe Sidecar-Datei
/// einander nicht überholen.
/// </summary>
public static class SidecarWriteGate
{
    /// <summary>
    /// Case-insensitive keys, so paths differing only in letter case share one lock, as on Windows
    /// file systems.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> _gates =
        new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gate für den vollen Sidecar-Pfad; nicht auflösbare Pfade werden unverändert verwendet.</summary>
    public static object For(string sidecarPath)
    {
        string key;
        try { key = Path.GetFullPath(sidecarPath); }
        catch { key = sidecarPath; }
        // Entries are never removed, so the dictionary grows by one object per distinct sidecar
        // path for the process lifetime.
        return _gates.GetOrAdd(key, static _ => new object());
    }
}
