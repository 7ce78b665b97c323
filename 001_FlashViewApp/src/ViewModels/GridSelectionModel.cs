namespace FlashView.App.ViewModels;

// Selection state for the thumbnail grid: the focused item plus
// multi-selection (Ctrl/Shift click, select all). The path set is only
// non-empty while multi-selection is active.
public sealed class GridSelectionModel : ViewModelBase
{
    private readonly IGridSelectionHost _host;

    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Grid index where Shift ranges start; -1 when not yet known.
    /// </summary>
    private int _anchorIdx = -1;
    // Contiguous range last applied by ExtendRangeTo (inclusive grid indices, -1 = none).
    private int _rangeLo = -1;
    private int _rangeHi = -1;

    public GridSelectionModel(IGridSelectionHost host)
    {
        _host = host;
    }

    // Paths currently in the multi-selection set.
    public IReadOnlySet<string> Paths => _paths;

    public int Count => _paths.Count;
    public bool HasAny => _paths.Count > 0;

    public string Status => _paths.Count > 0 ? $"{_paths.Count} selected" : "";

    public HashSet<string> Snapshot() => new(_paths, StringComparer.OrdinalIgnoreCase);

    public bool Contains(string path) => _paths.Contains(path);

    // Removes a path from the set.
    public bool Remove(string path)
    {
        // Removing an absent path raises no change notification.
        if (!_paths.Remove(path)) return false;
        InvalidateRangeTracking();
        RaiseChanged();
        return true;
    }

    public event Action? Changed;

    private void RaiseChanged()
    {
        OnChanged(nameof(Count));
        OnChanged(nameof(HasAny));
        OnChanged(nameof(Status));
        Changed?.Invoke();
    }

    /// <summary>
    /// Linear, case-insensitive scan; -1 when the path is not in the grid.
    /// </summary>
    public int IndexOfPath(string path)
    {
        var items = _host.GridItems;
        for (int i = 0; i < items.Count; i++)
            if (StringComparer.OrdinalIgnoreCase.Equals(items[i].Entry.Path, path))
                return i;
        return -1;
    }

    // Drop checkmarks and the multi-selection set; the anchor moves to the focused item.
    public void Clear()
    {
        // With nothing selected this returns early and leaves the anchor unchanged.
        if (_paths.Count == 0) return;
        foreach (var it in _host.GridItems)
            if (it.IsMultiSelected) it.IsMultiSelected = false;
        _paths.Clear();
        InvalidateRangeTracking();
        _anchorIdx = _host.Focus is null ? -1 : IndexOfPath(_host.Focus.Entry.Path);
        RaiseChanged();
    }

    // Select every item and switch into multi-selection mode.
    public void SelectAll()
    {
        var items = _host.GridItems;
        if (items.Count == 0) return;

        _paths.Clear();
        foreach (var it in items) { it.IsMultiSelected = true; _paths.Add(it.Entry.Path); }

        InvalidateRangeTracking();
        // With no focus the anchor falls back to the first item.
        _anchorIdx = _host.Focus is null ? 0 : IndexOfPath(_host.Focus.Entry.Path);
        RaiseChanged();
    }

    // Plain (unmodified) click: drop any multi-selection and focus the item.
    public void FocusAt(int idx)
    {
        var items = _host.GridItems;
        if (idx < 0 || idx >= items.Count) return;
        // Clear resets the anchor to the old focus; the next line then moves it to idx.
        if (_paths.Count > 0) Clear();
        _anchorIdx = idx;
        _host.SetFocus(items[idx], idx);
    }

    // Move the focus without touching any selection (Shift+arrow extends the
    // range separately via ExtendRangeTo).
    public void MoveFocusTo(int idx)
    {
        var items = _host.GridItems;
        if (idx < 0 || idx >= items.Count) return;
        _anchorIdx = idx;
        _host.SetFocus(items[idx], idx);
    }

    // Ctrl+click: toggle the item's membership in the multi-selection set.
    public void ToggleAt(int idx)
    {
        var items = _host.GridItems;
        if (idx < 0 || idx >= items.Count) return;

        // Entering multi-selection: pull the prior focus item into the set too.
        if (_paths.Count == 0 && _host.Focus is { } focus)
        {
            int f = IndexOfPath(focus.Entry.Path);
            // When f equals idx, the toggle below handles that item, so it is not added here;
            // otherwise it would be added and then removed at once.
            if (f >= 0 && f != idx)
            {
                items[f].IsMultiSelected = true;
                _paths.Add(items[f].Entry.Path);
            }
        }

        var it = items[idx];
        if (it.IsMultiSelected)
        {
            it.IsMultiSelected = false;
            _paths.Remove(it.Entry.Path);
        }
        else
        {
            it.IsMultiSelected = true;
            _paths.Add(it.Entry.Path);
        }

        _anchorIdx = idx;
        // A toggle breaks the contiguous set, so the next Shift extend rebuilds it.
        InvalidateRangeTracking();
        _host.SetFocus(it, idx);
        RaiseChanged();
    }

