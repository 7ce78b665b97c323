/*
 * Checks the update check and installer helpers. BuildUrl makes the manifest request address.
 * ParseManifest turns manifest JSON into a VersionManifest, or null. Evaluate compares that
 * manifest with the running version, and an optional certificate major, to choose an UpdateKind.
 * PickArtifactUrl picks the download for the install variant. VerifyTrustedAndOwnPublisher must
 * reject an unsigned file.
 */
using FlashView.App.Services;
using static FlashView.App.Services.UpdateChecker;

namespace FlashView.Tests.Updates;

public sealed class UpdateCheckTests
{
    [Fact]
    public void Url_carries_key_hash_and_version_only_when_a_key_is_known()
    {
        Assert.Equal("https://updates.example/version.json", BuildUrl(null, new Version(1, 2, 3)));
        // The key is escaped ("+" becomes %2B), and the version keeps all four parts, 1.2.3.4.
        Assert.Equal("https://updates.example/version.json?kh=ab%2Bc&v=1.2.3.4", BuildUrl("ab+c", new Version(1, 2, 3, 4)));
    }

    [Fact]
    public void Manifest_forces_below_min_supported_offers_newer_and_reads_revocation()
    {
        var cur = CurrentVersion();
        // Manifest versions are built relative to the running build, so the cases hold for any
        // version number.
        string Next(int major) => $"{cur.Major + major}.0.0";
        UpdateKind Kind(string json, int? certMajor = null) => Evaluate(ParseManifest(json)!, certMajor).Kind;

        // The running version is below minSupported, so the update is forced.
        Assert.Equal(UpdateKind.Force, Kind($$"""{"latest":"{{Next(1)}}","minSupported":"{{Next(1)}}"}"""));
        // A certificate for an older major does not force; it reminds of the upgrade.
        Assert.Equal(UpdateKind.UpgradeAvailable, Kind($$"""{"latest":"{{Next(1)}}","minSupported":"{{Next(1)}}"}""", cur.Major));
        // Only the build number is higher and there is no minSupported, so the update is optional.
        Assert.Equal(UpdateKind.Optional, Kind($$"""{"latest":"{{cur.Major}}.{{cur.Minor}}.{{cur.Build + 1}}"}"""));
        Assert.Equal(UpdateKind.None, Kind($$"""{"latest":"{{UpdateChecker.Display(cur)}}","minSupported":"0.1"}"""));

        // A whitespace-only latest version makes the whole manifest invalid.
        Assert.Null(ParseManifest("""{"latest":" "}"""));
        Assert.Null(ParseManifest("not json"));
        var revoked = ParseManifest("""{"latest":"1.0.0","revoked":true,"reason":"refund"}""")!;
        Assert.True(revoked.Revoked);
        Assert.Equal("refund", revoked.RevokeReason);
        // Only a JSON boolean counts as revoked; the string "true" reads as false.
        Assert.False(ParseManifest("""{"latest":"1.0.0","revoked":"true"}""")!.Revoked);
        // Without the field, Revoked is null rather than false.
        Assert.Null(ParseManifest("""{"latest":"1.0.0"}""")!.Revoked);
    }

    [Fact]
    public void Artifact_is_the_setup_for_an_installed_copy_and_the_zip_for_a_portable_one()
    {
        var m = new VersionManifest("2.0.0", "1.0.0", null, "https://x/dl", "https://x/setup.exe", "https://x/p.zip", null);
        Assert.Equal("https://x/setup.exe", UpdateInstaller.PickArtifactUrl(m, UpdateInstaller.InstallVariant.Setup));
        Assert.Equal("https://x/p.zip", UpdateInstaller.PickArtifactUrl(m, UpdateInstaller.InstallVariant.Portable));
        // A portable copy with no zip gets null; it does not fall back to the other download
        // addresses.
        Assert.Null(UpdateInstaller.PickArtifactUrl(m with { Zip = null }, UpdateInstaller.InstallVariant.Portable));
    }

    [Fact]
    public void An_unsigned_or_unverifiable_file_is_never_trusted()
    {
        // GetTempFileName creates an empty file, which carries no signature.
        var file = Path.GetTempFileName();
        try { Assert.False(UpdateInstaller.VerifyTrustedAndOwnPublisher(file)); }
        finally { File.Delete(file); }
    }
}
