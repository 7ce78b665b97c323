using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using FlashView.Infrastructure.Imaging;

namespace FlashView.App.Services;

/// <summary>On-disk thumbnail cache. Keyed by SHA1(fullPath + lastWriteUtcTicks + size + edge).
/// Editing a file invalidates its entry automatically. The shard directory is enumerated
/// once into a per-shard index so lookups are an O(1) ConcurrentDictionary probe instead
/// of a File.Exists per file.</summary>
public sealed class ThumbnailCache
{
    private string _cacheDir;
    private int _edge;
    private int _migrationDone;

    public ThumbnailCache(string cacheBase, int edge = 256)
    {
        _cacheDir = Path.Combine(cacheBase, "thumbs");
        _edge = edge;
    }

    /// <summary>
    /// Clears the shard index because its keys are directory paths under the old base, and resets
    /// the migration flag so the new directory gets its own one-time check.
    /// </summary>
    public void UpdateCacheBase(string cacheBase)
    {
        _cacheDir = Path.Combine(cacheBase, "thumbs");
        Interlocked.Exchange(ref _migrationDone, 0);
        _shardIndex.Clear();
    }

    /// <summary>
    /// Entries at the old edge stay on disk; Get can still use them as fallbacks until a decode at
    /// the new edge is written.
    /// </summary>
    public void UpdateEdge(int edge) => Interlocked.Exchange(ref _edge, edge);

    internal int CurrentEdge => _edge;

    public bool CollectExif { get; set; }

    /// <summary>Fires when a decode or an explicit collection pass produced capture data
    /// for a file. A null value from <see cref="CollectExifIfMissing"/> means the file
    /// was read fine but had no capture data.</summary>
    public event Action<string, Core.Domain.ExifValues?, long>? ExifDecoded;

    /// <summary>App-supplied predicate: is this file's capture not yet known for its
    /// current ticks? Keeps the cache layer free of index/db coupling.</summary>
    public Func<string, string, long, bool>? NeedsExif { get; set; }

    /// <summary>True when collection is enabled and the app reports this file's capture
    /// data as missing for its current ticks.</summary>
    public bool ExifMissing(string folderPath, string fileName, long mtimeUtcTicks)
        => CollectExif && NeedsExif is not null && NeedsExif(folderPath, fileName, mtimeUtcTicks);

    /// <summary>Ensure <paramref name="path"/> has cached capture data: probe first, and on
    /// a miss do one metadata extraction pass — no bitmap, no resize — reported through
    /// <see cref="ExifDecoded"/>. A failed extraction is skipped and retried on a later call.</summary>
    public void CollectExifIfMissing(string path, string folderPath, string fileName, long mtimeUtcTicks)
    {
        if (!ExifMissing(folderPath, fileName, mtimeUtcTicks)) return;
        Core.Domain.ExifValues? exif;
        try { exif = ExifReader.ExtractTyped(path); }
        catch { return; } // next open re-collects
        // An extraction with no fields is reported as null, which marks the file as read but empty
        // rather than leaving it to be collected again.
        if (exif is { HasAny: false }) exif = null;
        ExifDecoded?.Invoke(path, exif, mtimeUtcTicks);
    }

    /// <summary>Has this file's CURRENT (size, mtime) thumb already been decoded at the
    /// CURRENT edge? Index probe only — no decode. True = a follow-up Get would hit at
    /// the current edge. Missing files and any failure return false.</summary>
    internal bool HasCachedCurrentEdge(string imagePath)
    {
        try
        {
            EnsureMigrated();
            var info = new FileInfo(imagePath);
            if (!info.Exists) return false;
            var edge = Volatile.Read(ref _edge);
            // The key folds in full path, mtime ticks, length and edge, so an edited file or an
            // edge change yields a different key and never matches a stale entry.
            var key = HashKey(info.FullName, info.LastWriteTimeUtc.Ticks, info.Length, edge);
            // The first two hex characters of the hash pick the shard directory, giving at most
            // 256 shards.
            var shardDir = Path.Combine(_cacheDir, key[..2]);
            return GetShardIndex(shardDir).ContainsKey(key);
        }
        catch
        {
            return false;
        }
    }

