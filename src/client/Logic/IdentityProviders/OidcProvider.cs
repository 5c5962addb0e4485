using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.IdentityProviders
{
    /// <summary>
    /// OpenID Connect through the browser (authorization code with PKCE) or a stored refresh token.
    /// </summary>
    public class OidcProvider : IdentityProvider
    {
        public const string ProviderType = "Oidc";

        [JsonIgnore]
        public override string Type => ProviderType;

        /// <summary>
        /// The authorization endpoint, or the issuer when no token endpoint is given (then both endpoints come
        /// from the issuer's discovery document).
        /// </summary>
        [JsonPropertyName("authUrl")]
        public string? AuthUrl { get; set; }

        [JsonPropertyName("tokenUrl")]
        public string? TokenUrl { get; set; }

        [JsonPropertyName("clientId")]
        public string? ClientId { get; set; }

        [JsonPropertyName("scope")]
        public string? Scope { get; set; }

        /// <summary>
        /// Kept in the secure storage, not in the profile.
        /// </summary>
        [JsonIgnore]
        public string? RefreshToken { get; set; }

        [JsonIgnore]
        public string? IdToken { get; set; }

        [JsonIgnore]
        public string? AccessToken { get; set; }

        [JsonIgnore]
        public bool HasTokens => !string.IsNullOrEmpty(IdToken);

        public void UpdateDetails(ProviderNameObject details)
        {
            AuthUrl = details.AuthUrl;
            TokenUrl = details.TokenUrl;
            ClientId = details.ClientId;
            Scope = details.Scope;
        }

        public override void DiscardToken(bool all = true)
        {
            IdToken = null;
            AccessToken = null;
            if (all)
            {
                RefreshToken = null;
                Username = null;
            }
        }

        public override ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi loginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
        {
            return new ConnectOidcLoginHandler(actionCenter, appSettings, loginApi, secureStorage,
                providerHandlerFactory, loginData, this);
        }
    }
}
