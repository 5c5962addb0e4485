// Stand-in for the product's controller, written from the client's callers (ControllerFetcher's endpoint table,
// TokenParser, UrlFormatter, SslProvider, the identity providers). HTTPS (HTTP/1.1 over TLS) on 127.0.0.1 with a server
// certificate issued by its CA for 127.0.0.1 and localhost, JSON bodies with Content-Length, in-memory state only. Start it in-process with ControllerStandIn.Start(port, config) or as a
// program (Program.cs). The OIDC identity providers are served on a plain HTTP port of their own, as the client asks
// an identity provider with the system's trust, which does not know the stand-in's CA.
// This file: start/stop, the public API for tests, request dispatch and replies.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Vpnd;

namespace Stubs.Controller;

public sealed partial class ControllerStandIn : IDisposable, IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly Action<string>? _log;
    private readonly byte[] _tokenKey = RandomNumberGenerator.GetBytes(32);
    private readonly List<X509Certificate2> _trustedCas;
    private readonly ConcurrentQueue<string> _requests = new();
    private readonly ConcurrentDictionary<string, ConnectionContext> _connections = new();
    private CertificateAuthority _ca = CertificateAuthority.Create("Stand-in Controller CA");
    private CertificateAuthority? _nextCa;
    private X509Certificate2 _serverCertificate;

    private ControllerStandIn(int port, StandInConfig config, Action<string>? log, int idpPort)
    {
        Config = config.WithDefaults();
        _log = log;
        _nextCa = Config.NextCa ? CertificateAuthority.Create("Stand-in Controller Next CA") : null;
        _trustedCas = Config.TrustedCaFiles.Select(file => X509Certificate2.CreateFromPem(File.ReadAllText(file))).ToList();
        _serverCertificate = _ca.IssueServerCertificate();

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(ControllerStandIn).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(IPAddress.Loopback, port, listen =>
            {
                listen.Protocols = HttpProtocols.Http1;
                listen.Use(next => async connection =>
                {
                    _connections[connection.ConnectionId] = connection;
                    try
                    {
                        await next(connection);
                    }
                    finally
                    {
                        _connections.TryRemove(connection.ConnectionId, out _);
                    }
                });
                listen.UseHttps(new HttpsConnectionAdapterOptions { ServerCertificateSelector = (_, _) => _serverCertificate });
            });
            if (Config.IdentityProviders.Any(provider => provider.Type == ProviderType.Oidc))
            {
                options.Listen(IPAddress.Loopback, idpPort, listen => listen.Protocols = HttpProtocols.Http1);
            }
            options.Limits.MaxRequestBodySize = null;
        });
        _app = builder.Build();
        _app.Run(DispatchAsync);
    }

    /// <summary>The configuration in use, defaults filled in.</summary>
    public StandInConfig Config { get; }

    /// <summary>https://127.0.0.1:&lt;port&gt; — the controller URL the client derives from the profile link.</summary>
    public Uri BaseUrl { get; private set; } = null!;

    /// <summary>http://127.0.0.1:&lt;port&gt; of the OIDC identity providers; null without one.</summary>
    public Uri? OidcBaseUrl { get; private set; }

    /// <summary>The profile link for the first identity provider of the configuration.</summary>
    public string ProfileLink => GetProfileLink(Config.IdentityProviders[0].Name);

    /// <summary>Lower-case hex SHA-256 of the CA's DER, as the profile link carries it.</summary>
    public string CaFingerprint => _ca.Fingerprint;

    /// <summary>Where POST /logs saves the uploads.</summary>
    public string LogsFolder { get; } = Path.Combine(Path.GetTempPath(), "controller-stand-in-logs");

    /// <summary>The gateways' tunnel ends, when the configuration asks for them (GatewayTunnels).</summary>
    public GatewayTunnelStandIn? Tunnels { get; private set; }

    /// <summary>Every request served so far, as "METHOD /path STATUS".</summary>
    public IReadOnlyList<string> Requests => _requests.ToArray();

    /// <summary>
    /// Starts serving on 127.0.0.1:<paramref name="port"/> (0: a free port), and the OIDC identity providers, if any,
    /// over HTTP on 127.0.0.1:<paramref name="idpPort"/> (0: a free port); <paramref name="log"/> gets one line per request.
    /// </summary>
    public static ControllerStandIn Start(int port = 0, StandInConfig? config = null, Action<string>? log = null, int idpPort = 0)
    {
        var standIn = new ControllerStandIn(port, config ?? new StandInConfig(), log, idpPort);
        standIn._app.StartAsync().GetAwaiter().GetResult();
        var addresses = standIn._app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.Select(address => new Uri(address)).ToList();
        standIn.BaseUrl = new Uri($"https://127.0.0.1:{addresses.First(address => address.Scheme == "https").Port}");
        standIn.OidcBaseUrl = addresses.Find(address => address.Scheme == "http") is { } idp ? new Uri($"http://127.0.0.1:{idp.Port}") : null;
        if (standIn.Config.GatewayTunnels)
        {
            // The gateways present the server certificate of the CA and take the client certificates it issued.
            standIn.Tunnels = new GatewayTunnelStandIn(() => standIn._serverCertificate,
                certificate => CertificateAuthority.Chains(certificate, [standIn._ca.Certificate]), log);
            foreach (var site in standIn.Config.Sites)
            {
                site.Gateways.ForEach(gateway => gateway.Host = standIn.Tunnels.Listen(site.Name, gateway.Name, gateway.Host));
            }
        }

        return standIn;
    }

    /// <summary>
    /// The next CA becomes the CA: GET /certificate/ca serves it, GET /certificate/ca/next answers 404, and the server
    /// certificate is issued by it. Open connections are closed, as by a controller restarted with its new certificate,
    /// so that the client's next call meets the new certificate. Certificates of the old CA still sign in.
    /// </summary>
    /// <exception cref="InvalidOperationException">No next CA (nextCa is false, or it is already the CA).</exception>
    public void RotateCa()
    {
        var next = _nextCa ?? throw new InvalidOperationException("No next CA: set \"nextCa\": true in the configuration (once per start).");
        _trustedCas.Add(_ca.Certificate);
        (_ca, _nextCa, _serverCertificate) = (next, null, next.IssueServerCertificate());
        foreach (var connection in _connections.Values)
        {
            connection.Abort();
        }
    }

    /// <summary>
    /// <c>https://127.0.0.1:&lt;port&gt;/&lt;base64url JSON&gt;</c> with profileName, identityProviderName,
    /// caFingerprint (and nextCaFingerprint when there is a next CA), as UrlFormatter reads it.
    /// </summary>
    public string GetProfileLink(string identityProviderName)
    {
        var json = new JsonObject
        {
            ["profileName"] = Config.ProfileName,
            ["identityProviderName"] = identityProviderName,
            ["caFingerprint"] = CaFingerprint
        };
        if (_nextCa != null)
        {
            json["nextCaFingerprint"] = _nextCa.Fingerprint;
        }

        return $"{Origin}/{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json.ToJsonString()))}";
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        Tunnels?.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // ---- dispatch --------------------------------------------------------------------------------------------

    private async Task DispatchAsync(HttpContext context)
    {
        var request = context.Request;
        var path = request.Path.Value ?? "/";
        Reply reply;
        try
        {
            reply = await RouteAsync(context, request.Method, path);
        }
        catch (ErrorReply error)
        {
            reply = error.Reply;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log?.Invoke($"{request.Method} {path} failed: {e}");
            reply = Error(500, "internal-error", $"The stand-in failed: {e.Message}");
        }

        _requests.Enqueue($"{request.Method} {path} {reply.Status}");
        _log?.Invoke($"{request.Method} {path} -> {reply.Status}");

        var response = context.Response;
        response.StatusCode = reply.Status;
        if (reply.ContentType != null)
        {
            response.ContentType = reply.ContentType;
        }

        if (reply.Location != null)
        {
            response.Headers.Location = reply.Location;
        }

        response.ContentLength = reply.Body.Length;
        await response.Body.WriteAsync(reply.Body);
    }

    private Task<Reply> RouteAsync(HttpContext context, string method, string path)
    {
        var oidcPort = !context.Request.IsHttps; // serves only the OIDC identity providers
        switch (oidcPort ? default : (method, path))
        {
            case ("GET", "/certificate/ca"): return Done(GetCa());
            case ("GET", "/certificate/ca/next"): return Done(GetNextCa(context));
            case ("POST", "/certificate/sign"): return SignCertificateAsync(context);
            case ("GET", "/identity-providers/names"): return Done(GetIdentityProviders());
            case ("POST", "/authentication"): return AuthenticateAsync(context);
            case ("POST", "/authentication/otp/initialize"): return InitializeOnBoardingOtpAsync(context);
            case ("POST", "/authentication/otp"): return OnBoardWithOtpAsync(context);
            case ("POST", "/authentication/refresh"): return Done(Refresh(context));
            case ("POST", "/authorization"): return Done(Authorize(context));
            case ("POST", "/claims-token/otp/initialize"): return Done(InitializeRemedyOtp(context));
            case ("POST", "/claims-token/otp"): return RemedyOtpAsync(context);
            case ("POST", "/claims-token/password"): return RemedyPasswordAsync(context);
            case ("POST", "/device-scripts/download"): return DownloadScriptsAsync(context);
            case ("POST", "/logs"): return UploadLogsAsync(context);
            case ("POST", "/logout"): return Done(Logout(context));
        }

        var segments = path.Trim('/').Split('/');
        if (segments is ["idp", var name, ..])
        {
            var provider = Config.IdentityProviders.Find(p => p.Name.Equals(Uri.UnescapeDataString(name), StringComparison.OrdinalIgnoreCase));
            switch (method, provider?.Type, segments.Length > 2 ? string.Join('/', segments[2..]) : "")
            {
                case ("GET", ProviderType.Saml, "saml") when !oidcPort: return Done(SamlLoginPage(context, provider!));
                case ("GET", ProviderType.Oidc, "oidc/authorize") when oidcPort: return Done(OidcAuthorize(context, provider!));
                case ("POST", ProviderType.Oidc, "oidc/token") when oidcPort: return OidcTokenAsync(context, provider!);
            }
        }

        return Done(Error(404, "not-found", $"The stand-in controller does not serve {method} {path}."));
    }

    private static Task<Reply> Done(Reply reply) => Task.FromResult(reply);

    /// <summary>The base URL without its trailing slash.</summary>
    private string Origin => BaseUrl.ToString().TrimEnd('/');

    private static string RandomToken(int bytes) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>The error body the client reads (RestErrorContract, OnBoardingRestErrorContract).</summary>
    private static Reply Error(int status, string id, string message, JsonObject? extra = null) =>
        Reply.Json(Merge(new JsonObject { ["id"] = id, ["message"] = message }, extra), status);

    /// <summary><paramref name="target"/> with copies of the fields of <paramref name="extra"/> set on it.</summary>
    private static JsonObject Merge(JsonObject target, JsonObject? extra)
    {
        foreach (var (key, value) in extra ?? new JsonObject())
        {
            target[key] = value?.DeepClone();
        }

        return target;
    }

    private static ErrorReply Fail(int status, string id, string message, JsonObject? extra = null) =>
        new(Error(status, id, message, extra));

    private static async Task<JsonObject> ReadJsonAsync(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text)
            ? new JsonObject()
            : JsonNode.Parse(text) as JsonObject ?? throw Fail(400, "bad-request", "Expected a JSON object.");
    }

    private static string? Str(JsonNode? node, string name) =>
        node is JsonObject obj && obj[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private sealed record Reply(int Status, byte[] Body, string? ContentType, string? Location = null)
    {
        public static Reply Json(JsonNode? body, int status = 200) =>
            new(status, Encoding.UTF8.GetBytes(body?.ToJsonString(RelaxedJson) ?? "null"), "application/json; charset=utf-8");

        private static readonly System.Text.Json.JsonSerializerOptions RelaxedJson =
            new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static Reply Empty() => new(200, [], null);

        public static Reply Html(string html, int status = 200) =>
            new(status, Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8");

        public static Reply Redirect(string location) => new(302, [], null, location);
    }

    private sealed class ErrorReply(Reply reply) : Exception($"HTTP {reply.Status}")
    {
        public Reply Reply { get; } = reply;
    }
}
