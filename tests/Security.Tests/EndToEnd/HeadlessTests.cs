using Xunit;

namespace Security.Tests.EndToEnd;

/// <summary>The headless service's jobs as the configurator drives them, against the controller and VPN driver stand-ins.</summary>
[Collection("EndToEnd")]
public class HeadlessTests
{
    [Fact]
    public async Task SendConfigConnectsTheSiteAndRemoveConfigWaitsForConfigurationAgain()
    {
        await using var run = Running.Headless();
        using var configurator = await Configurator.ConnectAsync(run);
        Assert.Equal("Waiting for configuration", (string?)(await configurator.CallAsync("get-status"))?["status"]);

        var sent = await configurator.CallAsync("send-config", new { profileLink = run.Controller.ProfileLink, username = "user", password = "password" });
        Assert.True((bool?)sent?["success"]);
        var status = await configurator.StatusAsync("Connected");
        Assert.Equal(Running.Site, (string?)status["siteDetails"]?[0]?["name"]);
        Assert.True((bool?)status["siteDetails"]?[0]?["connected"]);
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, TimeSpan.FromSeconds(5)));

        Assert.True((bool?)(await configurator.CallAsync("remove-config"))?["success"]);
        await configurator.StatusAsync("Waiting for configuration", "No profiles configured.");
        await run.UntilAsync(() => run.Vpnd.Sites.Count == 0);
    }

    [Fact]
    public async Task LogoutSignsOutAtTheControllerAndTheServiceSignsInAgain()
    {
        await using var run = Running.Headless();
        using var configurator = await Configurator.ConnectAsync(run);
        await configurator.CallAsync("send-config", new { profileLink = run.Controller.ProfileLink, username = "user", password = "password" });
        await configurator.StatusAsync("Connected");

        await configurator.CallAsync("logout");
        await run.UntilAsync(() => run.Controller.Requests.Count(request => request == "POST /authentication 200") == 2);
        Assert.Contains("POST /logout 200", run.Controller.Requests);
        await configurator.StatusAsync("Connected");
    }
}
