using System.Globalization;

namespace FlashView.App.Services.License;

/// <summary>
/// The latest time the program has seen, on the system clock or from a server (the Date header of its web
/// calls), kept in the app data folder. Expiry checks read <see cref="UtcNow"/>, so a system clock set back
/// does not extend a trial or a timed licence.
/// </summary>
internal static class ServerClock
{
    private static readonly object Gate = new();

    /// <summary>The file of the mark; tests point it at a temp folder.</summary>
    internal static string MarkPath { get; set; } = Path.Combine(AppPaths.AppDataDir, "servertime");

    /// <summary>The system clock; tests set it back.</summary>
    internal static Func<DateTime> SystemUtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>The later of the system clock and the high-water mark, which it raises to the clock.</summary>
    public static DateTime UtcNow
    {
        get
        {
            var now = SystemUtcNow();
            var mark = ReadMark();
            if (mark > now) return mark;
            Update(now);
            return now;
        }
    }

    /// <summary>Raises the high-water mark to <paramref name="utc"/>; an earlier time leaves it.</summary>
    public static void Update(DateTime utc)
    {
        lock (Gate)
        {
            if (utc <= ReadMark()) return;
            AtomicFile.WriteAllText(MarkPath, utc.Ticks.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static DateTime ReadMark()
    {
        try
        {
            return long.TryParse(File.ReadAllText(MarkPath), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
                   && ticks > 0 && ticks <= DateTime.MaxValue.Ticks
                ? new DateTime(ticks, DateTimeKind.Utc)
                : DateTime.MinValue;
        }
        catch (IOException)
        {
            return DateTime.MinValue;
        }
    }
}
