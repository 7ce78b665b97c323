using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FlashView.App.Controls;
using FlashView.App.Effects;
using FlashView.App.Services;
using FlashView.App.ViewModels;
using FlashView.Core.Editing;

namespace FlashView.App;

/// <summary>The window's state, the edit panel's wiring, the overlays' placement and the session's restore.</summary>
public partial class MainWindow : Window
{
    private const string ExternalEditItemTag = "ExternalEditItem";
    private const string DownloadPageFallbackUrl = "https://updates.example/download";
    // The largest fixed column count, as the settings offer.
    private const int GridColumnsMax = 12;
    // WM_MOUSEACTIVATE: a click is about to activate the inactive window; HTCLIENT: inside its client area.
    private const int WM_MOUSEACTIVATE = 0x0021;
    private const int HTCLIENT = 1;

    private static readonly Brush FocusAccent = Freeze(new SolidColorBrush(Color.FromRgb(0x3A, 0x8E, 0xE6)));
    private static readonly Brush FocusIdle = Freeze(new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A)));

    private readonly MainViewModel _vm;
    private LoupeWindow? _secondaryLoupe;
    private VirtualizingFillWrapPanel? _gridPanel;

    private bool _isFullscreen;
    private WindowState _savedWindowState;
    private WindowStyle _savedWindowStyle;
    private bool _gridEventsWired;
    private bool _scrollDragWired;
    private DispatcherTimer? _gridColsSaveTimer;
    private DispatcherTimer? _perfTimer;
    private DispatcherTimer? _straightenBakeTimer;
    private DispatcherTimer? _slideshowIdleTimer;
    // Layout changes under a still pointer raise mouse moves too; only a real move counts.
    private Point _slideshowMousePos;
    private bool _slideshowMouseMoved;
    private bool _suppressTreeNav;
    private bool _syncingDepth;
    private bool _activationClickPending;
    // When the help sheet last closed (Environment.TickCount), so the press on "?" that closed it is told apart.
    private int? _helpClosedAt;
    private bool _shuttingDown;
    private CancellationTokenSource? _sessionCts;
    // While the sort popup is open: where the selected tile sat on screen, so re-sorting keeps it there.
    private double? _sortAnchorScreenY;

    private EditEffectState _effect = new(null, null, 0.0, false);
    private Lut3DEffect? _editEffect;
    private Lut3DEffect? _loupeEditEffect;
    private UsmEffect? _usmEffect;
    private UsmEffect? _loupeUsmEffect;
    private Lut3D? _identityLut;
    private CropOverlay? _cropOverlay;
    private RedactOverlay? _redactOverlay;
    private StraightenOverlay? _straightenOverlay;
    private bool _redactMounted;
    private bool _editOverlayUpdatePending;
    private bool _updatingPresetCombo;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);

    private static Brush Freeze(Brush b) { b.Freeze(); return b; }

    // ---------------- Edit mode ----------------

    /// <summary>Joins the view model's edit events to the viewer and the edit panel's controls to the view model.</summary>
    private void InitEditMode()
    {
        _vm.ConfirmDiscardEditRequested += ConfirmDiscardEdit;
        _vm.EditLutChanged += ApplyEditLut;
        _vm.EditUsmChanged += UpdateEditUsmEffect;
        _vm.EditStraightenTransformChanged += (angle, scale) => Viewer.SetImageTransform(angle, scale);
        _vm.EditCropResetRequested += () => _cropOverlay?.Clear();
        // Regions changed on the view model's side (reset, rotate, new geometry) are fed to the overlay again.
        _vm.EditRedactRegionsChanged += () => { _redactMounted = false; ScheduleEditOverlayUpdate(); };
        // A swapped preview of the same image keeps the zoom and position.
        _vm.EditNrImageSwapping += () => Viewer.KeepViewOnNextSourceChange = true;
        _vm.EditBaseSwapping += () => Viewer.KeepViewOnNextSourceChange = true;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.IsEditMode) or nameof(MainViewModel.IsEditCropActive)
                or nameof(MainViewModel.IsEditRedactActive) or nameof(MainViewModel.IsEditStraightenActive)
                or nameof(MainViewModel.CurrentImage))
                ScheduleEditOverlayUpdate();
        };

        EditBeforeButton.PreviewMouseLeftButtonDown += (_, e) => { StartBeforePreview(); e.Handled = true; };
        EditBeforeButton.PreviewMouseLeftButtonUp += (_, e) => { StopBeforePreview(); e.Handled = true; };

        EditCropButton.Click += (_, _) => _vm.ToggleEditCrop();
        EditStraightenButton.Click += (_, _) => _vm.ToggleEditStraighten();
        EditRedactButton.Click += (_, _) => _vm.ToggleEditRedact();
        EditAdjustButton.Click += (_, _) => _vm.ToggleEditAdjust();
        EditRotateCcwButton.Click += (_, _) => _vm.RotateCurrent(clockwise: false);
        EditRotateCwButton.Click += (_, _) => _vm.RotateCurrent(clockwise: true);
        EditResetButton.Click += (_, _) => _vm.ResetEditGrade();
        EditExportCopyButton.Click += async (_, _) => await _vm.ExportEditCopyAsync();
        EditDoneButton.Click += async (_, _) => await _vm.SaveAndExitEditAsync();
        EditCancelButton.Click += (_, _) => RequestExitEdit();
        EditNrAutoButton.Click += async (_, _) => await _vm.RunAutoNrAsync();

        EditRatioFreeButton.Click += (_, _) => SetCropRatio(null);
        EditRatioOrigButton.Click += (_, _) => SetCropRatio(_vm.EditCropOrigRatio);
        EditRatio11Button.Click += (_, _) => SetCropRatio(1.0);
        EditRatio32Button.Click += (_, _) => SetCropRatio(3.0 / 2.0);
        EditRatio43Button.Click += (_, _) => SetCropRatio(4.0 / 3.0);
        EditRatio169Button.Click += (_, _) => SetCropRatio(16.0 / 9.0);
        EditRatioSwapButton.Click += (_, _) => _cropOverlay?.SwapOrientation();
        EditCropApplyButton.Click += async (_, _) => await _vm.CommitEditCropAsync();

        EditStraightenGridToggle.Click += (_, _) =>
        {
            _straightenGridOn = EditStraightenGridToggle.IsChecked == true;
            ScheduleEditOverlayUpdate();
        };
        EditStraightenSlider.ValueChanged += (_, _) => ScheduleStraightenBake();

        EditRedactBlurButton.Click += (_, _) => _vm.SetRedactStyle(RedactStyle.Blur);
        EditRedactBlackButton.Click += (_, _) => _vm.SetRedactStyle(RedactStyle.Black);
        EditRedactMosaicButton.Click += (_, _) => _vm.SetRedactStyle(RedactStyle.Mosaic);
        EditRedactStrengthSlider.PreviewMouseLeftButtonUp += (_, _) => _vm.PersistRedactSettings();
        // Typing a style name must not reach the window's letter keys.
        EditPresetNameBox.GotKeyboardFocus += (_, _) => SuppressInputBindings();
        EditPresetNameBox.LostKeyboardFocus += (_, _) => RestoreInputBindings();

        AttachSliderUx(EditLookStrengthSlider, 1.0, EditLookStrengthLabel);
        AttachSliderUx(EditBwFilterSlider, 0.0, EditBwFilterLabel);
        AttachSliderUx(EditBrightnessSlider, 0.0, EditBrightnessLabel);
        AttachSliderUx(EditContrastSlider, 0.0, EditContrastLabel);
        AttachSliderUx(EditSaturationSlider, 0.0, EditSaturationLabel);
        AttachSliderUx(EditWarmthSlider, 0.0, EditWarmthLabel);
        AttachSliderUx(EditTintSlider, 0.0, EditTintLabel);
        AttachSliderUx(EditHighlightsSlider, 0.0, EditHighlightsLabel);
        AttachSliderUx(EditShadowsSlider, 0.0, EditShadowsLabel);
        AttachSliderUx(EditVignetteSlider, 0.0, EditVignetteLabel);
        AttachSliderUx(EditSharpenSlider, 0.0, EditSharpenLabel);
        AttachSliderUx(EditStructureSlider, 0.0, EditStructureLabel);
        AttachSliderUx(EditNrChromaSlider, 0.0, EditNrChromaLabel);
        AttachSliderUx(EditNrLumaSlider, 0.0, EditNrLumaLabel);
        AttachSliderUx(EditRedactStrengthSlider, 0.5, EditRedactStrengthLabel, _vm.PersistRedactSettings);
        AttachSliderUx(EditStraightenSlider, 0.0, EditStraightenLabel, ScheduleStraightenBake);
    }

    /// <summary>Applies a look to the selection from a key or menu, where nothing awaits it.</summary>
    private async Task ApplyLookSafeAsync()
    {
        try { await _vm.ApplyLookToSelectionAsync(); }
        catch (Exception ex) { AppLog.Warn("Look not applied to the selection", ex); }
        finally { RestoreFocusAfterFolderRescan(); }
    }

    // ---------------- Window and focus ----------------

    /// <summary>Notes a click that activates the window, so ActivationClick_PreviewDown can take it as a focus click.</summary>
    private void HookActivationClick()
    {
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source?.AddHook((IntPtr _, int msg, IntPtr _, IntPtr lParam, ref bool _) =>
        {
            if (msg == WM_MOUSEACTIVATE && !IsActive && (lParam.ToInt64() & 0xFFFF) == HTCLIENT) _activationClickPending = true;
            return IntPtr.Zero;
        });
    }

    /// <summary>The saved window bounds, when they still meet the desktop, then maximized if it was.</summary>
    private void ApplyWindowGeometry(SessionSnapshot s)
    {
        if (s.WindowWidth > 0 && s.WindowHeight > 0)
        {
            var saved = new Rect(s.WindowLeft, s.WindowTop, s.WindowWidth, s.WindowHeight);
            var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (saved.IntersectsWith(desktop))
            {
                Left = saved.Left;
                Top = saved.Top;
                Width = saved.Width;
                Height = saved.Height;
            }
        }
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
    }

    private static bool SecondMonitorAvailable() => MonitorHelper.Count() >= 2;

    /// <summary>After a rescan rebuilt the grid: the selected tile (or the viewer) gets the keys again.</summary>
    private void RestoreFocusAfterFolderRescan() => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (!_vm.IsGridMode)
        {
            Viewer.Focus();
            return;
        }
        ScrollGridToSelection();
        if (ThumbGrid.ItemContainerGenerator.ContainerFromIndex(ThumbGrid.SelectedIndex) is ListBoxItem item)
            Keyboard.Focus(item);
        else
            Keyboard.Focus(ThumbGrid);
    }), DispatcherPriority.Loaded);

    /// <summary>Scrolls the selected tile into view; while the sort popup is open it stays where it was on screen.</summary>
    private void ScrollGridToSelection() => Dispatcher.BeginInvoke(new Action(() =>
    {
        int idx = ThumbGrid.SelectedIndex;
        if (idx < 0) return;
        var panel = _gridPanel ??= FindVisualChild<VirtualizingFillWrapPanel>(ThumbGrid);
        if (panel is null) return;
        if (_sortAnchorScreenY is { } y) panel.ScrollIndexToScreenY(idx, y);
        else panel.ScrollToIndex(idx);
    }), DispatcherPriority.Loaded);

    private void CaptureSortAnchor()
        => _sortAnchorScreenY = (_gridPanel ??= FindVisualChild<VirtualizingFillWrapPanel>(ThumbGrid))?.SelectedItemScreenY();

    // The tree's selection opens the folder, except while the code itself selects it.
    private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_suppressTreeNav || e.NewValue is not FolderNode node) return;
        _vm.OpenFolderFromTree(node.Path);
    }

    private void LicenseWarningText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!KeyEntryWindow.ShowFor(this)) return;
        RefreshEntitlement();
        UpdateLicenseBanner();
    }

    /// <summary>A click on a tile: plain focuses it alone, Ctrl toggles it in the selection, Shift extends the range; a double-click opens it.</summary>
    private void ThumbGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is not { } container) return;
        int idx = ThumbGrid.ItemContainerGenerator.IndexFromContainer(container);
        if (idx < 0) return;
        if (e.ClickCount == 2 && container.DataContext is ThumbItem thumb) _vm.ActivateThumbCommand.Execute(thumb);
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) _vm.Selection.ToggleAt(idx);
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) _vm.Selection.ExtendRangeTo(idx);
        else _vm.Selection.FocusAt(idx);
        container.Focus();
        e.Handled = true;
    }

    // ---------------- Keys ----------------

    /// <summary>
    /// The window's key bindings leave while a popup or the search box needs plain keys, and come back
    /// when the last of them closes.
    /// </summary>
    private void SuppressInputBindings()
    {
        if (_savedInputBindings.Count > 0) return;
        foreach (InputBinding b in InputBindings) _savedInputBindings.Add(b);
        InputBindings.Clear();
    }

    private void RestoreInputBindings()
    {
        if (_vm.Search.IsOpen || _vm.IsSortPopupOpen || _vm.Filter.IsDatePopupOpen || _vm.Filter.IsExifPopupOpen) return;
        foreach (var b in _savedInputBindings) InputBindings.Add(b);
        _savedInputBindings.Clear();
    }

    /// <summary>'?' opens the help on any keyboard layout (matched as text), except while typing.</summary>
    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.Text != "?" || e.OriginalSource is TextBoxBase || _savedInputBindings.Count > 0) return;
        _vm.ToggleHelpCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// A press on "?" while the help sheet is open closes the sheet (a click outside it) before the button
    /// sees it; that press, made no later than the close, is swallowed, so "?" closes the sheet rather than
    /// opening it again.
    /// </summary>
    private void HelpButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => e.Handled = _helpClosedAt is int closedAt && e.Timestamp - closedAt <= 0;

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down: _vm.Search.MoveSelection(1); break;
            case Key.Up: _vm.Search.MoveSelection(-1); break;
            case Key.Enter: _vm.Search.ActivateSelected(); break;
            case Key.Escape: _vm.Search.Close(); break;
            default: return;
        }
        e.Handled = true;
    }

    // ---------------- Sort, date and EXIF popups ----------------

    private void PositionSortOverlayUnderButton() => PositionOverlayUnderButton(SortOverlay, SortButton);

    private void PositionDateOverlayUnderButton() => PositionOverlayUnderButton(DateOverlay, DateFilterButton);

    private void PositionExifOverlayUnderButton() => PositionOverlayUnderButton(ExifOverlay, ExifFilterButton);

    /// <summary>Puts a popup below its button, moved left as far as needed to stay in the window.</summary>
    private void PositionOverlayUnderButton(FrameworkElement overlay, FrameworkElement button)
    {
        if (!button.IsVisible) return;
        Point p = button.TranslatePoint(new Point(0, button.ActualHeight + 2), OverlayCanvas);
        double maxX = Math.Max(0, OverlayCanvas.ActualWidth - overlay.ActualWidth);
        Canvas.SetLeft(overlay, Math.Clamp(p.X, 0, maxX));
        Canvas.SetTop(overlay, Math.Max(0, p.Y));
    }

    // A click outside an open popup closes it; a click on its own button is left to the button's toggle.
    private bool ClickedOutside(MouseButtonEventArgs e, FrameworkElement overlay, FrameworkElement button)
        => !IsDescendantOf(e.OriginalSource as DependencyObject, overlay)
           && !IsDescendantOf(e.OriginalSource as DependencyObject, button);

    private void SortOverlay_ClickOutside(object sender, MouseButtonEventArgs e)
    {
        if (_vm.IsSortPopupOpen && ClickedOutside(e, SortOverlay, SortButton)) _vm.IsSortPopupOpen = false;
    }

    private void DateOverlay_ClickOutside(object sender, MouseButtonEventArgs e)
    {
        if (_vm.Filter.IsDatePopupOpen && ClickedOutside(e, DateOverlay, DateFilterButton)) _vm.Filter.IsDatePopupOpen = false;
    }

    private void ExifOverlay_ClickOutside(object sender, MouseButtonEventArgs e)
    {
        if (_vm.Filter.IsExifPopupOpen && ClickedOutside(e, ExifOverlay, ExifFilterButton)) _vm.Filter.IsExifPopupOpen = false;
    }

    // Escape closes an open popup; Enter closes the sort popup after a choice.
    private void SortOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_vm.IsSortPopupOpen || e.Key is not (Key.Escape or Key.Enter)) return;
        _vm.IsSortPopupOpen = false;
        FocusSelf();
        e.Handled = true;
    }

    private void DateOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_vm.Filter.IsDatePopupOpen || e.Key != Key.Escape) return;
        _vm.Filter.IsDatePopupOpen = false;
        FocusSelf();
        e.Handled = true;
    }

    private void ExifOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_vm.Filter.IsExifPopupOpen || e.Key != Key.Escape) return;
        _vm.Filter.IsExifPopupOpen = false;
        FocusSelf();
        e.Handled = true;
    }

    // ---------------- Slideshow ----------------

    /// <summary>
    /// While a slideshow plays, the pointer and the slideshow bar hide after 2.5 s without a move over
    /// the picture; any move brings them back.
    /// </summary>
    private void RestartSlideshowIdle()
    {
        if (_slideshowIdleTimer is null)
        {
            _slideshowIdleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _slideshowIdleTimer.Tick += (_, _) =>
            {
                _slideshowIdleTimer.Stop();
                ContentPanelBorder.Cursor = Cursors.None;
                SlideshowToolbar.Opacity = 0;
            };
        }
        _slideshowIdleTimer.Stop();
        if (_vm.Slideshow.IsActive && _vm.Slideshow.IsPlaying) _slideshowIdleTimer.Start();
    }

    private void RevealSlideshowChrome()
    {
        ContentPanelBorder.ClearValue(CursorProperty);
        SlideshowToolbar.Opacity = 1;
    }

    private void OnSlideshowModeChanged()
    {
        RevealSlideshowChrome();
        RestartSlideshowIdle();
        if (_vm.Slideshow.IsActive) Viewer.Focus();
        else FocusSelf();
    }

    private void OnSlideshowPlayingChanged()
    {
        RevealSlideshowChrome();
        RestartSlideshowIdle();
    }

    private void Window_PreviewMouseMove_Slideshow(object sender, MouseEventArgs e)
    {
        Point p = e.GetPosition(this);
        _slideshowMouseMoved = p != _slideshowMousePos;
        _slideshowMousePos = p;
        if (_vm.Slideshow.IsActive && _slideshowMouseMoved) RevealSlideshowChrome();
    }

    private void ContentPanel_MouseMove(object sender, MouseEventArgs e)
    {
        if (_vm.Slideshow.IsActive && _slideshowMouseMoved) RestartSlideshowIdle();
    }

    // Off the picture the pointer never hides.
    private void ContentPanel_MouseLeave(object sender, MouseEventArgs e) => _slideshowIdleTimer?.Stop();
}
