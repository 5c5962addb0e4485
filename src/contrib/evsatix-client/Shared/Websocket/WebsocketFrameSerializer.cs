/*
 * Writes a frame as bytes: a 2-byte header, an optional extended length, the masking key when
 * masked, and then the payload, masked if needed. A null payload is sent as an empty one. The
 * length encoding is picked from the payload size.
 */
using System;
using System.Collections.Generic;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public static class WebsocketFrameSerializer
{
  public static byte[] SerializeFrame(WebsocketFrame frame)
  {
    var octets = new List<byte>();

    int payloadLen;
    byte[] extendedPayloadLength;

    var payload = frame.Payload ?? new WebsocketPayload(Array.Empty<byte>());
    // Sizes below 126 fit in the 7-bit field, sizes below 65536 use marker 126 with 2 bytes, and
    // anything larger uses marker 127 with 8 bytes.
    if (payload.Data.Length < 126)
    {
      payloadLen = payload.Data.Length;
      extendedPayloadLength = null;
    }
    else if (payload.Data.Length < 65536)
    {
      payloadLen = 126;
      extendedPayloadLength = ((ushort)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
    }
    else
    {
      payloadLen = 127;
      extendedPayloadLength = ((long)payload.Data.Length).ToByteArray(ByteOrder.BigEndian);
    }

    // Packs FIN, RSV1–3, the 4-bit opcode, MASK and the 7-bit length into 16 bits. Example: a
    // final unmasked text frame with 5 bytes becomes 0x81 0x05.
    int flags = frame.IsFin.ToBit();
    flags = (flags << 1) + frame.IsRsv1.ToBit();
    flags = (flags << 1) + frame.IsRsv2.ToBit();
    flags = (flags << 1) + frame.IsRsv3.ToBit();
    flags = (flags << 4) + (byte)frame.Opcode;
    flags = (flags << 1) + frame.IsMasked.ToBit();
    flags = (flags << 7) + payloadLen;

    // add first two bytes
    octets.AddRange(((ushort)flags).ToByteArray(ByteOrder.BigEndian));

    if (extendedPayloadLength != null)
    {
      octets.AddRange(extendedPayloadLength);
    }

    if (frame.IsMasked)
    {
      // add 4 bytes of mask
      octets.AddRange(frame.MaskingKey);

      // change data to masked version
      var maskedPayload = new byte[payload.Data.Length];
      // The payload is masked into a separate array, so the caller's data is left unchanged.
      WebsocketMasking.MaskPayload(payload.Data, 0, payload.Data.Length, maskedPayload, 0, frame.MaskingKey);

      // add masked data octets
      octets.AddRange(maskedPayload);
    }
    else
    {
      // add unmasked data octets
      if (payload.Data != null)
      {
        octets.AddRange(payload.Data);
      }
    }

    return octets.ToArray();
  }
}
