using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
{
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly CredentialProvider _provider;

    public ConnectCredentialsLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage, ISettingsManager settingsManager, LoginData loginData, CredentialProvider provider)
        : base(actionCenter, appSettings, controllerLoginApi, loginData)
    {
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _provider = provider;
    }

    // Do nothing
    protected override void HandleCancel(CredentialsLoginAction action)
    {
    }

    protected override void DefaultActionData(CredentialsLoginAction action)
    {
        action.RememberMe = _provider.RememberMe;
        var credentials = _secureStorage.FetchCredentials(_settingsManager.Profile);
        action.Username = credentials?.Username;
        action.Password = credentials?.SecurePassword;
        action.UseStoredCredentials = LoginData.UseStoredCredentials;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        var hasCredentials = _secureStorage.HasCredentials(_settingsManager.Profile);
        // && binds tighter than ||: service mode auto-logins even without stored credentials, web
        // mode needs only stored credentials, otherwise RememberMe and allowAutoLogin are also
        // required.
        return _settingsManager.IsService || _settingsManager.IsWeb && hasCredentials || 
               hasCredentials && allowAutoLogin && _provider.RememberMe;
    }

    protected override void RemoveErrorMessages(CredentialsLoginAction action)
    {
    }

    protected override async Task HandleInputAsync(CredentialsLoginAction action)
    {
        var username = action.Username;
        // Takes a private clone and disposes the action's password, so the action no longer holds
        // it after input is handled; the using disposes the clone when this method returns.
        using var password = action.Password?.Clone() ?? SecureBytes.Empty;
        action.Password?.Dispose();

        // Handle empty input credentials, this happens if no saved credentials exists or 
        // if the user is trying to save empty credentials.
        if (string.IsNullOrEmpty(username) || (!action.UseStoredCredentials && password.Length == 0))
        {
            Log.Debug("No credentials provided.");
            action.ErrorMessage =
                new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);

            RequestNewInput(action, false);
            return;
        }

        // If we are using saved credentials, populate the credentials from secure storage.
        var loginPassword = action.UseStoredCredentials
            ? _secureStorage.FetchCredentials(_settingsManager.Profile)?.SecurePassword
            : password;
        // Credentials gets a clone rather than password itself, which is disposed at method exit.
        // A missing stored password becomes an empty one.
        var credentials = new Credentials(username, loginPassword?.Clone() ?? new SecureBytes(Array.Empty<byte>()));
        _provider.Credentials = credentials;

        try
        {
            await LoginAsync();

            // Settings are stored only after a successful login, so a failed attempt leaves the
            // remembered credentials unchanged.
            StoreSettings(action, credentials);

            // Reaching this point, we are logged in.
            Finish(LoginState.LoggingIn);
        }
        catch (OnBoardingOtpException e)
        {
            LoginData.OnBoardingOtpMessage = e.OtpMessage;

            // An onboarding OTP request still counts as accepted credentials, so settings are
            // stored before seed initialization, which may fail.
            StoreSettings(action, credentials);

            try
            {
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();

                Finish(LoginState.OnBoardingOtp);
            }
            catch (ErrorMessageException error)
            {
                // Continue and show the onboarding error returned from initializing the onboarding session.
                action.ErrorMessage = error.ErrorMessage;
                RequestNewInput(action, false);
            }
        }
        catch (IOErrorMessageException e)
        {
            if (AutoLoginOngoing)
            {
                // If an AutoLogin process is (still) ongoing, the CredentialsLoginAction
                // -object is reused when asking for input below. This means the _properties_
                // of the action object are _mutated_ below to give the user alternatives on
                // how to proceed with the connection process.
                action.ErrorMessage = e.ErrorMessage;
                action.AutoLoginOngoing = true;
                RequestNewInput(action, true);
                // Rethrown so the auto-login caller also sees the failure, after the reused action
                // has been re-requested.
                throw;
            }
            // in login error message to the user and stay on the Connect Action.
            action.ErrorMessage = e.ErrorMessage;
            RequestNewInput(action, false);
        }
        catch (ErrorMessageException error)
        {
            // in login error message to the user and stay on the Connect
            // Action.
            action.ErrorMessage = error.ErrorMessage;
            RequestNewInput(action, false);
        }
    }

    private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
    {
        // Service mode never changes RememberMe or stored credentials.
        if (_settingsManager.IsService)
        {
            return;
        }

        if (LoginData.ForceKeepMeSignedIn is not null)
        {
            // Show defers to the user's checkbox; any other value keeps the current setting.
            _provider.RememberMe = LoginData.ForceKeepMeSignedIn switch
            {
                Toggle.Enabled => true,
                Toggle.Disabled => false,
                Toggle.Show => action.RememberMe,
                _ => _provider.RememberMe,
            };
        }
        else
        {
            _provider.RememberMe = action.RememberMe;
        }

        // The provider is updated before credentials are stored or removed.
        AppSettings.Setup.UpdateIdentityProvider(_provider);

        // Store or remove the credentials from secure storage.
        if (_provider.RememberMe)
        {
            _secureStorage.StoreCredentials(credentials, _settingsManager.Profile);
        }
        else
        {
            // Turning RememberMe off also removes credentials stored earlier for this profile.
            _secureStorage.RemoveCredentials(_settingsManager.Profile);
        }
    }
}
