using FlashView.App.Controls;

namespace FlashView.Tests.Pipelines;

public class GridMathTests
{
    [Fact]
    public void Columns_fill_the_width_unless_a_count_is_fixed()
    {
        Assert.Equal((4, 1, 6), (GridMath.ComputeColumns(1000, 248, 0), GridMath.ComputeColumns(200, 248, 0), GridMath.ComputeColumns(1000, 248, 6)));
        Assert.Equal(250, GridMath.ComputeItemWidth(1000, 4));
        Assert.Equal((3, 2, 0), (GridMath.ComputeTotalRows(9, 4), GridMath.ComputeTotalRows(8, 4), GridMath.ComputeTotalRows(0, 4)));
        // Ctrl+wheel steps from the shown columns when the count is automatic, within the bounds.
        Assert.Equal((4, 2, 10), (GridMath.NudgeColumns(0, 5, -1, 2, 10), GridMath.NudgeColumns(2, 2, -1, 2, 10), GridMath.NudgeColumns(10, 10, 1, 2, 10)));
    }

    [Fact]
    public void Visible_range_covers_the_rows_in_view_and_realizing_adds_a_row_each_side()
    {
        // 50 items in 4 columns of 100 px rows: 13 rows.
        Assert.Equal((8, 23), GridMath.ComputeVisibleRange(250, 300, 100, 4, 50));
        Assert.Equal((8, 19), GridMath.ComputeVisibleRange(200, 300, 100, 4, 50)); // row 5 starts at the bottom edge
        Assert.Equal((40, 49), GridMath.ComputeVisibleRange(1000, 300, 100, 4, 50));

        Assert.Equal((1, 6), GridMath.ComputeRealizedRowRange(250, 300, 100, 13));
        Assert.Equal((0, 3), GridMath.ComputeRealizedRowRange(0, 300, 100, 13));
        Assert.Equal((4, 27), GridMath.ComputeRealizedItemRange(1, 6, 4, 50));
        Assert.Equal((36, 49), GridMath.ComputeRealizedItemRange(9, 12, 4, 50));
    }

    [Fact]
    public void Scrolling_to_an_index_moves_the_least_and_steps_snap_to_rows_but_reach_the_bottom()
    {
        Assert.Null(GridMath.ComputeScrollToIndexOffset(10, 4, 100, 200, 300));
        Assert.Equal(0, GridMath.ComputeScrollToIndexOffset(3, 4, 100, 200, 300));
        Assert.Equal(300, GridMath.ComputeScrollToIndexOffset(20, 4, 100, 200, 300));

        // Extent 1000, viewport 250: the range ends at 750, half a row.
        Assert.Equal((100, true), GridMath.ApplyVerticalOffset(140, 0, 1000, 250, 100, true));
        Assert.Equal((750, true), GridMath.ApplyVerticalOffset(700 + GridMath.LineStep(100), 700, 1000, 250, 100, true));
        Assert.Equal((700, false), GridMath.ApplyVerticalOffset(720, 700, 1000, 250, 100, true));
        Assert.Equal((140, true), GridMath.ApplyVerticalOffset(140, 0, 1000, 250, 100, false));
        Assert.Equal(200, GridMath.PageStep(250, 100));
        // A thumb drag renders at row steps, and at the exact bottom.
        Assert.Equal((200, 750), (GridMath.ComputeRenderOffset(260, 100, 1000, 250), GridMath.ComputeRenderOffset(800, 100, 1000, 250)));
    }

    [Fact]
    public void A_resize_keeps_the_selection_centred_or_else_the_top_row()
    {
        // Old layout: 4 columns of 100 px, offset 200, viewport 300 (rows 2-4 in view).
        var (idx, centred) = GridMath.ChooseResizeAnchor(10, 4, 100, 200, 300);
        Assert.Equal((10, true), (idx, centred));
        // New layout: 2 columns, 25 rows; index 10 is row 5, centred in 300 px.
        Assert.Equal(400, GridMath.ComputeResizeAnchorOffset(idx, centred, 2, 100, 300, 50));

        (idx, centred) = GridMath.ChooseResizeAnchor(40, 4, 100, 200, 300);
        Assert.Equal((8, false), (idx, centred));
        Assert.Equal(400, GridMath.ComputeResizeAnchorOffset(idx, centred, 2, 100, 300, 50));

        Assert.Equal(0, GridMath.ComputeResizeAnchorOffset(1, true, 2, 100, 300, 50));
        Assert.Equal(2200, GridMath.ComputeResizeAnchorOffset(49, true, 2, 100, 300, 50));
    }
}
