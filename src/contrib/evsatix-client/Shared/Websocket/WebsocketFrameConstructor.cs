/*
 * Creates a data frame with a new masking key each time; the serializer uses that key only when
 * masked is true.
 */
namespace Shared.Websocket;

public static class WebsocketFrameConstructor
{
  public static WebsocketFrame ConstructFrame(WebsocketOpcode opcode, byte[] octets, bool isFinalSegment, bool masked)
  {
    return new WebsocketFrame() {
      Opcode = opcode,
      IsFin = isFinalSegment,
      Payload = new WebsocketPayload(octets),
      IsMasked = masked,
      MaskingKey = WebsocketHelper.CreateMaskingKey()
    };
  }
}
