using System.Reflection;
using System.Windows;
using FlashView.App.Services;
using FlashView.App.Services.License;
using static FlashView.App.Localization.L;

namespace FlashView.App;

/// <summary>
/// Version, copyright, the licence block (edition and state, Buy, key entry, release) and the manual
/// update check, which MainWindow runs.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        DarkTitleBar.Attach(this);
        VersionText.Text = S.About_VersionPrefix + UpdateChecker.Display(UpdateChecker.CurrentVersion());
        // The year of the build (the exe's date), the holder as the assembly names its company.
        CopyrightText.Text = string.Format(S.About_Copyright_Fmt, File.GetLastWriteTime(Environment.ProcessPath!).Year,
            typeof(AboutWindow).Assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company);
        ShowLicense();
    }

    private void ShowLicense()
    {
        var status = LicenseService.Current;
        string state = status.State switch
        {
            LicenseState.Demo when status.DemoDaysRemaining == 1 => S.License_About_DemoDay,
            LicenseState.Demo => string.Format(S.License_About_Demo_Fmt, status.DemoDaysRemaining),
            LicenseState.DemoExpired => S.License_About_DemoExpired,
            LicenseState.Lifetime => string.Format(S.License_About_Lifetime_Fmt, status.Cert?.Major),
            LicenseState.TimedActive => string.Format(S.License_About_TimedActive_Fmt, Date(status.Cert?.ExpiryUnix)),
            LicenseState.TimedExpired => S.License_About_TimedExpired,
            LicenseState.Revoked => string.Format(S.License_Lockout_Revoked_Fmt, status.RevokeReason),
            LicenseState.IdentityMismatch => S.License_Lockout_IdentityMismatch,
            LicenseState.MajorMismatch => string.Format(S.License_Lockout_MajorMismatch_Fmt, status.Cert?.Major),
            _ => S.License_Lockout_InvalidCert,
        };
        string edition = LicenseService.IsPro ? S.License_Edition_Pro : S.License_Edition_Standard;
        LicenseText.Text = string.Format(S.License_About_Edition_Fmt, edition, state);

        bool licensed = status.State is LicenseState.Lifetime or LicenseState.TimedActive;
        RegisteredText.Text = licensed && !string.IsNullOrEmpty(status.Cert?.Name)
            ? string.Format(S.License_About_RegisteredFor_Fmt, status.Cert.Name) : "";
        RegisteredText.Visibility = RegisteredText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        BuyBtn.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        ActivateBtn.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        ReleaseBtn.Visibility = LicenseService.StoredCert is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static string Date(long? unix)
        => unix is long u ? DateTimeOffset.FromUnixTimeSeconds(u).LocalDateTime.ToShortDateString() : "—";

    private void Buy_Click(object sender, RoutedEventArgs e) => BuyPage.Open();

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (KeyEntryWindow.ShowFor(this)) LicenseChanged();
    }

    private async void Release_Click(object sender, RoutedEventArgs e)
    {
        if (await KeyEntryWindow.ReleaseLicenseAsync(this)) LicenseChanged();
    }

    // The block and the main window's Pro features follow the new licence at once.
    private void LicenseChanged()
    {
        ShowLicense();
        (Application.Current.MainWindow as MainWindow)?.RefreshEntitlement();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is not MainWindow main) return;
        UpdateBtn.IsEnabled = false;
        UpdateStatus.Text = S.Update_CheckInProgress;
        var outcome = await main.RunManualUpdateCheckAsync(this);
        // An update found was already offered in its own dialog; unreachable opened the download page.
        UpdateStatus.Text = outcome switch
        {
            ManualUpdateOutcome.UpToDate => S.Update_UpToDate,
            ManualUpdateOutcome.Unreachable => S.License_Result_NetworkError,
            _ => "",
        };
        UpdateBtn.IsEnabled = true;
    }
}
