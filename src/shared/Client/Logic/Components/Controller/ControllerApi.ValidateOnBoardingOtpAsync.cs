using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

public partial class ControllerApi
{
    private const string LoginFailureType = "Login";

    /// <summary>
    /// Logs in with the OTP that on-boards this device; the controller answers with the claims token and,
    /// normally, a new on-boarding cookie.
    /// </summary>
    /// <returns>null when the user canceled meanwhile.</returns>
    public async Task<PostAuthenticationResponse?> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled)
    {
        Log.Info("Sending on-boarding OTP to controller.");

        var radiusState = (seed as RadiusChallenge)?.State;
        var extraTimeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0;
        var push = seed is PushOtp;
        var fido2 = seed is FIDO2Otp;
        if (seed is PushOtp { SendPassword: true } && identityProvider is CredentialProvider credentialProvider)
        {
            otp = credentialProvider.Credentials.Password;
        }

        AuthenticationData authenticationData;
        try
        {
            authenticationData = OnBoardWithOtp(identityProvider, otp, radiusState, extraTimeout);
        }
        catch (HttpException e)
        {
            var restError = string.IsNullOrEmpty(e.Body) ? null : Serializer.ToObject<RestErrorContract>(e.Body);
            Log.Error("Request to controller during on-boarding OTP authentication has been rejected. " +
                      $"Reason: (HTTP {e.StatusCode}) {e.Message} {restError?.Message}");

            if (e.StatusCode == 401 && restError?.FailureType == LoginFailureType)
            {
                throw new OnBoardingLoginException(e.Message, e);
            }

            if (radiusState != null && e.StatusCode is 401 or 500)
            {
                throw new RadiusReinitializeException(e, restError?.Message);
            }

            if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
            {
                throw new ErrorMessageException(ControllerOtp.GetOtpErrorMessage(push, fido2, true), restError?.Message);
            }

            throw;
        }

        if (isCanceled())
        {
            Log.Info("On-boarding OTP accepted but canceled by the user meanwhile, so discarding the claims token.");
            return null;
        }

        var postAuthResponse = await HandlePostAuthenticationAsync(authenticationData, null);
        identityProvider.DiscardToken(false);
        return postAuthResponse;
    }

    private AuthenticationData OnBoardWithOtp(IdentityProvider identityProvider, string otp, string? radiusState, int extraTimeout)
    {
        try
        {
            return _coreApi.OnBoardWithOtp(identityProvider, TokenProvider.ClaimsToken, SystemInformationProvider.DeviceInfo, otp, radiusState, extraTimeout);
        }
        catch (CertificateInvalidException e)
        {
            if (!e.InvalidCa || !MigrateNextCaCertificate())
            {
                throw;
            }

            return _coreApi.OnBoardWithOtp(identityProvider, TokenProvider.ClaimsToken, SystemInformationProvider.DeviceInfo, otp, radiusState, extraTimeout);
        }
    }
}
