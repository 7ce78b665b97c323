using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using FlashView.App.Controls;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Abstractions;
using FlashView.Core.Caching;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;
using FlashView.Infrastructure.Imaging;

namespace FlashView.App.ViewModels;

/// <summary>
/// Three-tier decode pipeline (own class per Hard Rule 3):
/// <list type="number">
///   <item><description><b>Preview</b> — fit-to-screen width, always cached, used by LoupeCanvas.</description></item>
///   <item><description><b>Full-res HiRes tiles</b> — loaded by the canvas itself, not through this class.</description></item>
///   <item><description><b>Native full-res</b> — <see cref="RequestFullResAsync"/>, an uncapped decode
///     cached in its own <see cref="StampedBitmapCache"/>.</description></item>
/// </list>
///
/// <para>Navigation/back/forward decode in a single nav-slot (latest-wins, never stockpiled); the neighbor
/// preload is a lateral TPL task with a 150 ms settle delay. Asynchronous deliveries re-check the
/// owner's CancellationToken before touching image state (N3/N8), and every cached bitmap carries the
/// <see cref="FileStamp"/> it was decoded under, so <see cref="RevalidateAsync"/> and
/// <see cref="ApplyOwnWrite"/> keep it in line with the file on disk (N9/F11).</para>
/// </summary>
internal sealed class ImagePreloader
{
    private readonly IDispatcher _dispatcher;
    private readonly IClock _clock;
    private readonly IImageDecoder _decoder;
    private CancellationTokenSource? _decodeCts;
    private readonly Debouncer _gridPreloadDebounce;
    private long _navGeneration;                     // bumped whenever the user navigates
    private readonly int _preloadRadius;             // > 32 GB RAM → ±3, else ±2 (AD-09)
    private readonly long _previewBudgetBytes;       // ~8 % RAM (AD-09)
    private readonly StampedBitmapCache _preview = new();     // Tier 1 — single instance (AD-04 end-state)
    private readonly StampedBitmapCache _fullRes = new();     // Tier 3 — native decodes
    private volatile ImageNavigator? _lastNav;
    private const int TrimMinIntervalMs = 500;
    private long _lastTrimTicks;
    private const int MaxFullResCacheEntries = 8;

    // ── nav-slot: one running navigation decode plus at most one pending (latest-wins) ──
    private readonly object _navSlotLock = new();
    private NavRequest? _nextNav;
    private bool _navBusy;

    public int ScreenFitWidth { get; set; } = 4000;   // physical virtual-screen width (physical pixels)

    public ImagePreloader(IDispatcher dispatcher, IClock clock, ISystemInfo systemInfo, IImageDecoder decoder)
    {
        _dispatcher = dispatcher;
        _clock = clock;
        _decoder = decoder;
        // AD-09: ±3 preload on machines with more than 32 GB, ±2 below; preview budget ~8 % of RAM.
        _preloadRadius = systemInfo.TotalAvailableBytes > 32L << 30 ? 3 : 2;
        // The multiplication comes before the division so integer math keeps the precision; for
        // example, 16 GiB gives a budget of about 1.28 GiB.
        _previewBudgetBytes = systemInfo.TotalAvailableBytes * 8 / 100;
        _gridPreloadDebounce = new Debouncer(TimeSpan.FromMilliseconds(150), "grid-preload", clock);
    }

    // ── HEIF: decode width capped at HeifLoupeMaxWidth; everything else at screen-fit width ──
    private int DecodeWidthFor(string ext) =>
        SupportedFormats.IsHeif(ext) ? Math.Min(ScreenFitWidth, HeifLoupeMaxWidth) : ScreenFitWidth;
    public bool AutoDownloadCloudThumbnails { get; set; }

    /// <summary>Raised after a full-res decode lands (AD-05) so the view model can refresh its layout
    /// metrics (e.g. the spread overlap) without the canvas' former data-bind push — viewmodel never
    /// reaches into view internals. Only fires when the request arrived without an <c>onReady</c> callback
    /// (diptych full-res goes through the callback and is not counted as "the" image).</summary>
    public event System.Action<System.Windows.Media.Imaging.BitmapSource>? FullResReady;

    /// <summary>Bump generation (marks a pending single-image full-res delivery as stale); called by the
    /// view model on every navigation.</summary>
    public void IncrementGeneration() => Interlocked.Increment(ref _navGeneration);