    public ThumbCacheResult Get(string imagePath, bool useFallback = true)
    {
        EnsureMigrated();
        var info = new FileInfo(imagePath);
        var edge = Volatile.Read(ref _edge);

        if (TryReadFromDisk(info, edge, out var result))
            return result;

        // Fallback edges, nearest to the current edge first (ties: smaller edge first).
        if (useFallback)
            foreach (var altEdge in EnumerateAltEdges(edge))
                if (TryReadFromDisk(info, altEdge, out var altHit))
                {
                    // A fallback hit is at another edge, so it is flagged to let the caller tell
                    // it apart from an exact-edge hit.
                    altHit.IsFallback = true;
                    return altHit;
                }

        // Reached only when no edge is cached; Decode failures propagate out of Get because only
        // the save below is guarded.
        var decoded = WicThumbnailDecoder.Decode(imagePath, edge, CollectExif);
        var exif = decoded.Exif;
        if (exif is not null)
            ExifDecoded?.Invoke(imagePath, exif, info.LastWriteTimeUtc.Ticks);

        try
        {
            var key = HashKey(info.FullName, info.LastWriteTimeUtc.Ticks, info.Length, edge);
            var shardDir = Path.Combine(_cacheDir, key[..2]);
            Directory.CreateDirectory(shardDir);
            // Native dimensions go into the file name so a later index build can recover them
            // without opening the image.
            var path = Path.Combine(shardDir, $"{key}_{decoded.NativeW}x{decoded.NativeH}.jpg");
            if (SaveToDisk(decoded.Thumb, path))
                GetShardIndex(shardDir)[key] = new ShardEntry(decoded.NativeW, decoded.NativeH, path);
        }
        catch (Exception ex) { AppLog.Warn($"Failed to cache thumb for {imagePath}", ex); }

        return new ThumbCacheResult(decoded.Thumb, decoded.NativeW, decoded.NativeH, false);
    }

    // Format-v2 migration marker. Older entries are named "<hash>.jpg" without embedded
    // dimensions; current names are "<hash>_<W>x<H>.jpg". On first use of a cache dir
    // without the marker, the old entries (names without '_') are deleted wholesale and
    // will be re-decoded on demand.
    private const string FormatStamp = ".format-v2";

    private void EnsureMigrated()
    {
        // Only the first caller per cache directory runs the migration; the flag stays set even if
        // the attempt below fails.
        if (Interlocked.CompareExchange(ref _migrationDone, 1, 0) != 0) return;
        try
        {
            if (!Directory.Exists(_cacheDir)) return;
            var stamp = Path.Combine(_cacheDir, FormatStamp);
            // The marker makes migration a one-time cost per directory.
            if (File.Exists(stamp)) return;
            long purged = 0;
            foreach (var p in Directory.EnumerateFiles(_cacheDir, "*.jpg", SearchOption.AllDirectories))
            {
                // Current names always contain '_', so only old-format files are deleted.
                if (Path.GetFileNameWithoutExtension(p).Contains('_')) continue;
                try { File.Delete(p); purged++; } catch { }
            }
            // The marker is written after the sweep, so an interrupted sweep is repeated on a
            // later process start.
            File.WriteAllText(stamp, "");
            if (purged > 0)
            {
                AppLog.Warn($"Thumb cache migration v2: purged {purged} pre-v1.6.4 entries.");
                // Shards indexed before the purge may list deleted files, so the whole index is
                // rebuilt lazily.
                _shardIndex.Clear();
            }
        }
        catch (Exception ex) { AppLog.Warn("Thumb cache migration failed", ex); }
    }

    /// <summary>Parses the dimensions embedded in a "&lt;hash&gt;_&lt;W&gt;x&lt;H&gt;.jpg"
    /// file name. Returns false for malformed names or non-positive dimensions.</summary>
    private static bool TryParseDims(string filePath, out int w, out int h)
    {
        w = h = 0;
        var span = Path.GetFileNameWithoutExtension(filePath.AsSpan());
        int us = span.IndexOf('_');
        // us must be at least 1, so a name with an empty hash part is rejected.
        if (us <= 0) return false;
        var dims = span[(us + 1)..];
        int xi = dims.IndexOf('x');
        // xi must leave digits on both sides: "_x5" and "_5x" both fail.
        if (xi <= 0 || xi == dims.Length - 1) return false;
        return int.TryParse(dims[..xi], out w) && int.TryParse(dims[(xi + 1)..], out h) && w > 0 && h > 0;
    }

