/*
 * Collects the perf overlay's figures under one lock, so writers on any thread never interleave
 * their updates. Each Record method stores the last value, a count, and for the timed paths an
 * average over a bounded queue built by Push. Decodes and grid entries both feed the one hit and
 * miss tally through CountHit. The navigation rate keeps timestamps and drops the ones older than
 * a second, both when one is recorded and when the rate is read.
 */
namespace FlashView.App.Services;

/// <summary>
/// The perf overlay's figures, written from any thread and read on its timer tick. The averages
/// are over the last 20 values; the cache counts take both decodes served from a cache and grid
/// thumbnails already loaded when they scroll into view.
/// </summary>
public sealed class PerfLiveStats
{
    private const int Window = 20;
    private readonly object _gate = new();
    private readonly Queue<long> _decodes = new();
    private readonly Queue<long> _visibility = new();
    private readonly Queue<long> _navLatency = new();
    private readonly Queue<long> _navTimes = new();

    /// <summary>Set by the overlay from the view model's caches.</summary>
    public int PreviewCount { get; set; }
    public int FullResCount { get; set; }

    public long LastDecodeMs { get; private set; }
    public long AvgDecodeMs { get; private set; }
    public int CacheHits { get; private set; }
    public int CacheMisses { get; private set; }
    /// <summary>
    /// Gives 0 before any hit or miss is counted; with 3 hits and 1 miss it gives 75.0.
    /// </summary>
    public double HitRate => CacheHits + CacheMisses == 0 ? 0 : 100.0 * CacheHits / (CacheHits + CacheMisses);
    public long LastThumbMs { get; private set; }
    public int ThumbCount { get; private set; }
    public int ViewportRestarts { get; private set; }
    public long LastVisibilityMs { get; private set; }
    public long AvgVisibilityMs { get; private set; }
    public int VisibilityCount { get; private set; }
    public long LastNavLatencyMs { get; private set; }
    public long AvgNavLatencyMs { get; private set; }
    public int NavLatencyCount { get; private set; }

    /// <summary>Navigations in the last second.</summary>
    public double NavPerSec
    {
        // Pruning here as well lets the rate fall to 0 one second after the last navigation, even
        // when no new navigation is recorded.
        get { lock (_gate) { DropOldNavs(); return _navTimes.Count; } }
    }

    public void RecordNav()
    {
        lock (_gate)
        {
            _navTimes.Enqueue(Environment.TickCount64);
            DropOldNavs();
        }
    }

    public void RecordGridEnter(bool loaded)
    {
        lock (_gate) CountHit(loaded);
    }

    internal void RecordDecode(long ms, bool fromCache)
    {
        lock (_gate)
        {
            CountHit(fromCache);
            // A cached decode only counts as a hit, so its near-zero time never lowers
            // LastDecodeMs or the average.
            if (fromCache) return;
            LastDecodeMs = ms;
            AvgDecodeMs = Push(_decodes, ms);
        }
    }

    internal void RecordThumb(long ms)
    {
        lock (_gate) { LastThumbMs = ms; ThumbCount++; }
    }

    internal void RecordViewportRestart()
    {
        lock (_gate) ViewportRestarts++;
    }

    internal void RecordVisibility(long ms)
    {
        lock (_gate) { LastVisibilityMs = ms; AvgVisibilityMs = Push(_visibility, ms); VisibilityCount++; }
    }

    internal void RecordNavLatency(long ms)
    {
        lock (_gate) { LastNavLatencyMs = ms; AvgNavLatencyMs = Push(_navLatency, ms); NavLatencyCount++; }
    }

    private void CountHit(bool hit)
    {
        if (hit) CacheHits++; else CacheMisses++;
    }

    private void DropOldNavs()
    {
        // TickCount64 is in milliseconds. The timestamps are enqueued in time order, so the loop
        // stops at the first one from the last second.
        long cutoff = Environment.TickCount64 - 1000;
        while (_navTimes.Count > 0 && _navTimes.Peek() < cutoff) _navTimes.Dequeue();
    }

    private static long Push(Queue<long> window, long ms)
    {
        window.Enqueue(ms);
        // Keeps at most Window values, dropping the oldest first.
        if (window.Count > Window) window.Dequeue();
        // The average is truncated toward zero, so the values 10 and 11 give 10.
        return (long)window.Average();
    }
}
