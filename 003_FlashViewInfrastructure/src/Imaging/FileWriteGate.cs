using System.Collections.Concurrent;

namespace FlashView.Infrastructure.Imaging;

/// <summary>
/// Per-file lock objects that serialize concurrent writers of the same target file.
/// Keys are full paths compared case-insensitively.
/// </summary>
public static class FileWriteGate
{
    /// <summary>Lock object for <paramref name="path"/>. Falls back to the path as given when it
    /// can't be made absolute.</summary>
    public static object For(string path)
    {
        string key;
        try
        {
            key = Path.GetFullPath(path);
        }
        catch
        {
            // A path that can't be resolved locks on its raw text.
            key = path;
        }
        // Entries are never removed, and under a race every caller still receives the one object
        // stored for the key.
        return _gates.GetOrAdd(key, _ => new object());
    }

    private static readonly ConcurrentDictionary<string, object> _gates =
        new(StringComparer.OrdinalIgnoreCase);
}
