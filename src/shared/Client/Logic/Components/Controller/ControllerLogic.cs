/*
 * Drives the client's dealings with the controller: a retry timer gates each ProcessAsync pass,
 * and _tokenUpdateStatus works as a state machine that the Should* predicates read to decide which
 * step a pass may take. Callbacks handed to the user-action logic move that state forward. For
 * example, HandleNewClaimsToken sets UpdateEntitlement and an expired MFA prompt falls back to
 * UpdateClaimsToken. Failures in a pass are logged and leave the retry timer running, so the next
 * attempt waits. An SSL CA rejection flips the certificate provider between the next and the old
 * CA. Dispose logs out with a bounded wait before cleaning up the API.
 */
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    using System;
    using System.IO;
    using Exceptions;
    using Shared.Client.Logic.Exceptions;
    using IdentityProviders.Handler;
    using IdentityProviders;
    using Provider.Interfaces;
    using Ssl.Exceptions;
    using Tokens;

    public partial class ControllerLogic
    {
        private readonly ControllerUrl _controllerUrl;
        private readonly IdentityProvider _identityProvider;
        /// <summary>
        /// Not readonly because InitializeProviderHandler creates it lazily, on the first call
        /// only.
        /// </summary>
        private ProviderHandler _providerHandler;
        private readonly UserAction.UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        /// <summary>
        /// Current step of the token state machine; it starts at NoUpdate and is changed by the
        /// handlers and user-action callbacks in this class.
        /// </summary>
        private TokenUpdateStatus _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        private readonly RetryTimer _controllerRetryTimer;
        private readonly RetryTimer _updateDeviceClaimsRetryTimer;
        /// <summary>
        /// Set to true again by every new claims token, so the next CA certificate is checked once
        /// a claims token exists.
        /// </summary>
        private bool _checkNextCaCertificate = true;
        private readonly ControllerApi _controllerApi;
        private readonly ISiteStatusProvider _siteStatusProvider;

        public event Components.Ui.LogoutDelegate? OnLogout;
        public event Components.Ui.RefreshSelectedProfileDelegate? OnRefreshSelectedProfile;
        public event Action? OnCollectiveFailoverTriggered;

        public ControllerLogic(ControllerUrl controllerUrl,
            IdentityProvider identityProvider,
            ControllerApi controllerApi,
            UserAction.UserActionLifeCycleLogic userActionLifeCycleLogic,
            ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider,
            ISiteStatusProvider siteStatusProvider,
            int updateDeviceClaimsFrequencySeconds)
        {
            _controllerUrl = controllerUrl;
            _identityProvider = identityProvider;
            _controllerApi = controllerApi;
            _siteStatusProvider = siteStatusProvider;
            _userActionLifeCycleLogic = userActionLifeCycleLogic;
            _tokenProvider = tokenProvider;
            // Both token kinds start out marked Valid, so ShouldUpdateEntitlementToken and the
            // Expired checks do not block the first passes.
            _tokenProvider.ClaimsTokenValidity = Provider.Interfaces.TokenValidity.Valid;
            _tokenProvider.EntitlementTokensValidity = Provider.Interfaces.TokenValidity.Valid;

            // Built with bounds of 1 and 60 seconds; it starts Inactive, the setting
            // ResetDeviceClaimUpdateTimer uses to make a timer due at the next pass, so the first
            // ProcessAsync call runs at once.
            _controllerRetryTimer = new RetryTimerIncreasing((TimePassed)1.0, (TimePassed)60.0, RetryTimer.Behavior.Inactive);
            _updateDeviceClaimsRetryTimer = new RetryTimer((TimePassed)updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Normal);

            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// Logout runs on a pool task that is waited on for at most three seconds; CleanUp then
        /// runs whether or not that task has finished. A logout failure is only logged, so Dispose
        /// does not throw because of it.
        /// </summary>
        public void Dispose()
        {
            // Run in a separate thread with a timeout in order to not hang if its network is disabled.
            Task.Run(() =>
            {
                try
                {
                    Shared.Debug.Log.Info("Logging out from controller.");
                    _controllerApi.Logout();
                    Shared.Debug.Log.Debug("Logout successful.");
                }
                catch (Exception exception)
                {
                    Shared.Debug.Log.Info("Logout failed. Reason: " + exception.Message);
                }
            }).Wait(TimeSpan.FromSeconds(3));

            Shared.Debug.Log.Debug("Cleaning up controller API.");
            _controllerApi.CleanUp();
        }

        /// <summary>
        /// Makes the controller retry timer due again, so the next ProcessAsync pass does not sit
        /// out any remaining back-off.
        /// </summary>
        public void ResetRetryTimer()
        {
            Shared.Debug.Log.Info("Network should be back up. Let's reset the controller retry timer.");
            _controllerRetryTimer.Reset();
        }

        public async Task ProcessAsync(Time currentTime)
        {
            // Between retries every call returns here at once, so callers may invoke ProcessAsync
            // on each tick.
            if (!_controllerRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            // Only the exception types caught below are absorbed; any other exception leaves
            // ProcessAsync with the retry timer already restarted.
            try
            {
                // Restarted before the work so that, if a handled exception below ends the pass,
                // the timer is still running and the next attempt waits out the interval.
                _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

                await InternalProcessAsync(currentTime);

                // Reached only when the pass finishes without an exception, so a successful pass
                // leaves no back-off behind.
                _controllerRetryTimer.Reset();
            }
            catch (CertificateInvalidException exception) when (exception.InvalidCa)
            {
                // Alternates the CA choice: a rejection while the next CA is being forced drops
                // back to the old one, and any other CA rejection switches to the next CA for the
                // coming pass.
                if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
                {
                    Shared.Debug.Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {exception.Message}");

                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                }
                else
                {
                    // This exception should not attempt to re-get entitlements so no need to reset retry timer.
                    Shared.Debug.Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {exception.Message}");

                    _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
                }
            }
            catch (HttpNotAcceptableException exception)
            {
                // Not logged here: an HTTP 406 leaves ProcessAsync as
                // ApiVersionIncompatibleException, with the original exception kept as the inner
                // one, for the caller to handle.
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (IOErrorMessageException exception)
            {
                // Should not attempt to re-get entitlements so no need to reset retry timer.
                Shared.Debug.Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
            }
            catch (HttpInternalServerError exception)
            {
                Shared.Debug.Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {exception.Message}");
            }
            catch (HttpException exception)
            {
                // Something is wrong with request or server rejected it
                Shared.Debug.Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {exception.Message}");
            }
            catch (IOException exception)
            {
                // Can't connect to server, should just try again.
                Shared.Debug.Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {exception.Message}");
            }
            catch (FormatException exception)
            {
                // Json parsing error
                Shared.Debug.Log.Error($"JSON parsing error. {exception}");
            }
        }

        private void InitializeProviderHandler()
        {
            _providerHandler ??= _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider);
        }

        private void UpdateOrRenewClaimsToken()
        {
            // Picks the next step: when the identity provider needs a UI action, renewal goes
            // through the user; otherwise the claims token is updated directly.
            _tokenUpdateStatus = _identityProvider.RequireUiAction
                ? TokenUpdateStatus.StartTokenRenewal
                : TokenUpdateStatus.UpdateClaimsToken;
        }

        private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
        {
            Shared.Debug.Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");
            // While the state is WaitingForMfa, ShouldUpdateVpnCertificate stays false.
            _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

            _userActionLifeCycleLogic.TokenRenewalResult(null);
            // The consumable gets four callbacks: HandleNewClaimsToken,
            // HandleAuthenticationForMfaExpired, one that raises OnLogout with false and an
            // internal-error message, and one that raises OnCollectiveFailoverTriggered.
            await _userActionLifeCycleLogic.ConsumeAsync(
                new RenewalMfaConsumable(
                    onBoardingRestErrorContract.OtpMessage,
                    HandleNewClaimsToken,
                    HandleAuthenticationForMfaExpired,
                    () => OnLogout?.Invoke(false, new Ui.Types.ErrorMessage(Resources.DisplayMessages.InternalError)),
                    () => OnCollectiveFailoverTriggered?.Invoke()));
        }

        private void HandleAuthenticationForMfaExpired()
        {
            // This can happen if the mfa window is open for some time, for example if we have gone to sleep.
            // Just initiate a new login.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken;
        }

        private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
        {
            if (authResponse.PasswordWarning != null)
            {
                // Blocks synchronously until the password warning has been consumed, because this
                // callback is not async.
                _userActionLifeCycleLogic.ConsumeAsync(
                        new PasswordWarningConsumable(authResponse.PasswordWarning.Message,
                            authResponse.PasswordWarning.Expires))
                    .GetAwaiter()
                    .GetResult();
            }
            else
            {
                // The user may have changed their password with the new password prompt, remove old warning.
                _userActionLifeCycleLogic.RemoveRequests(typeof(Ui.ProviderActions.PasswordExpirationAction));
            } 

            // A fresh claims token moves the state machine on to fetching entitlements, which
            // ShouldUpdateEntitlementToken requires, and re-arms the next-CA check.
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            _checkNextCaCertificate = true;
        }

        /// <summary>
        /// Initialization needs a controller URL and a CA certificate; once the API is initialized
        /// this stays false.
        /// </summary>
        private bool ShouldInitialize() =>
            !_controllerApi.IsInitialized && _controllerUrl is not null && _certificateProvider.CaCertificate is not null;

        private bool ShouldRefreshClaimsToken() =>
            _controllerApi.IsInitialized && _identityProvider is not null && _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;

        private bool ShouldUpdateClaimsToken() =>
            _controllerApi.IsInitialized && _identityProvider is not null && _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;

        /// <summary>
        /// Needs a claims token still marked Valid, so any other validity, such as Expired, skips
        /// the entitlement step.
        /// </summary>
        private bool ShouldUpdateEntitlementToken() =>
            _controllerApi.IsInitialized && _tokenProvider.ClaimsTokenValidity == TokenValidity.Valid &&
            _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;

        private bool TokenRenewalOngoingOrWaitingForMfa() =>
            _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa; 

        /// <summary>
        /// Example: with no VPN certificate, a claims token present and not Expired, and no renewal
        /// or MFA in progress, this is true. A VpnCert force-update request counts the same as a
        /// missing certificate.
        /// </summary>
        private bool ShouldUpdateVpnCertificate() =>
            _controllerApi.IsInitialized && (_certificateProvider.VpnCertificate is null || _certificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert) &&
            _tokenProvider.ClaimsToken is not null &&
            _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired && !TokenRenewalOngoingOrWaitingForMfa();

        private bool ShouldCheckNextCaCertificate() =>
            _controllerApi.IsInitialized && _tokenProvider.ClaimsToken is not null && _checkNextCaCertificate;

        /// <summary>
        /// Unlike most checks this does not need an initialized API; it needs the site not
        /// suspended, the claims token not Expired and the device-claims timer timed out.
        /// </summary>
        private bool ShouldUpdateDeviceClaims(Time time)
            => !_siteStatusProvider.Suspended &&
               _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
               _updateDeviceClaimsRetryTimer.HasTimedOut(time);

        public void ResetDeviceClaimUpdateTimer()
        {
            _updateDeviceClaimsRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive; // due at the next pass
        }

        private async Task InitiateTokenRenewalAsync()
        {
            // Set before awaiting, so checks made while the renewal prompt is pending already see
            // renewal in progress.
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
            // The callback returns the state machine to UpdateClaimsToken when the renewal
            // consumable invokes it.
            await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
        }

        /// <summary>
        /// Sequential executing statuses controlling the state-machine logic.
        /// </summary>
        private enum TokenUpdateStatus
        {
            NoUpdate,
            UpdateEntitlement,
            UpdateClaimsToken,
            StartTokenRenewal,
            TokenRenewalOngoing,
            RefreshClaimsToken,
            /// <summary>
            /// Entered by HandleLoginMfaAsync and left only through the callbacks of its
            /// consumable.
            /// </summary>
            WaitingForMfa
        }
    }
}
