namespace Shared.Websocket;

public static class WebsocketMasking
{
  public static void MaskPayload(byte[] src, int srcOffset, int count, byte[] dst, int dstOffset, byte[] key)
  {
    for (var i = 0; i < count; i++)
    {
      dst[dstOffset + i] = (byte)(src[srcOffset + i] ^ key[i % 4]);
    }
  }

  public static void UnmaskPayload(byte[] src, int srcOffset, int count, byte[] dst, int dstOffset, byte[] key)
  {
    // XOR with the same key undoes the masking
    MaskPayload(src, srcOffset, count, dst, dstOffset, key);
  }
}
