/*
 * Swaps the CancellationTokenSource in a caller's field for a new one or for null, then cancels
 * and disposes the old one, ignoring any exception that raises.
 */
using System.Threading;

namespace FlashView.App.Services;

// Helper pattern: "cancel and replace" a CancellationTokenSource safely.
public static class CtsExt
{
    public static CancellationTokenSource Replace(ref CancellationTokenSource? cts)
    {
        var old = cts;
        var fresh = new CancellationTokenSource();
        cts = fresh;
        try { old?.Cancel(); old?.Dispose(); } catch { }
        return fresh;
    }

    public static void Clear(ref CancellationTokenSource? cts)
    {
        var old = cts;
        cts = null;
        try { old?.Cancel(); old?.Dispose(); } catch { }
    }
}
