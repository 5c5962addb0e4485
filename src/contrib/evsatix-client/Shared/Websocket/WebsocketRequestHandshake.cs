/*
 * Builds the HTTP GET upgrade request with Host, version 13 and a random 16-byte Base64 key. The
 * key is returned through out so the caller can check the server's accept value. An Accept header
 * is added only when one is supplied.
 */
using System;
using System.Security.Cryptography;
using Shared.Http;
using Shared.Http.Header;

namespace Shared.Websocket;

public static class WebsocketRequestHandshake
{
  public static string GenerateWebsocketRequestHandshake(Uri url, string? acceptHeader, out string key)
  {
    var headers = new HttpHeaderDictionary();
    headers.Add("Upgrade", "websocket");
    headers.Add("Host", url.Host);
    headers.Add("Connection", "Upgrade");
    headers.Add("Sec-WebSocket-Version", "13");

    key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    headers.Add("Sec-WebSocket-Key", key);

    if (acceptHeader != null)
    {
      headers.Add("Accept", acceptHeader);
    }

    // The request line carries only the path and query; the host goes in the Host header.
    var uri = new HttpUri(url.PathAndQuery);
    return HttpRequestHeader.Write(HttpMethod.Get, uri, headers);
  }
}
