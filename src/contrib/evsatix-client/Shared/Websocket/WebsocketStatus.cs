namespace Shared.Websocket;

public enum WebsocketStatus
{
  Connecting,
  Open,
  Closed
}
