/*
 * Checks the license service against a temp folder. It covers how the activation client maps
 * server answers to statuses, how an unverifiable certificate and the trial interact, and how the
 * server-clock mark stops a clock set back from lengthening the trial. LicenseService and
 * ServerClock hold static state, so the constructor points their files at the test's folder, and
 * Dispose resets the test hooks and deletes the folder. HTTP goes through HandlerFactoryForTests
 * to the Answer handler.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using FlashView.App.Services;
using FlashView.App.Services.License;
using NSec.Cryptography;

namespace FlashView.Tests.License;

public sealed class LicenseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-lic-").FullName;

    public LicenseTests()
    {
        LicenseService.Dir = _dir;
        ServerClock.MarkPath = Path.Combine(_dir, "servertime");
    }

    public void Dispose()
    {
        ActivationClient.HandlerFactoryForTests = null;
        // Restores the real clock, because tests replace SystemUtcNow with a fixed time.
        ServerClock.SystemUtcNow = () => DateTime.UtcNow;
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Activation_maps_each_refusal_to_its_status()
    {
        // Installs a handler that answers with the given response, or throws, and then runs one
        // activation with fixed arguments.
        async Task<ActivateResult> Activate(Func<HttpResponseMessage> answer)
        {
            ActivationClient.HandlerFactoryForTests = () => new Answer(answer);
            return await ActivationClient.ActivateAsync("FV-AAAA-BBBB-CCCC-DDDD", "S-1-5-21-1", "iid", false, "1.0.0");
        }
        static Func<HttpResponseMessage> Reply(int code, string body = "")
            => () => new HttpResponseMessage((HttpStatusCode)code) { Content = new StringContent(body) };

        // A 403 whose body says revoked maps to Revoked and carries the body's reason, with no
        // certificate.
        var revoked = await Activate(Reply(403, """{"error":"revoked","reason":"chargeback"}"""));
        Assert.Equal((ActivateStatus.Revoked, "chargeback", (string?)null), (revoked.Status, revoked.Reason, revoked.Cert));
        Assert.Equal(ActivateStatus.NotFound, (await Activate(Reply(404))).Status);
        Assert.Equal(ActivateStatus.SlotBusy, (await Activate(Reply(409, """{"error":"slot-belegt"}"""))).Status);
        Assert.Equal(ActivateStatus.ForceBudgetExhausted, (await Activate(Reply(429, """{"error":"force-budget-exhausted"}"""))).Status);
        Assert.Equal(ActivateStatus.ServerError, (await Activate(Reply(500))).Status);
        // A thrown HttpRequestException comes back as NetworkError rather than as an exception.
        Assert.Equal(ActivateStatus.NetworkError, (await Activate(() => throw new HttpRequestException("down"))).Status);
        // A body past the 64 KB cap is refused before it is read, even with a 200.
        var oversized = await Activate(Reply(200, "{\"cert\":\"" + new string('x', 70_000) + "\"}"));
        Assert.Equal((ActivateStatus.NetworkError, (string?)null), (oversized.Status, oversized.Cert));
    }

    [Fact]
    public void A_certificate_that_does_not_verify_is_Demo_during_the_trial_and_InvalidCert_after_it()
    {
        // Well formed and signed, for this installation and version, but by a key the program does not hold.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 1, kh = "ab12", name = "Test", installation_id = LicenseService.InstallationId,
            major = UpdateChecker.CurrentVersion().Major, expires = "",
        });
        using var key = Key.Create(SignatureAlgorithm.Ed25519);
        // The certificate is "k1.", the base64url payload, a dot, and the base64url Ed25519
        // signature over the payload bytes; the key is freshly made, so verification reports
        // UnknownKid.
        string cert = "k1." + Base64Url.EncodeToString(payload) + "."
                      + Base64Url.EncodeToString(SignatureAlgorithm.Ed25519.Sign(key, payload));
        LicenseService.StoreCert(cert);

        Assert.Equal(CertVerifyStatus.UnknownKid, LicenseService.Verify(cert, out _));
        // During the trial, a certificate that fails verification leaves the state at Demo, with
        // every trial day left and Pro on.
        var during = LicenseService.Current;
        Assert.Equal((LicenseState.Demo, LicenseService.TrialDays), (during.State, during.DemoDaysRemaining));
        Assert.True(LicenseService.IsPro);

        // Once the server clock is past the trial, the same stored certificate yields InvalidCert.
        ServerClock.Update(DateTime.UtcNow.AddDays(LicenseService.TrialDays + 1));
        Assert.Equal(LicenseState.InvalidCert, LicenseService.Current.State);
        Assert.False(LicenseService.IsPro);
        // The update check still reads the key hash from the unverified payload.
        Assert.Equal("ab12", LicenseService.TryParseStoredCertPayload()?.KeyHashHex);
        // A string that is not a certificate at all also ends as InvalidCert after the trial.
        LicenseService.StoreCert("not.a-certificate");
        Assert.Equal(LicenseState.InvalidCert, LicenseService.Current.State);
    }

    [Fact]
    public void Trial_counts_down_expires_and_a_clock_set_back_does_not_revive_it()
    {
        var first = LicenseService.Current;
        Assert.Equal((LicenseState.Demo, LicenseService.TrialDays), (first.State, first.DemoDaysRemaining));
        Assert.True(LicenseService.IsPro);

        // ServerClock.Update records a later time as seen from a server; ten days on, ten trial
        // days are gone.
        ServerClock.Update(DateTime.UtcNow.AddDays(10));
        Assert.Equal(LicenseService.TrialDays - 10, LicenseService.Current.DemoDaysRemaining);

        // A server has seen the trial's end: the system clock, behind that mark, does not bring it back.
        ServerClock.Update(DateTime.UtcNow.AddDays(LicenseService.TrialDays + 1));
        Assert.Equal(LicenseState.DemoExpired, LicenseService.Current.State);
        Assert.False(LicenseService.IsPro);

        // A damaged record is a trial already used, not a fresh one.
        File.WriteAllText(Path.Combine(_dir, "trial"), "reset");
        Assert.Equal(TrialState.AlreadyUsed, LicenseService.Trial(out _));
    }

    [Fact]
    public void A_clock_set_back_below_the_latest_time_seen_does_not_add_days()
    {
        var now = DateTime.UtcNow;
        ServerClock.Update(now.AddDays(-30));
        // The trial began 25 days before now, so with the system clock at now 5 days remain; here
        // the trial lasts 30 days.
        File.WriteAllText(Path.Combine(_dir, "trial"), now.AddDays(-25).Ticks.ToString(CultureInfo.InvariantCulture));
        ServerClock.SystemUtcNow = () => now;
        Assert.Equal(5, LicenseService.Current.DemoDaysRemaining);

        // Once now has been seen, moving the system clock back 20 days leaves the count at 5
        // instead of raising it to 25.
        ServerClock.SystemUtcNow = () => now.AddDays(-20);
        Assert.Equal(5, LicenseService.Current.DemoDaysRemaining);
    }

    /// <summary>
    /// Returns the canned response for every request; if the factory throws, the exception leaves
    /// SendAsync directly.
    /// </summary>
    private sealed class Answer(Func<HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(answer());
    }
}
