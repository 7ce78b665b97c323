/*
 * Lists the results an activation attempt can report: success, rejected input, license state, or
 * server, network and response failures.
 */
namespace FlashView.App.Services.License;

internal enum ActivateStatus
{
    Ok,
    InvalidKeyFormat,
    InvalidSid,
    InvalidInstallationId,
    InvalidJson,
    Revoked,
    Expired,
    NotFound,
    SlotBusy,
    ForceBudgetExhausted,
    ServerError,
    NetworkError,
    UnexpectedResponse,
}
