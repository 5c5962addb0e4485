/*
 * Runs a SAML login for an external login action in repeated HandleInputAsync passes. When no
 * token is held, it first fetches provider details for the redirect URL. It then either retries a
 * running provider handler, validates the login against the controller, or creates a provider
 * handler to renew the token. The handler's callback sets _tryProviderLogin, so the next pass
 * treats the validation result as the end of that attempt. The _providerHandler and
 * _tryProviderLogin fields carry this state between passes, and CleanUp resets both.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        /// <summary>
        /// Creates the provider handler that starts each new token renewal.
        /// </summary>
        private ProviderHandlerFactory ProviderHandlerFactory { get; }

        private SamlProvider Provider { get; }

        /// <summary>
        /// Non-null only while a token renewal is running; CleanProviderHandler disposes it and
        /// sets it to null.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Set by the provider callback and cleared in the final branch of HandleInputAsync or in
        /// CleanUp; while set, cancel requests are ignored.
        /// </summary>
        private bool             _tryProviderLogin;

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // A cancel during the validation that follows the provider callback is ignored, so
            // that validation can finish.
            if (_tryProviderLogin)
            {
                return;
            }
            if (!action.LoginInProgress)
            {
                return;
            }
            CleanProviderHandler();
            action.LoginInProgress = false;
            RequestNewInput(action, allowAutoLogin: false);
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            action.Provider = Provider.Name;
        }

        /// <summary>
        /// Unlike CleanProviderHandler, this also clears _tryProviderLogin, fully resetting the
        /// attempt state.
        /// </summary>
        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        /// <summary>
        /// Auto-login needs both the caller's permission and the AutoSaml setting; for example,
        /// (true, false) returns false.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        /// <summary>
        /// Left empty, so no error message is removed here.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {

        }

        /// <summary>
        /// Flags the action for auto-login and asks for input with auto-login allowed; every caller
        /// rethrows afterwards.
        /// </summary>
        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, allowAutoLogin: true);
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action)
        {
            try
            {
                // Provider details are fetched only when no token is held, because only a new
                // renewal needs the redirect URL.
                if (string.IsNullOrEmpty(Provider.Token))
                {
                    var providerDetails = FetchProviderDetails();
                    Provider.RedirectUrl = providerDetails.RedirectUrl;
                }
            }
            catch (IOErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
                // Outside auto-login, an IO failure keeps the error on the action but does not
                // return, so processing continues.
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
                RequestNewInput(action, allowAutoLogin: false);
                return;
            }
            catch (Exception e)
            {
                Log.Warn("Failed to download additional provider details: '" + e.Message + "'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError, 0);
                RequestNewInput(action, allowAutoLogin: false);
                return;
            }

            // A running handler with the login still in progress and no callback yet means input
            // came in again, so the SAML handler is retried instead of started anew. The cast
            // expects the factory to have built a SamlHandler.
            if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
            {
                RequestNewInput(action, allowAutoLogin: false);
                try
                {
                    ((SamlHandler)_providerHandler).Retry(Provider, action.LiveAppInstance);
                }
                catch (ErrorMessageException ex)
                {
                    Log.Warn($"SAML retry failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;
                    RequestNewInput(action, allowAutoLogin: false);
                }
                return;
            }

            // Because of the && short-circuit, validation runs only when no handler exists.
            var newLogin = _providerHandler == null && !await ValidateLoginAsync(action);

            if (newLogin && !_tryProviderLogin)
            {
                // An error left by validation ends the pass before any provider handler is
                // created.
                if (action.ErrorMessage.HasError())
                {
                    RequestNewInput(action, allowAutoLogin: false);
                    return;
                }

                action.LoginInProgress = true;

                _providerHandler = ProviderHandlerFactory.CreateProviderHandler(Provider, isRemedy: false);
                try
                {
                    // RenewToken receives HandleSamlHandlerInput as its callback, which starts the
                    // next pass.
                    _providerHandler.RenewToken(() => HandleSamlHandlerInput(action), action.LiveAppInstance, isDeviceAuthorization: false, AutoLoginOngoing);
                }
                catch (IOErrorMessageException ex)
                {
                    Log.Warn($"SAML login failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        action.AutoLoginOngoing = true;
                        RequestNewInput(action, allowAutoLogin: true);
                        throw;
                    }
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException ex)
                {
                    Log.Warn($"SAML login failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                // Input is requested after every renewal attempt, whether it started or failed.
                RequestNewInput(action, allowAutoLogin: false);
            }
            else if (_tryProviderLogin)
            {
                action.LoginInProgress = false;
                _tryProviderLogin = false;

                // A specific error from validation is kept; only when none exists is the generic
                // contact-your-administrator message shown.
                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new ErrorMessage(
                        DisplayMessages.PleaseContactYourAdministrator,
                        0);
                }
                CleanProviderHandler();

                // Discarding the token leaves it empty, so the next attempt fetches provider
                // details again.
                Provider.DiscardToken(false);
                RequestNewInput(action, allowAutoLogin: false);
            }
        }

        /// <summary>
        /// Called by the provider handler when it ends. Because _tryProviderLogin is set and the
        /// handler is cleared, the next pass runs validation and then reaches the final branch.
        /// </summary>
        private void HandleSamlHandlerInput(ExternalLoginAction action)
        {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, allowAutoLogin: true);
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Returns true once Finish has moved the state to LoggingIn or OnBoardingOtp. Otherwise it
        /// returns false, usually with an ErrorMessage set on the action. An IO failure during
        /// auto-login is rethrown instead.
        /// </summary>
        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            try
            {
                await LoginAsync();
                Finish(LoginState.LoggingIn);
                return true;
            }
            catch (HttpSeeOtherException)
            {
                // Handled inside of the Login Command
                return false;
            }
            catch (OnBoardingOtpException onBoardingOtpException)
            {
                LoginData.OnBoardingOtpMessage = onBoardingOtpException.OtpMessage;

                try
                {
                    // The single retry is bounded: after Provider.Username is filled, another
                    // OnBoardingOtpException takes the else branch.
                    if (!string.IsNullOrEmpty(onBoardingOtpException.Username) && string.IsNullOrEmpty(Provider.Username))
                    {
                        Log.Info($"Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        Provider.Username = onBoardingOtpException.Username;
                        return await ValidateLoginAsync(action);
                    }
                    else
                    {
                        LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();

                        Finish(LoginState.OnBoardingOtp);
                        return true;
                    }
                }
                catch (ErrorMessageException e)
                {
                    action.ErrorMessage = e.ErrorMessage;
                }
            }
            catch (IOErrorMessageException ex)
            {
                // During auto-login the failure is set up for a retry and then rethrown, so the
                // caller does not treat it as a plain failed login.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = ex.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, allowAutoLogin: true);
                    throw;
                }
                action.ErrorMessage = ex.ErrorMessage;
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
            }

            return false;
        }

        /// <summary>
        /// The SAML provider and factory are held for the handler's lifetime; the other
        /// dependencies are passed to the base login handler.
        /// </summary>
        public ConnectSamlLoginHandler(
            IActionCenter actionCenter,
            AppSettings appSettings,
            IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory,
            LoginData loginData,
            SamlProvider provider)
            : base(actionCenter, appSettings, controllerLoginApi, loginData)
        {
            ProviderHandlerFactory = providerHandlerFactory;
            Provider = provider;
        }
    }
}
