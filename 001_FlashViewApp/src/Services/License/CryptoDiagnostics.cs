using System.Diagnostics;
using System.Reflection;

namespace FlashView.App.Services.License;

/// <summary>
/// Describes the signature library's version and its native module, so a key that verifies on one machine
/// and is refused on another can be compared across machines.
/// </summary>
internal static class CryptoDiagnostics
{
    public static string Describe() => $"NSec {NSecVersion()}, libsodium: {NativeModule()}";

    private static string NSecVersion()
    {
        try
        {
            // Any public NSec type locates the managed assembly; the informational version also
            // names prerelease builds.
            var asm = typeof(NSec.Cryptography.SignatureAlgorithm).Assembly;
            return asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                   ?? asm.GetName().Version?.ToString()
                   ?? "unbekannt";
        }
        catch (Exception ex) { return "nicht ermittelbar (" + ex.GetType().Name + ")"; }
    }

    // Whether this process has loaded libsodium, with its file version when known.
    private static string NativeModule()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            // Matches any module name containing "sodium" and returns the first hit, whatever its
            // exact file name.
            foreach (ProcessModule m in self.Modules)
            {
                if (m.ModuleName?.Contains("sodium", StringComparison.OrdinalIgnoreCase) != true) continue;
                string? v = m.FileVersionInfo?.FileVersion;
                // Without a file version only the loaded path is reported.
                return string.IsNullOrWhiteSpace(v) ? m.FileName! : m.FileName + " (" + v + ")";
            }
            // libsodium loads lazily, so this only means no crypto call has run yet in this
            // process.
            return "nicht geladen";      // not loaded yet
        }
        catch (Exception ex) { return "nicht ermittelbar (" + ex.GetType().Name + ")"; }
    }
}
