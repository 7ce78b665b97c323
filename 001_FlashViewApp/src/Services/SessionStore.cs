using System.Text.Json;
using FlashView.App.ViewModels;

namespace FlashView.App.Services;

/// <summary>What the main window remembers between runs: the folders, the panels and the window's place.</summary>
public sealed class SessionSnapshot
{
    public string? LibraryRoot { get; set; }
    public string? RootPath { get; set; }
    // Subfolders are listed unless the user turned it off, as the view model starts.
    public bool Recursive { get; set; } = true;
    public bool TreeVisibleInGrid { get; set; } = true;
    public bool TreeVisibleInLoupe { get; set; }
    public string? CurrentImagePath { get; set; }

    /// <summary>The normal (un-maximized) bounds; a width of 0 means none were saved.</summary>
    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    public bool IsGridMode { get; set; } = true;

    /// <summary>A <see cref="RawFilterMode"/> name; older snapshots have only <see cref="HideRaw"/>.</summary>
    public string? RawMode { get; set; }
    public bool HideRaw { get; set; }
    public double FolderPanelWidth { get; set; } = 240;
}

/// <summary>
/// Keeps the <see cref="SessionSnapshot"/> as session.json in the app data folder. Save runs on a pool
/// thread while the window debounces, and once more on close; the lock keeps the two writes apart.
/// </summary>
public static class SessionStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private static readonly object Gate = new();

    private static string DefaultPath => Path.Combine(AppPaths.AppDataDir, "session.json");

    public static SessionSnapshot Load() => Load(DefaultPath);

    public static void Save(SessionSnapshot snapshot) => Save(snapshot, DefaultPath);

    /// <summary>A missing or unreadable file gives a fresh session.</summary>
    internal static SessionSnapshot Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<SessionSnapshot>(File.ReadAllText(path), JsonOpts) ?? new SessionSnapshot();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Session not readable, a fresh one is used ({path})", ex);
        }
        return new SessionSnapshot();
    }

    internal static void Save(SessionSnapshot snapshot, string path)
    {
        try
        {
            lock (Gate) AtomicFile.WriteAllText(path, JsonSerializer.Serialize(snapshot, JsonOpts));
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Session not saved ({path})", ex);
        }
    }

    /// <summary>The saved RAW filter; a snapshot from before RawMode falls back to its HideRaw flag.</summary>
    public static RawFilterMode ResolveRawMode(SessionSnapshot snapshot)
        => Enum.TryParse(snapshot.RawMode, out RawFilterMode mode)
            ? mode
            : snapshot.HideRaw ? RawFilterMode.Hide : RawFilterMode.Show;
}
