/*
 * Lists release results: success, bad cert or signature, missing license, or server, network and
 * response failures.
 */
using System.Net.Http;
using System.Text.Json;

namespace FlashView.App.Services.License;

internal enum ReleaseStatus
{
    Ok,
    BadCert,
    InvalidSignature,
    LicenseNotFound,
    ServerError,
    NetworkError,
    UnexpectedResponse,
}
