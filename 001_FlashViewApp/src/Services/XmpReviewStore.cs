using System.Collections.Concurrent;
using System.IO;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;

namespace FlashView.App.Services;

/// <summary>
/// XMP-Review-Store: liest/schreibt <c>xmp:Rating</c> / <c>xmp:Label</c> /
/// <c>dc:subject</c> sowohl direkt im JPEG als auch als Sidecar (<c>.xmp</c>) für
/// RAW-Dateien, mit gemeinsamem RAM-Cache. Schreibt atomar (AtomicFile), debounced
/// gegen Rapid-Fire-Shortcuts und serialisiert pro Sidecar-Datei.
/// </summary>
public sealed class XmpReviewStore : IReviewSink
{
    private readonly RatingsCache _cache;
    private readonly IClock _clock;
    private readonly Func<ColorLabelFormat> _getColorLabelFormat;
    // Sentinel fuer "Dateizeit gerade nicht bestimmbar" (Sidecar-Bestand des Ordners
    // nicht lesbar): kein Cache-Hit, nichts persistieren, aber auch nicht als
    // "nicht reviewt" werten.
    private const long MtimeUnknown = long.MinValue;

    public event Action<string, Exception> WriteFailed;
    /// <summary>
    /// Fires after a review-set for <paramref name="imagePath"/> has been flushed to
    /// disk. Pre/post stamps let the anomaly detector distinguish "we wrote the bytes"
    /// from "something else overwrote the bytes between our write and now". Fires only
    /// in contexts that actually wrote — never for cache-miss Gets.
    /// </summary>
    public event Action<string, FileStamp, FileStamp> WriteSucceeded;

    private readonly ConcurrentDictionary<string, CancellationTokenSource> _writeCts =
        new(StringComparer.OrdinalIgnoreCase);

    // Pro Ordner der letzte bekannte Sidecar-Bestand (Pfad→mtime, ein Eintrag pro
    // vorhandener .xmp). Ein einziger Verzeichnis-Enum ersetzt Einzel-Stats je RAW.
    // Lazy-Werte: GetOrAdd kann die Factory bei konkurrierenden ersten Zugriffen
    // mehrfach aufrufen – Lazy<> listet jeden Ordner genau einmal auf; die Factory
    // liefert null bei unbestimmbarem Bestand.
    private readonly ConcurrentDictionary<string, Lazy<ConcurrentDictionary<string, long>>> _sidecarIndex =
        new(StringComparer.OrdinalIgnoreCase);

    public XmpReviewStore(RatingsCache cache, IClock clock, Func<ColorLabelFormat> getColorLabelFormat = null)
    {
        _cache = cache;
        _clock = clock;
        _getColorLabelFormat = getColorLabelFormat
            ?? (() => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"
                ? ColorLabelFormat.LightroomLocalized : ColorLabelFormat.UniversalEnglish);
    }

    public ReviewMetadata Get(string imagePath)
    {
        // Prime the folder once (disk cache) before the per-file logic.
        var folder = Path.GetDirectoryName(imagePath) ?? "";
        _cache.EnsureLoaded(folder);

        // Sidecar presence and its timestamp decide cache validity; -1 means no review file,
        // MtimeUnknown means the folder listing is unreadable.
        long mtime = ReviewFileMtime(imagePath);
        if (mtime == MtimeUnknown)
        {
            // Dateizeit nicht bestimmbar: ein bereits bekannter Wert hat Vorrang,
            // sonst wird die Datei gelesen.
            if (_cache.TryGet(imagePath, out var unknown)) return unknown ?? _emptyReview;
            if (!TryReadFromFile(imagePath, mtime: 0, out var fresh)) return _emptyReview;
            _cache.Update(imagePath, fresh, 0L);
            return fresh ?? _emptyReview;
        }
        // A cache hit only counts when the stored mtime matches the file's current one; a file
        // changed by another tool is reread.
        if (_cache.TryGetWithMtime(imagePath, out var cached, out long cachedMtime) && cachedMtime == mtime)
            return cached ?? _emptyReview;
        // Lesen gescheitert → letzten bekannten Wert nutzen und nichts Leeres cachen.
        if (!TryReadFromFile(imagePath, mtime, out var review))
            return _cache.TryGet(imagePath, out var last) ? (last ?? _emptyReview) : _emptyReview;
        // A null review (no XMP found) is cached too, so files without ratings are not reread
        // until their mtime changes.
        _cache.Update(imagePath, review, mtime);
        return review ?? _emptyReview;
    }

