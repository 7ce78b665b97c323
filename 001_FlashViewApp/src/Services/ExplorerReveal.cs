using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace FlashView.App.Services;

/// <summary>
/// Reveals a file in Windows Explorer with the item actually selected.
/// <para>
/// <c>Process.Start("explorer.exe", "/select,&quot;path&quot;")</c> does not reliably select when the target path
/// lives elsewhere — e.g. a UNC share (<c>\\host\share\...</c>): Explorer opens the parent folder
/// and does not find the file. The shell&apos;s own API (<c>SHParseDisplayName</c> + <c>SHOpenFolderAndSelectItems</c>)
/// resolves the item and selects it deterministically. Windows-only, like the rest of FlashView.
/// </para>
/// </summary>
internal static class ExplorerReveal
{
    // Runs on its own STA thread: the shell calls are COM and must not block the UI thread.
    public static Task<bool> ShowAsync(string path)
    {
        // RunContinuationsAsynchronously keeps awaiting code off this short-lived STA thread when
        // SetResult fires.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new Thread(() =>
        {
            // Every path sets the result exactly once, so the returned task always completes.
            try { tcs.SetResult(Show(path)); }
            catch (Exception ex) { AppLog.Warn("Explorer ließ sich nicht öffnen: " + path, ex); tcs.SetResult(false); }
        })
        { IsBackground = true, Name = "ExplorerReveal" };
        // The STA apartment must be set before Start; setting it afterwards throws.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return tcs.Task;
    }

    private static bool Show(string path)
    {
        if (File.Exists(path))
        {
            // Shell API first (reliable for UNC/network targets); explorer.exe /select as a fallback.
            if (SelectInShell(path)) return true;
            // Reached only when the shell API refused the item; true is returned without knowing
            // whether Explorer selected it.
            var psi = new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
            return true;
        }
        // No such file: open its folder instead — nothing to select.
        string? dir = Path.GetDirectoryName(path);
        // A bare file name has no directory, and a vanished folder cannot be opened, so both
        // report false.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
        OpenFolder(dir);
        return true;
    }

    public static void OpenFolder(string dir)
    {
        // With UseShellExecute a directory path opens in the default file manager.
        try { var psi = new ProcessStartInfo(dir) { UseShellExecute = true }; Process.Start(psi)?.Dispose(); }
        catch (Exception ex) { AppLog.Warn("Explorer ließ sich nicht öffnen: " + dir, ex); }  // best-effort
    }

    // Resolves the file to an absolute shell item and asks the Shell to reveal it, selected, in its Explorer window.
    private static bool SelectInShell(string path)
    {
        // A non-zero HRESULT or null PIDL means the shell cannot resolve the path, which lets the
        // caller fall back.
        if (SHParseDisplayName(path, IntPtr.Zero, out IntPtr pidl, 0, out _) != 0 || pidl == IntPtr.Zero) return false;
        // cidl 0 with a full-item PIDL makes the shell open the parent and select the item itself;
        // the PIDL is freed on every path.
        try { return SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0) == 0; }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHParseDisplayName(string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

    [DllImport("shell32.dll", PreserveSig = true)]
    private static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, IntPtr apidl, uint dwFlags);
}
