using System.Buffers.Text;
using System.Globalization;
using System.Security.Principal;
using System.Text.Json;
using NSec.Cryptography;

namespace FlashView.App.Services.License;

/// <summary>
/// The payload of a licence certificate: v1 a lifetime licence, v2 a timed one that ends at
/// <see cref="ExpiryUnix"/>; bound to the Windows user and the installation where the issuer set them,
/// and to one major version. <see cref="KeyHashHex"/> is the licence key's hash (the update check's kh).
/// </summary>
internal sealed record LicensePayload(
    int Version, string KeyHashHex, string? Name, string? Sid, string? InstallationId, int Major, long? ExpiryUnix);

/// <summary>
/// The licence as it stands: <see cref="DemoDaysRemaining"/> in Demo, <see cref="Cert"/> where the
/// certificate's payload was read, <see cref="RevokeReason"/> in Revoked.
/// </summary>
internal sealed record LicenseStatus(
    LicenseState State, int? DemoDaysRemaining = null, LicensePayload? Cert = null, string? RevokeReason = null);

/// <summary>
/// The stored licence certificate, verified with NSec (Ed25519), and the trial. Read from disk on each
/// call, so a certificate stored or removed elsewhere counts at once.
/// </summary>
internal static class LicenseService
{
    /// <summary>The trial's length in days, counted from the first run.</summary>
    public const int TrialDays = 30;

    /// <summary>
    /// The public keys certificates are verified against, by key id. The maker's key is not in this
    /// code and none is made here: the set is empty, so every certificate is InvalidCert (README, Licence).
    /// </summary>
    private static readonly Dictionary<string, byte[]> PublicKeys = new();

    /// <summary>The folder of the certificate, the trial record and the installation id; tests point it at a temp folder.</summary>
    internal static string Dir { get; set; } = AppPaths.AppDataDir;

    private static string CertPath => Path.Combine(Dir, "license.cert");
    private static string TrialPath => Path.Combine(Dir, "trial");
    private static string InstallationIdPath => Path.Combine(Dir, "installation-id");

    public static LicenseStatus Current
    {
        get
        {
            if (StoredCert is not string cert)
            {
                return Trial(out int days) == TrialState.Active
                    ? new LicenseStatus(LicenseState.Demo, days)
                    : new LicenseStatus(LicenseState.DemoExpired);
            }
            var verified = Verify(cert, out var payload);
            if (verified != CertVerifyStatus.Ok || payload is null)
            {
                var state = verified switch
                {
                    CertVerifyStatus.IdentityMismatch => LicenseState.IdentityMismatch,
                    CertVerifyStatus.Expired => LicenseState.TimedExpired,
                    _ => LicenseState.InvalidCert,
                };
                // A certificate that does not verify is treated like Demo while the trial runs.
                if (state == LicenseState.InvalidCert && Trial(out int left) == TrialState.Active)
                    return new LicenseStatus(LicenseState.Demo, left);
                return new LicenseStatus(state, Cert: payload);
            }
            if (RevocationMark.Reason is string reason)
                return new LicenseStatus(LicenseState.Revoked, Cert: payload, RevokeReason: reason);
            if (payload.Major != UpdateChecker.CurrentVersion().Major)
                return new LicenseStatus(LicenseState.MajorMismatch, Cert: payload);
            return new LicenseStatus(payload.ExpiryUnix is null ? LicenseState.Lifetime : LicenseState.TimedActive, Cert: payload);
        }
    }

    /// <summary>Only an active trial, a valid lifetime licence or an unexpired timed one.</summary>
    public static bool IsPro => Current.State is LicenseState.Demo or LicenseState.Lifetime or LicenseState.TimedActive;

    public static string? StoredCert => ReadOrNull(CertPath)?.Trim();

    /// <summary>Keeps the certificate an activation returned; a new certificate ends an earlier revocation.</summary>
    public static void StoreCert(string cert)
    {
        AtomicFile.WriteAllText(CertPath, cert);
        RevocationMark.Clear();
    }

    /// <summary>After a release. The trial record stays, so the trial does not begin again.</summary>
    public static void RemoveCert()
    {
        File.Delete(CertPath);
        RevocationMark.Clear();
    }

    /// <summary>The stored certificate's payload, read without verifying it, or null.</summary>
    public static LicensePayload? TryParseStoredCertPayload()
        => StoredCert is string cert && Split(cert, out _, out var body, out _)
           && ParsePayload(body, out var payload) == CertVerifyStatus.Ok ? payload : null;

