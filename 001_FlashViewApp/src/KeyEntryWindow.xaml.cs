using System.Text.RegularExpressions;
using System.Windows;
using FlashView.App.Services;
using FlashView.App.Services.License;
using static FlashView.App.Localization.L;

namespace FlashView.App;

/// <summary>
/// Licence key entry: activates the key for this Windows user and installation and stores the
/// certificate the server returns. A slot busy on another machine is offered the forced move.
/// </summary>
public partial class KeyEntryWindow : Window
{
    // The shape License_KeyEntry_KeyPlaceholder shows.
    private static readonly Regex KeyShape = new("^FV(-[A-Z0-9]{4}){4}$");

    public KeyEntryWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => KeyBox.Focus();
        // While a request runs the window stays open, so its answer (a certificate) is not lost.
        Closing += (_, e) => e.Cancel = !IsEnabled;
    }

    /// <summary>Shows the dialog; true when a certificate was stored.</summary>
    public static bool ShowFor(Window? owner) => new KeyEntryWindow { Owner = owner }.ShowDialog() == true;

    private void KeyBox_TextChanged(object sender, RoutedEventArgs e)
    {
        PlaceholderText.Visibility = KeyBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A new key is a new attempt: the forced move belongs to the key that found the slot busy.
        ForceBtn.Visibility = Visibility.Collapsed;
    }

    private async void Activate_Click(object sender, RoutedEventArgs e) => await ActivateAsync(force: false);

    private async void Force_Click(object sender, RoutedEventArgs e) => await ActivateAsync(force: true);

    private async Task ActivateAsync(bool force)
    {
        string key = KeyBox.Text.Trim().ToUpperInvariant();
        if (!KeyShape.IsMatch(key))
        {
            ResultText.Text = S.License_KeyEntry_InvalidFormat;
            return;
        }
        ResultText.Text = S.License_KeyEntry_Activating;
        IsEnabled = false;
        var result = await ActivationClient.ActivateAsync(key, LicenseService.UserSid, LicenseService.InstallationId,
            force, UpdateChecker.Display(UpdateChecker.CurrentVersion()));
        IsEnabled = true;
        // Only a certificate that verifies is kept; any other would leave the program at InvalidCert.
        if (result.Status == ActivateStatus.Ok && result.Cert is string cert
            && LicenseService.Verify(cert, out _) == CertVerifyStatus.Ok)
        {
            LicenseService.StoreCert(cert);
            string name = LicenseService.TryParseStoredCertPayload()?.Name ?? Environment.UserName;
            MessageBox.Show(this, string.Format(S.License_Result_Success_Fmt, name), S.License_AppTitle);
            DialogResult = true;
            return;
        }
        bool slotBusy = result.Status == ActivateStatus.SlotBusy;
        Title = slotBusy ? S.License_SlotBusy_Title : S.License_KeyEntry_Title;
        ForceBtn.Visibility = slotBusy ? Visibility.Visible : Visibility.Collapsed;
        ResultText.Text = ResultMessage(result);
    }

    private static string ResultMessage(ActivateResult result) => result.Status switch
    {
        ActivateStatus.Ok when result.Cert is not null => S.License_Lockout_InvalidCert,
        ActivateStatus.SlotBusy => S.License_SlotBusy_Message,
        ActivateStatus.InvalidKeyFormat => S.License_Result_InvalidKeyFormat,
        ActivateStatus.NotFound => S.License_Result_NotFound,
        ActivateStatus.ForceBudgetExhausted => S.License_Result_ForceBudgetExhausted,
        ActivateStatus.Revoked => string.Format(S.License_Result_Revoked_Fmt, result.Reason ?? "—"),
        ActivateStatus.Expired => S.License_Result_Expired,
        ActivateStatus.NetworkError => S.License_Result_NetworkError,
        ActivateStatus.ServerError => S.License_Result_ServerError,
        // InvalidSid, InvalidInstallationId and InvalidJson refuse what this program sent.
        _ => S.License_Result_UnexpectedResponse,
    };

    /// <summary>
    /// About's "Release licence": after the confirm, gives this machine's activation back to the server
    /// and removes the stored certificate. True when released.
    /// </summary>
    public static async Task<bool> ReleaseLicenseAsync(Window owner)
    {
        if (LicenseService.StoredCert is not string cert) return false;
        if (MessageBox.Show(owner, S.License_Release_Confirm_Message, S.License_Release_Confirm_Title,
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return false;
        var result = await ActivationClient.ReleaseAsync(cert);
        if (result.Status != ReleaseStatus.Ok)
        {
            string why = result.Status switch
            {
                ReleaseStatus.NetworkError => S.License_Result_NetworkError,
                ReleaseStatus.ServerError => S.License_Result_ServerError,
                _ => result.Status.ToString(),
            };
            MessageBox.Show(owner, string.Format(S.License_Release_Failure_Fmt, why), S.License_AppTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        LicenseService.RemoveCert();
        MessageBox.Show(owner, S.License_Release_Success, S.License_AppTitle);
        return true;
    }
}
