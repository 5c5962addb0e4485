using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Resources;
using Shared.Client.Url;
using StreamJsonRpc;
using Xunit;

namespace Security.Tests.Session;

public class ProfileLinkTests
{
    [Fact]
    public void LinkWithJsonPartGivesControllerUrlAndProfileSettings()
    {
        var link = TempSetup.Link("""
            {"profileName":"Office","identityProviderName":"corp","caFingerprint":"AB12","nextCaFingerprint":"CD34",
             "spa":{"name":"k1","key":"secret","mode":"udp-tcp"}}
            """);

        var controllerUrl = UrlFormatter.ValidateControllerUrl(link, ["ffff"], out var config);

        Assert.Equal(new Uri("https://vpn.example.com:8443"), controllerUrl);
        Assert.Equal(("Office", "corp", "ab12", "cd34", "k1", "secret"), (config.ProfileName,
            config.IdentityProviderName, config.CaFingerprint, config.NextCaFingerprint, config.Spa?.Name, config.Spa?.Key));
    }

    // validateUrl: a known profile gives its name, a new link true, a bad one or one of a collective that configures
    // its profiles itself the error text.
    [Theory]
    [InlineData("""{"identityProviderName":"corp"}""", "Office")]
    [InlineData("https://other.example.com", "True")]
    [InlineData("https://", "DisplayMessages.InvalidControllerUrl")]
    [InlineData("ftp://vpn.example.com", "errorMessage.empowerLogin.unsupportedUrl")]
    [InlineData("""{"identityProviderName":"corp","caFingerprint":"AB12"}""", "errorMessage.empowerLogin.profilesControlledByAdmin")]
    public void ValidateUrlAnswersByLink(string link, string expected)
    {
        using var env = new TempSetup(approved: true);
        env.Setup.StoreProfile(TempSetup.Profile("Office", collective: "ab12"));
        var statusProvider = env.NewStatusProvider();
        var url = link.StartsWith('{') ? TempSetup.Link(link) : link;

        string answer;
        try
        {
            var result = new ValidateUrlContractLogic(new UrlContract { Url = url }).Process(null!, statusProvider)
                .GetResultObject();
            answer = result is ExistingProfileResultContract existing ? existing.Name! : result!.ToString()!;
        }
        catch (LocalRpcException e)
        {
            Assert.Equal(EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode, e.ErrorCode);
            answer = e.Message;
        }

        Assert.Equal(expected.Contains('.') ? I18NHelper.Localize(expected) : expected, answer);
    }
}
