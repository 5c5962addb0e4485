/*
 * Disposable login front end for a controller. InitializeController takes the controller URL, the
 * current and next CA fingerprints and a provider name, and IsControllerInitialized returns a bool
 * status. Login runs asynchronously, either with display messages or with an onboarding OTP and a
 * Func<bool> cancellation check.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    public interface IControllerLoginApi : IDisposable
    {
        bool IsControllerInitialized();

        /// <summary>
        /// The identity provider, new certificate and new fingerprint come back through out
        /// parameters. The language makes implementations assign all three on every normal return,
        /// even when nothing new is issued.
        /// </summary>
        void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
                                  string nextCaFingerprint, out IdentityProvider identityProvider,
                                  out string newCertificate, out string newCertificateFingerprint);

        Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);

        Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);

        IOtpSeed InitializeOnBoardingOtpSeed();

        void CleanUp();

        ProviderNameObject GetProviderDetails(string providerName);
    }
}
