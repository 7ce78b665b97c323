namespace FlashView.App.Services;

/// <summary>
/// Options for copying images into a target folder. Carries the source
/// image paths (possibly spanning multiple source folders) plus the target
/// sub-folder where their copies should land.
///
/// Verify defaults to <c>true</c> and gates the post-copy verification
/// step. Callers that need throughput over integrity (e.g. large bulk imports
/// to a fast SSD) can set Verify = false.
/// </summary>
public sealed record CopyToFolderOptions(
    IReadOnlyList<string> ImagePaths,
    string TargetDir,
    bool Verify = true);
