namespace Shared.Websocket.ByteExtensions;

public enum ByteOrder
{
  BigEndian
}
