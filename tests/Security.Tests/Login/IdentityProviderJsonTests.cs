using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Utility.Json;
using Xunit;

namespace Security.Tests.Login;

public class IdentityProviderJsonTests
{
    [Theory]
    [InlineData("Credentials", typeof(CredentialProvider))]
    [InlineData("Certificate", typeof(CertificateProvider))]
    [InlineData("Saml", typeof(SamlProvider))]
    [InlineData("Oidc", typeof(OidcProvider))]
    public void ProviderStoredInTheProfileIsReadBackAsTheSameKindWithoutItsSecrets(string type, Type kind)
    {
        var provider = IdentityProvider.CreateDefaultProviderFromContract(new ProviderNameObject
        {
            Id = Guid.NewGuid(), Name = "Company", Type = type, RedirectUrl = "https://idp/saml",
            AuthUrl = "https://idp/auth", TokenUrl = "https://idp/token", ClientId = "client-1", Scope = "openid email"
        });
        switch (provider)
        {
            case CredentialProvider credentials: credentials.Credentials = new Credentials("alice", "s3cret"); credentials.RememberMe = true; break;
            case SamlProvider saml: saml.Token = "s3cret"; break;
            case OidcProvider oidc: (oidc.IdToken, oidc.AccessToken, oidc.RefreshToken) = ("s3cret", "s3cret", "s3cret"); break;
            case CertificateProvider certificate: certificate.SecureCertificate = new SecureCertificate { Id = "AB12", Name = "alice" };
                certificate.SignedData = new SignedData { Data = "s3cret", Signature = "s3cret", Certificate = "s3cret" }; break;
        }

        var json = new Profile("Work", new ControllerUrl(new Uri("https://controller.example"), null), "ab", provider).ToJsonString();
        var read = json.ToProfileSafe()?.IdentityProvider;

        Assert.IsType(kind, read);
        Assert.DoesNotContain("s3cret", json);
        Assert.Equal((provider.Id, provider.Name, provider.Type), (read.Id, read.Name, read.Type));
        Assert.Equal(provider.ToJson(), read.ToJson());
    }
}