    /// <summary>Finds the cached entry for this (path, size, mtime) at the given edge and
    /// returns it with its name-derived dims. Returns false (and self-heals a corrupt
    /// file) when nothing usable is cached.</summary>
    private bool TryReadFromDisk(FileInfo info, int edge, out ThumbCacheResult result)
    {
        result = default;
        var key = HashKey(info.FullName, info.LastWriteTimeUtc.Ticks, info.Length, edge);
        var shardDir = Path.Combine(_cacheDir, key[..2]);
        var shard = GetShardIndex(shardDir);
        if (!shard.TryGetValue(key, out var entry)) return false;
        try
        {
            result = new ThumbCacheResult(LoadFromDisk(entry.FullPath), entry.W, entry.H, false);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Corrupt thumb cache {entry.FullPath}", ex);
            // Dropping the index entry and the file lets the next Get decode a fresh thumb at the
            // same key.
            shard.TryRemove(key, out _);
            try { File.Delete(entry.FullPath); } catch { }
            return false;
        }
    }

    /// <summary>Every other supported edge (supported list minus <paramref name="edge"/>)
    /// ordered by |delta| from <paramref name="edge"/>, ties → SMALLER edge first. Empty
    /// when <paramref name="edge"/> isn't on the supported list.</summary>
    private static IEnumerable<int> EnumerateAltEdges(int edge)
    {
        var supported = AppSettings.SupportedThumbEdges;
        // A non-supported current edge gets no fallbacks at all, rather than nearest-supported
        // ones.
        if (Array.IndexOf(supported, edge) < 0) yield break;
        // Example: supported {128, 256, 384}, edge 256 gives 128 then 384, since both are 128 away
        // and the smaller wins the tie.
        foreach (var altEdge in supported
            .Where(e => e != edge)
            .OrderBy(e => Math.Abs(e - edge))
            .ThenBy(e => e))
            yield return altEdge;
    }

    // Per-shard-directory index of cached entries, built lazily on first probe.
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ShardEntry>> _shardIndex
        = new(StringComparer.OrdinalIgnoreCase);

    private ConcurrentDictionary<string, ShardEntry> GetShardIndex(string dir) =>
        _shardIndex.GetOrAdd(dir, static d => BuildShardIndex(d));

