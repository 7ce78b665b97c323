using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace FlashView.App.Services;

/// <summary>
/// Persistent thumbnail cache. Decodes a downsampled thumbnail of an image at the requested edge
/// and saves it as a JPEG under <c>&lt;root&gt;/&lt;2 hex chars&gt;/&lt;sha1(path|mtime|size|edge)&gt;_&lt;W&gt;x&lt;H&gt;.jpg</c>.
/// The filename is the whole key; the native dimensions travel in the filename.
///
/// <para>
/// No count/size cap: entries are only removed by <see cref="Remove"/>, <see cref="Clear"/> and
/// <see cref="PruneExpired"/>.
/// </para>
/// <para>
/// Writes go through <see cref="JpegBitmapEncoder"/>; <see cref="Save"/> keeps one writer per
/// target path (worker, UI and preload threads all write through here).
/// </para>
/// </summary>
public sealed class ThumbCache
{
    private string _root;
    private const string FormatMarker = ".format-v2";   // keys include path+mtime+size

    public ThumbCache(string appDataDir, int edge)
    {
        _root = Path.Combine(appDataDir, "thumbs");
        _edge = edge;
    }

    public void SetRoot(string appDataDir)
    {
        _root = Path.Combine(appDataDir, "thumbs");
        // Resetting to 0 lets the next Has or GetThumb run the legacy-file check against the new
        // root.
        Interlocked.Exchange(ref _migrated, 0); // force re-check for this root
        // Drop the in-memory shard index and own-write stamps — they were built for the previous root.
        _shards.Clear();
        // Stamps are keyed only by source path, so they would otherwise carry over to a root whose
        // index never held the matching entries.
        _stamps.Clear();
    }

    private bool _persistExif;

    /// <summary>
    /// Whether EXIF seen during thumb decodes is requested and forwarded to <see cref="OnSaved"/>.
    /// </summary>
    public bool PersistExif { get => _persistExif; set => _persistExif = value; }

    private int _edge;
    public void SetEdge(int edge) => Interlocked.Exchange(ref _edge, edge);

    internal int Edge => _edge;

    // 0=not started, 1=started. One-time disk check after a root switch.
    private int _migrated;

    // Two-level layout: <root>/<2 hex chars>/<full 40-char sha1>_<W>x<H>.jpg — 256 shards so a
    // shard lookup touches one directory.
    private const int ShardCount = 256;
    // Shard loads race (workers + preloads + sweeps); loser builds are simply dropped.
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, ShardEntry>> _shards
        = new(System.StringComparer.OrdinalIgnoreCase);

    // File stamps this app ITSELF placed at a path (own writes): the re-read must use the
    // new stamp so the path's key matches. Value: the new stamp.
    private readonly ConcurrentDictionary<string, FileStamp> _stamps
        = new(System.StringComparer.OrdinalIgnoreCase);

    // Paths currently being written by Save — one writer per path.
    private static readonly ConcurrentDictionary<string, byte> _inFlight
        = new(System.StringComparer.OrdinalIgnoreCase);

    private Func<string, string?, long, bool>? _exifKeepGate;

    /// <summary>Writes initiated by this app that change a path's stamp. Call right after every
    /// such write so the path's stamp is taken from here.</summary>
    public void NoteOwnWrite(string path)
    {
        try
        {
            // This must run after the write has finished, so the stat captures the final mtime and
            // size.
            FileStamp s = FileStamp.Read(path);
            if (s.IsKnown) _stamps[Path.GetFullPath(path)] = s;
        }
        catch (Exception ex) { AppLog.Warn($"ThumbCache.NoteOwnWrite failed: {path}", ex); }
    }

    /// <summary>
    /// Raised with an image's embedded EXIF seen during a thumb decode. The long argument is the
    /// source's mtime ticks (file identity).
    /// </summary>
    public event System.Action<string, FlashView.Core.Domain.ExifValues?, long>? OnSaved;

    /// <summary>Keep/discard gate for thumb-decode EXIF observations. Null = no EXIF wanted.</summary>
    public Func<string, string?, long, bool>? ExifKeepGate
    {
        get => _exifKeepGate;
        set => _exifKeepGate = value;
    }

    /// <summary>Is EXIF wanted for this file? PersistExif && gate set && gate returns true.</summary>
    public bool WantsExif(string pathFull, string? ext, long mtimeTicks)
    {
        return PersistExif && ExifKeepGate != null && ExifKeepGate(pathFull, ext, mtimeTicks);
    }

