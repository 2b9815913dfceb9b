/*
 * Lists why an account request failed, from bad credentials and email problems to network and
 * server faults.
 */
namespace LorvoLix.Core.Cloud;

public enum AuthFailure
{
    InvalidCredentials,
    EmailNotConfirmed,
    EmailInUse,
    WeakPassword,
    NotSignedIn,
    Network,
    Server,
    Decoding,
    SessionRevoked,
}
