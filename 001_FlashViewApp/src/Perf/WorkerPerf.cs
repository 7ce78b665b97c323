using System.Text.Json.Serialization;

namespace FlashView.App.Perf;

/// <summary>
/// Thumbnail-pipeline timing, summed across visits.
/// </summary>
public sealed record WorkerPerf
{
    /// <summary>Summed grid loading wall time across visits.</summary>
    [JsonPropertyName("gridLoadTotalMs")] public long GridLoadTotalMs { get; init; }

    /// <summary>Thumbnails per wall-clock second of loading.</summary>
    [JsonPropertyName("thumbnailsPerSec")] public double ThumbnailsPerSec { get; init; }

    /// <summary>Slots fed by worker A.</summary>
    [JsonPropertyName("aSlots")] public int ASlots { get; init; }

    /// <summary>Slots fed by worker B.</summary>
    [JsonPropertyName("bSlots")] public int BSlots { get; init; }
}