    public ReviewMetadata GetCached(string imagePath)
    {
        if (_cache.TryGet(imagePath, out var cached)) return cached ?? _emptyReview;
        return null; // not in cache
    }

    public bool HasCached(string imagePath) => _cache.TryGet(imagePath, out _);

    public void Set(string imagePath, ReviewMetadata review)
    {
        bool empty = IsEmpty(review);
        // The sentinel becomes 0 here; the no-op guard below never trusts an entry whose mtime is
        // 0.
        long mtime = StorableMtime(imagePath);
        // No-op guard: setting the value already in the cache must not rewrite the
        // file (e.g. "x" pressed twice in a row).
        bool unchanged = mtime != 0 && _cache.TryGetWithMtime(imagePath, out var oldReview, out long oldMtime)
            && oldMtime == mtime
            && SameReview(oldReview, empty ? null : review);
        // The cache is updated immediately so the UI sees the new value before the delayed write
        // reaches the disk.
        _cache.Update(imagePath, empty ? null : review, mtime);
        if (!unchanged)
            ScheduleWrite(imagePath, review);
    }

    // Rating + Label + Pick + Reject schon im Cache gleich? Dann überspringt Set
    // den XMP-Schreibvorgang.
    private static bool SameReview(ReviewMetadata a, ReviewMetadata b)
    {
        if (a is null || b is null) return a is null && b is null;
        return a.Rating == b.Rating
            && string.Equals(a.ColorLabel ?? "", b.ColorLabel ?? "", StringComparison.Ordinal)
            && a.IsPicked == b.IsPicked
            && a.IsRejected == b.IsRejected;
    }

    /// <summary>
    /// Warms the XMP cache in the background with a limited parallel fan-out and
    /// reports progress for optional console output.
    /// </summary>
    public Task PrefetchAsync(
        IReadOnlyList<string> paths,
        IProgress<(int done, int total)> progress,
        CancellationToken ct)
    {
        if (paths.Count == 0)
        {
            progress?.Report((0, 0));
            return Task.CompletedTask;
        }

        // Parallelism is the core count minus two, clamped to 2..12; for example 16 cores give 12
        // and 4 cores give 2.
        int slots = Math.Clamp(Environment.ProcessorCount - 2, 2, 12);
        int total = paths.Count;
        // Progress fires at most about 50 times and never more often than every 256 items; 100000
        // paths give a step of 2000.
        int reportEvery = Math.Max(256, total / 50);
        return Task.Run(() =>
        {
            int done = 0;
            int lastReport = 0;
            Parallel.ForEach(
                paths,
                new ParallelOptions { MaxDegreeOfParallelism = slots, CancellationToken = ct },
                path =>
                {
                    // A single unreadable file must not stop the whole prefetch.
                    try { Get(path); } catch { /* isolated read errors */ }
                    int d = Interlocked.Increment(ref done);
                    if (progress is null) return;

                    // Report at most every reportEvery items. The Interlocked CAS lets
                    // at most one thread raise each bucket.
                    int snap = Volatile.Read(ref lastReport);
                    if (d - snap < reportEvery) return;
                    // Only the thread that moves lastReport from snap to d reports, so each step
                    // is raised at most once.
                    if (Interlocked.CompareExchange(ref lastReport, d, snap) != snap) return;
                    progress.Report((d, total));
                });
            // Parallel.ForEach throws on cancellation, so this final report is reached only after
            // every path has been handled.
            progress?.Report((total, total));
        }, ct);
    }

