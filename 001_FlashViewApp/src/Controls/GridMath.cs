using System.Windows;

namespace FlashView.App.Controls;

/// <summary>Column, row, range and scroll-offset math for the thumbnail grid
/// (<see cref="VirtualizingFillWrapPanel"/>). Index i sits in row i / columns, column i % columns.</summary>
internal static class GridMath
{
    // Rows realized above and below the viewport, so a small scroll shows ready tiles.
    private const int RealizeBufferRows = 1;

    /// <summary>Columns in effect: the fixed count when set (&gt; 0), otherwise as many tiles of
    /// the minimum width as fit, at least one.</summary>
    public static int ComputeColumns(double width, double minItemWidth, int fixedColumns)
    {
        if (fixedColumns > 0)
            return fixedColumns;
        return Math.Max(1, (int)(width / Math.Max(minItemWidth, 1)));
    }

    /// <summary>Tile width that fills the row exactly.</summary>
    public static double ComputeItemWidth(double width, int columns) => width / Math.Max(columns, 1);

    public static int ComputeTotalRows(int count, int columns) =>
        count <= 0 || columns <= 0 ? 0 : (count + columns - 1) / columns;

    /// <summary>The item to hold in place across a layout change, under the OLD layout: the
    /// selection while its row shows in the viewport (then kept centred), otherwise the first
    /// item of the top row (then kept at the top).</summary>
    public static (int Index, bool Centered) ChooseResizeAnchor(int selectedIndex, int columns, double itemHeight, double renderOffset, double viewportHeight)
    {
        if (columns <= 0 || itemHeight <= 0)
            return (-1, false);
        if (selectedIndex >= 0)
        {
            double top = selectedIndex / columns * itemHeight - renderOffset;
            if (top + itemHeight > 0 && top < viewportHeight)
                return (selectedIndex, true);
        }
        return ((int)(Math.Max(0, renderOffset) / itemHeight) * columns, false);
    }

    /// <summary>Offset that puts the anchor's row in the middle of the new viewport (centred) or
    /// at its top, clamped to the scrollable range.</summary>
    public static double ComputeResizeAnchorOffset(int anchorIndex, bool centered, int columns, double itemHeight, double screenHeight, int count)
    {
        if (anchorIndex < 0 || columns <= 0 || itemHeight <= 0 || count <= 0)
            return 0;
        int row = Math.Min(anchorIndex, count - 1) / columns;
        double offset = row * itemHeight - (centered ? (screenHeight - itemHeight) / 2 : 0);
        double max = Math.Max(0, ComputeTotalRows(count, columns) * itemHeight - screenHeight);
        return Math.Clamp(offset, 0, max);
    }

    /// <summary>Rows to realize: those the viewport touches plus a buffer row on each side;
    /// (0, -1) when there is nothing to realize.</summary>
    public static (int FirstRow, int LastRow) ComputeRealizedRowRange(double offset, double viewportHeight, double itemHeight, int rows)
    {
        if (rows <= 0 || itemHeight <= 0)
            return (0, -1);
        (int first, int last) = RowsInView(offset, viewportHeight, itemHeight);
        return (Math.Clamp(first - RealizeBufferRows, 0, rows - 1), Math.Clamp(last + RealizeBufferRows, 0, rows - 1));
    }

    /// <summary>Item range of whole rows, cut at the last item.</summary>
    public static (int FirstItem, int LastItem) ComputeRealizedItemRange(int firstRow, int lastRow, int columns, int count)
    {
        if (lastRow < firstRow || columns <= 0 || count <= 0)
            return (0, -1);
        return (firstRow * columns, Math.Min(count - 1, (lastRow + 1) * columns - 1));
    }

