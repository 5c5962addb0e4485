// Stand-in for the gateways' tunnel end that the Lite client (ProxyVpnDevice, VpnProxySite) connects to, written from the
// client's callers (VpnProxySite, ControlChannelClient, ControlChannelClientRpcService): per
// gateway a TLS listener that requires a client certificate its host trusts. On each tunnel it sends READY [250,0,0,0],
// answers a PING (subtype 2) with a PONG (3) and the client's JSON-RPC control packets [250,7,lenHi,lenLo, compression 0 or
// 2 (zlib), JSON]: "login" and "update-tokens" checked as GatewayTokenCheck does, "unreachable-sites". It sends gateway
// requests (GatewayCommand) the same way. A tunnel that closes is the site down for the client. No traffic goes through a
// tunnel (the code knows no data format inside it), no fragments are read or sent and no token renewal is announced.
// The controller stand-in hosts it with its CA ("gatewayTunnels": true).
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vpnd;

public sealed class GatewayTunnelStandIn : IDisposable
{
    private const byte Control = 250, Ready = 0, Ping = 2, Pong = 3, JsonRpc = 7, Zlib = 2;

    private readonly Func<X509Certificate2> _certificate;
    private readonly Func<X509Certificate2, bool> _trusted;
    private readonly Action<string> _log;
    private readonly List<Gateway> _gateways = new();
    private int _nextRequestId;

