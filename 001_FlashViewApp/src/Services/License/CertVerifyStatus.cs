using System.Security.Cryptography;
using System.Text.Json;

namespace FlashView.App.Services.License;

/// <summary>
/// Only Ok means the certificate passed; Expired and IdentityMismatch are reported apart from
/// format and signature failures.
/// </summary>
internal enum CertVerifyStatus
{
    Ok,
    InvalidFormat,
    UnknownKid,
    InvalidSignature,
    UnsupportedPayloadVersion,
    /// <summary>Optional issuer-side SID/InstallationId matching was requested and mismatched.</summary>
    IdentityMismatch,
    Expired,
}
