using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace FlashView.App.Controls;

/// <summary>Virtualizing fill-wrap panel: adaptive columns with each tile widened to FILL the
/// row width, virtualized vertically so only rows near the viewport are realized, addressed
/// through a recycling ItemContainerGenerator. Index i ALWAYS sits in row i / Columns,
/// column i % Columns.
/// Thumb-drag scroll (<see cref="BeginThumbDrag"/>/<see cref="EndThumbDrag"/>) updates the
/// offsets immediately and defers the measure/virtualize pass to a background dispatcher
/// operation.</summary>
public sealed class VirtualizingFillWrapPanel : VirtualizingPanel, IScrollInfo
{
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(VirtualizingFillWrapPanel),
            new FrameworkPropertyMetadata(GridTileMinWidth, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register(nameof(ItemHeight), typeof(double), typeof(VirtualizingFillWrapPanel),
            new FrameworkPropertyMetadata(280d, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty FixedColumnCountProperty =
        DependencyProperty.Register(nameof(FixedColumnCount), typeof(int), typeof(VirtualizingFillWrapPanel),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Minimum tile width of the grid.</summary>
    public const double GridTileMinWidth = 248d;

    public double MinItemWidth { get => (double)GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public double ItemHeight { get => (double)GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }
    public int FixedColumnCount { get => (int)GetValue(FixedColumnCountProperty); set => SetValue(FixedColumnCountProperty, value); }

    private ScrollViewer? _owner;
    private Size _extent, _viewport;
    private double _vertOffset, _renderOffset;
    private int _lastAnchorColumns;
    private double _lastAnchorItemHeight;
    private bool _resizeAnchorCentered;   // computed on resize
    private bool _isThumbDragging;
    private bool _measureScheduled;       // a deferred measure is queued
    private int _columns = 1;
    private double _itemWidth = 240d;
    private double _itemHeight = 280d;
    private int _resizeAnchorIdx = -1;
    private int _resizeAnchorSelIdx = -1;
    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }
    public double ExtentHeight => _extent.Height;
    public double ExtentWidth => _extent.Width;
    public double HorizontalOffset => 0;
    public double VerticalOffset => _vertOffset;
    public ScrollViewer? ScrollOwner { get => _owner; set => _owner = value; }
    public double ViewportHeight => _viewport.Height;
    public double ViewportWidth => _viewport.Width;

    /// <summary>Columns of the grid currently in effect (adaptive from viewport width / MinItemWidth,
    /// or a fixed count). Stale until measure has run.</summary>
    public int Columns => _columns;

    /// <summary>Screen-space Y of the selected item's row, in the CURRENT scroll offset; null when
    /// there is no selected item or the grid has no columns / item height yet.
    /// Row = index / columns × itemHeight, minus the render offset.</summary>
    public double? SelectedItemScreenY()
    {
        int idx = SelectedIndexOfOwner();
        if (idx < 0 || _columns <= 0 || _itemHeight <= 0) return null;
        return idx / _columns * _itemHeight - _renderOffset;
    }

    /// <summary>Set the offset that puts the row of <paramref name="index"/> at the given screen Y
    /// (clamped to the scrollable range). No-op while thumb-dragging.</summary>
    public void ScrollIndexToScreenY(int index, double screenY)
    {
        if (_isThumbDragging) return; // only the drag handler moves the offset during a drag
        if (index < 0 || _columns <= 0 || _itemHeight <= 0) return;
        int rows = GridMath.ComputeTotalRows(ItemCount(), _columns);
        double max = Math.Max(0, rows * _itemHeight - _viewport.Height);
        double target = Math.Clamp(index / _columns * _itemHeight - screenY, 0, max);
        SetVerticalOffsetCore(target, snapToRow: false);
    }

    /// <summary>Visible-index range (first, last): fires only when the range computed at the end
    /// of a measure pass differs from the last published one.</summary>
    public event Action<int, int>? VisibleRangeChanged;
    private int _lastVisFirst = -1, _lastVisLast = -1;

    /// <summary>Republish the CURRENT visible range through <see cref="VisibleRangeChanged"/>
    /// WITHOUT a layout/realization pass. No-op before layout has run.</summary>
    public void PublishCurrentVisibleRange()
    {
        if (_lastVisFirst >= 0 && _lastVisLast >= 0)
            VisibleRangeChanged?.Invoke(_lastVisFirst, _lastVisLast);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        int count = ItemCount();
        // An unbounded width is replaced by 800 so the column count and tile width stay finite;
        // an empty panel reports 0 for an unbounded side, as layout takes no infinite size.
        double viewportWidth = double.IsInfinity(constraint.Width) ? 800 : constraint.Width;
        if (count == 0 || viewportWidth <= 0)
        {
            UpdateScrollInfo(constraint, new Size(viewportWidth, 0));
            return new Size(double.IsInfinity(constraint.Width) ? 0 : constraint.Width,
                double.IsInfinity(constraint.Height) ? 0 : constraint.Height);
        }

        _columns = GridMath.ComputeColumns(viewportWidth, MinItemWidth, FixedColumnCount);
        _itemWidth = GridMath.ComputeItemWidth(viewportWidth, _columns);
        // Tile height scales with the widening factor, keeping the ItemHeight:MinItemWidth aspect;
        // e.g. 280 high at 248 wide becomes 350 when the tile fills 310. Max(…, 1) avoids dividing
        // by zero or a negative minimum width.
        _itemHeight = ItemHeight * (_itemWidth / Math.Max(MinItemWidth, 1));
        int rows = GridMath.ComputeTotalRows(count, _columns);
        double totalHeight = rows * _itemHeight;

        // When the grid layout changes (column count or tile height), keep the anchor item in
        // place. The anchor is chosen once for the current selection and held until a scroll
        // or an item change resets it. Not while thumb-dragging.
        if (_lastAnchorColumns > 0 && _lastAnchorItemHeight > 0 && !_isThumbDragging)
        {
            // Exact comparison is enough, since both values come from the same computation and
            // only differ when the layout really changed.
            if (_columns != _lastAnchorColumns || _itemHeight != _lastAnchorItemHeight)
            {
                int selIdx = SelectedIndexOfOwner();
                double screenHeight;
                // The anchor is chosen again only when none is held or the selection moved, so
                // successive resize steps keep the same item in place instead of drifting.
                if (_resizeAnchorIdx < 0 || selIdx != _resizeAnchorSelIdx)
                {
                    (_resizeAnchorIdx, _resizeAnchorCentered) =
                        GridMath.ChooseResizeAnchor(selIdx, _lastAnchorColumns, _lastAnchorItemHeight, _renderOffset, _viewport.Height);
                    _resizeAnchorSelIdx = selIdx;
                }
                // The constraint height is the new viewport height; the old one is used only when
                // the height is unbounded.
                screenHeight = double.IsInfinity(constraint.Height) ? _viewport.Height : constraint.Height;
                _vertOffset = GridMath.ComputeResizeAnchorOffset(
                    _resizeAnchorIdx, _resizeAnchorCentered, _columns, _itemHeight, screenHeight, count);
                // The render offset follows the adjusted offset at once, so the realized range
                // computed below matches the preserved position.
                _renderOffset = _vertOffset;
            }
        }
        // These are recorded on every measure, so the very first layout (when both are still 0)
        // never triggers anchoring.
        _lastAnchorColumns = _columns;
        _lastAnchorItemHeight = _itemHeight;

        // This runs after any anchor adjustment, so an offset past the new extent is clamped
        // before the realized rows are computed.
        UpdateScrollInfo(constraint, new Size(viewportWidth, totalHeight));

        // Virtualize: realize only the rows near the viewport. The realized index range
        // covers whole rows.
        (int firstRow, int lastRow) = GridMath.ComputeRealizedRowRange(
            _renderOffset, _viewport.Height, _itemHeight, rows);
        (int firstItem, int lastItem) = GridMath.ComputeRealizedItemRange(firstRow, lastRow, _columns, count);

        int children = InternalChildren.Count;
        IItemContainerGenerator? generator = ItemContainerGenerator;
        Size cell = new(_itemWidth, _itemHeight);

        if (generator is null)
            return new Size(viewportWidth, Math.Min(totalHeight, double.IsInfinity(constraint.Height) ? totalHeight : constraint.Height));

        // Remove children that are no longer in range. Non-generated children are only
        // detached; out-of-range generated children are recycled, except the focused one.
        for (int i = children - 1; i >= 0; i--)
        {
            GeneratorPosition pos = new(i, 0);
            int itemIndex = generator.IndexFromGeneratorPosition(pos);
            // A negative index means the child has no generated item; it is detached without
            // recycling.
            if (itemIndex < 0)      { RemoveInternalChildRange(i, 1); continue; }
            if (itemIndex < firstItem || itemIndex > lastItem)
            {
                // A focused container outside the range stays in the panel, so the realized
                // children are not always a contiguous index range.
                if (InternalChildren[i].IsKeyboardFocusWithin) continue; // never recycle the focused element while scrolling
                ((IRecyclingItemContainerGenerator)generator).Recycle(pos, 1);
                RemoveInternalChildRange(i, 1);
            }
        }

        // Ensure children for [firstItem..lastItem]: newly realized containers, and containers
        // not yet in the panel, are inserted at their slot and prepared.
        if (firstItem <= lastItem)
        {
            GeneratorPosition next = generator.GeneratorPositionFromIndex(firstItem);
            // A nonzero offset means firstItem is not realized and the position is relative to the
            // realized child at next.Index, so the new container goes right after it.
            int childIndex = (next.Offset == 0) ? next.Index : next.Index + 1;

            using (generator.StartAt(next, GeneratorDirection.Forward, allowStartAtRealizedItem: true))
            {
                for (int i = firstItem; i <= lastItem; i++)
                {
                    UIElement? child = (UIElement?)generator.GenerateNext(out bool isNewlyRealized);
                    if (child is null) break;

                    // A recycled container can come back already in the panel at a different slot;
                    // it is inserted again only when it is not in the panel at all.
                    bool matchesHere = childIndex < InternalChildren.Count && InternalChildren[childIndex] == child;
                    if (isNewlyRealized || (!matchesHere && !InternalChildren.Contains(child)))
                    {
                        if (childIndex >= InternalChildren.Count)
                        {
                            AddInternalChild(child);
                        }
                        else
                        {
                            InsertInternalChild(childIndex, child);
                        }

                        // Preparing happens after insertion so the container is already in the
                        // visual tree when the generator prepares it.
                        generator.PrepareItemContainer(child);
                    }
                    // Every realized child is measured at the full cell size, including reused
                    // ones, so a layout change reaches them all.
                    child.Measure(cell);
                    childIndex++;
                }
            }
        }

        (int visFirst, int visLast) = GridMath.ComputeVisibleRange(
            _renderOffset, _viewport.Height, _itemHeight, _columns, count);
        // Change-tracked emit, after realization.
        if (visFirst != _lastVisFirst || visLast != _lastVisLast)
        {
            _lastVisFirst = visFirst;
            _lastVisLast = visLast;
            // Invoked only after the children are realized, so handlers see containers for the
            // published range.
            VisibleRangeChanged?.Invoke(visFirst, visLast);
        }

        return new Size(viewportWidth, Math.Min(totalHeight, double.IsInfinity(constraint.Height) ? totalHeight : constraint.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        IItemContainerGenerator? generator = ItemContainerGenerator;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            UIElement child = InternalChildren[i];
            GeneratorPosition pos = new(i, 0);
            // Without a generator every child is skipped and nothing is arranged.
            int itemIndex = generator?.IndexFromGeneratorPosition(pos) ?? -1;
            if (itemIndex < 0)
            {
                continue;
            }
            child.Arrange(GridMath.ComputeArrangeRect(itemIndex, _columns, _itemWidth, _itemHeight, _renderOffset)); // always a full cell
        }
        return finalSize;
    }

    private int ItemCount() =>
        (ItemsControl.GetItemsOwner(this) as ItemsControl)?.Items.Count ?? 0;

    private int SelectedIndexOfOwner() =>
        (ItemsControl.GetItemsOwner(this) as Selector)?.SelectedIndex ?? -1;

    private void UpdateScrollInfo(Size viewport, Size extent)
    {
        bool changed = false;
        if (_viewport != viewport) { _viewport = viewport; changed = true; }
        if (_extent != extent) { _extent = extent; changed = true; }
        double max = Math.Max(0, extent.Height - viewport.Height);
        // Both offsets are clamped here, so shrinking the extent (fewer items or narrower tiles)
        // never leaves the view past the last row.
        if (_vertOffset > max) { _vertOffset = max; changed = true; }
        if (_renderOffset > max) { _renderOffset = max; changed = true; }
        if (changed) _owner?.InvalidateScrollInfo();
    }

    // ---- thumb-drag scroll -------------------------------------------------------------------
    //
    // While dragging, each offset change only updates the offsets; the measure/virtualize
    // pass is queued once at background priority. Releasing the thumb runs a pending pass.

    /// <summary>Begin thumb-drag scrolling: SetVerticalOffset calls update the offsets and defer
    /// realization to a background dispatcher operation.</summary>
    public void BeginThumbDrag() => _isThumbDragging = true;

    /// <summary>End thumb-drag scrolling and run the realization pass that was deferred.</summary>
    public void EndThumbDrag()
    {
        if (!_isThumbDragging) return;
        _isThumbDragging = false;
        // A pending pass is run only when a deferred measure was still queued; once it has run,
        // the layout already matches the drag position.
        if (_measureScheduled)
        {
            InvalidateMeasure();
        }
    }

    /// <summary>Thumb-drag offset change: updates the cached offsets and the scroll owner, and
    /// queues a deferred measure when the render offset moves.</summary>
    private void SetVerticalOffsetDragging(double offset)
    {
        double max = Math.Max(0, _extent.Height - _viewport.Height);
        double target = Math.Clamp(offset, 0, max);
        // Ignore sub-pixel moves, except the step that reaches the bottom edge.
        if (!(target >= max && _vertOffset < max) && Math.Abs(target - _vertOffset) < 0.5)
        {
            return;
        }

        _vertOffset = target;
        // Any user scroll drops the held resize anchor so the next layout change picks a new one.
        _resizeAnchorIdx = -1; // a user drag/wheel re-opens anchor re-election
        _owner?.InvalidateScrollInfo();

        double renderOffset = GridMath.ComputeRenderOffset(target, _itemHeight, _extent.Height, _viewport.Height);
        // The render offset can stay the same across several drag steps; only when it moves does
        // the realized area need a new measure pass.
        if (renderOffset == _renderOffset)
        {
            return;
        }
        _renderOffset = renderOffset;
        ScheduleDeferredMeasure();
    }

    /// <summary>Queue one measure pass at background priority; it only runs while the thumb
    /// is still being dragged.</summary>
    private void ScheduleDeferredMeasure()
    {
        if (_measureScheduled)
        {
            return;
        }

        _measureScheduled = true;
        // Background priority lets input and rendering run first, so fast thumb moves merge into
        // one measure pass.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate
        {
            // The flag is cleared before the check, so a later drag step can queue another pass.
            _measureScheduled = false;
            // After the drag ends, EndThumbDrag has already invalidated measure, so measuring
            // again here would be redundant.
            if (_isThumbDragging)
            {
                InvalidateMeasure();
            }
        });
    }

    private void ScrollByStep(double offset)
    {
        // A line, page or wheel step ends drag mode, so the offset is applied and realized right
        // away instead of being deferred.
        _isThumbDragging = false;
        SetVerticalOffsetCore(offset, snapToRow: true);
    }

    public void LineUp() => ScrollByStep(_vertOffset - GridMath.LineStep(_itemHeight));
    public void LineDown() => ScrollByStep(_vertOffset + GridMath.LineStep(_itemHeight));

    public void PageUp() => ScrollByStep(_vertOffset - GridMath.PageStep(_viewport.Height, _itemHeight));
    public void PageDown() => ScrollByStep(_vertOffset + GridMath.PageStep(_viewport.Height, _itemHeight));

    public void MouseWheelUp() => ScrollByStep(_vertOffset - GridMath.MouseWheelStep(_itemHeight));
    public void MouseWheelDown() => ScrollByStep(_vertOffset + GridMath.MouseWheelStep(_itemHeight));

    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }

    public void LineLeft() { }
    public void LineRight() { }

    public void PageLeft() { }
    public void PageRight() { }

    public void SetHorizontalOffset(double offset) { }
    public void SetVerticalOffset(double offset)
    {
        if (_isThumbDragging)
        {
            SetVerticalOffsetDragging(offset);
            return;
        }

        // Snap the requested position to a whole row.
        SetVerticalOffsetCore(offset, snapToRow: true);
    }

    private void SetVerticalOffsetCore(double offset, bool snapToRow)
    {
        // Clamp (and optionally snap) the requested offset; tells whether it moved.
        (double desired, bool updateNeeded) = GridMath.ApplyVerticalOffset(
            offset, _vertOffset, _extent.Height, _viewport.Height, _itemHeight, snapToRow);

        // Even when the offset does not move, a render offset lagging behind after a drag still
        // forces a pass to bring them in line.
        if (!updateNeeded && _renderOffset == _vertOffset)
        {
            return;
        }

        _vertOffset = desired;
        // Outside a drag both offsets move together, so the realized rows match the scroll
        // position.
        _renderOffset = desired;
        _resizeAnchorIdx = -1; // a user drag/wheel re-opens anchor re-election at the next resize
        _owner?.InvalidateScrollInfo();
        InvalidateMeasure();
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        if (visual is not UIElement element) return rectangle;
        // Find the realized element among the children and scroll to its item index.
        IItemContainerGenerator? generator = ItemContainerGenerator;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            if (InternalChildren[i] != element) continue;
            int itemIndex = generator?.IndexFromGeneratorPosition(new GeneratorPosition(i, 0)) ?? -1;
            if (itemIndex < 0) break;
            // Only the realized element's index is used; the given rectangle is returned
            // unchanged.
            ScrollToIndex(itemIndex);
            break;
        }
        return rectangle;
    }

    /// <summary>Scroll so the grid cell for dataIndex becomes visible. No-op while
    /// thumb-dragging.</summary>
    public void ScrollToIndex(int dataIndex)
    {
        if (_isThumbDragging) return; // only the drag handler moves the offset during a drag
        double? target = GridMath.ComputeScrollToIndexOffset(dataIndex, _columns, _itemHeight, _renderOffset, _viewport.Height);
        if (target.HasValue)
        {
            SetVerticalOffsetCore(target.Value, snapToRow: false);
        }
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        base.OnItemsChanged(sender, args);
        // Resetting the last range makes the next measure publish even when the new range has the
        // same numbers.
        _lastVisFirst = -1; _lastVisLast = -1; // the next measure pass must publish the range
        _resizeAnchorIdx = -1;
        switch (args.Action)
        {
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
                // Containers for removed, replaced or moved items are detached at their generator
                // position (the old one for moves); added items are realized by the next measure.
                RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                break;
            case NotifyCollectionChangedAction.Move:
                RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
                break;
        }
        InvalidateMeasure();
    }
}
