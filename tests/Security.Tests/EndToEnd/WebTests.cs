using System.Buffers.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Security.Tests.EndToEnd;

/// <summary>The web client's job as the browser's UI drives it, against the controller and VPN driver stand-ins.</summary>
[Collection("EndToEnd")]
public class WebTests
{
    [Fact]
    public async Task BrowsersOsGoesIntoTheClaimsAndStoredSettingsHandedBackLogInAgain()
    {
        await using var run = Running.Web();
        using var ui = await Ui.ConnectAsync(run);
        await ui.CallAsync("systemInformation", "en-US", "Ubuntu 24.04", "web-device-1", new { name = "Firefox" }, "web.example.com");
        Assert.Equal("Not allowed", (string?)(await ui.CallAsync("setProvidedUrl", run.Controller.ProfileLink))["error"]?["message"]);
        await ui.CallAsync("verifyUserApproval");
        await ui.ModelAsync(model => (string?)model["view"] == "login");
        await ui.CallAsync("loginCredentials", "user", "password", true, false);
        await ui.ModelAsync(Ui.Connected);
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, TimeSpan.FromSeconds(5)));
        Assert.Equal("Ubuntu 24.04", DeviceOs(run));
        var remembered = ui.StoredSettings;

        await ui.CallAsync("logout");
        await ui.ModelAsync(model => (string?)model["view"] == "login");
        Assert.NotEqual(remembered, ui.StoredSettings);
        await ui.CallAsync("ready", true, remembered);
        await ui.ModelAsync(Ui.Connected);
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /authentication 200"));
    }

    /// <summary>The OS name in the device claims of the latest gateway login.</summary>
    private static string? DeviceOs(Running run)
    {
        var login = JsonNode.Parse(run.VpndLog.Last(line => line.StartsWith("<- ") && line.Contains("\"untrustedClaimsToken\""))[3..]);
        var claims = ((string)login!["params"]!["message"]!["params"]!["untrustedClaimsToken"]!).Split('.')[1];
        return (string?)JsonNode.Parse(Base64Url.DecodeFromChars(claims))?["os"]?["name"];
    }
}
