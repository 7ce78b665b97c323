namespace FlashView.App.Services;

/// <summary>
/// A file's state for caches: last write time (UTC ticks) and size. A changed stamp means changed
/// bytes; the default stamp means unknown and matches nothing.
/// </summary>
public readonly record struct FileStamp(long MtimeTicks, long Size)
{
    public bool IsKnown => this != default;

    /// <summary>The current stamp, or the unknown one for a missing or unreadable file.</summary>
    public static FileStamp Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? new FileStamp(info.LastWriteTimeUtc.Ticks, info.Length) : default;
        }
        catch
        {
            return default;
        }
    }
}
