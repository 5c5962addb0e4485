using System.Text.Json.Nodes;
using Xunit;

namespace Security.Tests.EndToEnd;

/// <summary>The desktop client's jobs as the UI drives them, against the controller and VPN driver stand-ins.</summary>
[Collection("EndToEnd")]
public class DesktopTests
{
    private static readonly TimeSpan LoginWait = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task ProfileLinkAndCredentialsConnectTheSiteAndLogoutReturnsToTheLogin()
    {
        await using var run = Running.Desktop();
        using var ui = await Ui.ConnectAsync(run);
        Assert.Equal("setup", (string?)(await ui.ModelAsync(_ => true))["view"]);
        Assert.Equal(-10, (int?)(await ui.CallAsync("validateUrl", "not a link"))["error"]?["code"]);

        await ui.CallAsync("verifyUserApproval");
        var profile = await ui.CallAsync("setProvidedUrl", run.Controller.ProfileLink);
        Assert.Equal(run.Controller.Config.ProfileName, (string?)profile["result"]?["name"]);
        await ui.ModelAsync(model => (string?)model["viewData"]?["loginView"]?["type"] == "credentials");
        await ui.CallAsync("loginCredentials", "user", "password", false, false);
        var connected = await ui.ModelAsync(Ui.Connected);
        Assert.Equal("user", (string?)connected["sessionDetails"]?["username"]);
        Assert.Equal(Running.Site, (string?)connected["viewData"]?["sites"]?[0]?["name"]);
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait));

        await ui.CallAsync("logout");
        await ui.ModelAsync(model => (string?)model["view"] == "login");
    }

    [Fact]
    public async Task WrongPasswordShowsTheErrorInTheLoginView()
    {
        await using var run = Running.Desktop();
        using var ui = await Ui.LoginViewAsync(run);

        await ui.CallAsync("loginCredentials", "user", "wrong", false, false);
        var login = await ui.ModelAsync(model => model["viewData"]?["loginView"]?["externalError"] is JsonObject);
        Assert.Equal("login", (string?)login["view"]);
        Assert.Contains("username and password", (string?)login["viewData"]!["loginView"]!["externalError"]!["message"]);
        Assert.Contains("POST /authentication 401", run.Controller.Requests);
    }

    [Fact]
    public async Task GatewayMessageIsShownUntilTheUserDismissesIt()
    {
        await using var run = Running.Desktop();
        using var ui = await Ui.ConnectedAsync(run);
        await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait);

        Assert.True(run.Vpnd.SendGatewayRequest(Running.Site, "display-message", new { message = "Hello from the gateway", actionIdentifier = "message-1" }));
        var shown = await ui.ModelAsync(model => model["viewData"]?["userActions"] is JsonArray { Count: > 0 });
        var action = shown["viewData"]!["userActions"]![0]!;
        Assert.Equal("displayMessage", (string?)action["type"]);
        Assert.Contains("Hello from the gateway", (string?)action["message"]);

        await ui.CallAsync("respondMessage", (string?)action["id"]);
        await ui.ModelAsync(model => model["viewData"]?["userActions"] is JsonArray { Count: 0 });
    }

    [Fact]
    public async Task SuspendDropsTheSitesAndResumeConnectsThemAgain()
    {
        await using var run = Running.Desktop();
        using var ui = await Ui.ConnectedAsync(run);

        await ui.CallAsync("suspendAsync");
        await ui.ModelAsync(model => (bool?)model["sessionDetails"]?["suspended"] == true);
        await run.UntilAsync(() => run.Vpnd.Sites.Count == 0);

        await ui.CallAsync("resume");
        await ui.ModelAsync(Ui.Connected);
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait));
    }

    [Fact]
    public async Task SessionRemovedByTheGatewayRenewsTheClaimsTokenWithTheHeldPasswordAndConnectsAgain()
    {
        await using var run = Running.Desktop();
        using var ui = await Ui.ConnectedAsync(run);
        await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait);

        Assert.True(run.Vpnd.SendGatewayRequest(Running.Site, "session-removed", new { reason = "revoked" }));
        await run.UntilAsync(() => run.Controller.Requests.Count(request => request == "POST /authentication 200") == 2);
        await ui.ModelAsync(model => Ui.Connected(model) && model["viewData"]?["userActions"] is JsonArray { Count: 0 });
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait));
    }

    [Fact]
    public async Task ReasonGivenForTheGatewayReachesItWithTheDeviceClaims()
    {
        await using var run = Running.Desktop();
        using var ui = await Ui.ConnectedAsync(run);
        await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait);

        Assert.True(run.Vpnd.SendGatewayRequest(Running.Site, "reason", new { message = "Why?", actionIdentifier = "reason-1", claimSuffix = "why" }));
        var asked = await ui.ModelAsync(model => model["viewData"]?["userActions"] is JsonArray { Count: > 0 });
        var action = asked["viewData"]!["userActions"]![0]!;
        Assert.Equal("reason", (string?)action["type"]);

        await ui.CallAsync("respondReason", (string?)action["id"], "maintenance");
        await run.UntilAsync(() => run.VpndLog.Any(line => line.StartsWith("<-") && line.Contains("update-tokens")));
    }
}
