/*
 * Connects the main window to its view model and keeps the window's layout in step with it. The
 * constructor creates the view model, makes it the data context, and subscribes window actions to
 * its request events and property changes. The view model asks, and the window carries out focus,
 * fullscreen, dialogs, overlays and viewer sizing. While the search, date, EXIF or sort popup is
 * open, the window's input bindings are suppressed, and they are restored when it closes. The main
 * and reference viewers report wheel, zoom and activation back to the view model, and in compare
 * mode with zoom sync on they mirror each other's view.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FlashView.App.Controls;
using FlashView.App.Services;
using FlashView.App.ViewModels;
using FlashView.App.Localization;

namespace FlashView.App;

public partial class MainWindow : Window
{
    private bool _straightenGridOn = true;
    private int _lastStyleIndex = -1;
    // Remember the last real width of the folder panel so it is restored when the panel is shown again.
    private double _lastFolderWidth = 240;

    private readonly List<InputBinding> _savedInputBindings = new();

    public MainWindow()
    {
        // The view model is created and assigned as DataContext before InitializeComponent, so
        // bindings declared in markup find it as soon as they are created. It is given this
        // window's dispatcher.
        _vm = new MainViewModel(Dispatcher);
        DataContext = _vm;
        InitializeComponent();
        // Set after InitializeComponent, so it replaces any title given in markup.
        Title = BuildTitle();

        _vm.FocusRequested += FocusSelf;
        _vm.GridScrollToSelectionRequested += ScrollGridToSelection;
        _vm.FocusTreeRequested += FocusTree;
        _vm.FullscreenRequested += ToggleFullscreen;
        _vm.ToggleSecondaryDisplayRequested += ToggleSecondaryDisplay;
        _vm.FullResReady += bmp => Viewer.UpgradeSource(bmp);
        // A progressive upgrade first reapplies the native size from the view model, so zoom is
        // computed against the real image size. In edit mode this is skipped because the
        // CurrentImage handler below sets an edit-specific size.
        _vm.ProgressiveUpgrade += bmp =>
        {
            if (!_vm.IsEditMode)
                Viewer.ApplyNativeSizeFromVm(_vm);
            Viewer.UpgradeSource(bmp);
        };
        _vm.PersistSessionRequested += ScheduleSessionPersist;
        _vm.SettingsRequested += OpenSettings;
        _vm.AboutRequested += OpenAbout;
        // The help keys (F1, ?) set IsHelpVisible; the sheet shows while it is set and clears it when closed.
        _vm.PropertyChanged += (_, e) =>
        {
            // Only a change to true opens the sheet. The false raised by the Closed handler is
            // ignored, so closing the sheet cannot reopen it. Each true change creates a new
            // modeless window.
            if (e.PropertyName != nameof(MainViewModel.IsHelpVisible) || !_vm.IsHelpVisible) return;
            var help = new HelpWindow { Owner = this };
            // Closing records Environment.TickCount (milliseconds since system start) in
            // _helpClosedAt and returns keyboard focus to the window.
            help.Closed += (_, _) => { _vm.IsHelpVisible = false; _helpClosedAt = Environment.TickCount; FocusSelf(); };
            help.Show();
        };
        _vm.ExportRequested += OpenExportDialog;
        _vm.ImportRequested += OpenImportDialog;
        _vm.CopyToFolderRequested += OpenCopyToFolderDialog;
        _vm.ConfirmDeleteRequested += ConfirmDelete;
        _vm.ConfirmBatchRequested += ConfirmBatch;
        _vm.ConfirmRemoveEditsRequested += ConfirmRemoveEdits;
        _vm.ConfirmApplyLookRequested += ConfirmApplyLook;

        _vm.Search.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SearchViewModel.IsOpen)) return;
            if (_vm.Search.IsOpen)
                SuppressInputBindings();
            else
                RestoreInputBindings();
        };
        // Focus is queued at Input priority rather than set inside the event, so it runs after the
        // current handler has returned.
        _vm.Search.FocusRequested += () => Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(SearchBox)), DispatcherPriority.Input);
        _vm.Filter.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(FilterViewModel.IsDatePopupOpen)) return;
            // Bindings are suppressed at once, so no shortcut fires while the popup is up.
            // Positioning and focusing the first date picker are queued until the overlay can be
            // placed.
            if (_vm.Filter.IsDatePopupOpen) {
                SuppressInputBindings();
                Dispatcher.BeginInvoke(new Action(() => {
                    PositionDateOverlayUnderButton();
                    DateFromPicker.Focus();
                    Keyboard.Focus(DateFromPicker);
                }), System.Windows.Threading.DispatcherPriority.Input);
            } else
                RestoreInputBindings();
        };
        _vm.Filter.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(FilterViewModel.IsExifPopupOpen)) return;
            if (_vm.Filter.IsExifPopupOpen) {
                // Facets are refreshed before the popup takes focus, so the camera box offers
                // choices for the current images.
                _vm.RefreshExifFacets();
                SuppressInputBindings();
                Dispatcher.BeginInvoke(new Action(() => {
                    PositionExifOverlayUnderButton();
                    ExifCameraBox.Focus();
                    Keyboard.Focus(ExifCameraBox);
                }), System.Windows.Threading.DispatcherPriority.Input);
            } else
                RestoreInputBindings();
        };
        // Each overlay registers a preview mouse handler for outside clicks and a preview key
        // handler. The key handler uses handledEventsToo, so it still sees keys that an inner
        // control has already marked handled.
        PreviewMouseDown += ExifOverlay_ClickOutside;
        AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(ExifOverlay_PreviewKeyDown), handledEventsToo: true);
        PreviewMouseDown += DateOverlay_ClickOutside;
        AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(DateOverlay_PreviewKeyDown), handledEventsToo: true);
        // Sort popup owns keys while open.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.IsSortPopupOpen)) return;
            if (_vm.IsSortPopupOpen) {
                SuppressInputBindings();
                // The anchor is captured when the popup opens and cleared to null when it closes,
                // so each opening positions against a fresh anchor.
                CaptureSortAnchor();
                Dispatcher.BeginInvoke(new Action(PositionSortOverlayUnderButton), System.Windows.Threading.DispatcherPriority.Input);
            } else {
                _sortAnchorScreenY = null;
                RestoreInputBindings();
            }
        };
        PreviewMouseDown += SortOverlay_ClickOutside;
        AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(SortOverlay_PreviewKeyDown), handledEventsToo: true);
        // Any mouse press while search is open closes it, unless the press lands inside the search
        // overlay. IsDescendantOf checks this by walking visual and logical parents.
        PreviewMouseDown += (_, e) =>
        {
            if (!_vm.Search.IsOpen)
                return;
            if (IsDescendantOf(e.OriginalSource as DependencyObject, SearchOverlayView))
                return;
            _vm.Search.Close();
        };

        Viewer.WheelNavigation += delta => _vm.NavigateDelta(delta);
        Viewer.FullResRequested += () => _ = _vm.RequestFullResAsync();
        Viewer.BackToGridRequested += () => _vm.ShowGridCommand.Execute(null);
        InitEditMode();

        ReferenceViewer.WheelNavigation += delta => _vm.NavigateDelta(delta);
        ReferenceViewer.FullResRequested += () => _ = _vm.RequestReferenceFullResAsync();
        ReferenceViewer.BackToGridRequested += () => _vm.ShowGridCommand.Execute(null);
        // A click that activates either viewer switches the active compare side.
        Viewer.ActivateRequested += SwitchActiveSideWithZoom;
        ReferenceViewer.ActivateRequested += SwitchActiveSideWithZoom;
        // Share the main viewer's context menu.
        ReferenceViewer.ContextMenu = Viewer.ContextMenu;
        // Both viewers take the initial StickyZoom value here, and the handler below keeps them
        // equal whenever the view model changes it.
        Viewer.StickyZoom = ReferenceViewer.StickyZoom = _vm.StickyZoom;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.StickyZoom))
                return;
            Viewer.StickyZoom = ReferenceViewer.StickyZoom = _vm.StickyZoom;
        };
        Viewer.PreviewMouseRightButtonDown += CompareActivateOnRightClick;
        ReferenceViewer.PreviewMouseRightButtonDown += CompareActivateOnRightClick;
        _vm.ReferenceFullResReady += bmp => ReferenceViewer.UpgradeSource(bmp);
        // Each viewer's view change is applied to the other only while compare mode and zoom sync
        // are both on. Otherwise the two panes zoom independently.
        Viewer.ViewChanged += (isFit, scale, cx, cy) =>
        {
            if (_vm.IsCompareMode && _vm.CompareZoomSync)
                ReferenceViewer.ApplyView(isFit, scale, cx, cy);
        };
        ReferenceViewer.ViewChanged += (isFit, scale, cx, cy) =>
        {
            if (_vm.IsCompareMode && _vm.CompareZoomSync)
                Viewer.ApplyView(isFit, scale, cx, cy);
        };
        _vm.CompareLayoutChanged += () =>
        {
            LayoutComparePanes();
            // The fits are invalidated at Loaded priority, after the layout pass has given the
            // rearranged panes their new sizes. Fitting earlier would use the old pane sizes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Viewer.InvalidateFit();
                ReferenceViewer.InvalidateFit();
                Viewer.Focus();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        };
        ContentPanelBorder.MouseMove += ContentPanel_MouseMove;
        ContentPanelBorder.MouseLeave += ContentPanel_MouseLeave;
        PreviewMouseMove += Window_PreviewMouseMove_Slideshow;

        PreviewTextInput += OnPreviewTextInput;

        Loaded += OnLoaded;
        Closing += OnClosing;
        GotKeyboardFocus += OnAnyKeyboardFocus;
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.IsFolderPanelVisible)
                               or nameof(MainViewModel.FolderPanelVisibility))
                UpdateFolderColumns();
            else if (e.PropertyName == nameof(MainViewModel.CurrentImage)) {
                // With a committed crop or a raw edit in edit mode, zoom is measured against the
                // size from EditZoomReference, and fit upscaling is turned off. Without both
                // conditions the ordinary native size from the view model is used.
                if (_vm.IsEditMode && (_vm.HasCommittedCrop || _vm.IsRawEdit)
                    && _vm.CurrentImage is { } edited) {
                    var (editW, editH) = _vm.EditZoomReference(edited);
                    Viewer.NativePixelWidth = editW;
                    Viewer.NativePixelHeight = editH;
                    Viewer.AllowFitUpscale = false;
                    Viewer.InvalidateFit();
                } else
                    Viewer.ApplyNativeSizeFromVm(_vm);
            } else if (e.PropertyName == nameof(MainViewModel.ReferenceImage))
            {
                // The reference pane's native size comes from the compare reference path. Its fit
                // waits for layout, like the compare layout change above.
                ReferenceViewer.ApplyNativeSizeForPath(_vm, _vm.CompareReferencePath);
                Dispatcher.BeginInvoke(new Action(() => ReferenceViewer.InvalidateFit()),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            else if (e.PropertyName == nameof(MainViewModel.ShootDepth))
                SyncDepthBox();
            else if (e.PropertyName is nameof(MainViewModel.HistogramVisibility) or nameof(MainViewModel.ExifPanelVisibility))
                Dispatcher.BeginInvoke(new Action(PositionExifPanel), DispatcherPriority.Loaded);
        };
        _vm.Slideshow.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SlideshowController.IsActive))
                OnSlideshowModeChanged();
            else if (e.PropertyName == nameof(SlideshowController.IsPlaying))
                OnSlideshowPlayingChanged();
        };

        // Called once here, so the columns match the initial visibility before any change
        // notification arrives.
        UpdateFolderColumns();
        FolderPanelBorder.SizeChanged += (_, _) =>
        {
            // Widths are stored only while the panel is shown and wider than 10. A collapsed
            // column of width 0 therefore never replaces the width to restore.
            if (_vm.IsFolderPanelVisible && FolderPanelBorder.ActualWidth > 10)
                _lastFolderWidth = FolderPanelBorder.ActualWidth;
        };

        // Dark title bar (DWMWA_USE_IMMERSIVE_DARK_MODE = 20). Must be set after the window handle exists.
        SourceInitialized += (_, _) => { ApplyDarkTitleBar(); HookActivationClick(); };
        // When the window maximizes (or un-maximizes) the Viewer's host size changes — invalidate explicitly.
        StateChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() => Viewer.InvalidateFit()),
            System.Windows.Threading.DispatcherPriority.Loaded);
        // Wire post-layout hooks once the grid's visual children exist.
        ThumbGrid.LayoutUpdated += OnGridLayoutUpdated;
        ExifPanelHost.SizeChanged += (_, _) => PositionExifPanel();
        // The panel's left x is saved as an offset from the right edge, so it stays docked right
        // when the host resizes. Example: host 1000 wide, panel 280, x 600 gives offset 120.
        // Dragging past the right edge clamps the offset to 0.
        ExifPanelView.PositionChanged += (x, y) =>
        {
            double panelW = ExifPanelHost.ActualWidth;
            double rightOffset = Math.Max(0, panelW - x - ExifPanelView.Width);
            _vm.SaveExifPanelPosition(rightOffset, y);
        };
        ExifPanelView.CloseRequested += () => _vm.IsExifPanelVisible = false;
    }

    private void ExifFacetBox_DropDownOpened(object? sender, EventArgs e) => _vm.RefreshExifFacets();

    private void PositionExifPanel()
    {
        // Before the host has been laid out its width is 0, and no position is computed.
        if (ExifPanelHost.ActualWidth <= 0) return;
        var panel = ExifPanelView;
        // Without a saved top, the panel sits 12 from the top, or below the histogram when it is
        // visible. That is 12 + histogram height (118 if not yet measured) + 8, for example 138.
        double rightOffset = _vm.Settings.ExifPanelRightOffset ?? 12;
        double topY;
        if (_vm.Settings.ExifPanelTopOffset is { } saved)
            topY = saved;
        else
            topY = _vm.IsHistogramVisible
                ? 12 + (HistogramOverlay.ActualHeight > 0 ? HistogramOverlay.ActualHeight : 118) + 8
                : 12;

        // This reverses the saved right offset: host 800, panel 280, offset 12 gives x 508. The
        // clamps keep the panel inside the host. On a 250-wide host maxX is max(0, -30) = 0, so x
        // becomes 0. An unmeasured panel height counts as 200.
        double x = ExifPanelHost.ActualWidth - panel.Width - rightOffset;
        double y = topY;
        double maxX = Math.Max(0, ExifPanelHost.ActualWidth - panel.Width);
        double panelH = panel.ActualHeight > 0 ? panel.ActualHeight : 200;
        double maxY = Math.Max(0, ExifPanelHost.ActualHeight - panelH);
        x = Math.Max(0, Math.Min(x, maxX));
        y = Math.Max(0, Math.Min(y, maxY));
        Canvas.SetLeft(panel, x);
        Canvas.SetTop(panel, y);
    }

    private void OnGridLayoutUpdated(object? sender, EventArgs e)
    {
        // LayoutUpdated fires after every layout pass. The panel lookup is cached, and the wired
        // flags make each subscription happen once.
        _gridPanel ??= FindVisualChild<VirtualizingFillWrapPanel>(ThumbGrid);
        if (_gridPanel is null) return;

        if (!_gridEventsWired)
        {
            _gridEventsWired = true;
            _gridPanel.VisibleRangeChanged += (first, last) => _vm.OnGridViewportChanged(first, last);
            // Publishing once on wiring gives the view model the initial visible range without
            // waiting for a scroll.
            _gridPanel.PublishCurrentVisibleRange();
        }

        // The scroll bar is a template part that may not exist yet, so the lookup is retried on
        // each layout until it is found. Thumb dragging is bracketed by BeginThumbDrag at
        // ThumbTrack and EndThumbDrag at EndScroll.
        if (!_scrollDragWired)
        {
            var scrollViewer = FindVisualChild<ScrollViewer>(ThumbGrid);
            var scrollBar = (scrollViewer?.Template?.FindName("PART_VerticalScrollBar", scrollViewer) as ScrollBar);
            if (scrollBar is not null)
            {
                _scrollDragWired = true;
                scrollBar.Scroll += (_, se) =>
                {
                    if (se.ScrollEventType == ScrollEventType.ThumbTrack)
                        _gridPanel?.BeginThumbDrag();
                    else if (se.ScrollEventType == ScrollEventType.EndScroll)
                        _gridPanel?.EndThumbDrag();
                };
            }
        }
    }

    private void ApplyDarkTitleBar()
    {
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero until the window source exists, which is why this runs from
            // SourceInitialized. Any exception from the native call is swallowed.
            if (hwnd == IntPtr.Zero) return;
            int enabled = 1;
            DwmSetWindowAttribute(hwnd, DarkTitleBar.DWMWA_USE_IMMERSIVE_DARK_MODE, ref enabled, sizeof(int));
        }
        catch
        {
            // Unsupported OS version: silently skip.
        }
    }

    private void UpdateFolderColumns()
    {
        bool show = _vm.IsFolderPanelVisible;
        // Hiding sets both the folder and splitter columns to 0 and drops MinWidth to 0. A
        // remaining MinWidth of 140 would keep the column visible. Showing restores the last width
        // recorded by the SizeChanged handler.
        FolderCol.Width = show ? new GridLength(_lastFolderWidth) : new GridLength(0);
        FolderCol.MinWidth = show ? 140 : 0;
        SplitterCol.Width = show ? new GridLength(5) : new GridLength(0);
        UpdateFocusBorders();
    }

    // ---------------- Focus indicators ----------------

    private void OnAnyKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => UpdateFocusBorders();

    private void UpdateFocusBorders()
    {
        var focused = Keyboard.FocusedElement as DependencyObject;
        bool inFolder = IsDescendantOf(focused, FolderPanelBorder);
        bool inContent = IsDescendantOf(focused, ContentPanelBorder);
        // Accent borders appear only while the folder panel is visible. Otherwise both borders use
        // the idle brush, whatever has focus.
        bool showAccents = _vm.IsFolderPanelVisible;
        FolderPanelBorder.BorderBrush = (showAccents && inFolder) ? FocusAccent : FocusIdle;
        ContentPanelBorder.BorderBrush = (showAccents && inContent) ? FocusAccent : FocusIdle;
    }

    private static bool IsDescendantOf(DependencyObject? child, DependencyObject ancestor)
    {
        while (child is not null)
        {
            if (ReferenceEquals(child, ancestor)) return true;
            // Falls back to the logical parent when there is no visual parent, so elements outside
            // the visual tree still reach their ancestor. A null start returns false.
            child = VisualTreeHelper.GetParent(child) ?? LogicalTreeHelper.GetParent(child);
        }
        return false;
    }

    private static string BuildTitle()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        // A missing assembly version yields just the application name.
        return v is null ? "FlashView" : $"FlashView {FlashView.App.Services.UpdateChecker.Display(v)}";
    }

    private void FocusTree() => Dispatcher.BeginInvoke(new Action(() =>
    {
        // Runs queued at Input priority and does nothing when the folder panel is hidden. It
        // focuses the selected item if one is found, otherwise the tree itself.
        if (!_vm.IsFolderPanelVisible) return;
        var selected = FindSelectedTreeViewItem(FolderTree);
        if (selected is not null)
        {
            selected.Focus();
            Keyboard.Focus(selected);
        }
        else
        {
            FolderTree.Focus();
            Keyboard.Focus(FolderTree);
        }
        UpdateFocusBorders();
    }), DispatcherPriority.Input);

    /// <summary>
    /// Depth-first search over generated containers only. Collapsed branches and items without a
    /// realized container are skipped, so a selection inside them is not found and null is
    /// returned.
    /// </summary>
    private static TreeViewItem? FindSelectedTreeViewItem(ItemsControl parent)
    {
        for (int i = 0; i < parent.Items.Count; i++)
        {
            if (parent.ItemContainerGenerator.ContainerFromIndex(i) is not TreeViewItem item)
                continue;
            if (item.IsSelected) return item;
            if (!item.IsExpanded) continue;
            var found = FindSelectedTreeViewItem(item);
            if (found is not null) return found;
        }
        return null;
    }

    private void ToggleFullscreen()
    {
        if (_isFullscreen)
        {
            // Leaving fullscreen restores the style and state saved on entry.
            WindowStyle = _savedWindowStyle;
            WindowState = _savedWindowState;
            _isFullscreen = false;
        }
        else
        {
            _savedWindowStyle = WindowStyle;
            _savedWindowState = WindowState;
            WindowStyle = WindowStyle.None;
            // Going through Normal before Maximized makes a window that was already maximized
            // maximize again under the borderless style.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            _isFullscreen = true;
        }
        // The viewer's host size changes, so its fit is recomputed after layout.
        Dispatcher.BeginInvoke(new Action(() => Viewer.InvalidateFit()),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public void RestoreGridFocus()
    {
        Activate();
        if (_vm.IsGridMode)
            ThumbGrid.Focus();
    }

    // Toggle state is persisted to Settings so the next launch can restore it.
    private void ToggleSecondaryDisplay()
    {
        // A second toggle only closes the loupe. The Closed handler below clears the field and the
        // flags.
        if (_secondaryLoupe is not null)
        {
            _secondaryLoupe.Close();
            return;
        }
        var bounds = FlashView.App.Services.MonitorHelper.FindOtherMonitor(this);
        // With no other monitor found, nothing opens.
        if (!bounds.HasValue)
            return;
        _secondaryLoupe = new LoupeWindow(_vm);
        _secondaryLoupe.Closed += (_, _) =>
        {
            _secondaryLoupe = null;
            OnSecondaryLoupeClosed();
            _vm.IsSecondaryDisplayActive = false;
            // During shutdown the persisted flag stays true, so the next launch reopens the loupe.
            // Only a close made by the user stores false.
            if (!_shuttingDown)
            {
                _vm.Settings.SecondaryDisplayActive = false;
                _vm.Settings.Save();
            }
        };
        // The handle is created before Show so the physical bounds can be applied to a real window
        // first.
        new WindowInteropHelper(_secondaryLoupe).EnsureHandle();
        FlashView.App.Services.MonitorHelper.SetPhysicalBounds(_secondaryLoupe, bounds.Value);
        _vm.IsSecondaryDisplayActive = true;
        _secondaryLoupe.Show();
        OnSecondaryLoupeOpened();
        Activate();
        ThumbGrid.Focus();
        // The loupe follows the grid selection, so the main window switches to grid mode.
        if (!_vm.IsGridMode)
            _vm.IsGridMode = true;
        // Re-stamp the current selection so the newly opened window picks it up.
        if (_vm.GridSelection is { } selection)
        {
            // Setting null and then the same value forces two change notifications. Assigning the
            // unchanged value alone might raise none.
            _vm.GridSelection = null;
            _vm.GridSelection = selection;
        }
        // Session-memory: remember the toggle so the next launch restores.
        _vm.Settings.SecondaryDisplayActive = true;
        _vm.Settings.Save();
    }

    private void OpenSettings()
    {
        var win = new SettingsWindow(_vm) { Owner = this };
        // Modal. Focus returns to the main window once the dialog closes.
        win.ShowDialog();
        FocusSelf();
    }

    private void OpenAbout()
    {
        var win = new AboutWindow() { Owner = this };
        win.ShowDialog();
        // About may have entered or released a licence.
        RefreshEntitlement();
        // Entitlement and banner are refreshed only after the dialog closes.
        UpdateLicenseBanner();
        FocusSelf();
    }

    // When the breadcrumb overflows, keep the current folder (its right end) visible.
    private void BreadcrumbScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Scrolls only when the extent or viewport width changes. A scroll made by the user
        // changes only the offset and is left alone.
        if (e.ExtentWidthChange != 0 || e.ViewportWidthChange != 0)
            BreadcrumbScroll.ScrollToRightEnd();
    }

    // Menu command wrappers — no-op if the command cannot execute.
    private void ExportMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.ExportCommand.CanExecute(null)) _vm.ExportCommand.Execute(null);
    }

    private void SlideshowMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Slideshow.ToggleCommand.CanExecute(null)) _vm.Slideshow.ToggleCommand.Execute(null);
    }

    private void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.DeleteCurrentCommand.CanExecute(null)) _vm.DeleteCurrentCommand.Execute(null);
    }

    // ---------------- Loupe context menu ----------------

    private void LoupeContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Check states are copied from the view model each time the menu opens, so they reflect
        // the current state rather than staying bound.
        FastCullingMenuItem.IsChecked = _vm.AutoAdvanceEnabled;
        LoupeSlideshowMenuItem.IsChecked = _vm.Slideshow.IsActive;
        LoupeExifMenuItem.IsChecked = _vm.IsExifPanelVisible;
        LoupeHistogramMenuItem.IsChecked = _vm.IsHistogramVisible;
        LoupeCompareMenuItem.IsChecked = _vm.IsCompareMode;
        LoupeZoomSyncMenuItem.IsChecked = _vm.CompareZoomSync;
        LoupeZoomSyncMenuItem.Visibility = _vm.IsCompareMode ? Visibility.Visible : Visibility.Collapsed;
        LoupeStickyZoomMenuItem.IsChecked = _vm.StickyZoom;
        LoupeFullscreenMenuItem.IsChecked = _isFullscreen;
        LoupeSecondScreenMenuItem.IsEnabled = SecondMonitorAvailable();
        LoupeSecondScreenMenuItem.IsChecked = _vm.IsSecondaryDisplayActive;
        // Edit needs both a possible edit and a pro licence. Without pro, the licence tooltip
        // explains why it is disabled.
        LoupeEditMenuItem.IsEnabled = _vm.CanEnterEditMode && _vm.IsPro;
        LoupeEditMenuItem.ToolTip = _vm.IsPro ? null : L.S.License_EditIsProTooltip;
        // External editor items are inserted directly after the edit item.
        bool hasExternal = RebuildExternalEditItems(LoupeEditGroupMenuItem,
            LoupeEditGroupMenuItem.Items.IndexOf(LoupeEditMenuItem) + 1);
        // Remove Edit is shown only when there is a living edit to remove.
        LoupeRemoveEditMenuItem.Visibility = _vm.CanRemoveLivingEdit ? Visibility.Visible : Visibility.Collapsed;
        // The group is enabled only when one of its entries could be used, as decided by
        // EditGroupIsOpenable. Its tooltip explains the pro requirement only when
        // EditGroupExplainsPro says so.
        bool groupHasOpenable = EditGroupIsOpenable(
            LoupeEditMenuItem.IsEnabled, hasExternal,
            LoupeRemoveEditMenuItem.Visibility == Visibility.Visible);
        LoupeEditGroupMenuItem.IsEnabled = groupHasOpenable;
        LoupeEditGroupMenuItem.ToolTip =
            EditGroupExplainsPro(groupHasOpenable, _vm.IsPro, _vm.CanEnterEditMode)
                ? L.S.License_EditIsProTooltip : null;
        LoupeCopyImageMenuItem.IsEnabled = _vm.CopyImageCommand.CanExecute(null);
        LoupeCopyPathMenuItem.IsEnabled = _vm.CopyPathCommand.CanExecute(null);
        LoupeUndoMenuItem.IsEnabled = _vm.UndoCommand.CanExecute(null);
        LoupeApplyPresetMenuItem.Visibility = _vm.IsPro ? Visibility.Visible : Visibility.Collapsed;
        RebuildApplyPresetSubmenu(LoupeApplyPresetMenuItem);
    }

    private void EditMenuItem_Click(object sender, RoutedEventArgs e)
    {
        _vm.ToggleEditFromAnywhere();
    }

    // Rebuilds the external-editor items in the edit group. Returns whether any editor is listed
    // and external editing is currently possible.
    private bool RebuildExternalEditItems(MenuItem group, int insertAt)
    {
        // Clear out any items we previously inserted. We tag inserted MenuItems so we can find and
        // remove them without touching the rest of the static context menu.
        for (int i = group.Items.Count - 1; i >= 0; i--)
            if (group.Items[i] is FrameworkElement prev && Equals(prev.Tag, ExternalEditItemTag))
                group.Items.RemoveAt(i);
        // Tagged items from earlier openings were removed from the end backwards, so removals did
        // not shift indices still to be visited.
        var editors = _vm.ExternalEditors;
        var editEnabled = _vm.CanEditExternally;
        for (int i = 0; i < editors.Count; i++)
        {
            // The per-iteration local is what the click handler captures, so each item runs its
            // own editor.
            var editor = editors[i];
            var item = new MenuItem
            {
                Header = MainViewModel.ExternalEditLabelFor(editor),
                IsEnabled = editEnabled,
                Tag = ExternalEditItemTag,
                ToolTip = _vm.IsPro ? null : L.S.License_EditIsProTooltip
            };
            // Show the tooltip even while the item is disabled.
            item.SetValue(ToolTipService.ShowOnDisabledProperty, true);
            // Per-editor automation ids: the first keeps the plain id, extras are numbered.
            item.SetValue(AutomationProperties.AutomationIdProperty,
                i == 0 ? "LoupeEditExternallyMenuItem" : $"LoupeEditExternallyMenuItem{i + 1}");
            // CanExecute is checked again at click time, because state may have changed since the
            // menu was built.
            item.Click += (_, _) => { if (_vm.EditExternallyCommand.CanExecute(editor)) _vm.EditExternallyCommand.Execute(editor); };
            // Inserting at insertAt + i keeps the editors in list order.
            group.Items.Insert(insertAt + i, item);
        }
        // True only when at least one editor is listed and external editing is enabled.
        return editors.Count > 0 & editEnabled;
    }
}
