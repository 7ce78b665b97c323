/*
 * Handles keyboard and mouse input for the thumbnail grid, the recent-roots menu, the depth combo
 * box, the license warning banner and saving the session. Grid navigation works out a target index
 * from the column count and passes it to the view model's selection. It then scrolls the
 * virtualizing panel and focuses the item container once it exists. The panel is cached in
 * _gridPanel, and _syncingDepth and _suppressTreeNav guard against event loops. Session state is
 * captured into a snapshot that is saved after a 500 ms delay while the app runs, and saved
 * directly when the window closes.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FlashView.App.Controls;
using FlashView.App.Services;
using FlashView.App.Services.License;
using FlashView.App.ViewModels;

namespace FlashView.App;

public partial class MainWindow : Window
{
    /// <summary>False unless the mouse is strictly inside <c>[0,width) x [0,height)</c> - half-open,
    /// so a point exactly at the right/bottom edge does not qualify.</summary>
    internal static bool IsInsideRect(Point p, double width, double height) =>
        p.X >= 0 && p.Y >= 0 && p.X < width && p.Y < height;

    /// <summary>Click in the image area where the app is not active: Focus() fails, TextBox keeps
    /// its caret and Ctrl+V would go to it. First ViewArea click = focus.</summary>
    private void ActivationClick_PreviewDown(object sender, MouseButtonEventArgs e)
    {
        // The pending flag is cleared before any other check, so only the first click after it is
        // set is considered, even when that click falls outside the loupe.
        if (!_activationClickPending)
            return;
        _activationClickPending = false;
        if (!LoupeSplit.IsVisible)
            return;
        if (!IsInsideRect(e.GetPosition(LoupeSplit), LoupeSplit.ActualWidth,
                LoupeSplit.ActualHeight))
            return;
        // Focus goes to the nearest ZoomPanControl above the click source. The click is consumed
        // even if no such control is found.
        FindAncestor<ZoomPanControl>(e.OriginalSource as DependencyObject)?.Focus();
        e.Handled = true;
    }

    /// <summary>Re-reads entitlement from disk (focus lost; covers cert import outside the dialog).</summary>
    internal void RefreshEntitlement() => _vm.RefreshEntitlement();

    /// <summary>True when at least one mode is presentable, so the group must be visible.</summary>
    internal static bool EditGroupIsOpenable(bool editEnabled, bool externallyUsable, bool removeVisible)
        => editEnabled || externallyUsable || removeVisible;

    /// <summary>The "Available in Pro" hint appears only when the disprivileged user is actually blocked
    /// by Pro - the Edit group may be visible for other reasons (External Editor / Remove from disk).</summary>
    internal static bool EditGroupExplainsPro(bool openable, bool isPro, bool editWouldBePossible)
        => !openable && !isPro && editWouldBePossible;

    /// <summary>
    /// Walks up the visual parents starting with d itself and returns the first match. Returns null
    /// when d is null or no ancestor matches.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T t)
                return t;
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>
    /// Checks run in a fixed order: open popups, then Enter, then Ctrl+A, then the navigation keys.
    /// </summary>
    private void ThumbGrid_KeyDown(object sender, KeyEventArgs e)
    {
        // Popines saját fókuszban vannak (szűrő/sorrend Popup) - nem a mozgatást nyeljük el.
        if (_vm.IsSortPopupOpen || _vm.Filter.IsDatePopupOpen || _vm.Filter.IsExifPopupOpen)
            return;

        if (e.Key == Key.Enter && ThumbGrid.SelectedItem is ThumbItem enterThumb)
        {
            _vm.ActivateThumbCommand.Execute(enterThumb);
            e.Handled = true;
            return;
        }

        var mods = Keyboard.Modifiers;
        // True only when Control is the sole modifier among Alt, Control and Shift, so
        // Ctrl+Shift+A does not select all.
        var ctrl = (mods & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.Control;
        if (e.Key == Key.A && ctrl)
        {
            _vm.Selection.SelectAll();
            e.Handled = true;
            return;
        }

        // Any other key is left unhandled and keeps the ListBox's default behaviour.
        bool isNavKey = e.Key is Key.Left or Key.Right or Key.Up or Key.Down
                                or Key.PageUp or Key.PageDown or Key.Home or Key.End;
        if (!isNavKey)
            return;

        bool shift = (mods & ModifierKeys.Shift) == ModifierKeys.Shift;
        // Shift extends the range even when other modifiers are also held.
        MoveGridSelection(e.Key, shift);
        e.Handled = true;
    }

    /// <summary>
    /// With 4 columns, 10 items and cur 5: Up gives 1 and PageDown gives min(9, 17) = 9. With cur
    /// 7, Down would give 11, which is not below 10, so the index stays 7.
    /// </summary>
    private void MoveGridSelection(Key key, bool extendRange)
    {
        int count = ThumbGrid.Items.Count;
        if (count == 0) return;
        int cur = ThumbGrid.SelectedIndex;
        // With no selection the move is computed from index 0, so Right selects item 1.
        if (cur < 0) cur = 0;

        int cols = Math.Max(1, GridColumnCount());

        int newIdx = key switch
        {
            Key.Left  => cur > 0 ? cur - 1 : cur,
            Key.Right => cur < count - 1 ? cur + 1 : cur,
            Key.Up    => cur - cols >= 0 ? cur - cols : cur,
            Key.Down  => cur + cols < count ? cur + cols : cur,
            Key.PageUp   => Math.Max(0, cur - cols * 3),
            Key.PageDown => Math.Min(count - 1, cur + cols * 3),
            Key.Home  => 0,
            Key.End   => count - 1,
            _ => cur
        };

        // Compared with the real SelectedIndex, so Home with no selection (-1) still selects item
        // 0.
        if (newIdx == ThumbGrid.SelectedIndex) return;

        if (extendRange)
            _vm.Selection.ExtendRangeTo(newIdx);
        else
            _vm.Selection.MoveFocusTo(newIdx);

        // The panel is looked up once and then cached. Scrolling first brings a virtualized item
        // into view so its container can be generated.
        var panel = _gridPanel ?? (_gridPanel = FindVisualChild<VirtualizingFillWrapPanel>(ThumbGrid));
        panel?.ScrollToIndex(newIdx);

        // Keyboard focus moves only if the grid already held it.
        if (!ThumbGrid.IsKeyboardFocusWithin)
            return;

        // Focus the item container once it has been generated.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // If the selection changed again before this queued callback runs, the older move does
            // nothing.
            if (ThumbGrid.SelectedIndex != newIdx)
                return;
            // If the container has still not been generated, focus is left where it is.
            if (ThumbGrid.ItemContainerGenerator.ContainerFromIndex(newIdx) is ListBoxItem item)
            {
                item.Focus();
                Keyboard.Focus(item);
            }
        });
    }

    /// <summary>
    /// Uses the panel's actual column count when it can. Otherwise the count is computed from the
    /// grid width, 248 and the user's column setting. An unmeasured grid counts as 1 column.
    /// </summary>
    private int GridColumnCount()
    {
        var panel = _gridPanel ?? (_gridPanel = FindVisualChild<VirtualizingFillWrapPanel>(ThumbGrid));
        if (panel != null)
            return Math.Max(1, panel.Columns);

        double w = ThumbGrid.ActualWidth;
        if (w <= 0) return 1;
        return Math.Max(1, GridMath.ComputeColumns(w, 248, _vm.GridColumns));
    }

    /// <summary>
    /// Depth-first search that returns the first match in visual-tree order.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T match) return match;
            if (FindVisualChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>
    /// The session is saved synchronously here, and pending root preferences and the EXIF cache are
    /// flushed, before _shuttingDown is set and the secondary loupe is closed.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        PersistSession();
        _vm.FlushPendingRootPrefs();
        _vm.FlushExifCache();
        _shuttingDown = true;
        _secondaryLoupe?.Close();
    }

    /// <summary>_vm.ShootDepth -> a DepthBox kijelolese. _syncingDepth vedi a visszahurkozast: a
    /// SelectedIndex koti VISSZA es atallitja ShootDepth-et (termeszetesen azonos ertekkel).</summary>
    private void SyncDepthBox()
    {
        // Setting the guard makes DepthBox_SelectionChanged ignore the event raised by the
        // assignment below.
        _syncingDepth = true;
        try
        {
            // Out-of-range depths snap to the nearest item. For example, ShootDepth 5 with 4 items
            // selects index 3.
            DepthBox.SelectedIndex = Math.Clamp(_vm.ShootDepth, 0, DepthBox.Items.Count - 1);
        }
        finally { _syncingDepth = false; }
    }

    private void DepthBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingDepth)
            return;
        // An index of -1 (nothing selected) is ignored, so ShootDepth never becomes negative.
        if (DepthBox.SelectedIndex >= 0)
            _vm.ShootDepth = DepthBox.SelectedIndex;
    }

    private void RecentRoots_Click(object sender, RoutedEventArgs e)
    {
        // The menu is built fresh on every click. It opens at once and is filled with items
        // afterwards.
        var menu = new ContextMenu { PlacementTarget = RecentRootsButton, IsOpen = true };

        var browseItem = new MenuItem
        {
            Header = new TextBlock { Text = FlashView.App.Localization.L.S.Main_RecentRoots_BrowseNew }
        };
        browseItem.Click += async (_, _) => await _vm.OpenRootDialogAsync();
        menu.Items.Add(browseItem);

        menu.Items.Add(new Separator());

        var roots = _vm.RecentRoots;
        // An empty list shows a disabled placeholder and returns early, so the Clear item is not
        // added.
        if (roots.Count == 0)
        {
            menu.Items.Add(new MenuItem
            {
                Header = FlashView.App.Localization.L.S.Main_RecentRoots_Empty, IsEnabled = false
            });
            return;
        }

        foreach (var path in roots)
        {
            var item = new MenuItem { Header = new TextBlock { Text = path } };
            item.Click += async (_, _) =>
            {
                // An unavailable root returns before any state is changed.
                if (!await _vm.CheckRecentRootAvailableAsync(path))
                    return;
                // Suppress TreeView SelectedItem handler: SetLibraryRootAsync triggers RootPath
                // change → TreeVM rebuild → auto-select first child fires LoadRootAsync(autoSelected)
                // and overrides the lastImagePath we want to restore.
                _suppressTreeNav = true;
                try
                {
                    // Ephemeral snapshot must not bleed across modes/roots (see ResetEphemeralSession).
                    _vm.ResetEphemeralSession();
                    await _vm.SetLibraryRootAsync(path);
                    // The order matters: set the root, switch to grid mode, then load with the
                    // last image path stored for that root.
                    _vm.IsGridMode = true;
                    var prefs = _vm.Settings.GetPrefsForRoot(path);
                    var last = prefs.LastImagePath;
                    await _vm.LoadRootAsync(path, last, reason: "RecentRoots_Click");
                }
                finally
                {
                    // Runs in finally, so tree navigation is restored even if loading throws.
                    _suppressTreeNav = false;
                }
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        var clear = new MenuItem
        {
            Header = new TextBlock { Text = FlashView.App.Localization.L.S.Main_RecentRoots_Clear }
        };
        clear.Click += (_, _) => _vm.ClearRecentRoots();
        menu.Items.Add(clear);
    }

    /// <summary>Debounce 500 ms (folder-toggle/width-drag): csak az utolso snapshot megy le.
    /// Zarasnal PersistSession mindenkepp lefut.</summary>
    private void ScheduleSessionPersist()
    {
        // The token comes from the replaced _sessionCts. If it is cancelled during the delay, the
        // resulting OperationCanceledException is swallowed and that call saves nothing.
        var token = CtsExt.Replace(ref _sessionCts).Token;
        // The snapshot is captured here because it reads WPF and view-model properties. Only the
        // save runs on the thread pool.
        var snap = CaptureSnapshot();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, token);
                SessionStore.Save(snap);
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>A banner szovege: null ha nem kell figyelmeztetes.</summary>
    private void UpdateLicenseBanner()
    {
        var status = LicenseService.Current;
        string? text = null;
        // Shown from 7 days remaining down to 0, and also for negative values. Only d == 1 uses
        // the singular format. For example, d = 3 shows the plural text with today + 3 days as the
        // date.
        if (status.State == LicenseState.Demo
            && status.DemoDaysRemaining is int d and <= 7)
        {
            var expires = DateTime.Today.AddDays(d).ToString("dd.MM.yyyy");
            text = d == 1
                ? string.Format(FlashView.App.Localization.L.S.License_WarningDay_Fmt, expires)
                : string.Format(FlashView.App.Localization.L.S.License_WarningDays_Fmt, d, expires);
        }
        else if (status.State == LicenseState.TimedActive
            && status.Cert?.ExpiryUnix is long expiryUnix)
        {
            var expiry = DateTimeOffset.FromUnixTimeSeconds(expiryUnix).LocalDateTime;
            // Ceiling rounds partial days up: 2.1 days left shows 3, and 0.2 shows 1 with the
            // singular text. Past expiry gives 0 or less, so no banner appears.
            var days = (int)Math.Ceiling((expiry - DateTime.Now).TotalDays);
            if (days > 0 && days <= 7)
            {
                var expires = expiry.ToString("dd.MM.yyyy");
                text = days == 1
                    ? string.Format(FlashView.App.Localization.L.S.License_WarningDay_Fmt, expires)
                    : string.Format(FlashView.App.Localization.L.S.License_WarningDays_Fmt, days, expires);
            }
        }
        // Without a warning the banner is collapsed, so it takes up no layout space.
        if (text != null)
        {
            LicenseWarningText.Text = text;
            LicenseWarningText.Visibility = Visibility.Visible;
        }
        else
        {
            LicenseWarningText.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Saves synchronously with a freshly captured snapshot, separately from the delayed save path.
    /// </summary>
    private void PersistSession() => SessionStore.Save(CaptureSnapshot());

    /// <summary>Maximalt ablaknal a WindowBounds a RestoreBounds-bol jon.</summary>
    private SessionSnapshot CaptureSnapshot()
    {
        // Width is stored only while the panel is visible and wider than 10, so a hidden or
        // collapsed panel keeps its last real width.
        if (_vm.IsFolderPanelVisible && FolderCol.ActualWidth > 10)
            _lastFolderWidth = FolderCol.ActualWidth;

        var wasMaximized = WindowState == WindowState.Maximized;
        // A maximized window stores its restore bounds, so the next session reopens at the normal
        // size with the maximized flag set.
        var bounds = wasMaximized ? RestoreBounds : new Rect(Left, Top, Width, Height);

        // HideRaw is derived from the same raw mode value as RawMode.
        return new SessionSnapshot
        {
            LibraryRoot = _vm.LibraryRoot,
            RootPath = _vm.RootPath,
            Recursive = _vm.Recursive,
            TreeVisibleInGrid = _vm.TreePanelVisibleInGrid,
            TreeVisibleInLoupe = _vm.TreePanelVisibleInLoupe,
            CurrentImagePath = _vm.CurrentImagePath,
            WindowLeft = bounds.Left,
            WindowTop = bounds.Top,
            WindowWidth = bounds.Width,
            WindowHeight = bounds.Height,
            WindowMaximized = wasMaximized,
            IsGridMode = _vm.IsGridMode,
            RawMode = _vm.RawModeForSessionSnapshot.ToString(),
            HideRaw = _vm.RawModeForSessionSnapshot == RawFilterMode.Hide, // backward-compat
            FolderPanelWidth = _lastFolderWidth,
        };
    }
}
