using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// Username and password (local database, LDAP, RADIUS).
    /// </summary>
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        public const string ProviderType = "Credentials";

        [JsonIgnore]
        public override string Type => ProviderType;

        [JsonPropertyName("rememberMe")]
        public bool RememberMe { get; set; }

        /// <summary>
        /// Kept in memory for the login, the renewal and the OTP that sends the password.
        /// </summary>
        [JsonIgnore]
        public Credentials? Credentials { get; set; }

        [JsonIgnore]
        public override string? Username => Credentials?.Username;

        [JsonIgnore]
        public override bool RequireUiAction => Credentials == null;

        public override void DiscardToken(bool all = true)
        {
            if (all)
            {
                Credentials = null;
            }
        }

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi loginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectCredentialsLoginHandler(actionCenter, appSettings, loginApi, secureStorage,
                settingsManager, loginData, this);
        }
    }
}
