namespace FlashView.App.Services;

/// <summary>How cloud-only placeholders show their preview.</summary>
public enum CloudThumbnailMode
{
    /// <summary>
    /// Off leaves cloud-only placeholders without a preview; Preview and On are the two modes that
    /// show one.
    /// </summary>
    Off,
    Preview,
    On,
}
