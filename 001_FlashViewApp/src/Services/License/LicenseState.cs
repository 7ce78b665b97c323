namespace FlashView.App.Services.License;

/// <summary>
/// Only Lifetime and TimedActive come from a certificate that is both current and valid;
/// DemoExpired, TimedExpired, Revoked, IdentityMismatch, InvalidCert and MajorMismatch each name a
/// different reason the paid features are blocked, so the popup can explain why and offer the
/// matching next step.
/// </summary>
internal enum LicenseState
{
    /// <summary>Fresh trial, not yet started — fires the first tick automatically.</summary>
    Demo,
    /// <summary>Trial 60-minute window has elapsed; NAG uploads are blocked.</summary>
    DemoExpired,
    /// <summary>Lifetime cert (cert-v=1 with expires=""). Activates auto-saves + NAG upload, no time limit.</summary>
    Lifetime,
    /// <summary>Timed cert (cert-v=2, expires non-empty) whose expires is in the future.</summary>
    TimedActive,
    /// <summary>Timed cert whose <c>expires</c> has passed (TimedAt). The "subscription-style" check.</summary>
    TimedExpired,
    /// <summary>Cert was revoked (lifetime via DB row, or timed via the issuer revocations list).</summary>
    Revoked,
    /// <summary>Cert B2 payload's sid / installation_id doesn't match the detected Lightroom identity.</summary>
    IdentityMismatch,
    /// <summary>Cert file exists but failed signature/format verification — treated like Demo.</summary>
    InvalidCert,
    /// <summary>Cert license-major doesn't match the running FlashView major version. Paid features + NAG
    /// uploads + color-sync writes + restart prompt all blocked and the same demo frame/badge/expiry chrome
    /// as a fresh demo appears until the user upgrades via the popup's version-mismatch panel. Lifetime card
    /// keeps loading <c>Lifetime</c> on disk for the next time the binary matches the product again.</summary>
    MajorMismatch,
}