    private static ConcurrentDictionary<string, ShardEntry> BuildShardIndex(string dir)
    {
        var map = new ConcurrentDictionary<string, ShardEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!Directory.Exists(dir)) return map;
            foreach (var path in Directory.EnumerateFiles(dir, "*.jpg"))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                var us = name.IndexOf('_');
                if (us > 0 && TryParseDims(path, out var w, out var h))
                    map[name[..us]] = new ShardEntry(w, h, path);
            }
        }
        catch (Exception ex) { AppLog.Warn($"Shard index build failed for {dir}", ex); }
        return map;
    }

    // Within-process target paths we have already started writing. Two threads could miss
    // the File.Exists check before either creates the file, with the second deleting the
    // first's just-moved file mid-load. The check is check-then-add, not atomic: a second
    // thread entering between a finishing writer's Remove and its File.Move passes the
    // File.Exists check and starts a redundant write. The redundancy is a same-bytes
    // move-over, so it's harmless rather than incorrect.
    private static readonly ConcurrentDictionary<string, byte> _inFlightWrites
        = new(StringComparer.OrdinalIgnoreCase);

    private static BitmapSource LoadFromDisk(string path)
    {
        // SequentialScan: a cached thumb read is one pass.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 16384, FileOptions.SequentialScan);
        return BitmapHelper.LoadJpeg(fs);
    }

    /// <summary>Returns true when this call wrote the cached file; false when the file
    /// already exists or another writer holds <paramref name="path"/> in flight.</summary>
    private static bool SaveToDisk(BitmapSource src, string path)
    {
        // Claims the path for this process before the existence check, so two threads cannot both
        // write and move over the same target.
        if (!_inFlightWrites.TryAdd(path, 0))
            return false;
        try
        {
            if (File.Exists(path))
                return false; // a previous thread (or a coalesced earlier write) finished
            var enc = new JpegBitmapEncoder { QualityLevel = 85 };
            enc.Frames.Add(BitmapFrame.Create(src));
            // Encoding goes to a temporary file then a move, so readers never open a half-written
            // JPEG under the final name.
            var tmp = path + ".tmp";
            try
            {
                using (var fs = File.Create(tmp))
                    enc.Save(fs);
                File.Move(tmp, path, overwrite: true);
            }
            catch
            {
                try { File.Delete(tmp); } catch { /* ignore */ }
                // Rethrown so Get logs the failure and skips the index update.
                throw;
            }
            return true;
        }
        finally
        {
            // Released in every outcome, including early returns and exceptions, so a failed write
            // does not block later attempts.
            _inFlightWrites.TryRemove(path, out _);
        }
    }

    public Task PurgeAll() => Task.Run(() =>
    {
        try
        {
            if (Directory.Exists(_cacheDir)) Directory.Delete(_cacheDir, recursive: true);
        }
        catch (Exception ex) { AppLog.Warn("Thumb cache clear failed", ex); }
        finally { _shardIndex.Clear(); }
    });

    /// <summary>Removes thumbs whose LastWriteTime is older than <paramref name="maxAge"/>.
    /// Runs at most once per 24h, tracked by a marker file in the cache dir.</summary>
    // Thumbs are keyed by input path, not source content/edit state: a rotate or filter
    // overwrites the same path and bumps LastWriteTime, so a live-but-old edited image may
    // be mtime-purged here instead of re-rendered. Accepted and deliberate; the path will
    // self-heal on the next render.
    public static Task PurgeOlderThan(string cacheBase, TimeSpan maxAge)
    {
        var cacheDir = Path.Combine(cacheBase, "thumbs");
        var stampPath = Path.Combine(cacheDir, ".lastpurge");
        try
        {
            // If the marker cannot be read, the purge runs anyway rather than being skipped.
            if (File.Exists(stampPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stampPath) < TimeSpan.FromHours(24))
                return Task.CompletedTask;
        }
        catch { }

        return Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(cacheDir)) return;
                var cutoff = DateTime.UtcNow - maxAge;
                long deleted = 0;
                foreach (var path in Directory.EnumerateFiles(cacheDir, "*.jpg", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Age is the thumb file's own write time, not the source image's, so a
                        // thumb written long ago is removed even if its source is still in use.
                        if (File.GetLastWriteTimeUtc(path) < cutoff)
                        {
                            File.Delete(path);
                            deleted++;
                        }
                    }
                    catch { }
                }
                // Drop empty shard dirs
                foreach (var dir in Directory.EnumerateDirectories(cacheDir))
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(dir).Any())
                            Directory.Delete(dir);
                    }
                    catch { }
                }
                // Cleanup runs on a static path with no instance, so shard indexes of live
                // ThumbnailCache objects are not cleared and may still list removed files; reads
                // then fail and self-heal.
                if (deleted > 0) AppLog.Warn($"Thumb cache cleanup: deleted {deleted} entries older than {maxAge.TotalDays:F0}d");

                // Mark as complete
                try { Directory.CreateDirectory(cacheDir); File.WriteAllText(stampPath, ""); }
                catch { }
            }
            catch (Exception ex) { AppLog.Warn("Thumb cache cleanup failed", ex); }
        });
    }

    private static string HashKey(string fullPath, long mtimeTicks, long size, int edge)
        => Hashing.Sha1Hex($"{fullPath.ToLowerInvariant()}|{mtimeTicks}|{size}|{edge}");

    /// <summary>Cached shard-entry name-parse outputs.</summary>
    private readonly record struct ShardEntry(int W, int H, string FullPath);
}
