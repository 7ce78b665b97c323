/*
 * Init-only image descriptions: ImageEntry holds source file facts, an optional rendered copy that
 * its display properties prefer, and review marks, while ReviewMetadata holds the same marks plus
 * the system they came from.
 */
using System;

namespace FlashView.Core.Domain;

public sealed class ImageEntry
{
    public required string Path { get; init; }
    public required string FolderPath { get; init; }
    public required string FileName { get; init; }
    public required string Extension { get; init; }
    public long FileSizeBytes { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public DateTimeOffset ModifiedUtc { get; init; }
    public bool IsCloudOnly { get; init; }
    /// <summary>
    /// Latest rendered copy available for display. Never mutates the source.
    /// </summary>
    public string? RenderPath { get; init; }
    public DateTimeOffset RenderModifiedUtc { get; init; }
    public long RenderSizeBytes { get; init; }
    /// <summary>
    /// Falls back to the source Path when no rendered copy is set.
    /// </summary>
    public string DisplayPath => RenderPath ?? Path;
    /// <summary>
    /// Follows the rendered copy when present, so a RenderPath ending in .jpg yields ".jpg"
    /// whatever Extension says.
    /// </summary>
    public string DisplayExtension => RenderPath is null
        ? Extension
        : System.IO.Path.GetExtension(RenderPath);
    public int? Rating { get; init; }
    public string? ColorLabel { get; init; }
    public bool? IsPicked { get; init; }
    public bool? IsRejected { get; init; }
}

public sealed class ReviewMetadata
{
    public int? Rating { get; init; }
    public string? ColorLabel { get; init; }
    public bool? IsPicked { get; init; }
    public bool? IsRejected { get; init; }
    public string? SourceSystem { get; init; }
}
