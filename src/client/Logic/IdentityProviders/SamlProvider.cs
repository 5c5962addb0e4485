using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// SAML through the browser: the identity provider posts the SAMLResponse to the local listener.
    /// </summary>
    public class SamlProvider : IdentityProvider
    {
        public const string ProviderType = "Saml";

        [JsonIgnore]
        public override string Type => ProviderType;

        /// <summary>
        /// Where the browser starts the login.
        /// </summary>
        [JsonPropertyName("redirectUrl")]
        public string? RedirectUrl { get; set; }

        /// <summary>
        /// The SAMLResponse (base64) received from the browser.
        /// </summary>
        [JsonIgnore]
        public string? Token { get; set; }

        public override void DiscardToken(bool all = true)
        {
            Token = null;
            if (all)
            {
                Username = null;
            }
        }

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi loginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectSamlLoginHandler(actionCenter, appSettings, loginApi, providerHandlerFactory,
                loginData, this);
        }
    }
}
