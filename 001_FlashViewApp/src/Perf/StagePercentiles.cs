using System.Text.Json.Serialization;

namespace FlashView.App.Perf;

/// <summary>
/// Rollup for one stage or cost category: sample count plus median, p95 and max.
/// </summary>
public sealed record StagePercentiles
{
    /// <summary>
    /// Lets a reader tell an empty stage (0 samples, all-zero times) from a measured zero.
    /// </summary>
    [JsonPropertyName("samples")] public int Samples { get; init; }

    [JsonPropertyName("medianMs")] public double MedianMs { get; init; }

    [JsonPropertyName("p95Ms")] public double P95Ms { get; init; }

    [JsonPropertyName("maxMs")] public double MaxMs { get; init; }
}
