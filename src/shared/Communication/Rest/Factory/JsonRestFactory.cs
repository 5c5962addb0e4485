using System;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Spa;
using Shared.Http;
using Shared.Ssl;

namespace Shared.Communication.Rest.Factory;

public static class JsonRestFactory
{
    /// <summary>
    /// Connects to the URL (https through the native SSL socket, http over plain TCP) at the given IP
    /// and returns a JSON REST client on that connection. Connect failures surface as IOException.
    /// </summary>
    /// <param name="caCertificate">The CA certificate that validates the server.</param>
    /// <param name="connectionTimeout">Seconds.</param>
    public static RestBase CreateJsonRest(Uri uri, string caCertificate, SpaConfig spa, string overrideSrcIp,
        int? connectionTimeout, string? requestIp)
    {
        ICommunication communication = uri.Scheme == Uri.UriSchemeHttp
            ? new SocketCommunication(uri, connectionTimeout, "JsonRest")
            : new SslSocket(uri, caCertificate, spa, overrideSrcIp, connectionTimeout, "JsonRest");

        try
        {
            communication.Connect(requestIp);
        }
        catch
        {
            communication.Dispose();
            throw;
        }

        return new RestBase(new HttpConnection(communication, new HttpHostname(uri.Host)));
    }
}
