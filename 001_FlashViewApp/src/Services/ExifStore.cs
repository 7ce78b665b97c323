/*
 * Keeps EXIF values for each image file, grouped by folder in memory and saved as one
 * gzip-compressed JSON file per folder under the cache directory. Callers load a folder with
 * EnsureLoaded (IsKnown does this itself), record results with Set, and save changed folders with
 * FlushDirty, while TryGet reads memory only. Set, LoadFolder and PurgeAll keep a count of entries
 * with values and a version number that rises on each change. An entry with null values and an
 * mtime marks a file already examined with nothing found, so IsKnown accepts it while TryGet
 * reports false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using FlashView.Core;
using FlashView.Core.Domain;

namespace FlashView.App.Services;

// Disk/memory cache of per-folder EXIF values; in-memory copy is authoritative within a session.
// JSON + gzip per folder.
// Thread safety: per-folder ConcurrentDictionary — the background extraction
// thread writes while the UI thread reads, so the dictionaries must not be plain ones.
public sealed class ExifStore
{
    // v2 cache format: Artist/Copyright are populated.
    // Existing v1 cache files are ignored (stale); entries are re-extracted and rewritten as v2.
    private const int FormatVersion = 2;
    /// <summary>
    /// Not readonly because UpdateCacheBase repoints it; folders already in _loaded are not read
    /// again from the new location.
    /// </summary>
    private string _cacheDir;
    /// <summary>
    /// Outer key is the folder path, inner key the file name, both compared case-insensitively;
    /// Mtime holds the ticks given to Set.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, (ExifValues? Values, long Mtime)>> _mem
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lazy with ExecutionAndPublication makes concurrent EnsureLoaded calls for one folder run
    /// LoadFolder once while the others wait.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<bool>> _loaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a set: the byte is ignored and a key means the folder has unsaved changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _dirty = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _flushGate = new();
    private int _positiveCount;   // entries whose Values != null, maintained by Set/Load/Purge
    private int _version;          // bumps on every mutation so the Count cache invalidates

    public ExifStore(string cacheBase) => _cacheDir = Path.Combine(cacheBase, "exif-cache");

    public void UpdateCacheBase(string cacheBase) => _cacheDir = Path.Combine(cacheBase, "exif-cache");

    // O(1): maintained counter.
    public int Count => _positiveCount;
    /// <summary>
    /// Volatile read so a thread polling the version sees increments made on other threads.
    /// </summary>
    public int Version => Volatile.Read(ref _version);

    // Fast read path: one folder's cached values, no directory work, no per-file checks.
    // Used by the UI renders; displayed-only folders must never hit disk.
    public bool TryGet(string path, out ExifValues? values)
        => TryGet(Path.GetDirectoryName(path) ?? "", Path.GetFileName(path), out values);

    /// <summary>
    /// True only for entries holding values; a file stored with null values, or in a folder never
    /// loaded, reads as false.
    /// </summary>
    public bool TryGet(string folderPath, string fileName, out ExifValues? values)
    {
        if (_mem.TryGetValue(folderPath, out var folder)
            && folder.TryGetValue(fileName, out var e) && e.Values is { } v)
        { values = v; return true; }
        values = null;
        return false;
    }

    public bool IsKnown(string folderPath, string fileName, long mtimeUtcTicks)
    {
        // Loading first lets an entry saved in an earlier session count; only the mtime is
        // compared, so a file whose mtime changed reads as unknown.
        EnsureLoaded(folderPath);
        return _mem.TryGetValue(folderPath, out var folder)
               && folder.TryGetValue(fileName, out var e) && e.Mtime == mtimeUtcTicks;
    }

    public bool IsKnown(string path, long mtimeUtcTicks)
        => IsKnown(Path.GetDirectoryName(path) ?? "", Path.GetFileName(path), mtimeUtcTicks);

    public void Set(string path, ExifValues? values, long mtimeUtcTicks)
    {
        var folder = Path.GetDirectoryName(path) ?? "";
        var file = Path.GetFileName(path);
        var map = _mem.GetOrAdd(folder, _ => new ConcurrentDictionary<string, (ExifValues? Values, long Mtime)>(StringComparer.OrdinalIgnoreCase));
        // Identical writes return early, so they neither bump the version nor mark the folder
        // dirty.
        if (map.TryGetValue(file, out var existing) && existing.Mtime == mtimeUtcTicks && Equals(existing.Values, values)) return;
        // When the file was absent, existing is the default tuple, so wasPositive is false.
        var wasPositive = existing.Values is not null;                 // ExifValues is a record → value equality
        map[file] = (values, mtimeUtcTicks);
        // The count moves only when an entry changes between null and non-null, e.g. values
        // replacing values leaves it alone, null replacing values subtracts one.
        if (values is not null && !wasPositive) Interlocked.Increment(ref _positiveCount);
        else if (values is null && wasPositive) Interlocked.Decrement(ref _positiveCount);
        Interlocked.Increment(ref _version);
        _dirty[folder] = 1;
    }

    public void EnsureLoaded(string folderPath)
    {
        // Reading Value makes the load happen here, synchronously; a folder loads at most once
        // until PurgeAll clears _loaded.
        _ = _loaded.GetOrAdd(folderPath, f => new Lazy<bool>(() => LoadFolder(f), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    private bool LoadFolder(string folderPath)
    {
        var file = CachePath(folderPath);
        try
        {
            // A missing file still counts as loaded; it is not looked for again.
            if (!File.Exists(file)) return true;
            using var fs = File.OpenRead(file);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            var data = JsonSerializer.Deserialize<FolderFile>(gz, JsonOpts);
            if (data?.Files is null) return true;
            if (data.Version != FormatVersion) return true;       // stale v1 → re-extract
            var map = _mem.GetOrAdd(folderPath, _ => new ConcurrentDictionary<string, (ExifValues? Values, long Mtime)>(StringComparer.OrdinalIgnoreCase));
            foreach (var kv in data.Files)
            {
                var rec = kv.Value;
                var vals = rec.ToValues();
                if (map.TryAdd(kv.Key, (vals, rec.M)))   // preserve any newer in-session result; first-writer-wins
                {
                    if (vals is not null) Interlocked.Increment(ref _positiveCount);
                    Interlocked.Increment(ref _version);
                }
            }
        }
        catch (Exception ex) { AppLog.Warn($"ExifStore load failed ({folderPath})", ex); }
        // True is returned even after a caught failure, so the Lazy keeps it and a broken file is
        // not reread.
        return true;
    }

    public void FlushDirty()
    {
        lock (_flushGate)
        {
            // ToList snapshots the keys so Set can mark folders while the loop runs.
            foreach (var f in _dirty.Keys.ToList())
            {
                // Removed before writing, so a Set during the write marks the folder again for the
                // next flush; the catch also marks it again on failure.
                _dirty.TryRemove(f, out _);
                try { FlushFolder(f); }
                catch (Exception ex) { _dirty[f] = 1; AppLog.Error($"ExifStore flush failed ({f})", ex); }
            }
        }
    }

    private void FlushFolder(string folderPath)
    {
        // Unknown or empty folders write no file.
        if (!_mem.TryGetValue(folderPath, out var map) || map.IsEmpty) return;
        // Copying into plain records gives a snapshot to serialize while other threads keep
        // changing the map.
        var files = new Dictionary<string, Rec>(map.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in map) files[kv.Key] = Rec.From(kv.Value.Values, kv.Value.Mtime);
        var data = new FolderFile(FormatVersion, files);
        // Covers the first flush and any flush after PurgeAll deleted the directory.
        Directory.CreateDirectory(_cacheDir);
        AtomicFile.Write(CachePath(folderPath), fs =>
        {
            // leaveOpen keeps the stream from AtomicFile.Write open; disposing gz first writes the
            // remaining compressed data into it.
            using var gz = new GZipStream(fs, CompressionLevel.Fastest, leaveOpen: true);
            JsonSerializer.Serialize(gz, data, JsonOpts);
        });
    }

    public void PurgeAll()
    {
        // Hold the flush lock: otherwise an in-flight FlushFolder could re-create a
        // cache file after the directory was deleted.
        lock (_flushGate)
        {
            // Clearing _loaded makes later EnsureLoaded calls look at disk again, where the
            // deleted directory yields nothing.
            _mem.Clear(); _loaded.Clear(); _dirty.Clear(); Interlocked.Exchange(ref _positiveCount, 0); Interlocked.Increment(ref _version);
            try { if (Directory.Exists(_cacheDir)) Directory.Delete(_cacheDir, true); }
            catch (Exception ex) { AppLog.Warn("Exif cache clear failed", ex); }
        }
    }

    /// <summary>
    /// Lowercasing before hashing matches the case-insensitive dictionaries, so one folder in any
    /// casing maps to one file.
    /// </summary>
    private string CachePath(string folderPath)
        => Path.Combine(_cacheDir, Hashing.Sha1Hex(folderPath.ToLowerInvariant()) + ".json.gz");

    private static readonly JsonSerializerOptions JsonOpts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// LoadFolder ignores any file whose Version differs from FormatVersion.
    /// </summary>
    private sealed record FolderFile(
        [property: JsonPropertyName("v")] int Version,
        [property: JsonPropertyName("files")] Dictionary<string, Rec> Files);

    // Short keys; all null fields omitted by serializer config.
    private sealed record Rec(
        [property: JsonPropertyName("m")] long M,              // mtime (ticks)
        [property: JsonPropertyName("c")] string? C = null,    // camera
        [property: JsonPropertyName("l")] string? L = null,    // lens
        [property: JsonPropertyName("f")] double? F = null,
        [property: JsonPropertyName("a")] double? A = null,
        [property: JsonPropertyName("s")] double? S = null,
        [property: JsonPropertyName("i")] int? I = null,
        [property: JsonPropertyName("e")] double? E = null,
        [property: JsonPropertyName("d")] DateTime? D = null,
        [property: JsonPropertyName("w")] int? W = null,
        [property: JsonPropertyName("h")] int? H = null,
        [property: JsonPropertyName("ar")] string? Ar = null,  // artist (v2)
        [property: JsonPropertyName("cp")] string? Cp = null)  // copyright (v2)
    {
        public ExifValues? ToValues()
        {
            // When HasAny is false, as for a record holding only m, null is returned, so a stored
            // no-values entry stays null after loading.
            var x = new ExifValues(C, L, F, A, S, I, E, D, W, H, Ar, Cp);
            return x.HasAny ? x : null;
        }

        /// <summary>
        /// Null values are saved with only the mtime.
        /// </summary>
        public static Rec From(ExifValues? v, long mtime) => v is null
            ? new Rec(mtime)
            : new Rec(mtime, v.Camera, v.Lens, v.FocalLengthMm, v.Aperture, v.ShutterSeconds, v.Iso, v.ExposureBiasEv, v.DateTaken, v.PixelWidth, v.PixelHeight, v.Artist, v.Copyright);
    }
}
