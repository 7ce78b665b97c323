/*
 * Handles the edit-mode parts of the main view model: redaction regions, the background
 * noise-reduction and redaction preview, automatic noise estimation, style presets, and copying
 * and pasting grades. Redaction regions are stored in source pixels. RedactGeometry maps them to
 * display coordinates for the UI and the preview, and to buffer coordinates for export. Changes to
 * noise reduction, regions, style or strength lead to ScheduleNrPreview. It feeds a single
 * background pump that works only on the newest job, reuses cached intermediate buffers, and posts
 * its result back through the dispatcher. Presets load lazily from persistence, and grades travel
 * as EditGradeSnapshot between the live fields, the clipboard, presets and stored recipes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Core.Domain;
using FlashView.Core.Editing;
using FlashView.Core.Raw;
using FlashView.Infrastructure.Raw;

namespace FlashView.App.ViewModels
{
    public sealed partial class MainViewModel
    {
        // ───── Redact (Unschärfe eingezeichneter Regionen) ─────
        // Regionen liegen in QUELL-px; Anzeige/Puffer werden über RedactGeometry
        // abgeleitet. AwaitsSourceDecode-Gate: vor dem ersten Decode keine Werte
        // (sonst rechnet das 1×1-Mapping die Liste um).

        /// <summary>Zoom-Bezug: bei Raw ohne Crop/Begradigung die orientierte
        /// Vollgröße der Quelle, sonst die Größe des angezeigten Bildes.</summary>
        public (int W, int H) EditZoomReference(BitmapSource shown)
        {
            // Raw edits with no committed crop and an angle within 0.0001 of zero use the
            // session's oriented full size. For example, a 1500×1000 preview of a 6000×4000 raw
            // returns (6000, 4000).
            if (_isRawEdit)
            {
                RawEditSession? s = _rawSession;
                if (s != null && !HasCommittedCrop && Math.Abs(_straightenAngle) < 0.0001)
                {
                    (int w, int h) = s.OrientedFullSize;
                    // A session reporting a non-positive width or height falls through to the
                    // shown bitmap's size.
                    if (w > 0 && h > 0)
                    {
                        return (w, h);
                    }
                }
            }
            return (shown.PixelWidth, shown.PixelHeight);
        }

        /// <summary>Gate: Edit-Modus aktiv und Quelle dekodiert.</summary>
        public bool IsEditBaseReady => _isEditMode && !_awaitsSourceDecode;

        /// <summary>
        /// Slider changes for sharpening refresh the export, copy and preset gates before raising
        /// EditUsmChanged for listeners.
        /// </summary>
        private void OnEditUsmChanged()
        {
            NotifyEditGates();
            EditUsmChanged?.Invoke();
        }

        // Dims der Geometrie-Quelle (1×1, solange kein Bild vorliegt).
        private (double, double) GeomSourceDims()
        {
            // Falls back from the geometry source to the preview base image, then to the current
            // image. Which of them is chosen changes every coordinate conversion that follows.
            BitmapSource? g = _geomSource ?? _nrBaseImage ?? CurrentImage;
            (int, int) d = g is null ? (1, 1) : (g.PixelWidth, g.PixelHeight);
            return (d.Item1, d.Item2);
        }

        /// <summary>
        /// Maps the stored source-pixel regions into display pixels using the baked straighten
        /// angle and the effective crop for that angle. Before the first decode it returns a fresh
        /// empty list instead.
        /// </summary>
        private List<RedactRegion> RegionsForDisplay()
        {
            if (_awaitsSourceDecode)
            {
                return new List<RedactRegion>();
            }
            (double sw, double sh) = GeomSourceDims();
            // The display mapping uses _straightenBakedAngle, while MapRegionsForExport uses
            // _straightenAngle. The two paths therefore differ whenever those angles differ.
            CropRect c = EffectiveCropRect(sw, sh, _straightenBakedAngle);
            return RedactGeometry.ListToDisplay(_redactRegions, sw, sh, _straightenBakedAngle, c);
        }

        /// <summary>Regionen in Anzeige-Koordinaten.</summary>
        public IReadOnlyList<RedactRegion> EditRedactRegionsList => RegionsForDisplay();

        public event Action? EditRedactRegionsChanged;

        /// <summary>Übernimmt Regionen in Anzeige-Koordinaten (px des aktuell
        /// ausgeschnittenen Anzeigebildes) und wandelt sie in Quell-px.</summary>
        public void SetEditRedactRegions(IReadOnlyList<RedactRegion> regions)
        {
            // Input that arrives before decoding is ignored, so the 1×1 fallback dimensions never
            // reach the stored list.
            if (_awaitsSourceDecode)
            {
                return;
            }
            // Called before GeomSourceDims so that the dimensions read next come from whatever
            // geometry source this establishes.
            EnsureGeomSource();
            (double sw, double sh) = GeomSourceDims();
            CropRect c = EffectiveCropRect(sw, sh, _straightenBakedAngle);
            // This is the inverse of RegionsForDisplay, using the same dimensions, angle and crop,
            // so regions handed back unchanged map to the same source positions.
            _redactRegions = RedactGeometry.ListToSource(regions, sw, sh, _straightenBakedAngle, c);
            // Any region change marks the export-saved state as stale, then refreshes the export
            // gate, the unsaved-changes state and the preview, in that order.
            _redactSavedByExport = false;
            OnChanged(nameof(CanExportEditCopy));
            InvalidateUnsavedEditChanges();
            RefreshSpatialPreview();
        }

        /// <summary>Aktueller Redact-Stil.</summary>
        public RedactStyle EditRedactStyle => _redactStyle;
        /// <summary>Stil-Flags für die Buttons.</summary>
        public bool EditRedactStyleIsBlur => _redactStyle == RedactStyle.Blur;
        public bool EditRedactStyleIsBlack => _redactStyle == RedactStyle.Black;
        public bool EditRedactStyleIsMosaic => _redactStyle == RedactStyle.Mosaic;

        /// <summary>Der Stärke-Regler gilt nur für Blur/Mosaik, nicht für den Farbblock.</summary>
        public bool EditRedactStrengthEnabled => _redactStyle != RedactStyle.Black;

        /// <summary>
        /// Does nothing when the style is unchanged. Otherwise it stores the style as an int in
        /// Settings and saves immediately, then raises all four style-dependent flags.
        /// </summary>
        public void SetRedactStyle(RedactStyle style)
        {
            if (_redactStyle == style)
            {
                return;
            }
            _redactStyle = style;
            Settings.EditRedactStyle = (int)style;
            Settings.Save();
            OnChanged(nameof(EditRedactStyleIsBlur));
            OnChanged(nameof(EditRedactStyleIsBlack));
            OnChanged(nameof(EditRedactStyleIsMosaic));
            OnChanged(nameof(EditRedactStrengthEnabled));
            InvalidateUnsavedEditChanges();
            // Nur wenn echte Regionen existieren, lohnt der Neu-Bake der Vorschau.
            if (_isEditMode && _redactRegions.Count > 0)
            {
                // Regions are rendered only in edit mode, so outside it there is nothing to
                // re-render.
                ScheduleNrPreview();
            }
        }

        /// <summary>Auspixelungs-Block-px / Blur-Faktor.</summary>
        public double EditRedactStrength
        {
            get => _redactStrength;
            set
            {
                // Set returns false for an unchanged value, which skips the settings write and the
                // preview.
                if (!Set(ref _redactStrength, value))
                {
                    return;
                }
                // Unlike SetRedactStyle, the setter only writes into Settings without calling
                // Save. PersistRedactSettings performs the save.
                Settings.EditRedactStrength = value;
                InvalidateUnsavedEditChanges();
                if (_isEditMode && _redactRegions.Count > 0)
                {
                    ScheduleNrPreview();
                }
            }
        }

        /// <summary>Schreibt die Redact-Stärke in die Settings und speichert sie.</summary>
        public void PersistRedactSettings()
        {
            // Copies the current strength again before saving, so the saved value matches the
            // property even if the setter's write was skipped.
            Settings.EditRedactStrength = _redactStrength;
            Settings.Save();
        }

        /// <summary>Quell-px → Puffer-px für den Export: erst Quelle → Anzeige
        /// (mit vollem Begradigungswinkel und Crop), dann Anzeige → Puffer.</summary>
        private List<RedactRegion> MapRegionsForExport(int bufWidth)
        {
            (double strW, double strH) = GeomSourceDims();
            // Export maps in two stages. Source to display uses the full straighten angle and the
            // crop for that angle, then display to buffer uses the export buffer width.
            return RedactGeometry.ListToBuffer(
                RedactGeometry.ListToDisplay(_redactRegions, strW, strH, _straightenAngle,
                    EffectiveCropRect(strW, strH, _straightenAngle)), bufWidth);
        }

        /// <summary>
        /// True when either noise-reduction channel is positive or any region exists.
        /// ResetNrPreviewBase uses it to decide whether to reschedule the preview.
        /// </summary>
        private bool HasSpatialEffect => _editNrChroma > 0 || _editNrLuma > 0 || _redactRegions.Count > 0;

        /// <summary>Feuert, bevor die NR-Vorschau das angezeigte Bild tauscht.</summary>
        public event Action? EditNrImageSwapping;
        public event Action? EditBaseSwapping;

        /// <summary>
        /// Shared by every edit change that affects the export, copy and preset gates, so all three
        /// stay in step.
        /// </summary>
        private void NotifyEditGates()
        {
            OnChanged(nameof(CanExportEditCopy));
            InvalidateUnsavedEditChanges();
            OnChanged(nameof(CanCopyEditGrade));
            OnChanged(nameof(CanSaveEditPreset));
        }

        /// <summary>Meldet alle Grade-Eigenschaften (EditGradeProps) und danach die Edit-Gates.</summary>
        private void NotifyEditGradeProps()
        {
            // EditGradeProps is the list of grade property names raised one by one before the
            // gates are refreshed.
            foreach (string n in EditGradeProps)
            {
                OnChanged(n);
            }
            NotifyEditGates();
        }

        /// <summary>
        /// Spatial changes (noise reduction or regions) refresh the gates first, then the preview
        /// path that matches the edit type.
        /// </summary>
        private void OnEditSpatialChanged()
        {
            NotifyEditGates();
            RefreshSpatialPreview();
        }

        /// <summary>Raw: LUT neu aufbauen; sonst die NR/Redact-Vorschau einplanen.</summary>
        private void RefreshSpatialPreview()
        {
            // Outside edit mode nothing is rendered, so the request is dropped.
            if (!_isEditMode)
            {
                return;
            }
            // Raw edits go through RebuildEditLut and return without scheduling the pump directly.
            if (_isRawEdit)
            {
                RebuildEditLut();
                return;
            }
            ScheduleNrPreview();
        }

        /// <summary>
        /// Verwirft die Basis der NR-Vorschau. Ist bei Raw der Tail bereits ins
        /// Bild gebacken, wird die LUT neu aufgebaut; sonst wird bei vorhandenem
        /// räumlichen Effekt die Vorschau neu eingeplant.
        /// </summary>
        private void ResetNrPreviewBase()
        {
            // Clearing the base makes the next ScheduleNrPreview capture CurrentImage again as its
            // new base.
            _nrBaseImage = null;
            // When the raw tail was baked into the preview pixels, the flag is reset and the LUT
            // rebuilt instead of scheduling the pump.
            if (_isRawEdit && _rawTailBakedIntoView)
            {
                _rawTailBakedIntoView = false;
                RebuildEditLut();
                return;
            }
            if (HasSpatialEffect)
            {
                ScheduleNrPreview();
            }
        }

        /// <summary>
        /// Spatial-Vorschau (NR + Regionen) über eine Drain-Pumpe: es wird nur
        /// der NEUESTE Auftrag bearbeitet; Zwischenstände werden verworfen.
        /// </summary>
        private void ScheduleNrPreview()
        {
            // Before the first decode, or with no image, there is nothing to filter.
            if (_awaitsSourceDecode)
            {
                return;
            }
            if (CurrentImage is null)
            {
                return;
            }
            // The base is captured only once. Later jobs reuse it, so preview results, which
            // replace CurrentImage, are never filtered a second time.
            if (_nrBaseImage is null)
            {
                _nrBaseImage = CurrentImage;
            }
            BitmapSource baseImage = _nrBaseImage;
            // Regions are mapped to display coordinates only when any exist. Otherwise a shared
            // empty array is used.
            IReadOnlyList<RedactRegion> regions = _redactRegions.Count > 0
                ? RegionsForDisplay()
                : Array.Empty<RedactRegion>();
            // The newest job overwrites any pending one, so intermediate requests are dropped. A
            // new worker starts only when none is running.
            lock (_nrPumpGate)
            {
                _nrPending = new SpatialJob(_editNrChroma, _editNrLuma, regions, _redactStyle,
                    (float)_redactStrength, baseImage, _isRawEdit ? _rawTailLut : null, _isRawEdit);
                if (_nrPumpRunning)
                {
                    return;
                }
                _nrPumpRunning = true;
            }
            // The fit width is read here, before Task.Run, so the worker uses one fixed value for
            // its whole run.
            int fitWidth = ScreenFitWidth;
            // The worker loops until no job is pending. The locals below cache the scaled buffer,
            // the buffer after the pre-LUT, and the noise-reduction result across jobs.
            Task.Run(() =>
            {
                // Caches der Pumpe: skalierter Puffer, Puffer nach Vor-LUT, NR-Ergebnis.
                BitmapSource? scaledFor = null;
                byte[]? scaled = null;
                BitmapSource? preLutFor = null;
                Lut3D? preLutUsed = null;
                byte[]? preLutBuf = null;
                int w = 0;
                int h = 0;
                byte[]? nrBuf = null;
                BitmapSource? nrFor = null;
                Lut3D? nrLut = null;
                (double, double) nrParams = (-1d, -1d);
                while (true)
                {
                    SpatialJob job;
                    // The pending check and the clearing of the running flag share the lock with
                    // the producer. A job posted just before exit is either taken here, or its
                    // producer sees the flag cleared and starts a new worker.
                    lock (_nrPumpGate)
                    {
                        SpatialJob? pending = _nrPending;
                        if (pending is null)
                        {
                            _nrPumpRunning = false;
                            break;
                        }
                        job = pending;
                        _nrPending = null;
                    }
                    try
                    {
                        BitmapSource result;
                        bool hasNr = job.Chroma > 0 || job.Luma > 0;
                        bool hasRedact = job.Regions.Count > 0;
                        // With neither noise reduction nor regions the base is published
                        // unchanged, so no buffer work happens.
                        if (!hasNr && !hasRedact)
                        {
                            result = job.Base;
                        }
                        else
                        {
                            // Scaling is redone only when the base object changes, compared by
                            // reference.
                            if (!ReferenceEquals(scaledFor, job.Base))
                            {
                                // When the fit width is not positive, the target long side
                                // defaults to 2048.
                                int target = fitWidth > 0 ? fitWidth : 2048;
                                BitmapSource source = job.Base;
                                int longSide = Math.Max(source.PixelWidth, source.PixelHeight);
                                // Scales down only when the long side exceeds 1.2× the target.
                                // With target 2048 the threshold is 2457 in integer math. A 6000
                                // px side scales by 2048/6000 ≈ 0.341, while a 2400 px side stays
                                // unscaled.
                                if (longSide > target * 12 / 10)
                                {
                                    double scale = (double)target / longSide;
                                    var scaledBitmap = new TransformedBitmap(source, new ScaleTransform(scale, scale));
                                    // Freezing makes the bitmap usable from this worker thread and
                                    // from the dispatcher.
                                    scaledBitmap.Freeze();
                                    source = scaledBitmap;
                                }
                                scaled = ToBgraBuffer(source, out w, out h);
                                scaledFor = job.Base;
                            }
                            // The pre-LUT stage is recomputed when either the base or the LUT
                            // instance changes.
                            if (!ReferenceEquals(preLutFor, job.Base) || !ReferenceEquals(preLutUsed, job.PreLut))
                            {
                                Lut3D? preLut = job.PreLut;
                                if (preLut is not null)
                                {
                                    // A separate buffer is allocated when none exists, when it
                                    // currently aliases the scaled buffer from a LUT-less pass, or
                                    // when sizes differ. Applying the LUT therefore never
                                    // overwrites the cached scaled pixels.
                                    if (preLutBuf == null || preLutBuf == scaled || preLutBuf.Length != scaled!.Length)
                                    {
                                        preLutBuf = new byte[scaled!.Length];
                                    }
                                    Buffer.BlockCopy(scaled, 0, preLutBuf, 0, scaled.Length);
                                    EditRenderer.ApplyLutInPlace(preLutBuf, w, h, preLut, 1f, 1f);
                                }
                                else
                                {
                                    // Without a pre-LUT the stage simply aliases the scaled
                                    // buffer.
                                    preLutBuf = scaled;
                                }
                                preLutFor = job.Base;
                                preLutUsed = job.PreLut;
                            }
                            (double, double) currentParams = (job.Chroma, job.Luma);
                            // The noise-reduction result is reused only when the strengths, base
                            // and LUT all match the previous job.
                            if (nrBuf == null || !nrParams.Equals(currentParams)
                                || !ReferenceEquals(nrFor, job.Base) || !ReferenceEquals(nrLut, job.PreLut))
                            {
                                // Without noise reduction the pre-LUT buffer is cloned, so later
                                // steps never write into it.
                                nrBuf = hasNr
                                    ? GuidedChromaNr.Apply(preLutBuf!, w, h, (float)job.Chroma, (float)job.Luma)
                                    : (byte[])preLutBuf!.Clone();
                                nrParams = currentParams;
                                nrFor = job.Base;
                                nrLut = job.PreLut;
                            }
                            // The redaction step gets a copy, so the cached noise-reduction result
                            // stays unredacted for the next job, for example when only a region
                            // moved.
                            byte[] pixels = hasRedact ? (byte[])nrBuf.Clone() : nrBuf;
                            if (hasRedact)
                            {
                                // Regions arrive in display coordinates, and ListToBuffer converts
                                // them for the working width w.
                                List<RedactRegion> bufRegions = RedactGeometry.ListToBuffer(job.Regions, w);
                                EditRenderer.ApplyRedactions(pixels, w, h, bufRegions, job.RedactStyle, job.RedactStrength);
                            }
                            // Bgra32 uses 4 bytes per pixel, hence the stride of w * 4.
                            BitmapSource bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
                            bmp.Freeze();
                            result = bmp;
                        }
                        // The result is applied on the UI thread. It is discarded if edit mode
                        // ended or the base was replaced or cleared while the job ran.
                        _dispatcher.InvokeAsync(() =>
                        {
                            if (!_isEditMode || !ReferenceEquals(_nrBaseImage, job.Base))
                            {
                                return;
                            }
                            // Raw jobs record whether the tail LUT is now in the pixels. If it is,
                            // only the look LUT is published. If not, the combined tail and look
                            // LUT is published.
                            if (job.SwapLut)
                            {
                                _rawTailBakedIntoView = job.PreLut is not null;
                                _editComposedLut = _rawTailBakedIntoView ? _rawLookOnlyLut : _rawTailLookLut;
                                PublishEditLut();
                            }
                            // When the result is the image already shown, as for a no-effect job
                            // on the base, no swap occurs.
                            if (ReferenceEquals(CurrentImage, result))
                            {
                                return;
                            }
                            // Listeners get EditNrImageSwapping before the image changes, and the
                            // histogram skips this one image change.
                            EditNrImageSwapping?.Invoke();
                            _skipHistogramOnNextImageChange = true;
                            CurrentImage = result;
                        });
                    }
                    catch (Exception ex)
                    {
                        // A failed job is logged and the loop continues with the next pending job,
                        // if any.
                        AppLog.Warn("Edit: NR-Vorschau fehlgeschlagen: " + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Auto-NR: schätzt das Rauschen des Vollbilds im Hintergrund und setzt
        /// die empfohlenen Chroma/Luma-Werte, sofern noch dasselbe Bild bearbeitet wird.
        /// </summary>
        public async Task RunAutoNrAsync()
        {
            if (!_isEditMode || _nav.Current is null)
            {
                return;
            }
            // The path is captured so the results can be dropped if the user navigates away during
            // the estimate.
            string srcPath = _nav.Current.Path;
            // Clears any earlier status message before the new estimate starts.
            EditStatusText = null;
            float newChroma, newLuma;
            try
            {
                // Only raw edits with a live session develop a fresh full image. Everything else
                // decodes the source file.
                RawEditSession? rawSess = _isRawEdit ? _rawSession : null;
                bool isRaw = rawSess is not null;
                // Schärfen für die Analyse neutralisieren.
                RawDevelopSettings nrSettings = CurrentRawSettings() with { Sharpen = 0f };
                // Raw: frisch entwickeltes Vollbild; sonst Quelldecodierung.
                BitmapSource src = isRaw
                    ? await Task.Run(() => DevelopedFullBitmap(rawSess!, nrSettings))
                    : await DecodeFullAsync(srcPath);
                (newChroma, newLuma) = await Task.Run(() =>
                {
                    int w, h;
                    // Estimation runs on the thread pool. Raw and non-raw images use different
                    // recommendation functions on the same noise profile.
                    byte[] bgra = ToBgraBuffer(src, out w, out h);
                    NoiseProfile profile = NoiseEstimator.Estimate(bgra, w, h);
                    return isRaw
                        ? NoiseEstimator.RecommendNrForRaw(profile)
                        : NoiseEstimator.RecommendNr(profile);
                });
                // The path comparison ignores case. Values are applied only if edit mode is still
                // active on the same file.
                if (!_isEditMode || !string.Equals(_nav.Current?.Path, srcPath, StringComparison.OrdinalIgnoreCase))
                {
                    return; // Inzwischen anderes Bild oder Edit-Modus verlassen.
                }
                // Rounds to two decimals and assigns through the properties, not the fields.
                EditNrChroma = Math.Round((double)newChroma, 2);
                EditNrLuma = Math.Round((double)newLuma, 2);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Edit: Auto-NR fehlgeschlagen: " + srcPath, ex);
                // Errors are shown using the export-failure format string and marked as errors.
                EditStatusText = string.Format(L.S.Edit_ExportFailed_Fmt, ex.Message);
                EditStatusIsError = true;
            }
        }

        // ───── Stil-Presets ─────

        private static EditGradeData ToData(EditGradeSnapshot s)
        {
            // Copies the fourteen snapshot values into the persisted data shape, in the same order
            // as the constructor.
            return new EditGradeData(s.LookName, s.Strength, s.BwFilter, s.Brightness, s.Contrast, s.Saturation,
                s.Warmth, s.Highlights, s.Shadows, s.NrChroma, s.NrLuma, s.Sharpen, s.Structure, s.Vignette);
        }

        /// <summary>
        /// Reads SafeLookName rather than the raw name when building the snapshot.
        /// </summary>
        private static EditGradeSnapshot FromData(EditGradeData d)
        {
            return new EditGradeSnapshot(d.SafeLookName, d.Strength, d.BwFilter, d.Brightness, d.Contrast, d.Saturation,
                d.Warmth, d.Highlights, d.Shadows, d.NrChroma, d.NrLuma, d.Sharpen, d.Structure, d.Vignette);
        }

        /// <summary>
        /// The file-based persistence is created on first use unless an instance was already
        /// assigned.
        /// </summary>
        private IPresetPersistence PresetPersistence => _presetPersistence ??= new FilePresetPersistence();

        /// <summary>
        /// Loads at most once. Every later call returns immediately because _presets is non-null.
        /// </summary>
        private void EnsurePresetsLoaded()
        {
            if (_presets != null)
            {
                return;
            }
            _presets = PresetStore.Deserialize(PresetPersistence.Load());
            RefreshPresetNames();
        }

        /// <summary>
        /// Rebuilds the name list from _presets, then the combo-box choices, then notifies
        /// HasPresets.
        /// </summary>
        private void RefreshPresetNames()
        {
            EditPresetNames.Clear();
            foreach (EditPreset preset in _presets)
            {
                EditPresetNames.Add(preset.Name);
            }
            RebuildStyleChoices();
            OnChanged(nameof(HasPresets));
        }

        public string EditSaveStyleAsLabel => L.S.Edit_SaveStyleAs;

        /// <summary>
        /// The "save style as" label is always appended as the last choice, after all preset names.
        /// </summary>
        private void RebuildStyleChoices()
        {
            EditStyleChoices.Clear();
            foreach (string name in EditPresetNames)
            {
                EditStyleChoices.Add(name);
            }
            EditStyleChoices.Add(EditSaveStyleAsLabel);
        }

        /// <summary>
        /// Reading this property can trigger the first preset load from persistence.
        /// </summary>
        public bool HasPresets
        {
            get
            {
                EnsurePresetsLoaded();
                return _presets.Count > 0;
            }
        }

        public bool HasClipboardGrade => _gradeClipboard is not null;

        public bool CanSaveEditPreset => _isEditMode && HasCopyableGrade;

        /// <summary>
        /// A null name becomes empty, and surrounding whitespace is trimmed. Empty names, non-edit
        /// mode, or a grade with nothing copyable leave the presets untouched.
        /// </summary>
        public void SaveCurrentAsPreset(string name)
        {
            string trimmed = name?.Trim() ?? "";
            if (!_isEditMode || trimmed.Length == 0 || !HasCopyableGrade)
            {
                return;
            }
            EnsurePresetsLoaded();
            // After PresetStore.Upsert, the whole serialized list is saved, not just the changed
            // entry.
            _presets = PresetStore.Upsert(_presets, new EditPreset(trimmed, ToData(SnapshotCurrentGrade())));
            PresetPersistence.Save(PresetStore.Serialize(_presets));
            RefreshPresetNames();
            EditStatusText = string.Format(L.S.Edit_PresetSaved_Fmt, trimmed);
            EditStatusIsError = false;
        }

        /// <summary>
        /// Matches names ignoring case and returns the first match, or null.
        /// </summary>
        private EditPreset? FindPreset(string name)
        {
            EnsurePresetsLoaded();
            return _presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Applying a preset also schedules the preview. A missing look name sets an error status
        /// inside ApplyGradeSnapshot, which the success message then overwrites.
        /// </summary>
        public void ApplyPreset(string name)
        {
            if (!_isEditMode)
            {
                return;
            }
            EditPreset? preset = FindPreset(name);
            if (preset is null)
            {
                return;
            }
            ApplyGradeSnapshot(FromData(preset.Grade), true);
            EditStatusText = string.Format(L.S.Edit_PresetApplied_Fmt, preset.Name);
            EditStatusIsError = false;
        }

        /// <summary>
        /// Removal uses the stored preset name rather than the argument, so a case-different
        /// argument still deletes the right entry. This method does not check edit mode.
        /// </summary>
        public void DeletePreset(string name)
        {
            EditPreset? preset = FindPreset(name);
            if (preset is null)
            {
                return;
            }
            _presets = PresetStore.Remove(_presets, preset.Name);
            PresetPersistence.Save(PresetStore.Serialize(_presets));
            RefreshPresetNames();
            EditStatusText = string.Format(L.S.Edit_PresetDeleted_Fmt, preset.Name);
            EditStatusIsError = false;
        }

        /// <summary>
        /// An unknown name completes immediately without touching the selection.
        /// </summary>
        public Task ApplyPresetToSelectionAsync(string name)
        {
            EditPreset? preset = FindPreset(name);
            if (preset is null)
            {
                return Task.CompletedTask;
            }
            return ApplyLookToSelectionAsync(FromData(preset.Grade));
        }

        /// <summary>
        /// Requires Pro, no active edit, something to apply, and either a selection or a current
        /// image.
        /// </summary>
        public bool CanApplyToSelection
        {
            get
            {
                if (IsPro && !_isEditMode && (HasClipboardGrade || HasPresets))
                {
                    return Selection.HasAny || _nav.Current is not null;
                }
                return false;
            }
        }

        public bool IsNamingPreset
        {
            get => _isNamingPreset;
            // The visibility binding is refreshed only when the value actually changed.
            private set
            {
                if (Set(ref _isNamingPreset, value))
                {
                    OnChanged(nameof(EditNamingVisibility));
                }
            }
        }

        public Visibility EditNamingVisibility => _isNamingPreset ? Visibility.Visible : Visibility.Collapsed;

        public string PresetNameDraft
        {
            get => _presetNameDraft;
            set => Set(ref _presetNameDraft, value);
        }

        /// <summary>
        /// The draft is cleared before the naming UI is shown, so an earlier name does not
        /// reappear.
        /// </summary>
        public void BeginNamingPreset()
        {
            PresetNameDraft = "";
            IsNamingPreset = true;
        }

        public void CancelNamingPreset()
        {
            IsNamingPreset = false;
        }

        /// <summary>
        /// The naming UI closes even when the save is rejected, for example for an empty name.
        /// </summary>
        public void CommitNamingPreset()
        {
            SaveCurrentAsPreset(PresetNameDraft);
            IsNamingPreset = false;
        }

        // ───── Look kopieren / einfügen ─────

        private bool HasCopyableGrade =>
            _editComposedLut != null || _editNrChroma > 0 || _editNrLuma > 0 || _editSharpen > 0
            || _editStructure > 0 || Math.Abs(_editVignette) > 0.0001;

        /// <summary>
        /// Besides edit mode, copying needs a composed LUT, positive noise reduction, sharpening or
        /// structure, or a vignette whose magnitude exceeds 0.0001.
        /// </summary>
        public bool CanCopyEditGrade => _isEditMode && HasCopyableGrade;

        public bool CanPasteEditGrade => _isEditMode && _gradeClipboard is not null;

        /// <summary>
        /// Unlike CanApplyToSelection, this also allows a removal clipboard and ignores presets.
        /// </summary>
        public bool CanApplyLookToSelection
        {
            get
            {
                if (IsPro && !_isEditMode && (_gradeClipboard is not null || _gradeClipboardIsRemoval))
                {
                    return Selection.HasAny || _nav.Current is not null;
                }
                return false;
            }
        }

        /// <summary>
        /// CommandManager.InvalidateRequerySuggested makes WPF re-query CanExecute on commands
        /// bound to these flags.
        /// </summary>
        private void NotifyGradeClipboardFlags()
        {
            OnChanged(nameof(CanPasteEditGrade));
            OnChanged(nameof(CanApplyLookToSelection));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>Kopiert den gespeicherten Look des aktuellen Bildes (außerhalb des Edit-Modus).</summary>
        public void CopyLivingEditGrade()
        {
            // Reads the recipe stored for the current image, outside edit mode.
            if (_isEditMode)
            {
                return;
            }
            ImageEntry? current = _nav.Current;
            if (current is null)
            {
                return;
            }
            // The recipe path comes from EditCopyNaming for the current image path.
            EditRecipe? recipe = RecipeStore.Deserialize(_recipeStore.Read(EditCopyNaming.RecipePath(current.Path)));
            if (recipe is null || !recipe.HasAnyEffect)
            {
                // Bild ohne Bearbeitung: Einfügen entfernt die Bearbeitung.
                _gradeClipboard = null;
                // The removal flag makes a later apply-to-selection call RemoveLivingEditAsync.
                _gradeClipboardIsRemoval = true;
                StatusRight = L.S.Edit_LookCopiedNone;
            }
            else
            {
                EditGradeSnapshot? snapshot = SnapshotFromRecipe(recipe);
                // A recipe that maps back to a neutral grade leaves the clipboard unchanged. It
                // sets only a status and returns before any notification.
                if (snapshot is not null && GradeFromSnapshot(snapshot) != EditGradeData.Neutral)
                {
                    _gradeClipboard = snapshot;
                    _gradeClipboardIsRemoval = false;
                    StatusRight = L.S.Edit_LookCopied;
                }
                else
                {
                    StatusRight = L.S.Edit_LookCopiedEmpty;
                    return;
                }
            }
            // Notification runs for both the removal case and a real copied grade.
            NotifyGradeClipboardFlags();
            OnChanged(nameof(HasClipboardGrade));
        }

        /// <summary>
        /// Builds the snapshot with the same field order as FromData, including SafeLookName.
        /// </summary>
        private static EditGradeSnapshot SnapshotFromGrade(EditGradeData g)
        {
            return new EditGradeSnapshot(g.SafeLookName, g.Strength, g.BwFilter, g.Brightness, g.Contrast, g.Saturation,
                g.Warmth, g.Highlights, g.Shadows, g.NrChroma, g.NrLuma, g.Sharpen, g.Structure, g.Vignette);
        }

        /// <summary>
        /// Raw recipes take brightness (from exposure), warmth, highlights, shadows, contrast and
        /// saturation from the develop settings, replacing the grade's values.
        /// </summary>
        private static EditGradeSnapshot SnapshotFromRecipe(EditRecipe r)
        {
            EditGradeSnapshot snapshot = SnapshotFromGrade(r.Grade);
            RawDevelopSettings? raw = r.Raw;
            if (raw is not null)
            {
                // Raw-Rezepte tragen die Grundwerte in den Entwicklungseinstellungen.
                return snapshot with
                {
                    Brightness = raw.Exposure,
                    Warmth = raw.Warmth,
                    Highlights = raw.Highlights,
                    Shadows = raw.Shadows,
                    Contrast = raw.Contrast,
                    Saturation = raw.Saturation
                };
            }
            return snapshot;
        }

        private EditGradeSnapshot SnapshotCurrentGrade()
        {
            // Index 0 and out-of-range indexes both give an empty look name.
            string lookName = _editLookIndex > 0 && _editLookIndex < EditLooks.Count ? EditLooks[_editLookIndex].Name : "";
            return new EditGradeSnapshot(lookName, _editLookStrength, _editBwFilter, _editBrightness, _editContrast,
                _editSaturation, _editWarmth, _editHighlights, _editShadows, _editNrChroma, _editNrLuma,
                _editSharpen, _editStructure, _editVignette);
        }

        /// <summary>
        /// Copy replaces any removal clipboard with the live grade.
        /// </summary>
        public void CopyEditGrade()
        {
            if (!CanCopyEditGrade)
            {
                return;
            }
            _gradeClipboard = SnapshotCurrentGrade();
            _gradeClipboardIsRemoval = false;
            NotifyGradeClipboardFlags();
            OnChanged(nameof(HasClipboardGrade));
            EditStatusText = L.S.Edit_LookCopied;
            EditStatusIsError = false;
        }

        /// <summary>
        /// Pasting applies all snapshot values and schedules a preview.
        /// </summary>
        public void PasteEditGrade()
        {
            if (!_isEditMode)
            {
                return;
            }
            EditGradeSnapshot? snapshot = _gradeClipboard;
            if (snapshot is null)
            {
                return;
            }
            ApplyGradeSnapshot(snapshot, true);
            EditStatusText = L.S.Edit_LookPasted;
            EditStatusIsError = false;
        }

        /// <summary>Index des Looks nach Name; 0 (kein Look), wenn leer oder unbekannt.</summary>
        private int ResolveLookIndex(string lookName)
        {
            if (string.IsNullOrEmpty(lookName))
            {
                return 0;
            }
            // The search starts at 1 because index 0 stands for "no look".
            for (int i = 1; i < EditLooks.Count; i++)
            {
                if (string.Equals(EditLooks[i].Name, lookName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// An unknown look name falls back to index 0 with an error status, but all other values
        /// are still applied.
        /// </summary>
        private void ApplyGradeSnapshot(EditGradeSnapshot g, bool schedulePreview = true)
        {
            int lookIndex = ResolveLookIndex(g.LookName);
            if (lookIndex == 0 && g.LookName.Length > 0)
            {
                EditStatusText = string.Format(L.S.Edit_LookMissing_Fmt, g.LookName);
                EditStatusIsError = true;
            }
            // Fields are written directly, bypassing property setters, so notifications fire once
            // afterwards instead of once per value.
            _editLookIndex = lookIndex;
            _editLookStrength = g.Strength;
            _editBwFilter = g.BwFilter;
            _editBrightness = g.Brightness;
            _editContrast = g.Contrast;
            _editSaturation = g.Saturation;
            _editWarmth = g.Warmth;
            _editHighlights = g.Highlights;
            _editShadows = g.Shadows;
            _editNrChroma = g.NrChroma;
            _editNrLuma = g.NrLuma;
            _editSharpen = g.Sharpen;
            _editStructure = g.Structure;
            _editVignette = g.Vignette;
            // After the values are written, the grade is notified, then sharpening, then the LUT
            // is rebuilt, and last the preview is optionally scheduled.
            NotifyEditGradeProps();
            EditUsmChanged?.Invoke();
            RebuildEditLut();
            if (schedulePreview)
            {
                ScheduleNrPreview();
            }
        }

        /// <summary>Backt NR, Regionen, LUT, Vignette und Schärfe ins Bild und schreibt es atomar als JPEG.</summary>
        private void BakeAndWriteJpeg(BitmapSource src, Lut3D? lut, float nrChroma, float nrLuma, float sharpen,
            float structure, float vignette, IReadOnlyList<RedactRegion> redactRegions, RedactStyle redactStyle,
            float redactStrength, string dest)
        {
            BitmapSource output = src;
            bool hasSharpen = sharpen > 0f || structure > 0f;
            bool hasVignette = Math.Abs(vignette) > 0.0001f;
            bool hasRedact = redactRegions.Count > 0;
            // With no LUT, noise reduction, sharpening, vignette or redaction, the source is
            // encoded as is.
            if (lut != null || nrChroma > 0f || nrLuma > 0f || hasSharpen || hasVignette || hasRedact)
            {
                int w = output.PixelWidth;
                int h = output.PixelHeight;
                // Width and height are taken from the bitmap itself, not from the out parameters.
                byte[] pixels = ToBgraBuffer(output, out _, out _);
                if (nrChroma > 0f || nrLuma > 0f)
                {
                    // Noise reduction returns a new buffer, and that buffer replaces pixels.
                    pixels = GuidedChromaNr.Apply(pixels, w, h, nrChroma, nrLuma);
                }
                if (hasRedact)
                {
                    // Redaction runs after noise reduction and before the LUT, vignette and
                    // sharpening.
                    EditRenderer.ApplyRedactions(pixels, w, h, redactRegions, redactStyle, redactStrength);
                }
                if (lut != null)
                {
                    // The last argument grows with luma noise reduction. For example, nrLuma 0.4
                    // gives 1.2.
                    EditRenderer.ApplyLutInPlace(pixels, w, h, lut, 1f, 1f + 0.5f * nrLuma);
                }
                if (hasVignette)
                {
                    EditRenderer.ApplyVignette(pixels, w, h, vignette);
                }
                if (sharpen > 0f)
                {
                    // Sharpen is scaled by SharpenAmountMax. Structure is passed unscaled with its
                    // own radius fraction.
                    EditRenderer.ApplyUnsharpMask(pixels, w, h, sharpen * SharpenAmountMax, SharpenRadiusFrac);
                }
                if (structure > 0f)
                {
                    EditRenderer.ApplyUnsharpMask(pixels, w, h, structure, StructureRadiusFrac);
                }
                BitmapSource baked = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
                baked.Freeze();
                output = baked;
            }
            // JPEG quality from Settings is clamped to 1..100.
            var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(Settings.ExportJpegQuality, 1, 100) };
            encoder.Frames.Add(BitmapFrame.Create(output));
            // The encoder's Save is handed to AtomicFile.Write as the write callback.
            AtomicFile.Write(dest, encoder.Save);
        }

        /// <summary>LUT aus Look + Grundwerten des Snapshots; null, wenn beides neutral ist.</summary>
        private Lut3D? ComposeLutFromSnapshot(EditGradeSnapshot s)
        {
            // The basic values become a LookGrade. When that grade is neutral and no look is named
            // or found, no LUT is produced.
            var grade = new LookGrade((float)s.Brightness, (float)s.Contrast, (float)s.Saturation,
                (float)s.Warmth, (float)s.Highlights, (float)s.Shadows);
            Lut3D? look = null;
            if (s.LookName.Length > 0)
            {
                // Uses the first look whose name matches ignoring case. An unknown name leaves the
                // look null.
                foreach (EditLookChoice choice in EditLooks)
                {
                    if (string.Equals(choice.Name, s.LookName, StringComparison.OrdinalIgnoreCase))
                    {
                        look = choice.CreateLut();
                        break;
                    }
                }
            }
            if (look != null || !grade.IsNeutral)
            {
                // Strength applies to the look during composition together with the grade.
                return LookComposer.Compose(look, (float)s.Strength, grade, 33);
            }
            return null;
        }

        public Task ApplyLookToSelectionAsync()
        {
            // Applying to a selection is not available during an edit.
            if (_isEditMode)
            {
                return Task.CompletedTask;
            }
            // A removal clipboard deletes the stored edits rather than applying a look.
            if (_gradeClipboardIsRemoval)
            {
                return RemoveLivingEditAsync();
            }
            // The clipboard is captured once, so the null check and the apply call use the same
            // snapshot.
            EditGradeSnapshot? snapshot = _gradeClipboard;
            if (snapshot is null)
            {
                return Task.CompletedTask;
            }
            return ApplyLookToSelectionAsync(snapshot);
        }
    }
}
