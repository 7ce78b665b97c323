namespace FlashView.App.Services;

/// <summary>
/// A single file as discovered in a source folder.
/// </summary>
public readonly record struct SourceFile(
    string Path,
    string Extension,      // lower-cased, dot-prefixed, e.g. ".mp4"
    long Size,
    DateTime Mtime);

/// <summary>
/// A group of companion files sharing a base name within the same source folder.
/// The Files list does NOT include the image itself — callers already hold the image
/// path and derive the group from the image's base name.
/// </summary>
public sealed record CompanionGroup(
    string SourceDir,
    string BaseName,
    IReadOnlyList<SourceFile> Files);
