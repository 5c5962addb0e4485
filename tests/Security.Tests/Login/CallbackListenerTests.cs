using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Service;
using Shared.Communication.Rest.Server;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;
using Shared.Ssl;
using Xunit;

namespace Security.Tests.Login;

/// <summary>The browser's calls on the local listener of the SAML and OIDC handlers (on a free port here).</summary>
public class CallbackListenerTests : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly HttpClient _browser = new() { Timeout = TimeSpan.FromSeconds(5) };

    public void Dispose()
    {
        _browser.Dispose();
        _listener.Stop();
    }

    [Theory]
    [InlineData("POST", "/saml", "SAMLResponse=PHNhbWw%2B", 200, "PHNhbWw+")]
    [InlineData("POST", "/saml", "RelayState=x", 400, null)]
    [InlineData("GET", "/saml", null, 404, null)]
    [InlineData("POST", "/other", "SAMLResponse=x", 404, null)]
    [InlineData("POST", "/saml", "SAMLResponse=PHNhbWw%2B", 200, "PHNhbWw+", "application/x-www-form-urlencoded; charset=UTF-8")]
    public async Task SamlResponsePostedByTheBrowserIsDelivered(string method, string path, string? form, int status, string? delivered,
        string contentType = "application/x-www-form-urlencoded")
    {
        var service = new SamlService(false);
        string? received = null;
        service.OnSamlTokenReceived += token => received = token.SAMLResponse;

        var response = await SendAsync(service, method, path, form, contentType);

        Assert.Equal((status, delivered), ((int)response.StatusCode, received));
        if (status == 200) Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        if (status == 400) Assert.Equal("SAML Response may not be empty", await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("/oidc?code=c-1&state=s", 200, "c-1", null)]
    [InlineData("/oidc?code=refused&state=s", 400, "refused", "the code was refused")]
    [InlineData("/oidc?error=access_denied&error_description=no", 400, null, "access_denied")]
    [InlineData("/oidc?state=s", 400, null, "Missing authorization code")]
    [InlineData("/oidc", 400, null, "OIDC Response may not be empty")]
    public async Task OidcCodeBroughtByTheBrowserIsDelivered(string path, int status, string? delivered, string? text)
    {
        var service = new OidcService(false);
        string? received = null;
        service.OnAuthCodeReceived += code =>
        {
            received = code;
            return code == "refused" ? throw new OidcException("the code was refused") : Task.CompletedTask;
        };

        var response = await SendAsync(service, "GET", path, null);

        Assert.Equal((status, delivered), ((int)response.StatusCode, received));
        if (text != null) Assert.Equal(text, await response.Content.ReadAsStringAsync());
    }

    private async Task<HttpResponseMessage> SendAsync(IRestServerService service, string method, string path, string? form,
        string contentType = "application/x-www-form-urlencoded")
    {
        _listener.Start();
        var accept = _listener.AcceptSocketAsync();
        var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{path}");
        if (form != null) request.Content = new StringContent(form) { Headers = { ContentType = MediaTypeHeaderValue.Parse(contentType) } };
        var response = _browser.SendAsync(request);
        var connection = new HttpServerConnection(new SocketCommunication(await accept, 5, "browser"), new WwwFormRestServerExecutor(service));
        new Thread(() => connection.Process().Wait()) { IsBackground = true }.Start();
        return await response;
    }
}
