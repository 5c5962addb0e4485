using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Security.Tests.EndToEnd;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Spa;
using Shared.Proxy;
using Shared.Vpn;
using Vpnd;
using Xunit;

namespace Security.Tests.Gateway;

/// <summary>
/// The Lite client's driver (ProxyVpnDriver) over the proxy device, with the gateway tunnel stand-in. The device keeps
/// its proxy settings in static fields, so these tests run one at a time.
/// </summary>
[Collection("EndToEnd")]
public class ProxyDriverTests
{
    private sealed class Recorder
    {
        public readonly List<(string Site, SiteStatus Status)> Statuses = new();
        public readonly List<bool> Connections = new();
        public readonly List<(VpnErrorCode Code, string Message)> Errors = new();
        public readonly List<string> ControlChannelErrors = new();
        public readonly List<JsonNode> Messages = new();

        public Recorder(ProxyVpnDriver driver)
        {
            driver.OnSiteStatusChanged += (sites, _, _) => { lock (this) Statuses.AddRange(sites.Statuses.Select(pair => (pair.Key, pair.Value))); };
            driver.OnConnectionChanged += connected => { lock (this) Connections.Add(connected); };
            driver.OnError += (code, message) => { lock (this) Errors.Add((code, message)); };
            driver.OnControlChannelErrorReceived += site => { lock (this) ControlChannelErrors.Add(site); };
            driver.OnControlChannelMessageReceived += (_, message) => { lock (this) Messages.Add((JsonNode)message); };
        }

        public bool Has(string site, string status, VpnErrorCode error = VpnErrorCode.None)
        {
            lock (this) return Statuses.Any(s => s.Site == site && s.Status.Status == status && s.Status.VpnErrorCode == error);
        }
    }

    /// <summary>
    /// Gateways' tunnel ends with a CA of their own, which also issued the client certificate: what the controller hands
    /// out in a real deployment.
    /// </summary>
    private sealed class Gateways : IDisposable
    {
        public readonly GatewayTunnelStandIn StandIn;
        public readonly string CaPem, ClientP12;

