/*
 * Rotates image files on disk by rewriting their orientation tag, redecodes the current image for
 * display or as an edit base, switches the crop, redact and adjust tools, and tracks crop aspect
 * ratios. It also hands the current file to an external editor and reacts to folder-watcher
 * events, flattening changed PSDs and merging new files into the list. Edit state is captured as a
 * recipe whose serialized fingerprint is compared with a baseline taken on entry, which decides
 * whether anything needs saving. Disk work runs on pool threads, and every state change happens on
 * the UI dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Navigation;
using FlashView.Core.Raw;
using FlashView.Infrastructure.Imaging;
using Microsoft.Win32;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, ISlideshowHost, IGridSelectionHost, IRootPrefsHost
{
    /// Regler-Snapshot → Rezept-Grade-Daten.
    private static EditGradeData GradeFromSnapshot(EditGradeSnapshot s) =>
        new(s.LookName, s.Strength, s.BwFilter,
            s.Brightness, s.Contrast, s.Saturation, s.Warmth, s.Highlights, s.Shadows, s.NrChroma, s.NrLuma, s.Sharpen, s.Structure, s.Vignette);

    /// BGRA32-Pufferkopie einer Quelle. Konvertiert nichts, was schon BGRA32 ist.
    private static byte[] ToBgraBuffer(BitmapSource src, out int width, out int height)
    {
        // The stride is width × 4 bytes, so a 100×50 source yields a 20 000-byte buffer.
        width = src.PixelWidth; height = src.PixelHeight;
        var bgra = src.Format == PixelFormats.Bgra32
            ? src : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        var b = new byte[width * height * 4];
        bgra.CopyPixels(b, width * 4, 0);
        return b;
    }

    /// Rotiert die Datei selbst: zuerst die On-Disk-Orientation umschreiben, und nur
    /// bei Erfolg den Thumbnail-Cache invalidieren. Bei Fehlern bleibt die Datei
    /// unverändert.
    private bool RotateFileCore(string path, string extension,
                                string? renderPath, bool clockwise, out string? error)
    {
        // Any non-JPEG extension is treated as RAW here; the CR3 flag only selects the RAW reader
        // variant.
        bool jpeg = SupportedFormats.IsJpeg(extension);
        int current = jpeg
            ? OrientationWriter.ReadJpegOrientation(path)
            : OrientationWriter.ReadRawOrientation(path, SupportedFormats.IsCr3(extension));
        // The new tag is derived from the current EXIF orientation value, so repeated calls add up
        // quarter turns.
        var target = clockwise
            ? OrientationMath.RotateCw(current)
            : OrientationMath.RotateCcw(current);
        bool wrote = jpeg
            ? OrientationWriter.TryWriteJpegOrientation(path, target, out error)
            : OrientationWriter.TryWriteRawOrientation(path, target, out error);
        // On failure the thumbnail cache and the render are left untouched, and the writer's error
        // goes back to the caller.
        if (!wrote) return false;

        // The disk thumbnail, of a JPEG or of a RAW's embedded preview, shows the old orientation
        // and is dropped.
        // RAW-Vorschaubilder sind eingebettete JPEGs (TIFF-IFD0-Orientation).
        _thumbCache?.Remove(path);
        // The render is turned only after the source has been written, so the two cannot drift
        // apart on a failed source write.
        RotateRenderAlongside(renderPath, clockwise);
        return true;
    }

    /// Die bearbeitete Fassung soll aufrecht bleiben: ihre eigene
    /// Orientation um denselben Schritt mitdrehen und ihren Miniatur-Eintrag
    /// räumen. Best-effort.
    private void RotateRenderAlongside(string? renderPath, bool clockwise)
    {
        // A missing render is not an error; there is simply nothing to keep upright.
        if (renderPath == null || !File.Exists(renderPath)) return;
        int orientation = OrientationWriter.ReadJpegOrientation(renderPath);
        int target = clockwise
            ? OrientationMath.RotateCw(orientation)
            : OrientationMath.RotateCcw(orientation);
        // If the write fails, only a warning is logged and the render's cache entry is kept,
        // because its file still has its old orientation.
        if (!OrientationWriter.TryWriteJpegOrientation(renderPath, target, out var error))
        {
            AppLog.Warn("Rotate: Render nicht mitgedreht: " + renderPath + ": " + error);
            return;
        }
        _thumbCache?.Remove(renderPath);
    }

    /// Rotiert die Auswahl im Raster (ohne Auswahl die aktuelle Datei) um ein Viertel.
    public async Task RotateSelectionAsync(bool clockwise)
    {
        // Rotation from here works only in grid mode; any other view returns without doing
        // anything.
        if (!_isGridMode) return;
        // The selection snapshot is used if there is one; otherwise a one-element case-insensitive
        // set holds the current path; with neither, nothing happens.
        var paths = Selection.HasAny
            ? Selection.Snapshot()
            : _nav.Current is { } current
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { current.Path }
                : null;
        if (paths == null || paths.Count == 0) return;

        // The work list is built by walking _entries, so paths that are not in the list or are not
        // rotatable are dropped, and files are processed in list order.
        var work = new List<(string Path, string Extension, string? RenderPath)>(paths.Count);
        foreach (var e in _entries)
            if (paths.Contains(e.Path) && IsRotatable(e.Extension))
                work.Add((e.Path, e.Extension, e.RenderPath));
        if (work.Count == 0) return;

        var touched = new List<string>(work.Count);
        // All file writes run on a pool thread; touched is only read after this await completes.
        await Task.Run(() =>
        {
            foreach (var (path, extension, renderPath) in work)
            {
                if (RotateFileCore(path, extension, renderPath, clockwise, out var error))
                    touched.Add(path);
                else
                    AppLog.Warn("Batch-Rotate fehlgeschlagen: " + path + ": " + error);
            }
        });
        // If no file succeeded, thumbnails and the preloader are left alone.
        if (touched.Count == 0) return;

        // Only successfully written paths are reloaded. The preloader turns its in-memory bitmaps
        // by the same step instead of decoding them again, and the thumbnail pipeline is then
        // restarted.
        _thumbnails.ReloadPaths(touched);
        foreach (var path in touched)
            _preloader.RotateCached(path, clockwise);
        RestartThumbPipelineAfterCacheInvalidation();
    }

    /// Dekodiert das aktuelle Bild neu (bzw. nimmt ein größeres aus dem Vorrat) und
    /// setzt es als Anzeige oder als Bearbeitungsbasis.
    private async Task RefreshCurrentDecodeAsync(ImageEntry entry, bool requireEditMode = true)
    {
        BitmapSource bmp;
        try
        {
            // A non-positive ScreenFitWidth becomes null, so the decoder is called without a fit
            // width.
            int? fitWidth = ScreenFitWidth > 0 ? ScreenFitWidth : null;
            // Vorrat nur nehmen, wenn er größer ist als das, was gerade angezeigt wird.
            if (!ShowsSavedRender(entry)
                && !SupportedFormats.IsHeif(entry.DisplayExtension)
                && _preloader.TryGetDecoded(entry.Path, out var cached)
                && (CurrentImage is not { } shown
                    || Math.Max(cached.PixelWidth, cached.PixelHeight) > Math.Max(shown.PixelWidth, shown.PixelHeight)))
            {
                // The preloaded bitmap is used only when no saved render is shown, the file is not
                // HEIF, and its long edge beats what is on screen; for example, a cached 4000×2667
                // replaces a shown 1920×1280 because 4000 > 1920.
                bmp = cached;
                AppLog.Info($"EditRefresh cache-treffer path={Path.GetFileName(entry.Path)} "
                            + $"aus-vorrat={cached.PixelWidth}x{cached.PixelHeight}");
            }
            else
            {
                // ConfigureAwait(false) lets this continue off the UI thread, which is why every
                // state change below goes through the dispatcher.
                var decoded = await _decoder.DecodeAsync(entry.Path, fitWidth).ConfigureAwait(false);
                bmp = (BitmapSource)decoded.NativeSource;
            }
            // The result is applied on the UI thread and only if the user is still on the same
            // image.
            await _dispatcher.InvokeAsync(() =>
            {
                // Inzwischen ein anderes Bild: verwerfen.
                if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase))
                {
                    // The user navigated away during the decode, so the bitmap is dropped and any
                    // edit entry waiting on it is abandoned.
                    AbandonGatedEdit();
                    return;
                }
                // Callers pass requireEditMode = false to refresh a plain view, as
                // MergeNewFilesAsync does for a changed file shown in the loupe.
                if (requireEditMode && !_isEditMode) { AbandonGatedEdit(); return; }
                // Records which path the shown bitmap belongs to and clears the waiting flag
                // before the image is swapped.
                _stagePath = entry.Path;
                AwaitsSourceDecode = false;
                // Outside edit mode the bitmap becomes the displayed image; inside edit mode it
                // replaces the edit base and the LUT is published again for it.
                if (!_isEditMode)
                {
                    CurrentImage = bmp;
                    StatusRight = $"{bmp.PixelWidth}×{bmp.PixelHeight}";
                }
                else
                {
                    SwapEditBase(bmp, $"{bmp.PixelWidth}×{bmp.PixelHeight}");
                    PublishEditLut();
                }
            }).Task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any decode or dispatch failure is logged, and the waiting edit entry is abandoned on
            // the UI thread.
            AppLog.Warn("Rotate: Refresh-Decode fehlgeschlagen: " + entry.Path, ex);
            await _dispatcher.InvokeAsync(AbandonGatedEdit);
        }
    }

    /// Bricht einen auf den Quell-Dekode wartenden Bearbeitungseinstieg ab.
    private void AbandonGatedEdit()
    {
        // Acts only while an edit entry waits for the source decode; it then clears the flag and,
        // if edit mode is on, calls ExitEditMode with false.
        if (!_awaitsSourceDecode) return;
        AwaitsSourceDecode = false;
        if (_isEditMode) ExitEditMode(false);
    }

    /// Zuschnitt-Modus aktiv.
    public bool IsEditCropActive => _isEditCropActive;

    /// <summary>
    /// Visible only in edit mode with crop on; otherwise it is Hidden or Collapsed, depending on
    /// EditOptionsReserveWidth.
    /// </summary>
    public Visibility EditCropOptionsVisibility =>
        _isEditMode && _isEditCropActive ? Visibility.Visible : InactiveOptionsVisibility;

    /// Inaktive Optionsleisten: Breite reservieren (Hidden) oder ganz einklappen.
    private Visibility InactiveOptionsVisibility =>
        _editOptionsReserveWidth ? Visibility.Hidden : Visibility.Collapsed;

    /// <summary>
    /// Each option bar's inactive visibility depends on this flag, so the setter raises change
    /// notices for all three.
    /// </summary>
    internal bool EditOptionsReserveWidth
    {
        get => _editOptionsReserveWidth;
        set
        {
            if (_editOptionsReserveWidth == value) return;
            _editOptionsReserveWidth = value;
            OnChanged(nameof(EditCropOptionsVisibility));
            OnChanged(nameof(EditStraightenOptionsVisibility));
            OnChanged(nameof(EditRedactOptionsVisibility));
        }
    }

    /// <summary>
    /// Only stores the reference size; no change notice is raised.
    /// </summary>
    public void SetEditCropReference(int width, int height) {
        _editCropRefWidth = width; _editCropRefHeight = height;
    }

    public void ToggleEditCrop()
    {
        if (!_isEditMode) return;
        // Switching crop on first commits a pending straighten preview and turns straighten off,
        // so only one geometry tool is live at a time.
        bool turningToCrop = !_isEditCropActive;
        if (turningToCrop && _isEditStraightenActive) { CommitStraightenPreview(); SetStraightenActive(false); }
        _isEditCropActive = turningToCrop;
        // Leaving crop throws away the rectangle being dragged; a committed crop is not touched
        // here.
        if (!_isEditCropActive) DiscardLiveCropRect();
        // Crop and redact exclude each other, so turning crop on switches redact off.
        if (_isEditCropActive && _isEditRedactActive) SetRedactActive(false);
        OnChanged(nameof(IsEditCropActive));
        OnChanged(nameof(EditCropOptionsVisibility));
        RememberLastTool();
    }

    public bool IsEditRedactActive => _isEditRedactActive;

    public Visibility EditRedactOptionsVisibility =>
        _isEditMode && _isEditRedactActive ? Visibility.Visible : InactiveOptionsVisibility;

    /// <summary>
    /// Mirrors ToggleEditCrop: turning redact on commits straighten, then switches crop off and
    /// drops its live rectangle.
    /// </summary>
    public void ToggleEditRedact()
    {
        if (!_isEditMode) return;
        if (!_isEditRedactActive && _isEditStraightenActive) { CommitStraightenPreview(); SetStraightenActive(false); }
        SetRedactActive(!_isEditRedactActive);
        if (_isEditRedactActive && _isEditCropActive)
        {
            _isEditCropActive = false;
            DiscardLiveCropRect();
            OnChanged(nameof(IsEditCropActive));
            OnChanged(nameof(EditCropOptionsVisibility));
        }
        RememberLastTool();
    }

    private void SetRedactActive(bool active)
    {
        _isEditRedactActive = active;
        OnChanged(nameof(IsEditRedactActive));
        OnChanged(nameof(EditRedactOptionsVisibility));
    }

    public bool IsEditAdjustActive => _isEditAdjustActive;

    public Visibility EditPanelVisibility =>
        _isEditMode && _isEditAdjustActive ? Visibility.Visible : Visibility.Collapsed;

    public void ToggleEditAdjust()
    {
        if (!_isEditMode) return;
        // The open state is saved to settings right away, so it survives a restart.
        _isEditAdjustActive = !_isEditAdjustActive;
        Settings.EditAdjustOpen = _isEditAdjustActive;
        Settings.Save();
        OnChanged(nameof(IsEditAdjustActive));
        OnChanged(nameof(EditPanelVisibility));
    }

    public CropRect? EditCropRect
    {
        get => _editCropRect;
        set
        {
            // Nullable.Equals suppresses notices when nothing changed; a real change also
            // invalidates the cached unsaved-changes flag.
            if (Nullable.Equals(_editCropRect, value)) return;
            _editCropRect = value;
            OnChanged(nameof(EditCropRect));
            OnChanged(nameof(CanExportEditCopy));
            InvalidateUnsavedEditChanges();
            OnChanged(nameof(CanCommitEditCrop));
        }
    }

    public double? EditCropRatio { get; private set; }

    /// <summary>
    /// Every ratio flag is derived from EditCropRatio, so all of them are raised together.
    /// </summary>
    public void SetEditCropRatio(double? ratio)
    {
        EditCropRatio = ratio;
        OnChanged(nameof(EditCropRatio));
        OnChanged(nameof(CropRatioFreeActive));
        OnChanged(nameof(CropRatioOrigActive));
        OnChanged(nameof(CropRatio11Active));
        OnChanged(nameof(CropRatio32Active));
        OnChanged(nameof(CropRatio43Active));
        OnChanged(nameof(CropRatio169Active));
    }

    public double? EditCropOrigRatio { get; private set; }

    public void SetEditCropOrigRatio(int width, int height)
    {
        // The ratio is always long edge over short edge, so 6000×4000 and 4000×6000 both give 1.5;
        // a non-positive dimension gives null, so the original-ratio flag stays false.
        EditCropOrigRatio = width <= 0 || height <= 0
            ? null : Math.Max(width, height) / (double)Math.Min(width, height);
        OnChanged(nameof(CropRatioOrigActive));
    }

    /// <summary>
    /// Ratios are compared with a 1e-9 tolerance, so on a 3:2 source both the original and the 3:2
    /// flag are true at the same time.
    /// </summary>
    public bool CropRatioFreeActive => EditCropRatio == null;
    public bool CropRatioOrigActive => EditCropRatio is { } r
        && EditCropOrigRatio is { } o && Math.Abs(r - o) < 1e-9;
    public bool CropRatio11Active => EditCropRatio is { } r && Math.Abs(r - 1.0) < 1e-9;
    public bool CropRatio32Active => EditCropRatio is { } r && Math.Abs(r - 3.0 / 2.0) < 1e-9;
    public bool CropRatio43Active => EditCropRatio is { } r && Math.Abs(r - 4.0 / 3.0) < 1e-9;
    public bool CropRatio169Active => EditCropRatio is { } r && Math.Abs(r - 16.0 / 9.0) < 1e-9;

    /// Gefundene externe Editoren (lazy ermittelt, beim ersten Zugriff protokolliert).
    public IReadOnlyList<ExternalEditor> ExternalEditors
    {
        get
        {
            // The first access searches the configured paths and logs each editor found; later
            // accesses return the stored list.
            if (_externalEditors == null)
            {
                _externalEditors = ExternalEditorLocator.FindAll(Settings.EffectiveExternalEditorPaths);
                foreach (var ed in _externalEditors)
                    AppLog.Info($"Externer Editor: {ed.DisplayName} ({ed.ExePath})");
            }
            return _externalEditors;
        }
    }

    public static string ExternalEditLabelFor(ExternalEditor editor) =>
        string.Format(L.S.Menu_EditExternally_Fmt, editor.DisplayName);

    /// <summary>
    /// Needs Pro, at least one editor, a current image, and no edit mode, compare mode or running
    /// slideshow.
    /// </summary>
    public bool CanEditExternally =>
        IsPro && ExternalEditors.Count > 0 && !IsEditMode && !IsCompareMode
        && !Slideshow.IsActive && _nav.Current != null;

    /// <summary>
    /// Created once. Execute starts the handover without awaiting it, and CanExecute re-reads
    /// CanEditExternally each time.
    /// </summary>
    public ICommand EditExternallyCommand =>
        _editExternallyCommand ??= new RelayCommand<ExternalEditor>(
            ed => _ = EditExternallyAsync(ed),
            _ => CanEditExternally);

    /// Übergibt die aktuelle Datei an einen externen Editor (ohne Angabe: den ersten
    /// gefundenen), nimmt die Übergabedatei in die Liste auf und springt hin.
    public async Task EditExternallyAsync(ExternalEditor? editor = null)
    {
        // Checked again because this public method can be called without going through the
        // command.
        if (!CanEditExternally) return;
        var entry = _nav.Current;
        if (entry == null) return;
        // With no editor given, the first one found is used; with none found, nothing happens.
        editor ??= ExternalEditors.FirstOrDefault();
        if (editor == null) return;
        StatusLeft = string.Format(L.S.Status_HandingOver_Fmt, editor.DisplayName);
        // EXIF values from the store go along when present; otherwise null is passed.
        var exif = _exifStore.TryGet(entry.FolderPath, entry.FileName, out var exifVals) ? exifVals : null;
        // The handover runs on a pool thread; ConfigureAwait(true) brings the status updates back
        // to the UI context.
        var result = await Task.Run(() => ExternalEditService.Handover(
            entry, editor, exif)).ConfigureAwait(true);
        if (!result.Ok)
        {
            StatusLeft = string.Format(L.S.Status_HandoverFailed_Fmt, result.Error ?? "");
            return;
        }
        StatusLeft = string.Format(L.S.Status_HandedOver_Fmt,
                                   Path.GetFileName(result.HandoverPath), editor.DisplayName);
        // Eigene Übergabe merken, damit ihr Watcher-Echo nicht als Rückgabe zählt.
        _ownHandoverPath = result.HandoverPath;
        // The handover file's write stamp is kept so that a watcher event with this same stamp is
        // treated as an echo, while a later save by the editor changes the stamp and counts as a
        // return.
        _ownHandoverStamp = StampOf(result.HandoverPath);
        // Die frische Datei sofort aufnehmen und hinspringen.
        await MergeNewFilesAsync().ConfigureAwait(true);
        // Navigating only after the merge ensures the new file is already in _filtered, where
        // GoToPath looks it up.
        GoToPath(result.HandoverPath);
    }

    /// Ordner neu einlesen (nur Dateien) und auf den laufenden Rescan warten; ist die geänderte
    /// Datei das Bild in der Lupe, wird es neu dekodiert (der Merge zeigt nur einen neuen Pfad neu an).
    private async Task MergeNewFilesAsync(string? changedPath = null)
    {
        // Starts a files-only rescan and waits for the task it stored; cancellation is swallowed,
        // so the method still goes on.
        RescanCurrentFolderFilesOnly();
        var t = _rescanTask;
        if (t is not null)
        {
            try { await t.ConfigureAwait(true); }
            catch (OperationCanceledException) { }
        }
        // Redecoding happens only in the loupe and only when the changed path is the current
        // image, compared case-insensitively.
        if (!_isGridMode && _nav.Current is { } cur && string.Equals(cur.Path, changedPath, StringComparison.OrdinalIgnoreCase))
            await RefreshCurrentDecodeAsync(cur, false);
    }

    private void GoToPath(string path)
    {
        // A path that is not in the filtered list leaves navigation unchanged.
        var idx = _filtered.FindIndex(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return;
        // Move, then start a navigation session, then apply the entry; ApplyCurrent is called with
        // false.
        _nav.MoveTo(idx);
        BeginNavSession();
        ApplyCurrent(false);
    }

    /// Beobachtet den geladenen Ordner auf Änderungen; ohne Ordner wird kein Watcher angelegt.
    private void SyncPsdWatcher(string? folderPath)
    {
        // The watcher is created on the first non-null folder; once it exists, Watch is called
        // even with a null folder.
        if (_psdWatcher == null)
        {
            if (folderPath == null) return;
            _psdWatcher = new PsdFolderWatcher(OnPsdChangedOffThread);
        }
        _psdWatcher.Watch(folderPath, _recursive);
    }

    /// Watcher-Ereignis (Fremd-Thread) auf den UI-Faden heben.
    private void OnPsdChangedOffThread(string psdPath) =>
        _            = _dispatcher.InvokeAsync(() => OnPsdChangedAsync(psdPath));

    /// Änderung abarbeiten (auf dem UI-Faden): Miniatur und Vorrat auffrischen, bei
    /// PSDs die Flachversion erzeugen lassen und den Ordner neu einlesen.
    private async Task OnPsdChangedAsync(string psdPath, int attempt = 0)
    {
        // Umbenannt/gelöscht inzwischen → der jeweilige Merge meldet das.
        if (!File.Exists(psdPath)) return;
        // Files other than PSDs skip flattening: unless the event is the handover's own echo,
        // their thumbnail is evicted, the preloader is reset and the folder is merged, with this
        // path redecoded if it is shown.
        var name = Path.GetFileName(psdPath);
        if (!SupportedFormats.IsPsd(Path.GetExtension(psdPath)))
        {
            // Das Echo der eigenen Übergabe ignorieren.
            if (IsOwnHandoverEcho(_ownHandoverPath, _ownHandoverStamp, psdPath, StampOf(psdPath)))
                return;
            _thumbnails.EvictPaths(new[] { psdPath });
            _preloader.Reset();
            StatusLeft = string.Format(L.S.Status_PsdUpdated_Fmt, name);
            await MergeNewFilesAsync(psdPath).ConfigureAwait(true);
            return;
        }
        // Flachversion ist aktuell: nichts zu tun.
        if (PsdBakeService.IsFresh(psdPath)) return;

        // A PSD whose flattened version is stale gets a new one built on a pool thread.
        StatusLeft = string.Format(L.S.Status_PsdReturned_Fmt, name);
        var outcome = await Task.Run(() => PsdBakeService.Ensure(psdPath).Outcome).ConfigureAwait(true);
        // Busy means the file is still being written. Each retry waits PsdRetryDelays[attempt] and
        // re-runs the whole handler, including the existence and freshness checks; with three
        // delays there are at most four Ensure calls before the busy status is shown.
        if (outcome == PsdBakeOutcome.Busy)
        {
            // Datei noch in Arbeit: gestaffelt erneut versuchen.
            if (attempt < PsdRetryDelays.Length)
            {
                await Task.Delay(PsdRetryDelays[attempt]).ConfigureAwait(true);
                await OnPsdChangedAsync(psdPath, attempt + 1).ConfigureAwait(true);
            }
            else
                StatusLeft = string.Format(L.S.Status_PsdBusy_Fmt, name);
            return;
        }
        // Unsupported means the PSD has no flattened composite that can be used; only a status
        // message is shown.
        if (outcome == PsdBakeOutcome.Unsupported)
        {
            StatusLeft = string.Format(L.S.Status_PsdNoComposite_Fmt, name);
            return;
        }

        // Both the PSD and its flattened file lose their thumbnails, since both now show new
        // content.
        _thumbnails.EvictPaths(new[] { psdPath, ExternalEditNaming.BakeName(psdPath) });
        _preloader.Reset();
        StatusLeft = string.Format(L.S.Status_PsdUpdated_Fmt, name);
        await MergeNewFilesAsync(psdPath).ConfigureAwait(true);
    }

    /// Schreibstempel (UTC) einer Datei; default, wenn nicht lesbar.
    private static DateTime StampOf(string path)
    {
        // Any read failure yields default(DateTime), and IsOwnHandoverEcho never reports an echo
        // for a default own stamp.
        try { return File.GetLastWriteTimeUtc(path); } catch { return default; }
    }

    /// Wahr, wenn die Änderung nur die unveränderte eigene Übergabedatei betrifft.
    internal static bool IsOwnHandoverEcho(string? ownPath, DateTime ownStamp, string path, DateTime currentStamp) =>
        ownPath != null && ownStamp != default
        && string.Equals(ownPath, path, StringComparison.OrdinalIgnoreCase)
        && currentStamp == ownStamp;

    /// Beim Anzeigen eines PSD prüfen, ob seine Flachversion noch aktuell ist.
    private void CheckPsdFreshnessOnShow(string? path)
    {
        // Runs when an image is shown: only a PSD with a stale flattened version starts the
        // handler, which is not awaited.
        if (path == null) return;
        if (!SupportedFormats.IsPsd(Path.GetExtension(path))) return;
        if (PsdBakeService.IsFresh(path)) return;
        _ = OnPsdChangedAsync(path);
    }

    /// <summary>
    /// Lets tests swap the store that recipes are read from and checked against.
    /// </summary>
    internal void SetRecipePersistenceForTests(IRecipePersistence store) => _recipeStore = store;

    /// <summary>
    /// The save task started by the last SaveAndExitEditAsync, or null if that call started none;
    /// kept so callers can await it.
    /// </summary>
    internal Task? LastLivingEditSave { get; private set; }

    /// <summary>
    /// With no recipe loaded on entry, the baseline is the fingerprint of an empty recipe for the
    /// current file name, so an untouched edit compares equal.
    /// </summary>
    private string SavedFingerprint() =>
    _recipeBaseline
    ?? RecipeFingerprint(EditRecipe.Empty(_nav.Current?.FileName ?? ""));

    /// Vergleichsschlüssel eines Rezepts: Quellmaße und Orientation zählen nicht,
    /// Schwärzungsart/-stärke nur, wenn es Schwärzungen gibt.
    private static string RecipeFingerprint(EditRecipe r) =>
        RecipeStore.Serialize(r with
        {
            SourceWidth = 0,
            SourceHeight = 0,
            Orientation = 0,
            RedactStyle = r.Redactions.Count == 0 ? default : r.RedactStyle,
            RedactStrength = r.Redactions.Count == 0 ? 0 : r.RedactStrength,
        });

    /// <summary>
    /// Builds a recipe from the current sliders, geometry and redactions; the redaction list is
    /// copied with ToArray.
    /// </summary>
    private EditRecipe CaptureRecipe(ImageEntry entry)
    {
        var snapshot = SnapshotCurrentGrade();
        // The stored source size comes from the geometry source dimensions, cast to int below.
        var (sourceWidth, sourceHeight) = GeomSourceDims();
        // RAW: Belichtung und Farbe stecken in den Raw-Einstellungen, nicht im Grade.
        var grade = _isRawEdit
            ? new EditGradeData(snapshot.LookName, snapshot.Strength, snapshot.BwFilter,
                0, 0, 0, 0, 0, 0, snapshot.NrChroma, snapshot.NrLuma, snapshot.Sharpen, snapshot.Structure, snapshot.Vignette)
            : GradeFromSnapshot(snapshot);
        // Format version 1, with the default copy name as target. Raw settings are stored only for
        // a RAW edit, together with the orientation the edit source had on entry.
        return new EditRecipe(1, entry.FileName, EditCopyNaming.DefaultTargetName(entry.FileName),
            _straightenAngle, _cropN, _redactRegions.ToArray(), _redactStyle, _redactStrength, grade,
            (int)sourceWidth, (int)sourceHeight, _isRawEdit ? CurrentRawSettings() : null, _editSourceOrientation);
    }

    /// <summary>
    /// Reads the EXIF orientation of JPEG and Tier-2 RAW files; any other format, and any read
    /// error, gives 1, the upright value.
    /// </summary>
    private static int CurrentFileOrientation(ImageEntry entry)
    {
        try
        {
            if (SupportedFormats.IsJpeg(entry.Extension))
                return OrientationWriter.ReadJpegOrientation(entry.Path);
            if (SupportedFormats.Tier2Extensions.Contains(entry.Extension))
                return OrientationWriter.ReadRawOrientation(entry.Path, SupportedFormats.IsCr3(entry.Extension));
            return 1;
        }
        catch { return 1; }
    }

    private void ApplyRecipe(EditRecipe r, bool deferGeometry = false)
    {
        var g = r.Grade;
        // The grade goes in first, with false as the second argument, and uses the recipe's safe
        // look name.
        ApplyGradeSnapshot(new EditGradeSnapshot(g.SafeLookName, g.Strength, g.BwFilter,
            g.Brightness, g.Contrast, g.Saturation, g.Warmth, g.Highlights, g.Shadows,
            g.NrChroma, g.NrLuma, g.Sharpen, g.Structure, g.Vignette), false);
        // For RAW recipes, exposure and colour values are written straight into the slider fields,
        // each property is raised, and the LUT is rebuilt once at the end.
        if (r.Raw is { } raw)
        {
            _editBrightness = raw.Exposure;
            _editWarmth = raw.Warmth;
            _editTint = raw.Tint;
            _editHighlights = raw.Highlights;
            _editShadows = raw.Shadows;
            _editContrast = raw.Contrast;
            _editSaturation = raw.Saturation;
            OnChanged(nameof(EditBrightness));
            OnChanged(nameof(EditWarmth));
            OnChanged(nameof(EditTint));
            OnChanged(nameof(EditHighlights));
            OnChanged(nameof(EditShadows));
            OnChanged(nameof(EditContrast));
            OnChanged(nameof(EditSaturation));
            RebuildEditLut();
        }
        _redactStyle = r.RedactStyle;
        _redactStrength = r.RedactStrength;
        // Regions are replaced, never merged with existing ones.
        _redactRegions.Clear();
        // The recipe's regions are in pixels of the source it was saved on; they are held in pixels
        // of the shown base.
        _redactRegions.AddRange(RedactGeometry.ListToBuffer(RedactGeometry.ListToDisplay(r.Redactions, r.SourceWidth,
            r.SourceHeight, 0d, new CropRect(0d, 0d, r.SourceWidth, r.SourceHeight)), (int)GeomSourceDims().Item1));
        _straightenAngle = r.Angle;
        _cropN = r.Crop;
        // Geometry can be deferred, so that the crop and angle are stored now but rendered later.
        if (!deferGeometry) RegenerateGeometry();
        // A freshly applied recipe counts as saved; loaded redactions are marked as already saved
        // by export.
        HasUnsavedEdit = false;
        _redactSavedByExport = _redactRegions.Count > 0;
        OnChanged(nameof(EditStraightenAngle));
        OnChanged(nameof(HasCommittedCrop));
        OnChanged(nameof(EditRedactStrength));
        OnChanged(nameof(EditRedactStyleIsBlur));
        OnChanged(nameof(EditRedactStyleIsBlack));
        OnChanged(nameof(EditRedactStyleIsMosaic));
        OnChanged(nameof(CanExportEditCopy));
    }

    private void LoadRecipeOnEnter(ImageEntry entry)
    {
        // Reset for every entry, so a recipe from the previous image cannot count here.
        _recipeExistedOnEnter = false;
        var recipePath = EditCopyNaming.RecipePath(entry.Path);
        var recipe = RecipeStore.Deserialize(_recipeStore.Read(recipePath));
        // With no readable recipe there is no baseline, and SavedFingerprint falls back to the
        // empty recipe.
        if (recipe == null)
        {
            _recipeBaseline = null;
            return;
        }
        // The recipe is turned to match the source's current orientation before its values are
        // applied.
        recipe = recipe.RealignTo(_editSourceOrientation);
        _recipeExistedOnEnter = true;
        // Geometry is deferred when a saved render is shown or the edit is RAW.
        ApplyRecipe(recipe, ShowsSavedRender(entry) || _isRawEdit);
        // The baseline is taken from the state after applying, not from the file, so just after
        // loading HasUnsavedEditChanges is false even if applying adjusted values.
        _recipeBaseline = RecipeFingerprint(CaptureRecipe(entry));
        EditStatusText = L.S.Edit_RecipeLoaded;
        EditStatusIsError = false;
    }

    /// Hält den zu speichernden Bearbeitungsstand fest; null, wenn nichts zu tun ist.
    private LivingEditJob? CaptureLivingEditJob()
    {
        var entry = _nav.Current;
        if (entry == null) return null;
        var recipe = CaptureRecipe(entry);
        // An unchanged fingerprint means nothing needs saving.
        if (RecipeFingerprint(recipe) == SavedFingerprint()) return null;
        // A recipe without effect needs no job unless a recipe existed on entry, which then has to
        // be updated.
        if (!recipe.HasAnyEffect && !_recipeExistedOnEnter) return null;
        var folder = Path.GetDirectoryName(entry.Path) ?? ".";
        // The full decode is passed only if it belongs to this same path, compared
        // case-insensitively.
        BitmapSource? fullDecode =
            _editFullDecode is { } full && string.Equals(full.Item1, entry.Path, StringComparison.OrdinalIgnoreCase)
                ? full.Item2
                : null;
        // The RAW session moves into the job and the field is cleared, so it is not used again
        // here; on a blocked save it is handed back.
        var rawSession = _isRawEdit ? _rawSession : null;
        if (rawSession != null) _rawSession = null;
        // The recipe is written next to the source, and the target file sits in the same folder;
        // RAW edits pass only the look LUT because exposure and colour are carried in the raw
        // settings.
        return new LivingEditJob(entry, recipe, EditCopyNaming.RecipePath(entry.Path),
            Path.Combine(folder, recipe.Target), _recipeExistedOnEnter,
            _isRawEdit ? ComposeLookOnly() : _editComposedLut, fullDecode, CurrentReview, rawSession);
    }

    public bool HasUnsavedEditChanges
    {
        get
        {
            // The result is cached until InvalidateUnsavedEditChanges clears it, so bindings do
            // not rebuild the recipe on every read.
            if (_unsavedEditChanges is { } known) return known;
            bool changed = _isEditMode && _nav.Current is { } entry
                && RecipeFingerprint(CaptureRecipe(entry)) != SavedFingerprint();
            _unsavedEditChanges = changed;
            return changed;
        }
    }

    /// <summary>
    /// Saving is also offered when edit mode has touched paths, even if the recipe itself is
    /// unchanged.
    /// </summary>
    public bool CanSaveEdit => HasUnsavedEditChanges || (_isEditMode && _editTouchedPaths.Count > 0);

    private void InvalidateUnsavedEditChanges()
    {
        // Clearing the cache and raising both properties makes the next read compare fingerprints
        // again.
        _unsavedEditChanges = null;
        OnChanged(nameof(HasUnsavedEditChanges));
        OnChanged(nameof(CanSaveEdit));
    }

    public async Task SaveAndExitEditAsync()
    {
        if (!_isEditMode) return;
        // The job is captured before edit mode is left, while the slider and geometry state still
        // exists.
        var job = CaptureLivingEditJob();
        LastLivingEditSave = null;
        if (job == null)
        {
            // With nothing to save, leaving edit mode goes through CancelEdit.
            CancelEdit();
            return;
        }
        // Neues Rezept, aber das Ziel ist schon belegt: nicht überschreiben.
        if (!job.RecipeExisted && job.Recipe.HasAnyEffect && _recipeStore.FileExists(job.TargetPath))
        {
            // The target is occupied: the RAW session goes back to the field, an error is shown,
            // and edit mode stays open.
            if (job.RawSession != null) _rawSession = job.RawSession;
            EditStatusText = string.Format(L.S.Edit_RenderTargetOccupied_Fmt, Path.GetFileName(job.TargetPath));
            EditStatusIsError = true;
            return;
        }
        // Edit mode is left before the save runs; the task is stored before awaiting so that
        // others can observe it.
        ExitEditMode(true);
        var save = FinishLivingEditAsync(job);
        LastLivingEditSave = save;
        await save;
    }
}
