/*
 * Batch-applies a saved look to the selected images or, with no selection, to the current image,
 * and commits changed application settings. The look path writes one recipe per source, renders
 * the edited copy beside it, records the prior recipe JSON for one undo step and reports progress
 * in the status bar. The settings path saves the new values, adjusts EXIF-dependent sorting and
 * filtering, and rebuilds the thumbnail pipeline when the cache location or thumbnail edge
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Navigation;
using FlashView.Core.Raw;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, ISlideshowHost, IGridSelectionHost, IRootPrefsHost
{
    /// <summary>
    /// Wendet einen Look (Grade-Snapshot) auf die Auswahl bzw. das aktuelle Bild an: Recipe schreiben,
    /// Kopie rendern, Undo-Eintrag ablegen. RAW-Quellen bekommen den Grade ohne Grundregler.
    /// </summary>
    private async Task ApplyLookToSelectionAsync(EditGradeSnapshot snap)
    {
        if (_isEditMode) return;

        List<string> paths;
        // With no selection the current image is the only target; with no current image either,
        // the empty check below ends the method.
        if (!Selection.HasAny)
        {
            var current = _nav.Current;
            paths = current == null ? new List<string>() : new List<string> { current.Path };
        }
        else
        {
            paths = Selection.Snapshot().ToList();
        }
        if (paths.Count == 0) return;

        // A snapshot naming a look that resolves to index 0 is treated as missing: only a status
        // message is shown and nothing is written.
        if (snap.LookName.Length > 0 && ResolveLookIndex(snap.LookName) == 0)
        {
            StatusLeft = string.Format(L.S.Edit_LookMissing_Fmt, snap.LookName);
            return;
        }

        var grade = GradeFromSnapshot(snap);
        if (grade == EditGradeData.Neutral) return;

        // Captured before any write so it serves both the confirmation count and the undo entry.
        var previous = CaptureRecipeState(paths);
        if (_isGridMode)
        {
            var confirm = ConfirmApplyLookRequested;
            if (confirm != null)
            {
                // Counts targets whose stored recipe already holds a non-neutral grade, so the
                // prompt can report how many grades get replaced; a false answer cancels the whole
                // batch.
                int alreadyGraded = previous.Values.Count(json =>
                {
                    var existingRecipe = RecipeStore.Deserialize(json);
                    return existingRecipe != null && GradeFromSnapshot(SnapshotFromRecipe(existingRecipe)) != EditGradeData.Neutral;
                });
                if (!confirm(paths.Count, alreadyGraded)) return;
            }
        }

        var undoState = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lut = ComposeLutFromSnapshot(snap);
        // Develop (RAW) sources get the same grade with the six basic sliders zeroed, plus a LUT
        // composed from the snapshot with those sliders zeroed.
        var rawGrade = grade with
        {
            Brightness = 0d,
            Contrast = 0d,
            Saturation = 0d,
            Warmth = 0d,
            Highlights = 0d,
            Shadows = 0d,
        };
        var rawLut = ComposeLutFromSnapshot(snap with
        {
            Brightness = 0d,
            Contrast = 0d,
            Saturation = 0d,
            Warmth = 0d,
            Highlights = 0d,
            Shadows = 0d,
        });

        int done = 0;
        int failed = 0;
        int blocked = 0;
        foreach (var path in paths)
        {
            try
            {
                bool isDevelop = RawDevelopSupport.IsDevelopSource(path);
                string recipePath = EditCopyNaming.RecipePath(path);
                string? json = _recipeStore.Read(recipePath);
                var existing = json != null ? RecipeStore.Deserialize(json) : null;
                // An existing recipe keeps its other settings and only swaps Grade and Raw;
                // without one, a fresh recipe is named after the source file.
                var recipe = (existing ?? EditRecipe.Empty(Path.GetFileName(path))) with
                {
                    Grade = isDevelop ? rawGrade : grade,
                    Raw = isDevelop ? LivingRawDevelop(existing?.Raw, ref snap) : existing?.Raw,
                };
                string target = Path.Combine(Path.GetDirectoryName(path) ?? ".", recipe.Target);
                // A new recipe never overwrites a file already sitting at its target name; such
                // paths count as blocked and get no undo entry.
                if (existing == null && _recipeStore.FileExists(target))
                {
                    blocked++;
                    AppLog.Warn("Batch-Preset übersprungen, Zielname belegt: " + target);
                    continue;
                }

                // Only written paths enter the undo state, holding the previous JSON or null when
                // none was captured.
                undoState[path] = previous.GetValueOrDefault(path);
                _recipeStore.Write(recipePath, RecipeStore.Serialize(recipe));
                await RenderRecipeToFileAsync(path, recipe, target, isDevelop ? rawLut : lut, null, null,
                    _reviews.GetCached(path) ?? new ReviewMetadata());
                done++;
            }
            catch (Exception ex)
            {
                // A failure is logged and counted, and the batch continues with the next path.
                failed++;
                AppLog.Warn("Batch-Preset fehlgeschlagen: " + path, ex);
            }
            StatusLeft = string.Format(L.S.Edit_BatchLookProgress_Fmt, done, paths.Count);
        }

        await NoteFilesChangedAsync();
        PushRecipeUndo(L.S.Verb_ApplyLook, undoState);
        // No problems gives the plain message; only blocked files gives the blocked message, e.g.
        // done 5, blocked 2; any failure reports done and failed plus blocked, e.g. done 5, failed
        // 1, blocked 1 shows 5 and 2.
        StatusLeft = failed + blocked == 0
            ? string.Format(L.S.Edit_BatchLookDone_Fmt, done)
            : blocked > 0 && failed == 0
                ? string.Format(L.S.Edit_BatchLookBlocked_Fmt, done, blocked)
                : string.Format(L.S.Edit_BatchLookDoneWithErrors_Fmt, done, failed + blocked);
    }

    /// <summary>
    /// Übernimmt geänderte Einstellungen, speichert sie und baut bei geändertem Cache-Ort oder
    /// Thumbnail-Kante die Thumbnail-Pipeline neu auf.
    /// </summary>
    public async Task ApplySettingsAsync(AppSettings updated)
    {
        // Both flags must be computed before the new values are copied over, since afterwards the
        // old values are gone.
        bool cacheBaseChanged = !string.Equals(Settings.ResolvedCacheBase, updated.ResolvedCacheBase, StringComparison.OrdinalIgnoreCase);
        bool thumbEdgeChanged = Settings.ThumbEdge != updated.ThumbEdge;

        Settings.CacheBasePath = updated.CacheBasePath;
        Settings.GridColumns = updated.GridColumns;
        Settings.SingleWindow = updated.SingleWindow;
        Settings.CloudPreviewCount = updated.CloudPreviewCount;
        Settings.DefaultGroupByShoot = updated.DefaultGroupByShoot;
        Settings.DefaultShootDepth = updated.DefaultShootDepth;
        Settings.SlideshowIntervalSeconds = updated.SlideshowIntervalSeconds;
        Settings.ColorLabelFormat = updated.ColorLabelFormat;
        Settings.ThumbEdge = updated.ThumbEdge;
        // Read before ExifEnabled is overwritten, so it is true only for an off-to-on switch.
        bool exifTurnedOn = updated.ExifEnabled && !Settings.ExifEnabled;
        Settings.ExifEnabled = updated.ExifEnabled;
        Settings.DefaultSortMode = CoerceSortMode(updated.DefaultSortMode);
        _thumbCache?.PersistExif = updated.ExifEnabled;
        Settings.Save();
        OnChanged("ExifEnabled");

        SetCloudMode(updated.CloudMode);
        SortMode = updated.DefaultSortMode;
        ShootDepth = updated.DefaultShootDepth;

        // With EXIF off, an EXIF-date sort is passed through CoerceSortMode, EXIF facets are
        // cleared, the filter is reapplied only if one was active, and dirty EXIF data is flushed
        // on a background task.
        if (!Settings.ExifEnabled)
        {
            if (SortNeedsExifDate(_sortMode))
                SortMode = CoerceSortMode(_sortMode);
            bool hadExifFilter = Filter.HasExifFilter;
            Filter.ClearExifFacets();
            if (hadExifFilter)
                ApplyFilter();
            Task.Run(() => _exifStore.FlushDirty());
        }
        else if (exifTurnedOn)
        {
            // Switching EXIF on syncs the EXIF cache and restarts thumbnail workers if any entries
            // are loaded.
            SyncExifCacheAtCommit();
            if (_entries.Count > 0)
                _thumbnails.RestartWorkers();
        }

        GridColumns = updated.GridColumns;

        if (!(cacheBaseChanged | thumbEdgeChanged)) return;

        // New roots and edge are set first, then the preloader is reset and thumbnails cleared
        // before the pipeline restarts.
        if (cacheBaseChanged)
        {
            _thumbCache?.SetRoot(updated.ResolvedCacheBase);
            _ratingsCache?.UpdateCacheBase(updated.ResolvedCacheBase);
            _exifStore.UpdateCacheBase(updated.ResolvedCacheBase);
        }
        if (thumbEdgeChanged)
            _thumbCache?.SetEdge(updated.ThumbEdge);

        _preloader.Reset();
        await _thumbnails.ClearAllAsync();
        RestartThumbPipelineAfterCacheInvalidation();
    }

    internal interface IPresetPersistence
    {
        string Load();
        void Save(string json);
    }

    /// <summary>
    /// Batch code treats a null Read result as no existing recipe and uses FileExists to detect
    /// occupied target names.
    /// </summary>
    public interface IRecipePersistence
    {
        string? Read(string recipePath);
        void Write(string recipePath, string json);
        void Delete(string recipePath);
        bool FileExists(string path);
    }
}
