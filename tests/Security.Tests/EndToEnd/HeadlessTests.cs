using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Stubs.Controller;
using Xunit;

namespace Security.Tests.EndToEnd;

/// <summary>The headless service's jobs as the configurator drives them, against the controller and VPN driver stand-ins.</summary>
[Collection("EndToEnd")]
public class HeadlessTests
{
    [Fact]
    public async Task SendConfigConnectsTheSiteAndRemoveConfigWaitsForConfigurationAgain()
    {
        await using var run = Running.Headless(new StandInConfig { IdentityProviders = { new IdentityProviderConfig(), new IdentityProviderConfig { Name = "local2" } } });
        using var configurator = await Configurator.ConnectAsync(run);
        Assert.Equal("Waiting for configuration", (string?)(await configurator.CallAsync("get-status"))?["status"]);

        var secondLink = run.Controller.GetProfileLink("local2");
        var sent = await configurator.CallAsync("send-config", new { profileLink = secondLink, username = "user", password = "password" });
        Assert.True((bool?)sent?["success"]);
        await configurator.StatusAsync("Connected");
        // Another link: the configured credentials are handed on to its profile too.
        await configurator.CallAsync("send-config", new { profileLink = run.Controller.ProfileLink });
        await run.UntilAsync(() => run.Controller.Requests.Count(request => request == "POST /authentication 200") == 2);
        var status = await configurator.StatusAsync("Connected");
        Assert.Equal(Running.Site, (string?)status["siteDetails"]?[0]?["name"]);
        Assert.True((bool?)status["siteDetails"]?[0]?["connected"]);
        Assert.True(await run.Vpnd.WaitForLoginAsync(Running.Site, TimeSpan.FromSeconds(5)));

        Assert.True((bool?)(await configurator.CallAsync("remove-config"))?["success"]);
        await configurator.StatusAsync("Waiting for configuration", "No profiles configured.");
        await run.UntilAsync(() => run.Vpnd.Sites.Count == 0);

        // The removed credentials are gone from every profile they were handed on to: a link alone does not sign in.
        await configurator.CallAsync("send-config", new { profileLink = secondLink });
        await configurator.StatusAsync("Waiting for configuration", "Authentication failed. Please check your username and password.");
        Assert.Equal(2, run.Controller.Requests.Count(request => request == "POST /authentication 200"));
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

    [Fact]
    public async Task ConfiguredCredentialsSignInAtTheFirstAttemptAlsoAfterALogout()
    {
        await using var run = Running.Headless();
        using var configurator = await Configurator.ConnectAsync(run);
        await configurator.CallAsync("send-config", new { profileLink = run.Controller.ProfileLink, username = "user", password = "password" });
        await ConnectedWithoutFailureAsync();

        await configurator.CallAsync("logout");
        await run.UntilAsync(() => run.Controller.Requests.Contains("POST /logout 200"));
        await ConnectedWithoutFailureAsync();

        async Task ConnectedWithoutFailureAsync()
        {
            JsonNode? status;
            do
            {
                await Task.Delay(100, run.Timeout);
                status = await configurator.CallAsync("get-status");
                Assert.DoesNotContain("Authentication failed", status?["errors"]?.ToJsonString() ?? "");
            } while ((string?)status?["status"] != "Connected");
        }
    }

    [Fact]
    public async Task ConfiguredCertificateSignsIn()
    {
        var (ca, user) = DesktopTests.CaAndUser();
        var caFile = Path.GetTempFileName();
        File.WriteAllText(caFile, ca.ExportCertificatePem());
        await using var run = Running.Headless(new StandInConfig
        {
            IdentityProviders = [new IdentityProviderConfig { Name = "cert", Type = ProviderType.Certificate }], TrustedCaFiles = [caFile]
        });
        var pkcs12 = Path.Combine(run.Folder, "user.p12");
        File.WriteAllBytes(pkcs12, user.Export(X509ContentType.Pkcs12, "secret"));
        using var configurator = await Configurator.ConnectAsync(run);

        await configurator.CallAsync("send-config", new
        {
            profileLink = run.Controller.ProfileLink, authenticationCertificatePath = pkcs12, authenticationCertificatePassword = "secret"
        });

        await configurator.StatusAsync("Connected");
        File.Delete(caFile);
    }
}
