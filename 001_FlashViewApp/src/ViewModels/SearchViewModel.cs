using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Navigation;

namespace FlashView.App.ViewModels;

/// <summary>
/// VS-Code-style search: Ctrl+K opens an overlay with debounced results
/// sourced from an in-memory index of every file AND folder under the
/// current library root. Strictly local; no syscalls on the query path.
///
/// File vs folder distinction: a file under a 200k-row folder used to be
/// indistinguishable from the folder it lived in (fixed by splitting the
/// index), and both sections used to share a single 20-row budget, with
/// folder matches always filling it first and burying files (fixed by
/// giving each section its own category cap). Matches beyond a section's
/// visible rows are counted, not loaded — UI virtualisation never touched
/// the results ItemsControl, which is why 1000+ match sets used to stall
/// the UI thread on arrival.
/// </summary>
public sealed class SearchViewModel : ViewModelBase
{
    // Per-section visible-row caps and the step "show more" adds. Folders
    // start tight (5) because a folder is a navigation jump, not a file
    // open; files get more rows since they are the primary target.
    public const int MinQueryLength = 2;
    public const int InitialFolderResults = 5;
    public const int InitialFileResults = 10;
    public const int LoadMoreStep = 20;

    // 150 ms is just under the human "this is laggy" threshold of ~200 ms
    // and trims enough redundant scans on long names to be worth the wait.
    private const int DebounceMs = 150;

    private readonly MainViewModel _main;
    private readonly DispatcherTimer _debounceTimer;
    private CancellationTokenSource? _queryCts;

    private List<FileEntry>? _files;
    private List<FolderEntry>? _folders;
    private string? _indexedRoot;
    private Task? _indexBuildTask;
    private string? _indexBuildScope;
    private CancellationTokenSource? _indexCts;

    private bool _isOpen;

    // Per-section shown caps — private, driven by the two "… and N more"
    // links. Halved out of the old shared _visibleCap so each category
    // ranks and paginates independently.
    private int _folderCap = InitialFolderResults;
    private int _fileCap = InitialFileResults;
    private int _folderTotal, _fileTotal;
    private int _rootMatchCount;

    // Forgot-cap memory: the needle the caps were last extended for. A
    // changed needle means a fresh search and resets the caps; an unchanged
    // needle (post-rebuild refresh) keeps what the user already clicked out.
    private string _lastQueriedText = "";

    public ObservableCollection<SearchResult> FolderResults { get; } = new();
    public ObservableCollection<SearchResult> FileResults { get; } = new();

    private string _query = "";
    private int _selectedIndex = -1;
    private string _hint = "";

