/*
 * Wires the main window's menus, context menu, compare panes, confirmation and file dialogs,
 * startup sequence and update checks to the view model in `_vm`. Most menu handlers just run a
 * `_vm` command, usually only after `CanExecute` allows it. Each dialog helper shows a modal
 * dialog owned by this window and then calls `FocusSelf` to queue focus back to the viewer or the
 * thumbnail grid. `OnLoaded` runs startup in a fixed order: forced-update block, background update
 * check, screen width, session restore, and then opening a start image, a start folder or the last
 * root. The automatic and manual update checks both go through `HandleRevocationIfFlagged` and
 * `ShowUpdateDialog`, which may call `TryLaunchOneClickUpdate`; both paths can shut the
 * application down.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FlashView.App.Controls;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.App.Services.License;

namespace FlashView.App;

public partial class MainWindow : Window
{
    private void FastCullingMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Runs the auto-advance toggle without a `CanExecute` check, unlike the guarded handlers
        // further down.
        _vm.ToggleAutoAdvanceCommand.Execute(null);
    }

    private void FullscreenMenuItem_Click(object sender, RoutedEventArgs e)
    {
        _vm.ToggleFullscreenCommand.Execute(null);
    }

    // Lupen-Menü: Einzelbefehle
    private void LoupeSlideshowMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The slideshow toggle lives on the nested `Slideshow` object; when it cannot execute, the
        // menu click does nothing.
        if (_vm.Slideshow.ToggleCommand.CanExecute(null)) _vm.Slideshow.ToggleCommand.Execute(null);
    }

    private void LoupeExifMenuItem_Click(object sender, RoutedEventArgs e)
    {
        _vm.ToggleExifPanelCommand.Execute(null);
    }

    private void LoupeHistogramMenuItem_Click(object sender, RoutedEventArgs e)
    {
        _vm.ToggleHistogramCommand.Execute(null);
    }

    private void LoupeCompareMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.ToggleCompareCommand.CanExecute(null)) _vm.ToggleCompareCommand.Execute(null);
    }

    private void LoupeZoomSyncMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.ToggleZoomSyncCommand.CanExecute(null)) _vm.ToggleZoomSyncCommand.Execute(null);
    }

    private void LoupeStickyZoomMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.ToggleStickyZoomCommand.CanExecute(null)) _vm.ToggleStickyZoomCommand.Execute(null);
    }

    // Rechtsklick auf das NICHT-aktive Bild: erst aktivieren.
    private void CompareActivateOnRightClick(object sender, MouseButtonEventArgs e)
    {
        // Acts only in compare mode and only when the right-clicked pane is not already active.
        // `e.Handled` is left untouched, so the right-click keeps routing after the switch.
        if (_vm.IsCompareMode && sender is ZoomPanControl zpc && !zpc.IsCompareActivePane)
            SwitchActiveSideWithZoom();
    }

    /// <summary>
    /// Nicht-aktives Panel → aktiv, ohne Zoom/Pan zu springen: die Ansicht beider Seiten
    /// vorher merken und nach dem Wechsel wieder anlegen.
    /// </summary>
    private void SwitchActiveSideWithZoom()
    {
        if (!_vm.IsCompareMode) return;
        // The active pane is whichever viewer sits in grid column 0, so either `Viewer` or
        // `ReferenceViewer` can play that role.
        var oldActive = Grid.GetColumn(Viewer) == 0 ? Viewer : ReferenceViewer;
        var oldRef = oldActive == Viewer ? ReferenceViewer : Viewer;
        // Both four-part view states are captured before the switch and later passed unchanged to
        // `ApplyView`.
        var activeView = oldActive.GetView();
        var refView = oldRef.GetView();
        // Ansicht beim folgenden Quellenwechsel behalten
        Viewer.KeepViewOnNextSourceChange = true;
        ReferenceViewer.KeepViewOnNextSourceChange = true;
        _vm.SwitchActiveSideCommand.Execute(null);
        // Column 0 is looked up again because the command can move the viewers between columns.
        // The view that was shown in column 0 is reapplied to whichever viewer is now in column 0,
        // and the same holds for the other column.
        var newActive = Grid.GetColumn(Viewer) == 0 ? Viewer : ReferenceViewer;
        var newRef = newActive == Viewer ? ReferenceViewer : Viewer;
        newActive.ApplyView(activeView.Item1, activeView.Item2, activeView.Item3, activeView.Item4);
        newRef.ApplyView(refView.Item1, refView.Item2, refView.Item3, refView.Item4);
    }

    /// <summary>
    /// Places both viewers, their chips and their overlays by `CompareCandidateOnLeft`. For
    /// example, when it is false, `candidateCol` is 1: `Viewer` and the candidate chip and overlay
    /// go to column 1, and the reference items go to column 0.
    /// </summary>
    private void LayoutComparePanes()
    {
        if (_vm.IsCompareMode)
        {
            // Kandidat links oder rechts je nach Einstellung, Referenz auf der anderen Seite
            int candidateCol = _vm.CompareCandidateOnLeft ? 0 : 1;
            Grid.SetColumn(Viewer, candidateCol);
            Grid.SetColumn(ReferenceViewer, 1 - candidateCol);
            // The chips and overlays always follow the column of their viewer, so labels stay over
            // the matching image.
            Grid.SetColumn(CandidateChip, candidateCol);     Grid.SetColumn(ReferenceChip, 1 - candidateCol);
            Grid.SetColumn(CandidateOverlay, candidateCol);  Grid.SetColumn(ReferenceOverlay, 1 - candidateCol);
            // Both columns get equal star widths in compare mode, which splits the space 50/50.
            PaneCol0.Width = new GridLength(1, GridUnitType.Star);
            PaneCol1.Width = new GridLength(1, GridUnitType.Star);
            // In compare mode only `Viewer` starts as the active pane, and both panes broadcast
            // sync.
            Viewer.IsCompareActivePane = true; ReferenceViewer.IsCompareActivePane = false;
            // Synchronisation zwischen beiden Panels an
            Viewer.SyncBroadcastEnabled = true;
            ReferenceViewer.SyncBroadcastEnabled = true;
        }
        else
        {
            Grid.SetColumn(Viewer, 0);
            Grid.SetColumn(ReferenceViewer, 1);
            PaneCol0.Width = new GridLength(1, GridUnitType.Star);
            // A zero-width second column hides `ReferenceViewer` even though it stays in column 1.
            // Both panes count as active, and sync broadcasting is off.
            PaneCol1.Width = new GridLength(0);
            Viewer.IsCompareActivePane = true; ReferenceViewer.IsCompareActivePane = true;
            Viewer.SyncBroadcastEnabled = false;
            ReferenceViewer.SyncBroadcastEnabled = false;
        }
    }

    private void LoupeCopyImageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.CopyImageCommand.CanExecute(null)) _vm.CopyImageCommand.Execute(null);
    }

    private void LoupeCopyPathMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.CopyPathCommand.CanExecute(null)) _vm.CopyPathCommand.Execute(null);
    }

    private async void RemoveLivingEditMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Failures are logged as a warning rather than escaping this async void handler. The
        // `finally` block restores focus whether or not removal succeeded.
        try { await _vm.RemoveLivingEditAsync(); }
        catch (Exception ex) { AppLog.Warn("Bearbeitung entfernen fehlgeschlagen", ex); }
        finally { RestoreFocusAfterFolderRescan(); }
    }

    // ---------------------------------------------------------------
    // Kontextmenü auf der Bildfläche
    // ---------------------------------------------------------------
    private void GridContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // Aktivierung, Haken und Sichtbarkeit einmalig beim Öffnen setzen, kein Live-Binding
        GridSelectAllMenuItem.IsEnabled = _vm.SelectAllCommand.CanExecute(null);
        GridClearSelMenuItem.IsEnabled = _vm.ClearSelectionCommand.CanExecute(null);
        ExportMenuItem.IsEnabled = _vm.ExportCommand.CanExecute(null);
        ImportMenuItem.IsEnabled = _vm.ImportCommand.CanExecute(null);
        CopyToFolderMenuItem.IsEnabled = _vm.CopyToFolderCommand.CanExecute(null);
        SlideshowMenuItem.IsEnabled = _vm.Slideshow.ToggleCommand.CanExecute(null);
        // The fullscreen check mark comes from the window field `_isFullscreen`, not from the view
        // model.
        GridFullscreenMenuItem.IsChecked = _isFullscreen;
        GridSecondScreenMenuItem.IsEnabled = SecondMonitorAvailable();
        // Zustand zeigt der Haken
        GridSecondScreenMenuItem.IsChecked = _vm.IsSecondaryDisplayActive;
        GridUndoMenuItem.IsEnabled = _vm.UndoCommand.CanExecute(null);
        DeleteMenuItem.IsEnabled = _vm.DeleteCurrentCommand.CanExecute(null);
        // The preset entry is hidden for non-Pro users, but its submenu is still rebuilt on every
        // opening.
        GridApplyPresetMenuItem.Visibility = _vm.IsPro ? Visibility.Visible : Visibility.Collapsed;
        RebuildApplyPresetSubmenu(GridApplyPresetMenuItem);
        // Edit is enabled only when zero or one item is selected, editing from the grid is
        // allowed, and the licence is Pro. Two selected items therefore disable it.
        GridEditMenuItem.IsEnabled = _vm.Selection.Count <= 1 && _vm.EditAllowedFromGrid && _vm.IsPro;
        // Only non-Pro users get the tooltip, which explains why Edit is disabled.
        GridEditMenuItem.ToolTip = _vm.IsPro ? null : L.S.License_EditIsProTooltip;
        GridRemoveEditMenuItem.Visibility = _vm.CanRemoveLivingEdit ? Visibility.Visible : Visibility.Collapsed;
        // Whether the edit group submenu can open depends only on the edit item's enabled state
        // and the visibility of the remove-edit item, passed together with a fixed `false`.
        bool openable = EditGroupIsOpenable(GridEditMenuItem.IsEnabled, false, GridRemoveEditMenuItem.Visibility == Visibility.Visible);
        GridEditGroupMenuItem.IsEnabled = openable;
        // The group shows the Pro tooltip only when `EditGroupExplainsPro` decides so, given
        // openability, Pro status and whether the non-licence edit conditions hold.
        GridEditGroupMenuItem.ToolTip = EditGroupExplainsPro(openable, _vm.IsPro, _vm.Selection.Count <= 1 && _vm.EditAllowedFromGrid)
            ? L.S.License_EditIsProTooltip : null;
        // Haken an der aktuellen Spaltenzahl
        foreach (var o in GridColumnsMenuItem.Items)
            if (o is MenuItem m && m.Tag is string t && int.TryParse(t, out int cols))
                m.IsChecked = cols == _vm.GridColumns;
    }

    /// <summary>
    /// Sets a view-model flag that opens the sort popup.
    /// </summary>
    private void SortMenuItem_Click(object sender, RoutedEventArgs e) => _vm.IsSortPopupOpen = true;

    private void ColumnsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // A non-numeric or missing Tag leaves the column count unchanged and schedules no save.
        if (sender is MenuItem mi && mi.Tag is string s && int.TryParse(s, out int cols))
        {
            _vm.GridColumns = cols;
            ScheduleGridColumnsSave();
        }
    }

    // Strg+Mausrad in der Bildfläche: Spaltenzahl um eine erreichbare Stufe ändern (NudgeColumns).
    // Handled, damit der Scroller nicht zusätzlich scrollt.
    private void ThumbGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Requires exactly Control; with Ctrl+Shift the wheel falls through to normal scrolling.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Marked handled before the panel lookup, so the grid does not scroll even when no wrap
        // panel is found.
        e.Handled = true;
        // The wrap panel is searched in the visual tree once and cached in `_gridPanel`. A null
        // result is stored as null, so the search repeats on the next wheel event.
        var wrap = _gridPanel ?? (_gridPanel = FindVisualChild<VirtualizingFillWrapPanel>(ThumbGrid));
        if (wrap == null) return;
        // Wheel up (positive `Delta`) asks for one column fewer and wheel down for one more,
        // bounded by 2 and `GridColumnsMax`. Both the requested count and the panel's actual
        // `Columns` are passed in.
        int target = GridMath.NudgeColumns(_vm.GridColumns, wrap.Columns, e.Delta > 0 ? -1 : 1,
                                           2, GridColumnsMax);
        // When `NudgeColumns` returns the current count, for example at a limit, nothing is set
        // and nothing is saved.
        if (target == _vm.GridColumns) return;
        _vm.GridColumns = target;
        ScheduleGridColumnsSave();
    }

    // Spaltenzahl entprellt speichern: erst 500 ms nach der letzten Änderung, damit
    // Strg+Scroll nicht bei jeder Stufe auf die Platte schreibt.
    private void ScheduleGridColumnsSave()
    {
        // The timer and its Tick handler are created only once, on the first scheduled save.
        if (_gridColsSaveTimer == null)
        {
            _gridColsSaveTimer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(500) };
            // The Tick handler stops the timer before persisting, so each burst of changes writes
            // settings exactly once.
            _gridColsSaveTimer.Tick += (_, _) => { _gridColsSaveTimer.Stop(); _vm.PersistSettings(); };
        }
        // Stopping and restarting resets the 500 ms wait. For example, changes at 0, 200 and 400
        // ms lead to one save at about 900 ms.
        _gridColsSaveTimer.Stop();
        _gridColsSaveTimer.Start();
    }

    private void SelectAllMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectAllCommand.CanExecute(null)) _vm.SelectAllCommand.Execute(null);
    }

    private void ClearSelectionMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.ClearSelectionCommand.CanExecute(null)) _vm.ClearSelectionCommand.Execute(null);
    }

    private void SecondScreenMenuItem_Click(object sender, RoutedEventArgs e)
        => _vm.ToggleSecondaryDisplayCommand.Execute(null);

    private void UndoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.UndoCommand.CanExecute(null)) _vm.UndoCommand.Execute(null);
    }

    // Exportieren: Export-Dialog → Export im Hintergrund.
    private void OpenExportDialog(IReadOnlyList<string> paths)
    {
        // Owning the dialog by this window keeps it in front of the main window while it is modal.
        var dlg = new ExportDialog(paths, _vm.Settings) { Owner = this };
        bool ok = dlg.ShowDialog() == true;
        // Focus is restored before the result is checked, so a cancelled dialog also returns focus
        // to the viewer or grid.
        FocusSelf();
        if (!ok) return;
        var options = dlg.Result;
        // A dialog that reports OK but leaves `Result` null starts no export.
        if (options == null) return;
        _vm.RunExportAsync(paths, options);
    }

    // Importieren: Dialog, Kopieren, bei Fehlern Wiederholung anbieten, optional Quelle auswerfen.
    private async void OpenImportDialog()
    {
        var dlg = new ImportDialog(_vm.Settings) { Owner = this };
        bool ok = dlg.ShowDialog() == true;
        FocusSelf();
        if (!ok) return;
        var opts = dlg.Result;
        if (opts == null) return;

        // The import runs with the options the dialog returned; a null summary skips the retry
        // prompt, the eject step and the no-files message.
        var summary = await _vm.RunImportAsync(opts);
        // Bei Fehlern Wiederholung nachfragen
        while (summary != null && summary.Failed > 0
               && MessageBox.Show(this,
                   string.Format(L.S.Import_RetryPrompt_Fmt, summary.Failed),
                   L.S.Import_DialogTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            summary = await _vm.RunImportAsync(opts);
        // Ejecting happens after the retry loop, even if failures remain, but only when a summary
        // exists.
        if (opts.EjectAfterCopy && summary != null)       // nach dem Kopieren Quelle auswerfen
            await _vm.TryEjectSourceAsync(opts.SourceRoot);
        // Zero copied, skipped and failed files means the source held nothing to import, which
        // gets its own message.
        if (summary != null && summary.Copied == 0 && summary.Skipped == 0 && summary.Failed == 0)
            MessageBox.Show(this, L.S.Import_NoFiles, L.S.Import_DialogTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ImportMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.ImportCommand.CanExecute(null)) _vm.ImportCommand.Execute(null);
    }

    // Auswahl in einen Zielordner kopieren, optional mit Prüfung.
    private void OpenCopyToFolderDialog(IReadOnlyList<string> paths)
    {
        // The dialog only receives the file count; the paths themselves go straight to the copy
        // run.
        var dlg = new CopyToFolderDialog(paths.Count, _vm.Settings) { Owner = this };
        bool ok = dlg.ShowDialog() == true;
        FocusSelf();
        // The `{ } r` pattern matches only a non-null `Result`, so OK with a null result does
        // nothing.
        if (ok && dlg.Result is { } r)
            _vm.RunCopyToFolderAsync(paths, r.TargetDir, r.Verify);
    }

    private void CopyToFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.CopyToFolderCommand.CanExecute(null)) _vm.CopyToFolderCommand.Execute(null);
    }

    /// <summary>Bearbeitungen der ausgewählten Dateien entfernen? Kleiner Bestätigungsdialog.</summary>
    private bool ConfirmRemoveEdits(int count)
    {
        // `ShowDialog` can return null or false when the dialog is closed, and both count as "not
        // confirmed".
        bool ok = new ConfirmDialog { Owner = this, Title = L.S.Edit_RemoveRecipe,
            Question = string.Format(L.S.Confirm_RemoveEdits_Fmt, count),
            OkText = L.S.Confirm_RemoveEditsButton }.ShowDialog() == true;
        FocusSelf();
        return ok;
    }

    /// <summary>Look auf die Auswahl anwenden? Nennt, wie viele vorhandene Looks ersetzt werden.</summary>
    private bool ConfirmApplyLook(int count, int withLook)
    {
        // With `withLook` 0 the detail holds only the keeps sentence. With 2 it holds the replaces
        // sentence, one space, and then the keeps sentence.
        string detail = (withLook > 0 ? string.Format(L.S.Confirm_ApplyLookReplaces_Fmt, withLook) + " " : "")
                       + L.S.Confirm_ApplyLookKeeps;
        bool ok = new ConfirmDialog { Owner = this, Title = L.S.Edit_PasteLook,
            Question = string.Format(L.S.Confirm_ApplyLook_Fmt, count),
            Detail = detail, OkText = L.S.Confirm_ApplyLookButton }.ShowDialog() == true;
        FocusSelf();
        return ok;
    }

    /// <summary>Löschen vorher bestätigen; bei mehr als sechs Dateien nur die ersten fünf Namen zeigen.</summary>
    private bool ConfirmDelete(IReadOnlyList<string> paths)
    {
        string question, paths_preview;
        // One path shows the full path; several show only file names.
        if (paths.Count == 1)
        {
            question = L.S.Confirm_DeleteSingle;
            paths_preview = paths[0];
        }
        else
        {
            question = string.Format(L.S.Confirm_DeleteMultiple_Fmt, paths.Count);
            // With 6 paths all six names are listed; with 7, five names follow plus the "and more"
            // line with 2. A count of 0 lands in this branch with an empty preview.
            paths_preview = paths.Count <= 6
                ? string.Join(Environment.NewLine, paths.Select(Path.GetFileName))
                : string.Join(Environment.NewLine, paths.Take(5).Select(Path.GetFileName))
                  + Environment.NewLine + string.Format(L.S.Confirm_AndMore_Fmt, paths.Count - 5);
        }
        bool ok = new ConfirmDialog { Owner = this, Title = L.S.Confirm_DeleteTitle,
            Question = question, Detail = paths_preview, OkText = L.S.Confirm_DeleteButton }.ShowDialog() == true;
        // Focus is queued back whatever the user answered.
        FocusSelf();
        return ok;
    }

    /// <summary>Stapelaktion auf mehreren Dateien bestätigen.</summary>
    private bool ConfirmBatch(string verb, int count)
    {
        bool ok = new ConfirmDialog { Owner = this, Title = L.S.Confirm_BatchTitle,
            Question = string.Format(L.S.Confirm_BatchQuestion_Fmt, verb, count),
            Detail = L.S.Confirm_BatchDetail,
            OkText = L.S.Confirm_BatchApply }.ShowDialog() == true;
        FocusSelf();
        return ok;
    }

    /// <summary>Fokus nach einem Dialog zurück ins Hauptfenster (Lupe bzw. Grid),
    /// per Dispatcher mit Input-Priorität.</summary>
    private void FocusSelf() => Dispatcher.BeginInvoke(new Action(() =>
    {
        // The focus work runs at Input priority through `BeginInvoke`, after the dialog has closed
        // and pending work has run.
        Activate();              // Fenster nach vorn holen
        if (!_vm.IsGridMode)
        {
            // Both logical focus and keyboard focus are set, so key handling reaches the viewer
            // straight away.
            Viewer.Focus();
            Keyboard.Focus(Viewer);
        }
        else
        {
            // In grid mode the thumbnail grid takes the focus instead of the viewer.
            ThumbGrid.Focus();
            Keyboard.Focus(ThumbGrid);
        }
    }), System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>
    /// The `try` block covers startup up to root loading, and any exception ends as a status-bar
    /// message. The early returns inside it (forced block, unavailable recent root) also skip the
    /// perf overlay and second-screen restore below it.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Zwangssperre zuerst: solange sie gilt, startet die App nicht.
            var force = UpdateChecker.IsCurrentlyForceBlocked(out var fmin, out var fnotes);
            if (force)
            {
                // `fmin` is used with `!` because the forced-block check reports true together
                // with a minimum version; `fnotes` is only appended when it is not blank.
                string fmsg = string.Format(L.S.Update_ForceMessage_Fmt, UpdateChecker.Display(UpdateChecker.CurrentVersion()), UpdateChecker.Display(fmin!));
                if (!string.IsNullOrWhiteSpace(fnotes)) fmsg += "\n\n" + fnotes;
                MessageBox.Show(this, fmsg, L.S.Update_DialogTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                OpenUrl(DownloadPageFallbackUrl);
                // Shutdown is only requested here, so the `return` that follows stops the rest of
                // startup from running in the meantime.
                Application.Current.Shutdown();
                return;
            }
            // The discarded task waits three seconds internally before checking, so startup
            // continues immediately.
            _ = RunUpdateCheckAsync();   // blockiert den Start NICHT

            // When `LargestMonitorEdge` returns 0 or less, the width falls back to the primary
            // screen width multiplied by the `DpiHelper.ForVisual` factor, truncated to int.
            int monitorEdge = MonitorHelper.LargestMonitorEdge();
            _vm.ScreenFitWidth = monitorEdge > 0
                ? monitorEdge
                : (int)(SystemParameters.PrimaryScreenWidth * DpiHelper.ForVisual(this));
            UpdateLicenseBanner();

            var session = SessionStore.Load();
            // Window geometry is restored before focus is queued, so focus lands in the window at
            // its restored size and place.
            ApplyWindowGeometry(session);
            FocusSelf();
            _vm.TreePanelVisibleInGrid = session.TreeVisibleInGrid;
            _vm.TreePanelVisibleInLoupe = session.TreeVisibleInLoupe;
            // The visible tree state comes from whichever mode is current, while both per-mode
            // values are kept.
            _vm.IsFolderPanelVisible = _vm.IsGridMode ? session.TreeVisibleInGrid : session.TreeVisibleInLoupe;
            // Gespeicherte Panel-Breite nur oberhalb der Mindestbreite übernehmen
            if (session.FolderPanelWidth > 140) _lastFolderWidth = session.FolderPanelWidth;
            UpdateFolderColumns();
            _vm.Recursive = session.Recursive;
            _vm.Filter.RawMode = SessionStore.ResolveRawMode(session);
            SyncDepthBox();

            // Only the first non-empty start source is used, in this order: start image, start
            // folder, saved session root.
            if (!string.IsNullOrEmpty(InitialImagePath))
            {
                _vm.StartScannerWarmUp(TimeSpan.FromSeconds(30));
                // `_suppressTreeNav` stays raised while the image opens and is reset in `finally`,
                // even when opening throws.
                _suppressTreeNav = true;
                try
                {
                    await _vm.OpenImageFileAsync(InitialImagePath, true);
                }
                finally { _suppressTreeNav = false; }
            }
            else if (!string.IsNullOrEmpty(InitialRoot))
            {
                // Ordner beim Start: im Grid öffnen, zuletzt gezeigtes Bild vorwählen
                _vm.IsGridMode = true;
                await _vm.SetLibraryRootAsync(InitialRoot);
                // The last image remembered for this root is passed to `LoadRootAsync` as the
                // image to preselect.
                var lastImg = _vm.Settings.GetPrefsForRoot(InitialRoot).LastImagePath;
                await _vm.LoadRootAsync(InitialRoot, lastImg, "OnLoaded");
            }
            else if (!string.IsNullOrEmpty(session.RootPath))
            {
                // sonst zuletzt geladener Ordner
                if (!await _vm.CheckRecentRootAvailableAsync(session.RootPath)) return;
                // Gespeicherte Bibliothekswurzel nur verwenden, wenn sie noch existiert;
                // sonst dient der zuletzt geladene Ordner als Wurzel.
                var libCandidate = session.LibraryRoot;
                // `Directory.Exists` runs on the thread pool so a slow or missing drive does not
                // stall the UI thread.
                bool libExists = !string.IsNullOrEmpty(libCandidate)
                    && await System.Threading.Tasks.Task.Run(() => Directory.Exists(libCandidate));
                // For example, when the saved library root no longer exists, the last loaded
                // folder itself becomes the library root.
                var startRoot = libExists ? libCandidate! : session.RootPath; 
                _suppressTreeNav = true;
                try
                {
                    await _vm.SetLibraryRootAsync(startRoot);
                    _vm.IsGridMode = true;
                    // The saved folder, not `startRoot`, is loaded with the saved current image,
                    // and it is then selected in the tree.
                    await _vm.LoadRootAsync(session.RootPath, session.CurrentImagePath, "OnLoaded");
                    _vm.SelectFolderInTree(session.RootPath);
                }
                finally { _suppressTreeNav = false; }
            }
        }
		catch (Exception ex) { _vm.StatusLeftPublic = string.Format(L.S.Status_StartupError_Fmt, ex.Message); }
        // Reached after normal startup or a caught exception. Afterwards, a saved second-screen
        // session is restored at ApplicationIdle priority, but only when at least two monitors
        // exist.
        StartPerfOverlayIfEnabled();
        // Gespeicherte Zweiter-Bildschirm-Sitzung wiederherstellen, sobald die Anwendung ruht
        if (_vm.Settings.SecondaryDisplayActive && MonitorHelper.Count() >= 2)
            Dispatcher.BeginInvoke(new Action(ToggleSecondaryDisplay), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Leistungs-Overlay einblenden und alle 300 ms mit den Messwerten aus PerfLog füllen,
    /// falls aktiviert.</summary>
    private void StartPerfOverlayIfEnabled()
    {
        // When the overlay is disabled, neither the overlay nor the timer is created.
        if (!PerfLog.OverlayEnabled) return;
        PerfOverlay.Visibility = Visibility.Visible;
        _perfTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _perfTimer.Tick += (_, _) =>
        {
            // The cache counts are written into the live stats on the dispatcher right before
            // formatting, so the text shows current values.
            var st = PerfLog.Live;
            // Cache-Zählerstände am Tick auf dem Dispatcher holen
            st.PreviewCount = _vm.PreviewCacheCount;
            st.FullResCount = _vm.FullResCacheCount;
            // Field widths such as `,4` right-align the numbers so the columns stay steady between
            // ticks. The hit line shows hits over hits plus misses, for example 45/50.
            PerfOverlayText.Text =
                $"decode last {st.LastDecodeMs,4} ms  avg(20) {st.AvgDecodeMs,4} ms\n" +
                $"nav/s {st.NavPerSec,5:F1}  hit {st.HitRate,4:F0}%  ({st.CacheHits}/{st.CacheHits + st.CacheMisses})\n" +
                $"cache preview {st.PreviewCount,3}   full {st.FullResCount,3}\n" +
                $"thumb last {st.LastThumbMs,4} ms  total {st.ThumbCount,5}  vp-restart {st.ViewportRestarts,3}\n" +
                $"visibility last {st.LastVisibilityMs,4} ms  avg(20) {st.AvgVisibilityMs,4} ms  n={st.VisibilityCount}\n" +
                $"nav-latency last {st.LastNavLatencyMs,4} ms  avg(20) {st.AvgNavLatencyMs,4} ms  n={st.NavLatencyCount}";
        };
        _perfTimer.Start();
    }

    /// <summary>Update-Prüfung im Hintergrund — nach 3 Sek beim Start, blockiert den Start NICHT</summary>
    private async Task RunUpdateCheckAsync()
    {
        // Nothing touches the network until three seconds after startup.
        await Task.Delay(TimeSpan.FromSeconds(3));
        // Without a stored certificate, both licence arguments are passed as null.
        var cert = LicenseService.TryParseStoredCertPayload();
        var result = await UpdateChecker.CheckAsync(cert?.KeyHashHex, cert?.Major);
        // A null result is ignored here, whereas the manual check opens the download page in that
        // case.
        if (result == null) return;
        // Dialogs are shown through the dispatcher on the UI thread, with revocation handled
        // before any update dialog.
        await Dispatcher.InvokeAsync(() =>
        {
            HandleRevocationIfFlagged(result.Manifest, this);
            ShowUpdateDialog(result, this);
        });
    }

    /// <summary>Manuell ausgelöste Update-Prüfung. Ist der Server nicht erreichbar, öffnet sie die
    /// Download-Seite. Texte liefert der Aufrufer je nach <c>ManualUpdateOutcome</c>.</summary>
    public async Task<ManualUpdateOutcome> RunManualUpdateCheckAsync(Window owner)
    {
        var cert = LicenseService.TryParseStoredCertPayload();
        var result = await UpdateChecker.CheckAsync(cert?.KeyHashHex, cert?.Major, true);
        // An unreachable server opens the fallback download page and reports `Unreachable` so the
        // caller can show its own text.
        if (result == null) { OpenUrl(DownloadPageFallbackUrl); return ManualUpdateOutcome.Unreachable; }
        HandleRevocationIfFlagged(result.Manifest, owner);
        // Being up to date clears any stored forced-update block, so the next start is not blocked
        // offline.
        if (result.Kind == UpdateChecker.UpdateKind.None)
        {
            // Aktuell: eine früher gemerkte Zwangssperre aufheben
            UpdateChecker.ClearForceBlockedMin();
            return ManualUpdateOutcome.UpToDate;
        }
        // `manual: true` makes an upgrade offer appear even within the reminder period.
        ShowUpdateDialog(result, owner, manual: true);
        return ManualUpdateOutcome.UpdatePresented;
    }

    // Key revoked by the server: log it, store the revocation mark and warn the user.
    private void HandleRevocationIfFlagged(UpdateChecker.VersionManifest manifest, Window owner)
    {
        // Only an explicit true counts; a false or null `Revoked` leaves everything unchanged.
        if (manifest.Revoked != true) return;
        // A missing reason is shown and stored as a dash.
        string rvreason = manifest.RevokeReason ?? "—";
        AppLog.Warn("License revoked by server: " + rvreason);
        RevocationMark.Mark(rvreason);
        MessageBox.Show(owner, string.Format(L.S.License_Result_Revoked_Fmt, rvreason),
            L.S.License_AppTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ShowUpdateDialog(UpdateChecker.UpdateResult r, Window owner, bool manual = false)
    {
        // Non-empty notes get a blank line in front so they sit apart from the main message.
        string notes = string.IsNullOrWhiteSpace(r.Manifest.Notes) ? "" : "\n\n" + r.Manifest.Notes;
        if (r.Kind == UpdateChecker.UpdateKind.Force)
        {
            // Zwangssperre merken, damit ein Neustart ohne Netz sofort gesperrt bleibt
            if (Version.TryParse(r.Manifest.MinSupported, out var buildMin))
                UpdateChecker.SetForceBlockedMin(buildMin, r.Manifest.Notes);
            // Update ist Pflicht: Installieren anbieten; ein „Später“ gibt es nicht.
            string msg = string.Format(L.S.Update_ForceMessage_Fmt, UpdateChecker.Display(UpdateChecker.CurrentVersion()), UpdateChecker.Display(r.LatestVersion)) + notes;
            var forceDlg = new ConfirmDialog { Owner = owner, Question = msg, OkText = L.S.Update_InstallNow };
            // Thanks to `&&`, the updater is attempted only after the user confirms the dialog.
            if (forceDlg.ShowDialog() == true && TryLaunchOneClickUpdate(r, owner))
                return;   // Updater übernimmt, App beendet sich
            // Abgelehnt oder fehlgeschlagen: Download-Seite öffnen und beenden
            OpenDownloadPage(r.Manifest);
            // Any other outcome, whether declined or failed, opens the download page and shuts
            // down, because a forced update allows no way to continue.
            Application.Current.Shutdown();
        }
        else
        {
            // Any non-forced result lifts an earlier forced block.
            UpdateChecker.ClearForceBlockedMin();   // frühere Sperre aufheben
            if (r.Kind == UpdateChecker.UpdateKind.UpgradeAvailable)
            {
                // Neue Hauptversion: beim automatischen Check nur außerhalb der Erinnerungsfrist nachfragen
                if (!manual && UpdateChecker.RecentlyRemindedUpgrade()) return;
                string umsg = string.Format(L.S.Update_UpgradeAvailableMessage_Fmt, UpdateChecker.Display(r.LatestVersion), r.LatestVersion.Major) + notes;
                var res = MessageBox.Show(owner, umsg, L.S.Update_DialogTitle, MessageBoxButton.YesNo, MessageBoxImage.Information);
                // The reminder is recorded whatever the user answers, which starts a new reminder
                // period.
                UpdateChecker.MarkUpgradeReminded();
                if (res == MessageBoxResult.Yes) OpenDownloadPage(r.Manifest);
            }
            else if (r.Kind == UpdateChecker.UpdateKind.Optional)
            {
                // Optionales Update: Installieren anbieten
                string umsg = string.Format(L.S.Update_OptionalMessage_Fmt, UpdateChecker.Display(r.LatestVersion)) + notes;
                var dlg = new ConfirmDialog { Owner = owner, Question = umsg, OkText = L.S.Update_InstallNow };
                // When the user confirms but the launch fails, the application keeps running.
                if (dlg.ShowDialog() == true) TryLaunchOneClickUpdate(r, owner);
            }
        }
    }

    /// <summary>Passendes Artefakt (Installer oder portabel) laden und den Updater starten.
    /// <c>true</c> = Updater gestartet, App beendet.
    /// <c>false</c> → ggf. Download-Seite geöffnet.</summary>
    private bool TryLaunchOneClickUpdate(UpdateChecker.UpdateResult r, Window owner)
    {
        // The detected installation variant decides which artifact URL is taken from the manifest.
        var variant = UpdateInstaller.DetectVariant();
        var artifactUrl = UpdateInstaller.PickArtifactUrl(r.Manifest, variant);
        // When no artifact matches the variant, the download page opens instead and `false` is
        // returned.
        if (string.IsNullOrWhiteSpace(artifactUrl)) { OpenDownloadPage(r.Manifest); return false; }

        var win = new UpdateProgressWindow(artifactUrl, variant) { Owner = owner };
        // A dialog result of true means the updater has started, so the application shuts down.
        if (win.ShowDialog() == true)        // Updater ist gestartet
        { Application.Current.Shutdown(); return true; }
        // Otherwise the download page opens only when the progress window asks for it.
        if (win.ShouldOpenDownloadPage) OpenDownloadPage(r.Manifest);   // Fallback auf die Download-Seite
        return false;
    }

    private void OpenDownloadPage(UpdateChecker.VersionManifest m)
    {
        // A blank download page in the manifest opens nothing.
        if (!string.IsNullOrWhiteSpace(m.DownloadPage)) OpenUrl(m.DownloadPage);
    }

    private static void OpenUrl(string url)
    {
        // `UseShellExecute` lets the shell open the URL with its default handler. Failures are
        // logged instead of thrown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn("OpenUrl failed", ex); }
    }
}
