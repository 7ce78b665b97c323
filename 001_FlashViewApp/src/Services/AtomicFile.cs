using System.Text;
using FlashView.Infrastructure.FileSystem;

namespace FlashView.App.Services;

/// <summary>
/// Writes a file whole or not at all: the bytes go to the sibling tmp (StrandedTmp.For) and are
/// swapped over the target (FileSwap) only when complete, so a reader never sees half a file.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string text) => Write(path, s => s.Write(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// <paramref name="write"/> fills the tmp; it may still read the old <paramref name="path"/>.
    /// A failing write leaves the target untouched and drops the tmp.
    /// </summary>
    public static void Write(string path, Action<Stream> write)
    {
        string tmp = StrandedTmp.For(path);
        try
        {
            using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
            write(fs);
            fs.Flush(flushToDisk: true);
        }
        catch
        {
            StrandedTmp.Cleanup(tmp, path, swapping: false, targetExisted: false, out _);
            throw;
        }
        SwapIntoPlace(tmp, path);
    }

    /// <summary>
    /// Publishes a complete <paramref name="tmp"/> as <paramref name="path"/>. When the swap fails
    /// after the old target is gone, the tmp is the only copy: it is marked (so the next launch's
    /// StrandedTmp.Recover can finish) and moved into place. Any other failure drops the tmp and
    /// throws.
    /// </summary>
    public static void SwapIntoPlace(string tmp, string path)
    {
        bool targetExisted = File.Exists(path);
        try
        {
            FileSwap.SwapIntoPlace(tmp, path);
        }
        catch (Exception ex)
        {
            if (!StrandedTmp.Cleanup(tmp, path, swapping: true, targetExisted, out Exception? markerError)) throw;
            if (markerError != null) AppLog.Warn($"Swap marker not written ({tmp})", markerError);
            AppLog.Warn($"Swap failed, promoting the tmp ({path})", ex);
            File.Move(tmp, path);
            try { File.Delete(tmp + StrandedTmp.MarkerSuffix); } catch { }
        }
    }
}
