using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;

namespace FlashView.App.Services;

/// <summary>
/// Per-folder persistent cache of review metadata so revisiting a folder re-applies ratings/
/// labels instantly. One small JSON file per folder in the "ratings" directory under the cache
/// base. Keys (image paths) inside the file are relative to the folder, so moving the folder
/// doesn't orphan records. The cache is only a speedup; deleting its files loses no ratings.
/// </summary>
public sealed class RatingsCache
{
    /// <summary>
    /// Only read by FlushFolder callers through the scheduled task; it carries no state about which
    /// folders are loaded.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Not readonly: UpdateCacheBase reroots it, and CachePath reads it on every load and flush.
    /// </summary>
    private string _cacheDir;

    // folder → (full image path → metadata + mtime). Flushes of one folder are serialized by a
    // per-folder SemaphoreSlim inside FlushFolder.
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, (ReviewMetadata Review, long Mtime)>> _mem = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Marks folders whose load was attempted, so a missing or corrupt file is not re-read on every
    /// visit; only PurgeAll resets it.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _loaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds at most one pending delayed flush per folder; the entry is removed just before that
    /// flush runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _flushScheduled = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Semaphores are created on demand and never removed, so every flush of a folder shares the
    /// same one.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _flushLocks = new(StringComparer.OrdinalIgnoreCase);

    public RatingsCache(string cacheBase, IClock clock)
    {
        _clock = clock;
        _cacheDir = Path.Combine(cacheBase, "ratings");
    }

    /// <summary>Reroot the cache after a portable ↔ AppData move. Disk files are NOT migrated.
    /// In-memory state is left in place since the folder keys and entries are still valid.</summary>
    public void UpdateCacheBase(string cacheBase)
    {
        _cacheDir = Path.Combine(cacheBase, "ratings");
    }

    /// <summary>
    /// Clearing _loaded lets the next EnsureLoaded read from disk again, which finds nothing once
    /// the directory is gone.
    /// </summary>
    public void PurgeAll()
    {
        _mem.Clear();
        _loaded.Clear();
        try { if (Directory.Exists(_cacheDir)) Directory.Delete(_cacheDir, recursive: true); }
        catch (Exception ex) { AppLog.Warn("Ratings cache clear failed", ex); }
    }

    private ConcurrentDictionary<string, (ReviewMetadata Review, long Mtime)> GetOrCreateFolderMap(string folder)
        => _mem.GetOrAdd(folder, _ => new ConcurrentDictionary<string, (ReviewMetadata, long)>(StringComparer.OrdinalIgnoreCase));

    /// <summary>Load a folder's cache file into memory the first time we visit it.</summary>
    public void EnsureLoaded(string folderPath)
    {
        // TryAdd lets only the first caller for a folder run LoadFolder.
        if (_loaded.TryAdd(folderPath, true)) LoadFolder(folderPath);
    }

    public bool TryGet(string imagePath, out ReviewMetadata review)
    {
        // The folder key must match the one Update and LoadFolder use; a root path has no
        // directory and maps to "".
        var folder = Path.GetDirectoryName(imagePath) ?? "";
        if (_mem.TryGetValue(folder, out var map) && map.TryGetValue(imagePath, out var v)) { review = v.Review; return true; }
        review = null!; return false;
    }

    /// <summary>TryGet plus the cached content mtime recorded with it, so a file whose bytes
    /// changed under an unchanged path can be detected. mtime 0 ⇒ unknown.</summary>
    public bool TryGetWithMtime(string imagePath, out ReviewMetadata review, out long mtime)
    {
        var folder = Path.GetDirectoryName(imagePath) ?? "";
        if (_mem.TryGetValue(folder, out var map) && map.TryGetValue(imagePath, out var v)) { review = v.Review; mtime = v.Mtime; return true; }
        review = null!; mtime = 0; return false;
    }

    /// <summary>Record the mtime for <paramref name="imagePath"/> in memory without touching its
    /// review (which may legitimately be null at this point).</summary>
    public void SetMtime(string imagePath, long mtime)
    {
        var folder = Path.GetDirectoryName(imagePath) ?? "";
        // No flush is scheduled here, and FlushFolder skips entries with a null review, so an
        // mtime alone is never written.
        GetOrCreateFolderMap(folder).AddOrUpdate(imagePath,
            addValueFactory: _ => (null!, mtime),
            updateValueFactory: (_, e) => (e.Review, mtime));
    }

    public void Update(string imagePath, ReviewMetadata review, long mtime = 0)
    {
        var folder = Path.GetDirectoryName(imagePath) ?? "";
        // The whole tuple is replaced, so the default mtime of 0 overwrites a known mtime with
        // "unknown".
        GetOrCreateFolderMap(folder)[imagePath] = (review, mtime);
        ScheduleFlush(folder);
    }

