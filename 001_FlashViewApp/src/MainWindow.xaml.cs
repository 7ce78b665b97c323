/*
 * Connects the photo edit mode's on-screen effects, overlays, style presets and shortcuts to the
 * view model. ApplyEditLut packs a colour LUT into a texture for a GPU effect that also carries
 * the vignette. UpdateEditUsmEffect sets a separate outer sharpen/structure effect, and both are
 * copied onto the secondary loupe viewer while it is open. The shared _effect value records the
 * requested LUT, the packed LUT, the vignette and whether the effect is attached, so the
 * before-preview can strip effects and StopBeforePreview can put them back. Overlay refreshes are
 * coalesced onto the dispatcher, and a flag stops programmatic preset-combo changes from
 * re-entering the selection handler.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FlashView.App.Controls;
using FlashView.App.Effects;
using FlashView.App.Localization;
using FlashView.App.ViewModels;
using FlashView.Core.Editing;
using FlashView.Infrastructure.Imaging;

namespace FlashView.App
{
    public partial class MainWindow
    {
        public string? InitialRoot { get; set; }

        public string? InitialImagePath { get; set; }

        /// <summary>Builds and attaches GPU LUT effect (colour + vignette) after edit image is ready.</summary>
        private void ApplyEditLut(Lut3D? lut)
        {
            // Vignette counts only once the edit base is ready in edit mode; otherwise it is
            // forced to 0, which lets the detach branch below remove the effect when there is no
            // LUT either.
            double vig = this._vm.IsEditMode && this._vm.IsEditBaseReady
                ? this._vm.EditVignette
                : 0.0;
            this.Viewer.BoostEffectCacheForInteraction();
            this._secondaryLoupe?.LoupeViewer.BoostEffectCacheForInteraction();
            // With no LUT requested, the cached identity LUT stands in, so a vignette-only effect
            // can still hit the fast path below. If the identity has not been built yet, wanted is
            // null and the reference check fails.
            Lut3D? wanted = lut ?? this._identityLut;
            // Fast path: the texture already on the effect was packed from this exact LUT
            // instance, so only the vignette needs updating and no repacking is done.
            if (this._editEffect is not null && this._effect.Packed is not null
                && ReferenceEquals(wanted, this._effect.Packed))
            {
                // A null LUT with a vignette below 0.001 falls through to the detach branch
                // instead; for example lut null and vig 0.0005 removes the effect.
                if (lut is not null || Math.Abs(vig) >= 0.001)
                {
                    this._editEffect.Vignette = vig;
                    this.Viewer.SetImageEffect(this._editEffect);
                    // Reported keeps the caller's LUT, which may be null, while Packed keeps the
                    // identity. StopBeforePreview re-applies Reported, so it reaches this same
                    // fast path.
                    this._effect = this._effect with { Reported = lut, Vignette = vig, Attached = true };
                    this.MirrorEditLutToLoupe();
                    this.UpdateEditUsmEffect();
                    return;
                }
            }

            // With no grade and a negligible vignette, both viewers lose the LUT effect and the
            // state is reset to detached, with no packed LUT and zero vignette.
            if (lut is null && Math.Abs(vig) < 0.001)
            {
                this.Viewer.SetImageEffect(null);
                this._effect = new EditEffectState(null, null, 0.0, false);
                this.MirrorEditLutToLoupe();
                this.UpdateEditUsmEffect();
                return;
            }

            // The 33-point identity LUT is built once and cached, so later vignette-only calls
            // find it by reference on the fast path.
            Lut3D packed = lut ?? (this._identityLut ??= Lut3D.Identity(33));
            BitmapSource texture = LutTexturePacker.Pack(packed);
            var brush = new ImageBrush(texture);
            // Nearest-neighbour scaling keeps the packed texture from being smoothed, so
            // neighbouring LUT cells are not blended when it is sampled.
            RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
            // One effect instance is reused across calls; only its texture and parameters are
            // replaced.
            this._editEffect ??= new Lut3DEffect();
            this._editEffect.LutTexture = brush;
            this._editEffect.LutSize = packed.Size;
            this._editEffect.TexWidth = texture.PixelWidth;
            this._editEffect.TexHeight = texture.PixelHeight;
            // The column count comes from the packer for this LUT size, so the effect can locate
            // each slice in the packed texture.
            this._editEffect.GridCols = LutTexturePacker.GridColumns(packed.Size);
            this._editEffect.Strength = 1.0;
            this._editEffect.DitherAmp = 1.0;
            this._editEffect.Vignette = vig;
            this.Viewer.SetImageEffect(this._editEffect);
            // A fresh state is stored: Reported is the caller's LUT (possibly null), Packed is the
            // LUT actually in the texture, and the effect is marked attached.
            this._effect = new EditEffectState(lut, packed, vig, true);
            this.MirrorEditLutToLoupe();
            this.UpdateEditUsmEffect();
        }

        /// <summary>
        /// Copies the main viewer's LUT effect settings onto a separate effect instance owned by
        /// the loupe viewer. It does nothing when no loupe is open.
        /// </summary>
        private void MirrorEditLutToLoupe()
        {
            ZoomPanControl? loupeVp = this._secondaryLoupe?.LoupeViewer;
            if (loupeVp is null) return;
            // When the main effect is detached, for example during the before-preview, the loupe
            // is cleared too so both views match.
            if (!this._effect.Attached || this._editEffect is null)
            {
                loupeVp.SetImageEffect(null);
                return;
            }

            this._loupeEditEffect ??= new Lut3DEffect();
            if (this._editEffect.LutTexture is ImageBrush src)
            {
                ImageBrush? dstB = this._loupeEditEffect.LutTexture as ImageBrush;
                // A new brush is built only when the main texture's image source has changed.
                // Otherwise the loupe keeps its existing brush, which already shares that same
                // image source.
                if (dstB?.ImageSource != src.ImageSource)
                {
                    var brush = new ImageBrush(src.ImageSource);
                    RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
                    this._loupeEditEffect.LutTexture = brush;
                }
            }

            this._loupeEditEffect.LutSize = this._editEffect.LutSize;
            this._loupeEditEffect.TexWidth = this._editEffect.TexWidth;
            this._loupeEditEffect.TexHeight = this._editEffect.TexHeight;
            this._loupeEditEffect.GridCols = this._editEffect.GridCols;
            this._loupeEditEffect.Strength = this._editEffect.Strength;
            this._loupeEditEffect.DitherAmp = this._editEffect.DitherAmp;
            this._loupeEditEffect.Vignette = this._editEffect.Vignette;
            loupeVp.SetImageEffect(this._loupeEditEffect);
        }

        /// <summary>
        /// A newly opened loupe receives the current LUT and sharpen effects straight away.
        /// </summary>
        internal void OnSecondaryLoupeOpened()
        {
            this.MirrorEditLutToLoupe();
            this.UpdateEditUsmEffect();
        }

        internal void OnSecondaryLoupeClosed()
        {
            // Dropping the loupe's effect instances means the next loupe gets freshly created ones
            // through the ??= paths.
            this._loupeEditEffect = null;
            this._loupeUsmEffect = null;
        }

        private void UpdateEditUsmEffect()
        {
            this.Viewer.BoostEffectCacheForInteraction();
            this._secondaryLoupe?.LoupeViewer.BoostEffectCacheForInteraction();
            double sharp = this._vm.EditUsmSharpenAmount;
            double struc = this._vm.EditUsmStructureAmount;
            // Outside edit mode the sharpen effect can still apply when the stored effect state
            // reports itself live.
            bool living = !this._vm.IsEditMode && this._effect.IsLive;
            bool apply = (this._vm.IsEditMode && this._vm.IsEditBaseReady) || living;
            ZoomPanControl? loupeVp = this._secondaryLoupe?.LoupeViewer;
            // Both viewers lose the outer effect when it does not apply, or when neither amount is
            // positive. Negative or zero amounts therefore count as off.
            if (!apply || (sharp <= 0.0 && struc <= 0.0))
            {
                this.Viewer.SetOuterImageEffect(null);
                loupeVp?.SetOuterImageEffect(null);
                return;
            }

            this._usmEffect ??= new UsmEffect();
            this._usmEffect.SharpenAmt = sharp;
            this._usmEffect.StructAmt = struc;
            // The aspect ratio is width over height of the current image; for example 6000x4000
            // gives 1.5. With no image, or a zero height, the previous AspectWH is kept.
            double aspect = this._vm.CurrentImage is { PixelHeight: > 0 } img
                ? (double)img.PixelWidth / img.PixelHeight
                : this._usmEffect.AspectWH;
            this._usmEffect.AspectWH = aspect;
            this.Viewer.SetOuterImageEffect(this._usmEffect);
            if (loupeVp is not null)
            {
                // The loupe gets its own UsmEffect with the same amounts and aspect as the main
                // viewer.
                this._loupeUsmEffect ??= new UsmEffect();
                this._loupeUsmEffect.SharpenAmt = sharp;
                this._loupeUsmEffect.StructAmt = struc;
                this._loupeUsmEffect.AspectWH = aspect;
                loupeVp.SetOuterImageEffect(this._loupeUsmEffect);
            }
        }

        private void StartBeforePreview()
        {
            // The before-preview exists only in edit mode. It removes both effects from both
            // viewers and resets the viewer's image transform.
            if (!this._vm.IsEditMode) return;
            this.Viewer.SetImageEffect(null);
            this.Viewer.SetOuterImageEffect(null);
            // Only Attached is cleared; Reported is kept so StopBeforePreview can restore the same
            // LUT.
            this._effect = this._effect with { Attached = false };
            this.MirrorEditLutToLoupe();
            this._secondaryLoupe?.LoupeViewer.SetOuterImageEffect(null);
            this.Viewer.SetImageTransform(0.0, 1.0);
            this._vm.BeginBeforePreview();
            // Capturing the mouse to the button means the release still reaches it when the
            // pointer leaves the button while held.
            Mouse.Capture(this.EditBeforeButton);
        }

        private void StopBeforePreview()
        {
            // Restores in order: the view model's image, the LUT effect from the stored Reported
            // LUT, the sharpen effect, then the straighten transform.
            this._vm.EndBeforePreview();
            this.ApplyEditLut(this._effect.Reported);
            this.UpdateEditUsmEffect();
            this._vm.RefreshStraightenTransform();
            // Capture is released only if the button still holds it, so capture taken by another
            // element is left alone.
            if (Mouse.Captured == this.EditBeforeButton) this.EditBeforeButton.ReleaseMouseCapture();
        }

        /// <summary>
        /// Debounces straighten commits. Each call restarts a 160 ms background-priority timer, so
        /// calls at 0, 100 and 200 ms produce one commit at about 360 ms.
        /// </summary>
        private void ScheduleStraightenBake()
        {
            // The timer and its Tick handler are created once, so repeated calls never add a
            // second handler.
            if (this._straightenBakeTimer is null)
            {
                this._straightenBakeTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(160)
                };

                this._straightenBakeTimer.Tick += (_, _) =>
                {
                    // Stopping inside Tick makes the timer fire once per burst rather than every
                    // 160 ms.
                    this._straightenBakeTimer!.Stop();
                    this._vm.CommitStraightenPreview();
                };
            }

            this._straightenBakeTimer.Stop();
            this._straightenBakeTimer.Start();
        }

        /// <summary>
        /// Adds wheel stepping and double-click reset to a slider, and optionally to its label. The
        /// reset callback runs after the value is set back to the default.
        /// </summary>
        private static void AttachSliderUx(Slider slider, double defaultValue,
            TextBlock? label = null, Action? onReset = null)
        {
            slider.PreviewMouseWheel += (_, e) =>
            {
                // Shift multiplies the step by ten. With SmallChange 1, value 99 and maximum 100,
                // a Shift wheel-up gives 109, which is clamped to 100.
                double step = slider.SmallChange * (Keyboard.Modifiers == ModifierKeys.Shift ? 10 : 1);
                slider.Value = Math.Clamp(slider.Value + (e.Delta > 0 ? step : -step),
                    slider.Minimum, slider.Maximum);
                e.Handled = true;
            };
            slider.MouseDoubleClick += (_, e) =>
            {
                slider.Value = defaultValue;
                onReset?.Invoke();
                e.Handled = true;
            };
            if (label is not null)
                label.MouseLeftButtonDown += (_, e) =>
                {
                    // The label resets only on a double click, detected through ClickCount on the
                    // left-button-down event.
                    if (e.ClickCount != 2) return;
                    slider.Value = defaultValue;
                    onReset?.Invoke();
                    e.Handled = true;
                };
        }

        /// <summary>
        /// The crop ratio goes to the view model and to the crop overlay. The overlay is null until
        /// the crop tool has been shown once, so only the view model is updated before then.
        /// </summary>
        private void SetCropRatio(double? ratio)
        {
            this._vm.SetEditCropRatio(ratio);
            this._cropOverlay?.SetRatio(ratio);
        }

        private async void GridRotateCcwMenuItem_Click(object sender, RoutedEventArgs e)
            => await this._vm.RotateSelectionAsync(clockwise: false);

        private async void GridRotateCwMenuItem_Click(object sender, RoutedEventArgs e)
            => await this._vm.RotateSelectionAsync(clockwise: true);

        private void EditPresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic index changes made through SetPresetComboIndex set this flag and are
            // ignored here.
            if (this._updatingPresetCombo) return;
            int idx = this.EditPresetCombo.SelectedIndex;
            // The combo's last item is the entry for creating a new style, not a style name.
            int newItemIndex = this.EditPresetCombo.Items.Count - 1;
            // Choosing the new-style entry puts the combo back on the last real style and opens
            // the naming box instead of selecting that entry.
            if (idx >= 0 && idx == newItemIndex)
            {
                this.SetPresetComboIndex(this._lastStyleIndex);
                this._vm.BeginNamingPreset();
                this.EditPresetNameBox.Focus();
                this.UpdateStyleButtons();
                return;
            }
            // Remembers the last real style so the new-style entry can revert to it later.
            this._lastStyleIndex = idx;
            this.UpdateStyleButtons();
        }

        private void EditStyleApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a string item, meaning a style name, is applied.
            if (this.EditPresetCombo.SelectedItem is not string name) return;
            this._vm.ApplyPreset(name);
            this.Viewer.Focus();
        }

        /// <summary>
        /// The menu is rebuilt on every click. The style name is captured when the menu opens, so
        /// its actions use that name even if the combo changes afterwards.
        /// </summary>
        private void EditStyleMenuButton_Click(object sender, RoutedEventArgs e)
        {
            string? selected = this.EditPresetCombo.SelectedItem as string;
            var menu = new ContextMenu
            {
                PlacementTarget = this.EditStyleMenuButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };
            var updateItem = new MenuItem
            {
                Header = L.S.Edit_UpdateStyle,
                IsEnabled = selected != null && this._vm.CanSaveEditPreset
            };
            AutomationProperties.SetAutomationId(updateItem, "EditStyleUpdateMenuItem");
            updateItem.Click += (_, _) =>
            {
                this._vm.SaveCurrentAsPreset(selected);
                this.ReselectStyle(selected);
                this.Viewer.Focus();
            };
            menu.Items.Add(updateItem);
            menu.Items.Add(new Separator());
            var deleteItem = new MenuItem
            {
                Header = L.S.Edit_DeletePreset,
                IsEnabled = selected != null
            };
            AutomationProperties.SetAutomationId(deleteItem, "EditStyleDeleteMenuItem");
            deleteItem.Click += (_, _) =>
            {
                this._vm.DeletePreset(selected!);
                // After a delete the combo is left with no selection, so Apply becomes disabled.
                this.SetPresetComboIndex(-1);
                this.UpdateStyleButtons();
                this.Viewer.Focus();
            };
            menu.Items.Add(deleteItem);
            menu.IsOpen = true;
        }

        /// <summary>Re-select <paramref name="name"/> in the style combo after an in-place
        /// update, save, or undo that might have shifted list order.</summary>
        private void ReselectStyle(string? name)
        {
            // Null, empty or no-longer-listed names leave the current selection unchanged.
            if (string.IsNullOrEmpty(name)) return;
            int idx = this._vm.EditPresetNames.IndexOf(name);
            if (idx < 0) return;
            this.SetPresetComboIndex(idx);
            this._lastStyleIndex = idx;
            this.UpdateStyleButtons();
        }

        /// <summary>
        /// Sets the combo index with the re-entrancy flag raised, so the SelectionChanged handler
        /// returns at once for this change.
        /// </summary>
        private void SetPresetComboIndex(int index)
        {
            this._updatingPresetCombo = true;
            this.EditPresetCombo.SelectedIndex = index;
            this._updatingPresetCombo = false;
        }

        private void UpdateStyleButtons()
        {
            int idx = this.EditPresetCombo.SelectedIndex;
            // Apply is enabled only on a real style. For example, with three styles plus the
            // new-style entry (four items), only indices 0 to 2 enable it.
            this.EditStyleApplyButton.IsEnabled =
                idx >= 0 && idx < this.EditPresetCombo.Items.Count - 1;
        }

        private void EditPresetNameSaveButton_Click(object sender, RoutedEventArgs e)
            => this.CommitPresetName();

        private void EditPresetNameCancelButton_Click(object sender, RoutedEventArgs e)
        {
            this._vm.CancelNamingPreset();
            this.Viewer.Focus();
        }

        private void EditPresetNameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.CommitPresetName();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                this._vm.CancelNamingPreset();
                e.Handled = true;
            }
        }

        private void CommitPresetName()
        {
            // The draft is read and trimmed before the commit, so the style can be reselected by
            // that name afterwards.
            string? draft = this._vm.PresetNameDraft?.Trim();
            this._vm.CommitNamingPreset();
            this.ReselectStyle(draft);
            this.UpdateStyleButtons();
            this.Viewer.Focus();
        }

        /// <summary>
        /// Fills a submenu with copy-look and paste-look entries, a separator, then one entry per
        /// style. Each action branches on whether edit mode was active when the menu was built.
        /// </summary>
        private void RebuildApplyPresetSubmenu(MenuItem menu)
        {
            menu.Items.Clear();
            menu.IsEnabled = true;
            bool inEdit = this._vm.IsEditMode;
            var copyItem = new MenuItem
            {
                Header = L.S.Edit_ClipboardHint,
                InputGestureText = L.S.Edit_CopyGesture,
                IsEnabled = inEdit ? this._vm.CanCopyEditGrade : this._vm.CurrentImagePath is not null
            };
            AutomationProperties.SetAutomationId(copyItem, "ApplyPresetCopyMenuItem");
            copyItem.Click += (_, _) =>
            {
                if (inEdit) this._vm.CopyEditGrade();
                else this._vm.CopyLivingEditGrade();
            };
            menu.Items.Add(copyItem);
            var pasteItem = new MenuItem
            {
                Header = L.S.Edit_PasteLook,
                InputGestureText = L.S.Edit_PasteGesture,
                IsEnabled = inEdit ? this._vm.CanPasteEditGrade : this._vm.CanApplyLookToSelection
            };
            AutomationProperties.SetAutomationId(pasteItem, "ApplyPresetPasteMenuItem");
            pasteItem.Click += async (_, _) =>
            {
                if (inEdit) this._vm.PasteEditGrade();
                else await this.ApplyLookSafeAsync();
            };
            menu.Items.Add(pasteItem);
            menu.Items.Add(new Separator());
            // With no styles saved, a single disabled placeholder entry ends the menu.
            if (this._vm.EditPresetNames.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = L.S.Edit_NoStylesYet, IsEnabled = false });
                return;
            }
            foreach (string name in this._vm.EditPresetNames)
            {
                string captured = name;
                var item = new MenuItem
                {
                    Header = name.Replace("_", "__"),
                    IsEnabled = inEdit || this._vm.CanApplyToSelection
                };
                item.Click += async (_, _) =>
                {
                    if (inEdit) this._vm.ApplyPreset(captured);
                    else await this._vm.ApplyPresetToSelectionAsync(captured);
                };
                menu.Items.Add(item);
            }
        }

        /// <summary>
        /// Discard-edit confirmation. Returns Save when the user picks the alt
        /// option, Discard on OK, Stay on Cancel.
        /// </summary>
        private EditExitChoice ConfirmDiscardEdit()
        {
            var dlg = new ConfirmDialog
            {
                Owner = this,
                Question = L.S.Edit_UnsavedQuestion,
                Detail = L.S.Edit_UnsavedDetail,
                OkText = L.S.Edit_DiscardButton,
                AltText = L.S.Edit_Save,
                CancelText = L.S.Edit_KeepEditingButton
            };
            // ShowDialog returns true only for OK; the alternative choice is checked only when it
            // did not.
            if (dlg.ShowDialog() == true) return EditExitChoice.Discard;
            if (dlg.ChoseAlt) return EditExitChoice.Save;
            return EditExitChoice.Stay;
        }

        /// <summary>Leaves edit mode through the view model's cancel path.</summary>
        private void RequestExitEdit()
        {
            this._vm.CancelEdit();
        }

        private (int W, int H) ComputeEditFrameDims()
        {
            // When the user has explicitly committed a crop or applied a straighten,
            // read the source image's raw pixel dimensions — NOT Viewer.NativeWidth/Height.
            // The viewer may already be displaying a cropped/straightened bitmap, whose
            // pixel dims would create a feedback loop where each commit re-anchors the
            // reference and the overlay never stops drifting between committed states.
            // During pure drag (no committed transform yet) the visible displayed image
            // is still the original source, so the viewer dims are still correct.
            if (this._vm.HasCommittedCrop || Math.Abs(this._vm.EditStraightenAngle) > 0.0001)
            {
                var src = this._vm.CurrentImage;
                if (src != null) return (src.PixelWidth, src.PixelHeight);
            }

            // The viewer's native size is preferred, then the image's size, then 1, so the frame
            // never has zero dimensions.
            int w = this.Viewer.NativePixelWidth > 0
                ? this.Viewer.NativePixelWidth
                : this._vm.CurrentImage?.PixelWidth ?? 1;
            int h = this.Viewer.NativePixelHeight > 0
                ? this.Viewer.NativePixelHeight
                : this._vm.CurrentImage?.PixelHeight ?? 1;
            return (w, h);
        }

        /// <summary>Coalesces per-frame demands (e.g. during fit/actual-size transitions
        /// where IsSingleFitActive and NativePixelWidth change across multiple events)
        /// into a single UpdateEditOverlay run. Without this,
        /// ConfigureCropOverlay can run multiple times against partially-updated state.</summary>
        private void ScheduleEditOverlayUpdate()
        {
            // Further calls before the queued run executes are dropped, so several triggers
            // produce one update.
            if (this._editOverlayUpdatePending) return;
            this._editOverlayUpdatePending = true;
            // Render priority runs the update in the same dispatcher pass, after the pending state
            // changes have been processed.
            _ = this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this._editOverlayUpdatePending = false;
                // The flag is cleared before the update, so a request raised during it schedules
                // another run.
                this.UpdateEditOverlay();
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Mounts at most one edit overlay on the viewer. Straighten wins over crop, and crop wins
        /// over redact.
        /// </summary>
        private void UpdateEditOverlay()
        {
            bool cropActive = this._vm.IsEditMode && this._vm.IsEditCropActive;
            bool redactActive = this._vm.IsEditMode && this._vm.IsEditRedactActive;
            bool straightenActive = this._vm.IsEditMode && this._vm.IsEditStraightenActive;

            // Left-drag goes to the active overlay.
            this.Viewer.SuppressLeftMouse = cropActive || redactActive || straightenActive;

            if (straightenActive)
            {
                if (this._straightenOverlay == null)
                {
                    this._straightenOverlay = new FlashView.App.Controls.StraightenOverlay();
                    // Each drawn line applies its angle change and commits the preview straight
                    // away, without the debounce timer.
                    this._straightenOverlay.LineDrawn += delta =>
                    {
                        this._vm.ApplyStraightenLineDelta(delta);
                        this._vm.CommitStraightenPreview();
                    };
                }
                this._straightenOverlay.ShowGrid = this._straightenGridOn;
                this.Viewer.SetEditOverlay(this._straightenOverlay);
                // Clearing the flag makes the next switch into redact re-feed the stored regions.
                this._redactMounted = false;
                return;
            }

            if (cropActive)
            {
                if (this._cropOverlay == null)
                {
                    this._cropOverlay = new FlashView.App.Controls.CropOverlay();
                    this._cropOverlay.CropChanged += r =>
                    {
                        // The reference size is set from the overlay's own pixel size before the
                        // rectangle, so the rectangle is read in the same coordinate space.
                        this._vm.SetEditCropReference(
                            this._cropOverlay!.ImagePixelWidth, this._cropOverlay.ImagePixelHeight);
                        this._vm.EditCropRect = r;
                    };
                }
                // The frame size is recomputed on every run, because committed crops and
                // straighten change which dimensions apply.
                var (w, h) = this.ComputeEditFrameDims();
                this._vm.SetEditCropReference(w, h);
                this._vm.SetEditCropOrigRatio(w, h);
                this._cropOverlay.Configure(w, h, this._vm.EditCropRatio);
                this.Viewer.SetEditOverlay(this._cropOverlay);
                this._redactMounted = false;
                return;
            }

            if (redactActive)
            {
                if (this._redactOverlay == null)
                {
                    this._redactOverlay = new FlashView.App.Controls.RedactOverlay();
                    this._redactOverlay.RegionsChanged += regions =>
                        this._vm.SetEditRedactRegions(regions);
                }
                // Refeed VM regions only when transitioning INTO the redact panel,
                // not on every CurrentImage-driven Overlay rebuild (which would
                // wipe in-flight drag state).
                if (!this._redactMounted)
                {
                    this._redactOverlay.SetRegions(this._vm.EditRedactRegionsList);
                    this._redactMounted = true;
                }
                this.Viewer.SetEditOverlay(this._redactOverlay);
                return;
            }

            // With no tool active the overlay is removed. Overlays are cleared only after edit
            // mode ends, so switching tools inside edit keeps their state.
            this.Viewer.SetEditOverlay(null);
            this._redactMounted = false;
            if (!this._vm.IsEditMode)
            {
                this._cropOverlay?.Clear();
                this._redactOverlay?.Clear();
            }
        }

        /// <summary>
        /// Handles edit and navigation shortcuts in priority order: Ctrl+Z, Ctrl+S, Ctrl+Alt
        /// copy/paste, Ctrl navigation, then plain keys. Each handled key returns early.
        /// </summary>
        private void EditMode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Z &&
                Keyboard.Modifiers == ModifierKeys.Control
                && this._vm.IsEditMode)
            {
                // An undoable edit commit takes precedence. Only when there is none does Ctrl+Z
                // undo within the crop overlay.
                if (this._vm.UndoEditCommit())
                {
                    this._cropOverlay?.Clear();
                    // After an edit undo the crop overlay is cleared and rebuilt from the view
                    // model on the next coalesced update.
                    this.ScheduleEditOverlayUpdate();
                }
                else
                {
                    this._cropOverlay?.TryUndo();
                }
                e.Handled = true;
                return;
            }
            // Ctrl+S — evaluated BEFORE the global "modifier-rejection" guard so
            // we can distinguish plain Ctrl+S from any other modifier combination.
            if (e.Key == Key.S &&
                Keyboard.Modifiers == ModifierKeys.Control &&
                this._vm.IsEditMode &&
                e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase)
            {
                this._vm.SaveAndExitEditAsync();
                e.Handled = true;
                return;
            }
            // Ctrl+Alt+C and Ctrl+Alt+V copy and paste the grade: the edit grade inside edit mode,
            // the living grade outside it. They are not taken while typing in a text box.
            if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Alt)
                && e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase)
            {
                if (this._vm.IsEditMode)
                {
                    if (e.Key == Key.C) { this._vm.CopyEditGrade(); e.Handled = true; return; }
                    if (e.Key == Key.V) { this._vm.PasteEditGrade(); e.Handled = true; return; }
                }
                else
                {
                    if (e.Key == Key.C) { this._vm.CopyLivingEditGrade(); e.Handled = true; return; }
                    // Outside edit mode, paste applies the look to the selection only when the
                    // view model allows it; otherwise the key is left unhandled.
                    if (e.Key == Key.V && this._vm.CanApplyLookToSelection)
                    {
                        _ = this.ApplyLookSafeAsync();
                        e.Handled = true;
                        return;
                    }
                }
            }
            // Ctrl+arrows and Ctrl+Home/End step to the next, previous, first or last image in grid and
            // loupe alike and leave the focus where it is. They are taken here, before the folder tree
            // would scroll with them; not while typing, nor while a popup holds the window's keys.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Left or Key.Right or Key.Home or Key.End
                && e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase && this._savedInputBindings.Count == 0)
            {
                // In grid mode the selection moves. Otherwise the arrow, Home or End key picks the
                // next, previous, first or last image command.
                if (this._vm.IsGridMode) this.MoveGridSelection(e.Key, false);
                else (e.Key switch { Key.Right => this._vm.NextCommand, Key.Left => this._vm.PreviousCommand,
                                     Key.Home => this._vm.FirstCommand, _ => this._vm.LastCommand }).Execute(null);
                e.Handled = true;
                return;
            }
            // Everything below runs only for unmodified keys outside text boxes.
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase) return;

            // Ignore keys when any ComboBox drop-down is open (lut + preset), so
            // their arrow-key navigation is left alone.
            if (this.EditLookCombo.IsDropDownOpen || this.EditPresetCombo.IsDropDownOpen) return;

            // E toggles edit mode from either grid or viewer focus
            if (e.Key == Key.E)
            {
                // In edit mode E saves and exits. Otherwise it enters edit when allowed, or always
                // from grid mode.
                if (this._vm.IsEditMode) { this._vm.SaveAndExitEditAsync(); e.Handled = true; return; }
                if (this._vm.CanEnterEditMode || this._vm.IsGridMode) { this._vm.ToggleEditFromAnywhere(); e.Handled = true; return; }
            }

            // Esc closes the active crop/redact/straighten tool; with none active it leaves edit.
            if (e.Key == Key.Escape && this._vm.IsEditMode)
            {
                if (this._vm.IsEditCropActive) this._vm.ToggleEditCrop();
                else if (this._vm.IsEditRedactActive) this._vm.ToggleEditRedact();
                else if (this._vm.IsEditStraightenActive) this._vm.ToggleEditStraighten();
                else this.RequestExitEdit();
                e.Handled = true;
                return;
            }
            // Delete removes the selected redact rectangle (only meaningful while
            // RedactPanel is active). Plain drag is the rectangle-draw affordance.
            if (e.Key == Key.Delete && this._vm.IsEditMode && this._vm.IsEditRedactActive)
            {
                // Delete is handled even when no redact overlay exists yet, so the key never
                // reaches other handlers while redact is active.
                this._redactOverlay?.DeleteSelected();
                e.Handled = true;
                return;
            }
            // X swaps landscape/portrait orientation while the crop tool is active —
            // mirrors Lightroom's "X" key for flipping the crop frame without
            // re-entering the AR widget.
            if (e.Key == Key.X && this._vm.IsEditMode && this._vm.IsEditCropActive)
            {
                // Swaps the crop frame between landscape and portrait without opening the
                // aspect-ratio controls.
                this._cropOverlay?.SwapOrientation();
                e.Handled = true;
                return;
            }
            // Edit-layout panel toggles: H = Histogram, I = EXIF (only while edit
            // layout is active).
            if (e.Key == Key.H && this._vm.IsEditMode)
            {
                this._vm.ToggleHistogramCommand.Execute(null);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.I && this._vm.IsEditMode)
            {
                this._vm.ToggleExifPanelCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
