using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public partial class ControllerLogic
    {
        /// <summary>
        /// One pass of the state machine: connects, keeps the tokens and certificates fresh, uploads logs and
        /// updates the device claims, as far as each step is due.
        /// </summary>
        private async Task InternalProcessAsync(Time currentTime)
        {
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                // The CA was not accepted last time; MigrateNextCaCertificate reconnects with the next one.
                _controllerApi.MigrateNextCaCertificate();
            }

            if (ShouldInitialize())
            {
                Shared.Debug.Log.Info($"Connecting to controller '{_controllerUrl}'.");
                _controllerApi.Initialize(_controllerUrl, _certificateProvider.CaCertificate);
            }

            if (_tokenUpdateStatus == TokenUpdateStatus.NoUpdate)
            {
                CheckTokenValidity();
            }

            if (ShouldRefreshClaimsToken())
            {
                RefreshClaimsToken();
            }

            if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
            {
                if (OnRefreshSelectedProfile?.Invoke() == true)
                {
                    return;
                }

                await InitiateTokenRenewalAsync();
            }

            if (ShouldUpdateClaimsToken())
            {
                await UpdateClaimsTokenAsync();
            }

            if (ShouldUpdateEntitlementToken())
            {
                UpdateEntitlementTokens();
            }

            if (ShouldUpdateVpnCertificate() && !_controllerApi.UpdateVpnCertificate())
            {
                Shared.Debug.Log.Warn($"VPN certificate could not be updated from controller '{_controllerUrl}'.");
            }

            if (ShouldCheckNextCaCertificate())
            {
                // Once per claims token, whatever the outcome.
                _checkNextCaCertificate = false;
                _certificateProvider.RetrieveNextCaCertificate(_controllerUrl, _controllerApi);
            }

            if (_tokenProvider.SendLogs is var (debugName, id, hostname, zipPath))
            {
                _tokenProvider.SendLogs = null;
                Shared.Debug.Log.Info($"Uploading logs requested by '{debugName}' to controller '{_controllerUrl}'.");
                _controllerApi.UploadLogs(id, hostname, zipPath);
            }

            if (ShouldUpdateDeviceClaims(currentTime))
            {
                _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
                await _controllerApi.StartScheduledDeviceClaimUpdateAsync();
            }
        }

        private void CheckTokenValidity()
        {
            switch (_tokenProvider.ClaimsTokenValidity)
            {
                case TokenValidity.NeedsRefresh:
                    _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
                    return;
                case TokenValidity.Expiring or TokenValidity.Expired:
                    UpdateOrRenewClaimsToken();
                    return;
            }

            // The gateways announce the expiry in time; this catches a token that expired without them.
            var claimsTokenExpiration = _tokenProvider.ClaimsToken?.Info.ExpirationTime;
            if (claimsTokenExpiration < DateTime.Now)
            {
                Shared.Debug.Log.Info($"Claims token expired at {claimsTokenExpiration}. Renewing it.");
                UpdateOrRenewClaimsToken();
                return;
            }

            if (_tokenProvider.EntitlementTokensValidity is TokenValidity.Expiring or TokenValidity.Expired)
            {
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
        }

        private void RefreshClaimsToken()
        {
            try
            {
                Shared.Debug.Log.Info($"Refreshing claims token at '{_controllerUrl}'.");
                _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
                _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
            }
            catch (Exception e) when (e is HttpUnauthorizedException or InvalidClaimsTokenException)
            {
                Shared.Debug.Log.Warn($"Claims token could not be refreshed: {e.Message}");
                UpdateOrRenewClaimsToken();
            }
        }

        private async Task UpdateClaimsTokenAsync()
        {
            InitializeProviderHandler();
            try
            {
                var authResponse = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider);
                _userActionLifeCycleLogic.TokenRenewalResult(null);
                HandleNewClaimsToken(authResponse);
            }
            catch (HttpPreconditionFailedException e)
            {
                var error = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);
                if (!error.OtpRequired)
                {
                    throw;
                }

                await HandleLoginMfaAsync(error);
            }
            catch (Exception e) when (e is HttpUnauthorizedException or CryptographicException)
            {
                Shared.Debug.Log.Warn($"Authentication at '{_controllerUrl}' failed while updating the claims token: {e.Message}");
                _identityProvider.DiscardToken(false); // the renewal PIN that failed: the user is asked again
                if (_identityProvider.RequireUiAction)
                {
                    _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
                    _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(e is CryptographicException ? e.Message : DisplayMessages.CredentialsFailed));
                }
                else
                {
                    OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.CredentialsFailed));
                }
            }
        }

        private void UpdateEntitlementTokens()
        {
            try
            {
                var authorizationData = _controllerApi.UpdateEntitlementTokens();
                if (authorizationData.Tokens.Count > 0)
                {
                    _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
                    _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
                    return;
                }

                Shared.Debug.Log.Warn($"No entitlement token received from controller '{_controllerUrl}'.");
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.NoEntitlementToken));
            }
            catch (InvalidClaimsTokenException e)
            {
                Shared.Debug.Log.Warn("Claims token was not accepted while updating the entitlement tokens: " + e.Message);
                UpdateOrRenewClaimsToken();
            }
            catch (HttpLicenseException)
            {
                Shared.Debug.Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.LicenseError));
            }
        }
    }
}
