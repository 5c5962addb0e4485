/*
 * Holds one session's login handler factory, controller login API and action center, and passes
 * them into each LoginLogic it creates. SessionLogicFactory builds one per session, so every
 * LoginLogic from it shares that session's objects; only the login data, the auto-login check and
 * keepActionData vary per call.
 */
using System;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Factory
{
    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;
        private readonly ControllerLoginApi _controllerLoginApi;
        private readonly IActionCenter _actionCenter;

        public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory, ControllerLoginApi controllerLoginApi,
            IActionCenter actionCenter)
        {
            _loginHandlerFactory = loginHandlerFactory;
            _controllerLoginApi = controllerLoginApi;
            _actionCenter = actionCenter;
        }

        /// <summary>
        /// autoLoginEnabledProvider is a delegate, so LoginLogic reads the auto-login state
        /// whenever it calls it rather than receiving a value fixed here.
        /// </summary>
        public LoginLogic Create(LoginData loginData, Func<bool> autoLoginEnabledProvider, bool keepActionData = false)
        {
            return new LoginLogic(_loginHandlerFactory, _controllerLoginApi, loginData, _actionCenter,
                autoLoginEnabledProvider, keepActionData);
        }
    }
}
