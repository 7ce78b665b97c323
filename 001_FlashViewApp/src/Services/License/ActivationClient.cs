/*
 * Sends license activation and release requests as small JSON POSTs and turns each reply into a
 * status record instead of throwing. ActivateAsync and ReleaseAsync serialize their arguments and
 * share PostAsync for transport. Each then passes the status code and body to its own mapper, but
 * a transport failure short-circuits to NetworkError before any mapping. PostAsync builds a fresh
 * HttpClient per call through CreateClient, which takes its handler from HandlerFactoryForTests
 * when that is set. Both mappers first parse the body as JSON, then use GetError to split status
 * codes that can mean several outcomes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FlashView.App;

// POST-only-Client fuer den Lizenz-Aktivierungs- und Release-Endpunkt.
// Netz-/Timeout-Fehler werden als Status gemeldet, nicht geworfen.

#nullable enable

namespace FlashView.App.Services.License;

/// <summary>Outcome eines Activate-Aufrufs. <see cref="Cert"/> ist NUR bei
/// <see cref="ActivateStatus.Ok"/> gesetzt, <see cref="Reason"/> nur bei
/// <see cref="ActivateStatus.Revoked"/>; sonst null.</summary>
internal sealed record ActivateResult(ActivateStatus Status, string? Cert, string? Reason);

/// <summary>Outcome eines Release-Aufrufs.</summary>
internal sealed record ReleaseResult(ReleaseStatus Status);

/// <summary>
/// POST-only-Transport zum Release/Activate-Service: eine kleine JSON-Nachricht hin,
/// eine kleine JSON-Nachricht zurueck.
///
/// `HandlerFactoryForTests` erlaubt Unit-Tests, einen Fake-MessageHandler mitzugeben;
/// die produktive Factory nutzt
/// <c>HttpClientHandler { UseProxy = true, DefaultProxyCredentials = DefaultNetworkCredentials }</c>.
/// </summary>
internal static class ActivationClient
{
    private const string ActivateUrl = "https://activation.example/api/activate";
    private const string ReleaseUrl = "https://activation.example/api/release";

    /// <summary>
    /// Applies to the whole request through HttpClient.Timeout; when it elapses HttpClient throws
    /// TaskCanceledException, which PostAsync reports as a network error.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    // Hartes Cap fuer die Antwortgroesse.
    private const long MaxResponseBytes = 64 * 1024;

    /// <summary>
    /// Read on every request, so a value set here affects all later calls until it is cleared. The
    /// handler it returns is disposed with the client after each call, so a factory returning one
    /// shared instance would hand a disposed handler to the second call.
    /// </summary>
    internal static Func<HttpMessageHandler>? HandlerFactoryForTests { get; set; }

    /// <summary>POST {key, userSid, installationId, force, appVersion} → Activate.
    /// Netzwerk-/Timeout-Fehler = NetworkError, kein Throw.</summary>
    public static async Task<ActivateResult> ActivateAsync(
        string key,
        string userSid,
        string installationId,
        bool force,
        string appVersion,
        CancellationToken ct = default)
    {
        AppLog.Info($"Activate start (force={force})");
        // The anonymous type makes the JSON property names equal to the parameter names: key,
        // userSid, installationId, force and appVersion.
        var body = JsonSerializer.Serialize(
            new { key, userSid, installationId, force, appVersion });
        var (httpStatus, rawBody, netError) = await PostAsync(ActivateUrl, body, ct).ConfigureAwait(false);
        // Only a transport failure sets netError; any HTTP reply, including 5xx, still goes
        // through the mapper.
        if (netError != null)
        {
            AppLog.Warn(
                $"Activate POST {ActivateUrl} failed: {netError.GetType().Name}",
                netError);
            return new ActivateResult(ActivateStatus.NetworkError, null, null);
        }
        var result = MapActivateResponse(httpStatus, rawBody);
        // The cast logs the numeric code, e.g. "http 409" rather than the enum name Conflict.
        AppLog.Info($"Activate result: {result.Status} (http {(int)httpStatus})");
        return result;
    }

    /// <summary>POST {cert} → Release. Netzwerk-/Timeout-Fehler = NetworkError.</summary>
    public static async Task<ReleaseResult> ReleaseAsync(string cert, CancellationToken ct = default)
    {
        AppLog.Info("Release start");
        // The release body carries only the certificate string, under the property name cert.
        var body = JsonSerializer.Serialize(new { cert });
        var (httpStatus, rawBody, netError) = await PostAsync(ReleaseUrl, body, ct).ConfigureAwait(false);
        if (netError != null)
        {
            AppLog.Warn(
                $"Release POST {ReleaseUrl} failed: {netError.GetType().Name}",
                netError);
            // Release has no Revoked-style detail, so a network failure is just the bare status.
            return new ReleaseResult(ReleaseStatus.NetworkError);
        }
        var result = MapReleaseResponse(httpStatus, rawBody);
        AppLog.Info($"Release result: {result.Status} (http {(int)httpStatus})");
        return result;
    }

    // ------------------------------------------------------------------
    // Transport
    // ------------------------------------------------------------------

    private static async Task<(HttpStatusCode status, string body, Exception? netError)> PostAsync(
        string url,
        string jsonBody,
        CancellationToken ct)
    {
        // Only HttpRequestException and a TaskCanceledException not caused by ct become netError;
        // cancellation through ct and any other exception propagate to the caller of ActivateAsync
        // or ReleaseAsync.
        try
        {
            // Client and handler are created per call and disposed together, because CreateClient
            // passes disposeHandler: true.
            using var http = CreateClient();
            using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url, content, ct).ConfigureAwait(false);
            // The body is read whatever the status, since the mappers also need the error field of
            // 4xx replies.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            return (response.StatusCode, body, null);
        }
        catch (HttpRequestException e)
        {
            // Callers test netError before looking at the status, so the zero code and empty body
            // returned here are never mapped.
            return (0, "", e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            // HttpClient-Timeout => NetworkError.
            return (0, "", e);
        }
    }

    private static HttpClient CreateClient()
    {
        // The test factory wins when set; otherwise ProxyHttp supplies the handler.
        HttpMessageHandler handler = HandlerFactoryForTests?.Invoke() ?? ProxyHttp.CreateHandler();

        // MaxResponseContentBufferSize limits how much of the reply HttpClient buffers to 64 KiB,
        // i.e. 65,536 bytes.
        return new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout,
            MaxResponseContentBufferSize = MaxResponseBytes,
        };
    }

    private static ActivateResult MapActivateResponse(HttpStatusCode code, string body)
    {
        JsonElement root;
        try
        {
            // An empty body is parsed as {} so a bodiless reply still reaches the status switch,
            // e.g. a 404 without content maps to NotFound. A body that is not JSON ends here as
            // UnexpectedResponse before the status is examined, so a 500 carrying an HTML page
            // yields UnexpectedResponse rather than ServerError.
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(body) ? "{}" : body);
            // Clone copies the root out of the JsonDocument, which the using statement disposes at
            // the end of the try block.
            root = doc.RootElement.Clone();
        }
        catch
        {
            // Nicht-JSON-Antwort.
            return new ActivateResult(ActivateStatus.UnexpectedResponse, null, null);
        }

        switch ((int)code)
        {
            case 200:
                // A 200 only counts as success with a non-empty cert; a missing or empty cert
                // gives UnexpectedResponse.
                var cert = root.TryGetProperty("cert", out var ce) ? ce.GetString() : null;
                return string.IsNullOrEmpty(cert)
                    ? new ActivateResult(ActivateStatus.UnexpectedResponse, null, null)
                    : new ActivateResult(ActivateStatus.Ok, cert, null);

            // Any 400 error value not listed, or no error field at all, is reported as
            // InvalidJson.
            case 400:
                return GetError(root) switch
                {
                    "invalid-key-format" => new ActivateResult(ActivateStatus.InvalidKeyFormat, null, null),
                    "invalid-sid" => new ActivateResult(ActivateStatus.InvalidSid, null, null),
                    "invalid-installation-id" => new ActivateResult(ActivateStatus.InvalidInstallationId, null, null),
                    _ => new ActivateResult(ActivateStatus.InvalidJson, null, null),
                };

            case 403:
                // Reason is read before the switch but kept only for revoked, matching the
                // ActivateResult rule that Reason is set only with Revoked.
                var reason = root.TryGetProperty("reason", out var re) ? re.GetString() : null;
                return GetError(root) switch
                {
                    "revoked" => new ActivateResult(ActivateStatus.Revoked, null, reason),
                    "expired" => new ActivateResult(ActivateStatus.Expired, null, null),
                    _ => new ActivateResult(ActivateStatus.UnexpectedResponse, null, null),
                };

            case 404:
                return new ActivateResult(ActivateStatus.NotFound, null, null);

            // 409 and 429 share one mapping, so the error field, not the status, separates an
            // exhausted force budget from a busy slot.
            case 409:
            case 429:
                return GetError(root) switch
                {
                    "force-budget-exhausted" => new ActivateResult(ActivateStatus.ForceBudgetExhausted, null, null),
                    "slot-belegt" => new ActivateResult(ActivateStatus.SlotBusy, null, null),
                    _ => new ActivateResult(ActivateStatus.UnexpectedResponse, null, null),
                };

            default:
                // Any other code of 500 or more is ServerError; remaining unlisted codes such as
                // 401 are UnexpectedResponse.
                if ((int)code >= 500)
                    return new ActivateResult(ActivateStatus.ServerError, null, null);

                return new ActivateResult(ActivateStatus.UnexpectedResponse, null, null);
        }
    }

    private static ReleaseResult MapReleaseResponse(HttpStatusCode code, string body)
    {
        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(body) ? "{}" : body);
            root = doc.RootElement.Clone();
        }
        catch
        {
            return new ReleaseResult(ReleaseStatus.UnexpectedResponse);
        }

        // Unlike activation, a 400 is BadCert regardless of the error field, while a 403 becomes
        // InvalidSignature only with that exact error value.
        return (int)code switch
        {
            200 => new ReleaseResult(ReleaseStatus.Ok),
            400 => new ReleaseResult(ReleaseStatus.BadCert),
            401 or 402 => new ReleaseResult(ReleaseStatus.UnexpectedResponse),
            403 => GetError(root) switch
            {
                "invalid-cert-signature" => new ReleaseResult(ReleaseStatus.InvalidSignature),
                _ => new ReleaseResult(ReleaseStatus.UnexpectedResponse),
            },
            404 => new ReleaseResult(ReleaseStatus.LicenseNotFound),
            _ when (int)code >= 500 => new ReleaseResult(ReleaseStatus.ServerError),
            _ => new ReleaseResult(ReleaseStatus.UnexpectedResponse),
        };
    }

    // Liest das "error"-Feld der Antwort; null wenn nicht vorhanden.
    private static string? GetError(JsonElement root)
        => root.TryGetProperty("error", out var e) ? e.GetString() : null;
}
