using System.Security.Cryptography;

namespace Shared.Websocket.Security;

public static class Sha1Digest
{
  public static byte[] ComputeHash(byte[] data)
  {
    return SHA1.HashData(data);
  }
}
