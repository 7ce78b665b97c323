using System.Text.Json.Serialization;

namespace FlashView.App.Perf;

/// <summary>
/// Background folder discovery timing.
/// </summary>
public sealed record FolderScanPerf
{
    /// <summary>
    /// Serialized as totalMs; the JSON name is fixed by the attribute, not the property name.
    /// </summary>
    [JsonPropertyName("totalMs")] public long TotalMs { get; init; }

    [JsonPropertyName("filesPerSec")] public double FilesPerSec { get; init; }
}
