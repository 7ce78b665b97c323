using System.IO;
using FlashView.Core.Domain;

namespace FlashView.App.Services;

/// <summary>
/// Decides which file an image decoder opens for a given catalog entry. An uncommitted RAW
/// develop points an entry's RenderPath at a render artifact: the viewer draws the developed
/// preview only while the artifact actually exists, so a missing/moved artifact degrades to the
/// entry's own path instead of failing. Pure and stateless, so thumbnail and filmstrip work can
/// safely call it off the UI thread.
/// </summary>
internal static class RenderBinding
{
    /// <summary>Path an image decoder should open for <paramref name="entry"/>.</summary>
    public static string DecodeSourceFor(ImageEntry entry)
    {
        var render = entry.RenderPath;
        // Only a RenderPath that is set but missing falls back to Path; otherwise DisplayPath is
        // opened.
        return render == null || File.Exists(render) ? entry.DisplayPath : entry.Path;
    }

    /// <summary>Path + stamp an image decoder should source <paramref name="entry"/> from. The
    /// stamp comes from the same source as the path, keying the decode cache by the render
    /// artifact while it is in use.</summary>
    public static (string Path, FileStamp Stamp) DecodeSourceWithStamp(ImageEntry entry)
    {
        var render = entry.RenderPath;
        // The stamp follows the chosen file, so a decode cached from the artifact is never reused
        // for the original. Existence is checked on every call.
        return render != null && File.Exists(render)
            ? (render, new FileStamp(entry.RenderModifiedUtc.UtcTicks, entry.RenderSizeBytes))
            : (entry.Path, new FileStamp(entry.ModifiedUtc.UtcTicks, entry.FileSizeBytes));
    }
}