    private void InvalidateRangeTracking()
    {
        _rangeLo = _rangeHi = -1;
    }

    // Shift+click / Shift+arrow: range selection anchored at the active item.
    // Re-extending the previous range flips only the items that changed;
    // any other range replaces the set.
    public void ExtendRangeTo(int idx)
    {
        var items = _host.GridItems;
        if (idx < 0 || idx >= items.Count) return;

        if (_anchorIdx < 0)
            _anchorIdx = _host.Focus is { } f ? IndexOfPath(f.Entry.Path) : idx;
        // Focus may not be in the grid (IndexOfPath gives -1); the clicked item then becomes the
        // anchor.
        if (_anchorIdx < 0) _anchorIdx = idx;

        int lo = Math.Min(_anchorIdx, idx);
        int hi = Math.Max(_anchorIdx, idx);

        // Walk only when the previous extend left a contiguous range
        // (_rangeLo/_rangeHi) covering exactly the set, overlapping the new
        // range, with both ends selected and no selected neighbours outside it.
        bool walk = _rangeLo >= 0 && _rangeHi < items.Count &&
                    _paths.Count == _rangeHi - _rangeLo + 1 &&
                    lo <= _rangeHi && _rangeLo <= hi &&
                    items[_rangeLo].IsMultiSelected && items[_rangeHi].IsMultiSelected &&
                    (_rangeLo == 0 || !items[_rangeLo - 1].IsMultiSelected) &&
                    (_rangeHi == items.Count - 1 || !items[_rangeHi + 1].IsMultiSelected);

        if (walk)
        {
            // Left edge: when lo moves left, lo.._rangeLo-1 is selected; when it moves right,
            // _rangeLo..lo-1 is deselected. An empty span (from > to) does nothing.
            FlipRange(items, Math.Min(lo, _rangeLo), Math.Max(lo, _rangeLo) - 1, lo < _rangeLo);
            // Right edge mirrored: hi moving right selects _rangeHi+1..hi; moving left deselects
            // hi+1.._rangeHi.
            FlipRange(items, Math.Min(hi, _rangeHi) + 1, Math.Max(hi, _rangeHi), hi > _rangeHi);
        }
        else
        {
            for (int i = 0; i < items.Count; i++)
            {
                bool inside = i >= lo && i <= hi;
                var it = items[i];
                if (inside && !it.IsMultiSelected) { it.IsMultiSelected = true; _paths.Add(it.Entry.Path); }
                else if (!inside && it.IsMultiSelected) { it.IsMultiSelected = false; _paths.Remove(it.Entry.Path); }
            }
        }

        // The anchor is left unchanged, so repeated Shift moves keep extending from the same
        // start.
        _rangeLo = lo;
        _rangeHi = hi;
        _host.SetFocus(items[idx], idx);
        RaiseChanged();
    }

    private void FlipRange(IReadOnlyList<ThumbItem> items, int from, int to, bool select)
    {
        for (int i = from; i <= to; i++)
        {
            var it = items[i];
            // Skipping items already in the target state keeps _paths in step with the checkmarks.
            if (it.IsMultiSelected == select) continue;
            it.IsMultiSelected = select;
            if (select) _paths.Add(it.Entry.Path); else _paths.Remove(it.Entry.Path);
        }
    }

    // Replace the multi-selection with exactly these paths.
    public void ResetTo(IEnumerable<string> paths)
    {
        _paths.Clear();
        // Paths not in the grid stay in the set; ReapplyAfterRebuild drops them later.
        foreach (var p in paths) _paths.Add(p);

        // Update the items currently in the grid.
        foreach (var it in _host.GridItems)
            it.IsMultiSelected = _paths.Contains(it.Entry.Path);

        InvalidateRangeTracking();
        _anchorIdx = _host.Focus is null ? -1 : IndexOfPath(_host.Focus.Entry.Path);
        RaiseChanged();
    }

    // Re-apply checkmarks after the grid is rebuilt.
    public void ReapplyAfterRebuild()
    {
        InvalidateRangeTracking();
        // Runs even with an empty set, so stale range indices from the old grid are never reused.
        if (_paths.Count == 0) return;

        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in _host.GridItems)
        {
            // Items are only marked here, never cleared.
            if (_paths.Contains(it.Entry.Path))
            {
                it.IsMultiSelected = true;
                kept.Add(it.Entry.Path);
            }
        }

        // Selections no longer in the grid are dropped silently.
        if (kept.Count != _paths.Count)
        {
            _paths.Clear();
            foreach (var p in kept) _paths.Add(p);
            RaiseChanged();
        }
    }

    // Re-sync the anchor with the owner's focused item.
    public void SetAnchor(int idx) => _anchorIdx = idx;
}
