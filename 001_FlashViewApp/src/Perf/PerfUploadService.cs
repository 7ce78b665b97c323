using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace FlashView.App.Perf;

/// <summary>
/// Uploads a <see cref="PerfReport"/> to the perf endpoint.
/// </summary>
public static class PerfUploadService
{
    public const string UploadUrl = "https://perf-reports.example/perf";

    /// <summary>
    /// A single client is shared across uploads, so its 30-second timeout applies to each send.
    /// </summary>
    private static readonly HttpClient SharedClient = CreateClient();

    /// <summary>
    /// Posts <paramref name="report"/> as JSON. Never throws for network or server
    /// errors — those surface as a failed <see cref="UploadResult"/> so the UI can
    /// report them inline. Cancellation is still honored.
    /// </summary>
    public static async Task<UploadResult> UploadAsync(
        PerfReport report, string appVersion, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(report, ReportBuilder.JsonOptions);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var req = new HttpRequestMessage(HttpMethod.Post, UploadUrl) { Content = content };
        req.Headers.UserAgent.ParseAdd("FlashView/" + appVersion);

        HttpResponseMessage response;
        try
        {
            response = await SharedClient.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Status 0 marks a failure before any HTTP response arrived.
            return new UploadResult(false, 0, null, "network_error", ex.GetType().Name + ": " + ex.Message, null);
        }

        using (response)
        {
            string body;
            try
            {
                // A failed body read leaves an empty body, so the result still rests on status and
                // headers.
                body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                body = "";
            }

            return ParseResponse(
                (int)response.StatusCode, body, response.Headers.RetryAfter);
        }
    }

    /// <summary>
    /// Interprets an upload response body. Acceptance requires HTTP 200 and an explicit
    /// <c>ok</c> field set to true in the JSON body; error bodies carry the <c>error</c>
    /// code. The retry delay comes from <c>retry_after</c>, or else a <c>Retry-After</c> header.
    /// </summary>
    public static UploadResult ParseResponse(
        int httpStatus, string body, System.Net.Http.Headers.RetryConditionHeaderValue? retryAfterHeader = null)
    {
        bool? ok = null;
        string? serverId = null;
        string? errorCode = null;
        string? errorMessage = null;
        int? retryAfter = null;

        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                if (root.TryGetProperty("ok", out var okEl) &&
                    (okEl.ValueKind == JsonValueKind.True || okEl.ValueKind == JsonValueKind.False))
                    ok = okEl.GetBoolean();
                if (root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                    serverId = idEl.GetString();
                if (root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
                    errorCode = errEl.GetString();
                if (root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String)
                    errorMessage = msgEl.GetString();
                if (root.TryGetProperty("retry_after", out var raEl) && raEl.ValueKind == JsonValueKind.Number)
                    retryAfter = raEl.GetInt32();
            }
            catch
            {
                // Non-JSON body (e.g. an empty 503) — fall through to status-based handling.
            }
        }

        // The body's retry_after takes priority; the header is used only when the body gave none.
        // A header date already past yields 0, and a delta of 1.2 s rounds up to 2.
        retryAfter ??= retryAfterHeader switch
        {
            { Delta: { } delta } => (int)Math.Ceiling(delta.TotalSeconds),
            { Date: { } date } => (int)Math.Max(0, Math.Ceiling((date - DateTimeOffset.UtcNow).TotalSeconds)),
            _ => (int?)null,
        };

        // Both conditions are needed: a 200 whose body lacks ok, or is not JSON, counts as
        // rejected.
        bool accepted = httpStatus == 200 && ok == true;
        return new UploadResult(
            accepted,
            httpStatus,
            serverId,
            // An explicit server error code always wins; status inference only applies
            // when no code came through.
            errorCode ?? (accepted ? null : InferErrorCode(httpStatus)),
            errorMessage,
            retryAfter);
    }

    /// <summary>
    /// Error code to report for a non-accepting response that carries no explicit
    /// <c>error</c> code: 429 → rate_limited, 5xx → server_error, 413 → payload_too_large,
    /// 400 → bad_request, else <c>http_{status}</c>.
    /// </summary>
    private static string InferErrorCode(int status) => status switch
    {
        429 => "rate_limited",
        _ when status >= 500 => "server_error",
        413 => "payload_too_large",
        400 => "bad_request",
        _ => "http_" + status,
    };

    private static HttpClient CreateClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>Outcome of one upload attempt.</summary>
    public sealed record UploadResult(
        bool Ok,
        int HttpStatus,
        string? ServerId,
        string? ErrorCode,
        string? ErrorMessage,
        int? RetryAfterSeconds);
}
