using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Client.Service;
using Shared.Communication.Rest.Server;
using Shared.Communication.Rest.Server.Factory;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Header;
using Shared.Http.Server;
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

    [Theory]
    [InlineData("POST /saml HTTP/1.1\r\nHost: localhost\r\nX-Site: Zürich\r\nContent-Length: 23\r\n\r\nSAMLResponse=PHNhbWw%2B", "HTTP/1.1 200 OK")]
    [InlineData("POST /saml HTTP/1.1\r\n\r\n", "HTTP/1.1 400 Bad Request")] // the request line alone
    public void RequestWrittenByHandIsAnswered(string request, string statusLine)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var saml = new SamlService(false);
        saml.OnSamlTokenReceived += _ => { };
        using var server = RestServerFactory.CreateWwwFormRestServer(port, saml);
        server.Start();
        using var browser = new Socket(SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
        browser.Connect(IPAddress.Loopback, port);

        browser.Send(Encoding.UTF8.GetBytes(request));
        var reply = new byte[4096];

        Assert.StartsWith(statusLine, Encoding.UTF8.GetString(reply, 0, browser.Receive(reply)));
    }

    [Fact]
    public async Task JsonBodyIsTakenInWhateverTheCaseOfItsContentType()
    {
        var headers = new HttpHeaderDictionary();
        headers.Add("Content-Type", "Application/JSON; charset=UTF-8");

        var response = await new JsonRestServerExecutor(new Accepting()).Execute(new HttpRequest(HttpMethod.Post, headers, new HttpUri("/x"), "{}"));

        Assert.Equal(200, response.Code.Code);
    }

    private class Accepting : IRestServerService
    {
        public bool PathIsAllowed(HttpUri path) => true;

        public Task<object> Execute(string methodName, HttpRequest request) => Task.FromResult<object>(true);
    }
}
