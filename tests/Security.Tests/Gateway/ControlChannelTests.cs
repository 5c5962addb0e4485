using System.Text.Json;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Xunit;

namespace Security.Tests.Gateway;

/// <summary>
/// A site's control channel as the gateway logic opens it (ControlChannelFactory over the VPN driver's send-to),
/// with a fake driver playing the gateway.
/// </summary>
public class ControlChannelTests
{
    private sealed class FakeDriver : IVpnDriverControlChannelCommunication
    {
        public int? ErrorCode;
        public JsonElement LastRequest;
        public List<JsonElement> Sent { get; } = new();
        public bool Connected => true;
        public event ConnectionChangedDelegate? OnConnectionChanged { add { } remove { } }
        public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            LastRequest = contract.Message.RootElement.Clone();
            Sent.Add(LastRequest);
            var reply = ErrorCode is null ? "\"result\":true" : $"\"error\":{{\"code\":{ErrorCode},\"message\":\"no\"}}";
            Receive(contract.SiteId, $"{{\"jsonrpc\":\"2.0\",\"id\":{LastRequest.GetProperty("id")},{reply}}}");
        }

        public void Receive(string siteId, string message) =>
            OnControlChannelMessageReceived?.Invoke(siteId, JsonDocument.Parse(message).RootElement);

        public void SendToError(string siteId) => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    private static IControlChannelClient Open(FakeDriver driver, TokenProvider tokens, SiteStatusProvider provider) =>
        new ControlChannelFactory(7, "s1", "gw1", "s1", new VpnDriverControlChannelFactory(driver), null!, provider,
            tokens, new ClientAppSource("s1"), null!).CreateControlChannelClient(null!);

    private static bool WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) Thread.Sleep(10);
        return condition();
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData(0, typeof(SessionNotFoundException))] // log in again
    [InlineData(3, typeof(ClaimsTokenInvalidException))] // refresh the claims token once
    [InlineData(5, typeof(NewClaimsTokenRequiredException))]
    [InlineData(7, typeof(NewEntitlementTokenRequiredException))]
    [InlineData(9, typeof(InvalidDeviceClaimsException))]
    [InlineData(2, typeof(OperationFailedException))]
    public void GatewayErrorCodesBecomeTheExceptionsTheGatewayLogicActsOn(int? code, Type? expected)
    {
        var tokens = new TokenProvider();
        using var provider = SiteConfigTests.Provider(tokens, out _);
        var driver = new FakeDriver { ErrorCode = code };
        using var client = Open(driver, tokens, provider);

        var handler = client.BeginUpdateTokens(null!, null!, null!);

        Assert.True(WaitFor(handler.ResultCollected));
        Assert.Equal("update-tokens", driver.LastRequest.GetProperty("method").GetString());
        Assert.Equal(7, driver.LastRequest.GetProperty("params").GetProperty("version").GetInt32());
        if (expected is null)
        {
            Assert.True(handler.GetResult());
        }
        else
        {
            Assert.IsType(expected, Record.Exception(() => handler.GetResult()));
        }
    }

    // The JSON-RPC writer may hand two answers over in one write, as when two renewal notifications come at once.
    [Fact]
    public void MessagesWrittenTogetherGoToTheGatewayOneByOne()
    {
        var driver = new FakeDriver();
        using var channel = new VpnDriverControlChannel(driver, "s1");

        channel.SendMessage("{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":null}\n{\"jsonrpc\":\"2.0\",\"id\":2,\"result\":null}\n{\"jsonrpc\"");
        channel.SendMessage(":\"2.0\",\"id\":3,\"result\":null}\n");

        Assert.Equal([1, 2, 3], driver.Sent.Select(message => message.GetProperty("id").GetInt32()));
    }

    [Fact]
    public void SendToErrorForTheSiteClosesItsControlChannel()
    {
        var tokens = new TokenProvider();
        using var provider = SiteConfigTests.Provider(tokens, out _);
        var driver = new FakeDriver();
        using var client = Open(driver, tokens, provider);

        driver.SendToError("other-site");
        var handler = client.BeginUpdateTokens(null!, null!, null!);
        Assert.True(WaitFor(handler.ResultCollected));
        Assert.True(handler.GetResult());
        driver.SendToError("s1");

        Assert.True(WaitFor(() => client.Connection == Connection.Disconnected));
    }

    [Fact]
    public void GatewayConfigRelayRedeploysTheSiteWithTheNewGateways()
    {
        var tokens = new TokenProvider();
        using var provider = SiteConfigTests.Provider(tokens, out _);
        tokens.AuthorizationData = new AuthorizationData { Tokens = { SiteConfigTests.Token("s1") } };
        var before = provider.SiteConfig;
        var driver = new FakeDriver();
        using var client = Open(driver, tokens, provider);

        driver.Receive("s1", "{\"jsonrpc\":\"2.0\",\"method\":\"gateway-config-relay\",\"params\":" +
                             "{\"gateways\":[{\"name\":\"gw2\",\"hostname\":\"gw2.example:8443\",\"weight\":5}]}}");

        Assert.True(WaitFor(() => provider.SiteConfig != before));
        var gateway = Assert.Single(provider.SiteConfig.Sites[0].Gateways);
        Assert.Equal(("gw2", "gw2.example:8443", "dtls", 5), (gateway.Id, gateway.Address, gateway.Protocol, gateway.Weight));
    }
}