    /// <summary>Extracts the embedded EXIF of <paramref name="path"/> and forwards it to
    /// <see cref="OnSaved"/> if the gate wants it. No-op otherwise.</summary>
    public void TryExtractExifForObservers(string path, string pathFull, string? ext, long mtimeTicks)
    {
        if (!WantsExif(pathFull, ext, mtimeTicks)) return;
        FlashView.Core.Domain.ExifValues? exif;
        // Any extraction failure suppresses the event entirely rather than reporting null EXIF.
        try { exif = FlashView.Infrastructure.Imaging.ExifReader.ExtractTyped(path, default(System.Threading.CancellationToken)); }
        catch (System.Exception) { return; }
        // An empty EXIF result is forwarded as null so observers see one form of "nothing found".
        if (exif != null && !exif.HasAny) exif = null;
        OnSaved?.Invoke(path, exif, mtimeTicks);
    }

    // Thumb cache entry for this path at the current edge? Probe via the shard index only.
    // First call after each root change may migrate+scan on this thread.
    internal bool Has(string path, FileStamp knownStamp = default)
    {
        try
        {
            EnsureMigratedOnce();
            string full = Path.GetFullPath(path);
            FileStamp st = ResolveStamp(full, path, knownStamp);
            if (!st.IsKnown) return false;
            int edge = Volatile.Read(ref _edge);
            string key = Key(full, st.MtimeTicks, st.Size, edge);
            string shard = Path.Combine(_root, key[..2]);
            return LoadShard(shard).ContainsKey(key);
        }
        catch { return false; }
    }

    private FileStamp ResolveStamp(string pathFull, string path, FileStamp supplied)
    {
        // An own-write stamp takes priority over the caller's stamp, because a caller may still
        // hold the stat from before the app rewrote the file.
        if (_stamps.TryGetValue(pathFull, out FileStamp s))
        {
            FileStamp cur = FileStamp.Read(path);
            if (!cur.IsKnown || cur == s) return s;
            // The file changed after the own write; the recorded stamp no longer describes it.
            _stamps.TryRemove(new KeyValuePair<string, FileStamp>(pathFull, s));
            return cur;
        }
        return supplied.IsKnown ? supplied
             : FileStamp.Read(path);
    }

    /// <summary>Returns the cached thumb, or decodes, caches and returns a new one.</summary>
    public ThumbCacheResult GetThumb(string path, bool fallback = true, FileStamp knownStamp = default)
    {
        EnsureMigratedOnce();

        if (FlashView.Core.Navigation.SupportedFormats.IsPsd(Path.GetExtension(path)))
        {
            var bake = PsdBakeService.Ensure(path);
            // From here on the baked file stands in for the PSD, so the supplied stamp belongs to
            // the wrong file and is discarded. Its stat is read again below.
            if (!bake.Failed && File.Exists(bake.BakePath)) { path = bake.BakePath; knownStamp = default; }
        }

        string full = Path.GetFullPath(path);
        FileStamp stamp = ResolveStamp(full, path, knownStamp);
        int edge = Volatile.Read(ref _edge);
        // The source file itself is never touched on a hit; only the stamp and the shard index are
        // consulted.
        if (TryHit(full, stamp, edge, out ThumbCacheResult hit)) return hit;

        // Exact edge missed: a cached thumb of another supported edge beats a full decode.
        if (fallback)
            foreach (int e in EdgeFallbackOrder(edge))
                if (TryHit(full, stamp, e, out ThumbCacheResult fb))
                    return fb with { IsFallback = true };

        // Cache miss, or corrupt/truncated thumbnail → full decode path.
        var thumb = Infrastructure.Imaging.WicThumbnailDecoder.Decode(
            path, edge, PersistExif);
        var embeddedExif = thumb.Exif;
        if (embeddedExif != null)
            OnSaved?.Invoke(path, embeddedExif, stamp.MtimeTicks);
        try
        {
            // The key is built from a fresh stat rather than the lookup stamp, because the file
            // may have changed while it was decoding; an entry keyed by the old stamp would then
            // describe new pixels.
            FileStamp wstamp = FileStamp.Read(path); // re-read stat for key
            if (!wstamp.IsKnown)
                return new ThumbCacheResult(thumb.Thumb, thumb.NativeW, thumb.NativeH);
            // The lookup stamp may come from _stamps or the caller, while this one is read from
            // disk, so the two keys can differ and a later lookup can still miss.
            string wfullStatKey = Key(full, wstamp.MtimeTicks, wstamp.Size, edge);
            string wshard = Path.Combine(_root, wfullStatKey[..2]);
            Directory.CreateDirectory(wshard);
            string savePath = Path.Combine(wshard, $"{wfullStatKey}_{thumb.NativeW}x{thumb.NativeH}.jpg");
            // A false return means another writer holds this path or the file already exists, so
            // the shard index is left for that writer or for the entry already on disk.
            if (Save(thumb.Thumb, savePath))
                LoadShard(wshard)[wfullStatKey] = new ShardEntry(thumb.NativeW, thumb.NativeH, savePath);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Failed to cache thumb for {path}", ex);
        }

        return new ThumbCacheResult(thumb.Thumb, thumb.NativeW, thumb.NativeH);
    }

