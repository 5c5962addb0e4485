/*
 * Holds one frame's header fields and payload. The parser fills PayloadLength and PayloadOffset
 * from received bytes, while the serializer works the length out from Payload itself.
 */
namespace Shared.Websocket;

public class WebsocketFrame
{
  public bool IsFin { get; set; }
  public bool IsMasked { get; set; }
  public bool IsRsv1 { get; set; }
  public bool IsRsv2 { get; set; }
  public bool IsRsv3 { get; set; }
  public byte[] MaskingKey { get; set; }
  public WebsocketOpcode Opcode { get; set; }
  public WebsocketPayload Payload { get; set; }
  public ulong PayloadLength { get; set; }
  public int PayloadLengthHeaderExtraOctetCount { get; set; }
  public int ExtraHeaderOctetSize { get; set; }
  public int PayloadOffset { get; set; }
}
