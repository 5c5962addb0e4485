using System.Buffers.Text;
using System.Diagnostics;
using System.Formats.Asn1;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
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
    public async Task UiConnectingAgainAfterAStrayRequestIsServed()
    {
        await using var run = Running.Desktop();
        using (var stray = await run.RetryAsync(async () =>
               {
                   var client = new TcpClient();
                   await client.ConnectAsync(IPAddress.Loopback, run.UiPort, run.Timeout);
                   return client;
               }))
        {
            await stray.GetStream().WriteAsync("GET / HTTP/1.1\r\n\r\n"u8.ToArray(), run.Timeout);
        }
        using (var first = await Ui.ConnectAsync(run))
        {
            await first.ModelAsync(_ => true);
        }

        // Until the client has seen the first UI go, it turns the next away.
        while (true)
        {
            try
            {
                using var again = await Ui.ConnectAsync(run);
                Assert.Equal("setup", (string?)(await again.ModelAsync(_ => true))["view"]);
                return;
            }
            catch (Exception e) when (e is EndOfStreamException or WebSocketException)
            {
                await Task.Delay(100, run.Timeout);
            }
        }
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
    public async Task CancellingTheAutoLoginRightAfterALoginStartsTheLoginAnew()
    {
        await using var run = Running.Desktop();
        using var ui = await Ui.LoginViewAsync(run);

        await ui.CallAsync("loginCredentials", "user", "password", false, false);
        await ui.CallAsync("cancelAutoLogin");
        // Turned away until the new login's view takes the credentials (or the first login was done already).
        while (!Ui.Connected(ui.Model!) && (await ui.CallAsync("loginCredentials", "user", "password", false, false))["error"] != null)
        {
            await Task.Delay(100, run.Timeout);
        }
        await ui.ModelAsync(Ui.Connected);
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

    // The controller renames the profile: the user applies it once, and the next login keeps the name without asking.
    [Fact]
    public async Task ProfileConfigurationOfTheControllerIsAppliedOnce()
    {
        await using var run = Running.Desktop();
        run.Controller.Config.AuthorizationExtras = new JsonObject
        {
            ["profileSettings"] = new JsonObject
            {
                ["controlledByAdmin"] = true,
                ["profiles"] = new JsonArray(new JsonObject { ["name"] = "Renamed", ["url"] = run.Controller.ProfileLink })
            }
        };
        using var ui = await Ui.ConnectedAsync(run);
        var update = await ui.ModelAsync(model => ProfileUpdate(model) != null);
        await ui.CallAsync("respondProfileConfigurationUpdate", (string?)ProfileUpdate(update)!["id"]);
        await ui.ModelAsync(model => (string?)model["appSettings"]?["profiles"]?[0]?["name"] == "Renamed");

        await ui.CallAsync("logout");
        await ui.ModelAsync(model => (string?)model["view"] == "login");
        await ui.CallAsync("loginCredentials", "user", "password", false, false);
        await ui.ModelAsync(Ui.Connected);
        await run.UntilAsync(() => run.Controller.Requests.Count(request => request == "POST /authorization 200") == 2);
        await Task.Delay(500, run.Timeout);
        Assert.Null(ProfileUpdate(ui.Model!));
        Assert.Equal("Renamed", (string?)ui.Model!["appSettings"]?["profiles"]?[0]?["name"]);

        static JsonNode? ProfileUpdate(JsonNode model) => (model["viewData"]?["userActions"] as JsonArray)?
            .FirstOrDefault(action => (string?)action?["type"] == "profileConfigurationUpdate");
    }

    [Fact]
    public async Task ControllerCaRotationMovesTheClientToTheNextCa()
    {
        await using var run = Running.Desktop(new StandInConfig { NextCa = true });
        using var ui = await Ui.ConnectedAsync(run);
        await run.UntilAsync(() => run.Controller.Requests.Contains("GET /certificate/ca/next 200"));

        run.Controller.RotateCa();
        Assert.True(run.Vpnd.SendGatewayRequest(Running.Site, "session-removed", new { reason = "revoked" }));
        await run.UntilAsync(() => run.Controller.Requests.Count(request => request == "POST /certificate/sign 200") == 2);
        await ui.ModelAsync(Ui.Connected);
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /authentication 200"));
    }

    // The client still holds the controller's connection from the first attempt, so the second one meets the new CA.
    [Fact]
    public async Task WrongPasswordAfterACaRotationIsShownInTheLoginView()
    {
        await using var run = Running.Desktop(new StandInConfig { NextCa = true });
        using var ui = await Ui.ConnectedAsync(run);
        await run.UntilAsync(() => run.Controller.Requests.Contains("GET /certificate/ca/next 200"));
        await ui.CallAsync("logout");
        await ui.ModelAsync(model => (string?)model["view"] == "login");
        await ui.CallAsync("loginCredentials", "user", "wrong", false, false);
        await ui.ModelAsync(model => model["viewData"]?["loginView"]?["externalError"] is JsonObject);

        run.Controller.RotateCa();
        await ui.CallAsync("loginCredentials", "user", "wrong", false, false);
        await run.UntilAsync(() => run.Controller.Requests.Count(request => request == "POST /authentication 401") == 2);
        var login = await ui.ModelAsync(model => model["viewData"]?["loginView"] is { } view
            && (bool?)view["externalProcessing"] == false && view["externalError"] is JsonObject);
        Assert.Contains("username and password", (string?)login["viewData"]!["loginView"]!["externalError"]!["message"]);
        await ui.CallAsync("loginCredentials", "user", "password", false, false);
        await ui.ModelAsync(Ui.Connected);
    }

    [Fact]
    public async Task GatewayAsksForRenewalFiveMinutesBeforeTheTokensExpire()
    {
        await using var run = Running.Desktop(new StandInConfig { TokenLifetimeSeconds = 303 });
        using var ui = await Ui.ConnectedAsync(run);

        await run.UntilAsync(() => run.Controller.Requests.Count(request => request == "POST /authentication 200") == 2);
        await run.UntilAsync(() => run.Controller.Requests.Count(request => request == "POST /authorization 200") == 2);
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

    // The client asks the OIDC identity provider (the stand-in's plain HTTP port) for the tokens with the code that the
    // browser brings to its callback; a code the provider refuses gets 400. The refresh token is kept (keepCredentials),
    // so the next login needs no browser.
    [Fact]
    public async Task OidcLoginThroughTheBrowserConnectsAndTheNextOneRefreshesWithoutIt()
    {
        var oidc = new IdentityProviderConfig { Name = "oidc", Type = ProviderType.Oidc };
        await using var run = Running.Desktop(new StandInConfig { IdentityProviders = { oidc } });
        using var ui = await Ui.LoginViewAsync(run);
        await ui.CallAsync("setKeepCredentials", true);
        await ui.CallAsync("loginSaml");
        var link = (string?)(await ui.ReceiveAsync(message => (string?)message["method"] == "samlLink"))["params"]?["url"];

        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var refused = await browser.GetAsync("http://localhost:29001/oidc?code=bad&state=s", run.Timeout);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("login", (string?)(await ui.ModelAsync(_ => true))["view"]);
        var signedIn = await browser.GetAsync(link + "&username=user&password=password", run.Timeout);
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync(signedIn.Headers.Location, run.Timeout)).StatusCode);
        await ui.ModelAsync(Ui.Connected);
        Assert.Single(Directory.GetFiles(Path.Combine(run.Folder, "secure", "oidc")));

        await ui.CallAsync("logout");
        await ui.ModelAsync(model => (string?)model["view"] == "login");
        await ui.CallAsync("loginSaml");
        await ui.ModelAsync(Ui.Connected);
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /idp/oidc/oidc/token 200"));
        Assert.Single(run.Controller.Requests, request => request == "GET /idp/oidc/oidc/authorize 302");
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

    // A site is unreachable once all its gateways failed for 30 s (the client's hysteresis): the site that holds an
    // entitlement of it is its fallback, whose gateway is told; a gateway back connects the site again.
    [Fact]
    public async Task SiteWithEveryGatewayDownIsReportedUnreachableToItsFallbackAndConnectsWhenOneComesBack()
    {
        var fallback = new SiteConfig
        {
            Name = "Site A", Gateways = [new GatewayConfig { Name = "gw-a1" }],
            Entitlements = [new JsonObject { ["name"] = "Site B apps", ["primarySite"] = "Site B" }]
        };
        var site = new SiteConfig { Name = "Site B", Gateways = [new GatewayConfig { Name = "gw-b1" }, new GatewayConfig { Name = "gw-b2" }] };
        await using var run = Running.Desktop(new StandInConfig { Sites = { fallback, site } });
        run.Allow(TimeSpan.FromSeconds(60));
        using var ui = await Ui.ConnectedAsync(run);
        Assert.True(await run.Vpnd.WaitForLoginAsync("Site B", LoginWait));

        Assert.Equal("pending gw-b2", run.Vpnd.TakeDown("Site B", null));
        Assert.True(await run.Vpnd.WaitForLoginAsync("Site B", LoginWait));
        Assert.Equal("disconnected gw-b1", run.Vpnd.TakeDown("Site B", null)); // gw-b2 failed, then gw-b1 tried again
        await ui.ModelAsync(model => (bool?)SiteB(model)?["connected"] == false);
        await UnreachableSitesToSiteAAsync("[\"Site B\"]");
        Assert.Equal("pending gw-b1", run.Vpnd.BringUp("Site B", null));
        await ui.ModelAsync(model => (bool?)SiteB(model)?["connected"] == true);
        await UnreachableSitesToSiteAAsync("[]"); // the fallback stops serving it

        async Task UnreachableSitesToSiteAAsync(string sites)
        {
            while (!run.VpndLog.Any(line => line.StartsWith("<-") && line.Contains("\"site-id\":\"Site A\"") &&
                                            line.Contains($"\"method\":\"unreachable-sites\",\"params\":{{\"version\":1,\"sites\":{sites}}}")))
            {
                await ui.CallAsync("getEntitlements"); // the client drops a UI silent for 15 s
                await Task.Delay(1000, run.Timeout);
            }
        }

        static JsonNode? SiteB(JsonNode model) =>
            (model["viewData"]?["sites"] as JsonArray)?.FirstOrDefault(s => (string?)s?["name"] == "Site B");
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

    // The authorization's clientUpdateUrl is downloaded and offered to the UI; respondClientUpdate hands the package to
    // the desktop's opener (xdg-open, played here by a script on the PATH), and an opener that fails shows the start error.
    [Theory]
    [InlineData(0, null)]
    [InlineData(4, "The Client update could not be started.")]
    public async Task ClientUpdateIsDownloadedAndRespondClientUpdateOpensThePackage(int openerExit, string? error)
    {
        await using var run = Running.Desktop();
        var package = "update package"u8.ToArray();
        var port = Running.FreePort();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(package);
                context.Response.Close();
            }
        });
        run.Controller.Config.AuthorizationExtras = new JsonObject { ["clientUpdateUrl"] = $"http://127.0.0.1:{port}/client-2.0.deb" };
        var bin = Directory.CreateDirectory(Path.Combine(run.Folder, "bin")).FullName;
        var opened = Path.Combine(run.Folder, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\ncp \"$1\" '{opened}.part' && mv '{opened}.part' '{opened}'\nexit {openerExit}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            using var ui = await Ui.ConnectedAsync(run);
            await ui.ModelAsync(model => (bool?)UpdateAction(model)?["isInformed"] == true);
            await ui.CallAsync("respondClientUpdate", "new-client-update");
            await run.UntilAsync(() => File.Exists(opened));
            Assert.Equal(package, File.ReadAllBytes(opened));
            var answered = await ui.ModelAsync(model => UpdateAction(model) is { } action &&
                                                         (error == null ? (bool?)action["isInformed"] == false : action["error"] is JsonObject));
            Assert.Equal(error, (string?)UpdateAction(answered)!["error"]?["message"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            server.Stop();
        }
    }

    // A package already downloaded stays when the next login's check of its ETag fails on the network (the connection is
    // closed unanswered), so the login after that, which finds the same ETag, offers a package that is there.
    [Fact]
    public async Task DownloadedClientUpdateStaysWhenTheNextCheckFails()
    {
        await using var run = Running.Desktop();
        run.Allow(TimeSpan.FromSeconds(45)); // three logins
        var failHead = false;
        var headFailed = new TaskCompletionSource();
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var connection = await server.AcceptTcpClientAsync(run.Timeout);
                var request = new byte[4096];
                var method = Encoding.ASCII.GetString(request, 0, await connection.GetStream().ReadAsync(request, run.Timeout)).Split(' ')[0];
                if (failHead && method == "HEAD")
                {
                    headFailed.TrySetResult();
                    continue;
                }
                await connection.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nETag: \"v2\"\r\nContent-Length: 14\r\n" +
                    $"Connection: close\r\n\r\n{(method == "GET" ? "update package" : "")}"), run.Timeout);
            }
        });
        run.Controller.Config.AuthorizationExtras = new JsonObject
            { ["clientUpdateUrl"] = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/client-2.0.deb" };
        using var ui = await Ui.ConnectedAsync(run);
        await ui.ModelAsync(model => (bool?)UpdateAction(model)?["isInformed"] == true);

        foreach (var fail in new[] { true, false })
        {
            failHead = fail;
            await ui.CallAsync("logout");
            await ui.ModelAsync(model => (string?)model["view"] == "login");
            await ui.CallAsync("loginCredentials", "user", "password", false, false);
            await ui.ModelAsync(Ui.Connected);
            await (fail ? headFailed.Task.WaitAsync(run.Timeout) : ui.ModelAsync(model => (bool?)UpdateAction(model)?["isInformed"] == true));
        }
        Assert.Equal("update package"u8.ToArray(), File.ReadAllBytes(Path.Combine(run.Folder, "run", "update", "client-2.0.deb")));
        server.Stop();
    }

    // A runScript claim: the controller's script is downloaded and run with the claim's arguments, and its output is the
    // claim's value sent on. A client running as root refuses device scripts (it is elevated), so there is no value.
    [Fact]
    public async Task DeviceScriptOutputIsSentAsTheClaimValue()
    {
        await using var run = Running.Desktop();
        var scripts = Directory.CreateDirectory(Path.Combine(run.Folder, "controller-scripts")).FullName;
        File.WriteAllText(Path.Combine(scripts, "greet.sh"), "echo \"hello $1\"\n");
        run.Controller.Config.DeviceScriptsFolder = scripts;
        run.Controller.Config.OnDemandClaims = new JsonArray(new JsonObject
        {
            ["claimName"] = "greeting", ["command"] = "runScript", ["parameters"] = new JsonObject { ["name"] = "greet", ["args"] = "world" }
        });

        using var ui = await Ui.ConnectedAsync(run);
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait));
        var claims = run.VpndLog.Select(DeviceClaims).Last(claims => claims != null)!;
        Assert.Equal(Environment.IsPrivilegedProcess ? null : "hello world", (string?)claims["greeting"]);
        Assert.Equal(!Environment.IsPrivilegedProcess, run.Controller.Requests.Contains("POST /device-scripts/download 200"));
    }

    /// <summary>The device claims that a gateway login or update-tokens in the VPN driver stand-in's log carries.</summary>
    private static JsonNode? DeviceClaims(string line) => Regex.Match(line, "\"untrustedClaimsToken\":\"([^\"]+)\"") is { Success: true } token
        ? JsonNode.Parse(Base64Url.DecodeFromChars(token.Groups[1].Value.Split('.')[1]))
        : null;

    // A new address of the device (on a veth pair made for the test) reaches the gateway with the next token update,
    // not a claims period later. A tunnel address (2001::/32) alone is no change.
    [Fact]
    public async Task NewIpAddressOfTheDeviceReachesTheGatewayAtOnce()
    {
        await using var run = Running.Desktop();
        run.Allow(TimeSpan.FromSeconds(30));
        using var ui = await Ui.ConnectedAsync(run);
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, LoginWait));
        const string address = "10.213.77.1";
        // The link-local IPv4 address, left aside too, makes the client look at the addresses at once.
        Shell("ip link add sec-test0 type veth peer name sec-test1 && ip link set sec-test1 up && ip addr add 2001:0:5ef5:79fd::1/128 dev sec-test0 nodad && ip addr add 169.254.77.1/32 dev sec-test0 && ip link set sec-test0 up");
        try
        {
            await Task.Delay(5000, run.Timeout);
            Assert.DoesNotContain(run.VpndLog, line => line.StartsWith("<-") && line.Contains("update-tokens"));
            Shell($"ip addr add {address}/32 dev sec-test0");
            await run.UntilAsync(() => run.VpndLog.Any(line => line.StartsWith("<-") && line.Contains("update-tokens") &&
                                                               DeviceClaims(line)?["clientIPs"]?.ToJsonString().Contains(address) == true));
        }
        finally
        {
            Shell("ip link del sec-test0");
        }

        static void Shell(string command)
        {
            using var shell = Process.Start("sh", ["-c", command]);
            shell.WaitForExit();
            Assert.Equal(0, shell.ExitCode);
        }
    }

    private static JsonNode? UpdateAction(JsonNode model) =>
        (model["viewData"]?["userActions"] as JsonArray)?.FirstOrDefault(action => (string?)action?["type"] == "clientNewUpdate");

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

    [Fact]
    public async Task CertificateInAPasswordProtectedPkcs12AsksForThePasswordAsItsPin()
    {
        var (ca, user) = CaAndUser();
        await using var run = CardRun(ca, (user, "1234"));
        using var ui = await Ui.LoginViewAsync(run);

        await ui.CallAsync("loginCertificate", user.Thumbprint);
        await ui.ModelAsync(model => (bool?)model["viewData"]?["loginView"]?["certificateLogin"]?["requirePin"] == true);
        await ui.CallAsync("loginCertificatePin", "0000");
        var wrong = await ui.ModelAsync(model => model["viewData"]?["loginView"]?["externalError"] is JsonObject);
        Assert.Equal("The PIN is not valid.", (string?)wrong["viewData"]!["loginView"]!["externalError"]!["message"]);
        await ui.CallAsync("loginCertificatePin", "1234");
        await ui.ModelAsync(Ui.Connected);

        // The renewal asks for the PIN again; a wrong one is shown in the renewal action, which asks anew.
        Assert.True(run.Vpnd.SendGatewayRequest(Running.Site, "session-removed", new { reason = "revoked" }));
        var id = (string?)RenewAction(await ui.ModelAsync(model => RenewAction(model) != null))!["id"];
        await ui.CallAsync("respondRenewCertificatePin", id, "0000");
        await ui.ModelAsync(model => (string?)RenewAction(model)?["error"]?["message"] == "The PIN is not valid.");
        await ui.CallAsync("respondRenewCertificatePin", id, "1234");
        await ui.ModelAsync(model => Ui.Connected(model) && RenewAction(model) == null);
        Assert.DoesNotContain("POST /logout 200", run.Controller.Requests);
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /authentication 200"));
    }

    [Fact]
    public async Task EachCardIsOpenedWithItsOwnCachedPin()
    {
        var (ca, first) = CaAndUser();
        var second = UserOf(ca, 2);
        await using var run = CardRun(ca, (first, "1234"), (second, "5678"));
        using var ui = await Ui.LoginViewAsync(run);
        await ui.CallAsync("setPinCaching", true);
        await ui.CallAsync("setKeepCredentials", true); // a logout keeps the cached PINs

        foreach (var (card, pin) in new (X509Certificate2, string?)[] { (first, "1234"), (second, "5678"), (first, null), (second, null) })
        {
            await ui.CallAsync("loginCertificate", card.Thumbprint);
            if (pin != null)
            {
                await ui.ModelAsync(model => (bool?)model["viewData"]?["loginView"]?["certificateLogin"]?["requirePin"] == true);
                await ui.CallAsync("loginCertificatePin", pin);
            }
            await ui.ModelAsync(Ui.Connected);
            await ui.CallAsync("logout");
            await ui.ModelAsync(model => (string?)model["view"] == "login");
        }
        Assert.Equal(4, run.Controller.Requests.Count(request => request == "POST /authentication 200"));
    }

    private static JsonNode? RenewAction(JsonNode model) =>
        (model["viewData"]?["userActions"] as JsonArray)?.FirstOrDefault(action => (string?)action?["type"] == "renewCertificatePin");

    /// <summary>A CA the controller stand-in is told to trust, and its certificate (with key) of the stand-in's user.</summary>
    internal static (X509Certificate2 Ca, X509Certificate2 User) CaAndUser()
    {
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(2));
        return (ca, UserOf(ca, 1));
    }

    /// <summary>A certificate (with key) of the stand-in's user issued by the CA.</summary>
    private static X509Certificate2 UserOf(X509Certificate2 ca, byte serial)
    {
        using var key = RSA.Create(2048);
        using var user = new CertificateRequest("CN=user", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .Create(ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1), [serial]);
        return user.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// The desktop client with a Certificate provider whose controller trusts the CA, and each user's certificate as a
    /// card in the secure storage: a password-protected PKCS#12, the password its PIN.
    /// </summary>
    private static Running CardRun(X509Certificate2 ca, params (X509Certificate2 User, string Pin)[] cards)
    {
        var caFile = Path.GetTempFileName();
        File.WriteAllText(caFile, ca.ExportCertificatePem());
        var run = Running.Desktop(new StandInConfig
        {
            IdentityProviders = [new IdentityProviderConfig { Name = "cert", Type = ProviderType.Certificate }], TrustedCaFiles = [caFile]
        });
        File.Delete(caFile);
        var store = Directory.CreateDirectory(Path.Combine(run.Folder, "secure", "authcert")).FullName;
        var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000);
        foreach (var (user, pin) in cards)
        {
            File.WriteAllText(Path.Combine(store, Base64Url.EncodeToString(Encoding.UTF8.GetBytes(user.Thumbprint))),
                Convert.ToBase64String(LockedPkcs12(user, user.GetRSAPrivateKey()!.ExportEncryptedPkcs8PrivateKey(pin, pbe))));
        }
        return run;
    }

    /// <summary>A PKCS#12 as a card holds it: the certificate readable, the key encrypted with the PIN (no MAC).</summary>
    private static byte[] LockedPkcs12(X509Certificate2 certificate, byte[] encryptedKey)
    {
        var bags = new AsnWriter(AsnEncodingRules.DER);
        using (bags.PushSequence())
        {
            Bag(bags, "1.2.840.113549.1.12.10.1.3", writer =>
            {
                using var certificateBag = writer.PushSequence();
                writer.WriteObjectIdentifier("1.2.840.113549.1.9.22.1");
                using var value = writer.PushSequence(Explicit0);
                writer.WriteOctetString(certificate.RawData);
            });
            Bag(bags, "1.2.840.113549.1.12.10.1.2", writer => writer.WriteEncodedValue(encryptedKey));
        }
        var authenticatedSafe = new AsnWriter(AsnEncodingRules.DER);
        using (authenticatedSafe.PushSequence()) Data(authenticatedSafe, bags.Encode());
        var pfx = new AsnWriter(AsnEncodingRules.DER);
        using (pfx.PushSequence())
        {
            pfx.WriteInteger(3);
            Data(pfx, authenticatedSafe.Encode());
        }
        return pfx.Encode();

        // A SafeBag with the localKeyId that pairs the certificate with the key.
        static void Bag(AsnWriter writer, string type, Action<AsnWriter> value)
        {
            using var bag = writer.PushSequence();
            writer.WriteObjectIdentifier(type);
            using (writer.PushSequence(Explicit0)) value(writer);
            using var attributes = writer.PushSetOf();
            using var localKeyId = writer.PushSequence();
            writer.WriteObjectIdentifier("1.2.840.113549.1.9.21");
            using var values = writer.PushSetOf();
            writer.WriteOctetString([1]);
        }

        static void Data(AsnWriter writer, byte[] content)
        {
            using var contentInfo = writer.PushSequence();
            writer.WriteObjectIdentifier("1.2.840.113549.1.7.1");
            using var value = writer.PushSequence(Explicit0);
            writer.WriteOctetString(content);
        }
    }

    private static readonly Asn1Tag Explicit0 = new(TagClass.ContextSpecific, 0);
}
