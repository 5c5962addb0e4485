/*
 * Builds login handlers from dependencies that are injected once and shared by every handler it
 * creates. For normal logins the identity provider in the login data picks the handler; for OTP
 * on-boarding the runtime type of the on-boarding seed does. Only the FIDO2 on-boarding handler
 * receives the FIDO2 handler.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler.Factory;

public class LoginHandlerFactory
{
    private readonly ProviderHandlerFactory providerHandlerFactory;
    private readonly IActionCenter actionCenter;
    private readonly AppSettings appSettings;
    private readonly ISettingsManager settingsManager;
    private readonly ISecureStorage secureStorage;
    private readonly ControllerLoginApi controllerLoginApi;
    /// <summary>
    /// Passed on only to the FIDO2 on-boarding handler, never to provider-created handlers.
    /// </summary>
    private readonly Fido2Handler fido2Handler;

    public LoginHandlerFactory(ProviderHandlerFactory providerHandlerFactory, IActionCenter actionCenter, AppSettings appSettings, ISettingsManager settingsManager, ISecureStorage secureStorage, ControllerLoginApi controllerLoginApi, Fido2Handler fido2Handler)
    {
        this.providerHandlerFactory = providerHandlerFactory;
        this.actionCenter = actionCenter;
        this.appSettings = appSettings;
        this.settingsManager = settingsManager;
        this.secureStorage = secureStorage;
        this.controllerLoginApi = controllerLoginApi;
        this.fido2Handler = fido2Handler;
    }

    public ILoginHandler CreateFromProvider(LoginData loginData)
    {
        // The provider object decides which concrete handler to build, so adding a provider needs
        // no change here.
        return loginData.IdentityProvider.CreateLoginHandler(actionCenter, appSettings, controllerLoginApi, providerHandlerFactory, settingsManager, secureStorage, loginData);
    }

    /// <summary>
    /// Will create a ConnectLoginHandler for on-boarding OTP based on what type of seed the login response contains.
    /// </summary>
	public ConnectLoginHandler<Ui.ProviderActions.OnBoardingOtpAction> CreateOnBoardingOtpLoginHandler(LoginData loginData)
	{
        // These are type patterns, so a null seed or any unlisted seed type falls through to the
        // generic OTP handler.
        return loginData.OnBoardingOtpSeed switch
        {
            PushOtp => new OnboardingOtpPushLoginHandler(actionCenter, appSettings, controllerLoginApi, loginData),
            FIDO2Otp => new OnboardingOtpFido2LoginHandler(actionCenter, appSettings, controllerLoginApi, fido2Handler, loginData),
            _ => new OnboardingOtpLoginHandler(actionCenter, appSettings, controllerLoginApi, loginData)
        };
    }
}
