/*
 * Edit-mode tools for the main view model: the Before/After release, the gate for a single
 * save-as-copy run, quarter-turn rotation of the file and its in-memory base, the straighten live
 * preview and its commit, look and grading LUT composition for JPEG and RAW, the RAW develop
 * session with its JPEG fallback, the reset, and the noise-reduction and sharpen properties. Most
 * grading setters store their field and call RebuildEditLut, which composes a Lut3D and publishes
 * it through EditLutChanged; spatial and sharpen setters go to their own handlers instead. The
 * async paths do heavy work on the thread pool and then, on the dispatcher, check that edit mode,
 * the RAW session and _nav.Current's path still match before swapping the base. The methods share
 * _nav.Current, _isEditMode, _isRawEdit, _rawSession, _geomSource, _cropN and the straighten
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Navigation;
using FlashView.Core.Raw;
using FlashView.Infrastructure.Imaging;
using FlashView.Infrastructure.Raw;

namespace FlashView.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, ISlideshowHost, IGridSelectionHost, IRootPrefsHost
{
    // ---------------- Before/After (long F10 hold / B) ----------------

    /// <summary>
    /// Before/After release: restore the stashed bitmap and fire the swap event for its resolution class (spatial ⇒ EditBaseSwapping, else EditNrImageSwapping); bail if the display moved on.
    /// </summary>
    public void EndBeforePreview()
    {
        // With no active preview this returns at once, so a release without a matching start does
        // nothing.
        if (!_beforePreviewActive)
        {
            return;
        }

        // The flag and both stash fields are cleared before any early return, so the preview state
        // is reset even when nothing is restored.
        _beforePreviewActive = false;
        var stash = _beforePreviewStash;
        var shown = _beforePreviewShown;
        _beforePreviewStash = null;
        _beforePreviewShown = null;
        if (stash is null)
        {
            return;
        }

        // The stash is restored only if the display still shows the bitmap the preview put up;
        // after a navigation or a base swap, restoring it would overwrite newer content.
        if (!ReferenceEquals(CurrentImage, shown))
        {
            return;
        }

        // The swap event is raised before CurrentImage changes, so listeners react ahead of the
        // new bitmap.
        if (_beforePreviewChangesResolution)
        {
            EditBaseSwapping?.Invoke();
        }
        else
        {
            EditNrImageSwapping?.Invoke();
        }

        CurrentImage = stash;
    }

    // ---------------- Edit mode: save as copy ----------------

    /// <summary>Export the working result as a copy.</summary>
    public async Task ExportEditCopyAsync()
    {
        if (!CanExportEditCopy) return;
        // The finally block below releases the reservation even when the export throws, so a
        // failed run does not block later ones.
        if (!BeginEditCopyRun()) return;
        try
        {
            await ExportEditCopyCoreAsync();
        }
        finally
        {
            EndEditCopyRun();
        }
    }

    /// <summary>Reserve the single edit-copy run; false when one is already in progress.</summary>
    internal bool BeginEditCopyRun()
    {
        // The check and the set are a plain field read and write; a second caller gets false until
        // EndEditCopyRun clears the flag.
        if (_editCopyRunning)
        {
            return false;
        }
        _editCopyRunning = true;
        return true;
    }

    internal void EndEditCopyRun() => _editCopyRunning = false;

    private static BitmapSource DevelopedFullBitmap(FlashView.Infrastructure.Raw.RawEditSession session, FlashView.Core.Raw.RawDevelopSettings settings)
        => session.RenderFullResBitmap(settings);

    private static string NextEditCopyPath(string srcPath)
    {
        // Falls back to the current directory only when GetDirectoryName returns null.
        var directory = Path.GetDirectoryName(srcPath) ?? ".";
        // The base name goes through StripEditSuffix before the new suffix is added; if it yields
        // IMG_1, the candidates are IMG_1_edit1.jpg, IMG_1_edit2.jpg and so on.
        var name = EditCopyNaming.StripEditSuffix(Path.GetFileNameWithoutExtension(srcPath));
        var index = 1;
        // Indices are probed upward from 1 and the first name with no existing file is returned,
        // so the result always ends in _editN.jpg whatever the source extension.
        while (true)
        {
            var candidate = Path.Combine(directory, $"{name}_edit{index}.jpg");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
            index++;
        }
    }

    // ---------------- Edit mode: rotation ----------------

    /// <summary>Fires when a geometry transform regenerates the source: the page resets its zoom to Fit.</summary>
    public event Action? EditCropResetRequested;

    /// <summary>Source formats whose orientation tag can be written in place — everything else stays non-rotatable.</summary>
    private static bool IsRotatable(string extension)
        => SupportedFormats.IsJpeg(extension) || (SupportedFormats.Tier2Extensions.Contains(extension) && !string.Equals(extension, ".raf", StringComparison.OrdinalIgnoreCase));

    /// <summary>R/Shift+R: enabled in edit mode when the file's orientation can be written in place; RAW needs its open session.</summary>
    public bool CanRotateCurrent => _isEditMode
        && _nav.Current is { } entry
        && IsRotatable(entry.Extension)
        && !_awaitsSourceDecode
        && (!_isRawEdit || _rawSession is not null);

    /// <summary>
    /// A changed status text also notifies EditStatusVisibility and restarts the fade; setting the
    /// same text again does neither.
    /// </summary>
    public string EditStatusText
    {
        get => _editStatusText;
        private set
        {
            if (!Set(ref _editStatusText, value))
            {
                return;
            }

            OnChanged(nameof(EditStatusVisibility));
            ScheduleEditStatusFade();
        }
    }

    /// <summary>Status auto-hides after the fade interval — errors stay put.</summary>
    private void ScheduleEditStatusFade()
    {
        // Any pending fade is stopped first, so a new message gets the full interval.
        _editStatusTimer?.Stop();
        // Empty text or an error leaves the timer stopped, so error messages stay until replaced.
        if (string.IsNullOrEmpty(_editStatusText) || _editStatusIsError)
        {
            return;
        }

        // The timer is created lazily once and reused for every later message.
        _editStatusTimer ??= CreateEditStatusTimer();
        _editStatusTimer.Start();
    }

    private DispatcherTimer CreateEditStatusTimer()
    {
        // The timer belongs to the view model's dispatcher, so its Tick runs on that dispatcher's
        // thread at Background priority.
        var t = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = EditStatusFade };
        t.Tick += (_, _) =>
        {
            // The timer stops itself, so each Start gives a single fade.
            t.Stop();
            // The error flag is read again at tick time. In RotateCurrent the text is set before
            // EditStatusIsError becomes true, and that setter's reschedule also stops the timer.
            if (!_editStatusIsError)
            {
                EditStatusText = null;
            }
        };
        return t;
    }

    /// <summary>
    /// Visible only in edit mode with non-empty text.
    /// </summary>
    public Visibility EditStatusVisibility => _isEditMode && !string.IsNullOrEmpty(_editStatusText)
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>Steers the status style — true on failures so they stay visible.</summary>
    public bool EditStatusIsError
    {
        get => _editStatusIsError;
        private set
        {
            if (!Set(ref _editStatusIsError, value))
            {
                return;
            }

            // Turning the flag on stops the fade; turning it off starts the fade for the current
            // text.
            ScheduleEditStatusFade();
        }
    }

    /// <summary>R/Shift+R: rotate the source 90° in its orientation tag and rotate the committed crop along with it.</summary>
    public void RotateCurrent(bool clockwise)
    {
        if (!CanRotateCurrent)
        {
            return;
        }

        // The previous status is cleared so an old message does not linger beside the result of
        // this rotation.
        EditStatusText = null;
        var path = _nav.Current!.Path;
        // The orientation tag is written to the file first; on failure nothing else below changes,
        // so the in-memory state stays in step with the file.
        if (!RotateFileCore(path, _nav.Current.Extension, _nav.Current.RenderPath, clockwise, out var failure))
        {
            AppLog.Warn($"Rotate: Orientation-Write fehlgeschlagen: {path}: {failure}");
            // The text is set before the error flag. Its first fade is then stopped by the
            // EditStatusIsError setter, so the failure stays visible.
            EditStatusText = string.Format(L.S.Edit_RotateFailed_Fmt, failure);
            EditStatusIsError = true;
            return;
        }

        _editTouchedPaths.Add(path);
        // The tracked source orientation is advanced one quarter turn in the same direction as the
        // write.
        _editSourceOrientation = clockwise
            ? OrientationMath.RotateCw(_editSourceOrientation)
            : OrientationMath.RotateCcw(_editSourceOrientation);
        InvalidateUnsavedEditChanges();
        // Committed crop rect follows the rotate.
        if (_cropN is { } committedCrop)
        {
            _cropN = CropMath.RotateNormalized(committedCrop, clockwise);
        }

        EditCropRect = null;
        _preCommitImage = null;
        // EnsureGeomSource runs before the capture so baseBeforeGeometry holds the uncropped base.
        // _geomSource is then nulled, so the next geometry build starts from the rotated base. The
        // baked straighten angle drops to 0 because the new base carries no baked straighten.
        EnsureGeomSource();
        var baseBeforeGeometry = _geomSource;
        _straightenBakedAngle = 0.0;
        _straightenLive = false;
        _geomSource = null;
        // Redact regions ride the same quarter rotation.
        if (_redactRegions.Count > 0)
        {
            // Redact regions are rotated once per quarter turn, using the size of the geometry
            // source captured above (GeomSourceDims would now fall back to the cropped image).
            _redactRegions = RedactGeometry.RotateQuarterAll(_redactRegions, baseBeforeGeometry.PixelWidth,
                baseBeforeGeometry.PixelHeight, clockwise);
            EditRedactRegionsChanged?.Invoke();
        }

        // Listeners reset the zoom to Fit, since the image's width and height have swapped.
        EditCropResetRequested?.Invoke();
        // The preloader cache and thumbnails are rotated too, and the cached full decode is
        // discarded because it holds the old orientation.
        _preloader.RotateCached(path, clockwise);
        _thumbnails.RefreshAfterRotate(new[] { path });
        _editFullDecode = null;

        // Not awaited: RotateCurrent returns before the bake finishes, and the async method
        // performs the swap itself if the same file is still shown.
        RotateEditBaseInPlaceAsync(clockwise, baseBeforeGeometry, _nav.Current);
        InvalidateUnsavedEditChanges();
        _editNeedsFileRescan = true;
    }

    /// <summary>Rotate the shown base in memory (no file decode), bake it to pixels in the background and swap it in.</summary>
    private async Task RotateEditBaseInPlaceAsync(bool clockwise, BitmapSource? baseBeforeGeometry, ImageEntry entry)
    {
        BitmapSource oriented;
        string suffix = string.Empty;
        // For RAW, the session's orientation is advanced and the session supplies the new base;
        // the stored before image is dropped with it. For other formats, the captured geometry
        // base is transformed instead.
        if (_isRawEdit && _rawSession is not null)
        {
            var orientation = _rawSession.EffectiveOrientation;
            _rawSession.SetOrientation(clockwise ? OrientationMath.RotateCw(orientation) : OrientationMath.RotateCcw(orientation));
            oriented = _rawSession.CurrentBase;
            _rawBeforeImage = null;
            suffix = " · RAW";
        }
        else
        {
            // With no captured base there is nothing to rotate.
            if (baseBeforeGeometry is null)
            {
                return;
            }

            // EXIF orientation 6 = 90° clockwise, 8 = 90° counter-clockwise.
            oriented = OrientationHelper.Apply(baseBeforeGeometry, clockwise ? 6 : 8);
        }

        BitmapSource rotated;
        try
        {
            // The bake runs on the thread pool. ConfigureAwait(true) resumes on the captured
            // context, so the checks below read UI state on its own thread.
            rotated = await Task.Run(() => BakeToPixels(oriented)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Rotate: Backen der Drehung fehlgeschlagen, faul weiter: {entry.Path}", ex);
            // If the bake fails, the lazily transformed bitmap is used unbaked and the swap still
            // happens.
            rotated = oriented;
        }

        // The user may have left edit mode or moved to another file during the bake; in either
        // case the result is discarded.
        if (!_isEditMode)
        {
            return;
        }

        if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The label is the baked size; a RAW of 6000×4000 turned once is shown as 4000×6000 · RAW.
        SwapEditBase(rotated, $"{rotated.PixelWidth}×{rotated.PixelHeight}{suffix}", true);
    }

    /// <summary>Materialize the currently displayed full-resolution base as real pixels.</summary>
    private static BitmapSource BakeToPixels(BitmapSource src)
    {
        // OnLoad caching forces the pixels to be materialized now. Freezing lets the bitmap, built
        // on a pool thread, be used on the UI thread.
        var cached = new CachedBitmap(src, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        cached.Freeze();
        return cached;
    }

    // ---------------- Edit mode: straighten ----------------

    public bool IsEditStraightenActive => _isEditStraightenActive;

    /// <summary>
    /// Shown only when edit mode and the straighten tool are both on; otherwise it uses the shared
    /// inactive visibility.
    /// </summary>
    public Visibility EditStraightenOptionsVisibility => _isEditMode && _isEditStraightenActive
        ? Visibility.Visible
        : InactiveOptionsVisibility;

    /// <summary>Live preview transform for the pending straighten: (angle delta in degrees, scale).</summary>
    public event Action<double, double>? EditStraightenTransformChanged;

    /// <summary>Live rotation in degrees (clamped ±15°); setting it invalidates unsaved edit changes. The pixel rebuild happens at commit.</summary>
    public double EditStraightenAngle
    {
        get => _straightenAngle;
        set
        {
            // The value is clamped before Set, so pushing beyond the limit stores the limit; if
            // the clamped value equals the current angle, nothing below runs.
            var clamped = StraightenMath.ClampAngle(value, 15.0);
            if (!Set(ref _straightenAngle, clamped))
            {
                return;
            }

            // CanExportEditCopy is re-notified because the angle takes part in whether a copy can
            // be exported.
            OnChanged(nameof(CanExportEditCopy));
            InvalidateUnsavedEditChanges();
            if (_isEditMode)
            {
                // Outside edit mode the angle is stored without starting a live preview.
                OnStraightenAngleChanged();
            }
        }
    }

    /// <summary>Step the straighten angle by a delta (S+wheel / arrows).</summary>
    public void ApplyStraightenLineDelta(double deltaDegrees) => EditStraightenAngle = _straightenAngle + deltaDegrees;

    /// <summary>Every angle change: preview-only — the transform follows live, the source rebuild happens once at commit.</summary>
    private void OnStraightenAngleChanged()
    {
        // A geometry source must exist before GeomSourceDims can be used in the transform below.
        EnsureGeomSource();
        if (CurrentImage is null)
        {
            return;
        }

        // Marks a pending angle change so CommitStraightenPreview will rebuild the geometry.
        _straightenLive = true;
        RaiseStraightenTransform();
    }

    private void RaiseStraightenTransform()
    {
        // The shown pixels already contain the baked angle, so only the difference is previewed:
        // baked 3° and live 5° give a 2° transform.
        var delta = _straightenAngle - _straightenBakedAngle;
        // With no image or a negligible delta, listeners receive the identity transform (0°, scale
        // 1).
        if (CurrentImage is null || Math.Abs(delta) < 0.0001)
        {
            EditStraightenTransformChanged?.Invoke(0.0, 1.0);
            return;
        }

        var (width, height) = GeomSourceDims();
        var bakedCrop = EffectiveCropRect(width, height, _straightenBakedAngle);
        var liveCrop = EffectiveCropRect(width, height, _straightenAngle);
        // The scale is the baked crop width over the live crop width, for example 1000/900 ≈ 1.11.
        // A near-zero live width falls back to 1 instead of dividing.
        var scale = liveCrop.Width > 1e-9 ? bakedCrop.Width / liveCrop.Width : 1.0;
        EditStraightenTransformChanged?.Invoke(delta, scale);
    }

    /// <summary>Commit the pending straighten: one geometry rebuild when the angle moved live.</summary>
    public void CommitStraightenPreview()
    {
        if (!_isEditMode || _geomSource is null)
        {
            return;
        }

        // Without a live change since the last bake there is nothing to rebuild.
        if (!_straightenLive)
        {
            return;
        }

        // The pixel rebuild for the pending angle happens only here, not on each angle step.
        RegenerateGeometry();
    }

    public void RefreshStraightenTransform()
    {
        // Re-raises the current transform only while a change is pending; otherwise nothing is
        // sent.
        if (_straightenLive)
        {
            RaiseStraightenTransform();
        }
    }

    private void SetStraightenActive(bool active)
    {
        // Same state: no notifications are raised.
        if (_isEditStraightenActive == active)
        {
            return;
        }

        _isEditStraightenActive = active;
        OnChanged(nameof(IsEditStraightenActive));
        OnChanged(nameof(EditStraightenOptionsVisibility));
    }

    /// <summary>Persist the active edit tool (0 none, 1 crop, 2 straighten, 3 redact).</summary>
    private void RememberLastTool()
    {
        // Crop has priority over straighten and straighten over redact if several flags are set.
        // Settings are saved only when the stored value changes.
        var tool = _isEditCropActive ? 1 : _isEditStraightenActive ? 2 : _isEditRedactActive ? 3 : 0;
        if (Settings.EditLastTool == tool)
        {
            return;
        }

        Settings.EditLastTool = tool;
        Settings.Save();
    }

    /// <summary>Straighten command: toggle on → straighten becomes the active tool (crop/redact close); toggle off → the pending angle is committed.</summary>
    public void ToggleEditStraighten()
    {
        if (!_isEditMode)
        {
            return;
        }

        var goingActive = !_isEditStraightenActive;
        if (goingActive)
        {
            // Crop and straighten are exclusive. Closing crop here discards its live rectangle,
            // and the flag and its notifications are set directly.
            if (_isEditCropActive)
            {
                _isEditCropActive = false;
                DiscardLiveCropRect();
                OnChanged(nameof(IsEditCropActive));
                OnChanged(nameof(EditCropOptionsVisibility));
            }

            if (_isEditRedactActive)
            {
                SetRedactActive(false);
            }

            // Opening the tool prepares the geometry source so the first angle change can preview
            // at once.
            EnsureGeomSource();
        }
        else
        {
            // Closing the tool commits; this is a no-op when no live change is pending.
            CommitStraightenPreview();
        }

        // The flag is updated before RememberLastTool so the saved tool reflects the new state;
        // closing straighten records 0 unless crop or redact is active.
        SetStraightenActive(goingActive);
        RememberLastTool();
    }

    private static BitmapSource RotateFull(BitmapSource src, double angleDegrees)
    {
        // A negligible angle returns the source itself, unconverted.
        if (Math.Abs(angleDegrees) < 0.0001)
        {
            return src;
        }

        // The rotation keeps the source width and height; the output is a frozen 96-dpi BGRA32
        // bitmap with a stride of width × 4, e.g. 16000 bytes for a width of 4000.
        var pixels = StraightenRenderer.RotateBicubic(ToBgraBuffer(src, out var width, out var height), width, height, angleDegrees);
        var rotated = BitmapSource.Create(width, height, 96.0, 96.0, PixelFormats.Bgra32, null, pixels, width * 4);
        rotated.Freeze();
        return rotated;
    }

    // ---------------- Edit mode: looks and grading ----------------

    public IReadOnlyList<EditLookChoice> EditLooks => _editLooks ??= BuildEditLooks();

    /// <summary>Built-in looks plus every .cube file in the bundled and user Luts folders (parsed lazily, cached).</summary>
    private static List<EditLookChoice> BuildEditLooks()
    {
        // Built-in looks fill indices 0–2; index 0 yields a null LUT, which the composition code
        // treats as no look. Both baked looks use a 33-point grid.
        var looks = new List<EditLookChoice>
        {
            new EditLookChoice("—", () => null),
            new EditLookChoice("Warm", () => LutBaker.BakeWarm(33)),
            new EditLookChoice("S/W", () => LutBaker.BakeBlackWhite(33)) { IsBlackWhite = true },
        };
        // If discovery fails, the error is logged and the built-in looks are still returned.
        try
        {
            var bundledDir = Path.Combine(AppPaths.AppBaseDir, "Luts");
            var userDir = Path.Combine(AppPaths.AppDataDir, "Luts");
            foreach (var lutEntry in LutLibrary.Discover(new[] { bundledDir, userDir }))
            {
                // The path is copied per iteration so each factory closure keeps its own file.
                var path = lutEntry.Path;
                looks.Add(new EditLookChoice(lutEntry.Name, () =>
                {
                    try
                    {
                        // A .cube file is parsed at its first use and cached by path. A read or
                        // parse failure is logged and returns null without caching, so the next
                        // use tries again.
                        if (!_cubeCache.TryGetValue(path, out var lut))
                        {
                            _cubeCache[path] = lut = CubeLutParser.Parse(File.ReadAllText(path));
                        }
                        return lut;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn("Edit: .cube unlesbar: " + path, ex);
                        return null;
                    }
                }));
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Edit: Luts-Ordner nicht lesbar", ex);
        }

        return looks;
    }

    public int EditLookIndex
    {
        get => _editLookIndex;
        set
        {
            // Negative indices are raised to 0, so a selector reporting -1 selects the no-look
            // entry.
            if (!Set(ref _editLookIndex, Math.Max(0, value)))
            {
                return;
            }

            OnChanged(nameof(IsBlackWhiteLookActive));
            OnChanged(nameof(LookStrengthVisibility));
            OnChanged(nameof(BwFilterVisibility));
            RebuildEditLut();
        }
    }

    /// <summary>
    /// Index 0 or an index outside the list never counts as black-and-white.
    /// </summary>
    public bool IsBlackWhiteLookActive => _editLookIndex > 0 && _editLookIndex < EditLooks.Count && EditLooks[_editLookIndex].IsBlackWhite;

    /// <summary>
    /// The strength slider and the black-and-white filter slider are exclusive: exactly one of them
    /// is visible.
    /// </summary>
    public Visibility LookStrengthVisibility => IsBlackWhiteLookActive ? Visibility.Collapsed : Visibility.Visible;

    public Visibility BwFilterVisibility => IsBlackWhiteLookActive ? Visibility.Visible : Visibility.Collapsed;

    public double EditLookStrength
    {
        get => _editLookStrength;
        set
        {
            if (Set(ref _editLookStrength, value))
            {
                RebuildEditLut();
            }
        }
    }

    public double EditBwFilter
    {
        get => _editBwFilter;
        set
        {
            if (Set(ref _editBwFilter, value))
            {
                RebuildEditLut();
            }
        }
    }

    public double EditBrightness
    {
        get => _editBrightness;
        set
        {
            if (Set(ref _editBrightness, value))
            {
                RebuildEditLut();
            }
        }
    }

    public double EditContrast
    {
        get => _editContrast;
        set
        {
            if (Set(ref _editContrast, value))
            {
                RebuildEditLut();
            }
        }
    }

    public double EditSaturation
    {
        get => _editSaturation;
        set
        {
            if (Set(ref _editSaturation, value))
            {
                RebuildEditLut();
            }
        }
    }

    public double EditWarmth
    {
        get => _editWarmth;
        set
        {
            if (Set(ref _editWarmth, value))
            {
                RebuildEditLut();
            }
        }
    }

    public double EditHighlights
    {
        get => _editHighlights;
        set
        {
            if (Set(ref _editHighlights, value))
            {
                RebuildEditLut();
            }
        }
    }

    public double EditShadows
    {
        get => _editShadows;
        set
        {
            if (Set(ref _editShadows, value))
            {
                RebuildEditLut();
            }
        }
    }

    public double EditVignette
    {
        get => _editVignette;
        set
        {
            if (!Set(ref _editVignette, value))
            {
                return;
            }

            // Vignette is not part of the LUT, so the setter re-publishes the existing composed
            // LUT and refreshes the gates instead of rebuilding it.
            PublishEditLut();
            NotifyEditGates();
        }
    }

    public event Action<Lut3D?>? EditLutChanged;

    /// <summary>No LUT is published while the source decode is still pending.</summary>
    private void PublishEditLut() => EditLutChanged?.Invoke(_awaitsSourceDecode ? null : _editComposedLut);

    private bool AwaitsSourceDecode
    {
        get => _awaitsSourceDecode;
        set
        {
            // CanRotateCurrent and IsEditBaseReady both read this flag, so they are re-notified on
            // each change.
            if (_awaitsSourceDecode == value)
            {
                return;
            }

            _awaitsSourceDecode = value;
            OnChanged(nameof(CanRotateCurrent));
            OnChanged(nameof(IsEditBaseReady));
        }
    }

    public bool IsRawEdit => _isRawEdit;

    public bool SrgbToolsEnabled => true;

    public Visibility RawTintVisibility => _isRawEdit ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// In RAW mode the same brightness value feeds RawDevelopSettings first, so the slider is
    /// labelled as exposure.
    /// </summary>
    public string EditBrightnessLabelText => _isRawEdit ? L.S.Edit_Exposure : L.S.Edit_Brightness;

    public double EditTint
    {
        get => _editTint;
        set
        {
            if (Set(ref _editTint, value))
            {
                RebuildEditLut();
            }
        }
    }

    /// <summary>
    /// Each slider value is cast to float and passed in the constructor's order, followed by two
    /// fixed values.
    /// </summary>
    private RawDevelopSettings CurrentRawSettings()
        => new RawDevelopSettings((float)_editBrightness, (float)_editWarmth, (float)_editTint, (float)_editHighlights, (float)_editShadows, (float)_editContrast, (float)_editSaturation, 0.5f, true);

    // ---------------- Edit mode: RAW develop session ----------------

    /// <summary>Open the RAW develop session off the UI thread; a permanent develop failure falls back to the JPEG edit path.</summary>
    private async Task OpenRawEditSessionAsync(ImageEntry entry)
    {
        try
        {
            // The open runs on the thread pool and does not resume on the UI context, so all state
            // changes go through the dispatcher below.
            var session = await Task.Run(() => RawEditSession.Open(entry.Path)).ConfigureAwait(false);
            await _dispatcher.InvokeAsync(() =>
            {
                // If the file, edit mode or RAW mode changed during the open, the session is
                // disposed and the gated edit is abandoned.
                if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase) || !_isEditMode || !_isRawEdit)
                {
                    session.Dispose();
                    AbandonGatedEdit();
                    return;
                }

                // The session is stored before the swap and the LUT rebuild, because
                // RebuildRawEditLut clears every LUT when _rawSession is null. The decode gate is
                // cleared first so PublishEditLut sends the real LUT and not null.
                _rawSession = session;
                _rawBeforeImage = null;
                _stagePath = entry.Path;
                AwaitsSourceDecode = false;
                var (width, height) = session.OrientedFullSize;
                SwapEditBase(session.PreviewBase, $"{width}×{height} · RAW");
                RebuildEditLut();
                // Not awaited: the preview base stays on screen until the full-size develop
                // arrives.
                UpgradeRawBaseAsync(session, entry);
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("RAW-Develop: Front fehlgeschlagen: " + entry.Path, ex);
            // Only the develop stages unpack, process, make_mem_image and format count as
            // permanent and trigger the JPEG fallback; any other exception abandons the edit.
            var permanent = ex is RawDevelopException { Stage: "unpack" or "process" or "make_mem_image" or "format" };
            await _dispatcher.InvokeAsync(() =>
            {
                if (permanent)
                {
                    FallBackToJpegEdit(entry);
                    return;
                }

                AbandonGatedEdit();
            });
        }
    }

    private void FallBackToJpegEdit(ImageEntry entry)
    {
        // The fallback runs only if the same file is still in RAW edit mode; otherwise the gated
        // edit is abandoned.
        if (!_isEditMode || !_isRawEdit)
        {
            AbandonGatedEdit();
            return;
        }

        if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase))
        {
            AbandonGatedEdit();
            return;
        }

        // RAW state is torn down and the RAW-dependent properties are re-notified so the panel
        // switches to JPEG controls.
        _isRawEdit = false;
        _rawSession?.Dispose();
        _rawSession = null;
        _rawBeforeImage = null;
        OnChanged(nameof(IsRawEdit));
        OnChanged(nameof(RawTintVisibility));
        OnChanged(nameof(EditBrightnessLabelText));
        // Without a saved recipe, sharpen and structure are cleared, so values set while in RAW
        // mode (such as the RAW defaults applied in ResetEditGrade) do not carry into the JPEG
        // edit.
        if (!_recipeExistedOnEnter)
        {
            _editSharpen = 0.0;
            _editStructure = 0.0;
            OnChanged(nameof(EditSharpen));
            OnChanged(nameof(EditStructure));
        }

        // The fallback notice shows once per folder.
        var folder = Path.GetDirectoryName(entry.Path);
        // Compares against the folder of the last notice, and the status is marked as non-error so
        // it fades.
        if (!string.Equals(folder, _rawFallbackNoticeFolder, StringComparison.OrdinalIgnoreCase))
        {
            _rawFallbackNoticeFolder = folder;
            EditStatusText = L.S.Edit_RawFallbackJpeg;
            EditStatusIsError = false;
        }

        RebuildEditLut();
        // An existing baseline is re-fingerprinted from the recipe captured after the switch, so
        // later comparisons start from the JPEG-mode values.
        if (_recipeBaseline is not null)
        {
            _recipeBaseline = RecipeFingerprint(CaptureRecipe(entry));
        }

        // Not awaited: the JPEG base is prepared in the background like a normal entry into edit
        // mode.
        PrepareEditBaseAsync(entry, true);
    }

    /// <summary>Replace the RAW proxy base with the full-size develop in the background; the proxy stays on failure.</summary>
    private async Task UpgradeRawBaseAsync(RawEditSession session, ImageEntry entry)
    {
        try
        {
            var full = await Task.Run(() => session.CreateFullBase()).ConfigureAwait(false);
            await _dispatcher.InvokeAsync(() =>
            {
                // Session identity is checked so a result from a replaced or closed session is
                // ignored.
                if (!_isEditMode || !ReferenceEquals(_rawSession, session))
                {
                    return;
                }

                if (!string.Equals(_nav.Current?.Path, entry.Path, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                ApplyUpgradedEditBase(full, $"{full.PixelWidth}×{full.PixelHeight} · RAW");
            });
        }
        catch (Exception ex)
        {
            // A failure only logs; the proxy base remains the working base.
            AppLog.Warn("RAW-Develop: volle log-Basis fehlgeschlagen (Proxy bleibt): " + entry.Path, ex);
        }
    }

    // ---------------- Edit mode: LUT composition ----------------

    /// <summary>The selected look's LUT and strength; the black-and-white look bakes its filter weights at full strength.</summary>
    private (Lut3D? Lut, float Strength) CurrentLookChoice()
    {
        var choice = _editLookIndex > 0 && _editLookIndex < EditLooks.Count ? EditLooks[_editLookIndex] : null;
        if (choice is not null && choice.IsBlackWhite)
        {
            // The black-and-white look is rebuilt from the filter weights on every call and always
            // applied at strength 1.
            var (red, green, blue) = LutBaker.BlackWhiteWeights((float)_editBwFilter);
            return (LutBaker.BakeBlackWhite(33, red, green, blue), 1f);
        }

        // An out-of-range or zero index gives a null LUT with the current strength.
        return (choice?.CreateLut(), (float)_editLookStrength);
    }

    private Lut3D? ComposeLookOnly()
    {
        var (lut, strength) = CurrentLookChoice();
        // A missing look or a strength of 0 or below yields null instead of a composed LUT.
        if (lut is not null && !(strength <= 0f))
        {
            // Only the look is composed here; the grade is neutral because in RAW mode the develop
            // settings are applied separately.
            return LookComposer.Compose(lut, strength, LookGrade.Neutral, 33);
        }

        return null;
    }

    private bool RawTailInPixels => _isRawEdit && HasSpatialEffect;

    private void RebuildRawEditLut()
    {
        if (_rawSession is null)
        {
            _rawTailLut = null;
            _rawLookOnlyLut = null;
            _rawTailLookLut = null;
            _editComposedLut = null;
            EditLutChanged?.Invoke(null);
            return;
        }

        // The develop tail is baked to a separate LUT only when spatial effects need pixel
        // processing. If the tail is already baked into the view, only the look LUT is published;
        // otherwise the combined tail-and-look LUT is, so the develop is never applied twice.
        _rawTailLut = RawTailInPixels ? _rawSession.BakePreviewLut(CurrentRawSettings()) : null;
        _rawLookOnlyLut = ComposeLookOnly();
        _rawTailLookLut = RawTailLookLut();
        _editComposedLut = _rawTailBakedIntoView ? _rawLookOnlyLut : _rawTailLookLut;
        PublishEditLut();
        // A new tail LUT, or a tail already in the view, needs a fresh noise-reduction preview.
        if (_rawTailLut is not null || _rawTailBakedIntoView)
        {
            ScheduleNrPreview();
        }
    }

    private Lut3D? RawTailLookLut()
    {
        if (_rawSession is null)
        {
            return null;
        }

        var (lut, strength) = CurrentLookChoice();
        // Bakes the session's automatic values, the current develop settings and the look into one
        // 33-point LUT.
        return RawPreviewLut.Bake(_rawSession.Auto, CurrentRawSettings(), lut, strength, 33);
    }

    private void RebuildEditLut()
    {
        // Outside edit mode the grading fields change without any LUT work.
        if (!_isEditMode)
        {
            return;
        }

        if (_isRawEdit)
        {
            RebuildRawEditLut();
            UpdateHistogram();
            NotifyEditGates();
            return;
        }

        var grade = new LookGrade((float)_editBrightness, (float)_editContrast, (float)_editSaturation, (float)_editWarmth, (float)_editHighlights, (float)_editShadows);
        var (lut, strength) = CurrentLookChoice();
        // No look with a neutral grade publishes null. For example, all sliders at 0 with look
        // index 0 produce no LUT at all.
        _editComposedLut = lut is null && grade.IsNeutral ? null : LookComposer.Compose(lut, strength, grade, 33);
        PublishEditLut();
        UpdateHistogram();
        NotifyEditGates();
    }

    /// <summary>Reset crop, straighten, look, grading, NR, sharpening, vignette and redactions; regenerate the geometry when it changed.</summary>
    public void ResetEditGrade()
    {
        // Captured before the crop and angle are cleared; it decides below whether the geometry
        // must be rebuilt.
        var hadGeometry = _cropN.HasValue || Math.Abs(_straightenAngle) > 0.0001;
        _cropN = null;
        _straightenAngle = 0.0;
        EditCropRect = null;
        EditCropResetRequested?.Invoke();
        _editLookIndex = 0;
        _editLookStrength = 1.0;
        _editBwFilter = 0.0;
        _editBrightness = _editContrast = _editSaturation = 0.0;
        _editWarmth = _editHighlights = _editShadows = 0.0;
        _editTint = 0.0;
        // Read before the noise-reduction and sharpen fields are reset, so it reflects the old
        // values.
        var hadSpatial = HasSpatialEffect;
        _editNrChroma = _editNrLuma = 0.0;
        // RAW edits reset sharpen and structure to the RAW defaults, not to 0.
        _editSharpen = _isRawEdit ? RawDefaultSharpen : 0.0;
        _editStructure = _isRawEdit ? RawDefaultStructure : 0.0;
        _editVignette = 0.0;
        _redactRegions.Clear();
        EditRedactRegionsChanged?.Invoke();
        _editComposedLut = null;
        // Fields were written directly, bypassing their setters, so notifications are raised here
        // and the LUT is handled once below.
        NotifyEditGradeProps();
        OnChanged(nameof(EditTint));
        EditUsmChanged?.Invoke();
        // In RAW mode the LUT is rebuilt because the develop tail still applies at neutral
        // settings; in JPEG mode all grading is neutral, so null is published.
        if (_isRawEdit)
        {
            RebuildEditLut();
        }
        else
        {
            EditLutChanged?.Invoke(null);
        }

        OnChanged(nameof(EditStraightenAngle));
        OnChanged(nameof(HasCommittedCrop));
        // A geometry rebuild takes precedence; otherwise a noise-reduction preview is scheduled if
        // spatial effects were active before.
        if (hadGeometry && _isEditMode)
        {
            RegenerateGeometry();
        }
        else if (hadSpatial && _isEditMode)
        {
            ScheduleNrPreview();
        }

        UpdateHistogram();
    }

    public double EditNrChroma
    {
        get => _editNrChroma;
        set
        {
            if (Set(ref _editNrChroma, value))
            {
                // Noise reduction goes to the spatial handler; sharpen and structure go to
                // OnEditUsmChanged instead of the LUT.
                OnEditSpatialChanged();
            }
        }
    }

    public double EditNrLuma
    {
        get => _editNrLuma;
        set
        {
            if (Set(ref _editNrLuma, value))
            {
                OnEditSpatialChanged();
            }
        }
    }

    public double EditSharpen
    {
        get => _editSharpen;
        set
        {
            if (Set(ref _editSharpen, value))
            {
                OnEditUsmChanged();
            }
        }
    }

    public double EditStructure
    {
        get => _editStructure;
        set
        {
            if (Set(ref _editStructure, value))
            {
                OnEditUsmChanged();
            }
        }
    }

    /// <summary>
    /// The slider value is scaled by its maximum: a sharpen of 0.5 gives half of SharpenAmountMax.
    /// </summary>
    public double EditUsmSharpenAmount => _editSharpen * SharpenAmountMax;

    public double EditUsmStructureAmount => _editStructure * StructureAmountMax;

    public event Action? EditUsmChanged;
}
