/*
 * Immutable, init-only records that System.Text.Json maps to and from the camelCase keys named by
 * each JsonPropertyName attribute. Together they describe a folder's tree shape, its file mix and
 * per-stage timings. FilesBlock nests Percentiles and AspectRatioBlock, and PerformanceBlock nests
 * PerExtensionStages keyed by extension string. The records only hold values and have no behavior.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FlashView.App.Perf;

/// <summary>
/// Folder tree shape.
/// </summary>
public sealed record FolderStructure
{
    /// <summary>
    /// Like every value-type member here, this defaults to zero, so a key missing from the JSON
    /// cannot be told apart from a real zero.
    /// </summary>
    [JsonPropertyName("maxDepth")] public int MaxDepth { get; init; }
    [JsonPropertyName("totalSubfolders")] public int TotalSubfolders { get; init; }
    [JsonPropertyName("longestPathLength")] public int LongestPathLength { get; init; }
    [JsonPropertyName("hasUnicodeNames")] public bool HasUnicodeNames { get; init; }
    [JsonPropertyName("recursive")] public bool Recursive { get; init; }
}

/// <summary>Per-folder counts (current = direct files, recursive = full subtree).</summary>
public sealed record FolderImageCount
{
    [JsonPropertyName("current")] public int Current { get; init; }
    [JsonPropertyName("recursive")] public int Recursive { get; init; }
}

/// <summary>
/// File-mix block.
/// </summary>
public sealed record FilesBlock
{
    /// <summary>
    /// Collection and nested members default to fresh empty instances, so a FilesBlock built
    /// without setting them reads as empty or zero rather than null. A JSON null for the key can
    /// still replace them.
    /// </summary>
    [JsonPropertyName("byExtension")] public Dictionary<string, int> ByExtension { get; init; } = new();
    [JsonPropertyName("fileSizeBytes")] public Percentiles FileSizeBytes { get; init; } = new();
    [JsonPropertyName("megapixels")] public Percentiles Megapixels { get; init; } = new();
    [JsonPropertyName("megapixelBuckets")] public Dictionary<string, int> MegapixelBuckets { get; init; } = new();
    [JsonPropertyName("aspectRatio")] public AspectRatioBlock AspectRatio { get; init; } = new();
    [JsonPropertyName("xmpSidecars")] public int XmpSidecars { get; init; }
}

public sealed record Percentiles
{
    [JsonPropertyName("p50")] public double P50 { get; init; }
    [JsonPropertyName("p95")] public double P95 { get; init; }
    [JsonPropertyName("max")] public double Max { get; init; }
}

public sealed record AspectRatioBlock
{
    [JsonPropertyName("landscape")] public int Landscape { get; init; }
    [JsonPropertyName("portrait")] public int Portrait { get; init; }
}

/// <summary>
/// Stage timings block.
/// </summary>
public sealed record PerformanceBlock
{
    /// <summary>
    /// None of these members has an initializer, so any key absent from the JSON leaves its
    /// property null, and readers must check before dereferencing.
    /// </summary>
    [JsonPropertyName("folderScan")] public FolderScanPerf FolderScan { get; init; }
    [JsonPropertyName("stage0")] public StagePercentiles Stage0 { get; init; }
    [JsonPropertyName("stage1Cold")] public StagePercentiles Stage1Cold { get; init; }
    [JsonPropertyName("stage2Cold")] public StagePercentiles Stage2Cold { get; init; }
    [JsonPropertyName("worker")] public WorkerPerf Worker { get; init; }
    /// <summary>
    /// Records compare reference-type members by reference, so two blocks whose dictionaries have
    /// equal contents but are separate instances are not equal.
    /// </summary>
    [JsonPropertyName("byExtension")] public Dictionary<string, PerExtensionStages> ByExtension { get; init; }
}

public sealed record PerExtensionStages
{
    /// <summary>
    /// Nothing ties this count to the stage members, which stay null when their keys are absent.
    /// </summary>
    [JsonPropertyName("samples")] public int Samples { get; init; }
    [JsonPropertyName("stage0")] public StagePercentiles Stage0 { get; init; }
    [JsonPropertyName("stage1Cold")] public StagePercentiles Stage1Cold { get; init; }
    [JsonPropertyName("stage2Cold")] public StagePercentiles Stage2Cold { get; init; }
}