    /// <summary>
    /// Lädt den persistierten Review-Cache der angegebenen Ordner vorab.
    /// </summary>
    public void WarmPersistedCache(
        IEnumerable<string> folders,
        CancellationToken ct = default)
    {
        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();
            _cache.EnsureLoaded(folder);
        }
    }

    /// <summary>A JPEG keeps its review inside the file; every other image in its .xmp sidecar.</summary>
    internal static bool IsJpeg(string path) => SupportedFormats.IsJpeg(Path.GetExtension(path));

    // Storable mtime: the sentinel is stored as 0.
    private long StorableMtime(string imagePath)
    {
        long mtime = ReviewFileMtime(imagePath);
        return mtime != MtimeUnknown ? mtime : 0L; // kein Cache-Hit fuer den Sentinel
    }

    private long ReviewFileMtime(string imagePath)
    {
        try
        {
            if (IsJpeg(imagePath))
            {
                var info = new FileInfo(imagePath);
                // A missing JPEG yields -1, which ReadFromFile treats as "no review" without
                // opening the file.
                return info.Exists ? info.LastWriteTimeUtc.Ticks : -1;
            }
            // RAW: Bestand aus Liste ablesen statt GetAttributes je Kandidat
            string folder = Path.GetDirectoryName(imagePath) ?? "";
            string sidecar = XmpSidecarStore.SidecarPath(imagePath);
            var sidecars = GetSidecarIndex(folder);
            if (sidecars is null) return MtimeUnknown; // Liste fehlt → kein Cache
            // A RAW image without an indexed sidecar counts as unreviewed; this lookup relies on
            // the index being complete.
            return sidecars.TryGetValue(sidecar, out long t) ? t : -1;
        }
        catch
        {
            // Datei gerade nicht ermittelbar (UNC/IO).
            return 0;
        }
    }

    /// <summary>Liest die Bewertung; bei einem Fehler wird gewarnt und
    /// <c>false</c> geliefert.</summary>
    private static bool TryReadFromFile(string imagePath, long mtime, out ReviewMetadata review)
    {
        try
        {
            review = ReadFromFile(imagePath, mtime);
            return true;
        }
        // These exceptions may be skipped (falls back to cache or empty) but never
        // swallowed silently.
        catch (Exception ex)
        {
            AppLog.Warn("Bewertung nicht lesbar, letzter bekannter Stand bleibt: " + imagePath, ex);
            review = null;
            return false;
        }
    }

    /// <summary>
    /// JPEG: direkt die Datei; RAW: Sidecar. <paramref name="mtime"/> negativ (keine
    /// Datei) → null.
    /// </summary>
    private static ReviewMetadata ReadFromFile(string imagePath, long mtime)
    {
        // A negative mtime means the review file does not exist, so no read is attempted.
        if (mtime < 0) return null;
        return IsJpeg(imagePath)
            ? XmpJpegPatcher.Read(imagePath)
            : XmpSidecarStore.Read(imagePath);
    }


    /// <summary>
    /// Der Ordner-Index der .xmp-Sidecars: Pfad→mtime, lazy je Ordner aus
    /// einem Verzeichnis-Enum. Bestand unbestimmbar → null.
    /// </summary>
    private ConcurrentDictionary<string, long> GetSidecarIndex(string folder)
    {
        // Lazy<> pro Key: der Ordner wird auch bei konkurrierenden ersten Zugriffen
        // genau einmal aufgelistet.
        var lazy = _sidecarIndex.GetOrAdd(folder, static f =>
            new Lazy<ConcurrentDictionary<string, long>>(() => BuildSidecarIndex(f), LazyThreadSafetyMode.ExecutionAndPublication));
        // Null means the listing failed; that null stays cached until InvalidateSidecarIndexes or
        // a seed replaces it.
        return lazy.Value;
    }

    // Der Enum aller .xmp-Dateien im Ordner. All-or-nothing: schlägt er
    // unterwegs fehl, gibt es null statt eines partiellen Bestands.
    private static ConcurrentDictionary<string, long> BuildSidecarIndex(string folder)
    {
        var index = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var dir = new DirectoryInfo(folder);
            if (!dir.Exists)
            {
                AppLog.Warn($"Sidecar-Index: Ordner nicht erreichbar ({folder})");
                return null;
            }
            foreach (var fi in dir.EnumerateFiles("*.xmp", SearchOption.TopDirectoryOnly))
            {
                // The pattern "*.xmp" can also match longer extensions on Windows, so the
                // extension is checked exactly.
                if (!string.Equals(fi.Extension, ".xmp", StringComparison.OrdinalIgnoreCase))
                    continue;
                index[fi.FullName] = fi.LastWriteTimeUtc.Ticks;
            }
        }
        catch (IOException ex)
        {
            AppLog.Warn($"Sidecar-Index: IO-Fehler beim Auflisten ({folder})", ex);
            return null;
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLog.Warn($"Sidecar-Index: Zugriff verweigert ({folder})", ex);
            return null;
        }
        return index;
    }

    /// <summary>
    /// Verwirft alle Sidecar-Indizes; der erste Zugriff danach baut den
    /// jeweiligen Ordner-Index neu auf.
    /// </summary>
    public void InvalidateSidecarIndexes() => _sidecarIndex.Clear();

    /// <summary>
    /// Pre-fetched sidecar inventory from the background folder scan: folder → path → mtime.
    /// Counts as a *complete* snapshot for resolvers — a sidecar absent from a
    /// seeded folder means it is absent, with no filesystem probe.
    /// </summary>
    public void SeedSidecarIndex(IReadOnlyDictionary<string, IReadOnlyDictionary<string, long>> sidecarsByFolder)
    {
        foreach (var (folder, files) in sidecarsByFolder)
        {
            // Bereits materialisierter Index: Seed einmischen, die neuere mtime
            // gewinnt. Sonst ersetzt der Seed den Eintrag des Ordners.
            if (_sidecarIndex.TryGetValue(folder, out var lazyIndex) && lazyIndex.IsValueCreated
                && lazyIndex.Value is { } index)
            {
                foreach (var kv in files)
                    index.AddOrUpdate(kv.Key, kv.Value, (_, cur) => Math.Max(cur, kv.Value));
            }
            else
            {
                var seeded = new ConcurrentDictionary<string, long>(files, StringComparer.OrdinalIgnoreCase);
                // A finished Lazy also replaces a failed (null) index for that folder.
                _sidecarIndex[folder] = new Lazy<ConcurrentDictionary<string, long>>(seeded);
            }
        }
    }

    /// <summary>Trägt einen eben geschriebenen/gelöschten Sidecar in den
    /// Index ein, ohne den Ordner neu aufzulisten.</summary>
    private void UpdateSidecarIndex(string imagePath)
    {
        var folder = Path.GetDirectoryName(imagePath) ?? "";
        var sidecar = XmpSidecarStore.SidecarPath(imagePath);
        var index = GetSidecarIndex(folder);
        // Without an index, lookups report the sentinel anyway, so there is nothing to keep up to
        // date.
        if (index is null) return; // nicht abgetastet → ReadFromFile prüft frisch
        try
        {
            var info = new FileInfo(sidecar);
            if (info.Exists)
                index[sidecar] = info.LastWriteTimeUtc.Ticks;
            else
                index.TryRemove(sidecar, out _);
        }
        catch
        {
            // Netzwerk-Sperre/IO-Fehler: Eintrag verwerfen.
            index.TryRemove(sidecar, out _);
        }
    }

    private void ScheduleWrite(string imagePath, ReviewMetadata review)
    {
        // A new Set supersedes a pending 300 ms write for the same image.
        var cts = new CancellationTokenSource();
        // Cancel the pending write before registering the new one so at most one delayed write per
        // image reaches the disk.
        if (_writeCts.TryRemove(imagePath, out var previous))
        {
            try { previous.Cancel(); previous.Dispose(); } catch { }
        }
        _writeCts[imagePath] = cts;
        var token = cts.Token;
        var format = _getColorLabelFormat();

        _ = Task.Run(async () =>
        {
            try
            {
                // Cancellation during this delay is the normal debounce path and ends up in the
                // silent catch below.
                await _clock.Delay(TimeSpan.FromMilliseconds(300), token);

                // Pre-write stamp – the anomaly detector diffs this against the
                // post-write stamp to tell which writes we caused.
                var before = FileStamp.Read(imagePath);

                if (IsJpeg(imagePath))
                    XmpJpegPatcher.Write(imagePath, review, format);
                else
                {
                    XmpSidecarStore.Write(imagePath, review, format);
                    // Keeps the folder index in step with the sidecar just written or deleted,
                    // without a fresh listing.
                    UpdateSidecarIndex(imagePath);
                }

                // Update the mtime in the cache so the next cache hit for this path
                // does not invalidate.
                _cache.Update(imagePath, IsEmpty(review) ? null : review,
                              StorableMtime(imagePath));
                WriteSucceeded?.Invoke(imagePath, before, FileStamp.Read(imagePath));
            }
            catch (OperationCanceledException)
            {
                return; // superseded by a newer Set – intentionally silent
            }
            catch (Exception ex)
            {
                AppLog.Error("XMP write failed: " + imagePath, ex);
                WriteFailed?.Invoke(imagePath, ex);
            }
            finally
            {
                // Drop the map entry, but only if it is still ours – otherwise a newer
                // Set has already replaced it and we must not evict its CTS. Without
                // this cleanup the dictionary would keep one CTS per image ever written.
                if (_writeCts.TryGetValue(imagePath, out var current) && ReferenceEquals(current, cts))
                    _writeCts.TryRemove(KeyValuePair.Create(imagePath, cts));
                // The token was handed out only inside this task, so disposing here cannot touch a
                // newer write.
                cts.Dispose();
            }
        });
    }

    private static bool IsEmpty(ReviewMetadata m) =>
        !m.Rating.HasValue && string.IsNullOrEmpty(m.ColorLabel)
        && !(m.IsPicked ?? false) && !(m.IsRejected ?? false);

    /// <summary>
    /// Shared instance returned for "no review"; callers receive this same object every time.
    /// </summary>
    private static readonly ReviewMetadata _emptyReview = new();
}
