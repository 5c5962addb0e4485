using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Ssl.Exceptions;
using Shared.Vpn;
using Xunit;

namespace Security.Tests.Gateway;

public class SiteConfigTests
{
    internal static EntitlementToken Token(string site, string? spaKey = null, DateTime expires = default) => new($"raw-{site}",
        new EntitlementTokenInfo { TokenId = $"token-{site}", AllocatedIpv4 = "10.0.0.2", ExpirationTime = expires },
        new EntitlementSiteInfo
        {
            Id = $"id-{site}", Name = site, SpaKey = spaKey, ApiVersion = 1,
            Gateways = { new GatewayInfo { Name = "gw1", Host = "gw1.example:443", VpnProtocol = ConnectionHandshake.Dtls, Weight = 1 } }
        }, null!);

    internal static SiteStatusProvider Provider(TokenProvider tokens, out CertificateProvider certificates)
    {
        certificates = new CertificateProvider(null!, tokens, null!);
        return new SiteStatusProvider(tokens, certificates);
    }

    [Fact]
    public void SiteConfigStaysTheSameInstanceUntilTokensOrCertificatesChange()
    {
        var tokens = new TokenProvider();
        using var provider = Provider(tokens, out var certificates);
        var published = new List<SiteConfig>();
        provider.OnSiteConfigUpdated += published.Add;

        tokens.AuthorizationData = new AuthorizationData { Tokens = { Token("s1") } };
        var first = provider.SiteConfig;
        tokens.AuthorizationData = new AuthorizationData { Tokens = { Token("s1") } };
        provider.UpdateSiteConfig();
        Assert.Same(first, provider.SiteConfig);

        certificates.CaCertificate = "CA2";
        Assert.NotSame(first, provider.SiteConfig);
        Assert.Equal("CA2", provider.SiteConfig.CaCertificate);

        tokens.AuthorizationData = new AuthorizationData { Tokens = { Token("s1"), Token("s2") } };
        Assert.Equal(["s1", "s2"], provider.SiteConfig.Sites.Select(site => site.Name));
        Assert.Equal(3, published.Count);
        Assert.Same(provider.SiteConfig, published[^1]);
    }

    [Fact]
    public void SiteGoingDownIsReportedOnceSoItsGatewayLogsInAgain()
    {
        using var provider = Provider(new TokenProvider(), out _);
        var down = new List<string>();
        provider.OnVpndDisconnected += down.Add;
        static Sites Sites(string a, string b) => new(new()
            { ["a"] = new SiteStatus { Status = a }, ["b"] = new SiteStatus { Status = b } });

        provider.Sites = Sites("up", "disconnected");
        provider.Sites = Sites("disconnected", "disconnected");
        provider.SetAllSitesDisconnected();

        Assert.Equal(["a"], down);
        Assert.True(provider.GetSitesOnChange(out var sites));
        Assert.Equal(SiteState.Disconnected, sites.Statuses["a"].SiteState);
        Assert.False(provider.GetSitesOnChange(out _));
    }

    [Theory]
    [InlineData(VpnErrorCode.BadServerCertificate, typeof(CertificateInvalidException))] // the controller login tries the next CA
    [InlineData(VpnErrorCode.DnsLookupFailed, typeof(DnsNotResolvedException))]
    [InlineData(VpnErrorCode.ConnectionFailed, typeof(SslConnectException))]
    public void NativeConnectErrorsBecomeTheExceptionsTheCallersHandle(VpnErrorCode code, Type expected)
    {
        var exception = code.ToException();

        Assert.IsType(expected, exception);
        Assert.True(exception is not CertificateInvalidException invalid || invalid.InvalidCa);
    }
}
