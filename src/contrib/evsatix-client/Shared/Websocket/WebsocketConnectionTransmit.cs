/*
 * Builds frames and writes them to the stream. Ping, pong and close go out as single final frames,
 * while message data is split into pieces of at most 64 KiB. Frames are serialized by
 * WebsocketFrameSerializer. When masking is on, each frame gets its own fresh key.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public static class WebsocketConnectionTransmit
{
  private static void SetMask(WebsocketFrame frame)
  {
    frame.IsMasked = true;
    frame.MaskingKey = WebsocketHelper.CreateMaskingKey();
  }

  public static void SendPingMessage(ICommunication stream, bool mask)
  {
    Log.Trace("SendPingMessage");
    var frame = new WebsocketFrame {
      Opcode = WebsocketOpcode.Ping,
      IsFin = true
    };
    if (mask)
    {
      SetMask(frame);
    }

    SendWebsocketFrame(stream, frame);
  }

  /// <summary>
  /// The pong carries the ping's payload back unchanged.
  /// </summary>
  public static void SendPongMessage(ICommunication stream, WebsocketPayload pingData, bool mask)
  {
    var frame = new WebsocketFrame {
      Opcode = WebsocketOpcode.Pong,
      Payload = pingData,
      IsFin = true
    };
    if (mask)
    {
      SetMask(frame);
    }

    SendWebsocketFrame(stream, frame);
  }

  /// <summary>
  /// The close payload is the 2-byte big-endian status code.
  /// </summary>
  public static void SendCloseMessage(ICommunication stream, ushort reason, bool mask)
  {
    var frame = new WebsocketFrame {
      Opcode = WebsocketOpcode.Close,
      IsFin = true,
      Payload = new WebsocketPayload(reason.ToByteArray(ByteOrder.BigEndian))
    };
    if (mask)
    {
      SetMask(frame);
    }

    SendWebsocketFrame(stream, frame);
  }

  /// <summary>
  /// Same splitting as SendWebsocketData, but each frame is serialized here and written with
  /// SendAsync.
  /// </summary>
  public static async Task SendWebsocketDataAsync(ICommunication  stream, bool isBinary, byte[] octets, bool masked)
  {
    var opcode = isBinary ? WebsocketOpcode.Binary : WebsocketOpcode.Text;
    int length = octets.Length;
    int offset = 0;

    do
    {
      // Example: 150000 bytes go out as 65536 (Text), 65536 (Continuation) and 18928
      // (Continuation, final). An empty message still runs once and sends one empty final Text
      // frame.
      int size = Math.Min(length, 65536); // 64 * 1024
      length -= size;

      byte[] segmentedData = new byte[size];
      Array.Copy(octets, offset, segmentedData, 0, size);

      WebsocketFrame frame = WebsocketFrameConstructor.ConstructFrame(opcode, segmentedData, length == 0, masked);

      offset += size;
      // Only the first frame carries Text or Binary; each later piece must be a Continuation
      // frame.
      opcode = WebsocketOpcode.Continuation;

      byte[] serializedFrame = WebsocketFrameSerializer.SerializeFrame(frame);
      await stream.SendAsync(serializedFrame);
    } while (length > 0);
  }

  public static void SendWebsocketData(ICommunication stream, bool isBinary, byte[] octets, bool masked)
  {
    var opcode = isBinary ? WebsocketOpcode.Binary : WebsocketOpcode.Text;
    int length = octets.Length;
    int offset = 0;

    do
    {
      int size = Math.Min(length, 65536); // 64 * 1024
      length -= size;

      byte[] segmentedData = new byte[size];
      Array.Copy(octets, offset, segmentedData, 0, size);

      WebsocketFrame frame = WebsocketFrameConstructor.ConstructFrame(opcode, segmentedData, length == 0, masked);

      offset += size;
      opcode = WebsocketOpcode.Continuation;

      SendWebsocketFrame(stream, frame);
    } while (length > 0);
  }

  private static void SendWebsocketFrame(ICommunication stream, WebsocketFrame frame)
  {
    var serializedFrame = WebsocketFrameSerializer.SerializeFrame(frame);
    stream.Send(serializedFrame);
  }
}
