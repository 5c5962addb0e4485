/*
 * Performs the client side of the WebSocket opening handshake on an already connected stream.
 * ConnectWebsocket sends an HTTP upgrade request that carries a random key, then reads one
 * response chunk. Upgrade checks that response and then starts the shared keepalive logic. Frames
 * sent from here on are masked.
 */
using System;
using System.IO;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Websocket.Security;

namespace Shared.Websocket;

/// <summary>
/// Client code
/// </summary>
public class WebsocketClientConnection : WebsocketConnection
{
  /// <summary>
  /// Fixed protocol GUID that both sides append to the client key when computing the accept value.
  /// </summary>
  public const string ServerGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

  public WebsocketClientConnection(ICommunication stream,string name)
    : base(stream, true, name)
  {
  }

  public void ConnectWebsocket(Uri uri, string? acceptHeader = null)
  {
    Status = WebsocketStatus.Connecting;
    var handshake = WebsocketRequestHandshake.GenerateWebsocketRequestHandshake(uri,acceptHeader, out var secretKey);
    var handshakeData = Encoding.UTF8.GetBytes(handshake);
    Stream.Send(handshakeData);

    // A single read is expected to hold the whole HTTP response; if it is cut short, FeedData
    // yields null and Upgrade throws "Incomplete response".
    var response = Stream.Read(0);

    Upgrade(response, secretKey);
  }

  private void Upgrade(byte[] handshakeResponse, string secretKey)
  {
    var reader = new HttpResponseReader();
    var response = reader.FeedData(handshakeResponse);

    if (response == null)
    {
      throw new IOException("Incomplete response");
    }

    if (!response.Code.IsSuccess) throw response.Code.ToException(new HttpResponseMessage(response.CodeText), response.Headers, response.Body);

    var serverAcceptHeader = response.Headers.GetString("Sec-WebSocket-Accept");

    // The expected accept value is Base64(SHA-1(key + GUID)). A mismatch means the reply was not
    // computed from this request's key, so the connection is refused.
    var secret = Encoding.UTF8.GetBytes(secretKey + ServerGuid);
    var sha1 = Sha1Digest.ComputeHash(secret);
    var calculatedAcceptHeader = Convert.ToBase64String(sha1);

    if (serverAcceptHeader != calculatedAcceptHeader)
    {
      throw new IOException("Websocket handshake error");
    }

    Log.Debug("Handshake successful!");

    StartLogic();
  }
}
