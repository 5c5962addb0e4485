using System.Buffers.Binary;

namespace Shared.Websocket.ByteExtensions;

/// <summary>
/// Conversions in network byte order (the only <see cref="ByteOrder"/> the websocket code uses).
/// </summary>
public static class ByteConversionExtensions
{
  public static int ToBit(this bool value)
  {
    return value ? 1 : 0;
  }

  public static byte[] ToByteArray(this ushort value, ByteOrder order)
  {
    var bytes = new byte[2];
    BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
    return bytes;
  }

  public static byte[] ToByteArray(this long value, ByteOrder order)
  {
    var bytes = new byte[8];
    BinaryPrimitives.WriteInt64BigEndian(bytes, value);
    return bytes;
  }

  public static ushort ToUInt16(this byte[] bytes, ByteOrder order)
  {
    return BinaryPrimitives.ReadUInt16BigEndian(bytes);
  }

  public static ulong ToUInt64(this byte[] bytes, ByteOrder order)
  {
    return BinaryPrimitives.ReadUInt64BigEndian(bytes);
  }
}
