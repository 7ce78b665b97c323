using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Navigation;
using FlashView.Infrastructure.Raw;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel
{
    // ---------------- Compare ----------------

    /// <summary>
    /// Compare mode: the reference is pinned, the candidate beside it is the current image and
    /// moves with navigation.
    /// </summary>
    public bool IsCompareMode => _compare.HasValue;

    public Visibility CompareVisibility => IsCompareMode ? Visibility.Visible : Visibility.Collapsed;

    public bool CompareCandidateOnLeft => _candidateOnLeft;

    public string CompareReferencePath => _referenceImagePath;

    public BitmapSource ReferenceImage
    {
        get => _referenceImage;
        private set
        {
            if (ReferenceEquals(_referenceImage, value)) return;
            _referenceImage = value;
            OnChanged();
        }
    }

    private void ToggleCompare()
    {
        if (IsCompareMode)
        {
            ExitCompare();
            return;
        }
        if (_filtered.Count < 2 || _nav.Current is null)
        {
            StatusLeft = L.S.Status_CompareNeedsTwo;
            return;
        }
        if (Slideshow.IsActive) Slideshow.Exit();
        if (_isGridMode) IsGridMode = false;
        // The current image becomes the reference.
        _compare = CursorAt(_nav.CurrentIndex);
        NotifyCompareChanged();
        ApplyCompareCursor();
    }

    /// <summary>
    /// The cursor pinned at <paramref name="reference"/> with the candidate after it, or before it
    /// at the end of the list.
    /// </summary>
    private CompareCursor CursorAt(int reference)
    {
        var start = new CompareCursor(reference, reference);
        var cursor = CompareNavigation.StepCandidate(start, 1, _filtered.Count);
        return cursor == start ? CompareNavigation.StepCandidate(start, -1, _filtered.Count) : cursor;
    }

    private void ExitCompare()
    {
        if (_compare is null) return;
        _compare = null;
        CtsExt.Clear(ref _referenceCts);
        _referenceImagePath = null;
        ReferenceImage = null;
        CompareReferenceReview = new ReviewMetadata();
        OnChanged(nameof(CompareReferencePath));
        NotifyCompareChanged();
    }

    private void NotifyCompareChanged()
    {
        OnChanged(nameof(IsCompareMode));
        OnChanged(nameof(CompareVisibility));
        OnChanged(nameof(CanEnterEditMode));
        OnChanged(nameof(CanToggleEditMode));
        OnChanged(nameof(CanEditExternally));
        OnChanged(nameof(CanEscalateFullRes));
        CompareLayoutChanged?.Invoke();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Shows the cursor: the candidate as current image, the reference beside it.</summary>
    private void ApplyCompareCursor()
    {
        if (_compare is not { } cursor) return;
        if (cursor.Candidate != _nav.CurrentIndex && _nav.MoveTo(cursor.Candidate))
        {
            BeginNavSession();
            ApplyCurrent();
        }
        var reference = _filtered[cursor.Reference];
        if (!string.Equals(reference.Path, _referenceImagePath, StringComparison.OrdinalIgnoreCase)) LoadReference(reference);
    }

    private void LoadReference(ImageEntry entry)
    {
        _referenceImagePath = entry.Path;
        OnChanged(nameof(CompareReferencePath));
        CompareReferenceReview = _reviews.GetCached(entry.Path) ?? new ReviewMetadata();
        var ct = CtsExt.Replace(ref _referenceCts).Token;
        if (_preloader.TryGetPreview(entry.Path, out var cached))
        {
            ReferenceImage = cached;
            return;
        }
        // The thumbnail stands in until the preview is decoded.
        ReferenceImage = _thumbnails.TryGetBitmap(entry.Path, out var thumb) ? thumb : null;
        int? width = ScreenFitWidth > 0 ? ScreenFitWidth : null;
        _ = Task.Run(async () =>
        {
            try
            {
                var decoded = await _decoder.DecodeAsync(RenderBinding.DecodeSourceFor(entry), width, ct).ConfigureAwait(false);
                var bmp = (BitmapSource)decoded.NativeSource;
                await _dispatcher.InvokeAsync(() =>
                {
                    if (!ct.IsCancellationRequested && string.Equals(_referenceImagePath, entry.Path, StringComparison.OrdinalIgnoreCase))
                        ReferenceImage = bmp;
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppLog.Warn("Compare: reference not decoded: " + entry.Path, ex);
            }
        });
    }

    public async Task RequestReferenceFullResAsync()
    {
        if (_compare is not { } cursor || cursor.Reference >= _filtered.Count) return;
        var entry = _filtered[cursor.Reference];
        await _preloader.LoadFullResAsync(entry, s => StatusRight = s, bmp =>
        {
            if (string.Equals(_referenceImagePath, entry.Path, StringComparison.OrdinalIgnoreCase)) ReferenceFullResReady?.Invoke(bmp);
        });
    }

    /// <summary>
    /// The list changed under compare mode: the reference is found again by path, and the
    /// candidate keeps the current image. Compare ends when the reference is gone.
    /// </summary>
    private void ResyncCompareAfterRebuild()
    {
        if (_compare is null) return;
        var reference = _referenceImagePath is null ? -1 : IndexInFiltered(_referenceImagePath);
        if (reference < 0 || _filtered.Count < 2)
        {
            ExitCompare();
            ApplyCurrent();
            return;
        }
        var cursor = _nav.CurrentIndex == reference ? CursorAt(reference) : new CompareCursor(reference, _nav.CurrentIndex);
        _compare = cursor;
        _nav.Reposition(cursor.Candidate);
        if (!string.Equals(_nav.Current?.Path, _stagePath, StringComparison.OrdinalIgnoreCase)) ApplyCurrent();
        ApplyCompareCursor();
    }

    /// <summary>
    /// Makes the other pane the active one: the two images swap roles and the candidate moves to
    /// the reference's side, so each image stays where it is on screen.
    /// </summary>
    private void SwitchActiveSide()
    {
        if (_compare is not { } cursor) return;
        _candidateOnLeft = !_candidateOnLeft;
        OnChanged(nameof(CompareCandidateOnLeft));
        _compare = new CompareCursor(cursor.Candidate, cursor.Reference);
        ApplyCompareCursor();
        CompareLayoutChanged?.Invoke();
    }

    // ---------------- Export, import, copy ----------------

    public bool IsExporting
    {
        get => _isExporting;
        private set
        {
            if (!Set(ref _isExporting, value)) return;
            OnChanged(nameof(ExportProgressVisibility));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public Visibility ExportProgressVisibility => _isExporting ? Visibility.Visible : Visibility.Collapsed;

    public bool IsImporting
    {
        get => _isImporting;
        private set
        {
            if (!Set(ref _isImporting, value)) return;
            OnChanged(nameof(ImportProgressVisibility));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public Visibility ImportProgressVisibility => _isImporting ? Visibility.Visible : Visibility.Collapsed;

    public bool IsCopying
    {
        get => _isCopying;
        private set
        {
            if (!Set(ref _isCopying, value)) return;
            OnChanged(nameof(CopyProgressVisibility));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public Visibility CopyProgressVisibility => _isCopying ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Exports the images as JPEGs in the background; edited images export their rendered look
    /// under the original's name.
    /// </summary>
    public async Task RunExportAsync(IReadOnlyList<string> paths, ExportOptions options)
    {
        if (IsExporting || paths.Count == 0) return;
        var ct = CtsExt.Replace(ref _exportCts).Token;
        IsExporting = true;
        try
        {
            var progress = new Progress<(int Done, int Total)>(p => StatusRight = string.Format(L.S.Export_Progress_Fmt, p.Done, p.Total));
            var summary = await new ExportService(_decoder).ExportAsync(ExportSourcesFor(paths), options, progress, ct, paths);
            StatusLeft = string.Format(L.S.Export_Summary_Fmt, summary.Exported, summary.Renamed, summary.Failed);
        }
        catch (OperationCanceledException)
        {
            StatusLeft = L.S.Export_Cancelled;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Export failed", ex);
            StatusLeft = ex.Message;
        }
        finally
        {
            IsExporting = false;
            StatusRight = "";
        }
    }

    /// <summary>
    /// Copies a card into the library; null when cancelled or failed. Files that land in the
    /// listed folder show up at once.
    /// </summary>
    public async Task<ImportSummary?> RunImportAsync(ImportOptions options)
    {
        if (IsImporting) return null;
        var ct = CtsExt.Replace(ref _importCts).Token;
        IsImporting = true;
        try
        {
            var progress = new Progress<(int done, int total)>(p => StatusRight = string.Format(L.S.Import_Progress_Fmt, p.done, p.total));
            var summary = await Task.Run(() => new CardImportService().ImportAsync(options, progress, null, ct), ct);
            StatusLeft = string.Format(L.S.Import_Summary_Fmt, summary.Copied, summary.Skipped, summary.Failed);
            // The folders the import created can lie below the open folder even when the destination lies above it.
            if (summary.Copied > 0 && !string.IsNullOrEmpty(RootPath) && summary.CreatedFolders.Any(f => PathScope.IsSameOrUnder(f, RootPath)))
                RescanCurrentFolderFilesOnly(false);
            return summary;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Import failed", ex);
            StatusLeft = ex.Message;
            return null;
        }
        finally
        {
            IsImporting = false;
            StatusRight = "";
        }
    }

    /// <summary>Ejects the card the import read from, through the shell's Eject verb.</summary>
    public Task TryEjectSourceAsync(string sourceRoot) => Task.Run(() =>
    {
        try
        {
            var drive = Path.GetPathRoot(sourceRoot);
            var shellType = Type.GetTypeFromProgID("Shell.Application");
            if (string.IsNullOrEmpty(drive) || shellType is null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            // Namespace 17 is "This PC", where drives are listed.
            shell.NameSpace(17).ParseName(drive).InvokeVerb("Eject");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Eject failed: " + sourceRoot, ex);
        }
    });

    /// <summary>Copies the images with their companions (sidecars, recipes, renders) into a folder.</summary>
    public async Task RunCopyToFolderAsync(IReadOnlyList<string> paths, string targetDir, bool verify)
    {
        if (IsCopying || paths.Count == 0) return;
        var ct = CtsExt.Replace(ref _copyCts).Token;
        IsCopying = true;
        try
        {
            var progress = new Progress<(int done, int total)>(p => StatusRight = string.Format(L.S.Copy_Progress_Fmt, p.done, p.total));
            var summary = await Task.Run(() => new CardImportService().CopyToFolderAsync(new CopyToFolderOptions(paths, targetDir, verify), progress, ct), ct);
            StatusLeft = string.Format(L.S.Copy_Summary_Fmt, summary.Copied, summary.Skipped, summary.Failed);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Warn("Copy to folder failed", ex);
            StatusLeft = ex.Message;
        }
        finally
        {
            IsCopying = false;
            StatusRight = "";
        }
    }

    // ---------------- Caches ----------------

    /// <summary>Empties the preview, thumbnail, rating and EXIF caches, in memory and on disk.</summary>
    public async Task ClearCacheAsync()
    {
        _preloader.Reset();
        await _thumbnails.ClearAllAsync();
        await _thumbCache.Clear();
        _ratingsCache?.PurgeAll();
        _exifStore.PurgeAll();
        _folderCache.Clear();
        RestartThumbPipelineAfterCacheInvalidation();
        StatusLeft = L.S.Settings_CacheCleared;
    }

    // ---------------- Rendering edits ----------------

    /// <summary>
    /// Renders <paramref name="recipe"/> of <paramref name="sourcePath"/> into a JPEG at
    /// <paramref name="targetPath"/>: straighten, crop, redactions, noise reduction, LUT, vignette
    /// and sharpening at full resolution. RAW sources are developed with the recipe's settings.
    /// The render carries the source's review.
    /// </summary>
    private async Task RenderRecipeToFileAsync(string sourcePath, EditRecipe recipe, string targetPath, Lut3D? lut, BitmapSource? fullDecode, RawEditSession? rawSession, ReviewMetadata review)
    {
        var folder = Path.GetDirectoryName(sourcePath) ?? ".";
        recipe = recipe.RealignTo(CurrentFileOrientation(ProbeEntry(sourcePath, folder)));
        await Task.Run(async () =>
        {
            BitmapSource source;
            if (recipe.Raw is { } raw)
            {
                if (rawSession is not null)
                {
                    source = rawSession.RenderFullResBitmap(raw);
                }
                else
                {
                    using var session = RawEditSession.Open(sourcePath);
                    source = session.RenderFullResBitmap(raw);
                }
            }
            else
            {
                source = fullDecode ?? (BitmapSource)(await _decoder.DecodeAsync(sourcePath, null).ConfigureAwait(false)).NativeSource;
            }
            if (Math.Abs(recipe.Angle) > 0.0001) source = RotateFull(source, recipe.Angle);
            if (recipe.Crop.HasValue || Math.Abs(recipe.Angle) > 0.0001)
                source = CropBitmap(source, EffectiveCropRectFor(source.PixelWidth, source.PixelHeight, recipe.Crop, recipe.Angle), source.PixelWidth, source.PixelHeight);
            var g = recipe.Grade;
            BakeAndWriteJpeg(source, lut, (float)g.NrChroma, (float)g.NrLuma, (float)g.Sharpen, (float)g.Structure, (float)g.Vignette,
                MapRegionsFor(recipe, source.PixelWidth), recipe.RedactStyle, (float)recipe.RedactStrength, targetPath);
        }).ConfigureAwait(true);
        if (review.Rating is not null || review.ColorLabel is not null || review.IsPicked == true || review.IsRejected == true)
            _reviews.Set(targetPath, review);
    }

    /// <summary>"Save copy" in edit mode: the working result goes to the next free {name}_editN.jpg.</summary>
    private async Task ExportEditCopyCoreAsync()
    {
        if (_nav.Current is not { } entry) return;
        EditStatusText = null;
        var target = NextEditCopyPath(entry.Path);
        try
        {
            var full = _isRawEdit ? null : await DecodeFullAsync(entry.Path);
            await RenderRecipeToFileAsync(entry.Path, CaptureRecipe(entry), target, _isRawEdit ? ComposeLookOnly() : _editComposedLut,
                full, _isRawEdit ? _rawSession : null, CurrentReview);
            _redactSavedByExport = _redactRegions.Count > 0;
            _editNeedsFileRescan = true;
            EditStatusText = string.Format(L.S.Edit_ExportSaved_Fmt, Path.GetFileName(target));
            EditStatusIsError = false;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Edit: copy not saved: " + target, ex);
            EditStatusText = string.Format(L.S.Edit_ExportFailed_Fmt, ex.Message);
            EditStatusIsError = true;
        }
    }
}
