using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FlashView.App.Services;

/// <summary>
/// Gives a window a dark title bar through the DWM immersive dark mode attribute.
/// </summary>
public static class DarkTitleBar
{
    /// <summary>
    /// Attribute id passed to DwmSetWindowAttribute as a 4-byte BOOL value of 1.
    /// </summary>
    internal const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    /// <summary>Darkens a window's title bar as soon as its handle exists, so it paints dark from its first frame.</summary>
    public static void Attach(Window window)
        => window.SourceInitialized += (_, _) => Apply(window);

    public static void Apply(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Apply called before SourceInitialized is a no-op; Attach exists to call it at the
            // right moment.
            if (hwnd == IntPtr.Zero) return;   // not created yet
            int dark = 1;
            // The HRESULT is ignored, so a Windows build without attribute 20 simply keeps a light
            // title bar.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        }
        catch { }                              // best-effort — the OS default stands
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);
}
