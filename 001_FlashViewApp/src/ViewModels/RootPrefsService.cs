/*
 * Moves per-root preferences between settings and host: ApplyForRoot pushes a root's stored prefs
 * into the host, and PersistCurrent saves the host's current prefs under its key.
 */
using FlashView.App.Services;

namespace FlashView.App.ViewModels;

public sealed class RootPrefsService
{
    private readonly IRootPrefsHost _host;
    private readonly AppSettings _settings;

    public RootPrefsService(IRootPrefsHost host, AppSettings settings)
    {
        _host = host;
        _settings = settings;
    }

    public void ApplyForRoot(string rootPath)
    {
        RootPrefs prefs = _settings.GetPrefsForRoot(rootPath);
        _host.ApplyPrefs(prefs);
    }

    public void PersistCurrent()
    {
        string key = _host.Key;
        // With a null or empty key there is no root to store under, so nothing is written.
        if (string.IsNullOrEmpty(key)) return;
        _settings.SetPrefsForRoot(key, _host.CaptureCurrent());
        _settings.Save();
    }

    public void Flush() => PersistCurrent();
}
