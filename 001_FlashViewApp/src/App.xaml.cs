using System.Windows;
using System.Windows.Threading;
using FlashView.App.Localization;
using FlashView.App.Services;
using FlashView.Infrastructure.FileSystem;

namespace FlashView.App;

/// <summary>
/// The program's start: log, swap recovery, "Single window", the licence lockout, then the main
/// window with the file or folder the command line names.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // AppLog's first use also hooks the image layer's ImageLog to the log.
        AppLog.Info($"FlashView {UpdateChecker.Display(UpdateChecker.CurrentVersion())} starting");
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Nothing ends the program before its main window stands.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The settings file is recovered before it is read; the caches live where the settings say.
        RecoverStrandedTmps(AppPaths.AppDataDir);
        var settings = AppSettings.Load();
        RecoverStrandedTmps(Path.Combine(settings.ResolvedCacheBase, "ratings"));
        RecoverStrandedTmps(Path.Combine(settings.ResolvedCacheBase, "exif-cache"));

        if (!LockoutWindow.ShowIfBlocked())
        {
            Shutdown();
            return;
        }
        if (settings.SingleWindow) StartRules.CloseOtherInstances();

        var (imagePath, root) = StartRules.FromArgs(e.Args);
        if (e.Args.Length > 0 && imagePath is null && root is null)
            AppLog.Warn("Start argument not found, session restored: " + e.Args[0]);
        var main = new FlashView.App.MainWindow { InitialImagePath = imagePath, InitialRoot = root };
        // Focus lost: picks up a certificate stored outside the key-entry dialog.
        main.Deactivated += (_, _) => main.RefreshEntitlement();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }

    /// <summary>Finishes the swaps a crashed run left half done below <paramref name="dir"/> (StrandedTmp's markers).</summary>
    private static void RecoverStrandedTmps(string dir)
    {
        if (!Directory.Exists(dir)) return;
        string suffix = ".tmp" + StrandedTmp.MarkerSuffix;
        try
        {
            foreach (var marker in Directory.EnumerateFiles(dir, "*" + suffix, SearchOption.AllDirectories))
            {
                string path = marker[..^suffix.Length];
                try { if (StrandedTmp.Recover(path)) AppLog.Info("Recovered interrupted write: " + path); }
                catch (Exception ex) { AppLog.Warn("Interrupted write not recovered: " + path, ex); }
            }
        }
        catch (Exception ex) { AppLog.Warn("Stranded tmp scan failed: " + dir, ex); }
    }

    // A UI error is logged and shown; the program goes on.
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Unhandled UI error", e.Exception);
        MessageBox.Show(string.Format(L.S.License_UnhandledError_Fmt, e.Exception.Message), L.S.License_AppTitle,
            MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
