using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace FlashView.App.Services;

/// <summary>
/// One-click update: picks the manifest's artifact for how this copy was installed, downloads it,
/// checks its Authenticode signature against the running program's publisher, and runs the setup or
/// puts the new portable exe in place of the running one.
/// </summary>
internal static class UpdateInstaller
{
    public enum InstallVariant { Setup, Portable }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const int WTD_UI_NONE = 2;
    private const int WTD_REVOKE_WHOLECHAIN = 1;
    private const int WTD_CHOICE_FILE = 1;
    private const int WTD_STATEACTION_IGNORE = 0;
    private const int WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public int cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public nint pFile;
        public int dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust")]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    /// <summary>The setup installs under Program Files (per machine) or %LOCALAPPDATA%\Programs (per user);
    /// a copy anywhere else was unpacked from the portable zip.</summary>
    public static InstallVariant DetectVariant()
    {
        var dir = Path.GetFullPath(AppPaths.AppBaseDir);
        string[] roots = [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
        ];
        foreach (var root in roots) {
            if (root.Length > 0 && dir.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return InstallVariant.Setup;
        }
        return InstallVariant.Portable;
    }

    /// <summary>The setup's URL for an installed copy, the zip's for a portable one; null when the manifest has none.</summary>
    public static string? PickArtifactUrl(UpdateChecker.VersionManifest manifest, InstallVariant variant)
        => variant == InstallVariant.Setup ? manifest.Installer : manifest.Zip;

    /// <summary>Downloads <paramref name="url"/> into the temp folder, reporting 0..1 when the size is known.
    /// Returns the file's path, or null on any failure or cancel (a partial file is deleted).</summary>
    public static async Task<string?> DownloadAsync(string url, IProgress<double> progress, CancellationToken ct)
    {
        string? path = null;
        try {
            var name = Path.GetFileName(new Uri(url).LocalPath);
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "FlashView-update")).FullName;
            path = Path.Combine(dir, string.IsNullOrEmpty(name) ? "FlashView-update" : name);
            using var http = new HttpClient(ProxyHttp.CreateHandler());
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Telemetry.BuildUserAgent(UpdateChecker.CurrentVersion()));
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            long? total = resp.Content.Headers.ContentLength;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0) {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                if (total > 0) progress.Report((double)done / total.Value);
            }
            AppLog.Info($"Update downloaded {done} bytes");
            return path;
        } catch (Exception ex) {
            AppLog.Warn("Update download failed", ex);
            if (path is not null) try { File.Delete(path); } catch { }
            return null;
        }
    }

    /// <summary>
    /// True only when Windows trusts the file's Authenticode signature and its signer is the publisher
    /// that signed the running program. An unsigned or unverifiable file, an unsigned running program
    /// and any system other than Windows give false.
    /// </summary>
    public static bool VerifyTrustedAndOwnPublisher(string file)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try {
            if (!WinVerifyTrustFile(file)) { AppLog.Warn("Update signature not trusted"); return false; }
            var own = Environment.ProcessPath;
            if (own is null) return false;
            // CreateFromSignedFile throws for an unsigned file, which ends in the catch as false. It is marked
            // obsolete for loading certificates, but it is the one call that reads a signed file's signer.
#pragma warning disable SYSLIB0057
            var signer = X509Certificate.CreateFromSignedFile(file);
            var ownSigner = X509Certificate.CreateFromSignedFile(own);
#pragma warning restore SYSLIB0057
            bool same = !string.IsNullOrEmpty(ownSigner.Subject)
                && string.Equals(signer.Subject, ownSigner.Subject, StringComparison.Ordinal);
            if (!same) AppLog.Warn("Update signed by another publisher: " + signer.Subject);
            return same;
        } catch (Exception ex) {
            AppLog.Warn("Update signature check failed", ex);
            return false;
        }
    }

    private static bool WinVerifyTrustFile(string file)
    {
        var pathPtr = Marshal.StringToHGlobalUni(file);
        var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = pathPtr };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WinTrustData
            {
                cbStruct = Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_IGNORE,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT,
            };
            var action = GenericVerifyV2;
            // 0 is the only answer that means signed, intact and chained to a trusted root.
            return WinVerifyTrust(0, ref action, ref data) == 0;
        } finally {
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    /// <summary>Starts the downloaded setup through the shell, so it may ask for elevation; it carries on
    /// after this program ends.</summary>
    public static bool RunInstalledUpdate(string setupPath)
    {
        try {
            return Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true }) is not null;
        } catch (Exception ex) {
            AppLog.Warn("Update setup start failed", ex);
            return false;
        }
    }

    /// <summary>Extracts the program's exe (FlashView.exe) from the portable zip beside it; null when the zip has none.</summary>
    public static string? ExtractPortableExe(string zipPath)
    {
        try {
            var exeName = typeof(UpdateInstaller).Assembly.GetName().Name + ".exe";
            using var zip = ZipFile.OpenRead(zipPath);
            var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, exeName, StringComparison.OrdinalIgnoreCase));
            if (entry is null) { AppLog.Warn("Update zip holds no " + exeName); return null; }
            var target = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(zipPath))!, "new-" + exeName);
            entry.ExtractToFile(target, overwrite: true);
            return target;
        } catch (Exception ex) {
            AppLog.Warn("Update zip extract failed", ex);
            return null;
        }
    }

    /// <summary>
    /// Puts <paramref name="newExe"/> in place of <paramref name="targetExe"/> (null: the running exe) and
    /// starts it. Windows lets a running exe be renamed but not overwritten, so the old one is moved aside
    /// to "&lt;exe&gt;.old", which the next update removes.
    /// </summary>
    public static bool SelfReplacePortable(string newExe, string? targetExe)
    {
        targetExe ??= Environment.ProcessPath;
        if (targetExe is null) return false;
        var old = targetExe + ".old";
        try {
            File.Delete(old);
            File.Move(targetExe, old);
            try {
                File.Copy(newExe, targetExe);
            } catch {
                File.Move(old, targetExe);
                throw;
            }
            return Process.Start(new ProcessStartInfo(targetExe) { UseShellExecute = true }) is not null;
        } catch (Exception ex) {
            AppLog.Warn("Update self-replace failed", ex);
            return false;
        }
    }
}