    /// <summary>Coalesce bursts of ratings/labels into one write ~250ms after the first change.</summary>
    private void ScheduleFlush(string folder)
    {
        // Updates made while a flush is pending ride on that flush, so a burst costs one write.
        if (!_flushScheduled.TryAdd(folder, 0)) return; // already scheduled

        _ = Task.Run(async () =>
        {
            await _clock.Delay(TimeSpan.FromMilliseconds(250));
            // Removed before flushing, so a change made during the write schedules a new flush
            // rather than being lost.
            _flushScheduled.TryRemove(folder, out _);
            FlushFolder(folder);
        });
    }

    /// <summary>Load a folder's cache into memory (missing/corrupt cache file → nothing loaded,
    /// never an error).</summary>
    private void LoadFolder(string folderPath)
    {
        var path = CachePath(folderPath);
        if (File.Exists(path))
        {
            try
            {
                var dto = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllText(path), JsonOpts);
                if (dto != null)
                {
                    var map = GetOrCreateFolderMap(folderPath);
                    // Disk values replace any in-memory entry for the same file name.
                    foreach (var (name, e) in dto)
                        map[Path.Combine(folderPath, name)] = (e.ToMeta(), e.Mtime);
                }
            }
            catch (Exception ex) { AppLog.Warn($"RatingsCache load failed ({folderPath})", ex); }
        }
    }

    /// <summary>Shared SemaphoreSlim retained per folder so concurrent flushes of the same
    /// folder serialize properly.</summary>
    internal SemaphoreSlim FlushLockFor(string folderPath) =>
        _flushLocks.GetOrAdd(folderPath, _ => new SemaphoreSlim(1, 1));

    internal void FlushFolder(string folderPath)
    {
        var sem = FlushLockFor(folderPath);
        // Wait(0) never blocks. On contention the flush is re-queued for another 250ms; if one is
        // already pending, that one covers it.
        if (!sem.Wait(0)) { ScheduleFlush(folderPath); return; } // another flush in flight → requeue
        try
        {
            var dto = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            if (_mem.TryGetValue(folderPath, out var map))
            {
                foreach (var (path, t) in map)
                {
                    var (meta, mtime) = t;
                    // Entries with nothing to show are dropped, so the file holds only files with
                    // a rating, label, pick or reject.
                    if (meta != null && !IsEmpty(meta)) dto[Path.GetFileName(path)] = CacheEntry.From(meta, mtime);
                }
            }
            var cachePath = CachePath(folderPath);
            // Deleting the file when nothing is left keeps cleared ratings from coming back on the
            // next load. The finally still releases the semaphore.
            if (dto.Count == 0) { if (File.Exists(cachePath)) File.Delete(cachePath); return; }
            // Needed because PurgeAll or a reroot may have left no directory.
            Directory.CreateDirectory(_cacheDir);
            AtomicFile.WriteAllText(cachePath, JsonSerializer.Serialize(dto, JsonOpts));
        }
        catch (Exception ex) { AppLog.Error($"RatingsCache flush failed ({folderPath})", ex); }
        finally { sem.Release(); }
    }

    /// <summary>
    /// Lowercasing before hashing makes case variants of one folder share a file, matching the
    /// case-insensitive keys.
    /// </summary>
    private string CachePath(string folderPath) => Path.Combine(_cacheDir, Hashing.Sha1Hex(folderPath.ToLowerInvariant()) + ".json");

    private static bool IsEmpty(ReviewMetadata m) => m.Rating == null && string.IsNullOrEmpty(m.ColorLabel) && m.IsPicked != true && m.IsRejected != true;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Mtime: the image file's content mtime when this entry was cached; 0 = unknown.
    private sealed record CacheEntry(
        [property: JsonPropertyName("r")] int? Rating,
        [property: JsonPropertyName("l")] string? ColorLabel,
        [property: JsonPropertyName("p")] bool? IsPicked,
        [property: JsonPropertyName("j")] bool? IsRejected,
        [property: JsonPropertyName("m")] long Mtime = 0)
    {
        public ReviewMetadata ToMeta() => new()
        {
            Rating = Rating, ColorLabel = ColorLabel, IsPicked = IsPicked, IsRejected = IsRejected,
        };

        /// <summary>
        /// Defaults become null and are omitted. For example, rating 3, empty label, not picked,
        /// not rejected, mtime 0 is written as {"r":3,"m":0}.
        /// </summary>
        public static CacheEntry From(ReviewMetadata m, long mtime) => new(
            Rating:      m.Rating is > 0 ? m.Rating : null,
            ColorLabel:  string.IsNullOrEmpty(m.ColorLabel) ? null : m.ColorLabel,
            IsPicked:    m.IsPicked == true ? true : null,
            IsRejected:  m.IsRejected == true ? true : null,
            Mtime:       mtime);
    }
}
