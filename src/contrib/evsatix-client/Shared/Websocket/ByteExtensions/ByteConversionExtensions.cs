using System.Buffers.Binary;

namespace Shared.Websocket.ByteExtensions;

public static class ByteConversionExtensions
{
  public static int ToBit(this bool value)
  {
    return value ? 1 : 0;
  }

  public static byte[] ToByteArray(this ushort value, ByteOrder order)
  {
    var bytes = new byte[2];
    if (order == ByteOrder.BigEndian)
    {
      BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
    }
    else
    {
      BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
    }

    return bytes;
  }

  public static byte[] ToByteArray(this long value, ByteOrder order)
  {
    var bytes = new byte[8];
    if (order == ByteOrder.BigEndian)
    {
      BinaryPrimitives.WriteInt64BigEndian(bytes, value);
    }
    else
    {
      BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
    }

    return bytes;
  }

  public static ushort ToUInt16(this byte[] bytes, ByteOrder order)
  {
    return order == ByteOrder.BigEndian
      ? BinaryPrimitives.ReadUInt16BigEndian(bytes)
      : BinaryPrimitives.ReadUInt16LittleEndian(bytes);
  }

  public static ulong ToUInt64(this byte[] bytes, ByteOrder order)
  {
    return order == ByteOrder.BigEndian
      ? BinaryPrimitives.ReadUInt64BigEndian(bytes)
      : BinaryPrimitives.ReadUInt64LittleEndian(bytes);
  }
}
