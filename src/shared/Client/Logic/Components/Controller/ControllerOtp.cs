using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOtp
{
    /// <summary>
    /// The message for the user when the controller rejected an OTP.
    /// </summary>
    /// <param name="push">a push notification was used</param>
    /// <param name="fido2">a FIDO2 key was used</param>
    /// <param name="invalidInput">the controller rejected the input (HTTP 401/422), rather than failing</param>
    public static string GetOtpErrorMessage(bool push, bool fido2, bool invalidInput)
    {
        if (!invalidInput)
        {
            return DisplayMessages.InternalError;
        }

        if (fido2)
        {
            return DisplayMessages.FIDO2IncorrectKeyError;
        }

        return push ? DisplayMessages.AdditionalAuthenticationFailed : DisplayMessages.InvalidOtp;
    }
}
