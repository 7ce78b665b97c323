using FlashView.Infrastructure.Imaging;

namespace FlashView.App.Services;

/// <summary>
/// The program's log: one line per message, appended to FlashView.log in the app data folder.
/// Thread-safe; a line that cannot be written is dropped, so logging never fails a caller. The
/// image layer's diagnostics (Infrastructure's ImageLog hook) come in here as Info lines.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();
    private static readonly string LogPath = Path.Combine(AppPaths.AppDataDir, "FlashView.log");

    static AppLog() => ImageLog.Info = Info;

    /// <summary>Extra diagnostic lines (navigation traces, perf events); FLASHVIEW_VERBOSE_LOG=1 turns it on.</summary>
    public static bool IsVerbose { get; set; } = Environment.GetEnvironmentVariable("FLASHVIEW_VERBOSE_LOG") == "1";

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception ex) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}"
                      + (ex is null ? "" : " | " + ex) + Environment.NewLine;
        lock (Gate)
        {
            try { File.AppendAllText(LogPath, line); } catch { /* logging must not throw */ }
        }
    }
}
