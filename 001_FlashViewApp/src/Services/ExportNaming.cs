namespace FlashView.App.Services;

/// <summary>How exported files are renamed: keep the original stem, or a base + "_count" sequence.</summary>
public enum ExportNaming
{
    /// <summary>
    /// Original keeps each exported file's stem, while PrefixCounter names files from a base plus a
    /// "_count" sequence.
    /// </summary>
    Original,
    PrefixCounter,
}
