using System.Diagnostics;

namespace FlashView.App.Services;

/// <summary>
/// The start's rules: what the command line opens, and which processes the "Single window" setting
/// closes.
/// </summary>
internal static class StartRules
{
    /// <summary>
    /// The first argument ("Open with" passes the file): an existing file opens as the image, an
    /// existing folder as the root. Nothing, or a path that does not exist, opens neither, so the
    /// saved session is restored.
    /// </summary>
    public static (string? ImagePath, string? Root) FromArgs(IReadOnlyList<string> args)
    {
        if (args.Count == 0) return (null, null);
        string arg = args[0];
        if (File.Exists(arg)) return (Path.GetFullPath(arg), null);
        if (Directory.Exists(arg)) return (null, Path.GetFullPath(arg));
        return (null, null);
    }

    /// <summary>Another FlashView process in this user's session; the own process never counts.</summary>
    public static bool IsOtherInstance(int id, int sessionId, int ownId, int ownSessionId)
        => id != ownId && sessionId == ownSessionId;

    /// <summary>
    /// "Single window": asks every other FlashView of this user to close, as its close button
    /// would, so it still saves its session. Does not wait for them.
    /// </summary>
    public static void CloseOtherInstances()
    {
        using var own = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcessesByName(own.ProcessName))
        {
            using (p)
            {
                try
                {
                    if (IsOtherInstance(p.Id, p.SessionId, own.Id, own.SessionId) && p.CloseMainWindow())
                        AppLog.Info($"Single window: asked process {p.Id} to close");
                }
                catch (Exception ex) { AppLog.Warn($"Single window: process {p.Id} not closed", ex); }
            }
        }
    }
}
