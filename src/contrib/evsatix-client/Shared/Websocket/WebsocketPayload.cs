namespace Shared.Websocket;

public class WebsocketPayload
{
  public WebsocketPayload(byte[] data)
  {
    Data = data;
  }

  public byte[] Data { get; }
}