    /// <summary>Items whose row the viewport touches (no buffer); (-1, -1) for an empty grid.</summary>
    public static (int First, int Last) ComputeVisibleRange(double offset, double viewportHeight, double itemHeight, int columns, int count)
    {
        if (count <= 0 || columns <= 0 || itemHeight <= 0)
            return (-1, -1);
        (int first, int last) = RowsInView(offset, viewportHeight, itemHeight);
        int firstItem = Math.Min(first * columns, count - 1);
        return (firstItem, Math.Clamp((last + 1) * columns - 1, firstItem, count - 1));
    }

    private static (int First, int Last) RowsInView(double offset, double viewportHeight, double itemHeight)
    {
        int first = (int)(Math.Max(0, offset) / itemHeight);
        // A row whose top sits exactly on the bottom edge is not in view.
        int last = (int)Math.Ceiling((Math.Max(0, offset) + Math.Max(0, viewportHeight)) / itemHeight) - 1;
        return (first, Math.Max(first, last));
    }

    public static Rect ComputeArrangeRect(int index, int columns, double itemWidth, double itemHeight, double renderOffset)
    {
        int cols = Math.Max(columns, 1);
        return new Rect(index % cols * itemWidth, index / cols * itemHeight - renderOffset, itemWidth, itemHeight);
    }

    /// <summary>Render offset while the thumb is dragged: the offset cut down to a row boundary,
    /// so the realized rows change only once per row; the bottom of the range is kept exact.</summary>
    public static double ComputeRenderOffset(double target, double itemHeight, double extentHeight, double viewportHeight)
    {
        double max = Math.Max(0, extentHeight - viewportHeight);
        if (target >= max)
            return max;
        if (itemHeight <= 0)
            return Math.Max(0, target);
        return Math.Max(0, Math.Floor(target / itemHeight) * itemHeight);
    }

    /// <summary>Line step: one row.</summary>
    public static double LineStep(double itemHeight) => itemHeight;

    /// <summary>Page step: the whole rows that fit the viewport, at least one.</summary>
    public static double PageStep(double viewportHeight, double itemHeight) =>
        itemHeight <= 0 ? viewportHeight : Math.Max(1, Math.Floor(viewportHeight / itemHeight)) * itemHeight;

    /// <summary>Wheel step: one row.</summary>
    public static double MouseWheelStep(double itemHeight) => itemHeight;

    /// <summary>Clamps the requested offset to the scrollable range and, when snapping, rounds it to
    /// the nearest row (the bottom of the range stays reachable); tells whether it moved.</summary>
    public static (double Offset, bool Changed) ApplyVerticalOffset(double offset, double current, double extentHeight, double viewportHeight, double itemHeight, bool snapToRow)
    {
        double max = Math.Max(0, extentHeight - viewportHeight);
        double desired = Math.Clamp(offset, 0, max);
        if (snapToRow && itemHeight > 0 && desired < max)
            desired = Math.Min(max, Math.Round(desired / itemHeight, MidpointRounding.AwayFromZero) * itemHeight);
        return (desired, Math.Abs(desired - current) >= 0.5);
    }

    /// <summary>Smallest offset change that shows the whole row of <paramref name="index"/>; null
    /// when it already shows or the layout is unknown.</summary>
    public static double? ComputeScrollToIndexOffset(int index, int columns, double itemHeight, double offset, double viewportHeight)
    {
        if (index < 0 || columns <= 0 || itemHeight <= 0)
            return null;
        double top = index / columns * itemHeight;
        if (top < offset || viewportHeight < itemHeight)
            return top == offset ? null : top;
        if (top + itemHeight > offset + viewportHeight)
            return top + itemHeight - viewportHeight;
        return null;
    }

    /// <summary>Ctrl+wheel: one column more or fewer than the current fixed count, or than the
    /// columns shown when the count is automatic (0), kept within [min, max].</summary>
    public static int NudgeColumns(int current, int actual, int delta, int min, int max)
    {
        int from = current > 0 ? current : actual;
        return Math.Clamp(from + delta, min, max);
    }
}
