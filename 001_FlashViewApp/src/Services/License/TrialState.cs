/*
 * Names the three trial states: running, expired, or already used.
 */
using System.Security.Cryptography;

namespace FlashView.App.Services.License;

internal enum TrialState
{
    Active,
    Expired,
    AlreadyUsed,
}