    // The other supported edges by distance to the requested one (ties: smaller first); nothing
    // if the requested edge is not a supported one. Yield-based — the caller stops at the first hit.
    private static IEnumerable<int> EdgeFallbackOrder(int edge)
    {
        int[] edges = AppSettings.SupportedThumbEdges;
        // With an unsupported active edge, no other size is offered, so only an exact hit or a
        // decode can serve the request. For supported edges 128, 256 and 512 and a request of 256,
        // the order is 128, then 512.
        if (Array.IndexOf(edges, edge) < 0) yield break;
        foreach (int e in edges.Where(x => x != edge).OrderBy(x => Math.Abs(x - edge)).ThenBy(x => x))
            yield return e;
    }

    private bool TryHit(string pathFull, FileStamp stamp, int edge, out ThumbCacheResult result)
    {
        result = default;
        if (!stamp.IsKnown) return false;
        string key = Key(pathFull, stamp.MtimeTicks, stamp.Size, edge);
        string shardDir = Path.Combine(_root, key[..2]);
        ConcurrentDictionary<string, ShardEntry> shard = LoadShard(shardDir);
        if (!shard.TryGetValue(key, out ShardEntry entry)) return false;

        try
        {
            result = new ThumbCacheResult(ReadJpeg(entry.FullPath), entry.W, entry.H);
            return true;
        }
        catch (Exception ex)
        {
            // Truncated/corrupt file — drop it and treat as miss so GetThumb re-decodes
            AppLog.Warn($"Corrupt thumb cache {entry.FullPath}", ex);
            // Removing the entry before deleting the file means a concurrent TryHit on the same
            // key sees a miss rather than a path that is about to vanish.
            shard.TryRemove(key, out _);
            try { File.Delete(entry.FullPath); } catch { /* best-effort */ }
            return false;
        }
    }

    // Carry every cached thumb across an own write of the source: the entry is moved from the
    // pre-write key to the post-write key instead of re-decoding the file.
    public void ApplyOwnWrite(string pathFull, FileStamp before, FileStamp after)
    {
        // Equal stamps give identical keys, so there is nothing to move; an unknown stamp cannot
        // produce a key at all.
        if (!before.IsKnown || !after.IsKnown || before == after) return;
        try
        {
            EnsureMigratedOnce();
            string full = Path.GetFullPath(pathFull);
            // The stamp is recorded before the per-edge loop, so later lookups use the new key
            // even for an edge whose move fails; such an edge simply misses and re-decodes.
            _stamps[full] = after;
            // Migrate every supported edge plus the active one; index probe only.
            int active = Volatile.Read(ref _edge);
            foreach (int edge in System.Linq.Enumerable.Distinct(
                         System.Linq.Enumerable.Append(AppSettings.SupportedThumbEdges, active)))
            {
                string oldKey = Key(full, before.MtimeTicks, before.Size, edge);
                string oldShard = Path.Combine(_root, oldKey[..2]);
                if (!LoadShard(oldShard).TryGetValue(oldKey, out ShardEntry entry)) continue;
                string newKey = Key(full, after.MtimeTicks, after.Size, edge);
                string newShard = Path.Combine(_root, newKey[..2]);
                string newPath = Path.Combine(newShard,
                    $"{newKey}_{entry.W}x{entry.H}.jpg");
                try
                {
                    Directory.CreateDirectory(newShard);
                    // Overwrite is allowed because a thumb may already sit under the new key, for
                    // example one saved by a concurrent decode of the rewritten file.
                    File.Move(entry.FullPath, newPath, true);
                }
                catch (Exception ex) { AppLog.Warn($"Thumb-Rekey fehlgeschlagen: {pathFull}", ex); continue; }
                LoadShard(oldShard).TryRemove(oldKey, out _);
                LoadShard(newShard)[newKey] = entry with { FullPath = newPath };
            }
        }
        catch (Exception ex) { AppLog.Warn($"ThumbCache.ApplyOwnWrite failed: {pathFull}", ex); }
    }

