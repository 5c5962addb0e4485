using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Security.Tests.Gateway;

/// <summary>
/// A gateway's tunnel end for the proxy device: TLS on a free loopback port with a certificate of its own CA, READY
/// on each tunnel, <c>true</c> to every JSON-RPC request in an uncompressed control packet (subtype 7).
/// </summary>
internal sealed class FakeTunnelGateway : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly List<SslStream> _tunnels = new();

    public FakeTunnelGateway()
    {
        using var caKey = ECDsa.Create();
        var now = DateTimeOffset.UtcNow;
        var caRequest = new CertificateRequest($"CN=Test gateway CA {Guid.NewGuid()}", caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=gateway", key, HashAlgorithmName.SHA256);
        using var certificate = request.Create(ca, now.AddHours(-1), now.AddHours(1), [1, 2, 3]).CopyWithPrivateKey(key);
        _certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
        CaPem = ca.ExportCertificatePem();
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string CaPem { get; }
    public int Opened { get; private set; }
    public int Ended { get; private set; }

    /// <summary>Ends every open tunnel, as a gateway going down does.</summary>
    public void CloseTunnels()
    {
        lock (_tunnels)
        {
            _tunnels.ForEach(tunnel => tunnel.Dispose());
            _tunnels.Clear();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        CloseTunnels();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = ServeAsync(new SslStream(client.GetStream()));
        }
    }

    private async Task ServeAsync(SslStream tunnel)
    {
        try
        {
            await tunnel.AuthenticateAsServerAsync(_certificate);
            lock (_tunnels) _tunnels.Add(tunnel);
            Opened++;
            await tunnel.WriteAsync(new byte[] { 250, 0, 0, 0 }); // READY
            var header = new byte[4];
            while (await tunnel.ReadAtLeastAsync(header, 4, false) == 4)
            {
                var payload = new byte[header[2] << 8 | header[3]];
                await tunnel.ReadExactlyAsync(payload);
                if (header[1] == 7 && JsonNode.Parse(Encoding.UTF8.GetString(payload, 1, payload.Length - 1)) is JsonObject { } request)
                {
                    var reply = Encoding.UTF8.GetBytes($"\0{{\"jsonrpc\":\"2.0\",\"id\":{request["id"]!.ToJsonString()},\"result\":true}}");
                    await tunnel.WriteAsync((byte[])[250, 7, (byte)(reply.Length >> 8), (byte)reply.Length, ..reply]);
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or AuthenticationException)
        {
        }

        Ended++;
    }
}
