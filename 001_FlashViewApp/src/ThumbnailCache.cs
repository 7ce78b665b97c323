/*
 * Keeps the grid's thumbnails in memory and feeds them to the UI in four cooperating parts.
 * Rebuild turns image entries into ThumbItems held both in Items and in a path map. UpdateViewport
 * starts RunViewportLoadAsync, whose workers decode from the visible centre outwards through
 * DecodeForViewport and queue results for DrainCompletions to apply on the dispatcher in small
 * time slices. Items with a bitmap that leave the viewport join an LRU list capped by a RAM
 * budget, and evicted ones lose their bitmap on the dispatcher. A separate long-running warm-up
 * fills the backend's disk cache, and every decode of a path is serialized by a per-path
 * SemaphoreSlim.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using FlashView.App.Services;
using FlashView.App.ViewModels;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Infrastructure.Imaging;

/// <summary>
/// Thumbnail-Gedächtnis des Grids: Viewport-Decodes mit Priorität, Disk-Vorwärmung im Hintergrund,
/// LRU-Verdrängung innerhalb eines RAM-Budgets und zeitscheibenweise Übergabe an den UI-Thread.
/// </summary>
internal sealed class ThumbnailCache
{
    /// <summary>
    /// Injected services: the dispatcher runs UI-side updates, the clock drives suppression, valve
    /// timing and delays, the backend decodes and caches thumbnails, and the review sink supplies
    /// rating metadata.
    /// </summary>
    private readonly IDispatcher _dispatcher;
    private readonly IClock _clock;
    private readonly ThumbnailBackend _backend;
    private readonly IReviewSink _reviewSink;
    /// <summary>
    /// Cancels the running viewport load; each restart puts a fresh source here, so workers of a
    /// superseded run stop claiming slots.
    /// </summary>
    private CancellationTokenSource? _viewportCts;
    /// <summary>
    /// Source of the current warm-up pass; IsWorkerActive and EnsureWorkers decide from it whether
    /// a pass is live.
    /// </summary>
    private CancellationTokenSource? _warmUpCts;
    /// <summary>
    /// ClearAllAsync awaits this task and _warmUpTask before it drops any bitmaps.
    /// </summary>
    private Task? _viewportTask;
    private Task? _warmUpTask;

    // RAM-Budget für Grid-Bitmaps; 0 = unbegrenzt.
    private long _budgetBytes;
    /// <summary>
    /// Sum of the byte counts recorded in _lruBytes; every read and write happens under _lruLock.
    /// </summary>
    private long _trackedBytes;
    /// <summary>
    /// Number of viewport worker tasks per run; HalfWorkerCount is derived from it.
    /// </summary>
    private readonly int _workerCount;
    private readonly int _decodeParallelism;
    private readonly int _helperCount;
    /// <summary>
    /// When false, entries flagged as cloud-only are skipped by viewport workers, helpers, warm-up
    /// and ApplyEntries.
    /// </summary>
    private bool _allowCloud;

    /// <summary>
    /// Number of item ranks one viewport run covers beyond its start, before the viewport limit is
    /// applied.
    /// </summary>
    internal const int ReadAheadWindow = 5000;

    /// <summary>
    /// Clock ticks until which CancelWorkers is ignored and slow disk warms back off longer.
    /// </summary>
    private long _suppressUntilTicks;

    // GC-Ventil v2: voller Zyklus, sobald das Working-Set das 1,5-fache Budget übersteigt.
    private const double GcValveFactor = 1.5;
    /// <summary>
    /// Minimum gap between two working-set checks of the GC valve in RemovePressure.
    /// </summary>
    private static readonly long GcValveIntervalTicks = TimeSpan.FromSeconds(15).Ticks;
    /// <summary>
    /// Flag, 0 or 1, that keeps a second forced collection from starting while one is running.
    /// </summary>
    private int _gcValveRunning;
    /// <summary>
    /// Clock ticks of the last valve check; the compare-exchange on it lets one thread per interval
    /// do the check.
    /// </summary>
    private long _gcValveLastRunTicks;
    /// <summary>
    /// Running total of bytes reported through GC.AddMemoryPressure, minus those removed.
    /// </summary>
    private long _memoryPressureBytes;

    /// <summary>
    /// Viewport restarts closer together than this are folded into one deferred restart.
    /// </summary>
    private const int DeferredRestartDebounceMs = 50;
    /// <summary>
    /// Stopwatch timestamp of the last viewport restart; 0 means none since the last Rebuild or
    /// ResetAll.
    /// </summary>
    private long _lastViewportRestart;
    /// <summary>
    /// Non-null while a deferred restart is pending; UpdateViewport schedules at most one at a
    /// time.
    /// </summary>
    private CancellationTokenSource? _deferredRestartCts;
    /// <summary>
    /// Count of viewport restarts, exposed together with the last centre through LastRequest.
    /// </summary>
    private int _requestCount;
    private int _lastRequestCentre = -1;

    /// <summary>
    /// Pause before the single retry of a decode that failed while the file was being written.
    /// </summary>
    private const int CollisionRetryDelayMs = 200;
    /// <summary>
    /// How long the straggler loop waits on a busy path gate before checking the item again.
    /// </summary>
    private const int StragglerWaitMs = 250;

    /// <summary>
    /// 1 while a drain is queued on the dispatcher, so completions never queue more than one drain.
    /// </summary>
    private int _drainScheduled;
    /// <summary>
    /// Bumped by ClearAllAsync; decode results stamped with an older value are dropped instead of
    /// applied.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Time per drain pass after which DrainCompletions yields and queues itself again.
    /// </summary>
    private double _drainBudgetMs = 4d;
    /// <summary>
    /// List copy of Items reused by viewport runs; OnItemsChanged clears it so the next run copies
    /// afresh.
    /// </summary>
    private List<ThumbItem>? _itemsSnapshot;

    /// <summary>
    /// Upper bound for _scaleFactor, so the effective budget never drops below a third of
    /// _budgetBytes.
    /// </summary>
    private const double MaxScaleFactor = 3d;
    /// <summary>
    /// Divisor applied to _budgetBytes by EffectiveBudget; Calibrate only raises it.
    /// </summary>
    private double _scaleFactor = 1d;
    /// <summary>
    /// Working set minus memory pressure at the first full calibration; 0 until then.
    /// </summary>
    private long _baselineBytes;
    /// <summary>
    /// Stopwatch timestamp of the last calibration step; Calibrate acts at most every two seconds.
    /// </summary>
    private long _lastCalibration;
    private int _decodesSinceCalibration;
    private int _latencySamples;
    private int _evictionsSinceCalibration;

    /// <summary>
    /// Values passed to SetThreadPriority to enter and leave background mode for helper threads.
    /// </summary>
    private const int ThreadModeBackgroundBegin = 0x00010000;
    private const int ThreadModeBackgroundEnd = 0x00020000;

    /// <summary>
    /// One gate per path, compared without case, so decodes and disk warms of the same file run one
    /// at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Current ThumbItem per path; completions check by reference that their item is still the one
    /// mapped here.
    /// </summary>
    private readonly ConcurrentDictionary<string, ThumbItem> _itemsByPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entry list walked by the warm-up pass; set by SetEntries, emptied by ResetAll.
    /// </summary>
    private IReadOnlyList<ImageEntry> _entries = Array.Empty<ImageEntry>();
    /// <summary>
    /// Paths whose disk-cache warm is done or given up for this list; only the keys are used.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _diskWarmed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Native pixel size per path as reported by the last decode.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int W, int H)> _nativeSizes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Eviction order: the first node is the least recently used path, touches move a node to the
    /// end.
    /// </summary>
    private readonly LinkedList<string> _lru = new();
    /// <summary>
    /// Path to list node, so removal and move-to-end need no list scan.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<string>> _lruNodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bytes recorded for each tracked path when it was added or last touched; _trackedBytes is
    /// their sum.
    /// </summary>
    private readonly Dictionary<string, long> _lruBytes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _lru, _lruNodes, _lruBytes and _trackedBytes together.
    /// </summary>
    private readonly object _lruLock = new();

    /// <summary>
    /// Inclusive index range last reported as visible; -1 means no range yet.
    /// </summary>
    private int _firstVisible = -1;
    private int _lastVisible = -1;

    /// <summary>
    /// The collection the grid binds to; Rebuild and ResetAll replace its contents through Reset.
    /// </summary>
    private readonly BulkObservableCollection<ThumbItem> _items = new();
    /// <summary>
    /// Finished decodes waiting for the UI thread, each stamped with the generation current when
    /// its decode began.
    /// </summary>
    private readonly ConcurrentQueue<(ThumbItem Item, BitmapSource? Bitmap, ReviewMetadata? Review, bool IsFallback, int Generation)> _completions = new();

    /// <summary>
    /// Native calls used by SetBackgroundMode to switch the calling thread into and out of
    /// background mode.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThread")]
    private static extern nint GetCurrentThread();

    [DllImport("kernel32.dll", EntryPoint = "SetThreadPriority")]
    private static extern bool SetThreadPriority(nint thread, int priority);

    /// <summary>
    /// Raised on the warm-up thread after a pass walks the whole list without being cancelled.
    /// </summary>
    public event Action? WarmUpCompleted;

    public ThumbnailCache(IDispatcher dispatcher, IClock clock, ISystemInfo systemInfo, ThumbnailBackend backend, IReviewSink reviewSink)
    {
        _dispatcher = dispatcher;
        _clock = clock;
        _backend = backend;
        _reviewSink = reviewSink;
        // Example with 8 processors: 6 workers, decode parallelism 2, HalfWorkerCount 3 and 5
        // helpers; with 2 processors: 2 workers, parallelism 1, HalfWorkerCount 1 and 1 helper.
        _workerCount = Math.Clamp(systemInfo.ProcessorCount - 2, 2, 12);
        _decodeParallelism = Math.Max(1, systemInfo.ProcessorCount / 4);
        // HalfWorkerCount reads _workerCount, so this line has to stay after the worker count is
        // set.
        _helperCount = Math.Max(0, systemInfo.ProcessorCount - HalfWorkerCount);
        // A budget of 0 here turns off LRU tracking entirely.
        _budgetBytes = ComputeBudget(systemInfo);
        // Any change to Items drops the cached list snapshot, so viewport runs never index a stale
        // list.
        Items.CollectionChanged += OnItemsChanged;
    }

    /// <summary>
    /// Read by worker and warm-up threads without a lock; a change is picked up item by item.
    /// </summary>
    public bool AllowCloud
    {
        get => _allowCloud;
        set => _allowCloud = value;
    }

    internal int WorkerCount => _workerCount;

    internal int DecodeParallelism => _decodeParallelism;

    internal int HelperCount => _helperCount;

    /// <summary>
    /// Workers with an index at or above this value stop once the priority slots are used up.
    /// </summary>
    internal int HalfWorkerCount => Math.Max(1, _workerCount / 2);

    /// <summary>
    /// Estimate of how many thumbnails fit the budget; int.MaxValue when the budget is unbounded.
    /// </summary>
    internal int ItemLimit => ComputeItemLimit();

    internal int LruCount
    {
        get
        {
            lock (_lruLock)
            {
                return _lru.Count;
            }
        }
    }

    /// <summary>
    /// Read under the LRU lock so it matches the list it sums.
    /// </summary>
    internal long TrackedBytes
    {
        get
        {
            lock (_lruLock)
            {
                return _trackedBytes;
            }
        }
    }

    internal (int First, int Last) VisibleRange => (_firstVisible, _lastVisible);

    internal int SemaphoreCount => _semaphores.Count;

    internal long MemoryPressure => Interlocked.Read(ref _memoryPressureBytes);

    /// <summary>
    /// With a zero budget, Touch, RemoveFromLru and TrackIfAbsent return at once and nothing is
    /// ever evicted.
    /// </summary>
    private bool IsUnbounded => _budgetBytes == 0L;

    public BulkObservableCollection<ThumbItem> Items => _items;

    /// <summary>
    /// True while the clock has not yet reached the time set by SuppressFor.
    /// </summary>
    internal bool IsSuppressed => _clock.UtcTicks < Volatile.Read(ref _suppressUntilTicks);

    /// <summary>
    /// Only the cancellation source is checked here; EnsureWorkers also looks at whether the task
    /// faulted.
    /// </summary>
    internal bool IsWorkerActive
    {
        get
        {
            CancellationTokenSource? cts = _warmUpCts;
            return cts != null && !cts.IsCancellationRequested;
        }
    }

    /// <summary>
    /// Request count and centre of the latest viewport restart, each read volatile.
    /// </summary>
    internal (int Count, int Centre) LastRequest => (Volatile.Read(ref _requestCount), Volatile.Read(ref _lastRequestCentre));

    internal int Generation => Volatile.Read(ref _generation);

    internal double DrainBudgetMs
    {
        get => _drainBudgetMs;
        set => _drainBudgetMs = value;
    }

    /// <summary>
    /// -1 when no snapshot is cached.
    /// </summary>
    internal int CachedItemCount => _itemsSnapshot?.Count ?? -1;

    internal Task? ViewportTask => _viewportTask;

    /// <summary>
    /// Example: a 2 GiB budget with scale factor 2 gives 1 GiB; the Math.Max keeps a factor below 1
    /// from enlarging the budget.
    /// </summary>
    private long EffectiveBudget => (long)(_budgetBytes / Math.Max(1d, _scaleFactor));

    /// <summary>
    /// Registers or replaces the map entry only; the item is neither added to Items nor tracked in
    /// the LRU.
    /// </summary>
    internal void AddThumb(ThumbItem item)
    {
        _itemsByPath[item.Entry.Path] = item;
    }

    internal bool IsTracked(string path)
    {
        lock (_lruLock)
        {
            return _lruNodes.ContainsKey(path);
        }
    }

    /// <summary>
    /// The new value is used from the next budget check on; a 0 stops LRU bookkeeping but leaves
    /// existing entries in place.
    /// </summary>
    internal void SetBudget(long budgetBytes)
    {
        _budgetBytes = budgetBytes;
    }

    internal SemaphoreSlim GetSemaphore(string path)
    {
        // Creates a one-slot gate the first time a path is asked for; later calls get the same
        // gate until it is released.
        return _semaphores.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Ends a path's decode: drops the map entry and frees the gate for any thread still waiting on
    /// it.
    /// </summary>
    internal void ReleaseSemaphore(string path, SemaphoreSlim semaphore)
    {
        // The key-value form of TryRemove removes the entry only while it still maps to this very
        // semaphore, so a newer gate for the path is left alone.
        _semaphores.TryRemove(new KeyValuePair<string, SemaphoreSlim>(path, semaphore));
        semaphore.Release();
    }

    /// <summary>Indizes von der Mitte aus abwechselnd nach links und rechts.</summary>
    internal static int[] CenterOutIndices(int count, int anchor)
    {
        // Example: count 5 and anchor 2 give 2, 3, 1, 4, 0; a count of 0 or less gives an empty
        // array.
        if (count <= 0)
        {
            return Array.Empty<int>();
        }

        // An anchor outside the list is moved to the nearest end, so the result always covers
        // every index once.
        anchor = Math.Clamp(anchor, 0, count - 1);
        int[] order = new int[count];
        int pos = 0;
        int left = anchor;
        int right = anchor + 1;
        // Each round takes one index from the left, then one from the right, until both sides are
        // used up.
        while (left >= 0 || right < count)
        {
            if (left >= 0)
            {
                order[pos++] = left--;
            }
            if (right < count)
            {
                order[pos++] = right++;
            }
        }
        return order;
    }

    /// <summary>
    /// Adds in long so a start near int.MaxValue cannot overflow; example: count 12000, start 40
    /// gives 5040.
    /// </summary>
    internal static int ReadAheadLimit(int count, int start)
    {
        return (int)Math.Min((long)count, start + (long)ReadAheadWindow);
    }

    /// <summary>
    /// int.MaxValue as limit means no cap; otherwise the window is cut to the limit but never below
    /// start.
    /// </summary>
    internal static int ClampWindow(int count, int start, int limit)
    {
        int window = ReadAheadLimit(count, start);
        // Example: count 12000, start 40, limit 300 gives max(40, min(5040, 300)) = 300.
        if (limit != int.MaxValue)
        {
            return Math.Max(start, Math.Min(window, limit));
        }
        return window;
    }

    /// <summary>
    /// Maps a rank to an index that alternates right and left of the centre and, once one side runs
    /// out, continues along the longer side.
    /// </summary>
    internal static int OffsetIndex(int count, int centre, int offset)
    {
        // The count must be positive, since Math.Clamp throws when count - 1 is below 0; callers
        // check for empty lists first.
        centre = Math.Clamp(centre, 0, count - 1);
        int left = centre;
        int right = count - 1 - centre;
        int both = Math.Min(left, right);
        // Example with count 10 and centre 2: both is 2, so offsets 0 to 4 give 2, 3, 1, 4, 0, and
        // offsets 5 and 6 give 5 and 6.
        if (offset <= 2 * both)
        {
            if (offset == 0)
            {
                return centre;
            }
            int step = (offset + 1) / 2;
            return (offset & 1) == 1 ? centre + step : centre - step;
        }

        // Ranks past the alternating part count outwards on the side with room left; with count 10
        // and centre 8, offset 3 gives 8 - 1 - 1 = 6.
        int extra = offset - 2 * both;
        if (right <= left)
        {
            return centre - both - extra;
        }
        return centre + both + extra;
    }

    /// <summary>
    /// Budget is a quarter of the available memory with a 256 MiB floor; example: 16 GiB gives 4
    /// GiB, 512 MiB gives 256 MiB.
    /// </summary>
    private static long ComputeBudget(ISystemInfo systemInfo)
    {
        long total;
        try
        {
            total = systemInfo.TotalAvailableBytes;
        }
        catch
        {
            // If the memory query throws, the budget is 0, which means unbounded.
            return 0L;
        }
        return Math.Max(256L << 20, total / 4L);
    }

    /// <summary>
    /// Divides the budget by a per-thumbnail byte estimate and keeps at least 1024 items.
    /// </summary>
    private int ComputeItemLimit()
    {
        if (_budgetBytes == 0L)
        {
            return int.MaxValue;
        }
        int edge = _backend.GetThumbEdge();
        // Example: edge 256 gives 65536 × 8 / 3 = 174762 bytes, so a 4 GiB budget allows 24576
        // items.
        long perItem = (long)edge * edge * 8L / 3L;
        return (int)Math.Max(1024L, _budgetBytes / perItem);
    }

    private static long BitmapByteCount(BitmapSource? bitmap)
    {
        return BitmapBytes.Of(bitmap);
    }

    /// <summary>
    /// Takes back the GC pressure of every mapped bitmap and empties the map; the items keep their
    /// Source.
    /// </summary>
    private void ReleaseAllSources()
    {
        foreach (KeyValuePair<string, ThumbItem> pair in _itemsByPath)
        {
            RemovePressure(pair.Value.Source);
        }
        _itemsByPath.Clear();
    }

    /// <summary>
    /// A null or empty bitmap counts 0 bytes and is skipped, so pressure stays balanced with
    /// RemovePressure.
    /// </summary>
    private void AddPressure(BitmapSource? bitmap)
    {
        long bytes = BitmapByteCount(bitmap);
        if (bytes == 0L)
        {
            return;
        }
        GC.AddMemoryPressure(bytes);
        Interlocked.Add(ref _memoryPressureBytes, bytes);
    }

    /// <summary>
    /// Besides undoing AddPressure, this is the GC valve: on a bounded budget, at most once per
    /// interval, it checks the working set and may force a full collection.
    /// </summary>
    private void RemovePressure(BitmapSource? bitmap)
    {
        long bytes = BitmapByteCount(bitmap);
        if (bytes == 0L)
        {
            return;
        }
        GC.RemoveMemoryPressure(bytes);
        Interlocked.Add(ref _memoryPressureBytes, -bytes);
        // An unbounded budget has no threshold, so the valve is off.
        if (_budgetBytes == 0L)
        {
            return;
        }

        // The interval check uses the clock, not the stopwatch, so the valve follows IClock.
        long now = _clock.UtcTicks;
        long lastRun = Interlocked.Read(ref _gcValveLastRunTicks);
        if (now - lastRun < GcValveIntervalTicks)
        {
            return;
        }
        // Only the thread whose compare-exchange stores the new time goes on; the stamp is set
        // even if the working set then turns out to be fine, so checks stay at one per interval.
        if (Interlocked.CompareExchange(ref _gcValveLastRunTicks, now, lastRun) != lastRun)
        {
            return;
        }

        // Example: a 2 GiB budget triggers a collection only above a 3 GiB working set.
        long workingSetBefore = Environment.WorkingSet;
        if (workingSetBefore <= (long)(_budgetBytes * GcValveFactor))
        {
            return;
        }
        // Skips when a collection started by an earlier check is still running.
        if (Interlocked.CompareExchange(ref _gcValveRunning, 1, 0) != 0)
        {
            return;
        }

        AppLog.Warn($"GC-Ventil v2: wsMB={workingSetBefore >> 20} > {GcValveFactor}x Budget — voller Zyklus");
        // The collection runs on the thread pool so the caller, often the UI thread, does not wait
        // for it.
        Task.Run(() =>
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                // A blocking, non-compacting gen-2 collection, then finalizers, then a second
                // collection for what the finalizers freed.
                GC.Collect(2, GCCollectionMode.Forced, true, false);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, true, false);
                AppLog.Warn($"GC-Ventil v2: wsMB {workingSetBefore >> 20} -> {Environment.WorkingSet >> 20} in {sw.ElapsedMilliseconds} ms");
            }
            finally
            {
                Volatile.Write(ref _gcValveRunning, 0);
            }
        });
    }

    /// <summary>
    /// 0 for unmapped paths and for items without a bitmap.
    /// </summary>
    private long ItemBytes(string path)
    {
        if (!_itemsByPath.TryGetValue(path, out ThumbItem? item))
        {
            return 0L;
        }
        return BitmapByteCount(item.Source);
    }

    /// <summary>
    /// Marks a path as just used: visible items are taken out of the LRU, so they cannot be
    /// evicted, and all others are moved to the end or added.
    /// </summary>
    private void Touch(string path)
    {
        if (IsUnbounded)
        {
            return;
        }

        // A visible item is dropped from the list rather than refreshed; UpdateViewport adds it
        // again when it scrolls away.
        if (_itemsByPath.TryGetValue(path, out ThumbItem? item) && item.IsInViewport)
        {
            RemoveFromLru(path);
            return;
        }

        List<ThumbItem>? victims;
        lock (_lruLock)
        {
            // Known path: move its node to the end and re-check the budget.
            if (_lruNodes.TryGetValue(path, out LinkedListNode<string>? node))
            {
                _lru.Remove(node);
                _lru.AddLast(node);
                long bytes = ItemBytes(path);
                // Updates the running total when the item's bitmap changed size since it was
                // recorded, e.g. after a fallback was replaced.
                if (_lruBytes.TryGetValue(path, out long known) && known != bytes)
                {
                    _trackedBytes += bytes - known;
                    _lruBytes[path] = bytes;
                }
                victims = CollectVictims();
            }
            else
            {
                // Unknown path: AddToLru appends it and collects victims.
                victims = AddToLru(path);
            }
        }
        // Eviction is posted to the dispatcher outside the lock, so the lock is never held across
        // UI work.
        ScheduleEviction(victims);
    }

    /// <summary>
    /// Caller holds _lruLock; the byte count recorded now is what eviction later subtracts.
    /// </summary>
    private List<ThumbItem>? AddToLru(string path)
    {
        _lruNodes[path] = _lru.AddLast(path);
        long bytes = ItemBytes(path);
        _lruBytes[path] = bytes;
        _trackedBytes += bytes;
        return CollectVictims();
    }

    /// <summary>
    /// Caller holds _lruLock; pops the oldest paths until the tracked bytes fit the effective
    /// budget.
    /// </summary>
    private List<ThumbItem>? CollectVictims()
    {
        List<ThumbItem>? victims = null;
        // At least one entry always stays, so a single bitmap larger than the budget is not
        // evicted as soon as it is added; example: budget 100 MB with three 40 MB entries removes
        // only the oldest, leaving 80 MB.
        while (_lru.Count > 1 && _trackedBytes > EffectiveBudget)
        {
            string oldest = _lru.First!.Value;
            _lru.RemoveFirst();
            _lruNodes.Remove(oldest);
            // The total shrinks by the bytes recorded for the path, not by its current size.
            if (_lruBytes.Remove(oldest, out long bytes))
            {
                _trackedBytes -= bytes;
            }
            // Paths no longer in the map are dropped from the LRU without a victim.
            if (_itemsByPath.TryGetValue(oldest, out ThumbItem? item))
            {
                (victims ??= new List<ThumbItem>()).Add(item);
            }
        }
        return victims;
    }

    /// <summary>
    /// On the dispatcher each victim is checked again, since it may have become visible, been
    /// touched again or been replaced by Rebuild after it was chosen.
    /// </summary>
    private void ScheduleEviction(List<ThumbItem>? victims)
    {
        if (victims == null)
        {
            return;
        }

        _dispatcher.BeginInvoke(() =>
        {
            foreach (ThumbItem item in victims)
            {
                // Visible items and items waiting for a load keep their bitmap.
                if (item.IsInViewport || item.VisibleSinceTicks != 0L)
                {
                    continue;
                }

                bool tracked;
                // A path back in the LRU was touched after selection and is no longer a victim.
                lock (_lruLock)
                {
                    tracked = _lruNodes.ContainsKey(item.Entry.Path);
                }

                // Only the item still mapped for the path loses its bitmap; a replaced item is
                // left to its own fate.
                if (!tracked && _itemsByPath.TryGetValue(item.Entry.Path, out ThumbItem? current) && ReferenceEquals(current, item))
                {
                    // Calibrate treats any eviction in its interval as a reason not to change the
                    // scale factor.
                    _evictionsSinceCalibration++;
                    RemovePressure(item.Source);
                    item.Source = null;
                    item.IsFallbackSource = false;
                    item.IsFailed = false;
                }
            }
        });
    }

    /// <summary>
    /// Empties the eviction order and resets the byte total; bitmaps and pressure are not touched.
    /// </summary>
    private void ClearLru()
    {
        lock (_lruLock)
        {
            _lru.Clear();
            _lruNodes.Clear();
            _lruBytes.Clear();
            _trackedBytes = 0L;
        }
    }

    /// <summary>
    /// Takes a path out of the LRU and the byte total without clearing its bitmap; no-op on an
    /// unbounded budget.
    /// </summary>
    private void RemoveFromLru(string path)
    {
        if (IsUnbounded)
        {
            return;
        }

        lock (_lruLock)
        {
            if (_lruNodes.TryGetValue(path, out LinkedListNode<string>? node))
            {
                _lru.Remove(node);
                _lruNodes.Remove(path);
                if (_lruBytes.Remove(path, out long bytes))
                {
                    _trackedBytes -= bytes;
                }
            }
        }
    }

    /// <summary>
    /// Adds a path only if it is not tracked yet; unlike Touch it never moves an existing entry to
    /// the end.
    /// </summary>
    private void TrackIfAbsent(string path)
    {
        if (IsUnbounded)
        {
            return;
        }

        List<ThumbItem>? victims;
        lock (_lruLock)
        {
            // Already tracked: its place in the eviction order stays as it is.
            if (_lruNodes.ContainsKey(path))
            {
                return;
            }
            victims = AddToLru(path);
        }
        ScheduleEviction(victims);
    }

    /// <summary>
    /// A hit counts as use and refreshes the path's LRU position.
    /// </summary>
    public bool TryGetBitmap(string path, out BitmapSource? bitmap)
    {
        if (_itemsByPath.TryGetValue(path, out ThumbItem? item) && item.Source is { } source)
        {
            Touch(path);
            bitmap = source;
            return true;
        }
        bitmap = null;
        return false;
    }

    public bool TryGetItem(string path, out ThumbItem? item)
    {
        return _itemsByPath.TryGetValue(path, out item);
    }

    /// <summary>
    /// Width and height are 0 when no decode has reported a size for the path.
    /// </summary>
    public bool TryGetNativeSize(string path, out int width, out int height)
    {
        if (_nativeSizes.TryGetValue(path, out (int W, int H) size))
        {
            width = size.W;
            height = size.H;
            return true;
        }
        width = height = 0;
        return false;
    }

    /// <summary>
    /// Returns a cached bitmap at once; otherwise decodes on the thread pool through LoadStage0.
    /// </summary>
    public Task<BitmapSource?> LoadBitmapAsync(string path, CancellationToken token)
    {
        if (_itemsByPath.TryGetValue(path, out ThumbItem? item) && item.Source is { } source)
        {
            Touch(path);
            return Task.FromResult<BitmapSource?>(source);
        }
        // Passing the token to Task.Run yields a cancelled task without running LoadStage0 if it
        // is already cancelled.
        return Task.Run(() => LoadStage0(path, token), token);
    }

    /// <summary>
    /// Direct decode of one path outside the viewport run: takes the path's gate, decodes and, for
    /// mapped items, posts the bitmap to the UI; returns null on cancellation, gate timeout or
    /// error.
    /// </summary>
    private BitmapSource? LoadStage0(string path, CancellationToken token)
    {
        // Read before the decode, so a ClearAllAsync during it makes the posted update stale.
        int generation = Volatile.Read(ref _generation);
        if (token.IsCancellationRequested)
        {
            return null;
        }

        SemaphoreSlim gate = _semaphores.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        try
        {
            // Waits up to two seconds for another decode of the same path; on timeout the caller
            // gets null.
            if (!gate.Wait(TimeSpan.FromSeconds(2), token))
            {
                return null;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        try
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            // Another decode may have filled the item while this call waited on the gate.
            if (_itemsByPath.TryGetValue(path, out ThumbItem? cached) && cached.Source is { } ready)
            {
                Touch(path);
                return ready;
            }

            Stopwatch sw = Stopwatch.StartNew();
            string source;
            FileStamp stamp;
            // Unmapped paths are decoded from the path itself with a default stamp; mapped ones
            // use the entry's render binding.
            if (!_itemsByPath.TryGetValue(path, out ThumbItem? known))
            {
                source = path;
                stamp = default;
            }
            else
            {
                (source, stamp) = RenderBinding.DecodeSourceWithStamp(known.Entry);
            }

            // Decoding is not on the UI thread; only the item update below is posted.
            ThumbCacheResult result = _backend.LoadThumb(source, true, stamp);
            // A native width of 0 means no size was reported, and the recorded size is left alone.
            if (result.NativeW > 0)
            {
                _nativeSizes[path] = (result.NativeW, result.NativeH);
            }
            PerfLog.Thumb("thumb_stage0", path, (long)sw.Elapsed.TotalMilliseconds);

            // Only a mapped item gets the bitmap; the result is returned either way.
            if (_itemsByPath.TryGetValue(path, out ThumbItem? item))
            {
                bool wasCloud = item.IsCloudOnly;
                ReviewMetadata? review = null;
                // If fetching fresh review data throws, the cached value is used instead, which
                // may be null.
                try
                {
                    review = _reviewSink.Get(path);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Stage0 review fetch: " + Path.GetFileName(path), ex);
                    review = _reviewSink.GetCached(path);
                }

                // The update checks on the dispatcher that the item is still mapped and the
                // generation unchanged before touching it.
                _dispatcher.InvokeAsync(() =>
                {
                    if (!_itemsByPath.TryGetValue(path, out ThumbItem? current) || !ReferenceEquals(current, item))
                    {
                        return;
                    }
                    if (generation != Volatile.Read(ref _generation))
                    {
                        return;
                    }
                    // Sets the bitmap only if none arrived in the meantime, so this decode never
                    // replaces one from the viewport run.
                    if (item.Source is null)
                    {
                        AddPressure(result.Thumb);
                        item.Source = result.Thumb;
                        item.IsFallbackSource = result.IsFallback;
                    }
                    if (review is not null)
                    {
                        item.Review = review;
                    }
                    // A successful decode clears the cloud-only flag.
                    if (wasCloud)
                    {
                        item.IsCloudOnly = false;
                    }
                    Touch(path);
                });
            }

            // Returned even for unmapped paths, so callers can show it without a grid item.
            return result.Thumb;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Stage0 thumb load failed: " + Path.GetFileName(path), ex);
            return null;
        }
        finally
        {
            // Releases the gate on every path after a successful wait, including errors and early
            // returns.
            ReleaseSemaphore(path, gate);
        }
    }

    /// <summary>
    /// Warms via LoadBitmapAsync all entries the current AllowCloud setting allows.
    /// </summary>
    public void ApplyEntries(IEnumerable<ImageEntry> entries, CancellationToken token)
    {
        StartDiskWarm(FilterPaths(entries, AllowCloud), token);
    }

    /// <summary>
    /// Cloud-only entries are kept only when includeCloud is set; order is preserved.
    /// </summary>
    internal static List<string> FilterPaths(IEnumerable<ImageEntry> entries, bool includeCloud)
    {
        return entries.Where(e => includeCloud || !e.IsCloudOnly).Select(e => e.Path).ToList();
    }

    /// <summary>
    /// Any difference in the file's modified time, size or render binding means the old thumbnail
    /// no longer applies; render paths compare without case.
    /// </summary>
    internal static bool HasChanged(ImageEntry previous, ImageEntry current)
    {
        return previous.ModifiedUtc != current.ModifiedUtc
            || previous.FileSizeBytes != current.FileSizeBytes
            || !string.Equals(previous.RenderPath, current.RenderPath, StringComparison.OrdinalIgnoreCase)
            || previous.RenderModifiedUtc != current.RenderModifiedUtc
            || previous.RenderSizeBytes != current.RenderSizeBytes;
    }

    /// <summary>
    /// Unlike ApplyEntries, this warms every entry, cloud-only ones included.
    /// </summary>
    public void WarmDiskCache(IReadOnlyList<ImageEntry> entries, CancellationToken token)
    {
        StartDiskWarm(entries.Select(e => e.Path).ToList(), token);
    }

    /// <summary>
    /// After a short cancellable delay, starts a LoadBitmapAsync for each path without awaiting
    /// any; the per-path gates keep duplicates apart.
    /// </summary>
    private void StartDiskWarm(List<string> paths, CancellationToken token)
    {
        Task.Run(async () =>
        {
            try
            {
                // Cancellation during the delay ends the warm before any load starts.
                await _clock.Delay(TimeSpan.FromMilliseconds(150), token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            foreach (string path in paths)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // The returned task is discarded; mapped items still get their bitmap through
                // LoadStage0's dispatcher update.
                _ = LoadBitmapAsync(path, token);
            }
        });
    }

    /// <summary>
    /// Ignored while suppressed; only the warm-up pass is cancelled, a viewport load keeps running.
    /// </summary>
    public void CancelWorkers()
    {
        if (IsSuppressed)
        {
            return;
        }
        _warmUpCts?.Cancel();
    }

    /// <summary>
    /// Later calls overwrite the end time, so a shorter duration can also shorten an earlier
    /// suppression.
    /// </summary>
    public void SuppressFor(TimeSpan duration)
    {
        Volatile.Write(ref _suppressUntilTicks, _clock.UtcTicks + duration.Ticks);
    }

    /// <summary>
    /// Swapping the list clears the warmed set so the next pass checks every entry again; no pass
    /// is started here.
    /// </summary>
    public void SetEntries(IReadOnlyList<ImageEntry> entries)
    {
        _entries = entries;
        _diskWarmed.Clear();
    }

    /// <summary>
    /// Starts a new pass from index 0 with the source CtsExt.Replace returns.
    /// </summary>
    public void RestartWorkers()
    {
        CancellationTokenSource cts = CtsExt.Replace(ref _warmUpCts);
        _warmUpTask = StartWarmUp(cts.Token, null);
    }

    /// <summary>
    /// Starts a pass only when none is live, or when the live one's task faulted while its source
    /// was not cancelled.
    /// </summary>
    public void EnsureWorkers(string? centerPath = null)
    {
        CancellationTokenSource? current = _warmUpCts;
        if (current != null && !current.IsCancellationRequested)
        {
            Task? running = _warmUpTask;
            // A pass that finished normally with its source still live counts as running, so it is
            // not repeated here.
            if (running == null || !running.IsFaulted)
            {
                return;
            }
            AppLog.Warn("Worker A: Zombie erkannt (Task gecrasht, CTS aktiv) — Neustart");
        }

        // The new pass centres on centerPath when it is found in the entry list.
        CancellationTokenSource cts = CtsExt.Replace(ref _warmUpCts);
        _warmUpTask = StartWarmUp(cts.Token, centerPath);
    }

    /// <summary>
    /// Like EnsureWorkers, but always restarts and first forgets which paths were warmed.
    /// </summary>
    public void ResetWorkers(string? centerPath = null)
    {
        _diskWarmed.Clear();
        CancellationTokenSource cts = CtsExt.Replace(ref _warmUpCts);
        _warmUpTask = StartWarmUp(cts.Token, centerPath);
    }

    public void ClearDiskWarmed()
    {
        _diskWarmed.Clear();
    }

    /// <summary>
    /// Cancels all work and drops every entry, bitmap, size and LRU record; the generation is not
    /// bumped, but late results fail ApplyDecoded's map check.
    /// </summary>
    public void ResetAll()
    {
        _viewportCts?.Cancel();
        _warmUpCts?.Cancel();
        CancelDeferredRestart();
        _lastViewportRestart = 0L;
        _entries = Array.Empty<ImageEntry>();
        _diskWarmed.Clear();
        ReleaseAllSources();
        _nativeSizes.Clear();
        // LRU cleared after ReleaseAllSources; neither order matters for the other.
        ClearLru();
        Items.Reset(Array.Empty<ThumbItem>());
    }

    /// <summary>
    /// Builds new ThumbItems for the list; Merge carries over bitmaps of unchanged paths, any other
    /// strategy starts from scratch; then starts a viewport load and returns the selected index or
    /// -1.
    /// </summary>
    public int Rebuild(IReadOnlyList<ImageEntry> entries, string? selectPath, RebuildStrategy strategy = RebuildStrategy.Replace)
    {
        _viewportCts?.Cancel();
        CancelDeferredRestart();
        _lastViewportRestart = 0L;

        Dictionary<string, ThumbItem>? previous = null;
        // Merge needs a copy of the old map because the map itself is refilled below.
        if (strategy == RebuildStrategy.Merge && _itemsByPath.Count > 0)
        {
            previous = new Dictionary<string, ThumbItem>(_itemsByPath, StringComparer.OrdinalIgnoreCase);
        }

        // Replace drops every bitmap, size and LRU record.
        if (strategy == RebuildStrategy.Replace)
        {
            ReleaseAllSources();
            _nativeSizes.Clear();
            ClearLru();
        }
        else
        {
            // In Merge, only paths that are new or unchanged keep their sizes, LRU records and
            // bitmaps.
            _itemsByPath.Clear();

            // Pfade, deren bisheriger Stand weiter gilt (neu oder unverändert).
            HashSet<string> keep = new(entries.Count, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entries.Count; i++)
            {
                ImageEntry entry = entries[i];
                // A path is kept when there is no old map, it was not in the old map, or
                // HasChanged says it is unchanged.
                if (previous == null || !previous.TryGetValue(entry.Path, out ThumbItem? old) || !HasChanged(old.Entry, entry))
                {
                    keep.Add(entry.Path);
                }
            }

            // Sizes of changed or vanished paths are dropped so stale dimensions are not reported.
            foreach (string path in _nativeSizes.Keys)
            {
                if (!keep.Contains(path))
                {
                    _nativeSizes.TryRemove(path, out _);
                }
            }

            // Collects dropped paths first, because _lruNodes cannot be changed while its keys are
            // enumerated.
            lock (_lruLock)
            {
                if (_lruNodes.Count > 0)
                {
                    List<string> dropped = new();
                    foreach (string path in _lruNodes.Keys)
                    {
                        if (!keep.Contains(path))
                        {
                            dropped.Add(path);
                        }
                    }
                    foreach (string path in dropped)
                    {
                        if (_lruNodes.TryGetValue(path, out LinkedListNode<string>? node))
                        {
                            _lru.Remove(node);
                            _lruNodes.Remove(path);
                            if (_lruBytes.Remove(path, out long bytes))
                            {
                                _trackedBytes -= bytes;
                            }
                        }
                    }
                }
            }

            // Changed and removed paths lose their pressure here; their bitmaps are not carried
            // into the new items.
            if (previous != null)
            {
                foreach ((string path, ThumbItem old) in previous)
                {
                    if (!keep.Contains(path))
                    {
                        RemovePressure(old.Source);
                    }
                }
            }
        }

        // Every entry gets a new ThumbItem, so completions for old item objects fail the reference
        // check in ApplyDecoded.
        int selectedIndex = -1;
        List<ThumbItem> items = new(entries.Count);
        for (int i = 0; i < entries.Count; i++)
        {
            ImageEntry entry = entries[i];
            ThumbItem item;
            // A merged item keeps its bitmap and failure state only when unchanged; review data is
            // kept either way.
            if (previous != null && previous.TryGetValue(entry.Path, out ThumbItem? old))
            {
                bool changed = HasChanged(old.Entry, entry);
                // The cloud-only flag stays set only if both old item and new entry have it, so a
                // cleared flag stays cleared.
                item = new ThumbItem(entry)
                {
                    Source = changed ? null : old.Source,
                    IsFailed = !changed && old.IsFailed,
                    IsFallbackSource = !changed && old.IsFallbackSource,
                    Review = old.Review,
                    IsCloudOnly = old.IsCloudOnly && entry.IsCloudOnly,
                };
            }
            else
            {
                item = new ThumbItem(entry);
            }

            items.Add(item);
            // The map is refilled in list order; for duplicate paths the later entry wins.
            _itemsByPath[entry.Path] = item;
            if (selectPath != null && string.Equals(entry.Path, selectPath, StringComparison.OrdinalIgnoreCase))
            {
                selectedIndex = i;
            }
        }

        // Size of the visible range before the rebuild; it becomes the priority count of the new
        // viewport run.
        int visibleCount = _firstVisible >= 0 && _lastVisible >= _firstVisible ? _lastVisible - _firstVisible + 1 : 0;
        // With a selection, up to 32 items each side are marked visible and become the range;
        // example: selection 10 gives 0 to 42.
        if (selectedIndex >= 0)
        {
            int first = Math.Max(0, selectedIndex - 32);
            int last = Math.Min(items.Count - 1, selectedIndex + 32);
            for (int i = first; i <= last; i++)
            {
                items[i].IsInViewport = true;
            }
            _firstVisible = first;
            _lastVisible = last;
        }
        else if (_firstVisible >= 0 && _firstVisible < items.Count)
        {
            // Without a selection, the old range is kept and cut to the new list length.
            int last = Math.Min(_lastVisible, items.Count - 1);
            for (int i = _firstVisible; i <= last; i++)
            {
                items[i].IsInViewport = true;
            }
        }

        // Reset raises CollectionChanged, which clears the snapshot so the new run copies the new
        // list.
        Items.Reset(items);
        // A run of the previous list is cancelled by the cancel at the top of Rebuild.
        CancellationTokenSource cts = CtsExt.Replace(ref _viewportCts);
        // The run centres on the selection, or on index 0 when nothing was selected.
        int centre = selectedIndex >= 0 ? selectedIndex : 0;
        // The priority count never exceeds the number of items.
        _viewportTask = RunViewportLoadAsync(cts.Token, centre, Math.Min(visibleCount, items.Count));
        return selectedIndex;
    }

    /// <summary>
    /// Updates visibility flags for a new visible range and restarts the viewport load when a
    /// visible item still needs a bitmap or has only a fallback, at most once per debounce
    /// interval.
    /// </summary>
    public void UpdateViewport(int first, int last)
    {
        BulkObservableCollection<ThumbItem> items = Items;
        if (items.Count == 0)
        {
            return;
        }

        int oldFirst = _firstVisible;
        int oldLast = _lastVisible;
        _firstVisible = first;
        _lastVisible = last;
        long now = Stopwatch.GetTimestamp();

        // Items that left the range lose their viewport flag and, with a bitmap, join the LRU;
        // items still in the range are skipped.
        if (oldFirst >= 0 && oldLast >= 0)
        {
            int oldEnd = Math.Min(oldLast, items.Count - 1);
            // Only the old range is walked, so items outside both ranges are not touched.
            for (int i = oldFirst; i <= oldEnd; i++)
            {
                if (i >= first && i <= last)
                {
                    continue;
                }

                ThumbItem item = items[i];
                if (item.IsInViewport)
                {
                    item.IsInViewport = false;
                    // Only items with a bitmap are tracked, since an item without one has no bytes
                    // to evict.
                    if (item.Source is not null)
                    {
                        TrackIfAbsent(item.Entry.Path);
                    }
                }
                // An item that left before loading no longer counts toward visibility latency.
                if (item.VisibleSinceTicks != 0L && !item.IsLoaded)
                {
                    item.VisibleSinceTicks = 0L;
                }
            }
        }

        // Walks the new range, cut to the list, marking entries and deciding whether a load is
        // needed.
        bool needsLoad = false;
        int end = Math.Min(last, items.Count - 1);
        for (int i = Math.Max(0, first); i <= end; i++)
        {
            ThumbItem item = items[i];
            // Newly visible items leave the LRU so eviction cannot clear what is on screen.
            if (!item.IsInViewport)
            {
                item.IsInViewport = true;
                PerfLog.Live.RecordGridEnter(item.IsLoaded);
                RemoveFromLru(item.Entry.Path);
            }

            // The first visible moment of an unloaded item is stamped once; ApplyDecoded measures
            // the latency from it.
            if (!item.IsLoaded)
            {
                if (item.VisibleSinceTicks == 0L)
                {
                    item.VisibleSinceTicks = now;
                }
                needsLoad = true;
            }
            else if (item.IsFallbackSource)
            {
                // A fallback bitmap also triggers a load so the full thumbnail can replace it.
                needsLoad = true;
            }
        }

        // Runs on every viewport update and throttles itself to every two seconds.
        Calibrate();
        if (!needsLoad)
        {
            PerfLog.Viewport(first, last, false, "already-loaded");
            return;
        }

        // No restart yet counts as infinitely long ago, so the first update is never debounced.
        double sinceRestart = _lastViewportRestart == 0L
            ? double.MaxValue
            : Stopwatch.GetElapsedTime(_lastViewportRestart).TotalMilliseconds;
        // Example: last restart 20 ms ago gives a deferred restart in 30 ms; later updates in that
        // window find one pending and add none.
        if (sinceRestart < DeferredRestartDebounceMs)
        {
            if (_deferredRestartCts == null)
            {
                CancellationTokenSource deferred = CtsExt.Replace(ref _deferredRestartCts);
                // The delay is at least 1 ms.
                _ = ScheduleDeferredRestart(Math.Max(1, DeferredRestartDebounceMs - (int)sinceRestart), deferred.Token);
            }
            PerfLog.Viewport(first, last, false, "debounced");
            return;
        }

        // An immediate restart makes any pending deferred one redundant.
        CancelDeferredRestart();
        PerfLog.Viewport(first, last, true, "restart");
        _lastViewportRestart = Stopwatch.GetTimestamp();
        CancellationTokenSource cts = CtsExt.Replace(ref _viewportCts);
        // Example: range 100 to 139 gives centre 119 and a priority count of 40.
        RecordRequest((first + last) / 2);
        _viewportTask = RunViewportLoadAsync(cts.Token, (first + last) / 2, last - first + 1);
    }

    /// <summary>
    /// Diagnostics only; the values are read back through LastRequest.
    /// </summary>
    private void RecordRequest(int centre)
    {
        Interlocked.Increment(ref _requestCount);
        Volatile.Write(ref _lastRequestCentre, centre);
    }

    /// <summary>
    /// Nulling the field lets the next debounced update schedule a new deferred restart.
    /// </summary>
    private void CancelDeferredRestart()
    {
        _deferredRestartCts?.Cancel();
        _deferredRestartCts = null;
    }

    /// <summary>
    /// Waits, then restarts on the dispatcher with the range current at that moment, so the last
    /// scroll position wins.
    /// </summary>
    private async Task ScheduleDeferredRestart(int delayMs, CancellationToken token)
    {
        try
        {
            await _clock.Delay(TimeSpan.FromMilliseconds(delayMs), token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The token is checked again on the dispatcher because cancellation can happen between the
        // delay and this callback.
        await _dispatcher.InvokeAsync(() =>
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Cleared before the restart so a later debounce can schedule again.
            _deferredRestartCts = null;
            // An empty or unset range means nothing is visible and no load starts.
            int first = _firstVisible;
            int last = Math.Min(_lastVisible, Items.Count - 1);
            if (first < 0 || last < first)
            {
                return;
            }

            PerfLog.Viewport(first, last, true, "restart-deferred");
            _lastViewportRestart = Stopwatch.GetTimestamp();
            CancellationTokenSource cts = CtsExt.Replace(ref _viewportCts);
            RecordRequest((first + last) / 2);
            _viewportTask = RunViewportLoadAsync(cts.Token, (first + last) / 2, last - first + 1);
        });
    }

    /// <summary>
    /// Cancels viewport load, warm-up and any pending deferred restart; no state is cleared.
    /// </summary>
    public void CancelAll()
    {
        _viewportCts?.Cancel();
        _warmUpCts?.Cancel();
        CancelDeferredRestart();
    }

    /// <summary>
    /// Re-runs the current range through UpdateViewport, which restarts the load if anything
    /// visible is unloaded, subject to the debounce.
    /// </summary>
    public void ReplayViewport()
    {
        if (_firstVisible >= 0 && _lastVisible >= 0)
        {
            UpdateViewport(_firstVisible, _lastVisible);
        }
    }

    /// <summary>
    /// Pulls cached review data only; items without cached data keep theirs.
    /// </summary>
    public void ApplyReviews(IReviewSink reviewSink)
    {
        foreach (ThumbItem item in Items)
        {
            ReviewMetadata? meta = reviewSink.GetCached(item.Entry.Path);
            // Assigning only on a real difference keeps unchanged items from raising change
            // notifications.
            if (meta is not null && !ReviewEquals(item.Review, meta))
            {
                item.Review = meta;
            }
        }
    }

    // Vergleicht nur die Felder, die das Grid anzeigt.
    private static bool ReviewEquals(ReviewMetadata a, ReviewMetadata b)
    {
        // Two reviews count as equal when rating, colour label, pick and reject match.
        return a.Rating == b.Rating
            && a.ColorLabel == b.ColorLabel
            && a.IsPicked == b.IsPicked
            && a.IsRejected == b.IsRejected;
    }

    /// <summary>
    /// Stops all work, waits for it and then drops every bitmap while keeping the items and their
    /// list.
    /// </summary>
    public async Task ClearAllAsync()
    {
        CancelAll();
        // Any completion or Stage0 update stamped with the old generation is dropped from now on.
        Interlocked.Increment(ref _generation);

        List<Task> pending = new(2);
        if (_viewportTask != null)
        {
            pending.Add(_viewportTask);
        }
        if (_warmUpTask != null)
        {
            pending.Add(_warmUpTask);
        }

        // Failures and cancellations of the awaited tasks are swallowed; only their ending
        // matters.
        try
        {
            await Task.WhenAll(pending);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }

        // Awaits an empty dispatcher callback so UI work the dispatcher runs before it is done
        // before bitmaps are cleared.
        await _dispatcher.InvokeAsyncBackground(() => { });

        // The LRU is emptied first because no item will have bytes left to track.
        ClearLru();
        // Items stay mapped, so a later viewport run can decode them again.
        foreach (KeyValuePair<string, ThumbItem> pair in _itemsByPath)
        {
            ThumbItem item = pair.Value;
            RemovePressure(item.Source);
            item.Source = null;
            item.IsFallbackSource = false;
            item.IsFailed = false;
        }
    }

    /// <summary>
    /// Drops the bitmaps of the given paths at once, on the caller's thread, whether visible or
    /// not; unmapped paths are skipped.
    /// </summary>
    public void EvictPaths(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            if (!_itemsByPath.TryGetValue(path, out ThumbItem? item))
            {
                continue;
            }

            // The LRU record goes too, so the byte total matches the cleared bitmaps.
            lock (_lruLock)
            {
                if (_lruNodes.TryGetValue(path, out LinkedListNode<string>? node))
                {
                    _lru.Remove(node);
                    _lruNodes.Remove(path);
                    if (_lruBytes.Remove(path, out long bytes))
                    {
                        _trackedBytes -= bytes;
                    }
                }
            }

            // Failure and fallback flags are reset so the path is treated as never loaded.
            RemovePressure(item.Source);
            item.Source = null;
            item.IsFallbackSource = false;
            item.IsFailed = false;
        }
    }

    /// <summary>
    /// Swaps width and height of each recorded size; paths without one are skipped.
    /// </summary>
    public void SwapNativeSizes(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            if (_nativeSizes.TryGetValue(path, out (int W, int H) size))
            {
                _nativeSizes[path] = (size.H, size.W);
            }
        }
    }

    /// <summary>Drops the paths' bitmaps and reloads the ones in the viewport.</summary>
    public void ReloadPaths(IEnumerable<string> paths)
    {
        // Evicted visible items are unloaded, so the replay below restarts the load for them.
        EvictPaths(paths);
        ReplayViewport();
    }

    /// <summary>After a quarter turn: the recorded sizes swap and the thumbnails reload.</summary>
    public void RefreshAfterRotate(IEnumerable<string> paths)
    {
        // Materialized once because the paths are enumerated twice.
        List<string> list = paths.ToList();
        SwapNativeSizes(list);
        ReloadPaths(list);
    }

    /// <summary>
    /// True when the file's last write is at most one second before sinceUtc or later; any error
    /// reading it gives false.
    /// </summary>
    private static bool WasWrittenSince(string path, DateTime sinceUtc)
    {
        try
        {
            // Example: started at 12:00:05 counts a write at 12:00:04.5 but not one at 12:00:03.
            return File.GetLastWriteTimeUtc(path) >= sinceUtc.AddSeconds(-1d);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fills the backend's disk cache and the review sink for one entry without producing a bitmap
    /// for the grid.
    /// </summary>
    private void WarmEntryOnDisk(ImageEntry entry, CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            return;
        }

        string path = entry.Path;
        (string source, FileStamp stamp) = RenderBinding.DecodeSourceWithStamp(entry);
        SemaphoreSlim gate = _semaphores.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        // Does not wait: a path being decoded elsewhere is skipped and stays unwarmed for a later
        // pass.
        if (!gate.Wait(0))
        {
            return;
        }

        int backoffMs = 0;
        DateTime started = DateTime.UtcNow;
        try
        {
            // Checked after taking the gate so two warm-up threads cannot both warm the same path.
            if (_diskWarmed.ContainsKey(path))
            {
                return;
            }

            Stopwatch sw = Stopwatch.StartNew();
            // Decodes only when the backend reports nothing on disk for this source and stamp.
            if (!_backend.IsOnDisk(source, stamp))
            {
                ThumbCacheResult result = _backend.LoadThumb(source, false, stamp);
                if (result.NativeW > 0)
                {
                    _nativeSizes[path] = (result.NativeW, result.NativeH);
                }
            }
            // The result is discarded; the call is made for its effect on the review sink.
            _reviewSink.Get(path);
            long elapsed = sw.ElapsedMilliseconds;
            PerfLog.Thumb("thumb_scanner_disk", path, elapsed);
            // Marked only after the disk step and the review fetch succeeded.
            _diskWarmed[path] = 0;
            // A warm slower than 400 ms makes this thread pause, longer while suppressed, to leave
            // disk bandwidth to other work.
            if (elapsed > 400L)
            {
                backoffMs = IsSuppressed ? 150 : 75;
            }
        }
        catch (Exception ex) when (ex is not CodecMissingException && WasWrittenSince(source, started))
        {
            // An error while the file was being written leaves the path unwarmed so a later pass
            // retries it.
            AppLog.Info($"Disk-Warm kollidierte mit einem Schreibvorgang, bleibt offen: {Path.GetFileName(path)} ({ex.GetType().Name})");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Thumb disk-warm: " + Path.GetFileName(path), ex);
            // Any other error is logged and the path marked done so this list does not retry it.
            _diskWarmed[path] = 0;
        }
        finally
        {
            ReleaseSemaphore(path, gate);
        }

        // The pause happens after the gate is released, so it never blocks other decodes of the
        // path.
        if (backoffMs > 0)
        {
            Thread.Sleep(backoffMs);
        }
    }

    /// <summary>
    /// Returns true when the item needs no further attempt, including cancellation and failure, and
    /// false when its gate was busy and it is still not loaded; waitMs above 0 waits that long for
    /// the gate.
    /// </summary>
    private bool DecodeForViewport(ThumbItem item, bool preferFallback, CancellationToken token, int waitMs = 0)
    {
        if (token.IsCancellationRequested)
        {
            return true;
        }

        // Read before the decode so ClearAllAsync during it makes the completion stale.
        int generation = Volatile.Read(ref _generation);
        SemaphoreSlim gate = _semaphores.GetOrAdd(item.Entry.Path, _ => new SemaphoreSlim(1, 1));
        bool entered;
        // With no wait, a busy gate is reported at once.
        if (waitMs <= 0)
        {
            entered = gate.Wait(0);
        }
        else
        {
            try
            {
                entered = gate.Wait(waitMs, token);
            }
            catch (OperationCanceledException)
            {
                return true;
            }
        }

        // Busy gate: the no-wait form asks whether the item is loaded, the waiting form whether
        // its decode is done.
        if (!entered)
        {
            // The straggler loop uses the waiting form and keeps calling until this returns true.
            return waitMs > 0 ? item.IsDecodeDone : item.IsLoaded;
        }

        (string source, FileStamp stamp) = RenderBinding.DecodeSourceWithStamp(item.Entry);
        DateTime started = DateTime.UtcNow;
        try
        {
            // Another thread may have finished this item while the gate was held.
            if (item.IsDecodeDone)
            {
                return true;
            }

            // Loops at most twice: the filter lets only the first attempt retry, so a second
            // failure leaves the loop.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Decode();
                    return true;
                }
                catch (Exception ex) when (attempt == 0 && ex is not CodecMissingException && WasWrittenSince(source, started))
                {
                    // A failure while the file was being written waits 200 ms and tries once more.
                    AppLog.Info($"Thumb-Decode kollidierte mit einem Schreibvorgang, zweiter Versuch: {item.Entry.FileName} ({ex.GetType().Name})");
                    Thread.Sleep(CollisionRetryDelayMs);
                }
            }
        }
        catch (Exception ex)
        {
            // Codec-missing errors and failures after the retry mark the item failed on the
            // dispatcher.
            AppLog.Warn("Thumb viewport: " + item.Entry.FileName, ex);
            bool codecMissing = ex is CodecMissingException;
            _dispatcher.InvokeAsync(() =>
            {
                if (codecMissing)
                {
                    item.IsCodecMissing = true;
                }
                item.IsFailed = true;
            });
            // Returns true so a failed item is not sent to the straggler loop.
            return true;
        }
        finally
        {
            ReleaseSemaphore(item.Entry.Path, gate);
        }

        // Decodes, fetches review data and queues the result for the UI thread; runs only while
        // the gate is held.
        void Decode()
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The flag passed to LoadThumb is true only when neither preferFallback nor the item's
            // current fallback state is set.
            ThumbCacheResult result = _backend.LoadThumb(source, !preferFallback && !item.IsFallbackSource, stamp);
            if (result.NativeW > 0)
            {
                _nativeSizes[item.Entry.Path] = (result.NativeW, result.NativeH);
            }
            ReviewMetadata? review = _reviewSink.Get(item.Entry.Path);
            PerfLog.Thumb("thumb_viewport", item.Entry.Path, sw.ElapsedMilliseconds);
            // Only a non-fallback result marks the path as warmed on disk.
            if (!result.IsFallback)
            {
                _diskWarmed[item.Entry.Path] = 0;
            }
            // The generation captured at the start goes with the result so DrainCompletions can
            // drop it after a clear.
            EnqueueCompletion((item, result.Thumb, review, result.IsFallback), generation);
        }
    }

    /// <summary>
    /// Queues a result with the given generation and makes sure a drain is scheduled.
    /// </summary>
    internal void EnqueueCompletion((ThumbItem Item, BitmapSource? Bitmap, ReviewMetadata? Review, bool IsFallback) result, int generation)
    {
        _completions.Enqueue((result.Item, result.Bitmap, result.Review, result.IsFallback, generation));
        ScheduleDrain();
    }

    /// <summary>
    /// Stamps the result with the current generation, so it is applied unless a clear happens
    /// before the drain.
    /// </summary>
    internal void EnqueueCurrent((ThumbItem Item, BitmapSource? Bitmap, ReviewMetadata? Review, bool IsFallback) result)
    {
        EnqueueCompletion(result, Volatile.Read(ref _generation));
    }

    /// <summary>
    /// The compare-exchange lets only the first caller post a drain until that drain clears the
    /// flag.
    /// </summary>
    private void ScheduleDrain()
    {
        if (Interlocked.CompareExchange(ref _drainScheduled, 1, 0) != 0)
        {
            return;
        }
        // The drain runs through the dispatcher's input-priority method.
        _dispatcher.InvokeAsyncInput(DrainCompletions);
    }

    // Übernimmt fertige Decodes auf dem UI-Thread, höchstens DrainBudgetMs pro Durchgang.
    private void DrainCompletions()
    {
        // The flag is cleared before draining so results queued during this pass schedule another
        // drain.
        Interlocked.Exchange(ref _drainScheduled, 0);
        long start = Stopwatch.GetTimestamp();
        while (_completions.TryDequeue(out var completion))
        {
            // Results from an earlier generation are discarded without touching the item.
            if (completion.Generation == Volatile.Read(ref _generation))
            {
                ApplyDecoded(completion.Item, completion.Bitmap, completion.Review, completion.IsFallback);
            }

            // Example: a 4 ms budget and 30 results at 0.3 ms each applies about 14 and
            // reschedules the rest.
            if (Stopwatch.GetElapsedTime(start).TotalMilliseconds >= DrainBudgetMs && !_completions.IsEmpty)
            {
                ScheduleDrain();
                return;
            }
        }
    }

    // Passt den Budget-Divisor an, wenn das Working-Set deutlich über den gemeldeten Bitmap-Bytes liegt.
    private void Calibrate()
    {
        // The first call only sets the timestamp; later calls act at most every two seconds.
        long now = Stopwatch.GetTimestamp();
        if (_lastCalibration == 0L)
        {
            _lastCalibration = now;
            return;
        }
        if (now - _lastCalibration < 2L * Stopwatch.Frequency)
        {
            return;
        }

        _lastCalibration = now;
        // Counters are taken and reset every interval, whether or not the factor changes.
        int decodes = Interlocked.Exchange(ref _decodesSinceCalibration, 0);
        int latencies = _latencySamples;
        _latencySamples = 0;
        int evictions = _evictionsSinceCalibration;
        _evictionsSinceCalibration = 0;
        long pressure = MemoryPressure;
        long workingSet = Environment.WorkingSet;

        // The first full interval records the working set not explained by bitmaps as baseline and
        // stops there.
        if (_baselineBytes == 0L)
        {
            _baselineBytes = Math.Max(1L, workingSet - pressure);
            return;
        }
        // Only a quiet interval, with no decodes, latency samples or evictions, is used to
        // measure.
        if (decodes != 0 || latencies != 0 || evictions != 0)
        {
            return;
        }
        // With 512 MiB or less of bitmap pressure the measurement is too small to act on.
        if (pressure <= 512L << 20)
        {
            return;
        }

        // The factor can only grow, so the effective budget only shrinks until the instance goes
        // away.
        _scaleFactor = ComputeScaleFactor(_scaleFactor, workingSet, _baselineBytes, pressure);
    }

    /// <summary>
    /// Example: working set 3 GiB, baseline 500 MiB and pressure 1 GiB give 2572/1024 ≈ 2.51; a
    /// ratio of 4 is cut to 3, and a ratio below the current factor keeps the current one.
    /// </summary>
    internal static double ComputeScaleFactor(double current, long workingSet, long baseline, long pressure)
    {
        return Math.Clamp((double)(workingSet - baseline) / pressure, current, MaxScaleFactor);
    }

    /// <summary>
    /// Caps how many ranks one viewport run decodes: 80 percent of the effective budget divided by
    /// the bytes per item; unbounded budgets give int.MaxValue.
    /// </summary>
    private int ComputeViewportLimit()
    {
        if (_budgetBytes <= 0L)
        {
            return int.MaxValue;
        }

        long perItem;
        lock (_lruLock)
        {
            // With at least 32 tracked items the measured average is used.
            perItem = _lru.Count >= 32 ? _trackedBytes / _lru.Count : 0L;
        }
        // Too few samples fall back to the same estimate as ComputeItemLimit.
        if (perItem <= 0L)
        {
            int edge = _backend.GetThumbEdge();
            perItem = (long)edge * edge * 8L / 3L;
        }
        // Example: 1 GiB effective budget and 200 KiB per item give 858993459 / 204800 = 4194
        // items.
        return (int)Math.Min(int.MaxValue, EffectiveBudget * 4L / 5L / Math.Max(1L, perItem));
    }

    /// <summary>
    /// Returns whether the switch succeeded; an exception from the native call counts as failure.
    /// </summary>
    private static bool SetBackgroundMode(bool begin)
    {
        try
        {
            return SetThreadPriority(GetCurrentThread(), begin ? ThreadModeBackgroundBegin : ThreadModeBackgroundEnd);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Viewport-Decodes von der Mitte aus. Die ersten 2×N Slots bedienen die sichtbaren Kacheln
    /// (zweiter Durchgang mit Fallback-Vorzug), danach folgt der Vorlauf; Helfer kommen erst dann hinzu.
    /// </summary>
    private async Task RunViewportLoadAsync(CancellationToken token, int centre, int offset = 0)
    {
        // Reuses the cached copy of Items, so workers index a list that Reset cannot change under
        // them.
        List<ThumbItem> ordered = _itemsSnapshot ??= Items.ToList();
        if (ordered.Count == 0)
        {
            return;
        }

        // Workers from this index up leave once the priority slots are claimed.
        int helperLimit = HalfWorkerCount;
        // Priority slots cover the visible items, at most the list length.
        int priorityCount = Math.Min(offset, ordered.Count);
        // Example: 10000 items, 40 visible, no cap: window 5040 and endIndex 5080, so slots 0 to
        // 39 and 40 to 79 are two passes over ranks 0 to 39, and slots 80 to 5079 are ranks 40 to
        // 5039.
        int window = ClampWindow(ordered.Count, priorityCount, ComputeViewportLimit());
        int endIndex = window + priorityCount;
        // Starts at -1 so the first Interlocked.Increment hands out slot 0.
        int nextIndex = -1;
        // No helper list when the processor count leaves no helpers.
        List<Task>? helperTasks = _helperCount > 0 ? new List<Task>(_helperCount) : null;
        int helpersStarted = 0;
        ConcurrentQueue<ThumbItem> stragglerQueue = new();
        // The straggler loop may stop once both passes of priority slots are counted and its queue
        // is empty.
        int doneLimit = 2 * priorityCount;
        int doneCount = 0;
        int stragglerLaunched = 0;
        Task? stragglerTask = null;

        // Every worker is started even with a cancelled token; each checks the token in its own
        // loop.
        Task[] workers = new Task[_workerCount];
        for (int w = 0; w < _workerCount; w++)
        {
            int workerIndex = w;
            workers[w] = Task.Run(() => WorkerLoop(workerIndex), CancellationToken.None);
        }

        // Helpers and the straggler are started from inside workers, so once all workers are done
        // their tasks are known and can be awaited.
        await Task.WhenAll(workers);
        if (helperTasks != null && helperTasks.Count > 0)
        {
            await Task.WhenAll(helperTasks);
        }
        if (stragglerTask != null)
        {
            await stragglerTask;
        }

        // Claims slots from the shared counter until the run is cancelled, the slots are used up
        // or, for upper workers, the priority slots are gone.
        void WorkerLoop(int workerIndex)
        {
            while (!token.IsCancellationRequested)
            {
                // Example with 6 workers and 40 visible: workers 3 to 5 stop once slot 79 is
                // claimed, leaving read-ahead to workers 0 to 2 and the helpers.
                if (workerIndex >= helperLimit && priorityCount > 0 && Volatile.Read(ref nextIndex) + 1 >= 2 * priorityCount)
                {
                    return;
                }

                // Each slot is claimed once across workers and helpers.
                int slot = Interlocked.Increment(ref nextIndex);
                if (slot >= endIndex)
                {
                    return;
                }

                // The first block of priority slots is the first pass, the second block the pass
                // that prefers fallbacks; both map to the same ranks.
                bool priority = priorityCount > 0 && slot < 2 * priorityCount;
                bool secondPass = priority && slot >= priorityCount;
                int rank = slot < priorityCount ? slot : slot - priorityCount;
                ThumbItem item = ordered[OffsetIndex(ordered.Count, centre, rank)];
                try
                {
                    // The continue still runs the finally, so skipped priority slots count as
                    // done.
                    if (!AllowCloud && item.IsCloudOnly)
                    {
                        continue;
                    }
                    if (item.IsDecodeDone)
                    {
                        continue;
                    }

                    // The first worker to reach read-ahead starts all helpers, once per run.
                    if (helperTasks != null && slot >= 2 * priorityCount && Interlocked.CompareExchange(ref helpersStarted, 1, 0) == 0)
                    {
                        StartHelpers();
                    }
                    // Read-ahead decodes tell Calibrate that the interval was not quiet.
                    if (slot >= 2 * priorityCount)
                    {
                        Interlocked.Increment(ref _decodesSinceCalibration);
                    }

                    // A visible item whose gate was busy goes to the straggler loop, which is
                    // started once per run.
                    if (!DecodeForViewport(item, secondPass, token) && priority)
                    {
                        stragglerQueue.Enqueue(item);
                        if (Interlocked.CompareExchange(ref stragglerLaunched, 1, 0) == 0)
                        {
                            StartStraggler();
                        }
                    }
                }
                finally
                {
                    // Counts every priority slot, whatever its outcome, so the straggler loop can
                    // tell when the priority passes are over.
                    if (priority)
                    {
                        Interlocked.Increment(ref doneCount);
                    }
                }
            }
        }

        // Helpers run on dedicated threads because they change thread priority and background
        // mode.
        void StartHelpers()
        {
            for (int i = 0; i < _helperCount; i++)
            {
                helperTasks!.Add(Task.Factory.StartNew(HelperLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
            }
        }

        // Takes read-ahead slots from the same counter as the workers, at lowest priority and in
        // background mode between decodes; the thread's priority is restored on exit.
        void HelperLoop()
        {
            Thread thread = Thread.CurrentThread;
            ThreadPriority previousPriority = thread.Priority;
            // Lowest priority lets helpers yield to the workers and to the UI thread.
            thread.Priority = ThreadPriority.Lowest;
            // A failed switch means the mode is not touched again in this loop.
            bool background = SetBackgroundMode(true);
            try
            {
                while (!token.IsCancellationRequested)
                {
                    int slot = Interlocked.Increment(ref nextIndex);
                    if (slot >= endIndex)
                    {
                        return;
                    }

                    ThumbItem item = ordered[OffsetIndex(ordered.Count, centre, slot - priorityCount)];
                    if ((AllowCloud || !item.IsCloudOnly) && !item.IsDecodeDone)
                    {
                        Interlocked.Increment(ref _decodesSinceCalibration);
                        // Background mode is left for the duration of each decode and entered
                        // again afterwards.
                        if (background)
                        {
                            SetBackgroundMode(false);
                        }
                        DecodeForViewport(item, false, token);
                        if (background)
                        {
                            SetBackgroundMode(true);
                        }
                    }
                }
            }
            finally
            {
                // The thread ends in normal mode and with its previous priority.
                if (background)
                {
                    SetBackgroundMode(false);
                }
                thread.Priority = previousPriority;
            }
        }

        // A dedicated thread, since the loop sleeps and waits on gates.
        void StartStraggler()
        {
            stragglerTask = Task.Factory.StartNew(StragglerLoop, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        // Retries visible items whose gate was busy, waiting up to StragglerWaitMs per attempt
        // until each is decoded, scrolled away or the run is cancelled.
        void StragglerLoop()
        {
            // Each item is handled once per run, however often it was queued.
            HashSet<ThumbItem> seen = new();
            int collected = 0;
            int delivered = 0;
            while (!token.IsCancellationRequested)
            {
                if (stragglerQueue.TryDequeue(out ThumbItem? item))
                {
                    // Items that left the viewport or were decoded meanwhile are dropped.
                    if (seen.Add(item) && item.IsInViewport && !item.IsDecodeDone)
                    {
                        collected++;
                        while (!token.IsCancellationRequested && item.IsInViewport && !item.IsDecodeDone)
                        {
                            // A false result means the gate is still busy and the item not done,
                            // so the wait repeats.
                            if (DecodeForViewport(item, true, token, StragglerWaitMs))
                            {
                                if (token.IsCancellationRequested)
                                {
                                    break;
                                }
                                delivered++;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // With the queue empty, the loop ends once all priority slots are counted,
                    // else polls every 25 ms.
                    if (Volatile.Read(ref doneCount) >= doneLimit)
                    {
                        break;
                    }
                    Thread.Sleep(25);
                }
            }

            if (collected > 0)
            {
                AppLog.Info($"Worker B: Straggler-Konsument — {collected} eingesammelt, {delivered} selbst nachgeliefert");
            }
        }
    }

    /// <summary>
    /// Puts a finished decode into its item on the UI thread, keeps GC pressure in step and updates
    /// the LRU.
    /// </summary>
    private void ApplyDecoded(ThumbItem item, BitmapSource? bitmap, ReviewMetadata? review, bool isFallback)
    {
        // Results for items replaced by Rebuild or dropped by ResetAll are discarded.
        if (!_itemsByPath.TryGetValue(item.Entry.Path, out ThumbItem? current) || !ReferenceEquals(current, item))
        {
            return;
        }

        // An item waiting since it became visible yields one latency sample for Calibrate.
        if (item.VisibleSinceTicks != 0L)
        {
            PerfLog.VisibilityLatency((long)Stopwatch.GetElapsedTime(item.VisibleSinceTicks).TotalMilliseconds, item.Entry.Path);
            _latencySamples++;
            item.VisibleSinceTicks = 0L;
        }

        // Pressure is swapped only for a different bitmap, so the same bitmap is never counted
        // twice.
        if (!ReferenceEquals(item.Source, bitmap))
        {
            RemovePressure(item.Source);
            AddPressure(bitmap);
        }

        item.Source = bitmap;
        item.IsFallbackSource = isFallback;
        // The review is overwritten even when the decode fetched none.
        item.Review = review;
        if (item.IsCloudOnly)
        {
            item.IsCloudOnly = false;
        }
        // Visible items leave the LRU here; others are tracked and may trigger evictions.
        Touch(item.Entry.Path);
    }

    /// <summary>
    /// Passing the token means a pass cancelled before it starts never runs.
    /// </summary>
    private Task StartWarmUp(CancellationToken token, string? centerPath = null)
    {
        return Task.Factory.StartNew(() => RunWarmUp(centerPath, token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    // Wärmt den Disk-Cache in Stapeln von der Mitte aus und frischt veraltete Katalogeinträge auf.
    private void RunWarmUp(string? centerPath, CancellationToken token)
    {
        // Below-normal priority keeps warming behind viewport decodes and the UI.
        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
        // The list is read once, so a SetEntries during the pass does not affect it.
        IReadOnlyList<ImageEntry> entries = _entries;
        if (entries.Count == 0)
        {
            return;
        }

        // The centre stays 0 when centerPath is null or not in the list.
        int centre = 0;
        if (centerPath != null)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Path, centerPath, StringComparison.OrdinalIgnoreCase))
                {
                    centre = i;
                    break;
                }
            }
        }

        // Example: parallelism 2 gives batches of 4 entries, taken centre-out through OffsetIndex.
        int batchSize = _decodeParallelism * 2;
        ParallelOptions options = new() { MaxDegreeOfParallelism = _decodeParallelism };
        for (int offset = 0; offset < entries.Count; offset += batchSize)
        {
            if (token.IsCancellationRequested)
            {
                break;
            }

            // The last batch may be smaller; offset plus j never reaches the list count.
            int take = Math.Min(batchSize, entries.Count - offset);
            List<ImageEntry> toWarm = new(take);
            List<ImageEntry>? toTouch = null;
            // Asked once per batch, so a catalog switched on mid-pass is used from the next batch
            // on.
            bool catalogActive = _backend.IsCatalogActive();
            for (int j = 0; j < take; j++)
            {
                ImageEntry entry = entries[OffsetIndex(entries.Count, centre, offset + j)];
                // A mapped item's cloud flag is preferred, since a decode may have cleared it
                // after the entry was made.
                bool cloudOnly = _itemsByPath.TryGetValue(entry.Path, out ThumbItem? item) ? item.IsCloudOnly : entry.IsCloudOnly;
                if (!AllowCloud && cloudOnly)
                {
                    continue;
                }

                // Cloud-allowed entries are also checked against the catalog even when already
                // warmed.
                if (!_diskWarmed.ContainsKey(entry.Path))
                {
                    toWarm.Add(entry);
                }

                // Stale catalog entries are collected per batch and refreshed after the disk warm.
                if (catalogActive && _backend.IsCatalogStale(entry.FolderPath, entry.FileName, entry.ModifiedUtc.UtcTicks))
                {
                    (toTouch ??= new List<ImageEntry>()).Add(entry);
                }
            }

            if (toWarm.Count > 0)
            {
                // At most _decodeParallelism entries are warmed at once.
                Parallel.ForEach(toWarm, options, entry =>
                {
                    // Parallel.ForEach may use other threads, so each body sets its own priority.
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                    WarmEntryOnDisk(entry, token);
                });
            }

            if (toTouch != null)
            {
                Parallel.ForEach(toTouch, options, entry =>
                {
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    _backend.TouchCatalog(entry.Path, entry.FolderPath, entry.FileName, entry.ModifiedUtc.UtcTicks);
                });
            }
        }

        // Completion is announced only for a pass that was not cancelled.
        if (!token.IsCancellationRequested)
        {
            WarmUpCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Any change to Items invalidates the list copy that viewport runs use.
    /// </summary>
    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _itemsSnapshot = null;
    }
}
