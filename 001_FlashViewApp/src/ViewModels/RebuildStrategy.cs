namespace FlashView.App.ViewModels;

/// <summary>Whether a rebuild replaces the current items or merges into them.</summary>
internal enum RebuildStrategy
{
    /// <summary>
    /// Replace swaps out the whole item set, while Merge folds the new items into the existing
    /// ones.
    /// </summary>
    Replace,
    Merge,
}
