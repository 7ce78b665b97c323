using System.Windows;
using FlashView.App.Services.License;
using static FlashView.App.Localization.L;

namespace FlashView.App;

/// <summary>
/// Shown at start while the licence blocks the program: says why, and offers the key entry
/// (Reactivate where a certificate is stored but not valid for this machine) or Quit.
/// </summary>
public partial class LockoutWindow : Window
{
    public LockoutWindow()
    {
        InitializeComponent();
        ShowState(LicenseService.Current);
    }

    /// <summary>
    /// The start's licence gate: when <see cref="LicenseService.Current"/> blocks, shows the lockout
    /// until a key unlocks the program or the user quits. True when the program may go on.
    /// </summary>
    public static bool ShowIfBlocked()
    {
        if (LicenseService.IsPro) return true;
        // Closing the lockout before the main window exists must not end the program.
        var app = Application.Current;
        var mode = app.ShutdownMode;
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var win = new LockoutWindow();
        bool goOn = win.ShowDialog() == true;
        app.ShutdownMode = mode;
        if (app.MainWindow == win) app.MainWindow = null;
        return goOn;
    }

    private void ShowState(LicenseStatus status)
    {
        MessageText.Text = status.State switch
        {
            LicenseState.DemoExpired => string.Format(S.License_Lockout_DemoExpired_Fmt, LicenseService.TrialDays),
            LicenseState.TimedExpired => string.Format(S.License_Lockout_TimedExpired_Fmt, status.Cert?.ExpiryUnix is long expiry
                ? DateTimeOffset.FromUnixTimeSeconds(expiry).LocalDateTime.ToString("dd.MM.yyyy") : "—"),
            LicenseState.Revoked => string.Format(S.License_Lockout_Revoked_Fmt, status.RevokeReason),
            LicenseState.IdentityMismatch => S.License_Lockout_IdentityMismatch,
            LicenseState.MajorMismatch => string.Format(S.License_Lockout_MajorMismatch_Fmt, status.Cert?.Major),
            _ => S.License_Lockout_InvalidCert,
        };
        bool reactivate = status.State is LicenseState.InvalidCert or LicenseState.IdentityMismatch;
        ReactivateBtn.Visibility = reactivate ? Visibility.Visible : Visibility.Collapsed;
        EnterKeyBtn.Visibility = reactivate ? Visibility.Collapsed : Visibility.Visible;
    }

    private void EnterKey_Click(object sender, RoutedEventArgs e)
    {
        if (!KeyEntryWindow.ShowFor(this)) return;
        // A stored certificate that still blocks (not valid for this machine or version) keeps the lockout.
        if (LicenseService.IsPro) DialogResult = true;
        else ShowState(LicenseService.Current);
    }
}
