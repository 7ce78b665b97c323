/*
 * Builds the main view model's working state and exposes what the window binds to: the current
 * image and its review badges, the status lines, overlay visibilities, panel and mode switches,
 * and the commands. Init wires the services together. Thumbnail loading and EXIF lookups share one
 * ExifStore, preview decodes report back through FullResDelivered, and review-file write results
 * come back on the dispatcher into NoteReviewWrite, which rebuilds StatusLeft. Setters raise
 * change notifications for every derived property they affect, so bindings such as GridVisibility
 * or RatingBarVisibility refresh along with the field. The histogram is computed on a background
 * pump that holds at most one pending request under _histogramPumpGate. InitCommands binds
 * Selection's methods directly, so Selection must be assigned before Init runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FlashView.App.Controls;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Imaging;
using FlashView.Infrastructure.FileSystem;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel
{
    // ---------------- Construction ----------------

    private bool _isExifPanelVisible;

    /// <summary>
    /// While false, UpdateHistogram clears CurrentHistogram and starts no background work.
    /// </summary>
    private bool _isHistogramVisible;

    /// <summary>
    /// The rating bar starts visible. RatingBarVisibility still hides it in the grid and in edit
    /// mode.
    /// </summary>
    private bool _isRatingBarVisible = true;

    private bool _stickyZoom;

    /// <summary>
    /// Its count feeds the status line, and its SelectAll and Clear methods back two commands.
    /// </summary>
    public GridSelectionModel Selection { get; }

    public OnboardingViewModel Onboarding { get; }

    /// <summary>
    /// FlushPendingRootPrefs hands straight to its Flush.
    /// </summary>
    public RootPrefsService RootPrefs { get; }

    /// <summary>
    /// Shared by both constructors: keeps the services, builds the preview preloader, the thumbnail
    /// loader over the disk cache, the EXIF store, the filter and the search, and the commands.
    /// </summary>
    private void Init(Dispatcher dispatcher, IDispatcher ui, IClock clock, ISystemInfo sys, IFolderScanner scanner, IClipboardService clipboard, IImageDecoder decoder, IReviewSink reviews, ThumbCache thumbCache, RatingsCache? ratingsCache, IExifReader exifReader, IIncrementalScanner? incrementalScanner)
    {
        _dispatcher = dispatcher;
        // The production constructor passes no incremental scanner; it then wraps the folder
        // scanner, as the injecting constructor does.
        _incrementalScanner = incrementalScanner ?? new IncrementalScannerAdapter(scanner);
        _clipboard = clipboard;
        _decoder = decoder;
        _reviews = reviews;
        _thumbCache = thumbCache;
        _ratingsCache = ratingsCache;
        _exifReader = exifReader;
        // The store is rooted at the resolved cache folder and is also passed to ThumbnailBackend
        // below, so grid loading and the EXIF panel read the same store.
        _exifStore = new ExifStore(Settings.ResolvedCacheBase);
        _preloader = new ImageDecodePipeline(ui, clock, sys, decoder);
        // Decodes delivered by the pipeline reach the view through RaiseFullResReady.
        _preloader.FullResDelivered += RaiseFullResReady;
        _thumbnails = new ThumbnailCache(ui, clock, sys, new ThumbnailBackend(thumbCache, _exifStore, Settings), reviews);
        // Only "Load all" lets the grid fetch cloud-only thumbnails as it scrolls, and the loupe
        // preload cloud-only neighbours; "Preview" loads the first ones of a folder and the tiles clicked.
        _preloader.IncludeCloudOnly = _thumbnails.AllowCloud = Settings.CloudMode == CloudThumbnailMode.On;
        // The write events exist only on XmpReviewStore. With any other review sink,
        // _xmpWriteFailures stays empty and the status shows no write error.
        if (reviews is XmpReviewStore xmp)
        {
            // BeginInvoke queues the update on the UI dispatcher, so the failure set and
            // StatusLeft are changed on the dispatcher's thread whatever thread raised the event.
            xmp.WriteFailed += (path, ex) => _dispatcher.BeginInvoke(new Action(() => NoteReviewWrite(path, ex)));
            // A successful write passes a null error, which takes the path out of the failure set.
            xmp.WriteSucceeded += (path, _, _) => _dispatcher.BeginInvoke(new Action(() => NoteReviewWrite(path, null)));
        }
        _sortMode = CoerceSortMode(Settings.DefaultSortMode);
        _shootDepth = Settings.DefaultShootDepth;
        _candidateOnLeft = Settings.CompareCandidateSide == CompareCandidateSide.Left;
        // The filter calls back into ApplyFilter when it changes, and reads EXIF values and the
        // panel availability through the delegates set here.
        Filter = new FilterViewModel(reviews, ApplyFilter) { ExifLookup = GetExifValues, ExifUiEnabled = CanShowExifPanel };
        Search = new SearchViewModel(this);
        InitCommands();
        // The style combo and the apply-style menus list the saved presets from the start.
        EnsurePresetsLoaded();
    }

    private static string ResolveMyPictures()
    {
        // A profile without a pictures folder gives no path, and the empty state hides the button.
        var path = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        return string.IsNullOrEmpty(path) || !Directory.Exists(path) ? null : path;
    }

    /// <summary>
    /// Keeps the set of paths whose review could not be written; the count is shown in the status
    /// until a later write of the same path succeeds.
    /// </summary>
    private void NoteReviewWrite(string path, Exception? error)
    {
        // Add and Remove report whether the set changed. A second failure of the same path, or a
        // success for a path that never failed, returns early without logging or rebuilding the
        // status.
        bool changed = error is null ? _xmpWriteFailures.Remove(path) : _xmpWriteFailures.Add(path);
        if (!changed) return;
        if (error is not null) AppLog.Warn("XMP write failed: " + path, error);
        // With three failing paths the localized format receives 3. When the last one clears, the
        // text becomes "", which BuildStatusLeft tests by its length.
        _statusWriteError = _xmpWriteFailures.Count == 0 ? "" : string.Format(L.S.Status_XmpWriteErrors_Fmt, _xmpWriteFailures.Count);
        // The status is rebuilt only while an image is current. Otherwise the new error text waits
        // for the next BuildStatusLeft call.
        if (_nav.Current is { } cur) StatusLeft = BuildStatusLeft(cur);
    }

    // ---------------- Events ----------------

    public event Action? FocusRequested;
    public event Action? FocusTreeRequested;
    public event Action? GridScrollToSelectionRequested;
    public event Action? FullscreenRequested;
    public event Action? ToggleSecondaryDisplayRequested;
    public event Action? SettingsRequested;
    public event Action? AboutRequested;
    public event Action? PersistSessionRequested;
    public event Action? CompareLayoutChanged;
    public event Action? ImportRequested;
    public event Action<BitmapSource>? FullResReady;
    /// <summary>A sharper bitmap of the image already shown; the view swaps it in without a refit.</summary>
    public event Action<BitmapSource>? ProgressiveUpgrade;
    public event Action<BitmapSource>? ReferenceFullResReady;
    public event Action<IReadOnlyList<string>>? ExportRequested;
    public event Action<IReadOnlyList<string>>? CopyToFolderRequested;
    /// <summary>Receives the verb and the item count; false cancels the batch.</summary>
    public event Func<string, int, bool>? ConfirmBatchRequested;

    // ---------------- Current image and status ----------------

    public BitmapSource CurrentImage
    {
        get => _currentImage;
        set
        {
            // Assigning the same bitmap again does nothing: no notification and no histogram work.
            if (ReferenceEquals(_currentImage, value)) return;
            _currentImage = value;
            OnChanged();
            // A preview swap in edit mode keeps the histogram it has; every other image gets a
            // fresh one.
            if (_skipHistogramOnNextImageChange)
                _skipHistogramOnNextImageChange = false;
            else
                UpdateHistogram();
        }
    }

    public string CurrentImagePath => _nav.Current?.Path;

    public ReviewMetadata CurrentReview
    {
        get => _currentReview;
        set
        {
            // A null review becomes an empty ReviewMetadata, so the badge getters below can read
            // its members without null checks.
            _currentReview = value ?? new ReviewMetadata();
            // Each name in CandidateBadgeProps is raised so that every bound badge re-reads the
            // new review.
            foreach (var name in CandidateBadgeProps) OnChanged(name);
        }
    }

    public ReviewMetadata CompareReferenceReview
    {
        get => _referenceReview;
        private set
        {
            _referenceReview = value ?? new ReviewMetadata();
            OnChanged();
            foreach (var name in ReferenceBadgeProps) OnChanged(name);
        }
    }

    public ExifData CurrentExif
    {
        get => _currentExif;
        private set => Set(ref _currentExif, value);
    }

    public HistogramData CurrentHistogram
    {
        get => _currentHistogram;
        private set => Set(ref _currentHistogram, value);
    }

    public string StatusLeft
    {
        get => _statusLeft;
        // Null is stored as "", so bindings never see null.
        private set => Set(ref _statusLeft, value ?? "");
    }

    /// <summary>Lets the window report a start-up failure in the status line.</summary>
    public string StatusLeftPublic
    {
        set => StatusLeft = value;
    }

    public string StatusRight
    {
        get => _statusRight;
        private set => Set(ref _statusRight, value ?? "");
    }

    /// <summary>
    /// Position, name relative to the root, then the selection count and any review write error.
    /// For example "3/120  Trip\a.jpg  ·  4 selected".
    /// </summary>
    private string BuildStatusLeft(ImageEntry entry)
    {
        // CurrentIndex is zero-based, so the first of 120 images reads "1/120".
        var text = $"{_nav.CurrentIndex + 1}/{_nav.Count}  {RelativeName(entry)}";
        if (Selection.HasAny) text += "  ·  " + string.Format(L.S.Status_SelectedSuffix_Fmt, Selection.Count);
        // NoteReviewWrite sets this to "" once no failures remain, which drops the suffix.
        if (_statusWriteError.Length > 0) text += "  ·  " + _statusWriteError;
        return text;
    }

    /// <summary>"12 / 40" while a filter is on, empty otherwise.</summary>
    public string FilterStatus => Filter.IsActive ? $"{_filtered.Count} / {_entries.Count}" : "";

    /// <summary>
    /// This shows when the filter hides every image of a non-empty folder. An empty folder shows
    /// the start hint instead, because that hint requires no entries.
    /// </summary>
    public Visibility FilterEmptyVisibility => Filter.IsActive && _entries.Count > 0 && _filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The start hint shows while nothing is loaded or loading.</summary>
    public Visibility EmptyHintVisibility => CurrentImage is null && _entries.Count == 0 && !_isLoading ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A missing codec takes precedence: when both flags are set, only CodecMissingVisibility is
    /// visible.
    /// </summary>
    public Visibility DecodeFailedVisibility => _isDecodeFailed && !_isCodecMissing ? Visibility.Visible : Visibility.Collapsed;

    public Visibility CodecMissingVisibility => _isCodecMissing ? Visibility.Visible : Visibility.Collapsed;

    public Visibility LoadingVisibility => _loadingOverlayVisible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The loading overlay appears only when a load takes longer than LoadingOverlayDelayMs, so
    /// quick folder switches do not flash it.
    /// </summary>
    private bool IsLoading
    {
        get => _isLoading;
        set
        {
            // An unchanged value returns early, so a repeated true does not reschedule the overlay
            // delay.
            if (_isLoading == value) return;
            _isLoading = value;
            if (value)
            {
                // The delayed callback checks the token and _isLoading again, because the load may
                // finish or be cancelled before the delay runs out. In that case the overlay never
                // appears.
                _loadingOverlayDelay.Schedule(ct => _dispatcher.InvokeAsync(() =>
                {
                    if (ct.IsCancellationRequested || !_isLoading) return;
                    _loadingOverlayVisible = true;
                    OnChanged(nameof(LoadingVisibility));
                }).Task);
            }
            else
            {
                // Ending a load cancels any pending overlay and hides it at once.
                _loadingOverlayDelay.Cancel();
                _loadingOverlayVisible = false;
                OnChanged(nameof(LoadingVisibility));
            }
            // The start hint depends on _isLoading, so it is re-evaluated on both transitions.
            OnChanged(nameof(EmptyHintVisibility));
        }
    }

    // ---------------- Histogram ----------------

    /// <summary>
    /// Computes the histogram of the shown image, with the edit LUT applied in edit mode, off the UI
    /// thread. Only the newest request is kept while one is being computed.
    /// </summary>
    private void UpdateHistogram()
    {
        // A hidden histogram or a missing image clears the data without starting the pump.
        if (!_isHistogramVisible || CurrentImage is not { } image)
        {
            CurrentHistogram = null;
            return;
        }
        lock (_histogramPumpGate)
        {
            // The single pending slot is overwritten. If three images arrive while one histogram
            // is being computed, only the third is computed next.
            _histogramPending = (image, _isEditMode ? _editComposedLut : null);
            // A running pump picks the new request up on its next loop, so no second task is
            // started.
            if (_histogramPumpRunning) return;
            // The flag is set under the same lock that the pump uses to stop, so at most one pump
            // task runs at a time.
            _histogramPumpRunning = true;
        }
        Task.Run(() =>
        {
            while (true)
            {
                (BitmapSource, Lut3D) job;
                lock (_histogramPumpGate)
                {
                    // The pump stops only while it holds the lock and finds nothing pending. A
                    // request made before this check is still served; one made after it finds the
                    // flag false and starts a new pump.
                    if (_histogramPending is not { } pending)
                    {
                        _histogramPumpRunning = false;
                        return;
                    }
                    job = pending;
                    _histogramPending = null;
                }
                try
                {
                    var data = ComputeHistogram(job.Item1, job.Item2);
                    // The result is applied on the dispatcher, and only if that bitmap is still
                    // the current image. Results for images that have since been replaced are
                    // dropped.
                    _dispatcher.InvokeAsync(() =>
                    {
                        if (ReferenceEquals(CurrentImage, job.Item1)) CurrentHistogram = data;
                    });
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Histogram failed: " + ex.Message);
                }
            }
        });
    }

    private static HistogramData ComputeHistogram(BitmapSource source, Lut3D? lut)
    {
        // A long edge of 512 px is plenty for 256 bins: 6000×4000 is sampled at 512×341.
        var longSide = Math.Max(source.PixelWidth, source.PixelHeight);
        if (longSide > 512)
        {
            var scale = 512.0 / longSide;
            var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            // Freezing makes the scaled bitmap immutable before its pixels are copied out on this
            // background thread.
            scaled.Freeze();
            source = scaled;
        }
        var pixels = ToBgraBuffer(source, out var width, out var height);
        // The LUT is applied to the copied buffer in place, so the shown bitmap is left untouched.
        if (lut is not null) EditRenderer.ApplyLutInPlace(pixels, width, height, lut, 1f, 1f);
        // The stride is four bytes per BGRA pixel: a 512-pixel-wide buffer has 2048-byte rows.
        return HistogramData.FromBgra(pixels, width, height, width * 4);
    }

    // ---------------- Review badges ----------------

    private static string StarsOf(ReviewMetadata r) => (r.Rating ?? 0) <= 0 ? "" : new string('★', r.Rating!.Value);
    /// <summary>
    /// A null rating counts as 0, so Star0Active is true for an unrated image.
    /// </summary>
    private static bool RatingIs(ReviewMetadata r, int stars) => (r.Rating ?? 0) == stars;

    public string ReviewStars => StarsOf(_currentReview);
    public string ReviewColorLabel => _currentReview.ColorLabel;
    public bool ReviewIsPicked => _currentReview.IsPicked == true;
    public bool ReviewIsRejected => _currentReview.IsRejected == true;
    public bool Star0Active => RatingIs(_currentReview, 0);
    public bool Star1Active => RatingIs(_currentReview, 1);
    public bool Star2Active => RatingIs(_currentReview, 2);
    public bool Star3Active => RatingIs(_currentReview, 3);
    public bool Star4Active => RatingIs(_currentReview, 4);
    public bool Star5Active => RatingIs(_currentReview, 5);
    /// <summary>
    /// The label is compared with ordinal, case-sensitive string equality, so "red" does not light
    /// the red badge.
    /// </summary>
    public bool RedActive => _currentReview.ColorLabel == "Red";
    public bool YellowActive => _currentReview.ColorLabel == "Yellow";
    public bool GreenActive => _currentReview.ColorLabel == "Green";
    public bool BlueActive => _currentReview.ColorLabel == "Blue";
    public bool PurpleActive => _currentReview.ColorLabel == "Purple";
    public bool IsPickedActive => _currentReview.IsPicked == true;
    public bool IsRejectedActive => _currentReview.IsRejected == true;

    /// <summary>
    /// These mirror the candidate badges above but read the compare reference's review.
    /// </summary>
    public string RefReviewStars => StarsOf(_referenceReview);
    public string RefReviewColorLabel => _referenceReview.ColorLabel;
    public bool RefReviewIsPicked => _referenceReview.IsPicked == true;
    public bool RefReviewIsRejected => _referenceReview.IsRejected == true;
    public bool RefStar0Active => RatingIs(_referenceReview, 0);
    public bool RefStar1Active => RatingIs(_referenceReview, 1);
    public bool RefStar2Active => RatingIs(_referenceReview, 2);
    public bool RefStar3Active => RatingIs(_referenceReview, 3);
    public bool RefStar4Active => RatingIs(_referenceReview, 4);
    public bool RefStar5Active => RatingIs(_referenceReview, 5);
    public bool RefRedActive => _referenceReview.ColorLabel == "Red";
    public bool RefYellowActive => _referenceReview.ColorLabel == "Yellow";
    public bool RefGreenActive => _referenceReview.ColorLabel == "Green";
    public bool RefBlueActive => _referenceReview.ColorLabel == "Blue";
    public bool RefPurpleActive => _referenceReview.ColorLabel == "Purple";
    public bool RefPickedActive => _referenceReview.IsPicked == true;
    public bool RefRejectedActive => _referenceReview.IsRejected == true;

    /// <summary>
    /// The colour's name in the UI language, taken from the filter's "Filter: Red" text, for
    /// example "Rot" in German.
    /// </summary>
    private static string LocalizeColor(string color)
    {
        // An unknown label falls through unchanged and is then trimmed the same way.
        var text = color switch
        {
            "Red" => L.S.Filter_ColorRed,
            "Yellow" => L.S.Filter_ColorYellow,
            "Green" => L.S.Filter_ColorGreen,
            "Blue" => L.S.Filter_ColorBlue,
            "Purple" => L.S.Filter_ColorPurple,
            _ => color,
        };
        // The text after the last ": " is kept, so "Filter: Red" gives "Red". A text without ": "
        // is returned whole.
        var colon = text.LastIndexOf(": ", StringComparison.Ordinal);
        return colon >= 0 ? text[(colon + 2)..] : text;
    }

    // ---------------- Modes and panels ----------------

    public bool IsGridMode
    {
        get => _isGridMode;
        set
        {
            if (_isGridMode == value) return;
            _isGridMode = value;
            // The grid has no compare layout.
            if (value && IsCompareMode) ExitCompare();
            PerfLog.Live.RecordGridEnter(value);
            OnChanged();
            OnChanged(nameof(IsLoupeMode));
            OnChanged(nameof(GridVisibility));
            OnChanged(nameof(LoupeVisibility));
            OnChanged(nameof(RatingBarVisibility));
            OnChanged(nameof(HistogramVisibility));
            OnChanged(nameof(ExifPanelVisibility));
            OnChanged(nameof(CanEnterEditMode));
            OnChanged(nameof(CanEscalateFullRes));
            OnChanged(nameof(CanRemoveLivingEdit));
            // This applies the folder-panel visibility remembered for the mode just entered.
            SyncTreeVisibility();
            if (value)
            {
                // A grid marked dirty is rebuilt by merging. Otherwise only its focus is moved to
                // the current image.
                if (_gridDirty) _ = LoadThumbnailsAsync(RebuildStrategy.Merge);
                else SyncGridSelection();
                GridScrollToSelectionRequested?.Invoke();
            }
            else
            {
                // Back in the loupe, the current image is applied again so the viewer shows it.
                ApplyCurrent();
            }
            PersistSessionRequested?.Invoke();
            // Many commands' CanExecute depend on the mode, so WPF is asked to query them again.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsLoupeMode => !_isGridMode;

    public Visibility GridVisibility => _isGridMode ? Visibility.Visible : Visibility.Collapsed;

    public Visibility LoupeVisibility => _isGridMode ? Visibility.Collapsed : Visibility.Visible;

    public bool IsFolderPanelVisible
    {
        get => _isFolderPanelVisible;
        set
        {
            if (_isFolderPanelVisible == value) return;
            _isFolderPanelVisible = value;
            // The choice is remembered for the mode it was made in.
            if (_isGridMode) _treePanelVisibleInGrid = value;
            else _treePanelVisibleInLoupe = value;
            OnChanged();
            OnChanged(nameof(FolderPanelVisibility));
            PersistSessionRequested?.Invoke();
        }
    }

    public Visibility FolderPanelVisibility => _isFolderPanelVisible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// These setters store the per-mode choice without notifying or changing the panel now. It
    /// takes effect at the next SyncTreeVisibility.
    /// </summary>
    public bool TreePanelVisibleInGrid
    {
        get => _treePanelVisibleInGrid;
        set => _treePanelVisibleInGrid = value;
    }

    public bool TreePanelVisibleInLoupe
    {
        get => _treePanelVisibleInLoupe;
        set => _treePanelVisibleInLoupe = value;
    }

    /// <summary>Shows the folder panel as remembered for the current mode; edit mode hides it.</summary>
    private void SyncTreeVisibility()
    {
        // The field is written directly rather than through IsFolderPanelVisible, so hiding the
        // panel for edit mode does not overwrite the per-mode choices. In the loupe with the loupe
        // choice true, leaving edit mode shows the panel again.
        var show = !_isEditMode && (_isGridMode ? _treePanelVisibleInGrid : _treePanelVisibleInLoupe);
        if (_isFolderPanelVisible == show) return;
        _isFolderPanelVisible = show;
        OnChanged(nameof(IsFolderPanelVisible));
        OnChanged(nameof(FolderPanelVisibility));
        PersistSessionRequested?.Invoke();
    }

    public bool IsHelpVisible
    {
        get => _isHelpVisible;
        set => Set(ref _isHelpVisible, value);
    }

    public bool IsExifPanelVisible
    {
        get => _isExifPanelVisible;
        set
        {
            // Set returns false when the value is unchanged, and then nothing else happens.
            if (!Set(ref _isExifPanelVisible, value)) return;
            OnChanged(nameof(ExifPanelVisibility));
            // The EXIF load runs unawaited on each toggle.
            _ = LoadExifAsync();
        }
    }

    /// <summary>
    /// Even with the flag on, the panel shows only in the loupe.
    /// </summary>
    public Visibility ExifPanelVisibility => _isExifPanelVisible && !_isGridMode ? Visibility.Visible : Visibility.Collapsed;

    public bool IsHistogramVisible
    {
        get => _isHistogramVisible;
        set
        {
            if (!Set(ref _isHistogramVisible, value)) return;
            OnChanged(nameof(HistogramVisibility));
            // Turning the histogram off clears CurrentHistogram; turning it on computes it for the
            // shown image.
            UpdateHistogram();
        }
    }

    public Visibility HistogramVisibility => _isHistogramVisible && !_isGridMode ? Visibility.Visible : Visibility.Collapsed;

    public bool IsRatingBarVisible
    {
        get => _isRatingBarVisible;
        set
        {
            if (Set(ref _isRatingBarVisible, value)) OnChanged(nameof(RatingBarVisibility));
        }
    }

    /// <summary>The rating bar belongs to the loupe and steps aside in edit mode.</summary>
    public Visibility RatingBarVisibility => _isRatingBarVisible && !_isGridMode && !_isEditMode ? Visibility.Visible : Visibility.Collapsed;

    public bool IsSortPopupOpen
    {
        get => _isSortPopupOpen;
        set => Set(ref _isSortPopupOpen, value);
    }

    /// <summary>Fast culling: a rating in the loupe moves on to the next image.</summary>
    public bool AutoAdvanceEnabled
    {
        get => _autoAdvanceEnabled;
        set => Set(ref _autoAdvanceEnabled, value);
    }

    public bool StickyZoom
    {
        get => _stickyZoom;
        set => Set(ref _stickyZoom, value);
    }

    public bool CompareZoomSync
    {
        // The value lives in Settings and is saved on every change, so it outlasts the session
        // without PersistSettings.
        get => Settings.CompareZoomSync;
        set
        {
            if (Settings.CompareZoomSync == value) return;
            Settings.CompareZoomSync = value;
            Settings.Save();
            OnChanged();
        }
    }

    public bool IsSecondaryDisplayActive
    {
        get => _isSecondaryDisplayActive;
        set
        {
            if (!Set(ref _isSecondaryDisplayActive, value)) return;
            OnChanged(nameof(CanEscalateFullRes));
            // Switching the second screen off needs no decode, so the method stops here.
            if (!value) return;
            // The second screen shows the loupe of the grid's focus, so the current image is
            // decoded once the window has settled.
            _secondaryDisplayDebounce.Schedule(ct => _dispatcher.InvokeAsync(() =>
            {
                // The flag is checked again because the second screen may have been switched off
                // during the delay.
                if (!ct.IsCancellationRequested && _isSecondaryDisplayActive) ApplyCurrent();
            }).Task);
        }
    }

    public bool CanEscalateFullRes => AllowsFullResEscalation(_isEditMode, IsCompareMode, _isGridMode, _isSecondaryDisplayActive);

    public bool HasCommittedCrop => _cropN.HasValue;

    public bool CanCommitEditCrop => _isEditMode && _isEditCropActive && EditCropRect is not null;

    public int GridColumns
    {
        get => _gridColumns;
        // Negative counts are clamped to 0, which means automatic columns.
        set => Set(ref _gridColumns, Math.Max(0, value));
    }

    /// <summary>Writes the grid's column count (0 = auto) to the settings.</summary>
    public void PersistSettings()
    {
        Settings.GridColumns = _gridColumns;
        Settings.Save();
    }

    public void SaveExifPanelPosition(double rightOffset, double topOffset)
    {
        Settings.ExifPanelRightOffset = rightOffset;
        Settings.ExifPanelTopOffset = topOffset;
        Settings.Save();
    }

    public void SetCloudMode(CloudThumbnailMode mode)
    {
        if (Settings.CloudMode == mode) return;
        Settings.CloudMode = mode;
        // This keeps the loupe preloader and the grid under the same cloud rule, as Init does.
        _preloader.IncludeCloudOnly = _thumbnails.AllowCloud = mode == CloudThumbnailMode.On;
        // The thumbnail pipeline is restarted so that existing tiles are loaded again under the
        // new rule.
        RestartThumbPipelineAfterCacheInvalidation();
    }

    public void SetCompareCandidateSide(CompareCandidateSide side)
    {
        // Unlike SetCloudMode, this has no early return and saves the settings even when the side
        // is unchanged.
        Settings.CompareCandidateSide = side;
        Settings.Save();
        _candidateOnLeft = side == CompareCandidateSide.Left;
        OnChanged(nameof(CompareCandidateOnLeft));
        if (IsCompareMode) CompareLayoutChanged?.Invoke();
    }

    /// <summary>The raw filter the session stores: the user's own, not the one a shell open forced.</summary>
    public RawFilterMode RawModeForSessionSnapshot => _shellOpenRawModeOriginal ?? Filter.RawMode;

    public void FlushPendingRootPrefs() => RootPrefs.Flush();

    public void FlushExifCache() => FlushSession();

    private void OnSelectionChanged()
    {
        // The status line carries the selection count, so it is rebuilt here, and the
        // selection-dependent commands are queried again.
        if (_nav.Current is { } cur) StatusLeft = BuildStatusLeft(cur);
        OnChanged(nameof(CanApplyToSelection));
        OnChanged(nameof(CanApplyLookToSelection));
        OnChanged(nameof(CanRemoveLivingEdit));
        CommandManager.InvalidateRequerySuggested();
    }

    // ---------------- Host interfaces ----------------

    public IReadOnlyList<ThumbItem> GridItems => _thumbnails.Items;

    public ThumbItem Focus => _gridSelection;

    /// <summary>The selection model keeps its own anchor (a Shift range extends from where it began).</summary>
    public void SetFocus(ThumbItem item, int index) => GridSelection = item;

    /// <summary>
    /// The grid's focused tile, bound to its SelectedItem; setting it makes that image current.
    /// </summary>
    public ThumbItem GridSelection
    {
        get => _gridSelection;
        set
        {
            if (ReferenceEquals(_gridSelection, value)) return;
            _gridSelection = value;
            OnChanged();
            // Clearing the focus leaves the current image where it is.
            if (value is null) return;
            // Cloud thumbnails "Preview": a cloud-only tile that gets the focus loads its thumbnail.
            if (value.IsCloudOnly && Settings.CloudMode == CloudThumbnailMode.Preview)
                _cloudClickDebounce.Schedule(ct => _thumbnails.LoadBitmapAsync(value.Entry.Path, ct));
            var index = IndexInFiltered(value.Entry.Path);
            // A path missing from the filtered list, or the image already current, causes no
            // navigation.
            if (index < 0 || index == _nav.CurrentIndex) return;
            _nav.MoveTo(index);
            // The navigation session begins before ApplyCurrent shows the new image.
            BeginNavSession();
            ApplyCurrent();
        }
    }

    /// <summary>
    /// With no root open, the key is "".
    /// </summary>
    public string Key => _rootPath ?? "";

    /// <summary>The remembered image of the root becomes current when it is still listed.</summary>
    public void ApplyPrefs(Services.RootPrefs? prefs)
    {
        // Null preferences or a missing last path leave the current image unchanged.
        if (prefs?.LastImagePath is not { } path) return;
        GoToPath(path);
        // The grid was built around the previous image; its focus follows.
        if (!_isGridMode) return;
        SyncGridSelection();
        GridScrollToSelectionRequested?.Invoke();
    }

    /// <summary>
    /// When nothing is current, the captured LastImagePath is null.
    /// </summary>
    public Services.RootPrefs? CaptureCurrent() => new Services.RootPrefs { LastImagePath = _nav.Current?.Path };

    // ---------------- Commands ----------------

    public ICommand NextCommand { get; private set; }
    public ICommand PreviousCommand { get; private set; }
    public ICommand FirstCommand { get; private set; }
    public ICommand LastCommand { get; private set; }
    public ICommand ShowGridCommand { get; private set; }
    public ICommand ShowLoupeCommand { get; private set; }
    public ICommand ActivateThumbCommand { get; private set; }
    public ICommand SetRatingCommand { get; private set; }
    public ICommand SetColorLabelCommand { get; private set; }
    public ICommand TogglePickCommand { get; private set; }
    public ICommand ToggleRejectCommand { get; private set; }
    public ICommand ClearFlagsCommand { get; private set; }
    public ICommand UndoCommand { get; private set; }
    public ICommand SelectAllCommand { get; private set; }
    public ICommand ClearSelectionCommand { get; private set; }
    public ICommand DeleteCurrentCommand { get; private set; }
    public ICommand CopyImageCommand { get; private set; }
    public ICommand CopyPathCommand { get; private set; }
    public ICommand ExportCommand { get; private set; }
    public ICommand CancelExportCommand { get; private set; }
    public ICommand ImportCommand { get; private set; }
    public ICommand CancelImportCommand { get; private set; }
    public ICommand CopyToFolderCommand { get; private set; }
    public ICommand RefreshCommand { get; private set; }
    public ICommand OpenRootCommand { get; private set; }
    public ICommand OpenMyPicturesCommand { get; private set; }
    public ICommand OpenRecentCommand { get; private set; }
    public ICommand BreadcrumbCommand { get; private set; }
    public ICommand FocusFolderTreeCommand { get; private set; }
    public ICommand ToggleFolderTreeCommand { get; private set; }
    public ICommand ToggleHelpCommand { get; private set; }
    public ICommand ToggleFullscreenCommand { get; private set; }
    public ICommand ToggleSecondaryDisplayCommand { get; private set; }
    public ICommand ToggleExifPanelCommand { get; private set; }
    public ICommand ToggleHistogramCommand { get; private set; }
    public ICommand ToggleRatingBarCommand { get; private set; }
    public ICommand ToggleAutoAdvanceCommand { get; private set; }
    public ICommand ToggleSortPopupCommand { get; private set; }
    public ICommand OpenSettingsCommand { get; private set; }
    public ICommand OpenAboutCommand { get; private set; }
    public ICommand SearchCommand { get; private set; }
    public ICommand ToggleCompareCommand { get; private set; }
    public ICommand SwitchActiveSideCommand { get; private set; }
    public ICommand ToggleZoomSyncCommand { get; private set; }
    public ICommand ToggleStickyZoomCommand { get; private set; }

    /// <summary>
    /// Each command pairs an action with the predicate WPF uses for CanExecute. Most rating and
    /// flag commands accept either a selection or a current image.
    /// </summary>
    private void InitCommands()
    {
        NextCommand = new RelayCommand(NavigateNext, CanNavigateInLoupe);
        PreviousCommand = new RelayCommand(NavigatePrevious, CanStepInLoupe);
        FirstCommand = new RelayCommand(GoToFirstImage, IsLoupeActive);
        LastCommand = new RelayCommand(GoToLastImage, IsLoupeView);
        ShowGridCommand = new RelayCommand(ShowGrid);
        ShowLoupeCommand = new RelayCommand(ShowLoupeFromGrid, HasCurrentImage);
        ActivateThumbCommand = new RelayCommand<ThumbItem>(ActivateThumb);
        SetRatingCommand = new RelayCommand<int>(SetRating, _ => HasSelectionOrCurrent());
        // A null colour parameter is passed on as "".
        SetColorLabelCommand = new RelayCommand<string>(c => SetColorLabel(c ?? ""), _ => HasSelectionOrCurrent());
        TogglePickCommand = new RelayCommand(TogglePick, HasSelectionOrCurrent);
        ToggleRejectCommand = new RelayCommand(ToggleReject, HasSelectionOrCurrent);
        ClearFlagsCommand = new RelayCommand(ClearFlags, HasSelectionOrCurrent);
        UndoCommand = new RelayCommand(UndoLast, CanUndo);
        // These are bound to the Selection instance that exists when Init runs.
        SelectAllCommand = new RelayCommand(Selection.SelectAll, HasGridItems);
        ClearSelectionCommand = new RelayCommand(Selection.Clear, HasSelection);
        // Deleting is refused while an edit is open, even when a selection exists.
        DeleteCurrentCommand = new RelayCommand(DeleteCurrent, () => HasSelectionOrCurrent() && IsNotInEditMode());
        CopyImageCommand = new RelayCommand(() => _ = CopyImageAsync(), HasCurrentImage);
        CopyPathCommand = new RelayCommand(() => _ = CopyPathAsync(), HasCurrentEntry);
        // The targets are collected when the command executes, not when it is created.
        ExportCommand = new RelayCommand(() => ExportRequested?.Invoke(ExportTargets()), CanExport);
        CancelExportCommand = new RelayCommand(CancelExport, () => IsExporting);
        ImportCommand = new RelayCommand(() => ImportRequested?.Invoke(), CanImport);
        CancelImportCommand = new RelayCommand(CancelImport, () => IsImporting);
        CopyToFolderCommand = new RelayCommand(() => CopyToFolderRequested?.Invoke(SelectionOrCurrentPaths()), CanCopy);
        RefreshCommand = new RelayCommand(() => _ = RefreshAsync(), () => !string.IsNullOrEmpty(RootPath));
        OpenRootCommand = new RelayCommand(() => _ = OpenRootDialogAsync(), CanBrowseFolders);
        // MyPicturesPath is the path ResolveMyPictures found. HasMyPicturesPath disables the
        // command when there is none.
        OpenMyPicturesCommand = new RelayCommand(() => _ = OpenLibraryAsync(MyPicturesPath, "MyPictures"), HasMyPicturesPath);
        OpenRecentCommand = new RelayCommand<string>(OpenRecent, _ => CanBrowseFolders());
        BreadcrumbCommand = new RelayCommand<BreadcrumbSegment>(OnBreadcrumbSelected, _ => CanBrowseFolders());
        FocusFolderTreeCommand = new RelayCommand(FocusFolderTree, CanBrowseFolders);
        ToggleFolderTreeCommand = new RelayCommand(ToggleFolderTree, CanBrowseFolders);
        ToggleHelpCommand = new RelayCommand(ToggleHelp);
        ToggleFullscreenCommand = new RelayCommand(RequestFullscreen);
        ToggleSecondaryDisplayCommand = new RelayCommand(ToggleSecondaryDisplay);
        ToggleExifPanelCommand = new RelayCommand(ToggleExifPanel);
        ToggleHistogramCommand = new RelayCommand(ToggleHistogram);
        ToggleRatingBarCommand = new RelayCommand(ToggleRatingBar, IsNotInEditMode);
        ToggleAutoAdvanceCommand = new RelayCommand(ToggleAutoAdvance);
        ToggleSortPopupCommand = new RelayCommand(ToggleSortPopup);
        OpenSettingsCommand = new RelayCommand(RequestSettings);
        OpenAboutCommand = new RelayCommand(RequestAbout);
        SearchCommand = new RelayCommand(OpenSearch, CanSearchAndOpen);
        // Compare needs more than one image and no open edit.
        ToggleCompareCommand = new RelayCommand(ToggleCompare, () => HasMultipleImages() && IsNotInEditMode());
        SwitchActiveSideCommand = new RelayCommand(SwitchActiveSide, IsInCompareMode);
        ToggleZoomSyncCommand = new RelayCommand(ToggleCompareZoomSync, CanToggleCompareZoomSync);
        ToggleStickyZoomCommand = new RelayCommand(ToggleStickyZoom, CanToggleStickyZoom);
    }

    /// <summary>In edit mode the grid is reached through saving the edit, as E does.</summary>
    private void ShowGrid()
    {
        // Edit mode saves first and lets SaveThenGoToGridAsync reach the grid, instead of
        // switching here.
        if (_isEditMode)
        {
            _ = SaveThenGoToGridAsync();
            return;
        }
        // A running slideshow is ended before the grid appears.
        if (Slideshow.IsActive) Slideshow.Exit();
        IsGridMode = true;
        FocusRequested?.Invoke();
    }

    private void ActivateThumb(ThumbItem? item)
    {
        // A null item, for example an activation without a tile, is ignored.
        if (item is null) return;
        // Setting GridSelection first makes the tile's image current, so the loupe opens on it.
        GridSelection = item;
        ShowLoupeFromGrid();
    }

    /// <summary>Wheel over the viewer: one image per notch in either direction.</summary>
    public void NavigateDelta(int delta)
    {
        // Only the sign is used: a delta of 120 or 480 moves one image forward, -240 moves one
        // back, and 0 passes 0 to Navigate.
        Navigate(Math.Sign(delta));
        // In the grid, the focused tile follows the navigation.
        if (_isGridMode) SyncGridSelection();
    }

    /// <summary>The selected paths in list order, or the current image alone.</summary>
    private List<string> SelectionOrCurrentPaths()
    {
        // The list is walked in filtered order, so the result follows the list, not the order of
        // selection, and selected paths the filter hides are left out.
        if (Selection.HasAny) return _filtered.Where(e => Selection.Contains(e.Path)).Select(e => e.Path).ToList();
        // With no selection and no current image, the result is an empty list.
        return _nav.Current is { } cur ? new List<string> { cur.Path } : new List<string>();
    }

    /// <summary>Export takes the selection, or else every image the filter shows.</summary>
    private List<string> ExportTargets()
        => Selection.HasAny ? SelectionOrCurrentPaths() : _filtered.Select(e => e.Path).ToList();
}
