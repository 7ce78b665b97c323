using System.Diagnostics;
using FlashView.App.Localization;

namespace FlashView.App.Services.License;

/// <summary>Opens the product's buy page in the browser, in the UI language.</summary>
internal static class BuyPage
{
    /// <summary>
    /// Rebuilt on each read, so a language switch changes the next link.
    /// </summary>
    public static string Url => "https://shop.example/buy/?lang=" + L.S.LangCode;

    public static void Open()
    {
        // The process handle is not awaited; failures are only logged.
        try { Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn("BuyPage open failed", ex); }       // best-effort, no alert
    }
}
