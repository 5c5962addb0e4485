using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Shared.Base.Stream;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Communication.Rpc;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Ssl;
using Shared.Vpn;
using Xunit;

namespace Security.Tests.Gateway;

/// <summary>
/// The client's VPN driver connection (VpnDriverCommunication over TcpTextCommunicationFactory) against a fake
/// driver that reads and writes JSON lines.
/// </summary>
public class VpnDriverWireTests
{
    /// <summary>Connects the client's driver connection to a fake driver and reads the "hello" it sends first.</summary>
    private static (VpnDriverCommunication Communication, TextLineStreamToMessageCommunication Vpnd) Connect()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var communication = new VpnDriverCommunication(new TcpTextCommunicationFactory((IPEndPoint)listener.LocalEndpoint));
        communication.Connect();
        var socket = listener.AcceptSocket();
        listener.Stop();
        socket.ReceiveTimeout = 5000;
        var vpnd = new TextLineStreamToMessageCommunication(new SocketCommunication(socket, 5, "vpnd"));
        Assert.Equal("hello", JsonDocument.Parse(vpnd.ReadMessage()).RootElement.GetProperty("method").GetString());
        return (communication, vpnd);
    }

    [Fact]
    public async Task DeployCarriesTheSiteConfigurationUnderTheDriversNames()
    {
        var tokens = new TokenProvider();
        using var provider = SiteConfigTests.Provider(tokens, out var certificates);
        certificates.CaCertificate = "CA";
        tokens.AuthorizationData = new AuthorizationData
            { Tokens = { SiteConfigTests.Token("s1", spaKey: "secret"), SiteConfigTests.Token("s2") } };
        var (communication, vpnd) = Connect();

        var deploy = Task.Run(() => communication.Deploy(provider.SiteConfig));
        var request = JsonDocument.Parse(vpnd.ReadMessage()).RootElement;
        vpnd.SendMessage($"{{\"jsonrpc\":\"2.0\",\"id\":{request.GetProperty("id")},\"result\":true}}\n");
        await deploy.WaitAsync(TimeSpan.FromSeconds(2));
        communication.Close();

        Assert.Equal("deploy", request.GetProperty("method").GetString());
        var config = request.GetProperty("params");
        Assert.Equal("staticid", config.GetProperty("id").GetString());
        Assert.Equal("CA", config.GetProperty("ca").GetString());
        Assert.True(config.TryGetProperty("p12", out _));
        var site = config.GetProperty("sites")[0];
        Assert.Equal("s1", site.GetProperty("name").GetString());
        Assert.Equal("10.0.0.2", site.GetProperty("allocated-ipv4").GetString());
        foreach (var name in new[] { "allocated-ipv6", "connection-brokers", "entitlement-based-routing", "routes", "excluded-routes" })
        {
            Assert.True(site.TryGetProperty(name, out _), name);
        }

        var gateway = site.GetProperty("gateways")[0];
        Assert.Equal(("gw1", "gw1.example:443", "dtls", 1), (gateway.GetProperty("id").GetString(),
            gateway.GetProperty("address").GetString(), gateway.GetProperty("protocol").GetString(), gateway.GetProperty("weight").GetInt32()));
        var spa = site.GetProperty("spa");
        Assert.Equal(("udp-tcp", "id-s1", "secret"),
            (spa.GetProperty("mode").GetString(), spa.GetProperty("name").GetString(), spa.GetProperty("key").GetString()));
        Assert.Equal("none", config.GetProperty("sites")[1].GetProperty("spa").GetProperty("mode").GetString());
    }

    [Fact]
    public async Task LogLevelTheDriverRejectsIsNotTakenAsSet()
    {
        var (communication, vpnd) = Connect();

        var setLogLevel = Task.Run(() => communication.SetLogLevel(LogLevel.Debug));
        var request = JsonDocument.Parse(vpnd.ReadMessage()).RootElement;
        vpnd.SendMessage($"{{\"jsonrpc\":\"2.0\",\"id\":{request.GetProperty("id")},\"error\":{{\"code\":1,\"message\":\"invalid level\"}}}}\n");

        await Assert.ThrowsAsync<RpcException>(() => setLogLevel.WaitAsync(TimeSpan.FromSeconds(2)));
        communication.Close();
        Assert.Equal("setloglevel", request.GetProperty("method").GetString());
    }

    [Fact]
    public async Task StatusFromTheDriverBecomesSiteStates()
    {
        var (communication, vpnd) = Connect();
        var received = new TaskCompletionSource<(Sites Sites, string Ip4)>();
        communication.OnSiteStatusChanged += (sites, ip4, _) => received.TrySetResult((sites, ip4));

        vpnd.SendMessage("{\"jsonrpc\":\"2.0\",\"method\":\"status\",\"params\":{\"id\":\"staticid\",\"sites\":{" +
                         "\"a\":{\"status\":\"up\",\"gw-id\":\"gw1\",\"nat-mode\":\"relay\"}," +
                         "\"b\":{\"status\":\"pending\",\"gw-id\":\"gw2\"}," +
                         "\"c\":{\"status\":\"disconnected\",\"gw-id\":\"gw3\",\"error\":5}},\"ip4\":\"10.0.0.2\"}}\n");
        var (sites, ip4) = await received.Task.WaitAsync(TimeSpan.FromSeconds(2));
        communication.Close();

        Assert.Equal("10.0.0.2", ip4);
        Assert.Equal([SiteState.Up, SiteState.Pending, SiteState.Disconnected],
            new[] { "a", "b", "c" }.Select(site => sites.Statuses[site].SiteState));
        Assert.Equal(("gw1", "relay"), (sites.Statuses["a"].GatewayName, sites.Statuses["a"].NatMode));
        Assert.Equal(VpnErrorCode.BadClientCertificate, sites.Statuses["c"].VpnErrorCode);
    }
}
