/*
 * Runs the login flow shared by connect-style handlers. LoginAsync and FetchProviderDetails both
 * call Initialize first, which sets up the controller once under a lock, so subclasses need no
 * separate setup call. LoginAsync records onboarding OTP messages on the shared LoginData before
 * rethrowing, and turns I/O failures into an IOErrorMessageException. Dispose takes the same lock
 * as Initialize.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    protected readonly AppSettings AppSettings;
    protected readonly IControllerLoginApi LoginApi;
    protected readonly LoginData LoginData;
    private readonly AuthenticationDisplayMessages _displayMessages;

    protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi loginApi, LoginData loginData)
        : this(actionCenter, appSettings, loginApi, loginData, new AuthenticationDisplayMessages())
    {
    }

    /// <summary>
    /// Makes the check and the initialization in Initialize one atomic step, so concurrent callers
    /// set up the controller once, and Dispose cannot run midway through it.
    /// </summary>
    private readonly object _lock = new();

    protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
        IControllerLoginApi loginApi, LoginData loginData, AuthenticationDisplayMessages displayMessages) : base(actionCenter)
    {
        AppSettings = appSettings;
        LoginApi = loginApi;
        LoginData = loginData;
        _displayMessages = displayMessages;
    }


    protected async Task LoginAsync()
    {
        try
        {
            Initialize(LoginData);

            await LoginApi.LoginAsync(LoginData, _displayMessages);
        }
        catch (OnBoardingOtpException e)
        {
            // Stores the message on the shared LoginData before rethrowing, so it is there for any
            // code reading LoginData, not only for the catcher.
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            throw;
        }
        catch (System.IO.IOException)
        {
            // A separate exception type lets callers tell connection failures apart from other
            // error messages.
            throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection);
        }
    }


    protected ProviderNameObject FetchProviderDetails()
    {
        Initialize(LoginData);
        var providerName = LoginData.IdentityProvider.Name;
        return LoginApi.GetProviderDetails(providerName);
    }

    private void Initialize(LoginData loginData)
    {
        lock (_lock)
        {
            // Controller setup happens once; the out values it returns are discarded.
            if (LoginApi.IsControllerInitialized())
            {
                return;
            }

            LoginApi.InitializeController(loginData.ControllerUrl, null,
                loginData.IdentityProvider.Name, null, out _, out _,out _);
        }
    }

    protected IOtpSeed InitializeOnBoardingOtpSeed()
    {
        return LoginApi.InitializeOnBoardingOtpSeed();
    }

    public override void Dispose()
    {
        lock (_lock)
        {
            base.Dispose();
        }
    }
}
