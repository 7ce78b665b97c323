using FlashView.Core.Navigation;

namespace FlashView.Core.Raw;

/// <summary>Which files are edited through the RAW develop pipeline.</summary>
public static class RawDevelopSupport
{
    /// <summary>Camera RAW files (the tier-2 extensions) are developed; everything else, TIFF
    /// included, is edited as a finished image.</summary>
    public static bool IsDevelopSource(string path) =>
        SupportedFormats.Tier2Extensions.Contains(Path.GetExtension(path));
}
