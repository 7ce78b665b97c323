using FlashView.Core.Editing;
using FlashView.Core.Navigation;

namespace FlashView.App.Services;

/// <summary>
/// Watches the shown folder, and its subfolders when the listing includes them, for what an
/// external editor writes back: PSDs and hand-over files (<c>{base}_ext{N}</c> images). Each change
/// is reported with its full path on a thread-pool thread; bakes, temporary files and everything
/// else are ignored.
/// </summary>
public sealed class PsdFolderWatcher : IDisposable
{
    private readonly Action<string> _onChanged;
    private FileSystemWatcher? _watcher;

    public PsdFolderWatcher(Action<string> onChanged) => _onChanged = onChanged;

    /// <summary>Watches <paramref name="folder"/>, with its subfolders when <paramref name="subfolders"/>
    /// is set, in place of the previous one; null or a missing folder stops watching.</summary>
    public void Watch(string? folder, bool subfolders)
    {
        if (_watcher is not null && string.Equals(_watcher.Path, folder, StringComparison.OrdinalIgnoreCase)
            && _watcher.IncludeSubdirectories == subfolders) return;
        _watcher?.Dispose();
        _watcher = null;
        if (folder is null || !Directory.Exists(folder)) return;
        var watcher = new FileSystemWatcher(folder)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
            IncludeSubdirectories = subfolders,
        };
        watcher.Changed += (_, e) => Report(e.FullPath);
        watcher.Created += (_, e) => Report(e.FullPath);
        // Editors often save to a temporary name and rename it over the file.
        watcher.Renamed += (_, e) => Report(e.FullPath);
        watcher.EnableRaisingEvents = true;
        _watcher = watcher;
    }

    private void Report(string path)
    {
        var name = Path.GetFileName(path);
        if (!SupportedFormats.AllExtensions.Contains(Path.GetExtension(name)) || ExternalEditNaming.IsBakeCandidate(name)) return;
        var stem = Path.GetFileNameWithoutExtension(name);
        if (ExternalEditNaming.IsPsd(name) || ExternalEditNaming.StripExtSuffix(stem) != stem) _onChanged(path);
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
    }
}
