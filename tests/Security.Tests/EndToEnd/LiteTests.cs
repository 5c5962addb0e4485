using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using Shared.Proxy;
using Shared.Utility;
using Stubs.Controller;
using Xunit;

namespace Security.Tests.EndToEnd;

/// <summary>The Lite client's job as the UI drives it: the sites' tunnels to the controller stand-in's gateways.</summary>
[Collection("EndToEnd")]
public class LiteTests
{
    [Fact]
    public async Task LoginOpensATunnelPerSiteTheProxyServesTheirNetworksAndASiteWhoseGatewayIsDownIsRetried()
    {
        var config = new StandInConfig { GatewayTunnels = true, Sites = { Site("Site A", "10.98.0.0/16"), Site("Site B", "10.99.0.0/16") } };
        await using var run = Running.Lite(config);
        var tunnels = run.Controller.Tunnels!;
        tunnels.Down("Site B");
        using var ui = await Ui.LoginViewAsync(run);
        await ui.CallAsync("loginCredentials", "user", "password", false, false);
        await ui.ModelAsync(model => Connected(model, "Site A") == true && Connected(model, "Site B") == false);

        tunnels.Up("Site B"); // the client retries the site every 2 s
        await ui.ModelAsync(model => Connected(model, "Site A") == true && Connected(model, "Site B") == true);

        using var http = new HttpClient();
        var pac = await http.GetStringAsync($"http://127.0.0.1:{run.PacPort}/sdp_proxy_pac_{run.ProxyPort}.pac", run.Timeout);
        Assert.Contains($"isInNet(ip, \"10.98.0.0\", \"255.255.0.0\")) return \"PROXY localhost:{run.ProxyPort}\"", pac);
        Assert.Contains($"isInNet(ip, \"10.99.0.0\", \"255.255.0.0\")) return \"PROXY localhost:{run.ProxyPort}\"", pac);

        await ui.CallAsync("logout");
        await ui.ModelAsync(model => (string?)model["view"] == "login");
        await run.UntilAsync(() => tunnels.OpenTunnels("Site A") + tunnels.OpenTunnels("Site B") == 0);
    }

    // The per-user proxy settings (GNOME's through gsettings, in a keyfile of the test's own): the PAC URL once connected,
    // and the manual proxy set before the start back after the logout, also when a start without a login left the PAC URL.
    [Fact]
    public async Task PerUserProxySettingsPointAtThePacUrlWhileLoggedInAndAreRestoredAtLogout()
    {
        var (backend, configHome) = (Environment.GetEnvironmentVariable("GSETTINGS_BACKEND"), Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"));
        var settings = Directory.CreateTempSubdirectory("gsettings-");
        Environment.SetEnvironmentVariable("GSETTINGS_BACKEND", "keyfile");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", settings.FullName);
        try
        {
            Gsettings("set org.gnome.system.proxy.http host proxy.example");
            Gsettings("set org.gnome.system.proxy.http port 8080");
            Gsettings("set org.gnome.system.proxy mode manual");
            // A new process starts with the PAC URL updates on; a program of an earlier test, stopped amid a connect, left them off.
            typeof(ProxyVpnDevice).GetField("_proxyPacUpdateDisabled", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
            StandInConfig Config() => new() { GatewayTunnels = true, Sites = { Site("Site A", "10.98.0.0/16") } };
            await using (var first = Running.Lite(Config()))
            {
                await first.UntilAsync(() => Gsettings("get org.gnome.system.proxy mode") == "'auto'");
            }
            await using var run = Running.Lite(Config());
            using var ui = await Ui.LoginViewAsync(run);
            await ui.CallAsync("loginCredentials", "user", "password", false, false);
            await ui.ModelAsync(model => Connected(model, "Site A") == true);
            await run.UntilAsync(() => Gsettings("get org.gnome.system.proxy mode") == "'auto'");
            Assert.Equal($"'http://localhost:{run.PacPort}/sdp_proxy_pac_{run.ProxyPort}.pac'", Gsettings("get org.gnome.system.proxy autoconfig-url"));

            await ui.CallAsync("logout");
            await run.UntilAsync(() => Gsettings("get org.gnome.system.proxy mode") == "'manual'");
            Assert.Equal("'proxy.example'", Gsettings("get org.gnome.system.proxy.http host"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("GSETTINGS_BACKEND", backend);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            settings.Delete(true);
        }
    }

    // The Lite client updates as the desktop client does: the authorization's clientUpdateUrl is downloaded into
    // <working-dir>/update and offered to the UI.
    [Fact]
    public async Task ClientUpdateIsDownloadedAndOffered()
    {
        var port = Running.FreePort();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("update package"u8.ToArray());
            context.Response.Close();
        });
        var config = new StandInConfig { GatewayTunnels = true, Sites = { Site("Site A", "10.98.0.0/16") },
            AuthorizationExtras = new JsonObject { ["clientUpdateUrl"] = $"http://127.0.0.1:{port}/client-2.0.deb" } };
        await using var run = Running.Lite(config);
        using var ui = await Ui.LoginViewAsync(run);
        await ui.CallAsync("loginCredentials", "user", "password", false, false);
        await ui.ModelAsync(model => (model["viewData"]?["userActions"] as JsonArray)?.Any(action =>
            (string?)action?["type"] == "clientNewUpdate" && (bool?)action["isInformed"] == true) == true);
        Assert.Equal("update package"u8.ToArray(), File.ReadAllBytes(Path.Combine(run.Folder, "run", "update", "client-2.0.deb")));
    }

    private static SiteConfig Site(string name, string route) =>
        new() { Name = name, Routes = [route], Gateways = [new GatewayConfig { Name = $"{name} gateway", Host = "127.0.0.1:0" }] };

    private static bool? Connected(JsonNode model, string site) =>
        (bool?)(model["viewData"]?["sites"] as JsonArray)?.FirstOrDefault(s => (string?)s?["name"] == site)?["connected"];

    private static string? Gsettings(string args) => ProcessExecution.RunProcessAndGetOutput("gsettings", args, null, 5000, false);
}
