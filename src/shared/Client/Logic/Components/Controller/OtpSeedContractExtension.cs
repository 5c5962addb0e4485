/*
 * Turns the controller's OTP initialization response into one of five seed objects, chosen by the
 * response's Type string. Each branch copies only the fields that its kind of seed uses.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Controller
{
    internal static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            var type = otpInitializationResponseContract.Type;
            // Matching is exact and case-sensitive, so a null Type or any unlisted value,
            // including a different casing, falls through to NoSeed.
            switch (type)
            {
                // Only this branch passes the secret, barcode and auth URL on; the log line leaves
                // them out.
                case "Secret":
                    Shared.Debug.Log.Info("New OTP Secret is received.");

                    var secret = otpInitializationResponseContract.Secret;
                    var barcode = otpInitializationResponseContract.Barcode;
                    var otpAuthUrl = otpInitializationResponseContract.OtpAuthUrl;
                    var inputType = otpInitializationResponseContract.InputType;
                    return new SecretOtp(secret, barcode, otpAuthUrl, inputType);

                // RadiusChallenge and Push both read the same Timeout field; the challenge also
                // keeps State from the response.
                case "RadiusChallenge":
                    var responseMessage = otpInitializationResponseContract.ResponseMessage;
                    Shared.Debug.Log.Info("Radius Challenge received. Message: " + responseMessage);

                    var state = otpInitializationResponseContract.State;
                    var timeout = otpInitializationResponseContract.Timeout;
                    var responseInputType = otpInitializationResponseContract.InputType;
                    return new RadiusChallenge(responseMessage, state, timeout, responseInputType);

                case "Push":
                    Shared.Debug.Log.Info("Push OTP received.");
                    var sendPassword = otpInitializationResponseContract.SendPassword;
                    var pushTimeout = otpInitializationResponseContract.Timeout;
                    return new PushOtp(sendPassword, pushTimeout);

                // Fido2 uses only Challenge and IsRegistrationFlow; InputType is not read here.
                case "Fido2":
                    Shared.Debug.Log.Info("FIDO2 OTP received.");
                    var challenge = otpInitializationResponseContract.Challenge;
                    var isRegistrationFlow = otpInitializationResponseContract.IsRegistrationFlow;
                    return new FIDO2Otp(challenge, isRegistrationFlow);

                // NoSeed keeps only InputType, so the rest of an unrecognised response is dropped.
                default:
                    // OTP Seed is already initialized for this user.
                    Shared.Debug.Log.Info("OTP seed is already initialized for this user.");
                    var noSeedInputType = otpInitializationResponseContract.InputType;
                    return new NoSeed(noSeedInputType);
            }
        }
    }
}
