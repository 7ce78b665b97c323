using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;

namespace FlashView.App.Services;

internal static class UpdateChecker
{
    private const string Url = "https://updates.example/version.json";
    private const string RegistryPath = @"Software\FlashView";
    private const string LastCheckValueName = "LastUpdateCheck";
    private const string ForceBlockedMinValueName = "ForceBlockedMin";
    private const string ForceBlockedNotesValueName = "ForceBlockedNotes";
    private const string LastUpgradeRemindValueName = "LastUpgradeRemind";
    private static readonly TimeSpan Cooldown = TimeSpan.FromHours(24);
    // Reminder-cooldown 7 dage: undgå at upgrade-dialogen popper op ved hver kørsel
    // hvis brugeren IKKE vil opgradere.
    private static readonly TimeSpan UpgradeReminderCooldown = TimeSpan.FromDays(7);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public sealed record VersionManifest(
        string Latest,
        string MinSupported,
        string? Released,
        string? DownloadPage,
        string? Installer,
        string? Zip,
        string? Notes,
        bool? Revoked = null,
        string? RevokeReason = null);

    public enum UpdateKind { None, Optional, Force, UpgradeAvailable }

    /// <summary>
    /// Update-tjek resultat. LatestVersion for vist "Available:" tekst i dialogen.
    /// </summary>
    public sealed record UpdateResult(UpdateKind Kind, Version LatestVersion, VersionManifest Manifest);

    public static async Task<UpdateResult?> CheckAsync(
        string? keyHashHex = null,
        int? certMajor = null,
        bool ignoreCooldown = false,
        CancellationToken ct = default)
    {
        if (!ignoreCooldown && !EligibleForCheck()) {
            AppLog.Info("UpdateCheck skipped: not eligible");
            return null;
        }

        AppLog.Info("UpdateCheck start");
        try {
            using var handler = ProxyHttp.CreateHandler();
            // The five-second timeout bounds the whole request, so a slow server ends in the catch
            // below and returns null.
            using var http = new HttpClient(handler) { Timeout = Timeout };
            // version.json er statisk content; samme UA over tid er cache-venligt.
            var ua = Telemetry.BuildUserAgent(CurrentVersion());
            AppLog.Info("UpdateCheck UA=" + ua);
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", ua);
            var url = BuildUrl(keyHashHex, CurrentVersion());
            using var resp = await http.GetAsync(url, ct);
            resp.EnsureSuccessStatusCode();
            // Opdater vores clock-watermark fra serverens Date-header, da den lokale
            // systemtid kan stilles tilbage. Sker uanset om parsing senere fejler.
            if (resp.Headers.Date is { } serverNow) {
                try {
                    License.ServerClock.Update(serverNow.UtcDateTime);
                } catch (Exception ex) {
                    AppLog.Warn("ServerClock update failed", ex);
                }
            }
            var json = await resp.Content.ReadAsStringAsync(ct);
            AppLog.Info($"UpdateCheck got {json.Length} bytes");
            var manifest = ParseManifest(json);
            if (manifest is null) { AppLog.Warn("UpdateCheck manifest null"); return null; }

            // The watermark is written only after a manifest parses. A failed request, a
            // non-success status or a bad manifest leaves the cooldown open, so the next launch
            // tries again.
            MarkChecked();
            AppLog.Info("UpdateCheck done latest=" + manifest.Latest);
            return Evaluate(manifest, certMajor);
        } catch (Exception ex) {
            AppLog.Warn("Update check failed", ex);
            return null;
        }
    }

    /// <summary>Base URL til version.json. Brug ikke hardcoded elsewhere.</summary>
    private static string BaseUrl => Url;

    /// <summary>Byg version.json-URL. Når keyHash er sat: `?kh=<hex64>&v=<appver>`.
    /// Uden keyHash: returnerer base-URL (anonym tjek, maksimalt cache-venligt).</summary>
    internal static string BuildUrl(string? keyHashHex, Version appVersion) {
        if (string.IsNullOrEmpty(keyHashHex)) return BaseUrl;
        return $"{BaseUrl}?kh={Uri.EscapeDataString(keyHashHex)}&v={Uri.EscapeDataString(Display(appVersion))}";
    }

    public static Version CurrentVersion()
        => typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Formater version til display: 4 dele (Major.Minor.Build.Rev) hvis vi har Rev,
    /// ellers 3 dele. Matcher version.json "1.7.1.0"-formatet i stedet for truncaterende .3 som
    /// skjuler sub-versioner.</summary>
    public static string Display(Version v) =>
        v.Revision > 0 ? v.ToString(4) : v.ToString(3);

    private static bool EligibleForCheck()
    {
        // CI / headless-miljøer rammes ikke af opdatering
        if (string.Equals(Environment.GetEnvironmentVariable("FLASHVIEW_SKIP_UPDATE_CHECK"),
            "1", StringComparison.Ordinal)) return false;

        try {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // The value must read back as a positive QWord. A missing value or one of another type
            // leaves the app eligible.
            if (key?.GetValue(LastCheckValueName) is long ticks && ticks > 0) {
                var last = new DateTime(ticks, DateTimeKind.Utc);
                // Clock-regression hardening: hvis watermark er i fremtiden (bruger skruede
                // klokken tilbage), nulstil tjekket. Uden denne guard: opdatering kunne
                // spærres i DAGE efter en clock-change.
                if (DateTime.UtcNow - last < Cooldown && last <= DateTime.UtcNow) return false;
            }
        } catch { /* ignorer */ }
        return true;
    }