    /// <summary>
    /// Invalidate and remove every cached thumb (all supported edges) for the current version of a file.
    /// </summary>
    public void Remove(string path)
    {
        try
        {
            EnsureMigratedOnce();
            var info = new FileInfo(path);
            // A missing file has no stamp to derive keys from, so its thumbs cannot be located and
            // are left on disk.
            if (!info.Exists) return;
            foreach (int edge in AppSettings.SupportedThumbEdges)
            {
                // Only the current mtime and size are used, so thumbs keyed by earlier versions of
                // the file stay until pruned.
                string key = Key(info.FullName, info.LastWriteTimeUtc.Ticks, info.Length, edge);
                string shard = Path.Combine(_root, key[..2]);
                if (LoadShard(shard).TryRemove(key, out ShardEntry entry))
                {
                    try { File.Delete(entry.FullPath); } catch { /* best-effort */ }
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"ThumbCache.Remove failed: {path}", ex);
        }
    }

    // ── helpers ──

    // ConcurrentDictionary: callers run on decode workers, the UI thread and preload threads.
    private ConcurrentDictionary<string, ShardEntry> LoadShard(string shardDir)
    {
        // GetOrAdd can run the build more than once for the same shard under contention; only one
        // result is kept, and the build has no side effects apart from logging.
        return _shards.GetOrAdd(shardDir, LoadShardBuild);
    }

    private static ConcurrentDictionary<string, ShardEntry> LoadShardBuild(string shardDir)
    {
        var all = new ConcurrentDictionary<string, ShardEntry>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!Directory.Exists(shardDir)) return all;
            foreach (string file in Directory.EnumerateFiles(shardDir, "*.jpg"))
            {
                string stem = Path.GetFileNameWithoutExtension(file);
                int sep = stem.IndexOf('_');
                // Files without an underscore, or with the underscore first, cannot yield a key
                // and are skipped here; migration deletes underscore-less files.
                if (sep <= 0) continue;
                if (!ParseDims(file, out int w, out int h)) continue;
                // The index key is the hash before the underscore, so two files with the same hash
                // but different dimensions collapse to the last one enumerated.
                all[stem[..sep]] = new ShardEntry(w, h, file);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Shard index build failed for {shardDir}", ex);
        }

        return all;
    }

    private void EnsureMigratedOnce()
    {
        // Only the first caller after construction or SetRoot performs the check. Concurrent
        // callers return at once without waiting, so they may probe before the purge finishes.
        if (Interlocked.CompareExchange(ref _migrated, 1, 0) != 0) return;
        try
        {
            // Nothing on disk → nothing to scan.
            if (!Directory.Exists(_root)) return;

            string marker = Path.Combine(_root, FormatMarker);
            if (File.Exists(marker)) return;

            // One-time purge of legacy files that lack the <key>_<W>x<H> filename format.
            long purged = 0;
            foreach (string file in Directory.EnumerateFiles(_root, "*.jpg", SearchOption.AllDirectories))
            {
                if (!Path.GetFileNameWithoutExtension(file).Contains('_'))
                {
                    try { File.Delete(file); purged++; }
                    catch { /* best-effort */ }
                }
            }

            // Write the marker even if single deletes failed — otherwise the walk repeats every start.
            File.WriteAllText(marker, "");
            if (purged > 0)
            {
                AppLog.Warn($"Thumb cache migration v2: purged {purged} pre-v1.6.4 entries.");
                // Shards indexed before the purge may still list deleted files; clearing them
                // forces a rebuild from disk.
                _shards.Clear();
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Thumb cache migration failed", ex);
        }
    }

    // Span parse of hash_WIDTHxHEIGHT — no substring allocations per file.
    private static bool ParseDims(string filePath, out int width, out int height)
    {
        width = height = 0;
        ReadOnlySpan<char> stem = Path.GetFileNameWithoutExtension(filePath.AsSpan()); // hash_WIDTHxHEIGHT
        int sepIdx = stem.IndexOf('_');
        if (sepIdx <= 0) return false;
        ReadOnlySpan<char> dims = stem[(sepIdx + 1)..];
        int xIdx = dims.IndexOf('x');
        // The separator must have digits on both sides: "12x" and "x34" are rejected.
        if (xIdx <= 0 || xIdx == dims.Length - 1) return false;
        return int.TryParse(dims[..xIdx], out width)
            && int.TryParse(dims[(xIdx + 1)..], out height)
            && width > 0 && height > 0;
    }

    private static BitmapSource Downscale(BitmapSource source, int edge)
    {
        int maxSide = Math.Max(source.PixelWidth, source.PixelHeight);
        // A non-positive edge or an image already within the edge is returned unscaled. Scaling
        // 4000x3000 to edge 256 uses a factor of 0.064, giving about 256x192.
        if (edge <= 0 || maxSide <= edge) return source;

        double scale = (double)edge / maxSide;
        var transformed = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
        transformed.Freeze();
        return transformed;
    }

    private static BitmapSource ReadJpeg(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            16 * 1024, FileOptions.SequentialScan);
        return Infrastructure.Imaging.BitmapHelper.LoadJpeg(fs);
    }

