/*
 * Shows an update's download and install progress in a dialog that returns its outcome through
 * DialogResult. Loading the window starts RunAsync, which downloads the artifact with progress
 * reporting and then installs it on a worker thread, either as a setup run or as a portable
 * self-replacement. The shared cancellation source links the Cancel button and window closing to
 * the download. The _installing flag blocks closing while the install step runs. Any failure sets
 * ShouldOpenDownloadPage and a false DialogResult.
 */
using System.Runtime.InteropServices;
using FlashView.App.Localization;
using FlashView.App.Services;

namespace FlashView.App;

internal partial class UpdateProgressWindow
{
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    private readonly string _artifactUrl;
    private readonly UpdateInstaller.InstallVariant _variant;
    private readonly CancellationTokenSource _cts = new();
    private bool _installing;
    public bool ShouldOpenDownloadPage { get; private set; }

    internal UpdateProgressWindow(string artifactUrl, UpdateInstaller.InstallVariant variant)
    {
        InitializeComponent();
        _artifactUrl = artifactUrl;
        _variant = variant;
        // The window handle exists only from SourceInitialized on, so the dark title bar is
        // requested here rather than in the constructor.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int dark = 1;
            DwmSetWindowAttribute(hwnd, DarkTitleBar.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        };
        Loaded += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        Progress.IsIndeterminate = true;
        StatusText.Text = L.S.Update_Downloading;
        var progress = new Progress<double>(p =>
        {
            Progress.IsIndeterminate = false;
            Progress.Value = p;
            // Progress is a fraction from 0 to 1, so 0.437 shows as 43 percent.
            StatusText.Text = string.Format(L.S.Update_Downloading_Fmt, (int)(p * 100));
        });
        var path = await UpdateInstaller.DownloadAsync(_artifactUrl, progress, _cts.Token);
        // Checked before the null path so that a cancelled download just closes and does not send
        // the user to the download page.
        if (_cts.IsCancellationRequested) { Close(); return; }
        if (path is null) { Fail(); return; }

        _installing = true;
        CancelButton.IsEnabled = false;
        Progress.IsIndeterminate = true;
        StatusText.Text = L.S.Update_Installing;
        var variant = _variant;
        // Each chain short-circuits, so a failed extraction, publisher check or install step
        // yields false and skips the steps after it.
        var ok = await Task.Run(() =>
        {
            if (variant == UpdateInstaller.InstallVariant.Setup)
                return UpdateInstaller.VerifyTrustedAndOwnPublisher(path) && UpdateInstaller.RunInstalledUpdate(path);
            var extracted = UpdateInstaller.ExtractPortableExe(path);
            return extracted is not null
                && UpdateInstaller.VerifyTrustedAndOwnPublisher(extracted)
                && UpdateInstaller.SelfReplacePortable(extracted, null);
        });
        _installing = false;
        if (ok) { DialogResult = true; return; }
        Fail();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused while installing, so the window cannot be dismissed mid-install.
        if (_installing) { e.Cancel = true; return; }
        base.OnClosing(e);
        // The token is cancelled only when the close actually goes ahead, which aborts a download
        // still in progress.
        if (!e.Cancel) _cts.Cancel();
    }

    private void Fail()
    {
        ShouldOpenDownloadPage = true;
        DialogResult = false;
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _cts.Cancel();
        DialogResult = false;
    }
}