    private static void MarkChecked()
    {
        try {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key?.SetValue(LastCheckValueName, DateTime.UtcNow.Ticks, RegistryValueKind.QWord);
        } catch (Exception ex) { AppLog.Warn("UpdateCheck watermark write failed", ex); }
    }

    /// <summary>
    /// Gem force-blocked state: den mindst understøttede version og evt. noter.
    /// Tomme noter fjerner den gemte notes-værdi.
    /// </summary>
    public static void SetForceBlockedMin(Version minSupported, string? notes = null)
    {
        try {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key?.SetValue(ForceBlockedMinValueName, minSupported.ToString(),
                RegistryValueKind.String);
            // Whitespace-only notes count as empty and delete any earlier notes value.
            if (string.IsNullOrWhiteSpace(notes))
                key?.DeleteValue(ForceBlockedNotesValueName, throwOnMissingValue: false);
            else
                key?.SetValue(ForceBlockedNotesValueName, notes, RegistryValueKind.String);
        } catch { }
    }

    /// <summary>Ryd force-blocked state.</summary>
    public static void ClearForceBlockedMin()
    {
        try {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            key?.DeleteValue(ForceBlockedMinValueName, throwOnMissingValue: false);
            key?.DeleteValue(ForceBlockedNotesValueName, throwOnMissingValue: false);
        } catch { }
    }

    /// <summary>True hvis appen er i force-blocked state (var kendt ved launch).</summary>
    public static bool IsCurrentlyForceBlocked(out Version blockedMin, out string? notes)
    {
        blockedMin = new Version(0, 0, 0);
        notes = null;
        try {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key?.GetValue(ForceBlockedMinValueName) is string s
                && Version.TryParse(s, out var parsed)) {
                blockedMin = parsed;
                notes = key.GetValue(ForceBlockedNotesValueName) as string;
                // blockedMin and notes are filled in even when this returns false, because the app
                // has reached the stored minimum. The stored value is not cleared here.
                return CurrentVersion() < parsed;
            }
        } catch { }
        return false;
    }

    /// <summary>True hvis vi har fortalt brugeren om en upgrade for nylig.
    /// Bruges til at undgå dialog-hver-run når brugeren siger "Senere".</summary>
    public static bool RecentlyRemindedUpgrade()
    {
        try {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key?.GetValue(LastUpgradeRemindValueName) is long ticks && ticks > 0) {
                var last = new DateTime(ticks, DateTimeKind.Utc);
                if (DateTime.UtcNow - last < UpgradeReminderCooldown && last <= DateTime.UtcNow) return true;
            }
        } catch { }
        return false;
    }

    public static void MarkUpgradeReminded()
    {
        try {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key?.SetValue(LastUpgradeRemindValueName, DateTime.UtcNow.Ticks, RegistryValueKind.QWord);
        } catch (Exception ex) { AppLog.Warn("UpgradeRemind watermark write failed", ex); }
    }

    internal static VersionManifest? ParseManifest(string json)
    {
        try {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var latest = GetString(root, "latest") ?? "";
            // A missing or non-string minSupported becomes 0.0.0, which never forces an update.
            var minSup = GetString(root, "minSupported") ?? "0.0.0";
            // An empty or whitespace latest rejects the whole manifest, as does malformed JSON
            // through the catch.
            if (string.IsNullOrWhiteSpace(latest)) return null;
            // Valgfrit revoked-felt i manifest.
            bool? revoked = null;
            if (root.TryGetProperty("revoked", out var revEl)) {
                // Only the JSON literal true counts as revoked. false, "true" or a number give
                // false, and an absent field leaves null.
                revoked = revEl.ValueKind == JsonValueKind.True;
            }
            var reason = GetString(root, "reason");
            return new VersionManifest(
                latest, minSup,
                GetString(root, "released"),
                GetString(root, "downloadPage"),
                GetString(root, "installer"),
                GetString(root, "zip"),
                GetString(root, "notes"),
                revoked,
                reason);
        } catch {
            return null;
        }
    }

    private static string? GetString(JsonElement e, string name)
    {
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    internal static UpdateResult Evaluate(VersionManifest m, int? certMajor = null)
    {
        var current = CurrentVersion();
        // If latest cannot be parsed, the result is None and carries the running version in place
        // of latest.
        if (!Version.TryParse(m.Latest, out var latest))
            return new UpdateResult(UpdateKind.None, current, m);

        // On failure TryParse leaves minSup null, and the next line turns that into 0.0.0.
        _ = Version.TryParse(m.MinSupported, out var minSup);
        minSup ??= new Version(0, 0, 0);

        // Force: appen er ældre end minSupported — medmindre cert-major ligger under
        // minSupported's major; så forces der ikke, og vi falder igennem til reminder/optional.
        bool certCoversMin = certMajor is not int cm || cm >= minSup.Major;
        // certMajor null counts as covering, so Force then rests on versions alone. Example:
        // minSupported 2.0.0, app 1.9.0, certMajor 1 gives no Force and falls through to
        // UpgradeAvailable when latest is 2.x.
        if (current < minSup && certCoversMin)
            return new UpdateResult(UpdateKind.Force, latest, m);

        // Stærk reminder: brugeren har GAMMEL cert (certMajor < latest.Major) men
        // appens egen version er også gammel → de burde opgradere til den nyeste cert-horisont.
        // Dialog-only, ikke Force — de kan stadig bruge appen nu, men vi minder dem.
        if (certMajor is int cm2 && cm2 < latest.Major && current < latest)
            return new UpdateResult(UpdateKind.UpgradeAvailable, latest, m);

        if (current < latest)
            return new UpdateResult(UpdateKind.Optional, latest, m);

        return new UpdateResult(UpdateKind.None, latest, m);
    }
}
