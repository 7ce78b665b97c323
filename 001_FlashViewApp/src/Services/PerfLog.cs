namespace FlashView.App.Services;

/// <summary>
/// Timing events of the decode, thumbnail and navigation paths. They feed <see cref="Live"/>, the
/// figures of the perf overlay (shown with FLASHVIEW_PERF_OVERLAY=1), and with a verbose log one
/// log line each.
/// </summary>
public static class PerfLog
{
    public static bool OverlayEnabled { get; } = Environment.GetEnvironmentVariable("FLASHVIEW_PERF_OVERLAY") == "1";

    public static PerfLiveStats Live { get; } = new();

    /// <summary>A decode finished; one served from a cache counts as a hit and not as a decode time.</summary>
    public static void DecodeCompleted(string phase, string path, long ms, int w, int h, bool FromCache = false)
    {
        Live.RecordDecode(ms, FromCache);
        Trace($"decode {phase} {ms} ms {w}x{h}{(FromCache ? " cached" : "")} {path}");
    }

    public static void Thumb(string stage, string path, long ms)
    {
        Live.RecordThumb(ms);
        Trace($"{stage} {ms} ms {path}");
    }

    public static void Viewport(int first, int last, bool restarted, string reason)
    {
        if (restarted) Live.RecordViewportRestart();
        Trace($"viewport {first}-{last} {reason}");
    }

    /// <summary>Time from a thumbnail scrolling into view until its image shows.</summary>
    public static void VisibilityLatency(long ms, string path)
    {
        Live.RecordVisibility(ms);
        Trace($"visible {ms} ms {path}");
    }

    /// <summary>Time from a navigation key until the image shows.</summary>
    public static void NavLatency(string outcome, long ms, string path)
    {
        Live.RecordNavLatency(ms);
        Trace($"nav {outcome} {ms} ms {path}");
    }

    private static void Trace(string line)
    {
        if (AppLog.IsVerbose) AppLog.Info("perf " + line);
    }
}
