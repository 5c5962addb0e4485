using System;
using System.Collections.Generic;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public static class WebsocketFrameSerializer
{
  public static byte[] SerializeFrame(WebsocketFrame frame)
  {
    var bits = new List<byte>();

    int byte1;
    byte[] byte2;

    var payload = frame.Payload ?? new WebsocketPayload(Array.Empty<byte>());
    if (payload.Data.Length < 126)
    {
      byte1 = payload.Data.Length;
      byte2 = null;
    }
    else if (payload.Data.Length < 65536)
    {
      byte1 = 126;
      byte2 = ((ushort)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
    }
    else
    {
      byte1 = 127;
      byte2 = ((long)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
    }

    int flags = frame.IsFin.ToBit();
    flags = (flags << 1) + frame.IsRsv1.ToBit();
    flags = (flags << 1) + frame.IsRsv2.ToBit();
    flags = (flags << 1) + frame.IsRsv3.ToBit();
    flags = (flags << 4) + (byte)frame.Opcode;
    flags = (flags << 1) + frame.IsMasked.ToBit();
    flags = (flags << 7) + byte1;

    // add first two bytes
    bits.AddRange(((ushort)flags).ToByteArray(ByteOrder.BigEndian));

    if (byte2 != null)
    {
      bits.AddRange(byte2);
    }

    if (frame.IsMasked)
    {
      // add 4 bytes of mask
      bits.AddRange(frame.MaskingKey);

      // change data to masked version
      var maskedPayload = new byte[payload.Data.Length];
      WebsocketMasking.MaskPayload(payload.Data, 0, payload.Data.Length, maskedPayload, 0, frame.MaskingKey);

      // add masked data octets
      bits.AddRange(maskedPayload);
    }
    else
    {
      // add unmasked data octets
      if (payload.Data != null)
      {
        bits.AddRange(payload.Data);
      }
    }

    return bits.ToArray();
  }
}