    private static bool Save(BitmapSource source, string path)
    {
        // Same key mid-save: the in-flight set keeps one writer, the loser skips. File.Exists still
        // covers the window between callers.
        if (!_inFlight.TryAdd(path, 0)) return false;
        try
        {
            // This covers a writer that finished between the two callers, since the in-flight
            // entry is removed as soon as its save completes.
            if (File.Exists(path)) return false; // already cached

            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(source));
            // Write to temp + rename — a kill mid-write would otherwise leave a truncated .jpg.
            string tmp = path + ".tmp";
            try
            {
                using (var stream = File.Create(tmp))
                    encoder.Save(stream);
                // The rename replaces any file with this name, so a reader never sees a partly
                // written JPEG under the final name.
                File.Move(tmp, path, overwrite: true);
            }
            catch
            {
                try { File.Delete(tmp); } catch { /* best-effort */ }
                throw;
            }

            return true;
        }
        finally { _inFlight.TryRemove(path, out _); }
    }

    /// <summary>Deletes the whole cache root in the background and resets the shard index.</summary>
    public Task Clear()
    {
        return Task.Run(ClearCore);
    }

    private void ClearCore()
    {
        try
        {
            // Wipe whole root, then clear shard maps (other workers get a cache miss, not a crash)
            if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
        }
        catch (Exception ex) { AppLog.Warn("Thumb cache clear failed", ex); }
        finally { _shards.Clear(); }
    }

    /// <summary>Prunes thumbs older than <paramref name="ttl"/>, at most once per 24 h per cache root
    /// (a marker file records the last run). Deletes expired entries and empty shard directories;
    /// single delete failures never abort the sweep.</summary>
    public static Task PruneExpired(string appDataDir, TimeSpan ttl)
    {
        string root = Path.Combine(appDataDir, "thumbs");
        string marker = Path.Combine(root, ".lastpurge");
        try
        {
            // Unlike the rest of the class, this works from the given directory rather than the
            // current root, so it can run before or without an instance.
            if (File.Exists(marker) && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < TimeSpan.FromHours(24))
                return Task.CompletedTask;
        }
        catch { /* best-effort */ }

        return Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(root)) return;
                var cutoff = DateTime.UtcNow - ttl;
                long deleted = 0;
                foreach (string file in Directory.EnumerateFiles(root, "*.jpg", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Age is measured from the thumb's own write time, not from when it was
                        // last read, so frequently shown thumbs expire as well.
                        if (File.GetLastWriteTimeUtc(file) < cutoff)
                        {
                            File.Delete(file);
                            deleted++;
                        }
                    }
                    catch { /* best-effort */ }
                }
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    // Only direct shard directories are checked, which matches the two-level
                    // layout.
                    try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
                    catch { /* best-effort */ }
                }
                if (deleted > 0)
                    AppLog.Warn($"Thumb cache cleanup: deleted {deleted} entries older than {ttl.TotalDays:F0}d");
                try
                {
                    // The root is created first so the marker can be written even when the sweep
                    // ran against a missing root.
                    Directory.CreateDirectory(root);
                    File.WriteAllText(marker, "");
                }
                catch { /* best-effort */ }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Thumb cache cleanup failed", ex);
            }
        });
    }

    /// <summary>
    /// One cached thumb file: its native source dimensions and its full path on disk.
    /// </summary>
    private readonly record struct ShardEntry(int W, int H, string FullPath);

    // Shard key derivation — the single definition (Has/GetThumb/ApplyOwnWrite/Remove).
    private static string Key(string path, long mtime, long size, int edge) =>
        Hashing.Sha1Hex($"{path.ToLowerInvariant()}|{mtime}|{size}|{edge}");
}
