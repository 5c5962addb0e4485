using Shared.Client.App;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class ProviderHandlerFactory
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ExternalAuthenticationHandler _externalAuthenticationHandler;
        private readonly AppSettings _appSettings;

        public ProviderHandlerFactory(ISecureStorage secureStorage,
            ExternalAuthenticationHandler externalAuthenticationHandler, AppSettings appSettings,
            ISettingsManager settingsManager)
        {
            _secureStorage = secureStorage;
            _externalAuthenticationHandler = externalAuthenticationHandler;
            _appSettings = appSettings;
        }

        /// <summary>
        /// A remedy always asks the user: no refresh token, and the identity provider asks for the login again.
        /// </summary>
        public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool isRemedy = false)
        {
            return provider switch
            {
                SamlProvider samlProvider => new SamlHandler(samlProvider, _externalAuthenticationHandler, _appSettings),
                OidcProvider oidcProvider => new OidcHandler(oidcProvider, _secureStorage,
                    _externalAuthenticationHandler, _appSettings, isRemedy),
                _ => new ProviderHandler(provider)
            };
        }
    }
}
