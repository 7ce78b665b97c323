/*
 * Turns image entries into display bitmaps at two sizes, keyed by path: previews capped at a
 * decode dimension go into one stamped cache, and full-resolution decodes go into a second,
 * count-limited cache, while native pixel sizes are remembered separately. Navigation requests go
 * through a single-slot pass loop, so only one delivery runs at a time and the newest waiting
 * request replaces any older one. Concurrent decodes of one path share a task through the
 * single-flight helpers. Each insert carries the cache generation read before decoding. Preview
 * growth triggers throttled eviction ranked against the navigator that PrefetchWindow stores, and
 * MarkNavigation bumps a counter that LoadFullResAsync checks before raising FullResDelivered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Abstractions;
using FlashView.Core.Caching;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;
using FlashView.Infrastructure.Imaging;

namespace FlashView.App.Controls;

/// <summary>
/// Decode pipeline for the image window: previews are decoded (capped in size) and cached per
/// navigation, neighbors are prefetched in the background, and the full-resolution source is
/// decoded on demand into a small separate cache. The preview cache is trimmed against a
/// RAM-derived byte limit, preferring to keep entries close to the current position.
/// </summary>
internal sealed class ImageDecodePipeline
{
    /// <summary>
    /// Minimum gap between two size-triggered preview evictions, so a burst of inserts over the
    /// limit scans and ranks the cache once rather than once per insert.
    /// </summary>
    private const int EvictionThrottleMs = 500;
    /// <summary>
    /// HEIF previews use the smaller of this and MaxDecodeDimensionPx: with the default 4000 the
    /// decode is capped at 2560, and with a setting of 2000 it stays 2000.
    /// </summary>
    private const int HeifMaxDecodeDimensionPx = 2560;
    /// <summary>
    /// Enforced by TrimSourceCache right after each accepted full-resolution insert.
    /// </summary>
    private const int MaxSourceCacheEntries = 8;

    private readonly IDispatcher _dispatcher;
    private readonly IClock _clock;
    private readonly IImageDecoder _decoder;
    /// <summary>
    /// Swapped by ReplacePrefetchToken and cancelled by CancelPreloadWindow, both through CtsExt.
    /// </summary>
    private CancellationTokenSource? _prefetchCts;
    private readonly Debouncer _gridPreloadDebounce;
    /// <summary>
    /// Incremented by MarkNavigation and read with Interlocked. LoadFullResAsync compares the value
    /// from before its decode with the value on the dispatcher, and drops an implicit delivery when
    /// they differ.
    /// </summary>
    private long _navigationGeneration;

    private readonly int _preloadBudget;  // RAM-gated: >32 GB: 3, otherwise 2
    /// <summary>
    /// Preview-cache byte budget: inserts above it trigger eviction, and eviction passes 90% of it
    /// as the target.
    /// </summary>
    private readonly long _decodedByteLimit;
    /// <summary>
    /// Set by PrefetchWindow and read from decode threads, hence volatile. Reset nulls it, which
    /// turns off size-triggered trimming until the next prefetch window.
    /// </summary>
    private volatile ImageNavigator? _navigator;
    /// <summary>
    /// UTC ticks of the last size-triggered eviction. It is claimed by compare-exchange, so only
    /// one thread evicts per throttle window.
    /// </summary>
    private long _lastEvictionTicks;

    private readonly StampedBitmapCache _previewCache = new();
    private readonly StampedBitmapCache _sourceCache = new();
    /// <summary>
    /// A width of 0 marks an unknown size; TryGetNativeSize then falls back to the full-resolution
    /// cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int W, int H)> _nativeSizes = new();
    /// <summary>
    /// Preview and full decodes use separate flights, so a preview request never waits on or shares
    /// a full-resolution decode of the same path.
    /// </summary>
    private readonly SingleFlight<DecodedImage> _previewFlight = new();
    private readonly SingleFlight<DecodedImage> _fullFlight = new();

    /// <summary>
    /// Guards _pendingRequest and _passActive together; a pending request exists only while a pass
    /// loop is active.
    /// </summary>
    private readonly object _passLock = new();
    private NavRequest? _pendingRequest;
    private bool _passActive;

    private int _maxDecodeDimensionPx = 4000;
    private bool _includeCloudOnly;

    public ImageDecodePipeline(IDispatcher dispatcher, IClock clock, ISystemInfo system, IImageDecoder decoder)
    {
        _dispatcher = dispatcher; _clock = clock; _decoder = decoder;
        // 32L << 30 is 34,359,738,368 bytes and the comparison is strict, so exactly 32 GiB still
        // gets a budget of 2.
        _preloadBudget = system.TotalAvailableBytes > 32L << 30 ? 3 : 2;
        // 8% of the reported bytes, multiplied before dividing so nothing is lost to truncation:
        // 16 GiB (17,179,869,184) gives 1,374,389,534 bytes.
        _decodedByteLimit = system.TotalAvailableBytes * 8 / 100;
        _gridPreloadDebounce = new Debouncer(TimeSpan.FromMilliseconds(150), "grid-preload", clock);
    }

    public int MaxDecodeDimensionPx { get => _maxDecodeDimensionPx; set => _maxDecodeDimensionPx = value; }
    internal int EffectiveMaxDecodeDimensionPx(string extension) =>
        SupportedFormats.IsHeif(extension) ? Math.Min(MaxDecodeDimensionPx, HeifMaxDecodeDimensionPx) : MaxDecodeDimensionPx;

    /// <summary>When set, cloud-only entries are preloaded too (this hydrates them).</summary>
    public bool IncludeCloudOnly { get => _includeCloudOnly; set => _includeCloudOnly = value; }

    public event Action<BitmapSource>? FullResDelivered;

    public void MarkNavigation() => Interlocked.Increment(ref _navigationGeneration);

    public CancellationToken ReplacePrefetchToken() => CtsExt.Replace(ref _prefetchCts).Token;

    /// <summary>Cancels the running prefetch window (and the work tied to its token).</summary>
    public void CancelPreloadWindow() => CtsExt.Clear(ref _prefetchCts);

    public bool TryGetPreview(string path, out BitmapSource bitmap) => _previewCache.TryGet(path, out bitmap);

    /// <summary>The cached full-resolution decode, if any.</summary>
    public bool TryGetDecoded(string path, out BitmapSource bitmap) => _sourceCache.TryGet(path, out bitmap);

    /// <summary>
    /// The phase only labels the perf log. The decode runs with no token, so callers that stop
    /// waiting, such as the 12 s timeout, leave it running, and it still fills the cache when it
    /// finishes.
    /// </summary>
    private Task<DecodedImage> DecodePreviewAsync(ImageEntry entry, string phase) =>
        _previewFlight.RunAsync(entry.Path, async () =>
        {
            // The generation is captured before decoding so that TryAdd can reject this result
            // if the cache was cleared or bumped while the decode was in flight.
            int cacheGeneration = _previewCache.Generation;
            var decodeClock = Stopwatch.StartNew();
            // The decode source may differ from entry.Path, but the cache key is always
            // entry.Path, and the stamp is taken from the source.
            string source = RenderBinding.DecodeSourceFor(entry);
            // The stamp is read before decoding. If the file changes mid-decode, the entry keeps
            // the older stamp, and RevalidateAsync later sees the mismatch.
            FileStamp stamp = FileStamp.Read(source);
            DecodedImage decoded = await _decoder.DecodeAsync(source, EffectiveMaxDecodeDimensionPx(entry.DisplayExtension), default);
            var bitmap = (BitmapSource)decoded.NativeSource;
            PerfLog.DecodeCompleted(phase, entry.Path, (long)decodeClock.Elapsed.TotalMilliseconds, decoded.PixelWidth, decoded.PixelHeight, false);
            if (_previewCache.TryAdd(entry.Path, bitmap, stamp, cacheGeneration))
            {
                // a changed file invalidates the full-res copy decoded from the old content
                if (stamp.IsKnown && _sourceCache.TryGetStamp(entry.Path, out FileStamp sourceStamp) && sourceStamp != stamp)
                    _sourceCache.Remove(entry.Path);
                // The native size and the trim happen only for an accepted insert; a rejected
                // result is still returned to every waiter.
                RecordNativeSize(entry.Path, entry.DisplayExtension, source, decoded);
                TrimPreviewCacheIfNeeded();
            }
            return decoded;
        });

    /// <summary>
    /// When a pass is already running, this returns a completed task. The caller's task then does
    /// not track its own delivery, which the active loop picks up later.
    /// </summary>
    public Task PreloadUpscaleAsync(ImageEntry entry, CancellationToken ct, Action<BitmapSource, ImageEntry, TimeSpan, int, int> onReady, Action<string>? onError = null, Action? onCodecMissing = null, Action<BitmapSource, ImageEntry, int, int>? onCachedReady = null)
    {
        var request = new NavRequest(entry, ct, onReady, onError, onCodecMissing, onCachedReady);
        // An earlier queued request overwritten here is never delivered, and none of its callbacks
        // run.
        lock (_passLock)
        {
            if (_passActive) { _pendingRequest = request; return Task.CompletedTask; } // single slot: newest intent wins
            _passActive = true;
        }
        // The first caller's task spans its own pass and every request that queues behind it.
        return RunPassesAsync(request);
    }

    private async Task RunPassesAsync(NavRequest request)
    {
        while (true)
        {
            try
            {
                await DeliverOnceAsync(request);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Nav-Delivery fehlgeschlagen: " + request.Entry.FileName, ex);
            }
            lock (_passLock)
            {
                // The pending check and the flag reset share one lock. A concurrent
                // PreloadUpscaleAsync is therefore either picked up here or starts its own loop,
                // and is never lost between the two.
                if (_pendingRequest is null) { _passActive = false; return; }
                request = _pendingRequest;
                _pendingRequest = null;
            }
        }
    }

    /// <summary>
    /// Runs one delivery directly, bypassing the single pass slot and its queuing.
    /// </summary>
    public Task UpscaleNowForTest(ImageEntry entry, CancellationToken ct, Action<BitmapSource, ImageEntry, TimeSpan, int, int> onReady, Action<string>? onError = null) =>
        DeliverOnceAsync(new NavRequest(entry, ct, onReady, onError, null, null));

    private async Task DeliverOnceAsync(NavRequest request)
    {
        var (entry, ct, onReady, onError, onCodecMissing, onCachedReady) = request;
        var sw = Stopwatch.StartNew();
        try
        {
            // A cache hit prefers onCachedReady and skips the timeout entirely.
            if (_previewCache.TryGet(entry.Path, out BitmapSource cached))
            {
                PerfLog.DecodeCompleted("preview", entry.Path, 0, cached.PixelWidth, cached.PixelHeight, true);
                // Cancellation is checked on the dispatcher because the token can be cancelled
                // while the invoke is queued.
                await _dispatcher.InvokeAsync(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    if (onCachedReady != null)
                    {
                        onCachedReady(cached, entry, cached.PixelWidth, cached.PixelHeight);
                        return;
                    }
                    onReady(cached, entry, sw.Elapsed, cached.PixelWidth, cached.PixelHeight);
                });
                return;
            }

            // The 12 s timeout is linked to the caller's token. The infinite delay completes only
            // when the linked token cancels, so WhenAny picks it on timeout or on caller
            // cancellation.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            Task<DecodedImage> decode = DecodePreviewAsync(entry, "preview");
            if (await Task.WhenAny(decode, Task.Delay(Timeout.Infinite, timeout.Token)) != decode)
            {
                // This separates the two ways the wait can end: only a timeout reports an error,
                // and a caller cancel returns silently. The decode keeps running and can still
                // fill the cache.
                bool notCancelled = !ct.IsCancellationRequested;
                _ = decode.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted); // observe a late fault
                if (notCancelled && onError != null)
                    await _dispatcher.InvokeAsync(() => onError(string.Format(L.S.Status_DecodeTimeout_Fmt, entry.FileName)));
                return;
            }

            DecodedImage decoded = await decode;
            var bitmap = (BitmapSource)decoded.NativeSource;
            await _dispatcher.InvokeAsync(() =>
            {
                if (!ct.IsCancellationRequested) onReady(bitmap, entry, sw.Elapsed, decoded.PixelWidth, decoded.PixelHeight);
            });
        }
        catch (OperationCanceledException) { }
        catch (CodecMissingException)
        {
            // A missing codec prefers the dedicated callback and falls back to onError. With
            // neither callback set, nothing is reported.
            if (onCodecMissing != null)
            {
                await _dispatcher.InvokeAsync(() => { if (!ct.IsCancellationRequested) onCodecMissing(); });
            }
            else if (onError != null)
            {
                await _dispatcher.InvokeAsync(() => { if (!ct.IsCancellationRequested) onError(L.S.Status_CodecMissing); });
            }
        }
        catch (RawDecodeException rx)
        {
            // The RAW message uses the path carried by the exception, not entry.FileName.
            if (onError != null)
                await _dispatcher.InvokeAsync(() => { if (!ct.IsCancellationRequested) onError(string.Format(L.S.Status_RawNoJpeg_Fmt, rx.Path)); });
        }
        catch (Exception ex)
        {
            if (onError != null)
                await _dispatcher.InvokeAsync(() => { if (!ct.IsCancellationRequested) onError(string.Format(L.S.Status_DecodeError_Fmt, ex.Message)); });
        }
    }

    /// <summary>Grid preload on view: decodes the tile's preview behind the debounce.</summary>
    public void EnsurePreloadForView(ImageEntry entry)
    {
        // The first checks are cheap filters; cloud-only entries are skipped unless
        // IncludeCloudOnly is set.
        if (_previewCache.ContainsKey(entry.Path)) return;
        if (!IncludeCloudOnly && entry.IsCloudOnly) return;
        _gridPreloadDebounce.Schedule(async _ =>
        {
            // Checked again after the debounce because a navigation decode may have cached the
            // path in the meantime; an in-flight decode is joined through the single flight.
            if (_previewCache.ContainsKey(entry.Path)) return;
            await DecodePreviewAsync(entry, "preload_grid");
        });
    }

    /// <summary>Prefetches the previews around the current position (at most three decodes at a
    /// time), then trims the preview cache against the navigator's position.</summary>
    public Task PrefetchWindow(ImageNavigator nav, CancellationToken ct)
    {
        // The navigator is stored before any delay, so size trims use it even when this window is
        // cancelled.
        _navigator = nav;
        return Task.Run(async () =>
        {
            try
            {
                // A 150 ms pause lets rapid navigation cancel the window before any decode starts.
                await _clock.Delay(TimeSpan.FromMilliseconds(150), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The candidates are the navigator's preload window for the RAM budget, minus cached
            // paths, cloud-only entries (unless allowed) and HEIF files, which are matched by
            // Extension.
            var candidates = nav.PreloadWindow(_preloadBudget)
                .Where(e => !_previewCache.ContainsKey(e.Path))
                .Where(e => IncludeCloudOnly || !e.IsCloudOnly)
                .Where(e => !SupportedFormats.IsHeif(e.Extension))
                .ToList();
            // Caps neighbor decodes at three in flight. A cancellation during WaitAsync happens
            // outside the try, so Release is correctly skipped. That cancellation then surfaces
            // through WhenAll, and the eviction below does not run.
            using var gate = new SemaphoreSlim(3);
            await Task.WhenAll(candidates.Select(async entry =>
            {
                await gate.WaitAsync(ct);
                try
                {
                    if (ct.IsCancellationRequested) return;
                    await DecodePreviewAsync(entry, "preload_neighbor");
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // One failing file is logged without aborting the other neighbors.
                    AppLog.Warn("Preload failed: " + entry.FileName, ex);
                }
                finally
                {
                    gate.Release();
                }
            }));
            // Runs after every completed window, not only when the cache is over its limit.
            EvictPreviews(nav);
        }, ct);
    }

    /// <summary>Loads the full-resolution image; without an explicit callback it is raised through
    /// <see cref="FullResDelivered"/> only if no navigation happened meanwhile.</summary>
    public async Task LoadFullResAsync(ImageEntry entry, Action<string> status, Action<BitmapSource>? onReady = null)
    {
        Action<BitmapSource> deliver = onReady ?? (bitmap => FullResDelivered?.Invoke(bitmap));
        // A cache hit is delivered synchronously on the calling thread, with no
        // navigation-generation check.
        if (_sourceCache.TryGet(entry.Path, out BitmapSource cached))
        {
            deliver(cached);
            status($"{cached.PixelWidth}×{cached.PixelHeight}  {L.S.Status_FullResSuffix}");
            return;
        }
        // HEIF never gets a full-resolution decode here, and no status is written.
        if (SupportedFormats.IsHeif(entry.DisplayExtension)) return;
        // For non-CR3 files, a cached preview that ZoomMath.ShouldSkipFullRes accepts for its size
        // and the cap replaces the full decode; CR3 always decodes in full.
        if (!SupportedFormats.IsCr3(entry.DisplayExtension) && _previewCache.TryGet(entry.Path, out BitmapSource preview)
            && ZoomMath.ShouldSkipFullRes(preview.PixelWidth, preview.PixelHeight, MaxDecodeDimensionPx))
            return;
        status(L.S.Status_FullResLoading);
        // Read before the decode so that a navigation during the decode can be detected on
        // delivery.
        long navigationGeneration = Interlocked.Read(ref _navigationGeneration);
        try
        {
            var sw = Stopwatch.StartNew();
            DecodedImage decoded = await _fullFlight.RunAsync(entry.Path, async () =>
            {
                int cacheGeneration = _sourceCache.Generation;
                string source = RenderBinding.DecodeSourceFor(entry);
                FileStamp stamp = FileStamp.Read(source);
                var decodeClock = Stopwatch.StartNew();
                // No dimension cap and no token: the full decode always runs to completion for
                // every waiter.
                DecodedImage full = await _decoder.DecodeAsync(source, null, default);
                PerfLog.DecodeCompleted("full", entry.Path, (long)decodeClock.Elapsed.TotalMilliseconds, full.PixelWidth, full.PixelHeight, false);
                if (_sourceCache.TryAdd(entry.Path, (BitmapSource)full.NativeSource, stamp, cacheGeneration))
                    TrimSourceCache(entry.Path);
                return full;
            });
            var bitmap = (BitmapSource)decoded.NativeSource;
            await _dispatcher.InvokeAsync(() =>
            {
                // An explicit onReady is always called. The implicit FullResDelivered path is
                // dropped if MarkNavigation ran since the decode started.
                if (onReady is null && Interlocked.Read(ref _navigationGeneration) != navigationGeneration) return;
                deliver(bitmap);
                status($"{bitmap.PixelWidth}×{bitmap.PixelHeight}  {L.S.Status_FullResSuffix} {sw.Elapsed.TotalMilliseconds:F0} ms");
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Full-res decode failed: " + entry.FileName, ex);
        }
    }

    public int PreviewCacheCount => _previewCache.Count;
    public int SourceCacheCount => _sourceCache.Count;
    internal int PreloadBudget => _preloadBudget;
    internal long DecodedByteLimit => _decodedByteLimit;

    public bool TryGetNativeSize(string path, out int width, out int height)
    {
        // The order is recorded native size first, then the dimensions of a full-resolution
        // bitmap; with neither, both outputs are 0.
        if (_nativeSizes.TryGetValue(path, out var size) && size.W > 0)
        {
            width = size.W;
            height = size.H;
            return true;
        }
        if (_sourceCache.TryGet(path, out BitmapSource source))
        {
            width = source.PixelWidth;
            height = source.PixelHeight;
            return true;
        }
        width = height = 0;
        return false;
    }

    public void Reset()
    {
        // The pass slot and the prefetch token are left untouched; only the navigator and the
        // three caches are dropped.
        _navigator = null;
        _previewCache.Clear();
        _sourceCache.Clear();
        _nativeSizes.Clear();
    }

    /// <summary>Re-decodes a cached preview when the file on disk changed since it was cached.</summary>
    public async Task RevalidateAsync(ImageEntry entry, CancellationToken ct, Action<BitmapSource, ImageEntry, int, int> onRevalidated)
    {
        // Only previews that are cached and stamped are revalidated.
        if (!_previewCache.ContainsKey(entry.Path)) return;
        if (!_previewCache.TryGetStamp(entry.Path, out FileStamp cachedStamp)) return;
        // Captured before the stamp read and the decode, so that Set below rejects the result if
        // the cache moves on meanwhile.
        int cacheGeneration = _previewCache.Generation;
        string source = RenderBinding.DecodeSourceFor(entry);
        FileStamp current = await Task.Run(() => FileStamp.Read(source), ct);
        // An unreadable stamp or an unchanged one leaves everything as it is.
        if (!current.IsKnown) return;
        if (current == cachedStamp) return;
        // The full-resolution copy and the native size come from the old content, so they are
        // dropped before re-decoding.
        _sourceCache.Remove(entry.Path);
        _nativeSizes.TryRemove(entry.Path, out _);
        try
        {
            // Unlike DecodePreviewAsync, this honours the caller's token and bypasses the single
            // flight.
            DecodedImage decoded = await _decoder.DecodeAsync(source, EffectiveMaxDecodeDimensionPx(entry.DisplayExtension), ct);
            var bitmap = (BitmapSource)decoded.NativeSource;
            if (!_previewCache.Set(entry.Path, bitmap, current, cacheGeneration)) return;
            RecordNativeSize(entry.Path, entry.DisplayExtension, source, decoded);
            await _dispatcher.InvokeAsync(() =>
            {
                if (!ct.IsCancellationRequested) onRevalidated(bitmap, entry, decoded.PixelWidth, decoded.PixelHeight);
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Warn("Revalidate decode failed: " + entry.FileName, ex);
        }
    }

    public void PublishPreview(string path, BitmapSource bitmap, FileStamp stamp, int nativeWidth, int nativeHeight)
    {
        // The native size is recorded only when the insert is accepted and both dimensions are
        // positive.
        if (!_previewCache.TryAdd(path, bitmap, stamp, _previewCache.Generation)) return;
        if (nativeWidth > 0 && nativeHeight > 0)
            _nativeSizes[path] = (nativeWidth, nativeHeight);
    }

    public void ReplacePreview(string path, BitmapSource bitmap, FileStamp stamp)
    {
        // The full-resolution copy and the native size are cleared first so they cannot disagree
        // with the replacing bitmap.
        _sourceCache.Remove(path);
        _nativeSizes.TryRemove(path, out _);
        _previewCache.Set(path, bitmap, stamp, _previewCache.Generation);
    }

    /// <summary>Rotates the cached bitmaps by 90 degrees (EXIF orientation 6 or 8).</summary>
    public void RotateCached(string path, bool clockwise)
    {
        // Uses EXIF orientation values: 6 rotates 90° clockwise and 8 rotates 90°
        // counterclockwise.
        int orientation = clockwise ? 6 : 8;
        // The stamp is read again so the rotated bitmaps carry the file's current stamp.
        FileStamp stamp = FileStamp.Read(path);
        RotateCachedBitmap(_previewCache, path, orientation, stamp);
        RotateCachedBitmap(_sourceCache, path, orientation, stamp);
        // The native size swaps axes: (6000, 4000) becomes (4000, 6000). Unknown sizes stay as
        // they are.
        if (_nativeSizes.TryGetValue(path, out var size) && size.W > 0)
            _nativeSizes[path] = (size.H, size.W);
    }

    private static void RotateCachedBitmap(StampedBitmapCache cache, string path, int orientation, FileStamp stamp)
    {
        if (!cache.TryGet(path, out BitmapSource bitmap)) return;
        BitmapSource rotated = OrientationHelper.Apply(bitmap, orientation);
        // Frozen so the bitmap can be read from threads other than the one that created it.
        if (!rotated.IsFrozen) rotated.Freeze();
        cache.Set(path, rotated, stamp, cache.Generation);
    }

    public void Restamp(string path, FileStamp oldStamp, FileStamp newStamp)
    {
        // Equal stamps mean there is nothing to move, so both caches are left alone.
        if (oldStamp == newStamp) return;
        _previewCache.TryUpdateStamp(path, oldStamp, newStamp);
        _sourceCache.TryUpdateStamp(path, oldStamp, newStamp);
    }

    private void RecordNativeSize(string key, string displayExtension, string source, DecodedImage decoded)
    {
        // A size reported by the decoder wins. Otherwise the file header is read, except for Tier2
        // formats, which get no entry.
        if (decoded.NativeWidth > 0 && decoded.NativeHeight > 0)
        {
            _nativeSizes[key] = (decoded.NativeWidth, decoded.NativeHeight);
            return;
        }
        if (!SupportedFormats.Tier2Extensions.Contains(displayExtension))
            _nativeSizes[key] = ReadNativeSize(source);
    }

    private static (int W, int H) ReadNativeSize(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            // Reads only the first frame's header info, with no pixel caching.
            BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
            int width = frame.PixelWidth;
            int height = frame.PixelHeight;
            if (frame.Metadata is BitmapMetadata metadata)
            {
                try
                {
                    // EXIF tag 274 is Orientation, read from the APP1 IFD.
                    object raw = metadata.GetQuery("/app1/ifd/{ushort=274}");
                    // The query may return a ushort or a uint; anything else counts as no
                    // orientation.
                    ushort? orientation = raw switch { ushort s => s, uint u => (ushort)u, _ => null };
                    if (orientation is >= 5 and <= 8) (width, height) = (height, width); // rotated by 90 degrees
                }
                catch { }
            }
            return (width, height);
        }
        catch (Exception ex)
        {
            AppLog.Warn("ReadNativeSize failed (" + path + ")", ex);
            // A (0, 0) result marks the size as unknown for TryGetNativeSize.
            return (0, 0);
        }
    }

    /// <summary>
    /// Walks every entry on each call, so the cost grows with cache size on every accepted preview
    /// insert.
    /// </summary>
    internal long PreviewCacheBytes()
    {
        long total = 0;
        foreach (KeyValuePair<string, BitmapSource> item in _previewCache.Entries)
            total += BitmapBytes.Of(item.Value);
        return total;
    }

    private void TrimPreviewCacheIfNeeded()
    {
        ImageNavigator? nav = _navigator;
        if (nav is null) return;
        if (PreviewCacheBytes() <= _decodedByteLimit) return;
        long now = _clock.UtcTicks;
        long last = Interlocked.Read(ref _lastEvictionTicks);
        // With the 500 ms throttle, an insert 300 ms after the last eviction is skipped and one
        // 600 ms after proceeds.
        if (now - last < TimeSpan.TicksPerMillisecond * EvictionThrottleMs) return;
        // Of two threads that both pass the time check, only the one whose compare-exchange
        // succeeds evicts.
        if (Interlocked.CompareExchange(ref _lastEvictionTicks, now, last) != last) return;
        EvictPreviews(nav);
    }

    private void EvictPreviews(ImageNavigator nav)
    {
        KeyValuePair<string, BitmapSource>[] snapshot = _previewCache.Snapshot();
        var cachedPaths = new HashSet<string>(snapshot.Select(item => item.Key), StringComparer.OrdinalIgnoreCase);
        var indices = new Dictionary<string, int>(cachedPaths.Count, StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<ImageEntry> entries = nav.Entries;
        // Matches paths case-insensitively and stops once every cached path has an index. Cached
        // paths absent from the navigator get a null index.
        for (int i = 0; i < entries.Count && indices.Count < cachedPaths.Count; i++)
        {
            if (cachedPaths.Contains(entries[i].Path))
                indices[entries[i].Path] = i;
        }
        var items = new List<CacheRetention.Item>(snapshot.Length);
        foreach (KeyValuePair<string, BitmapSource> item in snapshot)
        {
            int? index = indices.TryGetValue(item.Key, out int found) ? found : null;
            items.Add(new CacheRetention.Item(item.Key, BitmapBytes.Of(item.Value), index));
        }
        // The target is 90% of the limit: with a 1,000 MB limit it is 900 MB, so the next few
        // inserts do not trigger eviction again at once.
        long targetBytes = _decodedByteLimit * 9 / 10;
        foreach (string path in CacheRetention.SelectEvictions(items, nav.CurrentIndex, nav.LastDirection, targetBytes, _preloadBudget))
            _previewCache.Remove(path);
    }

    private void TrimSourceCache(string keepPath)
    {
        // Removes entries other than keepPath in enumeration order until at most eight remain:
        // nine entries lose one.
        if (_sourceCache.Count <= MaxSourceCacheEntries) return;
        foreach (KeyValuePair<string, BitmapSource> item in _sourceCache.Entries)
        {
            if (_sourceCache.Count <= MaxSourceCacheEntries) return;
            if (!string.Equals(item.Key, keepPath, StringComparison.OrdinalIgnoreCase))
                _sourceCache.Remove(item.Key);
        }
    }

    /// <summary>
    /// Bundles one delivery's inputs so the pending slot can hold a single reference.
    /// </summary>
    private sealed record NavRequest(
        ImageEntry Entry,
        CancellationToken Ct,
        Action<BitmapSource, ImageEntry, TimeSpan, int, int> OnReady,
        Action<string>? OnError,
        Action? OnCodecMissing,
        Action<BitmapSource, ImageEntry, int, int>? OnCachedReady);
}
