/*
 * Disposable client to the controller that covers the claims token lifecycle. It obtains a token
 * through an identity provider, refreshes it, turns it into authorization data, and handles OTP
 * onboarding and re-authentication. Most calls take the current ClaimsToken, but GetCaCertificate,
 * the two provider lookups and InitializeOnBoardingOtpSeed do not. It also signs a VPN certificate
 * from a public key, fetches the current and next CA certificates, downloads the named scripts,
 * uploads a log file, resets the connection and logs out.
 */
using System;
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller
{
    public interface IControllerFetcher : IDisposable
    {
        void Connect();

        AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie);

        ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);

        AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null);

        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);

        /// <summary>
        /// Unlike the onboarding variant, this needs an existing claims token, a provider id and a
        /// password.
        /// </summary>
        IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);

        AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo,
                                          string otp, string onBoardingRadiusState, int extraTimeout = 0);

        ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);

        /// <summary>
        /// The type is written as UserAction.Types.EnterPasswordInfo, which resolves against the
        /// enclosing Shared.Client.Logic.Components namespace, because only the Otp sub-namespace
        /// is imported.
        /// </summary>
        ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, UserAction.Types.EnterPasswordInfo info);

        string SignVpnCertificate(ClaimsToken claimsToken, string publicKey);

        string GetCaCertificate();

        string GetNextCaCertificate(ClaimsToken claimsToken);

        ProviderNameObject GetProviderByName(string name);

        ProviderNameObject GetProviderById(Guid id);

        List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken,
                                                       IEnumerable<string> scriptsToDownload);

        void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname);

        void ResetConnection();

        void Logout(ClaimsToken claimsToken);
    }
}
