using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel
{
    // ---------------- Root and library ----------------

    private string _libraryRoot;

    /// <summary>The folder whose images are listed.</summary>
    public string RootPath
    {
        get => _rootPath;
        private set
        {
            if (!Set(ref _rootPath, value)) return;
            RebuildBreadcrumbs();
            SyncPsdWatcher(value);
        }
    }

    /// <summary>The top of the folder tree; RootPath lies at or under it.</summary>
    public string LibraryRoot
    {
        get => _libraryRoot;
        private set => Set(ref _libraryRoot, value);
    }

    /// <summary>Roots opened before, newest first.</summary>
    public IReadOnlyList<string> RecentRoots => Settings.RecentRoots;

    public IReadOnlyList<EmptyStateRecent> EmptyStateRecents => _recentRootsForEmpty;

    private void NotifyEmptyStateRecentsChanged()
    {
        // The start screen lists the five newest roots by folder name.
        _recentRootsForEmpty = Settings.RecentRoots.Take(5)
            .Select(p => new EmptyStateRecent(Path.GetFileName(p.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : p, p))
            .ToList();
        OnChanged(nameof(EmptyStateRecents));
        OnChanged(nameof(RecentRoots));
    }

    public void ClearRecentRoots()
    {
        Settings.RecentRoots.Clear();
        Settings.Save();
        NotifyEmptyStateRecentsChanged();
    }

    /// <summary>
    /// Makes <paramref name="root"/> the top of the folder tree and selects its node; the window's
    /// tree handler then loads it unless it suppresses tree navigation.
    /// </summary>
    public async Task SetLibraryRootAsync(string root)
    {
        if (string.IsNullOrEmpty(root)) return;
        var seq = ++_libraryRootSeq;
        var node = new FolderNode { Path = root, Name = Path.GetFileName(root.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : root };
        var probe = await Task.Run(() => FolderNode.ProbeChildren(root));
        // A newer call replaced this root while its children were listed.
        if (seq != _libraryRootSeq) return;
        node.LoadChildrenFromProbe(probe);
        node.IsExpanded = true;
        FolderRoots.Clear();
        FolderRoots.Add(node);
        LibraryRoot = root;
        Settings.TouchRecentRoot(root);
        Settings.Save();
        NotifyEmptyStateRecentsChanged();
        _selectedFolder = node;
        node.IsSelected = true;
    }

    /// <summary>Expands the tree down to <paramref name="folder"/> and selects its node.</summary>
    public void SelectFolderInTree(string folder)
    {
        var node = FolderRoots.FirstOrDefault(n => PathScope.IsSameOrUnder(folder, n.Path));
        while (node is not null && !PathScope.IsSameOrUnder(node.Path, folder))
        {
            node.EnsureChildrenLoaded();
            node.IsExpanded = true;
            node = node.Children.FirstOrDefault(c => c.Path.Length > 0 && PathScope.IsSameOrUnder(folder, c.Path));
        }
        if (node is null) return;
        if (_selectedFolder is not null && !ReferenceEquals(_selectedFolder, node)) _selectedFolder.IsSelected = false;
        _selectedFolder = node;
        node.IsSelected = true;
    }

    /// <summary>Crumbs from the drive down to RootPath; the last one is the folder itself.</summary>
    private void RebuildBreadcrumbs()
    {
        Breadcrumbs.Clear();
        if (string.IsNullOrEmpty(_rootPath)) return;
        var chain = new List<DirectoryInfo>();
        for (var dir = new DirectoryInfo(_rootPath); dir is not null; dir = dir.Parent) chain.Insert(0, dir);
        for (var i = 0; i < chain.Count; i++)
            Breadcrumbs.Add(new BreadcrumbSegment(chain[i].Parent is null ? chain[i].FullName : chain[i].Name, chain[i].FullName, i == chain.Count - 1));
    }

    /// <summary>
    /// Answers whether a remembered root can be opened. A network share gets the short timeout, so
    /// an unreachable server does not hold the start for long.
    /// </summary>
    public async Task<bool> CheckRecentRootAvailableAsync(string path)
    {
        var seq = ++_recentOpenSeq;
        StatusLeft = string.Format(L.S.Status_OpeningRoot_Fmt, path);
        var probe = Task.Run(() => Directory.Exists(path));
        var timeout = path.StartsWith(@"\\", StringComparison.Ordinal) ? RecentOpenVerdictTimeout : LocalRootVerdictTimeout;
        var available = await Task.WhenAny(probe, Task.Delay(timeout)) == probe && probe.Result;
        // A newer open superseded this one.
        if (seq != _recentOpenSeq) return false;
        StatusLeft = available ? "" : string.Format(L.S.Status_RootUnavailable_Fmt, path);
        return available;
    }

    public async Task OpenRootDialogAsync()
    {
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner is null) return;
        var path = await FolderPickerStart.PickAsync(owner, null, RootPath ?? LibraryRoot, L.S.Main_SelectRootDialog);
        if (path is not null) await OpenLibraryAsync(path, "OpenRootDialog");
    }

    private void OpenRecent(string? path)
    {
        if (!string.IsNullOrEmpty(path)) _ = OpenRecentAsync(path);
    }

    private async Task OpenRecentAsync(string path)
    {
        if (await CheckRecentRootAvailableAsync(path)) await OpenLibraryAsync(path, "OpenRecent");
    }

    /// <summary>Opens a folder as library root and lists it in the grid at its remembered image.</summary>
    private async Task OpenLibraryAsync(string path, string reason)
    {
        if (string.IsNullOrEmpty(path)) return;
        ResetEphemeralSession();
        await SetLibraryRootAsync(path);
        IsGridMode = true;
        await LoadRootAsync(path, Settings.GetPrefsForRoot(path).LastImagePath, reason);
    }

    /// <summary>
    /// Restores the raw filter a shell open had to lift, so a file opened from Explorer does not
    /// change the filter of the next root.
    /// </summary>
    public void ResetEphemeralSession()
    {
        if (!_ephemeralSession) return;
        _ephemeralSession = false;
        if (_shellOpenRawModeOriginal is { } raw)
        {
            _shellOpenRawModeOriginal = null;
            Filter.RawMode = raw;
        }
    }

    /// <summary>
    /// Opens one image file in the loupe: it shows at once, then its folder is listed around it.
    /// From the shell, filters that would hide the file are lifted for this session.
    /// </summary>
    public async Task OpenImageFileAsync(string imagePath, bool fromShell)
    {
        // A living edit's render is not listed: its source opens, showing the render.
        imagePath = ResolveRenderToSource(imagePath);
        var folder = Path.GetDirectoryName(imagePath);
        if (string.IsNullOrEmpty(folder)) return;
        var probe = ProbeEntry(imagePath, folder);
        if (fromShell)
        {
            _ephemeralSession = true;
            if (!Filter.Matches(probe))
            {
                _shellOpenRawModeOriginal ??= Filter.RawMode;
                Filter.ClearAllForShellOpen();
            }
        }
        IsGridMode = false;
        ShowEntries(new[] { probe }, imagePath, RebuildStrategy.Replace);
        await SetLibraryRootAsync(folder);
        await LoadRootAsync(folder, imagePath, "OpenImageFile");
    }

    /// <summary>
    /// Keeps the thumbnail warm-up running through navigation for <paramref name="duration"/>, so
    /// the grid is ready when a start on a single image switches to it.
    /// </summary>
    public void StartScannerWarmUp(TimeSpan duration) => _thumbnails.SuppressFor(duration);

    // ---------------- Loading a folder ----------------

    /// <summary>
    /// The folder tree's selection: the folder loads once the selection has rested, so arrowing
    /// through the tree lists only the folder it stops on. Coming back to the open folder drops
    /// a pending load.
    /// </summary>
    internal void OpenFolderFromTree(string path)
    {
        if (string.Equals(path, RootPath, StringComparison.OrdinalIgnoreCase))
        {
            _folderDebounce.Cancel();
            return;
        }
        ResetEphemeralSession();
        _folderDebounce.Schedule(ct => _dispatcher.InvokeAsync(
            () => ct.IsCancellationRequested ? Task.CompletedTask : LoadRootAsync(path, null, "FolderTree")).Task.Unwrap());
    }

    /// <summary>
    /// Lists <paramref name="path"/>: scanner, entries, filter, sort, navigator, grid items. A
    /// listing seen before shows at once and is then refreshed in the background; a fresh scan
    /// shows its first ProgressiveFirstPaintCount images before it finishes.
    /// </summary>
    public async Task LoadRootAsync(string path, string? selectPath = null, string reason = "")
    {
        if (string.IsNullOrEmpty(path)) return;
        AppLog.Info($"LoadRoot {path} reason={reason}");
        if (_isEditMode) await SaveAndExitEditAsync();
        if (IsCompareMode) ExitCompare();
        Slideshow.Exit();
        // The old root remembers its current image before the switch.
        if (!string.IsNullOrEmpty(_rootPath) && !string.Equals(_rootPath, path, StringComparison.OrdinalIgnoreCase))
            RootPrefs.PersistCurrent();
        var ct = CtsExt.Replace(ref _scanCts).Token;
        CtsExt.Clear(ref _refreshCts);
        RootPath = path;
        // The welcome tour starts on the first folder open (and the next one after a restart in Settings).
        Onboarding.TriggerIfNeeded();
        Selection.ResetTo(Array.Empty<string>());
        _deletedDuringScan.Clear();
        var key = FolderCacheKey(path, _recursive);
        if (_folderCache.TryGetValue(key, out var cached))
        {
            IsLoading = false;
            ShowEntries(cached, selectPath, RebuildStrategy.Replace);
            StatusLeft = string.Format(L.S.Status_ImagesCached_Fmt, _entries.Count);
            if (selectPath is null) RootPrefs.ApplyForRoot(path);
            WarmCloudPreview();
            await PrefetchReviewsAsync(ct);
            RescanCurrentFolderFilesOnly();
            return;
        }

        IsLoading = true;
        StatusLeft = string.Format(L.S.Status_Loading_Fmt, path);
        var clock = Stopwatch.StartNew();
        long firstPaintMs = -1;
        List<ImageEntry> entries;
        try
        {
            entries = await ScanEntriesAsync(path, _recursive, ct, first =>
            {
                // In the loupe the first paint waits for the image to show, so no other one flashes up.
                if (!_isGridMode && selectPath is not null
                    && !first.Exists(e => string.Equals(e.Path, selectPath, StringComparison.OrdinalIgnoreCase))) return;
                firstPaintMs = clock.ElapsedMilliseconds;
                ShowEntries(first, selectPath, RebuildStrategy.Replace);
            });
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Scan failed: " + path, ex);
            if (ct.IsCancellationRequested) return;
            IsLoading = false;
            ShowEntries(Array.Empty<ImageEntry>(), null, RebuildStrategy.Replace);
            StatusLeft = string.Format(L.S.Status_RootUnavailable_Fmt, path);
            return;
        }
        if (ct.IsCancellationRequested) return;
        _folderCache[key] = entries;
        IsLoading = false;
        ShowEntries(entries, selectPath ?? _nav.Current?.Path, firstPaintMs >= 0 ? RebuildStrategy.Merge : RebuildStrategy.Replace);
        var fullMs = clock.ElapsedMilliseconds;
        StatusLeft = string.Format(L.S.Status_ImagesTimed_Fmt, _entries.Count, firstPaintMs >= 0 ? firstPaintMs : fullMs, fullMs);
        if (selectPath is null) RootPrefs.ApplyForRoot(path);
        WarmCloudPreview();
        await PrefetchReviewsAsync(ct);
        PersistSessionRequested?.Invoke();
    }

    /// <summary>
    /// Cloud thumbnails "Preview": the first CloudPreviewCount images of the opened folder load their
    /// thumbnails, which downloads the cloud-only ones.
    /// </summary>
    private void WarmCloudPreview()
    {
        var ct = CtsExt.Replace(ref _cloudPreviewCts).Token;
        if (Settings.CloudMode == CloudThumbnailMode.Preview)
            _thumbnails.WarmDiskCache(_filtered.Take(Settings.CloudPreviewCount).ToList(), ct);
    }

    /// <summary>
    /// Collects the files of one scan off the UI thread. The first ProgressiveFirstPaintCount
    /// entries are handed to <paramref name="onFirstPaint"/> while the scan goes on.
    /// </summary>
    private async Task<List<ImageEntry>> ScanEntriesAsync(string root, bool recursive, CancellationToken ct, Action<List<ImageEntry>>? onFirstPaint = null)
    {
        var session = _incrementalScanner.Scan(root, recursive);
        var list = new List<ImageEntry>();
        await Task.Run(async () =>
        {
            await foreach (var item in session.ReadAllAsync(ct).ConfigureAwait(false))
            {
                if (item.Kind != ScanItemKind.File || item.Entry is null) continue;
                list.Add(item.Entry);
                if (list.Count % ProgressiveFirstPaintCount != 0) continue;
                var count = list.Count;
                var first = count == ProgressiveFirstPaintCount && onFirstPaint is not null ? list.ToList() : null;
                _ = _dispatcher.InvokeAsync(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    StatusLeft = string.Format(L.S.Status_Scanning_Fmt, count);
                    if (first is not null) onFirstPaint!(first);
                });
            }
        }, ct);
        _rendersBySource = session.RendersBySource;
        _reviews.SeedSidecarIndex(session.SidecarsByFolder);
        return list;
    }

    /// <summary>
    /// Makes <paramref name="entries"/> the listing: the filter and sort give the navigator, which
    /// focuses <paramref name="focusPath"/>, and the grid follows.
    /// </summary>
    private void ShowEntries(IEnumerable<ImageEntry> entries, string? focusPath, RebuildStrategy strategy)
    {
        var before = _nav.Current?.Path;
        var shown = _nav.Current?.DisplayPath;
        _entries.Clear();
        _entries.AddRange(entries.Where(e => !_deletedDuringScan.Contains(e.Path)));
        _exifEntriesGen++;
        SyncLivingEditView();
        if (Settings.ExifEnabled) _ = LoadExifCatalogsAsync();
        RebuildNav(focusPath ?? before);
        NotifyListingChanged();
        if (_isGridMode) _ = LoadThumbnailsAsync(strategy);
        else _gridDirty = true;
        if (IsCompareMode) ResyncCompareAfterRebuild();
        else if (_nav.Current is null || !string.Equals(_nav.Current.DisplayPath, shown, StringComparison.OrdinalIgnoreCase)) ApplyCurrent();
        else StatusLeft = BuildStatusLeft(_nav.Current);
    }

    private void NotifyListingChanged()
    {
        OnChanged(nameof(FilterStatus));
        OnChanged(nameof(FilterEmptyVisibility));
        OnChanged(nameof(EmptyHintVisibility));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Reads the reviews of the listing into the store's index, with progress for large folders.
    /// A filter or sort on ratings is applied again once they are known.
    /// </summary>
    private async Task PrefetchReviewsAsync(CancellationToken ct)
    {
        if (_entries.Count == 0) return;
        var paths = _entries.Select(e => e.Path).ToList();
        IProgress<(int done, int total)>? progress = paths.Count >= RatingPrefetchMinEntries
            ? new Progress<(int done, int total)>(p => { if (!ct.IsCancellationRequested) StatusLeft = string.Format(L.S.Status_ReadingRatings_Fmt, p.done, p.total); })
            : null;
        try
        {
            await _reviews.PrefetchAsync(paths, progress, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (ct.IsCancellationRequested) return;
        if (Filter.NeedsReviewData || SortNeedsReviews(_sortMode)) Resort();
        _thumbnails.ApplyReviews(_reviews);
        if (_nav.Current is { } cur)
        {
            CurrentReview = _reviews.GetCached(cur.Path) ?? new ReviewMetadata();
            StatusLeft = BuildStatusLeft(cur);
        }
    }

    /// <summary>
    /// Lists the folder again without touching the tree, keeping the current image; the new
    /// listing replaces the cached one. <paramref name="announce"/> reports the new count.
    /// </summary>
    private void RescanCurrentFolderFilesOnly(bool announce = true)
    {
        var root = RootPath;
        if (string.IsNullOrEmpty(root))
        {
            _rescanTask = null;
            return;
        }
        var ct = CtsExt.Replace(ref _refreshCts).Token;
        _rescanTask = RescanAsync(root, announce, ct);
    }

    private async Task RescanAsync(string root, bool announce, CancellationToken ct)
    {
        var recursive = _recursive;
        var entries = await ScanEntriesAsync(root, recursive, ct);
        ct.ThrowIfCancellationRequested();
        if (!string.Equals(root, RootPath, StringComparison.OrdinalIgnoreCase)) return;
        _folderCache[FolderCacheKey(root, recursive)] = entries;
        _editNeedsFileRescan = false;
        ShowEntries(entries, _nav.Current?.Path, RebuildStrategy.Merge);
        Search.RefreshIndex();
        if (announce) StatusLeft = string.Format(L.S.Status_ImagesUpdated_Fmt, _entries.Count);
    }

    /// <summary>F5: lists the folder again, refreshes the tree and re-reads the ratings from the files.</summary>
    private async Task RefreshAsync()
    {
        // The tree picks up added and removed folders; loaded nodes keep their expansion.
        foreach (var node in FolderRoots) node.RefreshChildren();
        _reviews.InvalidateSidecarIndexes();
        RescanCurrentFolderFilesOnly();
        try
        {
            if (_rescanTask is { } rescan) await rescan;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await PrefetchReviewsAsync(_refreshCts?.Token ?? CancellationToken.None);
    }

    public bool Recursive
    {
        get => _recursive;
        set
        {
            if (!Set(ref _recursive, value)) return;
            SyncPsdWatcher(RootPath);
            if (!string.IsNullOrEmpty(RootPath)) _ = LoadRootAsync(RootPath, _nav.Current?.Path, "Recursive");
        }
    }

    // ---------------- Filter and sort ----------------

    public SortMode SortMode
    {
        get => _sortMode;
        set
        {
            if (!Set(ref _sortMode, value)) return;
            Resort();
        }
    }

    /// <summary>Group depth of the grid's sort: 0 flat, 1 year, 2 year/shoot.</summary>
    public int ShootDepth
    {
        get => _shootDepth;
        set
        {
            if (!Set(ref _shootDepth, Math.Max(0, value))) return;
            Resort();
        }
    }

    public bool GroupByShoot => Settings.DefaultGroupByShoot;

    private static bool SortNeedsReviews(SortMode mode)
        => mode is SortMode.RatingAsc or SortMode.RatingDesc or SortMode.ColorAsc or SortMode.ColorDesc;

    private static bool SortNeedsExifDate(SortMode mode) => mode is SortMode.DateTakenAsc or SortMode.DateTakenDesc;

    /// <summary>Without EXIF the capture date is unknown, so "date taken" sorts by file date.</summary>
    private SortMode CoerceSortMode(SortMode mode)
    {
        if (Settings.ExifEnabled || !SortNeedsExifDate(mode)) return mode;
        return mode == SortMode.DateTakenAsc ? SortMode.DateAsc : SortMode.DateDesc;
    }

    /// <summary>Filters and sorts the entries again; the navigator keeps <paramref name="focusPath"/>.</summary>
    private void RebuildNav(string? focusPath)
    {
        _filtered = ImageSorter.Sort(_entries.Where(Filter.Matches), _sortMode, _rootPath, GroupByShoot, _shootDepth,
            e => _reviews.GetCached(e.Path), e => GetExifValues(e)?.DateTaken).ToList();
        var index = focusPath is null ? -1 : IndexInFiltered(focusPath);
        _nav = new ImageNavigator(_filtered, Math.Max(0, index));
        Slideshow.ResyncAfterRebuild();
    }

    /// <summary>A new order for the same images: the grid keeps its bitmaps.</summary>
    private void Resort()
    {
        var focus = _nav.Current?.Path;
        RebuildNav(focus);
        if (_isGridMode) _ = LoadThumbnailsAsync(RebuildStrategy.Merge);
        else _gridDirty = true;
        if (IsCompareMode) ResyncCompareAfterRebuild();
        else if (_nav.Current is { } cur) StatusLeft = BuildStatusLeft(cur);
    }

    /// <summary>The filter changed: the list is built again around the current image.</summary>
    private void ApplyFilter()
    {
        var focus = _nav.Current?.Path;
        var shown = _nav.Current?.DisplayPath;
        // 'Originals only' shows the sources in place of their renders, and back.
        SyncLivingEditView();
        RebuildNav(focus);
        NotifyListingChanged();
        if (_isGridMode) _ = LoadThumbnailsAsync(RebuildStrategy.Merge);
        else _gridDirty = true;
        if (IsCompareMode) ResyncCompareAfterRebuild();
        else if (!string.Equals(_nav.Current?.DisplayPath, shown, StringComparison.OrdinalIgnoreCase)) ApplyCurrent();
        else if (_nav.Current is { } cur) StatusLeft = BuildStatusLeft(cur);
    }

    private int IndexInFiltered(string path)
        => _filtered.FindIndex(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>The visible list without <paramref name="removed"/>, order kept.</summary>
    private List<ImageEntry> BuildSurvivors(HashSet<string> removed) => _filtered.Where(e => !removed.Contains(e.Path)).ToList();

    /// <summary>
    /// The first entry from <paramref name="index"/> on that <paramref name="survives"/>, else the
    /// nearest one before it; null when none does.
    /// </summary>
    private string? FindSurvivorFrom(int index, Func<ImageEntry, bool> survives)
    {
        for (var i = index; i < _filtered.Count; i++)
            if (survives(_filtered[i])) return _filtered[i].Path;
        for (var i = Math.Min(index, _filtered.Count) - 1; i >= 0; i--)
            if (survives(_filtered[i])) return _filtered[i].Path;
        return null;
    }

    /// <summary>
    /// Takes <paramref name="survivors"/> as the visible list. The navigator goes to
    /// <paramref name="focusPath"/>, or stays at its position clamped to the shorter list.
    /// </summary>
    private void CommitFilteredRemoval(List<ImageEntry> survivors, string? focusPath)
    {
        var oldIndex = _nav.CurrentIndex;
        _filtered = survivors;
        var index = focusPath is null ? -1 : IndexInFiltered(focusPath);
        _nav = new ImageNavigator(_filtered, index >= 0 ? index : Math.Min(oldIndex, Math.Max(0, _filtered.Count - 1)));
        Slideshow.ResyncAfterRebuild();
    }

    // ---------------- Grid ----------------

    /// <summary>
    /// Builds the grid's tiles from the visible list, focused on the current image, then fills
    /// in their reviews.
    /// </summary>
    private async Task LoadThumbnailsAsync(RebuildStrategy strategy = RebuildStrategy.Replace)
    {
        _gridDirty = false;
        var listing = _filtered;
        _thumbnails.SetEntries(listing);
        var index = _thumbnails.Rebuild(listing, _nav.Current?.Path, strategy);
        _gridSelection = index >= 0 ? GridItems[index] : null;
        OnChanged(nameof(GridSelection));
        Selection.ReapplyAfterRebuild();
        if (index >= 0) Selection.SetAnchor(index);
        GridScrollToSelectionRequested?.Invoke();
        _thumbnails.EnsureWorkers(_nav.Current?.Path);
        var ct = _scanCts?.Token ?? CancellationToken.None;
        try
        {
            await _reviews.PrefetchAsync(listing.Select(e => e.Path).ToList(), null, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (ReferenceEquals(listing, _filtered)) _thumbnails.ApplyReviews(_reviews);
    }

    /// <summary>
    /// Removes the tiles of <paramref name="dropped"/> in place; true when the focus needs to be
    /// synced. Past GridPruneResetThreshold the grid is rebuilt instead.
    /// </summary>
    private bool PruneGridItems(HashSet<string> dropped)
    {
        if (dropped.Count > GridPruneResetThreshold)
        {
            _ = LoadThumbnailsAsync(RebuildStrategy.Merge);
            return false;
        }
        var items = _thumbnails.Items;
        var removed = false;
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (!dropped.Contains(items[i].Entry.Path)) continue;
            items.RemoveAt(i);
            removed = true;
        }
        return removed;
    }

    /// <summary>Points the grid's focus at the current image.</summary>
    private void SyncGridSelection()
    {
        var path = _nav.Current?.Path;
        var index = path is null ? -1 : Selection.IndexOfPath(path);
        _gridSelection = index >= 0 ? GridItems[index] : null;
        OnChanged(nameof(GridSelection));
        if (index >= 0) Selection.SetAnchor(index);
    }

    public void OnGridViewportChanged(int first, int last)
    {
        _thumbnails.UpdateViewport(first, last);
        _firstVisibleGridPath = first >= 0 && first < GridItems.Count ? GridItems[first].Entry.Path : null;
    }

    /// <summary>The thumbnails start over after their caches were emptied or changed.</summary>
    private void RestartThumbPipelineAfterCacheInvalidation()
    {
        _thumbnails.ResetWorkers(_nav.Current?.Path);
        if (_isGridMode) _ = LoadThumbnailsAsync(RebuildStrategy.Replace);
        else _gridDirty = true;
    }

    // ---------------- EXIF ----------------

    /// <summary>Reads the EXIF of the current image for the panel while it is open.</summary>
    private async Task LoadExifAsync()
    {
        var ct = CtsExt.Replace(ref _exifCts).Token;
        var cur = _nav.Current;
        if (cur is null || !_isExifPanelVisible)
        {
            CurrentExif = null;
            return;
        }
        try
        {
            var data = await _exifReader.ReadAsync(cur.Path, ct);
            if (!ct.IsCancellationRequested && string.Equals(_nav.Current?.Path, cur.Path, StringComparison.OrdinalIgnoreCase))
                CurrentExif = data;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Warn("EXIF read failed: " + cur.Path, ex);
            if (!ct.IsCancellationRequested) CurrentExif = null;
        }
    }

    /// <summary>
    /// Loads the stored EXIF of the listed folders off the UI thread, for the filter and the
    /// date-taken sort, which is applied again once they are in.
    /// </summary>
    private async Task LoadExifCatalogsAsync()
    {
        var folders = _entries.Select(e => e.FolderPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        await Task.Run(() =>
        {
            foreach (var folder in folders) _exifStore.EnsureLoaded(folder);
        });
        if (SortNeedsExifDate(_sortMode)) Resort();
    }

    /// <summary>EXIF was switched on: the listed folders' stored EXIF is loaded.</summary>
    private void SyncExifCacheAtCommit() => _ = LoadExifCatalogsAsync();

    /// <summary>Fills the EXIF filter's lists from the stored EXIF of the listed images.</summary>
    public void RefreshExifFacets()
    {
        if (!Settings.ExifEnabled) return;
        var built = (_exifEntriesGen, _exifStore.Version);
        if (_exifFacetsBuilt == built) return;
        _exifFacetsBuilt = built;
        var values = _entries.Select(GetExifValues).OfType<ExifValues>().ToList();
        List<string> Labels(Func<ExifValues, string?> pick)
            => values.Select(pick).OfType<string>().Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        Filter.Camera.SetOptions(Labels(v => v.Camera));
        Filter.Lens.SetOptions(Labels(v => v.Lens));
        Filter.Artist.SetOptions(Labels(v => v.Artist));
        Filter.Iso.SetValues(values.Where(v => v.Iso is not null).Select(v => (double)v.Iso!.Value));
        Filter.Aperture.SetValues(values.Where(v => v.Aperture is not null).Select(v => v.Aperture!.Value));
        Filter.Shutter.SetValues(values.Where(v => v.ShutterSeconds is not null).Select(v => v.ShutterSeconds!.Value));
        Filter.Focal.SetValues(values.Where(v => v.FocalLengthMm is not null).Select(v => v.FocalLengthMm!.Value));
    }

    // ---------------- Search ----------------

    /// <summary>Counts the visible images whose name contains <paramref name="needle"/>; safe off the UI thread.</summary>
    public int CountVisibleMatchingName(string needle)
    {
        var listing = _filtered;
        return listing.Count(e => e.FileName.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    public void SelectByNameFromSearch(string needle)
    {
        IsGridMode = true;
        Selection.ResetTo(_filtered.Where(e => e.FileName.Contains(needle, StringComparison.OrdinalIgnoreCase)).Select(e => e.Path));
        GridScrollToSelectionRequested?.Invoke();
        FocusRequested?.Invoke();
    }

    public void FilterByNameFromSearch(string needle)
    {
        IsGridMode = true;
        Filter.SetNameFilter(needle);
        FocusRequested?.Invoke();
    }

    public async Task NavigateToFolderFromSearch(string folder)
    {
        ResetEphemeralSession();
        IsGridMode = true;
        SelectFolderInTree(folder);
        await LoadRootAsync(folder, null, "Search");
        FocusRequested?.Invoke();
    }

    /// <summary>
    /// Opens a found file in the loupe; its folder is listed first unless the file is already in
    /// the list. A file the filter hides is reported instead.
    /// </summary>
    public async Task NavigateToFileFromSearch(string file)
    {
        file = ResolveRenderToSource(file);
        if (_entries.All(e => !string.Equals(e.Path, file, StringComparison.OrdinalIgnoreCase)))
        {
            var folder = Path.GetDirectoryName(file);
            if (string.IsNullOrEmpty(folder)) return;
            ResetEphemeralSession();
            SelectFolderInTree(folder);
            await LoadRootAsync(folder, file, "Search");
        }
        if (IndexInFiltered(file) < 0)
        {
            StatusLeft = L.S.Status_SearchHiddenByFilter;
            return;
        }
        GoToPath(file);
        IsGridMode = false;
        FocusRequested?.Invoke();
    }
}
