/*
 * Gives display scale factors relative to 96 DPI for a visual or for the system, returning 1.0
 * when the factor cannot be read.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace FlashView.App.Services;

internal static class DpiHelper
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    public static double ForVisual(Visual? visual)
    {
        if (visual is null) return 1.0;
        try
        {
            var src = PresentationSource.FromVisual(visual);
            // M11 is the horizontal device scale, so 144 DPI gives 1.5.
            return src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        }
        catch { return 1.0; }
    }

    public static double ForSystem()
    {
        try { return GetDpiForSystem() / 96.0; } catch { return 1.0; }
    }
}