    public CancellationToken ResetDecodeScope() => CtsExt.Replace(ref _decodeCts).Token;

    public bool TryGetCached(string path, out BitmapSource? bmp) => _preview.TryGet(path, out bmp);

    // ── single-flight: preview decode per path, shared by navigation, grid preload and neighbor
    //    preload (F13). The decode itself is not canceled by a waiter. When the preview is newly
    //    cached, the native dimensions of ordinary files are published too (F7) so the
    //    image-info overlay never has to wait for a full-res decode. ──
    private Task<DecodedImage> DecodeSharedAsync(ImageEntry entry, string perfLabel) =>
        _decodeFlight.RunAsync(entry.Path, async () =>
        {
            // The generation is captured before the stamp read and the decode, so a Clear that
            // happens during the decode makes TryAdd refuse this stale bitmap.
            var gen = _preview.Generation;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The stamp is read before the decode, so a save that lands mid-decode leaves the
            // cached bitmap stamped with the older state and a later revalidation notices the
            // change.
            var st = FileStamp.Read(entry.Path);
            var decoded = await _decoder.DecodeAsync(entry.Path, DecodeWidthFor(entry.Extension));
            var bmp = (BitmapSource)decoded.NativeSource;
            PerfLog.DecodeCompleted(perfLabel, entry.Path, (long)sw.Elapsed.TotalMilliseconds, decoded.PixelWidth, decoded.PixelHeight);
            if (_preview.TryAdd(entry.Path, bmp, st, gen))
            {
                // If the expensive native cache already holds this file from an OLDER state (AD-09 hedging),
                // invalidate it — the canvas prefers the native bitmap, so it must never outlive its stamp
                // (riskiest contract, see the architecture review).
                if (st.IsKnown && _fullRes.TryGetStamp(entry.Path, out var afterDecode) && afterDecode != st)
                    _fullRes.Remove(entry.Path);
                // Native sizes are only read from the header for formats outside Tier2Extensions.
                if (!SupportedFormats.Tier2Extensions.Contains(entry.Extension))
                    _nativeSizeCache[entry.Path] = ReadNativeSize(entry.Path);   // stamp via TryAdd; disk only on a miss
                TrimIfOverBudget();
            }
            return decoded;
        });

    // HEIF DecodePixelWidth consult (UX decision, re-architecture F1): HEIF files are codec-scaled to a loupe
    // width ≤ 2560 instead of the full screen-fit width. TIFF (another HDR source) keeps native full-width
    // quality; the cap only ever fires for HEIF files.
    private const int HeifLoupeMaxWidth = 2560;

    /// <summary>Decodes the preview through the nav-slot and delivers it on the dispatcher (latest-wins:
    /// a request arriving while another runs replaces any pending one). Error contract: cancellation is
    /// swallowed; codec/file errors go to onCodecMissing/onError.</summary>
    public Task DecodeAndDeliverAsync(ImageEntry entry,
        CancellationToken ct,
        System.Action<BitmapSource, ImageEntry, TimeSpan, int, int> onReady,
        System.Action<string>? onError = null,
        System.Action? onCodecMissing = null,
        System.Action<BitmapSource, ImageEntry, int, int>? onCachedReady = null)
    {
        var request = new NavRequest(entry, ct, onReady, onError, onCodecMissing, onCachedReady);
        lock (_navSlotLock)
        {
            // Only one request waits while a decode runs; a newer call overwrites it, so a held
            // arrow key never builds a backlog. The caller gets a completed task even though its
            // request may never run.
            if (_navBusy) { _nextNav = request; return Task.CompletedTask; }   // latest-wins: stale nav dropped, never queued
            _navBusy = true;
        }
        return RunNavLoopAsync(request);
    }

    /// <summary>Drain the nav-slot: process the current request, then any newer one that arrived meanwhile
    /// (<see cref="DeliverNavCoreAsync"/> cannot throw — its catches are exhaustive — so the loop always
    /// releases <see cref="_navBusy"/>; the outer catch only guards that invariant, logging loudly if it breaks).</summary>
    private async Task RunNavLoopAsync(NavRequest req)
    {
        while (true)
        {
            // The catch keeps the loop alive, because leaving _navBusy set would make every later
            // navigation wait in _nextNav forever.
            try { await DeliverNavCoreAsync(req); }
            catch (Exception ex) { AppLog.Warn("Nav-Delivery fehlgeschlagen: " + req.Entry.FileName, ex); }
            lock (_navSlotLock)
            {
                // Clearing _navBusy and the empty-slot check share one lock, so a request arriving
                // between them either lands in _nextNav and is picked up here or finds the slot
                // free and starts its own loop.
                if (_nextNav == null) { _navBusy = false; break; }
                req = _nextNav; _nextNav = null;
            }
        }
    }

