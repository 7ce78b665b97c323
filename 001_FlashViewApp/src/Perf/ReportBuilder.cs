using System.Text.Json;

namespace FlashView.App.Perf;

/// <summary>
/// The JSON form of a <see cref="PerfReport"/>. The field names come from the records'
/// [JsonPropertyName] attributes; unset blocks are written as null and dictionary keys as counted.
/// </summary>
public static class ReportBuilder
{
    public static JsonSerializerOptions JsonOptions { get; } = new();
}
