using System.Security.Cryptography;

namespace Shared.Websocket;

public static class WebsocketHelper
{
  public static byte[] CreateMaskingKey()
  {
    return RandomNumberGenerator.GetBytes(4);
  }
}
