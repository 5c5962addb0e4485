using System.Text.Json;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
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
        public string? Result = "true"; // null: the gateway does not answer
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
            if (ErrorCode is null && Result is null)
            {
                return;
            }

            var reply = ErrorCode is null ? $"\"result\":{Result}" : $"\"error\":{{\"code\":{ErrorCode},\"message\":\"no\"}}";
            Receive(contract.SiteId, $"{{\"jsonrpc\":\"2.0\",\"id\":{LastRequest.GetProperty("id")},{reply}}}");
        }

        public void Receive(string siteId, string message) =>
            OnControlChannelMessageReceived?.Invoke(siteId, JsonDocument.Parse(message).RootElement);

        public void SendToError(string siteId) => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    private sealed class DeviceClaims : IDeviceClaimsTokenConsumer
    {
        public event DeviceClaimsUpdated? DeviceClaimsUpdated { add { } remove { } }
        public DeviceClaimsToken DeviceClaimsToken { get; } = new();
    }

    private static ControlChannelFactory Factory(FakeDriver driver, TokenProvider tokens, SiteStatusProvider provider) =>
        new(7, "s1", "gw1", "s1", new VpnDriverControlChannelFactory(driver), null!, provider, tokens, new ClientAppSource("s1"), null!);

    private static IControlChannelClient Open(FakeDriver driver, TokenProvider tokens, SiteStatusProvider provider) =>
        Factory(driver, tokens, provider).CreateControlChannelClient(null!);

    /// <summary>The site's gateway logic, as the site logic creates it.</summary>
    private static GatewayLogic Gateway(FakeDriver driver, TokenProvider tokens, SiteStatusProvider provider) =>
        new("s1", "gw1", "s1", Factory(driver, tokens, provider), tokens, new DeviceClaims(),
            new RetryTimer(1, RetryTimer.Behavior.Inactive), new RetryTimer(3, RetryTimer.Behavior.Inactive));

    /// <summary>Processes the gateway logic until the condition holds.</summary>
    private static bool ProcessUntil(GatewayLogic gateway, Func<bool> condition) =>
        WaitFor(() => { gateway.Process(Time.GetTimeInSecondsSinceStart()); return condition(); });

    private static ClaimsToken Claims() => new("claims", new ClaimsTokenInfo { TokenId = "claims-1" });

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

    [Fact]
    public void RequestThatFailsOtherwiseGivesItsCause()
    {
        var tokens = new TokenProvider();
        using var provider = SiteConfigTests.Provider(tokens, out _);
        var driver = new FakeDriver { Result = "\"yes\"" }; // not the expected boolean
        using var client = Open(driver, tokens, provider);

        var handler = client.BeginUpdateTokens(null!, null!, null!);

        Assert.True(WaitFor(handler.ResultCollected));
        Assert.NotNull(Assert.IsType<OperationFailedException>(Record.Exception(() => handler.GetResult())).InnerException);
    }

    [Fact]
    public void ControlChannelDisposedTwiceStaysQuiet()
    {
        var channel = new VpnDriverControlChannel(new FakeDriver(), "s1");

        channel.Dispose();

        Assert.Null(Record.Exception(channel.Dispose));
    }

    // A login that cannot be sent yet (no claims token, or an expired entitlement token being renewed) is sent once the
    // token arrives, not replaced by an update of the tokens.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LoginWaitingForATokenIsSentWhenTheTokenArrives(bool entitlementExpired)
    {
        var tokens = new TokenProvider();
        using var provider = SiteConfigTests.Provider(tokens, out _);
        tokens.AuthorizationData = new AuthorizationData { Tokens = { SiteConfigTests.Token("s1", expires: entitlementExpired ? DateTime.Now.AddHours(-1) : DateTime.Now.AddHours(1)) } };
        tokens.ClaimsToken = entitlementExpired ? Claims() : null;
        var driver = new FakeDriver();
        using var gateway = Gateway(driver, tokens, provider);

        gateway.Process(Time.GetTimeInSecondsSinceStart());
        Assert.False(gateway.IsConnected);
        Assert.Empty(driver.Sent);
        if (entitlementExpired)
        {
            tokens.AuthorizationData = new AuthorizationData { Tokens = { SiteConfigTests.Token("s1", expires: DateTime.Now.AddHours(1)) } };
        }
        else
        {
            tokens.ClaimsToken = Claims();
        }

        Assert.True(ProcessUntil(gateway, () => gateway.IsConnected));
        Assert.Equal(["login"], driver.Sent.Select(request => request.GetProperty("method").GetString()));
    }

    [Fact]
    public void GatewayWhoseConnectionIsLostIsNotConnectedWhileItLogsInAgain()
    {
        var tokens = new TokenProvider();
        using var provider = SiteConfigTests.Provider(tokens, out _);
        tokens.AuthorizationData = new AuthorizationData { Tokens = { SiteConfigTests.Token("s1", expires: DateTime.Now.AddHours(1)) } };
        tokens.ClaimsToken = Claims();
        var driver = new FakeDriver();
        using var gateway = Gateway(driver, tokens, provider);
        Assert.True(ProcessUntil(gateway, () => gateway.IsConnected));

        driver.Result = null; // the second login stays unanswered
        driver.SendToError("s1");

        Assert.True(ProcessUntil(gateway, () => driver.Sent.Count == 2));
        Assert.False(gateway.IsConnected);
    }
}
