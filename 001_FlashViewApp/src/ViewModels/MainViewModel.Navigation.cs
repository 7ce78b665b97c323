/*
 * Moves the viewer's cursor through the filtered image list, shows the image at the cursor, and
 * runs deletes and batch review edits. Navigate steps the cursor, or passes the step to the
 * slideshow or the compare cursor. BeginNavSession then records when and where the move started,
 * and ApplyCurrent chooses how to paint: a cached preview, an instant thumbnail followed later by
 * a sharper bitmap, or an async decode. Every background callback re-checks the current path
 * before touching state, so results for an image the user has already left are dropped. The first
 * paint for the session's path closes the session through LogNavLatency, which lifts the throttle
 * that makes Navigate ignore input while a paint is pending. DeleteCurrent and MutateAsync target
 * the selection or else the current entry, then trim the filtered list while keeping focus on a
 * surviving entry.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Imaging;
using FlashView.Core.Navigation;
using FlashView.Infrastructure;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, ISlideshowHost, IGridSelectionHost, IRootPrefsHost
{
    /// <summary>
    /// Builds a minimal entry for a path; when the file is absent, the current time stands in for
    /// the modification stamp.
    /// </summary>
    private static ImageEntry ProbeEntry(string imagePath, string folder) => new()
    {
        Path = imagePath,
        FolderPath = folder,
        FileName = System.IO.Path.GetFileName(imagePath),
        Extension = System.IO.Path.GetExtension(imagePath),
        ModifiedUtc = System.IO.File.Exists(imagePath)
            ? new System.IO.FileInfo(imagePath).LastWriteTimeUtc
            : System.DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// Sets the start ticks and path that IsNavPaintPending and LogNavLatency read. Thumbnail
    /// workers are cancelled while the new image loads, and their restart goes through
    /// _scannerResumeDebounce.
    /// </summary>
    private void BeginNavSession()
    {
        PerfLog.Live.RecordNav();
        _navStartTicks = Stopwatch.GetTimestamp();
        _navStartPath = _nav.Current?.Path;
        _thumbnails.CancelWorkers();
        ScheduleScannerResume();
    }

    private bool IsNavPaintPending()
    {
        // Zero ticks means no session is open, so nothing is pending.
        if (_navStartTicks == 0) return false;
        var elapsed = Stopwatch.GetElapsedTime(_navStartTicks).TotalMilliseconds;
        // The NavThrottleSafetyMs cap means a paint that never reports still cannot block
        // navigation for longer than that window.
        return elapsed < NavThrottleSafetyMs;
    }

    private void ReleaseNavThrottle()
    {
        // Zeroing the ticks is the "no session" state that both IsNavPaintPending and
        // LogNavLatency check.
        _navStartTicks = 0;
        _navStartPath = null;
    }

    private void RestartBurstSharpTimer()
    {
        // The timer is created once. Stopping and restarting it resets the 100 ms wait, so during
        // rapid moves only the last stored action runs.
        _burstSharpTimer ??= new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
        _burstSharpTimer.Stop();
        // Removing the handler before adding it keeps exactly one subscription, however often this
        // is called.
        _burstSharpTimer.Tick -= OnBurstSharpTimerTick;
        _burstSharpTimer.Tick += OnBurstSharpTimerTick;
        _burstSharpTimer.Start();
    }

    private void OnBurstSharpTimerTick(object? _, EventArgs __)
    {
        // The timer acts one-shot. The pending action is taken and cleared before it runs, so each
        // stored action runs at most once.
        _burstSharpTimer!.Stop();
        var apply = _burstSharpApply;
        _burstSharpApply = null;
        apply?.Invoke();
    }

    private void ScheduleScannerResume()
    {
        _scannerResumeDebounce.Schedule(async token =>
        {
            await _dispatcher.InvokeAsync(() =>
            {
                // The token is checked on the dispatcher, and workers restart for whatever path is
                // current when this runs, not when it was scheduled.
                if (token.IsCancellationRequested) return;
                _thumbnails.EnsureWorkers(_nav.Current?.Path);
            });
        });
    }

    private void Navigate(int delta)
    {
        // Guard order matters: edit mode blocks everything, the slideshow consumes the step
        // itself, a pending paint drops the input, and compare mode moves only the compare cursor.
        if (_isEditMode) return;
        if (Slideshow.IsActive)
        {
            Slideshow.Advance(delta);
            return;
        }
        if (IsNavPaintPending()) return;
        if (_compare is { } cur)
        {
            var next = CompareNavigation.StepCandidate(cur, delta, _filtered.Count);
            // An unchanged candidate, for example at either end of the list, means nothing is
            // reapplied.
            if (next == cur) return;
            _compare = next;
            ApplyCompareCursor();
            return;
        }
        // A delta of zero never moves the cursor.
        var moved = delta > 0 ? _nav.Next() : delta < 0 ? _nav.Previous() : false;
        if (moved)
        {
            var now = Stopwatch.GetTimestamp();
            // The very first move is never a burst. A move counts as a burst when it comes less
            // than BurstNavIntervalMs after the previous successful move. For example, two moves
            // 40 ms apart are a burst if that constant is above 40.
            var burstNav = _lastNavigateTicks != 0
                && Stopwatch.GetElapsedTime(_lastNavigateTicks, now).TotalMilliseconds < BurstNavIntervalMs;
            _lastNavigateTicks = now;
            BeginNavSession();
            ApplyCurrent(burstNav);
        }
    }

    public SlideshowController Slideshow { get; }

    /// <summary>
    /// Explicit interface members expose cursor, selection and mode state to the slideshow
    /// controller.
    /// </summary>
    IReadOnlyList<ImageEntry> ISlideshowHost.Filtered => _filtered;
    IReadOnlySet<string> ISlideshowHost.SelectedPaths => Selection.Paths;
    int ISlideshowHost.NavCurrentIndex => _nav.CurrentIndex;

    bool ISlideshowHost.IsGridMode
    {
        get => IsGridMode;
        set => IsGridMode = value;
    }

    void ISlideshowHost.RequestFocus() => FocusRequested?.Invoke();

    /// <summary>
    /// Lets the slideshow hold back its own advance while a paint is pending.
    /// </summary>
    bool ISlideshowHost.IsNavBusy() => IsNavPaintPending();

    AppSettings ISlideshowHost.Settings => Settings;

    void ISlideshowHost.NavigateToFilteredIndex(int filteredIndex)
    {
        // A direct jump skips the throttle check and burst detection and always takes the
        // non-burst paint path.
        _nav.MoveTo(filteredIndex);
        BeginNavSession();
        ApplyCurrent(false);
    }

    private void LogNavLatency(string outcome, string path)
    {
        // Only a paint for the path the session started on closes it. A late result for another
        // image leaves the throttle in place.
        if (_navStartTicks == 0) return;
        if (!string.Equals(_navStartPath, path, StringComparison.OrdinalIgnoreCase)) return;
        var ms = (long)Stopwatch.GetElapsedTime(_navStartTicks).TotalMilliseconds;
        PerfLog.NavLatency(outcome, ms, path);
        ReleaseNavThrottle();
    }

    /// <summary>Confirmation request — the handler returns whether the user confirmed (one prompt, single or multi).</summary>
    public event Func<IReadOnlyList<string>, bool>? ConfirmDeleteRequested;

    private void DeleteCurrent()
    {
        List<string> targets;
        // Selected entries are taken in filtered order. The current entry is used only when
        // nothing is selected.
        if (Selection.HasAny)
        {
            targets = _filtered.Where(e => Selection.Contains(e.Path)).Select(e => e.Path).ToList();
        }
        else if (_nav.Current is { } current)
        {
            targets = new List<string> { current.Path };
        }
        else
        {
            return;
        }
        if (targets.Count == 0) return;

        // The handler asks for confirmation and returns whether to continue.
        if (ConfirmDeleteRequested?.Invoke(targets) != true) return;

        // Survivor of the contiguous run behind the cursor (see FindSurvivorFrom) — BEFORE
        // the removals, since removal shifts the indices.
        var anchorPath = _nav.Current?.Path ?? targets[0];
        // If the anchor is not in the filtered list, the index is -1 and there is no fallback
        // focus.
        var anchorIndex = _filtered.FindIndex(e => string.Equals(e.Path, anchorPath, StringComparison.OrdinalIgnoreCase));
        var targetSet = new HashSet<string>(targets, StringComparer.OrdinalIgnoreCase);
        var fallback = anchorIndex >= 0
            ? FindSurvivorFrom(anchorIndex, e => !targetSet.Contains(e.Path))
            : null;

        _undoStack.Clear();
        // The targets, plus whatever LivingEditCompanionsFor adds, go to the recycle bin in one
        // call.
        RecycleBin.SendMany(LivingEditCompanionsFor(targets));
        var deleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A target counts as deleted only if its file is gone afterwards. For example, with 5
        // targets and 1 still on disk, deleted is 4 and failed is 1, which gives the mixed status
        // message.
        foreach (var path in targets)
            if (!File.Exists(path)) deleted.Add(path);

        _entries.RemoveAll(e => deleted.Contains(e.Path));
        InvalidateFolderCachePaths(deleted);
        foreach (var path in deleted)
            _deletedDuringScan.Add(path); // guards subsequent EnumerateImagePaths outputs
        foreach (var path in deleted)
            Selection.Remove(path);

        // The fallback survivor computed before the removals becomes the new focus when the
        // cursor's entry is gone.
        CommitFilteredRemoval(BuildSurvivors(deleted), fallback);
        _gridDirty = true;
        OnChanged(nameof(FilterStatus));
        OnChanged(nameof(FilterEmptyVisibility));
        // Compare mode resynchronises its pair instead of repainting a single image.
        if (IsCompareMode)
        {
            ResyncCompareAfterRebuild();
        }
        else
        {
            ApplyCurrent();
        }
        // In grid mode the thumbnails are rebuilt with the Merge strategy rather than reloaded
        // from scratch.
        if (_isGridMode) LoadThumbnailsAsync(strategy: RebuildStrategy.Merge);
        PersistSessionRequested?.Invoke();

        var failed = targets.Count - deleted.Count;
        if (failed == 0)
        {
            StatusLeft = deleted.Count == 1
                ? string.Format(L.S.Status_DeletedSingle_Fmt, Path.GetFileName(targets[0]))
                : string.Format(L.S.Status_DeletedMultiple_Fmt, deleted.Count);
        }
        else
        {
            StatusLeft = string.Format(L.S.Status_DeletedMixed_Fmt, deleted.Count, failed);
        }
    }

    private void StartLoupeRevalidate(ImageEntry cur, CancellationToken ct)
    {
        // Skipped in the grid unless a secondary display shows the loupe image.
        if (_isGridMode && !_isSecondaryDisplayActive) return;
        _ = _preloader.RevalidateAsync(cur, ct, (bmp, entry, pw, ph) =>
        {
            if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase)) return;
            // Clearing _stagePath makes SetCurrent replace the image outright instead of upgrading
            // it progressively, and reload the review.
            _stagePath = null;
            SetCurrent(bmp, entry);
            StatusRight = FormatDimStatus(pw, ph);
        });
    }

    private string FormatDimStatus(int pw, int ph, string? tail = null)
    {
        // The fit suffix allows one pixel of slack. With ScreenFitWidth 1920, a width of 1919 gets
        // the suffix and 1918 does not. A ScreenFitWidth of 0 never adds it.
        var left = (ScreenFitWidth > 0 && pw >= ScreenFitWidth - 1)
            ? $"{pw}×{ph}  {L.S.Status_FitSuffix}"
            : $"{pw}×{ph}";
        return tail is null ? left : $"{left}  {tail}";
    }

    /// <summary>
    /// Loads the thumbnail from disk on the thread pool with no cancellation. The result is used
    /// only if the cursor is still on this path.
    /// </summary>
    private void StartStage0DiskFallback(ImageEntry cur)
    {
        var curPath = cur.Path;
        var curEntry = cur;
        _ = Task.Run(async () =>
        {
            var loaded = await _thumbnails.LoadBitmapAsync(curPath, CancellationToken.None);
            if (loaded is null) return;
            await _dispatcher.InvokeAsync(() =>
            {
                if (!string.Equals(_nav.Current?.Path, curPath, StringComparison.OrdinalIgnoreCase)) return;
                if (string.Equals(_stagePath, curPath, StringComparison.OrdinalIgnoreCase))
                {
                    var cur2 = CurrentImage;
                    // A bitmap already staged for this path that is wider than the loaded
                    // thumbnail is kept, so a sharper image is never downgraded.
                    if (cur2 is not null && cur2.PixelWidth > loaded.PixelWidth)
                        return;
                }
                SetCurrent(loaded, curEntry);
                LogNavLatency("stage0_async", curPath);
            });
        });
    }

    private void ApplyCurrent(bool burstNav = false, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        if (AppLog.IsVerbose) AppLog.Info($"ApplyCurrent from={caller} nav={_nav.Current?.FileName}");
        // Preloading is cancelled and any leftover look is dropped before anything for the new
        // entry starts.
        _preloader.CancelPreloadWindow();
        DropLeftoverLookOnImageChange();
        var cur = _nav.Current;
        // With no current entry, the image, EXIF, status and review are all cleared.
        if (cur is null)
        {
            CurrentImage = null;
            _stagePath = null;
            CurrentExif = null;
            StatusRight = "";
            CurrentReview = new ReviewMetadata();
            OnChanged(nameof(EmptyHintVisibility));
            return;
        }

        // CheckPsdFreshnessOnShow runs for every shown entry, including cloud-only ones that are
        // not decoded.
        CheckPsdFreshnessOnShow(cur.Path);

        // Cloud-only with auto-download off: nothing is decoded here (that would download
        // the file); only the cached review and the status are shown.
        if (_isGridMode && !_isSecondaryDisplayActive && cur.IsCloudOnly && !Settings.AutoDownloadAllCloud)
        {
            CurrentReview = _reviews.GetCached(cur.Path) ?? new ReviewMetadata();
            StatusLeft = BuildStatusLeft(cur);
            return;
        }

        // Metadata is independent of the bitmap — EXIF starts now, not when the preview lands.
        LoadExifAsync();

        _preloader.MarkNavigation();
        // This token is passed to every load started below and is checked by the deferred burst
        // action.
        var ct = _preloader.ReplacePrefetchToken();

        if (_preloader.TryGetPreview(cur.Path, out var cached))
        {
            _isDecodeFailed = false;
            _isCodecMissing = false;
            OnChanged(nameof(DecodeFailedVisibility));
            OnChanged(nameof(CodecMissingVisibility));
            // On a burst the cached preview is not shown at once. A thumbnail is painted now, and
            // the stored action applies the cached preview after the timer settles. Each later
            // burst move overwrites _burstSharpApply, so only the final destination gets the sharp
            // image.
            if (burstNav)
            {
                // Burst path: Stage 0 (thumb → fallback async disk) + debounced cached bitmap.
                if (_thumbnails.TryGetBitmap(cur.Path, out var stage0))
                {
                    SetCurrent(stage0, cur);
                    LogNavLatency("stage0_hit", cur.Path);
                }
                else
                {
                    StatusLeft = BuildStatusLeft(cur);
                    StartStage0DiskFallback(cur);
                }
                var curEntry = cur;
                _burstSharpApply = () =>
                {
                    if (ct.IsCancellationRequested) return;
                    // The action re-checks both cancellation and the cursor, because the timer can
                    // fire after the user has moved on.
                    if (!string.Equals(_nav.Current?.Path, curEntry.Path, StringComparison.OrdinalIgnoreCase)) return;
                    SetCurrent(cached, curEntry, fromCache: true);
                    PerfLog.DecodeCompleted("preview", curEntry.Path, 0, cached.PixelWidth, cached.PixelHeight, FromCache: true);
                    LogNavLatency("hit_settle", curEntry.Path);
                    StartLoupeRevalidate(curEntry, ct);
                };
                RestartBurstSharpTimer();
            }
            else
            {
                SetCurrent(cached, cur, fromCache: true);
                PerfLog.DecodeCompleted("preview", cur.Path, 0, cached.PixelWidth, cached.PixelHeight, FromCache: true);
                LogNavLatency("hit", cur.Path);
                StartLoupeRevalidate(cur, ct);
            }
        }
        else
        {
            // On a cache miss the status reads decoding, and the review is blank until SetCurrent
            // loads it.
            StatusLeft = BuildStatusLeft(cur);
            StatusRight = L.S.Status_Decoding;
            _isDecodeFailed = false;
            _isCodecMissing = false;
            OnChanged(nameof(DecodeFailedVisibility));
            OnChanged(nameof(CodecMissingVisibility));
            CurrentReview = new ReviewMetadata();

            if (_thumbnails.TryGetBitmap(cur.Path, out var stage0))
            {
                SetCurrent(stage0, cur);
                LogNavLatency("stage0", cur.Path);
            }
            else
            {
                StartStage0DiskFallback(cur);
            }

            // Four callbacks are passed: decoded, error, codec missing, and cached-ready. Each one
            // acts only if its image is still current.
            _ = _preloader.PreloadUpscaleAsync(cur, ct,
                (bmp, entry, elapsed, pw, ph) =>
                {
                    if (string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase))
                    {
                        SetCurrent(bmp, entry);
                        StatusRight = FormatDimStatus(pw, ph, $"{elapsed.TotalMilliseconds:F0} ms");
                        LogNavLatency("miss", entry.Path);
                    }
                },
                err =>
                {
                    // The error and codec-missing callbacks compare against the captured entry,
                    // and release the throttle themselves because no paint will report latency.
                    if (!string.Equals(_nav.Current?.Path, cur.Path, StringComparison.OrdinalIgnoreCase)) return;
                    StatusLeft = err;
                    StatusRight = L.S.Status_DecodeFailed;
                    _isDecodeFailed = true;
                    OnChanged(nameof(DecodeFailedVisibility));
                    CurrentImage = null;
                    _stagePath = null;
                    OnChanged(nameof(EmptyHintVisibility));
                    ReleaseNavThrottle();
                },
                onCodecMissing: () =>
                {
                    if (!string.Equals(_nav.Current?.Path, cur.Path, StringComparison.OrdinalIgnoreCase)) return;
                    StatusLeft = L.S.Status_CodecMissing;
                    StatusRight = L.S.Status_DecodeFailed;
                    _isCodecMissing = true;
                    _isDecodeFailed = false;
                    OnChanged(nameof(DecodeFailedVisibility));
                    OnChanged(nameof(CodecMissingVisibility));
                    CurrentImage = null;
                    _stagePath = null;
                    OnChanged(nameof(EmptyHintVisibility));
                    ReleaseNavThrottle();
                },
                onCachedReady: (bmp, entry, pw, ph) =>
                {
                    if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase)) return;
                    SetCurrent(bmp, entry, fromCache: true);
                    LogNavLatency("hit", entry.Path);
                });
        }

        // Both paths finish by prefetching around the cursor and handing a window of 3 from the
        // navigator to the thumbnail loader.
        _ = _preloader.PrefetchWindow(_nav, ct);
        _thumbnails.ApplyEntries(_nav.PreloadWindow(3), ct);
    }

    public async Task RequestFullResAsync()
    {
        if (_isEditMode) return;
        var cur = _nav.Current;
        if (cur is null) return;
        // Progress text from the full-resolution load is written straight into StatusRight.
        await _preloader.LoadFullResAsync(cur, s => StatusRight = s, null);
    }

    public bool TryGetNativeSize(string path, out int w, out int h)
    {
        // The preloader's answer wins. The thumbnail cache is asked only when the preloader has no
        // size.
        if (_preloader.TryGetNativeSize(path, out w, out h)) return true;
        return _thumbnails.TryGetNativeSize(path, out w, out h);
    }

    private string RelativeName(ImageEntry entry)
    {
        // In recursive mode, a path under RootPath shows relative to it. For example, root
        // C:\Photos and path C:\Photos\trip\a.jpg give trip\a.jpg. An empty remainder falls back
        // to the file name.
        if (_recursive && !string.IsNullOrEmpty(RootPath) && entry.Path.StartsWith(RootPath, StringComparison.OrdinalIgnoreCase))
        {
            var relative = entry.Path.Substring(RootPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (relative.Length > 0) return relative;
        }
        return entry.FileName;
    }

    private void SetCurrent(BitmapSource bmp, ImageEntry entry, bool fromCache = false)
    {
        if (_isEditMode) return;
        var samePath = string.Equals(_stagePath, entry.Path, StringComparison.OrdinalIgnoreCase);
        // When the same path is already staged with an image and a ProgressiveUpgrade handler
        // exists, the new bitmap goes to that handler instead of replacing CurrentImage.
        if (samePath && CurrentImage is not null && ProgressiveUpgrade is not null)
        {
            ProgressiveUpgrade.Invoke(bmp);
        }
        else
        {
            CurrentImage = bmp;
        }
        _stagePath = entry.Path;
        StatusLeft = BuildStatusLeft(entry);
        if (fromCache)
        {
            StatusRight = $"{bmp.PixelWidth}×{bmp.PixelHeight}  {L.S.Status_CachedSuffix}";
        }
        OnChanged(nameof(EmptyHintVisibility));
        ScheduleCr3Sharpen(entry, bmp);
        // A non-cached repaint of the same path keeps the review already loaded. Otherwise the
        // review is read on the thread pool and applied on the UI context, only if still current
        // and not faulted.
        if (samePath && !fromCache) return;

        var path = entry.Path;
        Task.Run(() => _reviews.Get(path)).ContinueWith(t =>
        {
            if (t.IsFaulted) return;
            if (string.Equals(_nav.Current?.Path, path, StringComparison.OrdinalIgnoreCase))
                CurrentReview = t.Result;
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Escalation needs no editing and no comparing, and either loupe mode or the grid with a
    /// secondary display. Grid with no secondary display gives false.
    /// </summary>
    internal static bool AllowsFullResEscalation(bool editMode, bool comparing, bool gridMode, bool secondaryDisplayActive)
        => !editMode && !comparing && (!gridMode || secondaryDisplayActive);

    private void ScheduleCr3Sharpen(ImageEntry entry, BitmapSource shown)
    {
        if (!CanEscalateFullRes) return;
        if (!SupportedFormats.IsCr3(entry.DisplayExtension)) return;
        if (!TryGetNativeSize(entry.Path, out var nativeW, out var nativeH) || nativeW <= 0) return;
        // Sharpening is scheduled only when the shown longest side is under 90% of the native one.
        // For a native 6000×4000 the threshold is 5400, so a 2560 preview qualifies and a 5400 one
        // does not.
        if (Math.Max(shown.PixelWidth, shown.PixelHeight) >= Math.Max(nativeW, nativeH) * 9 / 10) return;

        var path = entry.Path;
        _cr3SharpenDebounce.Schedule(ct => _dispatcher.InvokeAsync(() =>
        {
            // Every condition is rechecked when the debounce fires, because mode and cursor may
            // have changed in the meantime.
            if (ct.IsCancellationRequested) return;
            if (!CanEscalateFullRes) return;
            if (!string.Equals(_nav.Current?.Path, path, StringComparison.OrdinalIgnoreCase)) return;
            _ = RequestFullResAsync();
        }).Task);
    }

    private void Mutate(Func<ReviewMetadata, ReviewMetadata> fn, string verb, bool advance = false)
    {
        // Fire-and-forget wrapper; callers do not wait for the batch.
        _ = MutateAsync(fn, verb, advance);
    }

    internal int UndoDepth => _undoStack.Count;

    internal async Task MutateAsync(Func<ReviewMetadata, ReviewMetadata> fn, string verb, bool advance = false)
    {
        var advanceAfter = false;
        List<string> targetPaths;
        List<ImageEntry> targetEntries;
        HashSet<string> selectionSnapshot;
        // Targets are the selected filtered entries, or else the current entry. The selection
        // snapshot is kept for undo.
        if (Selection.HasAny)
        {
            targetEntries = _filtered.Where(e => Selection.Contains(e.Path)).ToList();
            targetPaths = targetEntries.Select(e => e.Path).ToList();
            selectionSnapshot = Selection.Snapshot();
        }
        else if (_nav.Current is { } current)
        {
            targetEntries = new List<ImageEntry> { current };
            targetPaths = new List<string> { current.Path };
            selectionSnapshot = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            return;
        }
        if (targetPaths.Count == 0) return;
        // At or above BatchConfirmThreshold, only an explicit false from the handler cancels. With
        // no handler the batch proceeds, unlike delete.
        if (targetPaths.Count >= BatchConfirmThreshold && ConfirmBatchRequested?.Invoke(verb, targetPaths.Count) == false) return;

        // _queuedBatches counts batches waiting at the gate, and the progress text reports it. The
        // gate runs batches one at a time.
        Interlocked.Increment(ref _queuedBatches);
        await _batchGate.WaitAsync();
        Interlocked.Decrement(ref _queuedBatches);
        try
        {
            var prevFocusPath = _nav.Current?.Path;
            var undo = new BatchEdit { Verb = verb, Selection = selectionSnapshot, FocusPath = prevFocusPath };
            var showProgress = targetPaths.Count >= BatchProgressThreshold;
            // Work runs in chunks of BatchChunkSize. With 250 targets and a chunk size of 100,
            // progress reports 100, 200 and then 250, yielding at Background priority after each
            // chunk so the status can render.
            for (var start = 0; start < targetPaths.Count; start += BatchChunkSize)
            {
                var end = Math.Min(start + BatchChunkSize, targetPaths.Count);
                for (var i = start; i < end; i++)
                {
                    var path = targetPaths[i];
                    // Each path's prior review is stored for undo before the edit, and the
                    // thumbnail item and focused review are updated in place.
                    var before = _reviews.Get(path);
                    undo.Previous[path] = before;
                    var after = fn(before);
                    _reviews.Set(path, after);
                    if (_thumbnails.TryGetItem(path, out var item)) item.Review = after;
                    if (string.Equals(prevFocusPath, path, StringComparison.OrdinalIgnoreCase)) CurrentReview = after;
                }
                if (showProgress)
                {
                    StatusRight = _queuedBatches > 0
                        ? string.Format(L.S.Status_BatchProgress_Fmt, verb, end, targetPaths.Count, _queuedBatches)
                        : string.Format(L.S.Status_BatchProgressSimple_Fmt, verb, end, targetPaths.Count);
                    await Dispatcher.Yield(DispatcherPriority.Background);
                }
            }
            PushUndo(undo);

            if (Filter.IsActive)
            {
                var focusPath = prevFocusPath;
                var navIndex = _nav.CurrentIndex;
                // The focus index is checked first at the navigator's index, then searched for. No
                // focus path gives -1.
                var focusIndex = prevFocusPath is null
                    ? -1
                    : navIndex >= 0 && navIndex < _filtered.Count
                        && string.Equals(_filtered[navIndex].Path, prevFocusPath, StringComparison.OrdinalIgnoreCase)
                        ? navIndex
                        : _filtered.FindIndex(e => string.Equals(e.Path, prevFocusPath, StringComparison.OrdinalIgnoreCase));
                // If the focused entry no longer matches the filter, focus moves to a matching
                // survivor from that index.
                if (focusIndex >= 0 && !Filter.Matches(_filtered[focusIndex]))
                    focusPath = FindSurvivorFrom(focusIndex, Filter.Matches);

                var dropped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in targetEntries)
                    if (!Filter.Matches(entry)) dropped.Add(entry.Path);

                // Sorting that depends on reviews needs a full rebuild. Otherwise only the entries
                // that dropped out are removed.
                if (SortNeedsReviews(_sortMode))
                    RebuildNav(focusPath);
                else if (dropped.Count > 0)
                    CommitFilteredRemoval(BuildSurvivors(dropped), focusPath);
                OnChanged(nameof(FilterStatus));
                OnChanged(nameof(FilterEmptyVisibility));
                if (_isGridMode)
                {
                    if (dropped.Count > 0 && PruneGridItems(dropped)) SyncGridSelection();
                }
                else if (dropped.Count > 0)
                {
                    _gridDirty = true;
                }
                var focusMoved = _nav.Current?.Path != prevFocusPath;
                if (focusMoved) ApplyCurrent();
                if (IsCompareMode && focusMoved) ResyncCompareAfterRebuild();
            }

            if (showProgress) StatusRight = "";
            StatusLeft = targetPaths.Count == 1
                ? string.Format(L.S.Status_BatchResultSingle_Fmt, verb, Path.GetFileName(targetPaths[0]))
                : string.Format(L.S.Status_BatchResultMultiple_Fmt, verb, targetPaths.Count);
            // Auto-advance happens only in loupe mode with no selection, and only if filtering
            // left the cursor on the edited image.
            advanceAfter = advance && AutoAdvanceEnabled && IsLoupeMode && !Selection.HasAny
                && string.Equals(_nav.Current?.Path, prevFocusPath, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            _batchGate.Release();
        }

        // Advancing runs after the gate is released and after a 50 ms pause, and is skipped if the
        // cursor moved during that pause.
        if (advanceAfter)
        {
            var from = _nav.Current?.Path;
            await Task.Delay(50);
            if (string.Equals(_nav.Current?.Path, from, StringComparison.OrdinalIgnoreCase))
                Navigate(1);
        }
    }

    private void PushUndo(BatchEdit entry)
    {
        // Newest first; the oldest entries are trimmed until the count is at most
        // UndoStackCapacity.
        _undoStack.AddFirst(entry);
        while (_undoStack.Count > UndoStackCapacity)
            _undoStack.RemoveLast();
    }

    private void PushRecipeUndo(string verb, Dictionary<string, string> previous)
    {
        // Nothing is pushed when no recipes changed. The selection snapshot is copied into a
        // case-insensitive set.
        if (previous.Count == 0) return;
        PushUndo(new BatchEdit
        {
            Verb = verb,
            Selection = new HashSet<string>(Selection.Snapshot(), StringComparer.OrdinalIgnoreCase),
            FocusPath = _nav.Current?.Path,
            PreviousRecipes = previous,
        });
    }
}
