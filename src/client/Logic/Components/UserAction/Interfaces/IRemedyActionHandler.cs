/*
 * Handles remedy steps against an identity provider. Password entry is validated synchronously
 * with an out error message. OTP and onboarding OTP validation run asynchronously with a
 * Func<bool> cancellation check. The rest covers OTP seed creation, provider lookup by id, and
 * connection reset.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    public interface IRemedyActionHandler
    {
        /// <summary>
        /// The bool result comes with errorMessage through out, which every implementation must
        /// assign on each normal return, possibly to null.
        /// </summary>
        bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);

        Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);

        /// <summary>
        /// Returns a bool and hands the seed back through out otpSeed, which must be assigned even
        /// when the result is false.
        /// </summary>
        bool InitializeOtpSeed(IdentityProvider identityProvider,
                               Guid providerId, out IOtpSeed otpSeed);

        ProviderNameObject FetchIdentityProviderById(Guid id);


        IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);

        /// <summary>
        /// Unlike ValidateOtpAsync, this returns a PostAuthenticationResponse and takes an
        /// IOtpSeed, the type that InitializeOnBoardingOtpSeed returns.
        /// </summary>
        Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider,
                                                                    IOtpSeed seed, string otp,
                                                                    Func<bool> isCanceled);

        void ResetConnection();
    }
}
