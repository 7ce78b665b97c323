/*
 * Defines the JSON shape of an anonymous diagnostic report as immutable records that
 * System.Text.Json serializes. The top-level PerfReport nests one record per topic: hardware,
 * storage, system load, folder, files and performance. Each JsonPropertyName attribute fixes the
 * camelCase key written to JSON, so a C# property can be renamed without changing the output. All
 * properties are init-only, so a report is built in one object initializer and not changed
 * afterwards.
 */
using System.Text.Json.Serialization;

namespace FlashView.App.Perf;

/// <summary>
/// Anonymous-only diagnostic report. <c>mode</c> defaults to <c>donation</c>.
/// </summary>
public sealed record PerfReport
{
    /// <summary>
    /// Defaults to 3 unless the initializer sets it, which matches the v3 fields declared further
    /// down.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = 3;
    [JsonPropertyName("mode")] public string Mode { get; init; } = "donation";
    /// <summary>
    /// The string fields default to an empty string rather than null, so an unset value still
    /// serializes as a string.
    /// </summary>
    [JsonPropertyName("reportId")] public string ReportId { get; init; } = "";
    [JsonPropertyName("timestampUtc")] public string TimestampUtc { get; init; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; init; } = "";
    // v3:
    [JsonPropertyName("durationMs")] public long DurationMs { get; init; }
    /// <summary>
    /// None of the nested block properties has an initializer, so each stays null unless the code
    /// that builds the report assigns it.
    /// </summary>
    [JsonPropertyName("hardware")] public HardwareBlock Hardware { get; init; }
    [JsonPropertyName("storage")] public StorageBlock Storage { get; init; }
    [JsonPropertyName("system")] public SystemBlock System { get; init; }
    [JsonPropertyName("folder")] public FolderBlock Folder { get; init; }
    [JsonPropertyName("files")] public FilesBlock Files { get; init; }
    [JsonPropertyName("performance")] public PerformanceBlock Performance { get; init; }
}

/// <summary>Hardware + environment.</summary>
public sealed record HardwareBlock
{
    [JsonPropertyName("os")] public string Os { get; init; } = "";
    [JsonPropertyName("osBuild")] public string OsBuild { get; init; } = "";
    [JsonPropertyName("cpuModel")] public string CpuModel { get; init; } = "";
    [JsonPropertyName("cores")] public int Cores { get; init; }
    [JsonPropertyName("ramGb")] public int RamGb { get; init; }
    [JsonPropertyName("displayWidthPx")] public int DisplayWidthPx { get; init; }
    [JsonPropertyName("displayHeightPx")] public int DisplayHeightPx { get; init; }
    [JsonPropertyName("dpiScalePercent")] public int DpiScalePercent { get; init; }
    [JsonPropertyName("monitorCount")] public int MonitorCount { get; init; }
    [JsonPropertyName("dotnetVersion")] public string DotnetVersion { get; init; } = "";
}

/// <summary>Storage stats of the volume containing the image folder.</summary>
public sealed record StorageBlock
{
    [JsonPropertyName("drive")] public string Drive { get; init; } = "";
    /// <summary>
    /// Unlike the other string fields, this one defaults to "Unknown" rather than an empty string,
    /// so an unset drive type still reads as a word.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; init; } = "Unknown";
    [JsonPropertyName("totalGb")] public int TotalGb { get; init; }
    [JsonPropertyName("freeGb")] public int FreeGb { get; init; }
    [JsonPropertyName("freePercent")] public int FreePercent { get; init; }
    [JsonPropertyName("stage0ThroughputMBps")] public double Stage0ThroughputMBps { get; init; }
    /// <summary>
    /// Kept as its own field next to the throughput, so the report also carries how many
    /// measurements the throughput figure came from.
    /// </summary>
    [JsonPropertyName("stage0ThroughputSamples")] public int Stage0ThroughputSamples { get; init; }
}

/// <summary>Coarse system load.</summary>
public sealed record SystemBlock
{
    [JsonPropertyName("memoryLoadPercent")] public int MemoryLoadPercent { get; init; }
    [JsonPropertyName("systemCommitMB")] public long SystemCommitMB { get; init; }
}

/// <summary>Folder shape (hashed) + counts.</summary>
public sealed record FolderBlock
{
    [JsonPropertyName("pathHash")] public string PathHash { get; init; } = "";
    /// <summary>
    /// Like the blocks in PerfReport, Structure and ImageCount have no initializer and stay null
    /// unless assigned.
    /// </summary>
    [JsonPropertyName("structure")] public FolderStructure Structure { get; init; }
    [JsonPropertyName("imageCount")] public FolderImageCount ImageCount { get; init; }
}
