using System;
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
    /// An identity provider of the controller, stored inside the profile. The JSON discriminator "type" is the
    /// controller's provider type; secrets are never serialized.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(CredentialProvider), CredentialProvider.ProviderType)]
    [JsonDerivedType(typeof(CertificateProvider), CertificateProvider.ProviderType)]
    [JsonDerivedType(typeof(SamlProvider), SamlProvider.ProviderType)]
    [JsonDerivedType(typeof(OidcProvider), OidcProvider.ProviderType)]
    public abstract class IdentityProvider
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        /// <summary>
        /// The controller's provider type; serialized as the discriminator.
        /// </summary>
        [JsonIgnore]
        public abstract string Type { get; }

        /// <summary>
        /// Renewing the claims token needs the user (password, certificate PIN or the browser): the provider holds
        /// nothing to sign in again with. SAML and OIDC need the browser.
        /// </summary>
        [JsonIgnore]
        public virtual bool RequireUiAction => true;

        /// <summary>
        /// The user name known before the login; it keys the on-boarding cookie.
        /// </summary>
        [JsonIgnore]
        public virtual string? Username { get; set; }

        /// <summary>
        /// Drops the secrets used for one login. With <paramref name="all"/> false the long-lived ones stay.
        /// </summary>
        public abstract void DiscardToken(bool all = true);

        public abstract ILoginHandler CreateLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi loginApi, ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData);

        public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
        {
            IdentityProvider provider;
            switch (contract.Type)
            {
                case SamlProvider.ProviderType:
                    provider = new SamlProvider { RedirectUrl = contract.RedirectUrl };
                    break;
                case OidcProvider.ProviderType:
                    var oidcProvider = new OidcProvider();
                    oidcProvider.UpdateDetails(contract);
                    provider = oidcProvider;
                    break;
                case CertificateProvider.ProviderType:
                    provider = new CertificateProvider { CertificatePriorities = contract.CertificatePriorities };
                    break;
                default:
                    provider = new CredentialProvider();
                    break;
            }

            provider.Id = contract.Id;
            provider.Name = contract.Name;
            return provider;
        }
    }
}