    /// <param name="certificate">The server certificate (with its key) of every gateway.</param>
    /// <param name="trusted">True for a client certificate issued by the CA the gateways trust.</param>
    /// <param name="log">Receives one line per tunnel change and per JSON-RPC message in ("&lt;-") and out ("-&gt;").</param>
    public GatewayTunnelStandIn(Func<X509Certificate2> certificate, Func<X509Certificate2, bool> trusted, Action<string>? log = null)
    {
        _certificate = certificate;
        _trusted = trusted;
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Serves the tunnel end of the site's gateway at <paramref name="host"/> = host[:port] (443 without a port, port 0: a
    /// free one), on that address when it is an IP address, else on 127.0.0.1. Returns host:port with the bound port.
    /// </summary>
    public string Listen(string site, string gateway, string host)
    {
        var uri = new Uri("tls://" + host);
        var entry = new Gateway(site, gateway, new IPEndPoint(
            IPAddress.TryParse(uri.DnsSafeHost, out var address) ? address : IPAddress.Loopback, uri.Port < 0 ? 443 : uri.Port));
        lock (_gateways) _gateways.Add(entry);
        Start(entry);
        return $"{uri.Host}:{entry.Address.Port}";
    }

    /// <summary>The tunnels of the site's gateways open now.</summary>
    public int OpenTunnels(string site)
    {
        lock (_gateways) return _gateways.Where(g => g.Site == site).Sum(g => g.Tunnels.Count);
    }

    /// <summary>The tunnels of the site's gateways opened so far.</summary>
    public int OpenedTunnels(string site)
    {
        lock (_gateways) return _gateways.Where(g => g.Site == site).Sum(g => g.Opened);
    }

    /// <summary>The site's gateways go down: they close their tunnels and refuse connections. False without such a site.</summary>
    public bool Down(string site)
    {
        var gateways = Of(site);
        foreach (var gateway in gateways)
        {
            lock (_gateways)
            {
                gateway.Listener?.Stop();
                gateway.Listener = null;
                gateway.Tunnels.ForEach(tunnel => tunnel.Stream.Dispose());
            }
        }
        return gateways.Count > 0;
    }

    /// <summary>The site's gateways that are down listen again. False without such a site.</summary>
    public bool Up(string site)
    {
        var gateways = Of(site);
        gateways.Where(gateway => gateway.Listener == null).ToList().ForEach(Start);
        return gateways.Count > 0;
    }

    /// <summary>Sends the gateway request on every open tunnel of its site. False when none is open.</summary>
    public bool Send(GatewayCommand command)
    {
        List<Tunnel> tunnels;
        lock (_gateways) tunnels = _gateways.Where(g => g.Site == command.Site).SelectMany(g => g.Tunnels).ToList();
        var request = command.ToRequest($"gw-{Interlocked.Increment(ref _nextRequestId)}");
        return tunnels.Count(tunnel => Write(tunnel, request)) > 0;
    }

    public void Dispose()
    {
        List<string> sites;
        lock (_gateways) sites = _gateways.Select(g => g.Site).Distinct().ToList();
        sites.ForEach(site => Down(site));
    }

    private List<Gateway> Of(string site)
    {
        lock (_gateways) return _gateways.Where(g => g.Site == site).ToList();
    }

    private void Start(Gateway gateway)
    {
        var listener = new TcpListener(gateway.Address);
        listener.Start();
        gateway.Address = (IPEndPoint)listener.LocalEndpoint;
        lock (_gateways) gateway.Listener = listener;
        _log($"gateway {gateway.Name} of '{gateway.Site}' listens on {gateway.Address}");
        _ = AcceptAsync(gateway, listener);
    }

    private async Task AcceptAsync(Gateway gateway, TcpListener listener)
    {
        while (true)
        {
            try
            {
                _ = ServeAsync(gateway, await listener.AcceptTcpClientAsync());
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    private async Task ServeAsync(Gateway gateway, TcpClient client)
    {
        var tunnel = new Tunnel(new SslStream(client.GetStream(), false));
        var name = $"{gateway.Name} of '{gateway.Site}'";
        try
        {
            await tunnel.Stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate(),
                ClientCertificateRequired = true,
                RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is X509Certificate2 c && _trusted(c)
            });
            lock (_gateways)
            {
                if (gateway.Listener == null)
                {
                    return; // went down meanwhile
                }
                gateway.Tunnels.Add(tunnel);
                gateway.Opened++;
            }
            _log($"tunnel of {tunnel.Stream.RemoteCertificate!.Subject} to {name} open: READY");
            tunnel.Write([Control, Ready, 0, 0]);

            var header = new byte[4];
            while (await tunnel.Stream.ReadAtLeastAsync(header, 4, false) == 4 && header[0] == Control)
            {
                var payload = new byte[header[2] << 8 | header[3]];
                await tunnel.Stream.ReadExactlyAsync(payload);
                switch (header[1])
                {
                    case Ping:
                        tunnel.Write([Control, Pong, header[2], header[3], ..payload]);
                        break;
                    case JsonRpc when payload.Length > 1:
                        try
                        {
                            Handle(gateway, tunnel, Decode(payload));
                        }
                        catch (Exception e) when (e is JsonException or InvalidDataException)
                        {
                            _log($"{name}: JSON-RPC packet left aside: {e.Message}");
                        }
                        break;
                    default:
                        _log($"{name}: control packet of subtype {header[1]} ({payload.Length} bytes) left aside");
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or AuthenticationException or ObjectDisposedException)
        {
            _log($"tunnel to {name}: {e.Message}");
        }
        finally
        {
            lock (_gateways) gateway.Tunnels.Remove(tunnel);
            tunnel.Stream.Dispose();
            client.Dispose();
            _log($"tunnel to {name} closed");
        }
    }

    /// <summary>The JSON of a JSON-RPC control packet's payload: compression byte, then the (zlib) text.</summary>
    private static JsonObject Decode(byte[] payload)
    {
        var text = payload[0] switch
        {
            0 => Encoding.UTF8.GetString(payload, 1, payload.Length - 1),
            Zlib => new StreamReader(new ZLibStream(new MemoryStream(payload, 1, payload.Length - 1), CompressionMode.Decompress)).ReadToEnd(),
            var other => throw new InvalidDataException($"compression {other} is not known")
        };
        return JsonNode.Parse(text) as JsonObject ?? throw new JsonException("not a JSON-RPC object");
    }

    /// <summary>Answers the client's request (login, update-tokens, unreachable-sites); logs responses and notifications.</summary>
    private void Handle(Gateway gateway, Tunnel tunnel, JsonObject message)
    {
        _log($"<- {gateway.Name} of '{gateway.Site}': {message.ToJsonString()}");
        var method = GatewayTokenCheck.Text(message["method"]);
        if (method == null || message["id"] is not { } id)
        {
            return; // the client's response to a gateway request, or a notification
        }

        (int Code, string Message)? error = null;
        switch (method)
        {
            case "login":
            case "update-tokens" when tunnel.LoggedIn:
                if (GatewayTokenCheck.Check(message["params"], gateway.Site, method == "login") is { } code)
                {
                    error = ((int)code, code.ToString());
                }
                tunnel.LoggedIn |= method == "login" && error == null;
                break;
            case "update-tokens":
                error = ((int)GatewayErrorCode.NoSession, nameof(GatewayErrorCode.NoSession));
                break;
            case "unreachable-sites":
                break;
            default:
                error = (-32601, $"Method not found: {method}");
                break;
        }

        Write(tunnel, error is { } e
            ? new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } }
            : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone(), ["result"] = true });
        _log($"-> {gateway.Name} of '{gateway.Site}': {(error is { } f ? $"error {f.Code} {f.Message}" : "true")}");
    }

    /// <summary>
    /// Writes a JSON-RPC control packet, compressed as the client does when the JSON is over 100 bytes. False when the
    /// tunnel is closed or the packet would need fragments.
    /// </summary>
    private static bool Write(Tunnel tunnel, JsonObject message)
    {
        var data = Encoding.UTF8.GetBytes(message.ToJsonString());
        byte compression = 0;
        if (data.Length > 100)
        {
            var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal))
            {
                zlib.Write(data);
            }
            (data, compression) = (packed.ToArray(), Zlib);
        }

        if (data.Length >= ushort.MaxValue)
        {
            return false;
        }

        try
        {
            tunnel.Write([Control, JsonRpc, (byte)((data.Length + 1) >> 8), (byte)(data.Length + 1), compression, ..data]);
            return true;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
    }

    private sealed class Gateway(string site, string name, IPEndPoint address)
    {
        public string Site { get; } = site;
        public string Name { get; } = name;
        public IPEndPoint Address { get; set; } = address;
        public TcpListener? Listener { get; set; }
        public List<Tunnel> Tunnels { get; } = new();
        public int Opened { get; set; }
    }

    private sealed class Tunnel(SslStream stream)
    {
        public SslStream Stream { get; } = stream;
        public bool LoggedIn { get; set; }

        /// <summary>Writes a whole packet; one writer at a time.</summary>
        public void Write(byte[] packet)
        {
            lock (this) Stream.Write(packet);
        }
    }
}
