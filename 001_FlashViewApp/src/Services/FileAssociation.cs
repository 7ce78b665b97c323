using System.Runtime.InteropServices;
using FlashView.Core.Navigation;
using Microsoft.Win32;

namespace FlashView.App.Services;

/// <summary>
/// The "Open with" entry for the current Windows user (HKCU\Software\Classes, no admin rights):
/// FlashView.exe as an application for every supported image and RAW type, started with the file
/// as its argument. Both methods throw when the registry refuses.
/// </summary>
public static class FileAssociation
{
    private const string ExeName = "FlashView.exe";
    private const string AppKey = @"Software\Classes\Applications\" + ExeName;

    public static void Register()
    {
        using (var app = Registry.CurrentUser.CreateSubKey(AppKey))
        {
            app.SetValue("FriendlyAppName", "FlashView");
            using (var command = app.CreateSubKey(@"shell\open\command"))
                command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
            using var types = app.CreateSubKey("SupportedTypes");
            foreach (var ext in SupportedFormats.AllExtensions)
                types.SetValue(ext, "");
        }
        foreach (var ext in SupportedFormats.AllExtensions)
            Registry.CurrentUser.CreateSubKey(OpenWithKey(ext)).Dispose();
        NotifyShell();
    }

    public static void Unregister()
    {
        Registry.CurrentUser.DeleteSubKeyTree(AppKey, throwOnMissingSubKey: false);
        foreach (var ext in SupportedFormats.AllExtensions)
            Registry.CurrentUser.DeleteSubKeyTree(OpenWithKey(ext), throwOnMissingSubKey: false);
        NotifyShell();
    }

    private static string OpenWithKey(string ext) => $@"Software\Classes\{ext}\OpenWithList\{ExeName}";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    // SHCNE_ASSOCCHANGED: Explorer rereads the associations without a restart.
    private static void NotifyShell() => SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
}
