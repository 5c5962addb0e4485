using System;
using System.IO;
using System.Text;
using System.Web;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Websocket.Security;

namespace Shared.Websocket.Server;

/// <summary>
/// Server code: accepts the websocket upgrade of a connected client.
/// </summary>
public class WebsocketServerConnection : WebsocketConnection
{
  private const string BadRequest = "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
  private const string Unauthorized = "HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";

  public WebsocketServerConnection(ICommunication stream, string name)
    : base(stream, false, name)
  {
  }

  /// <summary>
  /// Reads the upgrade request and answers it (blocking).
  /// When <paramref name="authToken"/> is set, the client must send it as query "token=".
  /// </summary>
  /// <returns>true when the websocket is open; false when the request was refused.</returns>
  public bool Start(string? authToken)
  {
    Status = WebsocketStatus.Connecting;
    HttpRequest request;
    try
    {
      request = ReadRequest();
    }
    catch (IOException e)
    {
      Log.Debug($"Websocket handshake: connection lost. {e.Message}");
      Status = WebsocketStatus.Closed;
      return false;
    }
    catch (Exception e)
    {
      Log.Warn($"Websocket handshake: malformed request. {e.Message}");
      return Refuse(BadRequest);
    }

    var key = request.Headers.GetString("Sec-WebSocket-Key");
    if (request.Method != HttpMethod.Get || string.IsNullOrEmpty(key) ||
        !string.Equals(request.Headers.GetString("Upgrade"), "websocket", StringComparison.OrdinalIgnoreCase))
    {
      Log.Warn($"Websocket handshake: not a websocket upgrade request. {request}");
      return Refuse(BadRequest);
    }

    if (!string.IsNullOrEmpty(authToken) && !HasToken(request, authToken))
    {
      Log.Warn("Websocket handshake: missing or wrong auth token.");
      return Refuse(Unauthorized);
    }

    var accept = Convert.ToBase64String(
      Sha1Digest.ComputeHash(Encoding.UTF8.GetBytes(key + WebsocketClientConnection.ServerGuid)));
    var response = "HTTP/1.1 101 Switching Protocols\r\n" +
                   "Upgrade: websocket\r\n" +
                   "Connection: Upgrade\r\n" +
                   $"Sec-WebSocket-Accept: {accept}\r\n" +
                   "\r\n";
    Stream.Send(Encoding.UTF8.GetBytes(response));

    Log.Debug("Handshake successful!");

    StartLogic();
    return true;
  }

  private HttpRequest ReadRequest()
  {
    var reader = new HttpRequestReader();
    while (true)
    {
      var request = reader.FeedData(Stream.Read(0));
      if (request != null)
      {
        return request;
      }
    }
  }

  private static bool HasToken(HttpRequest request, string authToken)
  {
    var path = request.Path.Uri;
    var queryStart = path.IndexOf('?');
    return queryStart != -1 && HttpUtility.ParseQueryString(path[(queryStart + 1)..])["token"] == authToken;
  }

  private bool Refuse(string response)
  {
    Status = WebsocketStatus.Closed;
    try
    {
      Stream.Send(Encoding.UTF8.GetBytes(response));
    }
    catch (IOException)
    {
      // the client is gone already
    }

    return false;
  }
}
