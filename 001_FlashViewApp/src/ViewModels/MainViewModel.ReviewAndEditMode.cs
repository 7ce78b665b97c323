/*
 * Implements the undo of review and recipe snapshots, the single-key review changes (rating,
 * colour label, pick, reject), clipboard copies and the edit-mode lifecycle of the viewer.
 * Entering edit mode sets up the tool flags, the look and the recipe, then swaps in a larger base
 * image in the background. SwapEditBase and RegenerateGeometry derive the shown image from a
 * pinned source: the source is rotated by the straighten angle, the rotation is cached, and the
 * result is cut to the committed normalized crop. The derived images (_geomSource, _nrBaseImage,
 * _preCommitImage, the rotation cache) are shared fields that each base swap clears and
 * ExitEditMode restores from. During the before-preview, any new base is only stashed so the
 * untouched image stays on screen.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;

namespace FlashView.App.ViewModels;

/// <summary>The single view-model driving the viewer: navigation, current-image loading, thumbnails, chrome state.</summary>
public sealed partial class MainViewModel : ViewModelBase, ISlideshowHost, IGridSelectionHost, IRootPrefsHost
{
    /// <summary>
    /// Takes the entry at the front of the undo list and removes it before any awaits, so a second
    /// undo never sees the same entry.
    /// </summary>
    internal async Task UndoLastAsync()
    {
        // An empty undo list makes this a no-op.
        if (_undoStack.Count == 0) return;
        var entry = _undoStack.First!.Value;
        _undoStack.RemoveFirst();

        // Bei Look/Crop-Snapshots die alten Entwicklungseinstellungen ZUERST wiederherstellen, danach die Bewertungen.
        if (entry.PreviousRecipes is { Count: > 0 } recipes)
            await RestoreRecipesAsync(recipes);

        // The gate is taken only after the recipes are restored and is released in the finally
        // block, even if a step below throws.
        await _batchGate.WaitAsync();
        try
        {
            // Each saved review goes back into the store and onto the matching thumbnail tile,
            // when the grid holds one for that path.
            foreach (var kv in entry.Previous)
            {
                _reviews.Set(kv.Key, kv.Value);
                if (_thumbnails.TryGetItem(kv.Key, out var t)) t.Review = kv.Value;
            }

            // Auch die Mehrfachauswahl des Snapshots wiederherstellen.
            Selection.ResetTo(entry.Selection);

            // The position before the restore decides below whether the image must be reloaded or
            // only its review refreshed.
            var beforePath = _nav.Current?.Path;
            var focusPath = entry.FocusPath;

            // With a filter on, a restored review can move images into or out of the filtered
            // list, so navigation is rebuilt around the snapshot's focus path, or else the current
            // path.
            if (Filter.IsActive)
            {
                // Bewertung aufgehoben → je nach Filter fällt das Bild raus oder rein.
                var beforeCount = _filtered.Count;
                RebuildNav(focusPath ?? beforePath);
                OnChanged(nameof(FilterStatus));
                OnChanged(nameof(FilterEmptyVisibility));
                // Only a change in the filtered count marks the grid dirty; in grid mode the
                // thumbnails are merged and the restored reviews are applied to them.
                if (_filtered.Count != beforeCount)
                {
                    _gridDirty = true;
                    if (_isGridMode) { LoadThumbnailsAsync(RebuildStrategy.Merge); _thumbnails.ApplyReviews(_reviews); }
                }
            }
            else if (focusPath is not null && !string.Equals(beforePath, focusPath, StringComparison.OrdinalIgnoreCase))
            {
                // Without a filter, the view jumps only if the focus path differs from the current
                // one; a path missing from the filtered list leaves the position unchanged.
                var idx = _filtered.FindIndex(e => string.Equals(e.Path, focusPath, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) _nav.MoveTo(idx);
            }

            // Position unverändert → das dekodierte Bild bleibt stehen, nur die Bewertung wird nachgezogen.
            if (!string.Equals(_nav.Current?.Path, beforePath, StringComparison.OrdinalIgnoreCase))
                ApplyCurrent();
            else if (_nav.Current?.Path is { } keptPath)
                CurrentReview = _reviews.GetCached(keptPath) ?? new ReviewMetadata();
            // The grid's focused tile follows the restored focus.
            if (_isGridMode) SyncGridSelection();

            // Im Vergleichsmodus auch die Bewertung des Referenzbildes nachziehen.
            if (IsCompareMode && _referenceImagePath is { } refPath)
                CompareReferenceReview = _reviews.GetCached(refPath) ?? new ReviewMetadata();

            // Zählung: bei Look-Snapshots die Rezepte, sonst die Bewertungen.
            var restoredCount = entry.PreviousRecipes?.Count ?? entry.Previous.Count;
            // The count is the number of recipes when the snapshot has any, otherwise the number
            // of reviews; for example, three restored reviews select the plural format with 3.
            StatusLeft = restoredCount == 1
                ? string.Format(Localization.L.S.Status_Undone_Fmt, entry.Verb)
                : string.Format(Localization.L.S.Status_UndoneMultiple_Fmt, entry.Verb, restoredCount);
        }
        finally { _batchGate.Release(); }
    }

    // Reine Reviewänderungen.
    private static ReviewMetadata WithRating(ReviewMetadata r, int stars) => new()
    {
        Rating = stars > 0 ? Math.Clamp(stars, 1, 5) : null,
        ColorLabel = r.ColorLabel, IsPicked = r.IsPicked, IsRejected = r.IsRejected,
    };

    /// <summary>
    /// An empty colour clears the label, and picking the label already set toggles it off: for
    /// example, current "red" plus "red" gives null, while current "red" plus "blue" gives "blue".
    /// </summary>
    private static ReviewMetadata WithColorLabel(ReviewMetadata r, string color) => new()
    {
        Rating = r.Rating,
        ColorLabel = string.IsNullOrEmpty(color) ? null : r.ColorLabel == color ? null : color,
        IsPicked = r.IsPicked, IsRejected = r.IsRejected,
    };

    /// <summary>
    /// Pick and reject exclude each other: toggling pick always clears reject, and a second pick
    /// removes the pick again.
    /// </summary>
    private static ReviewMetadata WithPickToggled(ReviewMetadata r) => new()
    {
        Rating = r.Rating, ColorLabel = r.ColorLabel,
        IsPicked = r.IsPicked == true ? null : true, IsRejected = null,
    };

    /// <summary>
    /// Mirror of the pick toggle: rejecting clears any pick, and a repeated reject removes the
    /// reject flag.
    /// </summary>
    private static ReviewMetadata WithRejectToggled(ReviewMetadata r) => new()
    {
        Rating = r.Rating, ColorLabel = r.ColorLabel,
        IsPicked = null, IsRejected = r.IsRejected == true ? null : true,
    };

    /// <summary>
    /// A value of zero or less clears the rating and uses the clear verb; WithRating clamps other
    /// values to 1–5, so 7 is stored as 5.
    /// </summary>
    private void SetRating(int stars) => Mutate(r => WithRating(r, stars), stars <= 0 ? Localization.L.S.Verb_ClearRating : string.Format(Localization.L.S.Verb_Rate_Fmt, stars), advance: true);
    private void SetColorLabel(string color) => Mutate(r => WithColorLabel(r, color), string.IsNullOrEmpty(color) ? Localization.L.S.Verb_ClearLabel : string.Format(Localization.L.S.Verb_Label_Fmt, LocalizeColor(color)), advance: true);
    private void TogglePick() => Mutate(WithPickToggled, Localization.L.S.Verb_Pick, advance: true);
    private void ToggleReject() => Mutate(WithRejectToggled, Localization.L.S.Verb_Reject, advance: true);
    /// <summary>
    /// Drops both flags but keeps the rating and the colour label.
    /// </summary>
    private void ClearFlags() => Mutate(r => new ReviewMetadata { Rating = r.Rating, ColorLabel = r.ColorLabel, IsPicked = null, IsRejected = null }, Localization.L.S.Verb_ClearFlags, advance: true);

    /// <summary>Kopiert das aktuelle Bild in die Windows-Zwischenablage.</summary>
    private async Task CopyImageAsync()
    {
        // Without a current image nothing is copied and no status changes.
        if (_nav.Current is not { } entry) return;
        try
        {
            // The image comes from the entry's decode source; success is reported on the right of
            // the status bar, and any exception is reported on the left with its message.
            await _clipboard.CopyImageAsync(Services.RenderBinding.DecodeSourceFor(entry));
            StatusRight = Localization.L.S.Status_ImageCopied;
        }
        catch (Exception ex) { StatusLeft = string.Format(Localization.L.S.Status_ClipboardError_Fmt, ex.Message); }
    }

    private async Task CopyPathAsync()
    {
        // Same pattern as the image copy, but only the file path goes to the clipboard.
        if (_nav.Current is not { } entry) return;
        try
        {
            await _clipboard.CopyPathAsync(entry.Path);
            StatusRight = Localization.L.S.Status_PathCopied;
        }
        catch (Exception ex) { StatusLeft = string.Format(Localization.L.S.Status_ClipboardError_Fmt, ex.Message); }
    }

    /// <summary>
    /// Each change of CurrentImage also re-raises EmptyHintVisibility, so the empty-state hint
    /// follows the shown image.
    /// </summary>
    protected override void OnChanged([CallerMemberName] string? name = null)
    {
        base.OnChanged(name);
        if (name == nameof(CurrentImage)) OnChanged(nameof(EmptyHintVisibility));
    }

    // ===== Editiermodus =====

    public bool IsEditMode => _isEditMode;
    /// <summary>
    /// The edit toolbar and the filter bar are always in opposite states.
    /// </summary>
    public Visibility EditToolbarVisibility => _isEditMode ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FilterBarVisibility => _isEditMode ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>Wahr wenn der User gerade auf einem Bild in einem Editier-fähigen Zustand ist (weder Grid noch
    /// Dia-Show noch Vergleich). Steuert die Sichtbarkeit des Edit-Buttons in der Oben-bar.</summary>
    public bool CanEnterEditMode
        => IsLoupeMode
           && EditAllowedForCurrentState;

    /// <summary>
    /// Read live from the static licence service; bindings learn of a change only through
    /// RefreshEntitlement.
    /// </summary>
    public bool IsPro => FlashView.App.Services.License.LicenseService.IsPro;

    /// <summary>Editier-Modus ist immer sichtbar auf Bildern in einem Editier-fähigen Zustand, in
    /// diesem Modus stets klickbar zum Rausgehen.</summary>
    public bool CanToggleEditMode => _isEditMode || EditAllowedForCurrentState;

    /// <summary>Schaltet den Editiermodus um.</summary>
    public ICommand ToggleEditCommand => _toggleEditCommand ??= new RelayCommand(
        () => { ToggleEditFromAnywhere(); FocusRequested?.Invoke(); },
        () => CanToggleEditMode);

    /// <summary>Profi-Funktion: ohne Lizenz steht ein Hinweis in der Statuszeile.</summary>
    private bool DenyEditIfNotPro()
    {
        // Returns true when the action must be refused, after writing the licence hint to the
        // status bar.
        if (IsPro) return false;
        StatusLeft = Localization.L.S.License_EditIsPro;
        return true;
    }

    /// <summary>Nach einer Lizenzänderung die davon abhängigen Eigenschaften neu melden.</summary>
    public void RefreshEntitlement()
    {
        // These four properties depend on the licence and are re-raised so that bindings and
        // commands re-evaluate.
        OnChanged(nameof(IsPro));
        OnChanged(nameof(CanApplyToSelection));
        OnChanged(nameof(CanApplyLookToSelection));
        OnChanged(nameof(CanEditExternally));
    }

    /// <summary>Wahr wenn ein Bild da ist, der Vergleichsmodus nicht aktiv ist und die Dia-Show
    /// nicht läuft.</summary>
    private bool EditAllowedForCurrentState
        => !IsCompareMode && !Slideshow.IsActive && _nav.Current is not null;
    /// <summary>Wahr wenn der User in einem Editier-fähigen Zustand ist und das Bild nicht im Vergleichs-
    /// Layout steht.</summary>
    public bool EditAllowedFromGrid => EditAllowedForCurrentState;

    /// <summary>Editiermodus betreten. Tritt stillschweigend aus, wenn der Zustand nicht editier-fähig oder der Modus
    /// bereits aktiv ist.</summary>
    public void EnterEditMode()
    {
        // Also refuses when the state allows no editing, such as compare mode, a running slideshow
        // or no current image.
        if (_isEditMode || !CanEnterEditMode) return;
        // Checked separately because a caller can reach this method without the greyed-out button.
        if (!IsPro) return; // Schutz auch für Aufrufe am verdunkelten Knopf vorbei
        _isEditMode = true;
        // The touched-paths set is per session; ExitEditMode evicts those thumbnails.
        _editTouchedPaths.Clear();
        EditStatusText = null;
        // EditLastTool enables at most one tool: 1 crop, 2 straighten, 3 redact; any other value
        // leaves all three off.
        _isEditCropActive = Settings.EditLastTool == 1;
        _isEditStraightenActive = Settings.EditLastTool == 2;
        _isEditRedactActive = Settings.EditLastTool == 3;
        _isEditAdjustActive = Settings.EditAdjustOpen;
        // The stored style is clamped to 0–2 before the cast, so an out-of-range setting of 5
        // becomes 2.
        _redactStyle = (Core.Editing.RedactStyle)Math.Clamp(Settings.EditRedactStyle, 0, 2);
        _redactStrength = Settings.EditRedactStrength;
        // CanEnterEditMode has already required a current entry.
        var entry = _nav.Current!;

        // Datei-Typ-Trenner: RAW (cr2/cr3/nef/arw/…) vs. aufbereitet (alles andere).
        _isRawEdit = Core.Raw.RawDevelopSupport.IsDevelopSource(entry.Path);
        _editSourceOrientation = CurrentFileOrientation(entry);
        // The RAW look tables of an earlier session are dropped so that none carry over.
        _rawTailLut = null; _rawLookOnlyLut = null; _rawTailLookLut = null; _rawTailBakedIntoView = false;
        // RAW oder gespeichertes Fertigbild: auf den Quell-Decode warten.
        AwaitsSourceDecode = _isRawEdit || ShowsSavedRender(entry);
        // The grade is reset and the LUT rebuilt before the entry's recipe is loaded on top of
        // them.
        ResetEditGrade();
        RebuildEditLut();
        LoadRecipeOnEnter(entry);
        // The ScheduleNrPreview pass is queued only when the loaded settings include a spatial
        // effect.
        if (HasSpatialEffect) ScheduleNrPreview();
        // Bindings are updated before any background decode starts.
        OnEditModeChanged();
        if (_isRawEdit)
        {
            // Started without awaiting; EnterEditMode returns at once.
            OpenRawEditSessionAsync(entry);
        }
        else
        {
            // A pending source decode forces a re-decode; otherwise the shown width decides.
            var needsDecode = _awaitsSourceDecode;
            // Nicht-RAW aber die angezeigte Basis ist deutlich kleiner als die Quelle: neu dekodieren.
            if (!needsDecode && CurrentImage is { } eb && ScreenFitWidth > 0)
            {
                // The reference width is the fit width, capped at the native width when that is
                // known.
                var refColW = TryGetNativeSize(entry.Path, out var nw, out var nh) ? Math.Min(ScreenFitWidth, nw) : ScreenFitWidth;
                // Re-decodes unless the shown base is at least 9/8 of the reference: with fit 1920
                // and native 4000 the threshold is 2160, so a 1920-wide base is decoded again.
                needsDecode = eb.PixelWidth < refColW * 9 / 8;
            }
            // The task is discarded; failures of the upgrade step are logged inside
            // UpgradeEditBaseAsync.
            _ = PrepareEditBaseAsync(entry, needsDecode);
        }
    }

    private async Task PrepareEditBaseAsync(Core.Domain.ImageEntry entry, bool needsSourceDecode)
    {
        // The source re-decode is awaited first, so the full-resolution upgrade compares against
        // the fresh base.
        if (needsSourceDecode)
            await RefreshCurrentDecodeAsync(entry, true);
        await UpgradeEditBaseAsync(entry);
    }

    /// <summary>Hintergrund: Vollauflösung als Zoom-/Basisquelle für den Editiermodus.</summary>
    private async Task UpgradeEditBaseAsync(Core.Domain.ImageEntry entry)
    {
        // These checks are repeated after awaits because the mode or the current image may have
        // changed in the meantime.
        if (!_isEditMode || _isRawEdit) return;
        if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase)) return;
        // HEIF: kein zusätzliches Voll-Decode, die angezeigte Basis bleibt.
        if (Core.Navigation.SupportedFormats.IsHeif(entry.DisplayExtension))
            return;
        // Without a shown base there is nothing to compare against or replace.
        if (CurrentImage is not { } shownBase) return;
        // Angezeigte Basis schon (nahezu) so groß wie das Original — kein zweites Voll-Decode.
        if (TryGetNativeSize(entry.Path, out var nw, out var nh) && nw > 0 && nh > 0
            && Math.Max(shownBase.PixelWidth, shownBase.PixelHeight) >= Math.Max(nw, nh) * 9 / 8)
            return;
        try
        {
            // DecodeFullAsync reuses its one cached decode per path; because of
            // ConfigureAwait(false), the result is applied through the dispatcher.
            var full = await DecodeFullAsync(entry.Path).ConfigureAwait(false); // vorhandenes Voll-Decode wird wiederverwendet
            await _dispatcher.InvokeAsync(() =>
            {
                // State is checked again on the UI thread, since edit mode may have ended or the
                // image changed during the decode.
                if (!_isEditMode || _isRawEdit) return;
                if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase)) return;
                // The decode is applied only if its longest side exceeds that of the image now
                // shown.
                if (CurrentImage is { } preview && Math.Max(full.PixelWidth, full.PixelHeight) <= Math.Max(preview.PixelWidth, preview.PixelHeight))
                    return;
                // The status shows the new pixel size, for example "6000×4000".
                ApplyUpgradedEditBase(full, $"{full.PixelWidth}×{full.PixelHeight}");
            });
        }
        catch (Exception ex)
        {
            // On failure the fitted base stays in place and the error is only logged.
            Services.AppLog.Warn("Edit: Voll-Decode für die Zoom-Basis fehlgeschlagen (Fit bleibt): " + entry.Path, ex);
        }
    }

    private void ApplyUpgradedEditBase(BitmapSource full, string status) => SwapEditBase(full, status);

    /// <summary>Ersetzt die Editier-Basis; während der Vorher-Ansicht wird sie nur vorgemerkt.</summary>
    private void SwapEditBase(BitmapSource next, string status, bool regionsInNextBase = false)
    {
        // Regions are held in pixels of the base, so they are carried to the new base's size and
        // keep their place on the image (a quarter turn has already carried them into the turned
        // base). A recipe left unchanged stays so: its baseline is taken again at the end.
        var rescale = !regionsInNextBase && _redactRegions.Count > 0;
        // An edit that was unchanged before the rescale gets its baseline taken again at the end,
        // so the rescale does not count as an unsaved change.
        var unchanged = rescale && _recipeBaseline is not null && !HasUnsavedEditChanges;
        if (rescale)
        {
            var (width, height) = GeomSourceDims();
            // Regions are mapped out of the current source's pixels into display coordinates (no
            // angle, full-frame crop) and back into buffer coordinates at the next base's width.
            _redactRegions = Core.Editing.RedactGeometry.ListToBuffer(Core.Editing.RedactGeometry.ListToDisplay(
                _redactRegions, width, height, 0d, new Core.Editing.CropRect(0d, 0d, width, height)), next.PixelWidth);
        }
        // During the before-preview the new base is only stashed; the unedited image stays on
        // screen.
        if (_beforePreviewActive)
        {
            _beforePreviewStash = next;
        }
        else
        {
            // EditBaseSwapping is raised before CurrentImage changes.
            EditBaseSwapping?.Invoke();
            CurrentImage = next;
        }
        // All images derived from the old base are dropped, so RegenerateGeometry pins the new
        // base afresh.
        _geomSource = null;
        _nrBaseImage = null;
        _preCommitImage = null;
        _straightenBakedAngle = 0d;
        _rotatedCache = null;
        _rotatedCacheSource = null;
        // NaN never matches any angle in the cache check, so the next rotation is always computed
        // again.
        _rotatedCacheAngle = double.NaN;
        StatusRight = status;
        // The new base is then cropped and rotated, or only its preview base is reset.
        RegenerateGeometryOrPreview();
        if (unchanged) _recipeBaseline = RecipeFingerprint(CaptureRecipe(_nav.Current!));
    }

    private void RegenerateGeometryOrPreview()
    {
        // Geometry is rebuilt only with a crop or an angle above 0.0001; otherwise the
        // noise-reduction base is reset and the region overlay redrawn.
        if (_cropN.HasValue || Math.Abs(_straightenAngle) > 0.0001)
        {
            RegenerateGeometry();
            return;
        }
        ResetNrPreviewBase();
        EditRedactRegionsChanged?.Invoke();
    }

    /// <summary>Editiermodus verlassen. Mit <paramref name="keepView"/> bleibt das angezeigte Bild samt Look stehen.</summary>
    public void ExitEditMode(bool keepView = false)
    {
        // Leaving is a no-op when edit mode is not active.
        if (!_isEditMode) return;
        _isEditMode = false;
        // Captured before _isRawEdit is cleared, because it decides below whether an uncropped
        // base is restored.
        var wasRawEdit = _isRawEdit;
        AwaitsSourceDecode = false;
        _isRawEdit = false;
        _rawSession?.Dispose();
        _rawSession = null;
        _rawBeforeImage = null;
        _rawTailLut = null; _rawLookOnlyLut = null; _rawTailLookLut = null; _rawTailBakedIntoView = false;
        _isEditCropActive = false;
        _isEditRedactActive = false;
        _isEditStraightenActive = false;
        _straightenAngle = 0d;
        _straightenBakedAngle = 0d;
        _straightenLive = false;
        // Angle 0 and scale 1 remove any live straighten transform from the view.
        EditStraightenTransformChanged?.Invoke(0d, 1d);
        _redactRegions.Clear();
        _redactSavedByExport = false;
        EditCropRect = null;
        EditStatusText = null;
        _beforePreviewActive = false;
        _beforePreviewStash = null;
        _beforePreviewShown = null;

        // Ungeschnittene Basis zurück in die Ansicht (nicht bei RAW).
        var restore = wasRawEdit ? null : _geomSource ?? _preCommitImage ?? _nrBaseImage;
        // The restore candidate was read from these fields just above, so they can now be cleared.
        _geomSource = null;
        _rotatedCache = null;
        _rotatedCacheSource = null;
        _rotatedCacheAngle = double.NaN;
        _preCommitImage = null;
        // With keepView the edited, cropped image stays on screen.
        if (restore is not null && !keepView) CurrentImage = restore;
        _nrBaseImage = null;
        _editFullDecode = null;
        _cropN = null;
        HasUnsavedEdit = false;

        // With keepView, a LUT or a vignette above 0.0001 marks the current path as carrying a
        // leftover look; otherwise the look is dropped and listeners receive null.
        if (keepView)
        {
            var hasLook = _editComposedLut is not null || Math.Abs(_editVignette) > 0.0001;
            _leftoverLookPath = hasLook ? _nav.Current?.Path : null;
        }
        else
        {
            _editComposedLut = null;
            _leftoverLookPath = null;
            EditLutChanged?.Invoke(null);
        }
        UpdateHistogram();
        OnEditModeChanged();
        // Thumbnails of files touched in this session are evicted so that the grid reloads them.
        if (_editTouchedPaths.Count > 0)
        {
            _thumbnails.EvictPaths(_editTouchedPaths);
            _editTouchedPaths.Clear();
            _gridDirty = true;
        }
        // Files written while editing (a saved copy, a rotation) are listed once edit mode ends.
        if (_editNeedsFileRescan) RescanCurrentFolderFilesOnly(false);
        // Goes back to the grid if the edit session was started from there.
        ReturnToGridIfEntered();
    }

    /// <summary>
    /// Raises every binding that depends on the edit mode and ends with a command requery, so
    /// CanExecute checks such as ToggleEditCommand's are refreshed.
    /// </summary>
    private void OnEditModeChanged()
    {
        OnChanged(nameof(IsEditMode));
        OnChanged(nameof(IsLoupeActive));
        OnChanged(nameof(IsRawEdit));
        OnChanged(nameof(SrgbToolsEnabled));
        OnChanged(nameof(RawTintVisibility));
        OnChanged(nameof(EditBrightnessLabelText));
        OnChanged(nameof(EditToolbarVisibility));
        OnChanged(nameof(EditStatusVisibility));
        OnChanged(nameof(FilterBarVisibility));
        OnChanged(nameof(RatingBarVisibility));
        OnChanged(nameof(IsEditCropActive));
        OnChanged(nameof(EditCropOptionsVisibility));
        OnChanged(nameof(IsEditRedactActive));
        OnChanged(nameof(EditRedactOptionsVisibility));
        OnChanged(nameof(EditRedactStrength));
        OnChanged(nameof(EditRedactStyleIsBlur));
        OnChanged(nameof(EditRedactStyleIsBlack));
        OnChanged(nameof(EditRedactStyleIsMosaic));
        OnChanged(nameof(EditRedactStrengthEnabled));
        OnChanged(nameof(IsEditAdjustActive));
        OnChanged(nameof(EditPanelVisibility));
        OnChanged(nameof(IsEditStraightenActive));
        OnChanged(nameof(EditStraightenOptionsVisibility));
        OnChanged(nameof(EditStraightenAngle));
        OnChanged(nameof(CanRotateCurrent));
        OnChanged(nameof(CanExportEditCopy));
        InvalidateUnsavedEditChanges();
        OnChanged(nameof(CanCommitEditCrop));
        OnChanged(nameof(CanCopyEditGrade));
        OnChanged(nameof(CanSaveEditPreset));
        OnChanged(nameof(CanPasteEditGrade));
        OnChanged(nameof(CanApplyLookToSelection));
        SyncTreeVisibility();
        CommandManager.InvalidateRequerySuggested();
    }

    private void EnsureGeomSource()
    {
        // The geometry source is pinned only once per base: the noise-reduction base if present,
        // otherwise the shown image.
        _geomSource ??= _nrBaseImage ?? CurrentImage;
    }

    private Core.Editing.CropRect EffectiveCropRect(double frameW, double frameH)
        => EffectiveCropRect(frameW, frameH, _straightenAngle);

    private Core.Editing.CropRect EffectiveCropRect(double frameW, double frameH, double angle)
        => EffectiveCropRectFor(frameW, frameH, _cropN, angle);

    /// <summary>Normierter Zuschnitt in Pixeln; bei Drehung so weit verkleinert, dass er in das gedrehte Bild passt.</summary>
    private static Core.Editing.CropRect EffectiveCropRectFor(double frameW, double frameH, Core.Editing.CropRect? cropN, double angle)
    {
        // The normalized crop is scaled to the frame; with no crop the whole frame is used.
        var rect = cropN is { } n
            ? new Core.Editing.CropRect(n.X * frameW, n.Y * frameH, n.Width * frameW, n.Height * frameH)
            : new Core.Editing.CropRect(0d, 0d, frameW, frameH);
        // At a scale below 1 the rect shrinks about its centre: 1000×800 centred at (600,500) with
        // scale 0.9 becomes 900×720 at (150,140).
        var scale = Core.Editing.StraightenMath.FitScaleInRotated(frameW, frameH, angle, rect.CenterX, rect.CenterY, rect.Width, rect.Height);
        if (scale >= 1d) return rect;
        var w = rect.Width * scale;
        var h = rect.Height * scale;
        return new Core.Editing.CropRect(rect.CenterX - w / 2d, rect.CenterY - h / 2d, w, h);
    }

    /// <summary>
    /// Rebuilds the shown image from the pinned source: rotation first, then the effective crop.
    /// </summary>
    private void RegenerateGeometry()
    {
        EnsureGeomSource();
        if (_geomSource is null) return;
        var image = _geomSource;
        if (Math.Abs(_straightenAngle) > 0.0001)
        {
            // The rotation is reused only for the same source object and an angle equal within
            // 1e-9.
            if (_rotatedCache is not null && ReferenceEquals(_rotatedCacheSource, _geomSource) && Math.Abs(_rotatedCacheAngle - _straightenAngle) < 1e-9)
            {
                image = _rotatedCache;
            }
            else
            {
                image = RotateFull(image, _straightenAngle);
                _rotatedCache = image;
                _rotatedCacheSource = _geomSource;
                _rotatedCacheAngle = _straightenAngle;
            }
        }
        if (_cropN.HasValue || Math.Abs(_straightenAngle) > 0.0001)
        {
            // The crop is sized on the rotated image, so it is shrunk to fit inside the turned
            // frame.
            var rect = EffectiveCropRect(image.PixelWidth, image.PixelHeight);
            // The reference size equals the image size here, so CropBitmap does not rescale the
            // rect.
            image = CropBitmap(image, rect, image.PixelWidth, image.PixelHeight);
        }
        // The angle now lives in the pixels, so the live transform is reset to angle 0 and scale
        // 1.
        _straightenLive = false;
        _straightenBakedAngle = _straightenAngle;
        EditStraightenTransformChanged?.Invoke(0d, 1d);
        // Set before CurrentImage changes so that the next image change skips the histogram
        // update.
        _skipHistogramOnNextImageChange = true;
        CurrentImage = image;
        EditRedactRegionsChanged?.Invoke();
        ResetNrPreviewBase();
    }

    /// <summary>Rechnet den Live-Rahmen (in Anzeige-Koordinaten) in den normierten Zuschnitt der Quelle um.</summary>
    private Core.Editing.CropRect FoldLiveRectIntoCropN(Core.Editing.CropRect live, double refW, double refH)
    {
        // The live rect is relative to the shown crop: with a 4000×3000 source and no prior crop,
        // a (100,50,400,300) rect on a 1000×750 view gives (0.1, 0.0667, 0.4, 0.4). A prior crop
        // is composed in through the effective rect.
        var (srcW, srcH) = GeomSourceDims();
        var effective = EffectiveCropRect(srcW, srcH);
        var x = effective.X + live.X / refW * effective.Width;
        var y = effective.Y + live.Y / refH * effective.Height;
        var w = live.Width / refW * effective.Width;
        var h = live.Height / refH * effective.Height;
        return new Core.Editing.CropRect(x / srcW, y / srcH, w / srcW, h / srcH);
    }

    private void DiscardLiveCropRect()
    {
        // Listeners are told only when a live rect existed.
        if (EditCropRect is null) return;
        EditCropRect = null;
        EditCropResetRequested?.Invoke();
    }

    public bool HasUnsavedEdit
    {
        get => _hasUnsavedEdit;
        private set
        {
            // Set returns true only on an actual change; export availability depends on this flag.
            if (Set(ref _hasUnsavedEdit, value))
                OnChanged(nameof(CanExportEditCopy));
        }
    }

    /// <summary>
    /// If no handler is attached, TryLeaveEditForLoupe treats the exit as a discard.
    /// </summary>
    public event Func<EditExitChoice>? ConfirmDiscardEditRequested;

    private async Task SaveThenGoToGridAsync()
    {
        // The save starts before the switch to the grid and is awaited afterwards.
        var save = SaveAndExitEditAsync();
        IsGridMode = true;
        await save;
    }

    /// <summary>Fragt bei ungespeicherten Änderungen nach; true wenn der Editiermodus verlassen wurde.</summary>
    private bool TryLeaveEditForLoupe()
    {
        if (!_isEditMode) return true;
        // The user is asked only when there are unsaved changes and a handler exists.
        var choice = HasUnsavedEditChanges && ConfirmDiscardEditRequested is { } confirm
            ? confirm()
            : EditExitChoice.Discard;
        if (choice == EditExitChoice.Stay) return false;
        _editReturnToGrid = false;
        // Saving exits later and asynchronously, so the method still reports that edit mode was
        // not left.
        if (choice == EditExitChoice.Save)
        {
            _ = SaveAndExitEditAsync();
            return false;
        }
        ExitEditMode();
        return true;
    }

    public async Task CommitEditCropAsync()
    {
        // Requires a committable live rect and a current image.
        if (!CanCommitEditCrop || _nav.Current is null) return;
        await Task.CompletedTask;
        EditStatusText = null;
        var entry = _nav.Current!;
        EnsureGeomSource();
        var live = EditCropRect!.Value;
        // The reference size falls back to the shown image, and then to 1, which avoids a division
        // by zero when folding.
        var refW = _editCropRefWidth > 0 ? _editCropRefWidth : CurrentImage?.PixelWidth ?? 1;
        var refH = _editCropRefHeight > 0 ? _editCropRefHeight : CurrentImage?.PixelHeight ?? 1;
        // The pre-commit image is pinned only on the first commit, so undo and exit see the
        // original base.
        _preCommitImage ??= _nrBaseImage ?? CurrentImage;
        // Repeated commits compose, because folding goes through the already effective crop.
        _cropN = FoldLiveRectIntoCropN(live, refW, refH);
        HasUnsavedEdit = true;
        EditCropRect = null;
        EditCropResetRequested?.Invoke();
        _stagePath = entry.Path;
        RegenerateGeometry();
        OnChanged(nameof(CanExportEditCopy));
        InvalidateUnsavedEditChanges();
    }

    public bool UndoEditCommit()
    {
        // Returns false when there is no committed crop to undo.
        if (_cropN is null) return false;
        _cropN = null;
        HasUnsavedEdit = false;
        OnChanged(nameof(CanExportEditCopy));
        InvalidateUnsavedEditChanges();
        _preCommitImage = null;
        EditCropRect = null;
        // Regenerating keeps any straighten angle, so the image is rotated but uncropped.
        RegenerateGeometry();
        return true;
    }

    /// <summary>Voll-Decode der Quelle; pro Pfad einmal, danach aus dem Zwischenspeicher.</summary>
    private async Task<BitmapSource> DecodeFullAsync(string path)
    {
        // A single-entry cache keyed by a case-insensitive path; decoding another path replaces
        // it.
        if (_editFullDecode is { } cached && string.Equals(cached.Item1, path, StringComparison.OrdinalIgnoreCase))
            return cached.Item2;
        var decoded = (BitmapSource)(await _decoder.DecodeAsync(path, null)).NativeSource;
        _editFullDecode = (path, decoded);
        return decoded;
    }

    private static BitmapSource CropBitmap(BitmapSource src, Core.Editing.CropRect rect, int refWidth, int refHeight)
    {
        // The rect is rescaled when it was measured on another size: a rect on 1000×750 applied to
        // a 4000×3000 source is scaled by 4 on both axes.
        if (refWidth > 0 && refHeight > 0 && (refWidth != src.PixelWidth || refHeight != src.PixelHeight))
        {
            var sx = (double)src.PixelWidth / refWidth;
            var sy = (double)src.PixelHeight / refHeight;
            rect = new Core.Editing.CropRect(rect.X * sx, rect.Y * sy, rect.Width * sx, rect.Height * sy);
        }
        var (x, y, w, h) = Core.Editing.CropMath.ToPixelRect(rect, src.PixelWidth, src.PixelHeight);
        var cropped = new CroppedBitmap(src, new Int32Rect(x, y, w, h));
        // Frozen so the WPF bitmap can be used from other threads.
        cropped.Freeze();
        return cropped;
    }

    /// <summary>
    /// Export is offered when any edit differs from neutral: a crop, a look, noise reduction,
    /// sharpening, structure, a vignette, redactions or a straighten angle.
    /// </summary>
    public bool CanExportEditCopy
        => _isEditMode && _nav.Current is not null
           && (HasCommittedCrop || _editComposedLut is not null || _editNrChroma > 0d || _editNrLuma > 0d || _editSharpen > 0d
               || _editStructure > 0d || Math.Abs(_editVignette) > 0.0001 || _redactRegions.Count > 0 || Math.Abs(_straightenAngle) > 0.0001);

    private void ArmPeekViewKeep(BitmapSource? from, BitmapSource? to)
    {
        // A change in pixel size is announced as a base swap; otherwise it is announced as a
        // noise-reduction image swap.
        _beforePreviewChangesResolution = from is not null && to is not null
            && (from.PixelWidth != to.PixelWidth || from.PixelHeight != to.PixelHeight);
        if (_beforePreviewChangesResolution)
        {
            EditBaseSwapping?.Invoke();
            return;
        }
        EditNrImageSwapping?.Invoke();
    }

    /// <summary>Vorher-Ansicht: zeigt das unbearbeitete Bild, bis die Ansicht wieder beendet wird.</summary>
    public void BeginBeforePreview()
    {
        // Ignored outside edit mode or while the preview is already showing.
        if (!_isEditMode || _beforePreviewActive) return;
        _beforePreviewActive = true;
        if (_isRawEdit && _rawSession is not null)
        {
            // For RAW, the embedded preview is decoded once and kept until edit mode ends.
            _rawBeforeImage ??= _rawSession.DecodeEmbeddedPreview();
            if (_rawBeforeImage is not null && !ReferenceEquals(_rawBeforeImage, CurrentImage))
            {
                // The edited image is stashed so that ending the preview can put it back.
                _beforePreviewStash = CurrentImage;
                _beforePreviewShown = _rawBeforeImage;
                ArmPeekViewKeep(CurrentImage, _rawBeforeImage);
                CurrentImage = _rawBeforeImage;
            }
            return;
        }
        // Outside RAW, the before image is the unedited base; if it is already shown, nothing is
        // swapped.
        var before = _geomSource ?? _nrBaseImage ?? CurrentImage;
        if (before is not null && !ReferenceEquals(before, CurrentImage))
        {
            _beforePreviewStash = CurrentImage;
            _beforePreviewShown = before;
            ArmPeekViewKeep(CurrentImage, before);
            CurrentImage = before;
        }
    }
}
