/*
 * Checks the performance report's statistics, its JSON shape and how an upload answer is read. The
 * percentile test feeds its samples in descending order, so sorting the list in place would show
 * in its first sample afterwards.
 */
using System.Text.Json;
using FlashView.App.Perf;

namespace FlashView.Tests.Perf;

public sealed class PerfReportTests
{
    [Fact]
    public void Percentiles_are_nearest_rank_and_leave_the_samples_unsorted()
    {
        // The samples run from 20.004 down to 1.004. Nearest rank takes the ceil(p × n)-th
        // smallest value: P50 is the 10th, 10.004, and P95 the 19th, 19.004. The assert below
        // expects them, and Max, as 10.0, 19.0 and 20.0.
        var samples = Enumerable.Range(1, 20).Select(i => (double)(21 - i) + 0.004).ToList();
        var p = PerfStats.FromSamples(samples);
        Assert.Equal((10.0, 19.0, 20.0), (p.P50, p.P95, p.Max));
        // The caller's list keeps its descending order.
        Assert.Equal(20.004, samples[0]);
        Assert.Equal(0, PerfStats.FromSamples([]).Max);
        // With two samples, rank ceil(0.51 × 2) = 2 picks the larger one.
        Assert.Equal(7, PerfStats.Percentile([3, 7], 0.51));
    }

    [Fact]
    public void Report_json_keeps_the_uploaded_field_names_and_writes_unset_blocks_as_null()
    {
        var report = new PerfReport
        {
            ReportId = "r1",
            Performance = new PerformanceBlock
            {
                Stage0 = new StagePercentiles { Samples = 2, MedianMs = 1.5, P95Ms = 3, MaxMs = 3 },
                ByExtension = new() { [".JPG"] = new PerExtensionStages { Samples = 2 } },
            },
            Files = new FilesBlock { MegapixelBuckets = new() { ["<=12"] = 4 } },
        };
        // ReportBuilder.JsonOptions writes camelCase names. schemaVersion 3 and mode donation
        // appear without being set, and the unset hardware block is written as null.
        var root = JsonDocument.Parse(JsonSerializer.Serialize(report, ReportBuilder.JsonOptions)).RootElement;
        Assert.Equal(3, root.GetProperty("schemaVersion").GetInt32());
        Assert.Equal("donation", root.GetProperty("mode").GetString());
        Assert.Equal("r1", root.GetProperty("reportId").GetString());
        Assert.Equal(JsonValueKind.Null, root.GetProperty("hardware").ValueKind);
        var perf = root.GetProperty("performance");
        Assert.Equal(1.5, perf.GetProperty("stage0").GetProperty("medianMs").GetDouble());
        Assert.Equal(3, perf.GetProperty("stage0").GetProperty("p95Ms").GetDouble());
        // Dictionary keys such as .JPG and <=12 are written as given.
        Assert.Equal(2, perf.GetProperty("byExtension").GetProperty(".JPG").GetProperty("samples").GetInt32());
        Assert.Equal(4, root.GetProperty("files").GetProperty("megapixelBuckets").GetProperty("<=12").GetInt32());
    }

    [Fact]
    public void Upload_answer_is_accepted_only_as_200_with_ok_true()
    {
        var ok = PerfUploadService.ParseResponse(200, """{"ok":true,"id":"abc"}""");
        Assert.Equal((true, "abc", (string?)null), (ok.Ok, ok.ServerId, ok.ErrorCode));
        Assert.Equal("http_200", PerfUploadService.ParseResponse(200, "").ErrorCode);
        // A Retry-After of 1.2 s comes back as 2 whole seconds.
        var limited = PerfUploadService.ParseResponse(429, "", new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(1.2)));
        Assert.Equal((false, "rate_limited", (int?)2), (limited.Ok, limited.ErrorCode, limited.RetryAfterSeconds));
        // A non-200 answer with a JSON body takes its error code and retry_after from that body.
        var refused = PerfUploadService.ParseResponse(503, """{"ok":false,"error":"maintenance","retry_after":60}""");
        Assert.Equal(("maintenance", (int?)60), (refused.ErrorCode, refused.RetryAfterSeconds));
    }
}