    public SearchViewModel(MainViewModel main)
    {
        _main = main;
        _main.PropertyChanged += MainOnPropertyChanged;

        // DebounceMs matches the keystroke-echo wait. 150 ms is fast enough
        // that fast typists see results tracking their input live, and slow
        // enough that a continuous flood of keystrokes doesn't fork a fresh
        // search per character.
        _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DebounceMs) };
        // Stopping first makes each debounce period fire at most one query; the Query setter stops
        // and restarts the timer, so every keystroke pushes the run another 150 ms out.
        _debounceTimer.Tick += (_, _) => { _debounceTimer.Stop(); _ = RunQueryAsync(); };

        OpenCommand       = new RelayCommand(Open);
        CloseCommand      = new RelayCommand(Close);
        OpenResultCommand = new RelayCommand<SearchResult?>(OnResultActivated);

        SelectInGridCommand = new RelayCommand(
            () => { _main.SelectByNameFromSearch(_query); Close(); },
            () => CanRunActions);
        FilterInGridCommand = new RelayCommand(
            () => { _main.FilterByNameFromSearch(_query); Close(); },
            () => CanRunActions);

        LoadMoreFoldersCommand = new RelayCommand(
            () => { _folderCap += LoadMoreStep; _ = RunQueryAsync(); FocusRequested?.Invoke(); },
            () => HasFolderOverflow);
        LoadMoreFilesCommand = new RelayCommand(
            () => { _fileCap += LoadMoreStep; _ = RunQueryAsync(); FocusRequested?.Invoke(); },
            () => HasFileOverflow);
    }

    // The library root, or (browse / quick-preview) just the grid's current
    // folder. Every row, hint and index check follows the same convention
    // `_indexedRoot` already used.
    private string CurrentScope =>
        string.IsNullOrEmpty(_main.LibraryRoot) ? _main.RootPath : _main.LibraryRoot;

    private void MainOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The scope moved (library root set / little arrow / folder step) —
        // rebuild eagerly so an open overlay never queries a stale tree, and
        // so moving the arrow takes effect without needing an open overlay.
        if (e.PropertyName is not (nameof(MainViewModel.LibraryRoot) or nameof(MainViewModel.RootPath))) return;
        var scope = CurrentScope;
        // Scope comparison ignores case, so a path differing only in case keeps the current index.
        if (string.Equals(_indexedRoot, scope, StringComparison.OrdinalIgnoreCase)) return;

        InvalidateIndex();
        if (!string.IsNullOrEmpty(scope)) _ = EnsureIndexAsync(scope, CancellationToken.None);
        // An open overlay with a query re-runs at once, skipping the debounce, so it does not wait
        // for another keystroke.
        if (_isOpen && _query.Length >= MinQueryLength)
        {
            _debounceTimer.Stop();
            _ = RunQueryAsync();
        }
    }

    /// <summary>
    /// Drop the index without starting a rebuild — used by call sites that
    /// clear <c>LibraryRoot</c> and want quiescence afterwards. The next
    /// query will rebuild lazily if a root is still set.
    /// </summary>
    internal void InvalidateIndex()
    {
        CtsExt.Clear(ref _indexCts);
        _indexBuildTask = null;
        _indexBuildScope = null;
        _files = null;
        _folders = null;
        _indexedRoot = null;
    }

    /// <summary>
    /// Rebuild the index when the grid's folder set changed (rename,
    /// create-folder, delete, add-new, move, undo…). LibraryRoot and
    /// RootPath are unchanged in those flows, so the watcher in
    /// <see cref="MainViewModel"/> is the only dependable trigger. If the
    /// overlay is open with a query, it re-runs against the fresh index.
    /// </summary>
    internal void RefreshIndex()
    {
        // An index that was never built or started stays lazy; the next query builds it.
        var wasBuilt = _files is not null || _indexBuildTask is not null;
        InvalidateIndex();
        var scope = CurrentScope;
        if (string.IsNullOrEmpty(scope)) return;
        if (wasBuilt)
            _ = EnsureIndexAsync(scope, CancellationToken.None);
        if (_isOpen && _query.Length >= MinQueryLength)
        {
            _debounceTimer.Stop();
            _ = RunQueryAsync();
        }
    }

    // ---------------------------------------------------------------
    // Query + selection state
    // ---------------------------------------------------------------

    public bool IsOpen
    {
        get => _isOpen;
        private set
        {
            if (!Set(ref _isOpen, value)) return;
            OnChanged(nameof(OverlayVisibility));
        }
    }

    public Visibility OverlayVisibility => _isOpen ? Visibility.Visible : Visibility.Collapsed;

    public string Query
    {
        get => _query;
        set
        {
            if (!Set(ref _query, value ?? "")) return;
            _debounceTimer.Stop();
            // Below the minimum, results are cleared at once with no debounce and no timer is
            // started.
            if (_query.Length < MinQueryLength)
            {
                CtsExt.Clear(ref _queryCts);
                ClearResults();
                Hint = string.Format(L.S.Search_Hint_MinChars_Fmt, MinQueryLength);
                return;
            }
            _debounceTimer.Start();
        }
    }

    /// <summary>
    /// Driven by ↑↓ in the overlay. Index spans folders followed by files
    /// so ↓ from the last folder hop continues into the first file.
    /// </summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (_selectedIndex == value) return;
            _selectedIndex = value;
            UpdateHighlight();
            OnChanged(nameof(SelectedIndex));
            OnChanged(nameof(SelectedResult));
        }
    }

    public SearchResult? SelectedResult
    {
        get
        {
            if (_selectedIndex < 0) return null;
            if (_selectedIndex < FolderResults.Count) return FolderResults[_selectedIndex];
            // The index runs across folders then files: with 3 folders, index 4 is FileResults[1].
            // Anything past the end yields null.
            var fi = _selectedIndex - FolderResults.Count;
            return fi >= 0 && fi < FileResults.Count ? FileResults[fi] : null;
        }
    }

    public void MoveSelection(int delta)
    {
        var total = FolderResults.Count + FileResults.Count;
        if (total == 0) { SelectedIndex = -1; return; }
        // Clamped, never wraps: ↓ on the last row stays put, and from -1 either direction lands on
        // row 0.
        var next = Math.Clamp(_selectedIndex + delta, 0, total - 1);
        SelectedIndex = next;
    }

    private void UpdateHighlight()
    {
        var sel = SelectedResult;
        // Reference comparison, so only the selected instance lights up even if another row holds
        // equal values.
        foreach (var r in FolderResults) r.IsHighlighted = ReferenceEquals(r, sel);
        foreach (var r in FileResults) r.IsHighlighted = ReferenceEquals(r, sel);
    }

    // ---------------------------------------------------------------
    // Collection-backed binding properties — match exactly what
    // SearchOverlay.xaml binds to.
    // ---------------------------------------------------------------

    public int FolderTotal
    {
        get => _folderTotal;
        private set
        {
            if (!Set(ref _folderTotal, value)) return;
            OnChanged(nameof(HasFolderOverflow));
            OnChanged(nameof(FolderOverflow));
            OnChanged(nameof(FolderOverflowVisibility));
            OnChanged(nameof(FolderOverflowText));
        }
    }

    public int FileTotal
    {
        get => _fileTotal;
        private set
        {
            if (!Set(ref _fileTotal, value)) return;
            OnChanged(nameof(HasFileOverflow));
            OnChanged(nameof(FileOverflow));
            OnChanged(nameof(FileOverflowVisibility));
            OnChanged(nameof(FileOverflowText));
        }
    }

    public bool HasFolderOverflow => FolderTotal > _folderCap;
    public int FolderOverflow => Math.Max(0, FolderTotal - _folderCap);
    public Visibility FolderOverflowVisibility => HasFolderOverflow ? Visibility.Visible : Visibility.Collapsed;
    public string FolderOverflowText => string.Format(L.S.Search_AndMore_Fmt, FolderOverflow);

    public bool HasFileOverflow => FileTotal > _fileCap;
    public int FileOverflow => Math.Max(0, FileTotal - _fileCap);
    public Visibility FileOverflowVisibility => HasFileOverflow ? Visibility.Visible : Visibility.Collapsed;
    public string FileOverflowText => string.Format(L.S.Search_AndMore_Fmt, FileOverflow);

    public Visibility FoldersSectionVisibility => FolderResults.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FilesSectionVisibility => FileResults.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string Hint
    {
        get => _hint;
        private set
        {
            if (!Set(ref _hint, value)) return;
            OnChanged(nameof(HintVisibility));
        }
    }

    public Visibility HintVisibility =>
        string.IsNullOrEmpty(_hint) ? Visibility.Collapsed : Visibility.Visible;

    public bool HasAnyResults => FolderResults.Count > 0 || FileResults.Count > 0;

    public ICommand OpenCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand OpenResultCommand { get; }
    public ICommand LoadMoreFoldersCommand { get; }
    public ICommand LoadMoreFilesCommand { get; }
    public ICommand SelectInGridCommand { get; }
    public ICommand FilterInGridCommand { get; }

    /// <summary>
    /// Live count of items in the current grid whose filename matches the
    /// search needle. Drives both action button labels and their enabled
    /// state — when this hits 0 (the user has navigated away from the
    /// matching directory), both actions disable.
    /// </summary>
    public int RootMatchCount
    {
        get => _rootMatchCount;
        private set
        {
            if (!Set(ref _rootMatchCount, value)) return;
            OnChanged(nameof(SelectInGridLabel));
            OnChanged(nameof(FilterInGridLabel));
            OnChanged(nameof(CanRunActions));
            // Makes WPF re-query CanExecute so the Select and Filter commands enable or disable
            // with the count.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool CanRunActions => _rootMatchCount > 0;

    public Visibility ActionsVisibility =>
        HasAnyResults ? Visibility.Visible : Visibility.Collapsed;

    public string SelectInGridLabel =>
        $"{L.S.Search_SelectInGrid} ({_rootMatchCount})";

    public string FilterInGridLabel =>
        $"{L.S.Search_FilterInGrid} ({_rootMatchCount})";

    // Raised before the overlay is shown (and on every Ctrl+K press while
    // already open) so the search box claims focus even when the
    // MainWindow's own preview-mouse handler would otherwise re-route
    // keyboard focus to the grid on the next click.
    public event Action? FocusRequested;

    // ---------------------------------------------------------------
    // Open / close
    // ---------------------------------------------------------------

    public void Open()
    {
        if (_isOpen)
        {
            // Already open — Ctrl+K again is a "refocus" not a no-op.
            FocusRequested?.Invoke();
            return;
        }

        IsOpen = true;

        if (_query.Length >= MinQueryLength)
            _ = RunQueryAsync();
        else
            Hint = string.Format(L.S.Search_Hint_MinChars_Fmt, MinQueryLength);

        FocusRequested?.Invoke();
    }

    public void Close()
    {
        // Query text and results are kept; reopening re-runs the same query against the current
        // index.
        CtsExt.Clear(ref _queryCts);
        _debounceTimer.Stop();
        IsOpen = false;
        Hint = "";
    }

    private void ClearResults()
    {
        FolderResults.Clear();
        FileResults.Clear();
        FolderTotal = 0;
        FileTotal = 0;
        RootMatchCount = 0;
        // The field is set directly and the change raised by hand, skipping the highlight pass
        // since both lists are already empty.
        _selectedIndex = -1;
        OnChanged(nameof(SelectedIndex));
        OnChanged(nameof(SelectedResult));
        OnChanged(nameof(FoldersSectionVisibility));
        OnChanged(nameof(FilesSectionVisibility));
        OnChanged(nameof(HasAnyResults));
        OnChanged(nameof(ActionsVisibility));
    }

    // ---------------------------------------------------------------
    // Querying
    // ---------------------------------------------------------------

    private async Task RunQueryAsync()
    {
        // Each run takes its own token, checked after every await, so a run whose token was
        // cancelled leaves the results alone.
        var cts = CtsExt.Replace(ref _queryCts);
        var ct = cts.Token;
        // The needle is read once; later typing starts another run rather than changing this one.
        var q = _query;

        if (q.Length < MinQueryLength)
        {
            ClearResults();
            Hint = string.Format(L.S.Search_Hint_MinChars_Fmt, MinQueryLength);
            return;
        }

        // A new needle resets both caps; the same needle keeps them
        // ("forgot cap" memory across an internal rebuild's refresh).
        var queryChanged = !string.Equals(_lastQueriedText, q, StringComparison.Ordinal);
        if (queryChanged)
        {
            _folderCap = InitialFolderResults;
            _fileCap = InitialFileResults;
            _lastQueriedText = q;
        }

        var scope = CurrentScope;
        if (string.IsNullOrEmpty(scope))
        {
            // With no scope there is nothing to search, so the no-match hint is shown.
            ClearResults();
            Hint = L.S.Search_Hint_NoMatch;
            return;
        }

        // Cleared before the index wait so no stale hint shows while a build runs.
        Hint = "";
        try { await EnsureIndexAsync(scope, ct); }
        catch (OperationCanceledException) { return; }
        if (ct.IsCancellationRequested) return;

        // Snapshot the entry references on the UI thread so the background
        // match loop iterates immutable data (replacement of _files isn't
        // possible while we hold the snapshot).
        var files = _files;
        var folders = _folders;
        // Both lists stay null when the build was cancelled before publishing or the index was
        // invalidated during the await; the run then ends without touching results or hint.
        if (files is null || folders is null) return;

        // Two passes, two categories, each with its own cap and total
        // count — folders no longer bury files inside one shared cap. The
        // contains-scans are pure string work with no UI dependency, so
        // the whole step moves off the dispatcher: on large matching sets
        // the old shape inserted 1000+ rows into two ItemsControls and
        // then kept the UI thread busy scanning the grid for live-count
        // highlighting after the overlay had already painted.
        List<SearchResult> fRes, fileRes;
        int fTot, fileTot, rootCount;
        try
        {
            // The caps are copied before the hop to the pool so the scan uses the values current
            // when this run started, even if a "show more" click changes the fields meanwhile.
            var capFolders = _folderCap;
            var capFiles = _fileCap;
            (fRes, fileRes, fTot, fileTot, rootCount) = await Task.Run(() =>
            {
                var fRes = new List<SearchResult>();
                var fTot = 0;
                foreach (var f in folders)
                {
                    if (ct.IsCancellationRequested) break;
                    // Plain case-insensitive substring test, so "ab" matches "Tab.jpg" as well as
                    // "abc.png".
                    if (f.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    fTot++;
                    // Every match is counted, but only the first capFolders are kept, in walk
                    // order with no ranking. With 37 matches and a cap of 5, five rows show,
                    // FolderTotal is 37 and the link reports 32 more.
                    if (fRes.Count < capFolders)
                        fRes.Add(new SearchResult(SearchResultKind.Folder, f.Path, f.Name, f.RelativePath));
                }

                var fileRes = new List<SearchResult>();
                var fileTot = 0;
                foreach (var file in files)
                {
                    if (ct.IsCancellationRequested) break;
                    if (file.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    fileTot++;
                    if (fileRes.Count >= capFiles) continue;
                    // The path relative to the scope is built only for the
                    // rows that are actually shown.
                    var rel = file.Path.StartsWith(scope, StringComparison.OrdinalIgnoreCase)
                        ? file.Path.Substring(scope.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        : file.Path;
                    fileRes.Add(new SearchResult(SearchResultKind.File, file.Path, file.Name, rel));
                }

                // Live count of matching names in the current grid —
                // rate-limited by the debounce so the cost doesn't
                // compound per keystroke.
                var rootCount = _main.CountVisibleMatchingName(q);
                return (fRes, fileRes, fTot, fileTot, rootCount);
            }, ct);
        }
        catch (OperationCanceledException) { return; }

        // The scan loops break on cancellation and still return partial lists; this check discards
        // them so a superseded run never overwrites newer results.
        if (ct.IsCancellationRequested) return;

        // Push results + per-section totals.
        FolderResults.Clear();
        foreach (var r in fRes) FolderResults.Add(r);
        FileResults.Clear();
        foreach (var r in fileRes) FileResults.Add(r);
        FolderTotal = fTot;
        FileTotal = fileTot;
        // The caps may have moved while the totals stayed put, so the
        // overflow links are refreshed on every run.
        OnChanged(nameof(HasFolderOverflow));
        OnChanged(nameof(FolderOverflow));
        OnChanged(nameof(FolderOverflowVisibility));
        OnChanged(nameof(FolderOverflowText));
        OnChanged(nameof(HasFileOverflow));
        OnChanged(nameof(FileOverflow));
        OnChanged(nameof(FileOverflowVisibility));
        OnChanged(nameof(FileOverflowText));
        RootMatchCount = rootCount;
        OnChanged(nameof(FoldersSectionVisibility));
        OnChanged(nameof(FilesSectionVisibility));
        OnChanged(nameof(HasAnyResults));
        OnChanged(nameof(ActionsVisibility));

        // Keep the same result selected while the query text is unchanged
        // (so a Loaded→WorkerCompleted re-run after a check/bookmark
        // refresh doesn't bounce the user back to the top mid-arrow-nav),
        // and reset to the first row the moment the query actually
        // changes.
        var totalVisible = FolderResults.Count + FileResults.Count;
        // Selection survives a re-run with the same needle while still in range; otherwise it goes
        // to the first row, or -1 when both lists are empty.
        if (queryChanged || _selectedIndex < 0 || _selectedIndex >= totalVisible)
            _selectedIndex = totalVisible > 0 ? 0 : -1;
        UpdateHighlight();
        OnChanged(nameof(SelectedIndex));
        OnChanged(nameof(SelectedResult));

        Hint = HasAnyResults ? "" : L.S.Search_Hint_NoMatch;
    }

    private Task EnsureIndexAsync(string scope, CancellationToken ct)
    {
        if (_files is not null && _folders is not null
            && string.Equals(_indexedRoot, scope, StringComparison.OrdinalIgnoreCase))
            return Task.CompletedTask;

        // Different root request supersedes an in-flight build for the
        // previous root — without this we'd serve the wrong tree.
        if (_indexBuildTask is not null && !string.Equals(_indexBuildScope, scope, StringComparison.OrdinalIgnoreCase))
            _indexBuildTask = null;

        if (_indexBuildTask is null)
        {
            var cts = CtsExt.Replace(ref _indexCts);
            var indexCt = cts.Token;
            _indexBuildScope = scope;
            // If indexCt is already cancelled the task ends cancelled and awaiting it throws
            // OperationCanceledException, which RunQueryAsync treats as a silent stop.
            _indexBuildTask = Task.Run(() =>
            {
                var (files, folders) = WalkLibrary(scope, indexCt);
                // A cancelled walk publishes nothing, so a partial tree never becomes the index;
                // _files and _folders keep whatever they held before.
                if (indexCt.IsCancellationRequested) return;
                _files = files;
                _folders = folders;
                _indexedRoot = scope;
            }, indexCt);
        }

        // Callers asking for the same scope while a build runs all await this one task rather than
        // starting another walk.
        return _indexBuildTask;
    }

    // ---------------------------------------------------------------
    // Index walk — iterative DFS. Hidden/system folders are skipped — same
    // filter the grid uses (MainViewModel.IsHiddenOrSystem). Folders and
    // files are collected into independent lists so a query can cap each
    // category on its own without one burying the other.
    // ---------------------------------------------------------------

    private static (List<FileEntry> files, List<FolderEntry> folders) WalkLibrary(
        string root, CancellationToken ct)
    {
        var files = new List<FileEntry>();
        var folders = new List<FolderEntry>();
        DirectoryInfo dir;
        // A path the constructor rejects yields an empty index rather than an exception.
        try { dir = new DirectoryInfo(root); } catch { return (files, folders); }
        if (!dir.Exists) return (files, folders);

        // Trailing separators are trimmed so relative paths never start with one. With root
        // "C:\Lib\", rootLen is 6 and "C:\Lib\Sub\A" gives "Sub\A".
        var rootTrimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootLen = rootTrimmed.Length;
        var stack = new Stack<DirectoryInfo>();
        // A stack makes the walk depth-first; subfolders pop in reverse of their enumeration
        // order, and result order follows the walk.
        stack.Push(dir);
        while (stack.Count > 0)
        {
            if (ct.IsCancellationRequested) break;
            var cur = stack.Pop();
            // The root itself is walked but never listed as a folder result.
            if (!ReferenceEquals(cur, dir))
            {
                var curPath = cur.FullName;
                var rel = curPath.Length > rootLen
                    ? curPath.Substring(rootLen).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    : "";
                folders.Add(new FolderEntry(curPath, cur.Name, rel));
            }

            try
            {
                foreach (var sub in cur.EnumerateDirectories())
                {
                    if (ct.IsCancellationRequested) break;
                    // Hidden, system and dot-prefixed folders are never pushed, so nothing beneath
                    // them is indexed; the root is exempt because it is pushed without this test.
                    if ((sub.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    if (sub.Name.StartsWith('.')) continue;
                    stack.Push(sub);
                }
            }
            catch { /* permission denied / race — skip subtree */ }

            try
            {
                foreach (var f in cur.EnumerateFiles())
                {
                    if (ct.IsCancellationRequested) break;
                    // Only files with supported extensions are indexed; folders are indexed
                    // whatever they contain.
                    if (!FlashView.Core.Navigation.SupportedFormats.IsSupported(f.Extension)) continue;
                    files.Add(new FileEntry(f.FullName, cur.FullName, f.Name));
                }
            }
            catch { /* skip */ }
        }
        return (files, folders);
    }

    // ---------------------------------------------------------------
    // Activation
    // ---------------------------------------------------------------

    private void OnResultActivated(SearchResult? r)
    {
        if (r is null) return;
        // Folder results navigate INTO the folder; file results open the
        // file in the viewer. Routing both through NavigateToFolderFromSearch
        // used to leave file selection stranded — picking a file would
        // navigate to its parent directory but never advance the viewer.
        if (r.Kind == SearchResultKind.Folder)
            _main.NavigateToFolderFromSearch(r.Path);
        else
            _main.NavigateToFileFromSearch(r.Path);
        Close();
    }

    public void ActivateSelected()
    {
        var sel = SelectedResult;
        // With nothing selected, activation falls back to the first folder, then the first file.
        if (sel is not null) { OnResultActivated(sel); return; }
        var fallback = FolderResults.Count > 0 ? FolderResults[0]
                     : FileResults.Count > 0 ? FileResults[0]
                     : null;
        if (fallback is not null) OnResultActivated(fallback);
    }

    // Small enough to keep resident across searches; relative paths for
    // files are built per query, only for the rows that are shown.
    private readonly record struct FileEntry(string Path, string FolderPath, string Name);
    private readonly record struct FolderEntry(string Path, string Name, string RelativePath);
}