        public Gateways()
        {
            using var key = ECDsa.Create();
            var request = new CertificateRequest($"CN=Test CA {Guid.NewGuid()}", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            var gateway = Issue(ca, "CN=gateway");
            (CaPem, ClientP12) = (ca.ExportCertificatePem(), Convert.ToBase64String(Issue(ca, "CN=user,OU=local").Export(X509ContentType.Pkcs12, "")));
            StandIn = new GatewayTunnelStandIn(() => gateway, certificate =>
            {
                using var chain = new X509Chain();
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.CustomTrustStore.Add(ca);
                return chain.Build(certificate);
            });
        }

        public void Dispose() => StandIn.Dispose();

        private static X509Certificate2 Issue(X509Certificate2 ca, string subject)
        {
            using var key = ECDsa.Create();
            using var certificate = new CertificateRequest(subject, key, HashAlgorithmName.SHA256)
                .Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), RandomNumberGenerator.GetBytes(8));
            using var withKey = certificate.CopyWithPrivateKey(key);
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        }
    }

    private static ProxyVpnDevice Device() => Device(Running.FreePort(), Running.FreePort());

    private static ProxyVpnDevice Device(int proxyPort, int pacPort) => new(null, "localhost", (ushort)proxyPort, (ushort)pacPort);

    /// <summary>The device's PAC script, once its PAC server listens.</summary>
    private static string Pac(int proxyPort, int pacPort)
    {
        using var http = new HttpClient();
        var pac = "";
        Assert.True(WaitFor(() =>
        {
            try
            {
                pac = http.GetStringAsync($"http://localhost:{pacPort}/sdp_proxy_pac_{proxyPort}.pac").Result;
                return true;
            }
            catch (AggregateException)
            {
                return false;
            }
        }));
        return pac;
    }

    /// <summary>How often the PAC script names the network's address.</summary>
    private static int Rules(string pac, string network) => pac.Split($"\"{network.Split('/')[0]}\"").Length - 1;

    /// <summary>A gateway's control packet with its IPv4 routes (subtype 5) or excluded routes (10), uncompressed.</summary>
    private static byte[] RoutesPacket(byte subtype, params string[] routes)
    {
        var data = routes.SelectMany(route => new[] { (byte)4, byte.Parse(route.Split('/')[1]) }
            .Concat(IPAddress.Parse(route.Split('/')[0]).GetAddressBytes())).ToArray();
        return [250, subtype, 0, (byte)(1 + data.Length), 0, .. data];
    }

    /// <summary>The site, whose gateway the stand-in serves on a free port.</summary>
    private static Site Site(string name, Gateways gateways, params List<string> routes) =>
        new(name, "100.64.0.10", null!, [new Shared.Client.Logic.Components.Gateway.Types.Gateway($"gw-{name}",
                gateways.StandIn.Listen(name, $"gw-{name}", "127.0.0.1:0"), "tls", 1)],
            new List<ConnectionBroker>(), false, routes, [], new SpaConfigWithMode(null!, "none"));

    private static SiteConfig Config(Gateways gateways, params Site[] sites) => new(sites.ToList(), gateways.ClientP12, gateways.CaPem, null!, false);

    private static VpnDriverControlChannelMessageContract Login(string site) => new()
        { Id = "staticid", SiteId = site, Message = JsonDocument.Parse("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"login\",\"params\":{}}") };

    private static bool WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) Thread.Sleep(20);
        return condition();
    }

    [Fact]
    public void DeployedSiteComesUpCarriesItsControlChannelAndCloseEndsTheTunnel()
    {
        using var gateway = new Gateways();
        using var driver = new ProxyVpnDriver(Device());
        var recorder = new Recorder(driver);
        var config = Config(gateway, Site("s1", gateway));

        driver.Connect();
        driver.SynchronizeSiteConfig(config);
        Assert.True(WaitFor(() => recorder.Has("s1", "up")));
        Assert.Equal("gw-s1", recorder.Statuses.Last(s => s.Status.Status == "up").Status.GatewayName);
        driver.SendControlChannelMessage(Login("s1"));
        Assert.True(WaitFor(() => recorder.Messages.Count == 1));
        Assert.Equal(1, (int?)recorder.Messages[0]["id"]); // the gateway's answer (an error: the login has no tokens)
        driver.SynchronizeSiteConfig(config);
        Assert.True(WaitFor(() => !driver.OutOfSync));
        Assert.Equal(1, gateway.StandIn.OpenedTunnels("s1")); // the same configuration is not deployed again

        driver.Close();
        Assert.Equal([true, false], recorder.Connections);
        Assert.True(WaitFor(() => gateway.StandIn.OpenTunnels("s1") == 0));
        Assert.Equal("disconnected", recorder.Statuses[^1].Status.Status);
        Assert.True(recorder.Has("s1", "up")); // the statuses handed on do not change afterwards
        Assert.Contains("s1", recorder.ControlChannelErrors);
    }

    [Fact]
    public void ControlMessageForASiteWithoutTunnelGivesTheControlChannelError()
    {
        using var gateway = new Gateways();
        using var driver = new ProxyVpnDriver(Device());
        var recorder = new Recorder(driver);

        driver.SendControlChannelMessage(Login("s1")); // nothing deployed yet
        Assert.Equal(["s1"], recorder.ControlChannelErrors);
        driver.Connect();
        driver.SynchronizeSiteConfig(Config(gateway, Site("s1", gateway)));
        Assert.True(WaitFor(() => recorder.Has("s1", "up")));
        driver.SendControlChannelMessage(Login("s2")); // not in the deployment
        Assert.Equal("s2", recorder.ControlChannelErrors[^1]);
        driver.Close();
        var errors = recorder.ControlChannelErrors.Count;
        driver.SendControlChannelMessage(Login("s1")); // logged out
        Assert.Equal(errors + 1, recorder.ControlChannelErrors.Count);
        Assert.Empty(recorder.Messages);
    }

    [Fact]
    public void SiteWhoseGatewayIsNotTrustedIsReportedOnceAsDriverError()
    {
        using var gateway = new Gateways();
        using var untrusted = new Gateways();
        using var driver = new ProxyVpnDriver(Device());
        var recorder = new Recorder(driver);

        driver.Connect();
        driver.SynchronizeSiteConfig(Config(gateway, Site("s1", gateway), Site("s2", untrusted)));
        Assert.True(WaitFor(() => recorder.Has("s1", "up") && recorder.Has("s2", "disconnected", VpnErrorCode.BadServerCertificate)));
        Assert.True(WaitFor(() => !driver.OutOfSync)); // the device reconnects closed tunnels once deployed
        gateway.StandIn.Down("s1"); // s1 reconnects: more statuses, with s2's error still in them
        gateway.StandIn.Up("s1");
        Assert.True(WaitFor(() => gateway.StandIn.OpenedTunnels("s1") == 2 && recorder.Statuses.Count(s => s.Site == "s1" && s.Status.Status == "up") == 2));
        driver.Close();

        Assert.Equal([VpnErrorCode.BadServerCertificate], recorder.Errors.Select(error => error.Code));
        Assert.Contains("s2", recorder.Errors[0].Message);
    }

    [Theory]
    [InlineData("gw.example", "gw.example", 443)]
    [InlineData("127.0.0.1:8444", "127.0.0.1", 8444)]
    [InlineData("[::1]:8444", "::1", 8444)]
    public void GatewayAddressBecomesTheDeploymentsHostAndPort(string address, string host, int port)
    {
        var site = new Site("s1", "100.64.0.10", null!, [new Shared.Client.Logic.Components.Gateway.Types.Gateway("gw1", address, "tls", 1)],
            new List<ConnectionBroker>(), false, ["10.0.0.0/8"], [], new SpaConfigWithMode(null!, "none"));

        var deployment = JsonNode.Parse(SiteConfigToDeploy.ToDeploymentJson(new SiteConfig([site], "p12", "ca", null!, false)))!;

        var gateway = deployment["sites"]![0]!["gateways"]![0]!;
        Assert.Equal((host, port, "gw1"), ((string?)gateway["hostname"], (int?)gateway["port"], (string?)gateway["id"]));
        Assert.Equal("10.0.0.0/8", (string?)deployment["sites"]![0]!["routes"]![0]);
    }

    [Fact]
    public void DeploymentWhoseOnlySiteIsNotTrustedEnds()
    {
        using var gateway = new Gateways();
        using var untrusted = new Gateways();
        using var driver = new ProxyVpnDriver(Device());
        var recorder = new Recorder(driver);

        driver.Connect();
        driver.SynchronizeSiteConfig(Config(gateway, Site("s1", untrusted)));

        Assert.True(WaitFor(() => recorder.Has("s1", "disconnected", VpnErrorCode.BadServerCertificate)));
        Assert.True(WaitFor(() => !driver.OutOfSync));
        driver.Close();
    }

    // New tokens give a new site configuration with the same deployment: it is not deployed again, and the first
    // deployment is still connecting.
    [Fact]
    public void DeploymentStaysOutOfSyncUntilItsSiteConnectsWhenTheSameDeploymentComesAgain()
    {
        using var gateway = new Gateways();
        using var driver = new ProxyVpnDriver(Device());
        var recorder = new Recorder(driver);
        var site = Site("s1", gateway);
        gateway.StandIn.Down("s1");

        driver.Connect();
        driver.SynchronizeSiteConfig(Config(gateway, site));
        Assert.True(WaitFor(() => recorder.Has("s1", "disconnected", VpnErrorCode.ConnectionFailed)));
        driver.SynchronizeSiteConfig(Config(gateway, site));
        Thread.Sleep(1000);
        Assert.True(driver.OutOfSync);

        gateway.StandIn.Up("s1");
        Assert.True(WaitFor(() => recorder.Has("s1", "up") && !driver.OutOfSync));
        driver.Close();
    }

    [Fact]
    public void JsonRpcMessageInFragmentsIsHandedOnWhole()
    {
        var device = Device();
        var messages = new List<JsonNode>();
        device.OnControlChannelMessageReceived += (_, message) => messages.Add((JsonNode)message);
        var site = new VpnProxySite(new VpnSite { Name = "s1" }, device);
        var json = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"method\":\"display-message\",\"params\":{\"message\":\"Hello from the gateway\"}}");

        static byte[] Fragment(byte[] payload, int start, int length)
        {
            var remaining = payload.Length - start - length;
            return [250, 8, 0, (byte)(6 + length), 7, 0, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining,
                .. payload.AsSpan(start, length)];
        }

        foreach (var fragment in new[] { Fragment(json, 0, json.Length - 3), Fragment(json, json.Length - 3, 3) })
        {
            site.HandleControlPacket(fragment, fragment.Length, true);
        }

        Assert.Equal("Hello from the gateway", (string?)Assert.Single(messages)["params"]!["message"]);
    }

    [Fact]
    public void DynamicRoutesThatAreAlsoConfiguredLeaveTheConfiguredOnesAsTheyAre()
    {
        var (proxyPort, pacPort) = (Running.FreePort(), Running.FreePort());
        var device = Device(proxyPort, pacPort);
        var site = new VpnProxySite(new VpnSite
        {
            Name = "s1", Ip4 = "100.64.0.10", Routes = ["10.1.0.0/16"], ExcludedRoutes = ["10.1.5.0/24"], EntitlementBasedRouting = true
        }, device);
        device.AddSiteRoute(site.ProxySiteId, "10.1.0.0/16"); // as the site's connection registers them
        device.AddSiteExcludedRoute(site.ProxySiteId, "10.1.5.0/24");
        void Receive(byte[] packet) => site.HandleControlPacket(packet, packet.Length, true);

        Receive(RoutesPacket(5, "10.1.0.0/16", "10.2.0.0/16"));
        Receive(RoutesPacket(10, "10.1.5.0/24"));
        var pac = Pac(proxyPort, pacPort);
        Assert.Equal((1, 1, 1), (Rules(pac, "10.1.0.0/16"), Rules(pac, "10.2.0.0/16"), Rules(pac, "10.1.5.0/24")));

        Receive(RoutesPacket(5));
        Receive(RoutesPacket(10));
        pac = Pac(proxyPort, pacPort);
        Assert.Equal((1, 0, 1), (Rules(pac, "10.1.0.0/16"), Rules(pac, "10.2.0.0/16"), Rules(pac, "10.1.5.0/24")));
    }

    [Fact]
    public void DynamicExcludedRoutesStayAfterTheSiteReconnects()
    {
        using var gateway = new Gateways();
        var (proxyPort, pacPort) = (Running.FreePort(), Running.FreePort());
        var device = Device(proxyPort, pacPort);
        using var driver = new ProxyVpnDriver(device);
        var recorder = new Recorder(driver);
        var site = new Site("s1", "100.64.0.10", null!, [new Shared.Client.Logic.Components.Gateway.Types.Gateway("gw-s1",
                gateway.StandIn.Listen("s1", "gw-s1", "127.0.0.1:0"), "tls", 1)],
            new List<ConnectionBroker>(), true, ["10.1.0.0/16"], [], new SpaConfigWithMode(null!, "none"));

        driver.Connect();
        driver.SynchronizeSiteConfig(Config(gateway, site));
        Assert.True(WaitFor(() => recorder.Has("s1", "up") && !driver.OutOfSync));
        var packet = RoutesPacket(10, "10.1.5.0/24");
        device.GetProxySiteByVpnId(1).HandleControlPacket(packet, packet.Length, true); // the first gateway of a new device
        Assert.Equal(1, Rules(Pac(proxyPort, pacPort), "10.1.5.0/24"));
        gateway.StandIn.Down("s1");
        gateway.StandIn.Up("s1");

        Assert.True(WaitFor(() => gateway.StandIn.OpenedTunnels("s1") == 2 && Rules(Pac(proxyPort, pacPort), "10.1.5.0/24") == 1));
        driver.Close();
    }
}
