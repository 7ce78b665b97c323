namespace FlashView.App.Services;

/// <summary>Which sidecar format a hand-over writes.</summary>
public enum HandoverFormat
{
    /// <summary>
    /// Member order fixes the numeric values; reordering changes any stored value.
    /// </summary>
    Jpeg,
    Psd,
    Af,
}
