namespace FlashView.App.Services.License;

/// <summary>
/// The server's word that the stored licence is revoked (the update check's manifest), with its reason;
/// kept until a new certificate is stored or the licence is released.
/// </summary>
internal static class RevocationMark
{
    private static string MarkPath => Path.Combine(LicenseService.Dir, "revoked");

    public static string? Reason => LicenseService.ReadOrNull(MarkPath);

    public static void Mark(string reason) => AtomicFile.WriteAllText(MarkPath, reason);

    public static void Clear() => File.Delete(MarkPath);
}
