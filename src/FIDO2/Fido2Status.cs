/*
 * Authentication progress states. Initiate and Retry are aliases equal to Inactive (0) and
 * WaitingForAuthenticator (1).
 */
namespace Shared.FIDO2
{
    public enum Fido2Status
    {
        Inactive,
        WaitingForAuthenticator,
        PinRequired,
        Error,
        Success,
        Initiate = Inactive,
        Retry = WaitingForAuthenticator
    }
}
