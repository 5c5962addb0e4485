using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Stubs.Controller;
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
    public async Task SessionRemovedByTheGatewayAsksForThePasswordAndConnectsAgain()
    {
        await using var run = Running.Desktop();
        using var ui = await Ui.ConnectedAsync(run);
        await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait);

        Assert.True(run.Vpnd.SendGatewayRequest(Running.Site, "session-removed", new { reason = "revoked" }));
        var renew = await ui.ModelAsync(model => model["viewData"]?["userActions"] is JsonArray { Count: > 0 });
        var action = renew["viewData"]!["userActions"]![0]!;
        Assert.Equal("renewCredentials", (string?)action["type"]);

        await ui.CallAsync("respondRenewCredentials", (string?)action["id"], "password");
        await ui.ModelAsync(model => Ui.Connected(model) && model["viewData"]?["userActions"] is JsonArray { Count: 0 });
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /authentication 200"));
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait));
    }

    [Fact]
    public async Task ControllerCaRotationMovesTheClientToTheNextCa()
    {
        await using var run = Running.Desktop(new StandInConfig { NextCa = true });
        using var ui = await Ui.ConnectedAsync(run);
        await run.UntilAsync(() => run.Controller.Requests.Contains("GET /certificate/ca/next 200"));

        run.Controller.RotateCa();
        Assert.True(run.Vpnd.SendGatewayRequest(Running.Site, "session-removed", new { reason = "revoked" }));
        var renew = await ui.ModelAsync(model => model["viewData"]?["userActions"] is JsonArray { Count: > 0 });
        await ui.CallAsync("respondRenewCredentials", (string?)renew["viewData"]!["userActions"]![0]!["id"], "password");
        await ui.ModelAsync(model => Ui.Connected(model) && model["viewData"]?["userActions"] is JsonArray { Count: 0 });
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /authentication 200"));
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /certificate/sign 200"));
    }

    [Fact]
    public async Task GatewayAsksForRenewalFiveMinutesBeforeTheTokensExpire()
    {
        await using var run = Running.Desktop(new StandInConfig { TokenLifetimeSeconds = 303 });
        using var ui = await Ui.ConnectedAsync(run);

        var renew = await ui.ModelAsync(model => model["viewData"]?["userActions"] is JsonArray { Count: > 0 });
        var action = renew["viewData"]!["userActions"]![0]!;
        Assert.Equal("renewCredentials", (string?)action["type"]);
        await ui.CallAsync("respondRenewCredentials", (string?)action["id"], "password");
        await run.UntilAsync(() => run.Controller.Requests.Count(request => request == "POST /authentication 200") == 2);
    }

    [Fact]
    public async Task SamlLoginOpensTheIdentityProvidersPageAndItsResponseConnects()
    {
        var saml = new IdentityProviderConfig { Name = "saml", Type = ProviderType.Saml };
        await using var run = Running.Desktop(new StandInConfig { IdentityProviders = { saml } });
        using var ui = await Ui.LoginViewAsync(run);
        await ui.CallAsync("loginSaml");
        var link = (string?)(await ui.ReceiveAsync(message => (string?)message["method"] == "samlLink"))["params"]?["url"];
        Assert.Contains("POST /authentication 303", run.Controller.Requests);

        using var browser = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var page = await browser.GetStringAsync(link + "?username=user&password=password", run.Timeout);
        var response = Regex.Match(page, "name=\"SAMLResponse\" value=\"([^\"]+)\"").Groups[1].Value;
        await browser.PostAsync("http://localhost:29001/saml", new FormUrlEncodedContent([new("SAMLResponse", response)]), run.Timeout);
        await ui.ModelAsync(Ui.Connected);
    }

    [Fact]
    public async Task RadiusOnBoardingAsksAgainAfterAWrongAnswerAndConnects()
    {
        await using var run = Running.Desktop(OnBoarding(OnBoardingKind.RadiusChallenge));
        using var ui = await Ui.LoginViewAsync(run);
        await ui.CallAsync("loginCredentials", "user", "password", false, false);
        var challenge = await ui.ModelAsync(model => (string?)model["viewData"]?["loginView"]?["type"] == "mfaCode");
        Assert.Contains("RADIUS challenge", (string?)challenge["viewData"]!["mfa"]!["otpMessage"]);

        await ui.CallAsync("loginMfaCode", "000000");
        await ui.ModelAsync(model => model["viewData"]?["loginView"]?["externalError"] is JsonObject);
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /authentication/otp/initialize 200"));
        await ui.CallAsync("loginMfaCode", "123456");
        await ui.ModelAsync(Ui.Connected);
    }

    [Fact]
    public async Task PushOnBoardingWaitsForTheApprovalAndADenialCanBeRetried()
    {
        await using var run = Running.Desktop(OnBoarding(OnBoardingKind.Push));
        using var ui = await Ui.LoginViewAsync(run);
        await ui.CallAsync("loginCredentials", "user", "password", false, false);
        await ui.ModelAsync(model => (string?)model["viewData"]?["loginView"]?["type"] == "mfaPush");

        await run.UntilAsync(() => run.Controller.AnswerPush("user", false));
        await ui.ModelAsync(model => model["viewData"]?["loginView"]?["externalError"] is JsonObject);
        await ui.CallAsync("loginMfaPush");
        await run.UntilAsync(() => run.Controller.AnswerPush("user", true));
        await ui.ModelAsync(Ui.Connected);
    }

    [Fact]
    public async Task Fido2OnBoardingRegistersTheKeyAfterAWrongPinAndTheNextLoginSignsWithIt()
    {
        await using var run = Running.Desktop(OnBoarding(OnBoardingKind.Fido2));
        PlugInKey(run);
        using var ui = await Ui.LoginViewAsync(run);
        for (var login = 0; login < 2; login++)
        {
            await ui.CallAsync("loginCredentials", "user", "password", false, false);
            await ui.ModelAsync(model => (string?)model["viewData"]?["loginView"]?["type"] == "mfaFido2");
            await ui.CallAsync("loginMfaFido2");
            await ui.ModelAsync(model => (string?)model["viewData"]?["loginView"]?["type"] == "mfaFido2Pin");
            if (login == 0)
            {
                await ui.CallAsync("loginMfaFido2Pin", "0000");
                await ui.ModelAsync(model => (string?)model["viewData"]?["loginView"]?["externalError"]?["message"] ==
                                             Security.Tests.Controller.ControllerLoginTests.Message("FIDO2InvalidPinError"));
            }
            await ui.CallAsync("loginMfaFido2Pin", "1234");
            await ui.ModelAsync(Ui.Connected);
            await ui.CallAsync("logout");
            await ui.ModelAsync(model => (string?)model["view"] == "login");
            Directory.Delete(Path.Combine(run.Folder, "secure", "onboarding"), true); // the next login is as on a new device
        }
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /authentication/otp 200"));
    }

    [Fact]
    public async Task GatewayFido2RemedyAsksForThePinAndSignsWithTheKey()
    {
        await using var run = Running.Desktop(new StandInConfig
        {
            IdentityProviders = { new IdentityProviderConfig { OnBoardingKind = OnBoardingKind.Fido2 } }
        });
        PlugInKey(run);
        using var ui = await Ui.ConnectedAsync(run);

        Assert.True(run.Vpnd.SendGatewayRequest(Running.Site, "otp-authentication", new
        {
            message = "Use your security key", actionIdentifier = "otp-1", claimSuffix = "mfa", providerId = Guid.NewGuid()
        }));
        await ui.ModelAsync(model => model["viewData"]?["userActions"] is JsonArray { Count: > 0 } a && (string?)a[0]?["type"] == "mfaFido2");
        await ui.CallAsync("activateUserAction", "otp-1");
        await ui.ModelAsync(model => model["viewData"]?["userActions"] is JsonArray { Count: > 0 } a && (string?)a[0]?["type"] == "mfaFido2Pin");
        await ui.CallAsync("respondMfaFido2Pin", "otp-1", "1234");
        await ui.ModelAsync(model => model["viewData"]?["userActions"] is JsonArray { Count: 0 });
        Assert.Contains("POST /claims-token/otp 200", run.Controller.Requests);
    }

    [Fact]
    public async Task GatewayDownMovesTheSiteToTheNextGatewayAndWithoutOneDisconnectsIt()
    {
        var site = new SiteConfig();
        site.Gateways.Add(new GatewayConfig { Name = "gateway-2", Host = "127.0.0.1:8445" });
        await using var run = Running.Desktop(new StandInConfig { Sites = { site } });
        using var ui = await Ui.ConnectedAsync(run);

        run.Vpnd.TakeDown(Running.Site, null);
        await ui.ModelAsync(model => Ui.Connected(model) && (string?)model["viewData"]?["sites"]?[0]?["gateway"] == "gateway-2");
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait));
        run.Vpnd.TakeDown(Running.Site, null);
        await ui.ModelAsync(model => (bool?)model["viewData"]?["sites"]?[0]?["connected"] == false);
    }

    /// <summary>The shim's stand-in security key, with the PIN 1234, in the run's folder (the shim reads the native environment).</summary>
    private static void PlugInKey(Running run)
    {
        var key = Path.Combine(run.Folder, "fido2-key");
        File.WriteAllText(key, "pin 1234\n");
        Assert.Equal(0, setenv("SHIM_FIDO2_KEY_FILE", key, 1));
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static StandInConfig OnBoarding(OnBoardingKind kind) => new()
    {
        IdentityProviders = { new IdentityProviderConfig { OnBoardingOtp = true, OnBoardingKind = kind } }
    };
}
