/*
 * Finishes, shows, removes and undoes saved edits ("Living Edit") and holds the view model's
 * smaller command handlers. When an edit session ends, FinishLivingEditAsync either deletes the
 * recipe or writes it beside the source and renders it to a target file. The render is then
 * decoded at screen-fit width into the preloader cache, and it is put on screen only if no new
 * edit session is open and the same image is still current. A saved render counts only when both
 * its recipe and its default-named target exist. Every change to files ends in
 * NoteFilesChangedAsync, which starts a files-only rescan on the dispatcher and waits for it.
 * Removal snapshots recipe text with CaptureRecipeState so RestoreRecipesAsync can later rewrite
 * and re-render it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Navigation;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Called with the number of images before edits are removed in grid mode; a handler returning
    /// false cancels, and with no handler attached the removal goes ahead.
    /// </summary>
    public event Func<int, bool>? ConfirmRemoveEditsRequested;
    public event Func<int, int, bool>? ConfirmApplyLookRequested;

    private static readonly string[] CandidateBadgeProps =
    [
        nameof(ReviewStars), nameof(ReviewColorLabel), nameof(ReviewIsPicked), nameof(ReviewIsRejected),
        nameof(Star0Active), nameof(Star1Active), nameof(Star2Active), nameof(Star3Active),
        nameof(Star4Active), nameof(Star5Active),
        nameof(RedActive), nameof(YellowActive), nameof(GreenActive), nameof(BlueActive), nameof(PurpleActive),
        nameof(IsPickedActive), nameof(IsRejectedActive),
    ];

    private static readonly string[] ReferenceBadgeProps =
    [
        nameof(RefReviewStars), nameof(RefReviewColorLabel), nameof(RefReviewIsPicked), nameof(RefReviewIsRejected),
        nameof(RefStar0Active), nameof(RefStar1Active), nameof(RefStar2Active), nameof(RefStar3Active),
        nameof(RefStar4Active), nameof(RefStar5Active),
        nameof(RefRedActive), nameof(RefYellowActive), nameof(RefGreenActive), nameof(RefBlueActive), nameof(RefPurpleActive),
        nameof(RefPickedActive), nameof(RefRejectedActive),
    ];

    private static readonly TimeSpan RecentOpenVerdictTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LocalRootVerdictTimeout = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan LibraryWarmTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan EditStatusFade = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Static, so one cache is shared by every instance; keys compare without regard to case.
    /// </summary>
    private static readonly Dictionary<string, Lut3D> _cubeCache = new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] EditGradeProps =
    [
        nameof(EditLookIndex), nameof(EditLookStrength), nameof(EditBwFilter), nameof(IsBlackWhiteLookActive),
        nameof(LookStrengthVisibility), nameof(BwFilterVisibility),
        nameof(EditBrightness), nameof(EditContrast), nameof(EditSaturation), nameof(EditWarmth),
        nameof(EditHighlights), nameof(EditShadows), nameof(EditNrChroma), nameof(EditNrLuma),
        nameof(EditSharpen), nameof(EditStructure), nameof(EditVignette),
    ];

    /// <summary>
    /// Three waits that double each time, 1 s, 2 s and then 4 s, so 7 s in total across the
    /// retries.
    /// </summary>
    private static readonly TimeSpan[] PsdRetryDelays =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4),
    ];

    // ── Living Edit ──────────────────────────────────────────────
    public void CancelEdit()
    {
        // Both values are read before ExitEditMode so that they describe the session being
        // cancelled.
        var entry = _nav.Current;
        bool wasRawEdit = _isRawEdit;
        ExitEditMode(false);
        if (entry is null) return;

        // A preview already in the preloader replaces the edit view at once, with no decode.
        if (_preloader.TryGetPreview(entry.Path, out var cached))
        {
            CurrentImage = cached;
            UpdateHistogram();
            return;
        }

        // With no saved render, only a RAW edit triggers a fresh decode of the source; any other
        // edit leaves the current image as it is.
        if (SavedRenderPathFor(entry) == null)
        {
            if (wasRawEdit) _ = RefreshCurrentDecodeAsync(entry, false);
            return;
        }
        // Not awaited; ShowSavedRenderAsync catches and logs its own errors.
        _ = ShowSavedRenderAsync(entry);
    }

    private async Task ShowSavedRenderAsync(ImageEntry entry)
    {
        var render = SavedRenderPathFor(entry);
        if (render == null) return;
        try
        {
            // A null width asks the decoder for full size, which happens when the screen-fit width
            // is not known yet.
            int? decodeWidth = ScreenFitWidth > 0 ? ScreenFitWidth : null;
            // The stamp is read before decoding, so the cached preview is tied to the file as it
            // was when the decode started.
            var stamp = FileStamp.Read(render);
            var decoded = await _decoder.DecodeAsync(render, decodeWidth, CancellationToken.None).ConfigureAwait(false);
            var bmp = (BitmapSource)decoded.NativeSource;
            // ConfigureAwait(false) leaves this method on a pool thread, so the cache and display
            // updates are sent back to the dispatcher.
            await _dispatcher.InvokeAsync(() =>
            {
                // The cache gets the render even when it is not shown, so the next visit to this
                // image can use it.
                _preloader.ReplacePreview(entry.Path, bmp, stamp);
                // The user may have re-entered edit mode or moved to another image during the
                // decode; in either case the display stays as it is.
                if (_isEditMode) return;
                if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase)) return;
                CurrentImage = bmp;
                UpdateHistogram();
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Living Edit: gespeicherter Stand nicht angezeigt: " + render, ex);
        }
    }

    public void ToggleEditFromAnywhere()
    {
        // A second toggle while editing saves and leaves; it does not cancel.
        if (_isEditMode)
        {
            SaveAndExitEditAsync();
            return;
        }
        if (DenyEditIfNotPro()) return;
        if (!EditAllowedForCurrentState) return;

        // Edit mode is entered from the loupe, so the grid is left first. If CanEnterEditMode then
        // fails, the view stays in the loupe.
        bool fromGrid = _isGridMode;
        if (fromGrid) IsGridMode = false;
        if (!CanEnterEditMode) return;

        EnterEditMode();
        // _isEditMode is checked again because EnterEditMode can return without entering; only a
        // real entry from the grid marks a return to the grid.
        _editReturnToGrid = fromGrid && _isEditMode;
    }

    private void ReturnToGridIfEntered()
    {
        // The flag is cleared before switching, so a second call does nothing.
        if (!_editReturnToGrid) return;
        _editReturnToGrid = false;
        IsGridMode = true;
    }

    /// <summary>
    /// Has three outcomes: a recipe with no effect is deleted, a foreign file at the target name
    /// stops the save, and otherwise the recipe is written, rendered and shown. The raw session is
    /// disposed in the finally block on every path, including failures.
    /// </summary>
    private async Task FinishLivingEditAsync(LivingEditJob job)
    {
        try
        {
            if (!job.Recipe.HasAnyEffect)
            {
                _recipeStore.Delete(job.RecipePath);
                // The render is deleted only when a recipe existed before, since without one the
                // file at the target name was not made by this feature.
                if (job.RecipeExisted) TryDeleteOwnRender(job.TargetPath);
                await NoteFilesChangedAsync();
                return;
            }

            // Eine fremde Datei am Zielnamen wird nie überschrieben.
            if (!job.RecipeExisted && _recipeStore.FileExists(job.TargetPath))
            {
                StatusLeft = string.Format(L.S.Edit_RenderTargetOccupied_Fmt, Path.GetFileName(job.TargetPath));
                ClearLeftoverEditLook();
                return;
            }

            // The recipe is written before rendering, so it stays on disk even if the render
            // throws.
            _recipeStore.Write(job.RecipePath, RecipeStore.Serialize(job.Recipe));
            var shown = await RenderRecipeAsync(job);
            // The rescan runs whether or not the render could be read back.
            await NoteFilesChangedAsync();
            if (shown != null)
            {
                ShowRenderedNow(job, shown);
                return;
            }
            // The render could not be decoded, so the leftover look is dropped instead of staying
            // over the old image.
            ClearLeftoverEditLook();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Living Edit speichern fehlgeschlagen: " + job.Entry.Path, ex);
            StatusLeft = string.Format(L.S.Edit_SaveFailed_Fmt, Path.GetFileName(job.TargetPath));
            ClearLeftoverEditLook();
        }
        finally
        {
            job.RawSession?.Dispose();
        }
    }

    private async Task<BitmapSource?> RenderRecipeAsync(LivingEditJob job)
    {
        // Errors from rendering reach the caller's catch block, while errors from reading the
        // result back only make this method return null.
        await RenderRecipeToFileAsync(job.Entry.Path, job.Recipe, job.TargetPath, job.Lut, job.FullDecode, job.RawSession, job.Review);
        try
        {
            int? decodeWidth = ScreenFitWidth > 0 ? ScreenFitWidth : null;
            var stamp = FileStamp.Read(job.TargetPath);
            var decoded = await _decoder.DecodeAsync(job.TargetPath, decodeWidth, CancellationToken.None).ConfigureAwait(false);
            var bmp = (BitmapSource)decoded.NativeSource;
            // Only the cache is updated here; ShowRenderedNow decides whether the image appears.
            await _dispatcher.InvokeAsync(() => _preloader.ReplacePreview(job.Entry.Path, bmp, stamp));
            return bmp;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Living Edit: Ergebnis nicht lesbar: " + job.TargetPath, ex);
            return null;
        }
    }

    private void ShowRenderedNow(LivingEditJob job, BitmapSource bmp)
    {
        // While a new edit session is open, its image and LUT are left alone. Otherwise the
        // leftover look is cleared even if the user has moved to another image.
        if (_isEditMode) return;
        if (string.Equals(_nav.Current?.Path, job.Entry.Path, StringComparison.OrdinalIgnoreCase))
        {
            CurrentImage = bmp;
            // Shows the render's pixel size, for example "6000×4000".
            StatusRight = $"{bmp.PixelWidth}×{bmp.PixelHeight}";
        }
        ClearLeftoverEditLook();
        UpdateHistogram();
    }

    private void ClearLeftoverEditLook()
    {
        _leftoverLookPath = null;
        // The path is always forgotten, but the composed LUT stays while editing because the open
        // session uses it.
        if (_isEditMode) return;
        _editComposedLut = null;
        EditLutChanged?.Invoke(null);
    }

    private void DropLeftoverLookOnImageChange()
    {
        var leftover = _leftoverLookPath;
        if (leftover == null) return;
        // The look is cleared only once navigation has left the image it belongs to.
        if (string.Equals(leftover, _nav.Current?.Path, StringComparison.OrdinalIgnoreCase)) return;
        ClearLeftoverEditLook();
    }

    private async Task NoteFilesChangedAsync()
    {
        Task? rescan = null;
        await _dispatcher.InvokeAsync(() =>
        {
            _editNeedsFileRescan = true;
            RescanCurrentFolderFilesOnly(false);
            // _rescanTask is read inside the dispatcher call, right after the rescan was started
            // there, so this waits for that rescan and not for an older one.
            rescan = _rescanTask;
        });
        if (rescan == null) return;
        try
        {
            // A newer rescan can cancel this one; that cancellation is swallowed as normal.
            await rescan;
        }
        catch (OperationCanceledException)
        {
            // Ein abgelöster Rescan ist kein Fehler.
        }
        catch (Exception ex)
        {
            AppLog.Warn("Living Edit: Rescan fehlgeschlagen", ex);
        }
    }

    private static List<RedactRegion> MapRegionsFor(EditRecipe r, int bufWidth)
    {
        if (r.Redactions.Count == 0) return new List<RedactRegion>();
        // A source size of zero or less becomes 1, so the geometry always gets a positive extent.
        // Regions go from source coordinates through the angle and crop into display space, then
        // into a buffer of the given width.
        double width = r.SourceWidth > 0 ? r.SourceWidth : 1;
        double height = r.SourceHeight > 0 ? r.SourceHeight : 1;
        var crop = EffectiveCropRectFor(width, height, r.Crop, r.Angle);
        var display = RedactGeometry.ListToDisplay(r.Redactions, width, height, r.Angle, crop);
        return RedactGeometry.ListToBuffer(display, bufWidth);
    }

    private void TryDeleteOwnRender(string targetPath) => _recipeStore.Delete(targetPath);

    private void SyncLivingEditView()
    {
        // With "originals only" set, render bindings are removed so entries show their sources;
        // otherwise each entry is bound again from _rendersBySource.
        if (Filter.ShowOriginalsOnly)
        {
            LivingEdit.UnbindRenders(_entries);
            return;
        }
        LivingEdit.BindRenders(_entries, _rendersBySource);
    }

    internal bool ShowsSavedRender(ImageEntry entry) => SavedRenderPathFor(entry) != null;

    private string? SavedRenderPathFor(ImageEntry entry)
        => entry.RenderPath ?? SavedRenderPathFor(entry.Path);

    private string? SavedRenderPathFor(string sourcePath)
    {
        // The recipe and the default-named target must both exist; a file at the target name with
        // no recipe does not count as a render.
        if (!_recipeStore.FileExists(EditCopyNaming.RecipePath(sourcePath))) return null;
        var folder = Path.GetDirectoryName(sourcePath);
        if (folder == null) return null;
        var target = Path.Combine(folder, EditCopyNaming.DefaultTargetName(Path.GetFileName(sourcePath)));
        return _recipeStore.FileExists(target) ? target : null;
    }

    internal string ResolveRenderToSource(string path)
    {
        // Maps a render back to its source. For example, a stem of "IMG_1" matches the recipe
        // "IMG_1.CR3.fvedit", and removing ".fvedit" gives the source "IMG_1.CR3". Any path that
        // is not a render candidate, or whose folder cannot be listed, is returned unchanged.
        if (!EditCopyNaming.IsRenderCandidate(Path.GetFileName(path))) return path;
        var folder = Path.GetDirectoryName(path);
        if (folder == null) return path;

        var stem = EditCopyNaming.StripEditSuffix(Path.GetFileNameWithoutExtension(path));
        string[] recipes;
        try
        {
            recipes = Directory.GetFiles(folder, stem + ".*.fvedit");
        }
        catch (IOException)
        {
            return path;
        }
        catch (UnauthorizedAccessException)
        {
            return path;
        }

        // If several recipes share the stem, the first one whose source exists wins, in whatever
        // order GetFiles lists them.
        foreach (var recipe in recipes)
        {
            var source = recipe.Substring(0, recipe.Length - ".fvedit".Length);
            if (File.Exists(source)) return source;
        }
        return path;
    }

    internal List<string> LivingEditCompanionsFor(IReadOnlyList<string> imagePaths)
    {
        // The input paths come first, in their order, followed by each image's companions; the
        // case-insensitive set stops any file, including an input path, from being added twice.
        var result = new List<string>(imagePaths);
        var seen = new HashSet<string>(imagePaths, StringComparer.OrdinalIgnoreCase);
        foreach (var path in imagePaths)
        {
            // The sidecar goes only with an image whose review it holds: a JPEG keeps its review in
            // the file, and a .xmp beside it holds the review of the pair's RAW.
            var sidecar = XmpSidecarStore.SidecarPath(path);
            if (!XmpReviewStore.IsJpeg(path) && _recipeStore.FileExists(sidecar) && seen.Add(sidecar)) result.Add(sidecar);

            // A PSD carries its bake file along when that file exists.
            if (SupportedFormats.IsPsd(Path.GetExtension(path)))
            {
                var bake = ExternalEditNaming.BakeName(path);
                if (_recipeStore.FileExists(bake) && seen.Add(bake)) result.Add(bake);
            }

            var recipePath = EditCopyNaming.RecipePath(path);
            // Without a recipe the render is skipped too, because the file at the target name is
            // not a Living Edit render.
            if (!_recipeStore.FileExists(recipePath)) continue;
            if (seen.Add(recipePath)) result.Add(recipePath);

            var folder = Path.GetDirectoryName(path);
            if (folder == null) continue;
            var render = Path.Combine(folder, EditCopyNaming.DefaultTargetName(path));
            if (_recipeStore.FileExists(render) && seen.Add(render)) result.Add(render);
        }
        return result;
    }

    internal List<string> ExportSourcesFor(IReadOnlyList<string> imagePaths)
    {
        // Only entries in the loaded list can be swapped. Paths outside it pass through unchanged,
        // and the result keeps the count and order of the input.
        var renders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _entries)
        {
            var render = entry.RenderPath;
            if (render != null) renders[entry.Path] = render;
        }
        if (renders.Count == 0) return new List<string>(imagePaths);

        var result = new List<string>(imagePaths.Count);
        foreach (var path in imagePaths)
            result.Add(renders.TryGetValue(path, out var render) ? render : path);
        return result;
    }

    /// <summary>
    /// Runs LivingEditTargets each time it is read, which includes file-existence checks.
    /// </summary>
    public bool CanRemoveLivingEdit => !_isEditMode && LivingEditTargets().Count > 0;

    private List<ImageEntry> LivingEditTargets()
    {
        var targets = new List<ImageEntry>();
        // A selected path with a thumbnail uses its bound RenderPath. A path without one gets a
        // minimal entry and is checked on disk. In the loupe, or in the grid with nothing
        // selected, only the current image is considered.
        if (_isGridMode && Selection.HasAny)
        {
            foreach (var path in Selection.Snapshot())
            {
                if (_thumbnails.TryGetItem(path, out var item))
                {
                    if (item.Entry.RenderPath != null) targets.Add(item.Entry);
                }
                else
                {
                    var entry = new ImageEntry
                    {
                        Path = path,
                        FolderPath = Path.GetDirectoryName(path) ?? "",
                        FileName = Path.GetFileName(path),
                        Extension = Path.GetExtension(path),
                    };
                    if (SavedRenderPathFor(entry) != null) targets.Add(entry);
                }
            }
        }
        else
        {
            var current = _nav.Current;
            if (current != null && SavedRenderPathFor(current) != null) targets.Add(current);
        }
        return targets;
    }

    /// <summary>
    /// Undo step for CaptureRecipeState. A null snapshot means no recipe existed, so the current
    /// recipe and the render named by its Target are deleted. Otherwise the old text is written
    /// back and rendered again with a LUT built from its grade. Each path succeeds or fails on its
    /// own, and only successful paths are refreshed.
    /// </summary>
    private async Task RestoreRecipesAsync(Dictionary<string, string?> previous)
    {
        var touched = new List<string>(previous.Count);
        foreach (var (path, json) in previous)
        {
            try
            {
                var recipePath = EditCopyNaming.RecipePath(path);
                var folder = Path.GetDirectoryName(path) ?? ".";
                if (json == null)
                {
                    var current = RecipeStore.Deserialize(_recipeStore.Read(recipePath));
                    if (current != null) _recipeStore.Delete(Path.Combine(folder, current.Target));
                    _recipeStore.Delete(recipePath);
                }
                else
                {
                    _recipeStore.Write(recipePath, json);
                    var recipe = RecipeStore.Deserialize(json);
                    if (recipe != null)
                    {
                        var lut = ComposeLutFromSnapshot(SnapshotFromGrade(recipe.Grade));
                        await RenderRecipeToFileAsync(path, recipe, Path.Combine(folder, recipe.Target), lut, null, null,
                            _reviews.GetCached(path) ?? new ReviewMetadata());
                    }
                }
                touched.Add(path);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Undo (Rezept zuruecksetzen) fehlgeschlagen: " + path, ex);
            }
        }
        // If nothing was restored, caches and display are left untouched.
        if (touched.Count == 0) return;

        _thumbnails.EvictPaths(touched);
        _preloader.Reset();
        await NoteFilesChangedAsync();
        // In the grid, eviction and the rescan are enough; in the loupe, the current image is
        // decoded again only if it was restored.
        if (_isGridMode) return;

        var cur = _nav.Current;
        if (cur != null && touched.Any(p => string.Equals(p, cur.Path, StringComparison.OrdinalIgnoreCase)))
            await RefreshCurrentDecodeAsync(cur, false);
    }

    internal Dictionary<string, string?> CaptureRecipeState(IEnumerable<string> paths)
    {
        var state = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
            state[path] = _recipeStore.Read(EditCopyNaming.RecipePath(path));
        return state;
    }

    public async Task RemoveLivingEditAsync()
    {
        var targets = LivingEditTargets();
        if (targets.Count == 0) return;

        if (_isGridMode)
        {
            var confirm = ConfirmRemoveEditsRequested;
            // Confirmation is asked only in the grid; in the loupe the single current image is
            // removed directly.
            if (confirm != null && !confirm(targets.Count)) return;
        }

        // The snapshot is taken before anything is deleted, so undo can rewrite and re-render each
        // recipe.
        var undoState = CaptureRecipeState(targets.Select(t => t.Path));
        // Room for two files per image: its recipe and its render.
        var files = new List<string>(targets.Count * 2);
        foreach (var target in targets)
        {
            files.Add(EditCopyNaming.RecipePath(target.Path));
            var render = SavedRenderPathFor(target);
            if (render != null) files.Add(render);
        }

        // Files are deleted off the UI thread; the cache and display work after it continues in
        // the caller's context.
        await Task.Run(() =>
        {
            foreach (var file in files) _recipeStore.Delete(file);
        });

        _thumbnails.EvictPaths(targets.Select(e => e.Path).ToList());
        _preloader.Reset();
        await NoteFilesChangedAsync();

        if (!_isGridMode)
        {
            var cur = _nav.Current;
            if (cur != null && targets.Any(t => string.Equals(t.Path, cur.Path, StringComparison.OrdinalIgnoreCase)))
                await RefreshCurrentDecodeAsync(cur, false);
        }

        // The undo step is pushed only after deletion and refresh are done, and the status line
        // gives the number of images.
        PushRecipeUndo(L.S.Verb_RemoveEdit, undoState);
        StatusRight = string.Format(L.S.Edit_RecipeRemoved_Fmt, targets.Count);
    }

    // ── EXIF ─────────────────────────────────────────────────────
    private bool NeedsExifRead(string folder, string file, long mtime)
        => !_exifStore.IsKnown(folder, file, mtime);

    private void RaiseFullResReady(BitmapSource bmp) => FullResReady?.Invoke(bmp);

    private ExifValues? GetExifValues(ImageEntry e)
        => _exifStore.TryGet(e.FolderPath, e.FileName, out var cached) ? cached : null;

    private bool CanShowExifPanel() => Settings.ExifEnabled;

    // ── Kommandos ────────────────────────────────────────────────
    private bool HasMyPicturesPath() => MyPicturesPath != null;

    private void NavigateNext() => Navigate(+1);
    private bool CanNavigateInLoupe() => !_isGridMode;
    private void NavigatePrevious() => Navigate(-1);
    private bool CanStepInLoupe() => !_isGridMode;

    private void GoToFirstImage()
    {
        // A running slideshow jumps within its own subset; compare mode ignores the command;
        // otherwise the image is applied only when Home reports a move.
        if (Slideshow.IsActive)
        {
            Slideshow.SetPos(0);
            return;
        }
        if (IsCompareMode) return;
        if (_nav.Home()) ApplyCurrent(false, "Init");
    }

    private bool IsLoupeActive() => !_isGridMode;

    private void GoToLastImage()
    {
        // The slideshow's last position is SubsetCount - 1.
        if (Slideshow.IsActive)
        {
            Slideshow.SetPos(Slideshow.SubsetCount - 1);
            return;
        }
        if (IsCompareMode) return;
        if (_nav.End()) ApplyCurrent(false, "Init");
    }

    private bool IsLoupeView() => !_isGridMode;
    private bool HasCurrentImage() => _nav.Current != null;
    private bool HasCurrentEntry() => _nav.Current != null;
    private void ToggleRecursive() => Recursive = !Recursive;
    private void ToggleRatingBar() => IsRatingBarVisible = !IsRatingBarVisible;
    private bool IsNotInEditMode() => !_isEditMode;
    private void ToggleAutoAdvance() => AutoAdvanceEnabled = !AutoAdvanceEnabled;
    private void ToggleSortPopup() => IsSortPopupOpen = !IsSortPopupOpen;

    private void ExitSlideshowToGrid()
    {
        Slideshow.Exit();
        IsGridMode = true;
        GridScrollToSelectionRequested?.Invoke();
    }

    private void ShowLoupeFromGrid()
    {
        // With the secondary display active, the grid stays and only scrolls to the selection.
        if (_isSecondaryDisplayActive)
        {
            GridScrollToSelectionRequested?.Invoke();
            return;
        }
        // When edit mode cannot be left, the view stays as it is, but focus is still requested.
        if (!TryLeaveEditForLoupe())
        {
            FocusRequested?.Invoke();
            return;
        }
        IsGridMode = false;
        FocusRequested?.Invoke();
    }

    private bool HasSelectionOrCurrent() => _nav.Current != null || Selection.HasAny;
    private bool HasGridItems() => _isGridMode && GridItems.Count > 0;
    private bool HasSelection() => Selection.HasAny;
    private void UndoLast() => UndoLastAsync();
    private bool CanUndo() => _undoStack.Count > 0;

    private void FocusFolderTree()
    {
        // From the loupe with the tree hidden, the grid is shown first, since the tree may only
        // become visible there.
        if (!IsFolderPanelVisible && !_isGridMode)
        {
            ShowGridCommand.Execute(null);
            if (!IsFolderPanelVisible) return;
            // Focus is deferred to Background priority so it runs after work queued at higher
            // priority, and visibility is checked again when it runs.
            _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (IsFolderPanelVisible) FocusTreeRequested?.Invoke();
            }));
            return;
        }
        if (IsFolderPanelVisible) FocusTreeRequested?.Invoke();
    }

    private void ToggleFolderTree()
    {
        // The grid and the loupe each keep their own tree visibility; the command is ignored while
        // editing.
        if (_isEditMode) return;
        if (_isGridMode)
            _treePanelVisibleInGrid = !_treePanelVisibleInGrid;
        else
            _treePanelVisibleInLoupe = !_treePanelVisibleInLoupe;
        SyncTreeVisibility();
    }

    private bool CanBrowseFolders() => !_isEditMode;

    private async void OnBreadcrumbSelected(BreadcrumbSegment? seg)
    {
        if (seg is null) return;
        // The session is reset and the library root is set first; the folder is then loaded only
        // if RootPath still differs from the chosen segment, and otherwise just the breadcrumbs
        // are rebuilt.
        ResetEphemeralSession();
        await SetLibraryRootAsync(seg.Path);
        if (!string.Equals(seg.Path, RootPath, StringComparison.OrdinalIgnoreCase))
            LoadRootAsync(seg.Path, null, "Init");
        else
            RebuildBreadcrumbs();
    }

    private void ToggleHelp() => IsHelpVisible = !IsHelpVisible;
    private void ToggleSecondaryDisplay() => ToggleSecondaryDisplayRequested?.Invoke();
    private void CloseHelp() => IsHelpVisible = false;
    private void RequestFullscreen() => FullscreenRequested?.Invoke();
    private void RequestSettings() => SettingsRequested?.Invoke();
    private void RequestAbout() => AboutRequested?.Invoke();
    /// <summary>
    /// Export needs a selection or a narrowed filter, and no export already running.
    /// </summary>
    private bool CanExport() => (Selection.HasAny || Filter.IsNarrowed) && !IsExporting;
    private void CancelExport() => _exportCts?.Cancel();
    private bool CanImport() => !IsImporting;
    private void CancelImport() => _importCts?.Cancel();
    private bool CanCopy() => (_nav.Current != null || Selection.HasAny) && !IsCopying;
    private void ClearCache() => ClearCacheAsync();
    private void ToggleExifPanel() => IsExifPanelVisible = !IsExifPanelVisible;
    private void CloseExifPanel() => IsExifPanelVisible = false;
    private void ToggleHistogram() => IsHistogramVisible = !IsHistogramVisible;
    private bool HasMultipleImages() => _nav.Count >= 2;
    private bool IsInCompareMode() => IsCompareMode;
    private bool CanExitCompareMode() => IsCompareMode;
}
