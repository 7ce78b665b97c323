namespace FlashView.App.ViewModels;

/// <summary>What grid selection works on: the grid's items, the focused item, and a hook to move focus.</summary>
public interface IGridSelectionHost
{
    /// <summary>
    /// The index given to SetFocus refers to a position in this list.
    /// </summary>
    IReadOnlyList<ThumbItem> GridItems { get; }
    ThumbItem? Focus { get; }
    void SetFocus(ThumbItem item, int index);
}
