using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Xunit;

namespace Security.Tests.Controller;

public class TokenParserTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ClaimsTokenIsReadWithAndWithoutDeflate(bool deflate)
    {
        var raw = Jwt.Create("{\"jti\":\"c1\",\"exp\":2000000000,\"username\":\"alice\",\"distinguishedName\":\"CN=alice,OU=local\"}", deflate);

        var token = TokenParser.ParseClaimsToken(raw);

        Assert.Equal(raw, token.Token);
        Assert.Equal(("c1", "alice", "CN=alice,OU=local"), (token.Info.TokenId, token.Info.Username, token.Info.DistinguishedName));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(2000000000).LocalDateTime, token.Info.ExpirationTime);
    }

    [Fact]
    public void EntitlementTokenIsReadWithItsSiteAndEntitlements()
    {
        var raw = Jwt.Create("{\"jti\":\"e1\",\"exp\":2000000000,\"allocatedIpv4\":\"10.0.0.2\",\"site\":{\"id\":\"s-id\",\"name\":\"HQ\"," +
                             "\"gateways\":[{\"name\":\"gw\",\"host\":\"gw.example\",\"vpnProtocol\":1,\"weight\":5}],\"apiVersion\":3}," +
                             "\"entitlements\":[{\"name\":\"web\",\"policyNames\":[\"p\"],\"appShortcuts\":[{\"name\":\"wiki\",\"url\":\"https://wiki\"}]}]}", true);

        var token = TokenParser.ParseEntitlementToken(raw);

        Assert.Equal(raw, token.Raw);
        Assert.Equal(("e1", "10.0.0.2"), (token.TokenInfo.TokenId, token.TokenInfo.AllocatedIpv4));
        Assert.Equal(("HQ", 3), (token.SiteInfo.Name, token.SiteInfo.ApiVersion));
        Assert.Equal(("gw.example", ConnectionHandshake.Dtls, 5), (token.SiteInfo.Gateways[0].Host, token.SiteInfo.Gateways[0].VpnProtocol, token.SiteInfo.Gateways[0].Weight));
        Assert.Equal("HQ", token.SiteEntitlements.Name);
        Assert.Equal("https://wiki", Assert.Single(token.SiteEntitlements.Entitlements).AppShortcuts[0].Url);
    }

    [Theory]
    [InlineData("not-a-jwt")]
    [InlineData("e30.e30.")] // {} : no exp
    [InlineData("eyJ6aXAiOiJERUYifQ.e30.")] // zip:DEF over a payload that is not DEFLATE
    public void BrokenClaimsTokenIsInvalid(string raw)
    {
        Assert.Throws<InvalidClaimsTokenException>(() => TokenParser.ParseClaimsToken(raw));
    }
}
