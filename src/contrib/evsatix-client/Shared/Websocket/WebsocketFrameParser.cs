/*
 * Decodes a frame header in two steps. Parse reads the first two bytes, giving the flags, the
 * opcode and how many more header bytes follow. ParseExtended reads those extra bytes, filling in
 * the real payload length and the masking key, and moves PayloadOffset past them.
 */
using System;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket
{
	public static class WebsocketFrameParser
	{
		public static WebsocketFrame Parse(byte[] data)
		{
			var frame = new WebsocketFrame
			{
				PayloadOffset = 2,
				IsFin = (data[0] & 0x80) == 0x80,
				IsRsv1 = (data[0] & 0x40) == 0x40,
				IsRsv2 = (data[0] & 0x20) == 0x20,
				IsRsv3 = (data[0] & 0x10) == 0x10,
				Opcode = (WebsocketOpcode)(data[0] & 0xF),
				IsMasked = (data[1] & 0x80) == 0x80,
			};

			byte len = (byte)(data[1] & 0x7F);
			// A 7-bit length of 0–125 is the length itself; 126 means a 2-byte length follows, 127
			// an 8-byte one. Example: 126 on a masked frame gives ExtraHeaderOctetSize 6, and
			// PayloadOffset ends at 8.
			frame.PayloadLengthHeaderExtraOctetCount = len < 126 ? 0 : len < 127 ? 2 : 8;
			frame.ExtraHeaderOctetSize = frame.PayloadLengthHeaderExtraOctetCount + (frame.IsMasked ? 4 : 0);
			frame.PayloadLength = len;
			return frame;
		}

		public static void ParseExtended(ref WebsocketFrame frame, byte[] data)
		{
			if (frame.PayloadLengthHeaderExtraOctetCount > 0)
			{
				var payloadLengthExtended = new byte[frame.PayloadLengthHeaderExtraOctetCount];
				var offset = frame.PayloadOffset;
				Buffer.BlockCopy(data, offset, payloadLengthExtended, 0, frame.PayloadLengthHeaderExtraOctetCount);
				frame.PayloadOffset += frame.PayloadLengthHeaderExtraOctetCount;
				frame.PayloadLength = frame.PayloadLengthHeaderExtraOctetCount == 2 ? payloadLengthExtended.ToUInt16(ByteOrder.BigEndian) : payloadLengthExtended.ToUInt64(ByteOrder.BigEndian);
			}

			if (frame.IsMasked)
			{
				frame.MaskingKey = new byte[4];
				Array.Copy(data, frame.PayloadOffset, frame.MaskingKey, 0, 4);
				frame.PayloadOffset += 4;
			}
			else
			{
				// Unmasked frames carry no key, so it is cleared here.
				frame.MaskingKey = null;
			}
		}
	}
}