    /// <summary>Decode/deliver loop without the nav-slot gate — for diptych companions (spread.RequestMoreAsync),
    /// which are many concurrent single-flight decodes of their own and must NOT queue behind a nav (review F05).</summary>
    public Task DecodeAndDeliverDirectAsync(ImageEntry entry,
        CancellationToken ct,
        System.Action<BitmapSource, ImageEntry, TimeSpan, int, int> onReady,
        System.Action<string>? onError = null)
        => DeliverNavCoreAsync(new NavRequest(entry, ct, onReady, onError, null, null));

    private async Task DeliverNavCoreAsync(NavRequest req)
    {
        var (entry, ct, onReady, onError, onCodecMissing, onCachedReady) = req;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Cached fast path (NFR-23): already frozen — never decoded, resized or re-encoded again.
            if (_preview.TryGet(entry.Path, out var hit))
            {
                PerfLog.DecodeCompleted("preview", entry.Path, 0, hit!.PixelWidth, hit.PixelHeight, true);
                await _dispatcher.InvokeAsync(() =>
                {
                    // The check runs on the dispatcher right before delivery, because a navigation
                    // can cancel the token while the invoke is queued.
                    if (ct.IsCancellationRequested) return;            // W15: cache-hit delivery path honours cancellation
                    // Facade: the ViewModel may serve standin/thumbnail first and give full-res sharpness later.
                    if (onCachedReady != null) { onCachedReady(hit, entry, hit!.PixelWidth, hit.PixelHeight); return; }
                    onReady(hit, entry, sw.Elapsed, hit!.PixelWidth, hit.PixelHeight);
                });
                return;
            }
            // 12 s ceiling (U5+OS-Review): a corrupted/slow file must not block the nav-slot and its
            // spinner indefinitely. Ein echter nav-seitiger Cancel meldet KEINEN Timeout.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Example: a file that takes 15 s to decode shows the timeout message after 12 s,
            // while the decode itself finishes in the background and still fills the cache.
            linkedCts.CancelAfter(TimeSpan.FromSeconds(12));
            // Single-flight per PATH, nicht pro Nav: wird derselbe Pfad gleichzeitig schon gepreloadet,
            // profitieren beide vom selben Decode.
            var decodeTask = DecodeSharedAsync(entry, "preview");
            // Identity check: Task.WhenAny returns the FIRST COMPLETED task; the infinite delay only
            // ends when the linked token fires (timeout or nav cancel).
            if (!ReferenceEquals(await Task.WhenAny(decodeTask, Task.Delay(Timeout.Infinite, linkedCts.Token)), decodeTask))
            {
                // If the caller's own token fired, this is a navigation cancel and not a timeout,
                // so no error is shown.
                var timeoutShown = !ct.IsCancellationRequested;
                // observe a later fault of the abandoned decode so it does not go unobserved
                _ = decodeTask.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                if (timeoutShown && onError != null)
                    await _dispatcher.InvokeAsync(() => onError(string.Format(L.S.Status_DecodeTimeout_Fmt, entry.FileName)));
                return;
            }
            var decoded = await decodeTask;
            var result = decoded;
            var bmp = (BitmapSource)result.NativeSource;
            // bmp is already frozen by the decoder (NFR-23) — no second Freeze() round-trip.
            await _dispatcher.InvokeAsync(() =>
            {
                // The cancellation is checked on the UI thread, so a result for an image the user
                // has already left never replaces the current one.
                if (!ct.IsCancellationRequested) onReady(bmp, entry, sw.Elapsed, result.PixelWidth, result.PixelHeight);
            });
        }
        catch (OperationCanceledException) { /* superseded by a newer navigation */ }
        catch (CodecMissingException)
        {
            // When both handlers are null, a missing codec stays silent.
            if (onCodecMissing is { } cmHandler) await _dispatcher.InvokeAsync(() => { if (!ct.IsCancellationRequested) cmHandler(); });
            else if (onError != null) await _dispatcher.InvokeAsync(() => { if (!ct.IsCancellationRequested) onError(L.S.Status_CodecMissing); });
        }
        catch (RawDecodeException ex)
        {
            if (onError != null) await _dispatcher.InvokeAsync(() => { if (!ct.IsCancellationRequested) onError(string.Format(L.S.Status_RawNoJpeg_Fmt, ex.Path)); });
        }
        catch (Exception ex)
        {
            if (onError != null) await _dispatcher.InvokeAsync(() => { if (!ct.IsCancellationRequested) onError(string.Format(L.S.Status_DecodeError_Fmt, ex.Message)); });
        }
    }

    public void SchedulePreload(ImageEntry entry)
    {
        // This early check skips scheduling for already cached paths; the same check runs again
        // inside the callback because the path may get cached while the debounce waits.
        if (_preview.ContainsKey(entry.Path)) return;
        if (!AutoDownloadCloudThumbnails && entry.IsCloudOnly) return;
        // One trailing preload (Debouncer) instead of N concurrent decode tasks.
        _gridPreloadDebounce.Schedule(async _ =>
        {
            if (_preview.ContainsKey(entry.Path)) return;
            _ = await DecodeSharedAsync(entry, "preload_grid");
        });
    }

    /// <summary>Lateral preload task: 150 ms settle delay so a browsing run's older
    /// requests are canceled before they decode. ct spans the whole
    /// preload (P6); the window is snapshotted as IDENTITY-RESOLVED entries (F20) — no positional
    /// index reaches the decode layer anymore.</summary>
    public Task PreloadNeighborsAsync(ImageNavigator nav, CancellationToken ct)
    {
        _lastNav = nav;
        return Task.Run(async () =>
        {
            try { await _clock.Delay(TimeSpan.FromMilliseconds(150), ct); }
            catch (OperationCanceledException) { return; }
            // The window is resolved to entries after the settle delay, so it reflects where the
            // navigator is by then and not where it was when the call came in.
            var windowEntries = nav.PreloadWindow(_preloadRadius)
                .Where(e => !_preview.ContainsKey(e.Path))
                .Where(e => AutoDownloadCloudThumbnails || !e.IsCloudOnly)
                .Where(e => !SupportedFormats.IsHeif(e.Extension))  // HEIF is not preloaded
                .ToList();
            // Bound the neighbor-preload fan-out: a burst of navigation (held arrow key)
            // would otherwise spawn an unbounded set of decodes competing with the main decode
            // and UI thread. 3 concurrent decodes keep the preload window warm in the background.
            using var sem = new SemaphoreSlim(3);
            await Task.WhenAll(windowEntries.Select(async e =>
            {
                // WaitAsync throws on cancellation before the try block, and that exception ends
                // Task.WhenAll; TrimCache is then skipped for this run.
                await sem.WaitAsync(ct);
                try
                {
                    if (ct.IsCancellationRequested) return;
                    _ = await DecodeSharedAsync(e, "preload_neighbor");
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { AppLog.Warn("Preload failed: " + e.FileName, ex); }
                finally { sem.Release(); }
            }));
            // The trim runs after every decode in the window has finished, so the directional
            // eviction sees the warmed neighbours.
            TrimCache(nav);
        }, ct);
    }

    /// <summary>Loads the full-resolution version (AD-04). Shows skeleton shimmer in StatusRight until done.
    /// <paramref name="onReady"/> (F6): delivery override for diptych pages — when supplied IT receives the
    /// bitmap instead of the single-image FullResReady event (which stays image-1-only, AD-05).</summary>
    public async Task RequestFullResAsync(ImageEntry cur, System.Action<string> setStatusRight, System.Action<BitmapSource>? onReady = null)
    {
        // With no onReady, delivery goes through FullResReady; a diptych caller's onReady replaces
        // the event entirely.
        var deliver = onReady ?? (bmp => FullResReady?.Invoke(bmp));   // AD-05
        if (_fullRes.TryGet(cur.Path, out var fullBmp))
        {
            deliver(fullBmp!);
            setStatusRight($"{fullBmp!.PixelWidth}×{fullBmp.PixelHeight}  {L.S.Status_FullResSuffix}");
            return;
        }
        // HEIF/HIF files get no native full-res decode here.
        if (SupportedFormats.IsHeif(System.IO.Path.GetExtension(cur.Path))) return;
        // If the preview is already large enough for the screen, ZoomMath says a native decode
        // adds nothing and no full-res decode starts.
        if (_preview.TryGet(cur.Path, out var previewHit)
            && ZoomMath.ShouldSkipFullRes(previewHit!.PixelWidth, previewHit.PixelHeight, ScreenFitWidth))
            return;
        setStatusRight(L.S.Status_FullResLoading);
        // The generation is captured before the await, so an IncrementGeneration call during the
        // decode marks this single-image result as stale.
        var navGen = Interlocked.Read(ref _navGeneration);
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The FILE is decoded once for full-res, however many parts (diptych pages) consume it (F9).
            var decoded = await _fullResFlight.RunAsync(cur.Path, async () =>
            {
                var gen = _fullRes.Generation;
                var st = FileStamp.Read(cur.Path);   // BEFORE the decode: a concurrent re-save then fails the stamp check in Set
                var swInner = System.Diagnostics.Stopwatch.StartNew();   // ALL timeouts measured from decode START (P9)
                // uncapped native decode, not canceled by any waiter
                var result = await _decoder.DecodeAsync(cur.Path);
                PerfLog.DecodeCompleted("full", cur.Path, (long)swInner.Elapsed.TotalMilliseconds, result.PixelWidth, result.PixelHeight);
                // The cap is enforced only when this decode actually inserted the entry, so the
                // path just added is exempt from its own eviction.
                if (_fullRes.TryAdd(cur.Path, (BitmapSource)result.NativeSource, st, gen)) EnforceFullResCap(cur.Path);
                return result;
            });
            var bmp = (BitmapSource)decoded.NativeSource;
            // bmp already frozen by the decoder (NFR-23).
            await _dispatcher.InvokeAsync(() =>
            {
                // Diptych deliveries, where onReady is supplied, skip the generation check, so a
                // navigation does not drop companion pages.
                if (onReady == null && Interlocked.Read(ref _navGeneration) != navGen) return;   // user navigated away: stale single-image result is dropped
                deliver(bmp);
                setStatusRight($"{bmp.PixelWidth}×{bmp.PixelHeight}  {L.S.Status_FullResSuffix} {sw.Elapsed.TotalMilliseconds:F0} ms");
            });
        }
        catch (Exception ex) { AppLog.Warn("Full-res decode failed: " + cur.FileName, ex); }
    }

    public int PreviewCacheCount => _preview.Count;
    public int FullResCacheCount => _fullRes.Count;
    internal int PreloadRadius => _preloadRadius;

    // ── Native size without a full-res decode (ubiquitous in the loupe viewmodel) ──
    private readonly ConcurrentDictionary<string, (int w, int h)> _nativeSizeCache = new();

    // ── structural single-flight (F13): the FILE decode is shared; cancellations per waiter ──
    private readonly Core.Caching.SingleFlight<DecodedImage> _decodeFlight = new();
    private readonly Core.Caching.SingleFlight<DecodedImage> _fullResFlight = new();

    /// <summary>Returns native pixel dimensions: from the size cache, otherwise from the full-res cache;
    /// false when neither knows the file.</summary>
    public bool TryGetNativeSize(string path, out int w, out int h)
    {
        if (_nativeSizeCache.TryGetValue(path, out var dim) && dim.w > 0)
        {
            w = dim.w; h = dim.h; return true;
        }
        // If the native decode is already in the cache, use THAT size — no header read needed.
        if (_fullRes.TryGet(path, out var nb))
        {
            w = nb!.PixelWidth; h = nb.PixelHeight; return true;
        }
        w = h = 0;
        return false;
    }

    /// <summary>Drops all cached previews/full-res images (called when the folder changes).</summary>
    public void ClearCaches()
    {
        // Clearing _lastNav makes TrimIfOverBudget a no-op until the next PreloadNeighborsAsync
        // call supplies the new folder's navigator.
        _lastNav = null;   // the dying navigator must not keep feeding trims for the new folder (false-negative size measure)
        _preview.Clear();
        _fullRes.Clear();
        _nativeSizeCache.Clear();
    }

    /// <summary>Caller decides whether a cache hit needs revalidation (e.g., change-subscription
    /// flags a stat-ambiguous event). This method stats the file against the cached stamp;
    /// if the stamp mismatches, it decodes fresh and calls onFresh.</summary>
    public async Task RevalidateAsync(ImageEntry entry, CancellationToken ct,
        System.Action<BitmapSource, ImageEntry, int, int> onFresh)
    {
        if (!_preview.ContainsKey(entry.Path)) return;
        // stamp the cached BYTES were decoded under (dictionary, no disk read) — on mismatch
        // the file changed externally while we were away. Reading the CURRENT file instead would
        // report a change equal to the fresh bytes' stamp and swallow it (architecture-review
        // blocking finding). Baseline capture is synchronous before any await — no space for a
        // foreign store in between.
        if (!_preview.TryGetStamp(entry.Path, out var stamped)) return;
        // Set compares this generation, so a ClearCaches call during the stamp read or decode
        // stops the fresh bitmap from being stored in the new folder's cache.
        var gen = _preview.Generation;
        // The stamp is read off the UI thread because stat calls on network or cloud paths can
        // block.
        var current = await Task.Run(() => FileStamp.Read(entry.Path), ct);
        if (!current.IsKnown) return;             // unreadable: keep the current bytes
        if (current == stamped) return;           // content unchanged → cheap path, no decode at all
        // The DECODED file changed: BOTH tiers go — the canvas prefers native, so a surviving
        // native cache would re-feed the stale file (architecture re-review #5).
        _fullRes.Remove(entry.Path);
        _nativeSizeCache.TryRemove(entry.Path, out _);    // re-read on the next answer
        try
        {
            var dec = await _decoder.DecodeAsync(entry.Path, DecodeWidthFor(entry.Extension), ct);
            var bmp = (BitmapSource)dec.NativeSource;   // already frozen
            // The preview is stored under the stamp read before the decode, matching the rule that
            // a bitmap's stamp is never newer than its bytes.
            if (!_preview.Set(entry.Path, bmp, current, gen)) return;   // cache cleared in the meantime
            if (!SupportedFormats.Tier2Extensions.Contains(entry.Extension))
                _nativeSizeCache[entry.Path] = ReadNativeSize(entry.Path);
            await _dispatcher.InvokeAsync(() =>
            {
                if (!ct.IsCancellationRequested) onFresh(bmp, entry, dec.PixelWidth, dec.PixelHeight);
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Warn("Revalidate decode failed: " + entry.FileName, ex); }
    }

    /// <summary>AD-10 trigger 2 (Hard Rule 15) — GIF save-back: when the file left the loop with a NEW stamp
    /// (pre/post differ), the stale bitmaps of THIS path get their stamp refreshed so
    /// <see cref="RevalidateAsync"/> does not needlessly re-decode a file we know is ours.
    /// No-op when pre == post or no state is cached — the Revalidate path then decodes on demand if
    /// anything is ever found stale. The directory watcher's foreign events never reach this path.</summary>
    public void ApplyOwnWrite(string path, FileStamp pre, FileStamp post)
    {
        // Equal stamps mean the write left nothing that a revalidation could detect, so there is
        // nothing to refresh.
        if (pre == post) return;
        // Only stamps equal to the PRE-state follow; cache entries decoded under a foreign
        // state in between (architecture-review fix) keep enough signal for Revalidate.
        _preview.TryUpdateStamp(path, pre, post);
        _fullRes.TryUpdateStamp(path, pre, post);
    }

    private static (int w, int h) ReadNativeSize(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // BitmapCacheOption.None with only Frames[0] reads the header and its metadata, not
            // the full pixel data.
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
            var w = frame.PixelWidth; var h = frame.PixelHeight;
            // EXIF rotation 5-8 = 90/270° swap — the bitmap stays unrotated.
            if (frame.Metadata is BitmapMetadata md)
            {
                try
                {
                    var o = md.GetQuery("/app1/ifd/{ushort=274}");
                    // The orientation tag can come back as ushort or uint depending on the codec;
                    // anything else counts as orientation 0, which means no swap.
                    ushort orient = o switch { ushort s => s, uint i => (ushort)i, _ => 0 };
                    // Example: a 6000×4000 frame with orientation 6 reports 4000×6000.
                    if (orient is >= 5 and <= 8) (w, h) = (h, w);
                }
                catch { /* no EXIF */ }
            }
            return (w, h);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"ReadNativeSize failed ({path})", ex);
            return (0, 0);
        }
    }

    internal long PreviewBudgetBytes => _previewBudgetBytes;

    /// <summary>Exact preview-cache footprint (pixel data); full-res keeps its 8-entry cap.</summary>
    internal long PreviewCacheBytes()
    {
        long total = 0;
        foreach (var kv in _preview.Entries) total += BitmapBytes.Of(kv.Value);
        return total;
    }

    private void TrimIfOverBudget()
    {
        var nav = _lastNav;
        if (nav == null) return;
        // The budget check comes before the throttle, so a cache under budget never updates
        // _lastTrimTicks.
        if (PreviewCacheBytes() <= _previewBudgetBytes) return;   // O(cache) scan, no extra allocation
        // Throttle: eviction and the directional re-select are pure CPU, previously run on EVERY
        // decode completion of every background preload (codex review). Trim only past
        // the cooldown instead — a later decode completion retries while still over budget.
        var now = _clock.UtcTicks;      // 500 ms cooldown
        var last = Interlocked.Read(ref _lastTrimTicks);
        // Example: with TicksPerMillisecond at 10,000, the 500 ms cooldown is 5,000,000 ticks of
        // clock time.
        if (now - last < TrimMinIntervalMs * TimeSpan.TicksPerMillisecond) return;
        // The CAS lets just one of several preload threads that finish at the same time run the
        // trim; the others return, and a later completion retries if the cache is still over
        // budget.
        if (Interlocked.CompareExchange(ref _lastTrimTicks, now, last) != last) return;
        TrimCache(nav);
    }

    private void TrimCache(ImageNavigator nav)
    {
        var snapshot = _preview.Snapshot();
        // Case-insensitive path matching between the cache snapshot and the navigator's entries.
        var tracked = new HashSet<string>(snapshot.Select(kv => kv.Key), StringComparer.OrdinalIgnoreCase);
        var loadedPaths = new Dictionary<string, int>(tracked.Count, StringComparer.OrdinalIgnoreCase);
        // Stops early once every cached path has been located.
        var entries = nav.Entries;
        // The loop stops once every cached path is found, so a small cache in a large folder scans
        // only up to the last cached entry.
        for (var i = 0; i < entries.Count && loadedPaths.Count < tracked.Count; i++)
            if (tracked.Contains(entries[i].Path)) loadedPaths[entries[i].Path] = i;
        var spans = new List<CacheRetention.Item>(snapshot.Length);
        foreach (var kv in snapshot)
            spans.Add(new CacheRetention.Item(kv.Key, BitmapBytes.Of(kv.Value),
                loadedPaths.TryGetValue(kv.Key, out var idx) ? idx : null));
        // Example: with an 8 GB budget, TrimCache trims down to 7.2 GB, so the next few decodes do
        // not trigger another trim right away.
        var keep = _previewBudgetBytes * 9 / 10;   // hysteresis: trim to 90 % of the budget
        foreach (var path in CacheRetention.SelectEvictions(spans, nav.CurrentIndex, nav.LastDirection, keep, _preloadRadius))
            _preview.Remove(path);
    }

    /// <summary>N10-safe full-res cap: the entry just inserted is exempt from eviction, so the decode
    /// that was just delivered is never torn down. Runs right after TryAdd.</summary>
    private void EnforceFullResCap(string keep)
    {
        // Example: when a ninth entry arrives, one entry other than the new path is removed and
        // the count is back to 8.
        if (_fullRes.Count <= MaxFullResCacheEntries) return;
        foreach (var kv in _fullRes.Entries)
        {
            if (_fullRes.Count <= MaxFullResCacheEntries) break;
            // Removal during enumeration of Entries assumes StampedBitmapCache hands back a
            // snapshot or a concurrent view; the keep check compares case-insensitively, like
            // TrimCache does.
            if (!string.Equals(kv.Key, keep, System.StringComparison.OrdinalIgnoreCase)) _fullRes.Remove(kv.Key);
        }
    }

    private sealed record NavRequest(
        ImageEntry Entry,
        CancellationToken Ct,
        System.Action<BitmapSource, ImageEntry, TimeSpan, int, int> OnReady,
        System.Action<string>? OnError,
        System.Action? OnCodecMissing,
        System.Action<BitmapSource, ImageEntry, int, int>? OnCachedReady);
}
