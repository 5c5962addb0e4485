using System.Net;
using System.Net.Sockets;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Xunit;

namespace Security.Tests.Infra;

public class HttpServerTests
{
    [Theory]
    [InlineData(true, 200)]
    [InlineData(false, 204)] // no login waits for it: the service answers null, sent as an empty reply
    public async Task SamlFormPostFromTheBrowserReachesTheLogin(bool loginWaits, int expectedStatus)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var saml = new SamlService(false);
        string? received = null;
        if (loginWaits)
        {
            saml.OnSamlTokenReceived += token => received = token.SAMLResponse;
        }

        using var server = RestServerFactory.CreateWwwFormRestServer(port, saml);
        server.Start();
        using var browser = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var form = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = "PHNhbWw+PC9zYW1sPg==" });

        var reply = await browser.PostAsync($"http://127.0.0.1:{port}/saml", form);

        Assert.Equal(expectedStatus, (int)reply.StatusCode);
        Assert.Equal(loginWaits ? "PHNhbWw+PC9zYW1sPg==" : null, received);
    }
}
