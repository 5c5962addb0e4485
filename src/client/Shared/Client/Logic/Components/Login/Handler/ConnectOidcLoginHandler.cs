/*
 * Drives a login through an external OIDC identity provider, on top of the shared connect-login
 * flow. It preloads the stored refresh token, fetches provider details while no tokens are held,
 * then tries a controller login with the provider's tokens. If that fails, it creates a provider
 * handler and calls RenewToken, whose callback marks that the provider wants user input. The
 * fields _providerHandler, _tryProviderLogin, _switchUser and _blockRetry carry this state between
 * successive HandleInputAsync calls and decide which branch each call takes.
 */
using System;
using System.Threading.Tasks;

using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private ISecureStorage secureStorage;
        private ProviderHandlerFactory providerHandlerFactory;
        private OidcProvider provider;
        /// <summary>
        /// Lives from its creation in HandleInputAsync until success, failure, cancel or the
        /// RenewToken callback; while set and not blocked, new input goes to Retry instead of a new
        /// handler.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Set only by the RenewToken callback. While set, HandleCancel does nothing and the next
        /// HandleInputAsync goes straight to the closing branch at its end.
        /// </summary>
        private bool _tryProviderLogin;
        /// <summary>
        /// Remembers a switch-user request after the action's own flag is reset, so later Retry and
        /// RenewToken calls still receive it.
        /// </summary>
        private bool _switchUser;
        /// <summary>
        /// True while RenewToken runs and for about one second after it fails, so input in that
        /// window does not take the Retry path.
        /// </summary>
        private bool _blockRetry;

        public ConnectOidcLoginHandler(
            IActionCenter actionCenter,
            AppSettings appSettings,
            IControllerLoginApi controllerLoginApi,
            ISecureStorage secureStorage,
            ProviderHandlerFactory providerHandlerFactory,
            LoginData loginData,
            OidcProvider provider)
            : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {
            this.secureStorage = secureStorage;
            this.providerHandlerFactory = providerHandlerFactory;
            this.provider = provider;
        }

        /// <summary>
        /// Acts only while a provider login is under way and before the provider has called back.
        /// It drops the handler and asks for fresh input.
        /// </summary>
        protected override void HandleCancel(ExternalLoginAction action)
        {
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Preloads username and refresh token from secure storage, keyed by provider name. If the
        /// stored JSON is malformed, the FormatException is logged and action.Provider is also left
        /// unset.
        /// </summary>
        protected override void DefaultActionData(ExternalLoginAction action)
        {
            try
            {
                var refreshToken = OidcRefreshToken.CreateFromJson(secureStorage.FetchOidcRefreshToken(provider.Name));
                action.Username = refreshToken?.Username;
                action.Provider = provider.Name;
                provider.RefreshToken = refreshToken?.RefreshToken;
            }
            catch (FormatException)
            {
                Log.Warn("Stored RefreshToken not properly formatted.");
            }
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        /// <summary>
        /// Auto login needs both the caller's permission and the AutoSaml setting.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && AppSettings.AutoSaml;

        /// <summary>
        /// Overrides the base hook with no action, so error messages set by this handler stay on
        /// the action.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
            // intentionally left blank
        }

        /// <summary>
        /// Callers rethrow right after this, so the failure still propagates while the action is
        /// flagged for another automatic attempt.
        /// </summary>
        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action)
        {
            try
            {
                // Details are fetched only without tokens. Outside auto-login an IO error is
                // recorded and processing continues; other errors return at once with input
                // requested.
                if (!provider.HasTokens)
                {
                    var providerDetails = FetchProviderDetails();
                    provider.UpdateDetails(providerDetails);
                }
            }
            catch (IOErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
                return;
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to download additional provider details: '{e.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                RequestNewInput(action);
                return;
            }

            // Switch-user is one-shot on the action: the stored refresh token and username are
            // dropped, and the request is carried on in _switchUser.
            if (action.SwitchUser)
            {
                provider.RefreshToken = null;
                action.Username = null;
                secureStorage.RemoveOidcRefreshToken(provider.Name);
                _switchUser = action.SwitchUser;
                action.SwitchUser = false;
            }

            // Retry path: a handler exists, a login is in progress, the provider has not called
            // back, and no renewal is running or just failed.
            if (!_blockRetry && _providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
            {
                RequestNewInput(action);
                try
                {
                    ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"OIDC retry failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    RequestNewInput(action);
                }
                return;
            }
            Log.Debug($"providerHandler is null: {_providerHandler == null}");

            // Tries the controller login with current tokens first; a new provider handler is
            // created only if that fails and no handler or callback is pending.
            var isLoggedIn = await ValidateLoginAsync(action);
            if (!isLoggedIn && !_tryProviderLogin && _providerHandler == null)
            {
                // With an error already shown and no auto-login, the user must act again before
                // the provider is contacted.
                if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
                {
                    RequestNewInput(action);
                    return;
                }

                action.LoginInProgress = true;
                _providerHandler = providerHandlerFactory.CreateProviderHandler(provider);

                try
                {
                    // Blocks the Retry branch for the whole renewal, since HandleInputAsync may
                    // run again from the callback meanwhile.
                    _blockRetry = true;
                    isLoggedIn = _providerHandler.RenewToken(
                        () => HandleHandlerInput(action),
                        action.LiveAppInstance,
                        _switchUser,
                        AutoLoginOngoing);
                    // After a successful renewal the handler is released and the controller login
                    // is tried again with the new tokens. Only its failure falls through to the
                    // error path.
                    if (isLoggedIn)
                    {
                        _blockRetry = false;
                        CleanProviderHandler();
                        isLoggedIn = await ValidateLoginAsync(action);
                        if (isLoggedIn)
                        {
                            return;
                        }

                        action.LoginInProgress = false;
                    }

                    // Not awaited: the flag clears on the thread pool about 1000 ms later while
                    // this method goes on. Input arriving 500 ms after a failed renewal therefore
                    // starts no Retry.
                    Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);
                    // Without a refresh token there is no remembered account, so the username
                    // shown is cleared.
                    if (string.IsNullOrEmpty(provider.RefreshToken))
                    {
                        action.Username = null;
                    }
                }
                catch (IOErrorMessageException e)
                {
                    Log.Warn($"OIDC login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        HandleExceptionsThatCanBeRetried(action);
                        throw;
                    }

                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"OIDC login failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }

                // Every renewal outcome that did not return above ends by asking for new input,
                // with any error message set.
                RequestNewInput(action);
                return;
            }

            // Closing branch for a provider that asked for input. The attempt ends, a generic
            // message fills in if none is set, and the provider token is discarded.
            if (_tryProviderLogin)
            {
                action.LoginInProgress = false;
                action.Username = null;
                _tryProviderLogin = false;

                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                provider.DiscardToken(false);
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Callback passed to RenewToken. Setting the flag before releasing the handler makes the
        /// next HandleInputAsync skip both the Retry branch and the new-handler branch.
        /// </summary>
        private void HandleHandlerInput(ExternalLoginAction action)
        {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        /// <summary>
        /// Unlike CleanUp, leaves _tryProviderLogin as it is, so the callback state survives
        /// handler release.
        /// </summary>
        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Returns true when the login finishes as LoggingIn or OnBoardingOtp. Returns false
        /// without tokens or on error, storing the error on the action; during auto-login an IO
        /// error is rethrown instead.
        /// </summary>
        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            if (!provider.HasTokens)
            {
                Log.Debug("OIDC tokens missing, don't try logging in yet.");
                return false;
            }

            ErrorMessage errorMessage = null;

            try
            {
                await LoginAsync();
                Finish(LoginState.LoggingIn);
                return true;
            }
            catch (OnBoardingOtpException onBoardOtpException)
            {
                LoginData.OnBoardingOtpMessage = onBoardOtpException.OtpMessage;
                try
                {
                    // Recurses at most once: after provider.Username is filled from the exception,
                    // a second OnBoardingOtpException skips this branch. Example: empty provider
                    // username and exception username "a" set the username to "a" and retry; a
                    // repeat then goes to the seed.
                    if (!string.IsNullOrEmpty(onBoardOtpException.Username) && string.IsNullOrEmpty(provider.Username))
                    {
                        Log.Info("Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                        provider.Username = onBoardOtpException.Username;
                        return await ValidateLoginAsync(action);
                    }

                    // If creating the seed fails with an ErrorMessageException, the catch below
                    // turns it into a false result with that message.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return true;
                }
                catch (ErrorMessageException e)
                {
                    errorMessage = e.ErrorMessage;
                }
            }
            catch (IOErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }

                return false;
            }
            catch (ErrorMessageException e)
            {
                errorMessage = e.ErrorMessage;
            }

            // Reached only from the two ErrorMessageException catches, so the message replaces
            // whatever the action held.
            action.ErrorMessage = errorMessage;
            return false;
        }
    }
}