    /// <summary>
    /// A certificate is "key id.payload.signature" (payload and signature base64url), the signature
    /// Ed25519 over the payload's bytes. Expiry is checked on <see cref="ServerClock.UtcNow"/>.
    /// </summary>
    internal static CertVerifyStatus Verify(string cert, out LicensePayload? payload)
    {
        payload = null;
        if (!Split(cert, out var kid, out var body, out var signature)) return CertVerifyStatus.InvalidFormat;
        if (!PublicKeys.TryGetValue(kid, out var key)) return CertVerifyStatus.UnknownKid;
        var algorithm = SignatureAlgorithm.Ed25519;
        if (!algorithm.Verify(PublicKey.Import(algorithm, key, KeyBlobFormat.RawPublicKey), body, signature))
            return CertVerifyStatus.InvalidSignature;
        var parsed = ParsePayload(body, out payload);
        if (parsed != CertVerifyStatus.Ok || payload is null) return parsed;
        // The issuer binds a certificate to a user or an installation only where it sets the field.
        if (!string.IsNullOrEmpty(payload.Sid) && payload.Sid != UserSid
            || !string.IsNullOrEmpty(payload.InstallationId) && payload.InstallationId != InstallationId)
            return CertVerifyStatus.IdentityMismatch;
        if (payload.ExpiryUnix is long expiry && ServerClock.UtcNow >= DateTimeOffset.FromUnixTimeSeconds(expiry).UtcDateTime)
            return CertVerifyStatus.Expired;
        return CertVerifyStatus.Ok;
    }

    private static bool Split(string cert, out string kid, out byte[] body, out byte[] signature)
    {
        kid = "";
        body = signature = [];
        var parts = cert.Split('.');
        if (parts.Length != 3 || parts[0].Length == 0) return false;
        try
        {
            body = Base64Url.DecodeFromChars(parts[1]);
            signature = Base64Url.DecodeFromChars(parts[2]);
        }
        catch (FormatException)
        {
            return false;
        }
        kid = parts[0];
        return true;
    }

    // {"v":1|2, "kh", "name", "sid", "installation_id", "major", "expires": "" (v1) or Unix seconds (v2)}
    private static CertVerifyStatus ParsePayload(byte[] body, out LicensePayload? payload)
    {
        payload = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            int version = root.GetProperty("v").GetInt32();
            if (version is not (1 or 2)) return CertVerifyStatus.UnsupportedPayloadVersion;
            string expires = root.GetProperty("expires").GetString() ?? "";
            long? expiry = null;
            if (version == 2)
            {
                if (!long.TryParse(expires, NumberStyles.None, CultureInfo.InvariantCulture, out long seconds)
                    || seconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
                    return CertVerifyStatus.InvalidFormat;
                expiry = seconds;
            }
            else if (expires.Length > 0)
            {
                return CertVerifyStatus.InvalidFormat;
            }
            payload = new LicensePayload(version,
                root.GetProperty("kh").GetString() ?? throw new FormatException(),
                Text(root, "name"), Text(root, "sid"), Text(root, "installation_id"),
                root.GetProperty("major").GetInt32(), expiry);
            return CertVerifyStatus.Ok;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return CertVerifyStatus.InvalidFormat;
        }
    }

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// The trial runs <see cref="TrialDays"/> days from the start recorded on the first run, counted on
    /// <see cref="ServerClock.UtcNow"/>. A record that gives no start at or before now (damaged, or the
    /// clock set back behind it) is AlreadyUsed: the trial does not begin again.
    /// </summary>
    internal static TrialState Trial(out int daysRemaining)
    {
        daysRemaining = 0;
        var now = ServerClock.UtcNow;
        if (!File.Exists(TrialPath)) AtomicFile.WriteAllText(TrialPath, now.Ticks.ToString(CultureInfo.InvariantCulture));
        if (!long.TryParse(ReadOrNull(TrialPath), NumberStyles.None, CultureInfo.InvariantCulture, out long ticks)
            || ticks > now.Ticks)
            return TrialState.AlreadyUsed;
        var left = new DateTime(ticks, DateTimeKind.Utc).AddDays(TrialDays) - now;
        if (left <= TimeSpan.Zero) return TrialState.Expired;
        // A part day counts as a whole one, so an active trial has at least one day left.
        daysRemaining = (int)Math.Ceiling(left.TotalDays);
        return TrialState.Active;
    }

    /// <summary>The Windows user's SID; empty where there is none (off Windows).</summary>
    public static string UserSid
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return "";
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value ?? "";
        }
    }

    /// <summary>This installation's id, made on first use.</summary>
    public static string InstallationId
    {
        get
        {
            var id = ReadOrNull(InstallationIdPath)?.Trim();
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                AtomicFile.WriteAllText(InstallationIdPath, id);
            }
            return id;
        }
    }

    internal static string? ReadOrNull(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return null; }
    }
}
