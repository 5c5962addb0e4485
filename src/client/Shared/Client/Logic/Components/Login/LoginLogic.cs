/*
 * Runs the login flow, polled by the caller through ProcessAsync. Each call checks the retry
 * timer, then either collects a running handler task's result or chooses and starts a handler for
 * the next state. A NeedsProcessing result continues the same handler. Otherwise a handler for the
 * new state is created, and auto-login is tried before the interactive start. ProcessAsync returns
 * true only once the state reaches LoggingIn. Network address changes and auto-login cancellation
 * reset the retry timer, and Dispose unhooks both events.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui.Types;
using System.Net.NetworkInformation;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Login;

public class LoginLogic : IDisposable
{
    private readonly LoginData _loginData;
    private readonly Func<bool> _autoLoginEnabledProvider;
    private readonly LoginHandlerFactory _loginHandlerFactory;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly bool _isPlap;
    private readonly RetryTimer _loginRetryTimer;
    /// <summary>
    /// Allows one auto-login attempt at first. It is set again only when auto-login fails with an
    /// I/O error and was not cancelled, so such failures are retried on the timer.
    /// </summary>
    private bool _retryAutoLogin = true;
    /// <summary>
    /// Set by the cancel event and never cleared in this class. After it is set, auto-login is
    /// tried again only for PLAP.
    /// </summary>
    private bool _autoLoginCancelled;
    
    private LoginHandlerResult _loginResult;
    private ILoginHandler _handler;
    private Task<LoginHandlerResult> _loginTask;
    private readonly IActionCenter _actionCenter;

    public LoginLogic(
        LoginHandlerFactory loginHandlerFactory,
        IControllerLoginApi controllerLoginApi,
        LoginData loginData,
        IActionCenter actionCenter,
        Func<bool> autoLoginEnabledProvider,
        bool isPlap
    )
    {
        _loginData = loginData;
        _autoLoginEnabledProvider = autoLoginEnabledProvider;
        _loginHandlerFactory = loginHandlerFactory;
        _controllerLoginApi = controllerLoginApi;
        _actionCenter = actionCenter;
        _isPlap = isPlap;
        
        // The retry delay grows between 1 and 30 and starts inactive.
        _loginRetryTimer = new RetryTimerIncreasing((TimePassed)1d, (TimePassed)30d, RetryTimer.Behavior.Inactive);
        
        _actionCenter.OnAutoLoginCancelled += HandleAutoLoginCancelled;
        NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
    } 
    
    public void Dispose()
    {
        _actionCenter.OnAutoLoginCancelled -= HandleAutoLoginCancelled;
        NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
        _controllerLoginApi.CleanUp();
        _handler?.Dispose();
    }

    public async Task<bool> ProcessAsync(ErrorMessage logoutErrorMessage, bool removeCredentialsOnLogout, Time currentTime)
    {
        // While the retry delay runs, nothing happens and false is returned.
        if (!_loginRetryTimer.HasTimedOut(currentTime))
        {
            return false;
        }
        
        // A running task is polled, not waited on: an unfinished task returns false. A cancelled
        // task is dropped. Any other exception clears both task and result and propagates.
        if (_loginTask != null)
        {
            try
            {
                if (!_loginTask.IsCompleted)
                {
                    return false;
                }
                
                _loginResult = await _loginTask;
                _loginTask = null;
            }
            catch (TaskCanceledException)
            {
                _loginTask = null;
                return false;
            }
            catch
            {
                _loginTask = null;
                _loginResult = null;
                throw;
            }

            if (_loginResult == null)
            {
                return false;
            }
            return _loginResult.LoginState == LoginState.LoggingIn;
        }

        if (_loginResult?.LoginState == LoginState.NeedsProcessing && _handler == null)
        {
            // The user cancelled the auto-login, which dropped the handler: the login starts anew.
            _loginResult = null;
        }

        if (_loginResult?.LoginState == LoginState.NeedsProcessing)
        {
            // NeedsProcessing continues the current handler instead of creating a new one.
            _loginTask = _handler.ProcessAsync();
        }
        else
        {
            // PLAP never uses stored credentials. Otherwise they are used unless the logout asked
            // to remove them.
            if (_isPlap)
            {
                _loginData.UseStoredCredentials = false;
            }
            else 
            {
                _loginData.UseStoredCredentials = !removeCredentialsOnLogout;
            }
            _loginRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            
            // True means the previous result was LoggingIn. Otherwise PrepareNextTask has already
            // replaced the handler for the new state.
            if (PrepareNextTask(_loginData))
            {
                _loginRetryTimer.Reset();
                return true;
            }

            ErrorMessage errorMessage = null;
            // Auto-login runs while _retryAutoLogin allows it and was not cancelled, and on every
            // pass for PLAP.
            if ((_retryAutoLogin && ! _autoLoginCancelled) || _isPlap)
            {
                _retryAutoLogin = false;
                var (success, autoLoginErrorMessage) = await TryAutoLoginAsync();
                
                if (success)
                {
                    return true;
                }
                errorMessage = autoLoginErrorMessage;
            }

            // This is true again only after TryAutoLoginAsync hit an I/O error. The flow then
            // waits for the timer and retries instead of starting interactive login.
            if (_retryAutoLogin && !_autoLoginCancelled)
            {
                _loginRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                return false;
            }
            
            // An auto-login error takes precedence over the previous handler result's error.
            ErrorMessage error = errorMessage ?? _loginResult?.ErrorMessage;
            _actionCenter.CleanUp();
            _loginRetryTimer.Reset();
            _loginTask = StartNewLoginTaskAsync(error, logoutErrorMessage);
        }

        return false;
    }

    /// <summary>
    /// Example: with no previous result the state is Login, so the provider's handler is created.
    /// OnBoardingOtp gives the OTP handler. Any other state, such as Setup, gives a null handler,
    /// and StartNewLoginTaskAsync then completes with a null result that ProcessAsync reports as
    /// false.
    /// </summary>
    private bool PrepareNextTask(LoginData loginData)
    {
        var newState = _loginResult?.LoginState ?? LoginState.Login;

        if (newState == LoginState.LoggingIn)
        {
            return true;
        }

        _handler?.Dispose();
        _handler = GetHandler(loginData, newState);
        return false;
    }

    private Task<LoginHandlerResult> StartNewLoginTaskAsync(ErrorMessage errorMessage, ErrorMessage logoutErrorMessage)
    {
        if (_handler == null)
        {
            return Task.FromResult<LoginHandlerResult>(null);
        }

        return _isPlap ? _handler.StartAsync() : _handler.StartAsync(errorMessage, logoutErrorMessage);
    }

    /// <summary>
    /// A Setup result returns false with no error, and so does success with any state other than
    /// LoggingIn. An unsuccessful result passes on its error.
    /// </summary>
    private async Task<(bool success, ErrorMessage errorMessage)> TryAutoLoginAsync()
    {
        ErrorMessage errorMessage = null;
        
        try
        {
            var (success, newLoginResult) = await _handler.AutoLoginAsync(_autoLoginEnabledProvider());
            if (success)
            {
                switch (newLoginResult.LoginState)
                {
                    case LoginState.LoggingIn:
                        return (true, errorMessage);
                    case LoginState.Setup:
                        return (false, errorMessage);
                }
            }
            else
            {
                errorMessage = newLoginResult?.ErrorMessage;
            }
        }
        catch (IOErrorMessageException e)
        {
            errorMessage = e.ErrorMessage;
            if (!_autoLoginCancelled)
            {
                Log.Warn($"Autologin failed due to {e.Message}. Will Retry.");
                _retryAutoLogin = true;
            }
        }

        return (false, errorMessage);
    }

    private ILoginHandler GetHandler(LoginData loginData, LoginState newState)
    {
        return newState switch
        {
            LoginState.OnBoardingOtp => _loginHandlerFactory.CreateOnBoardingOtpLoginHandler(loginData),
            LoginState.Login => _loginHandlerFactory.CreateFromProvider(loginData),
            _ => null
        };
    }

    /// <summary>
    /// Guarded so that repeated events act only once. Dropping the handler lets ProcessAsync see
    /// NeedsProcessing with no handler and start a fresh login.
    /// </summary>
    private void HandleAutoLoginCancelled()
    {
        if (_autoLoginCancelled)
        {
            return;
        }
        
        _autoLoginCancelled = true;
        _actionCenter.CleanUp();
        _controllerLoginApi.CleanUp();
        _handler?.Dispose();
        _handler = null;
        _loginRetryTimer.Reset();
    }
    
    private void HandleNetworkAddressChanged(object sender, EventArgs eventArgs)
    {
        _loginRetryTimer.Reset();
    }
}
