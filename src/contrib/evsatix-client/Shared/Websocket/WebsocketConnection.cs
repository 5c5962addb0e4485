/*
 * Turns a byte stream into text messages and back. Incoming bytes pile up in _memoryStream.
 * ReadMessage and ReadMessageAsync first try to cut one complete frame off the front of that
 * buffer, and read more bytes only when none is complete. Text frames are returned, pings are
 * answered with pongs, pongs are logged, and a close frame ends reading with an IOException.
 * StartLogic, called after the handshake, starts a background pinger on the same stream. Dispose
 * stops the pinger, sends close code 1000 and disposes the stream.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Websocket.ByteExtensions;

namespace Shared.Websocket;

public class WebsocketConnection : ITextMessageCommunication
{
  private bool useMasking;
  private string name;
  private MemoryStream? _memoryStream;
  private WebsocketConnectionLogicUpdater? _updater;
  private bool _running;
  protected readonly ICommunication Stream;
  /// <summary>
  /// Refreshed each time a read call consumes a complete frame of any kind, pongs included; the
  /// send methods compare it against the timeout.
  /// </summary>
  private DateTime _lastPacketReceiveTime;
  /// <summary>
  /// Seconds. Sends fail once this long has passed without a read call consuming a frame, so
  /// something must keep reading for the pinger's pongs to count.
  /// </summary>
  private const float WebsocketReceiveTimeout = 15;

  public WebsocketConnection(ICommunication stream, bool useMasking, string name)
  {
    this.useMasking = useMasking;
    this.name = name;
    _memoryStream = new MemoryStream();
    _running = true;
    Stream = stream;
    _lastPacketReceiveTime = DateTime.UtcNow;
    // Stays Closed until StartLogic switches it to Open after a successful handshake.
    Status = WebsocketStatus.Closed;
  }

  private double TimeSinceLastPacketReceive => (DateTime.UtcNow - _lastPacketReceiveTime).TotalSeconds;

  protected WebsocketStatus Status { get; set; }
  
  private void HandlePing(WebsocketFrame frame)
  {
    Log.Trace("Received ping message "+name);
    WebsocketConnectionTransmit.SendPongMessage(Stream, frame.Payload, useMasking);
  }

  private static void HandlePong()
  {
    Log.Trace("Received Pong message");
  }

  private void HandleClose(WebsocketFrame frame)
  {
    ushort reason=0;
    if (frame.PayloadLength>=2)
    {
      // A close payload begins with a 2-byte big-endian status code; with fewer than two bytes the
      // logged reason stays 0.
      reason = frame.Payload.Data.ToUInt16(ByteOrder.BigEndian);
    }
    
    Log.Trace($"Received close message:{reason}");
    Status = WebsocketStatus.Closed;
    // Throwing unwinds out of ReadMessage, so the caller learns of the close through an
    // IOException rather than a null result.
    throw new IOException("Connection closed by peer.");
  }

  private void Close(ushort reason)
  {
    Log.Trace("Send close message");
    WebsocketConnectionTransmit.SendCloseMessage(Stream, reason, useMasking);
  }

  private static byte[] UnmaskTextIfNeeded(WebsocketFrame frame)
  {
    var octets = frame.Payload.Data;
    var combinedOctets = octets;
    if (frame.IsMasked)
    {
      var unmasked = new byte[octets.Length];
      WebsocketMasking.UnmaskPayload(octets, 0, octets.Length, unmasked, 0, frame.MaskingKey);
      combinedOctets = unmasked;
    }

    return combinedOctets;
  }

  /// <summary>
  /// Peeks at the buffered header without consuming anything. For example, 0x81 0x05 is a 2-byte
  /// header with no extra header bytes and a 5-byte payload, so 7 buffered bytes are needed before
  /// this returns true.
  /// </summary>
  private bool IsCompleteFrameAndPayloadReceived(out WebsocketFrame? outFrame)
  {
    outFrame = null;
    if (_memoryStream!.Length < 2)
    {
      return false;
    }

    // read frame length
    byte[] lenBytes = new byte[2];

    _memoryStream.Seek(0, SeekOrigin.Begin);
    _memoryStream.Read(lenBytes, 0, lenBytes.Length);
    // The position must go back to the end because ReadMessage appends new bytes at the current
    // position; left at 2, the next write would overwrite buffered data.
    _memoryStream.Seek(0, SeekOrigin.End);

    var frame = WebsocketFrameParser.Parse(lenBytes);

    // read rest of header data
    if (_memoryStream.Length < 2 + frame.ExtraHeaderOctetSize)
    {
      return false;
    }

    int lenOffsetLength = 2 + frame.ExtraHeaderOctetSize;
    byte[] headerData = new byte[lenOffsetLength];
    _memoryStream.Seek(0, SeekOrigin.Begin);
    _memoryStream.Read(headerData, 0, lenOffsetLength);
    _memoryStream.Seek(0, SeekOrigin.End);

    WebsocketFrameParser.ParseExtended(ref frame, headerData);

    // Keeps the 64-bit length small enough for the int cast and array allocation in ReadPayload.
    // An 8-byte length such as 2^40 throws here instead of overflowing there.
    if (frame.PayloadLength > (ulong)(Array.MaxLength - frame.PayloadOffset))
    {
      throw new IOException("Websocket frame too large");
    }

    // calculate length of complete frame
    if ((ulong)(_memoryStream.Length - frame.PayloadOffset) < frame.PayloadLength)
    {
      return false;
    }

    outFrame = frame;
    return true;
  }

  private static string OctetsToText(WebsocketFrame frame)
  {
    var combinedOctets = UnmaskTextIfNeeded(frame);
    return Encoding.UTF8.GetString(combinedOctets, 0, combinedOctets.Length);
  }


  /// <summary>
  /// Loops so that several control frames already buffered ahead of a text frame are all handled in
  /// one call. Returns null once no complete frame is left.
  /// </summary>
  private string? ReturnTextIfComplete()
  {
    while (true)
    {
      if (!IsCompleteFrameAndPayloadReceived(out var frame))
      {
        return null;
      }

      _lastPacketReceiveTime = DateTime.UtcNow;
      var payloadData = ReadPayload(frame!);
      frame!.Payload = new WebsocketPayload(payloadData);

      if (frame.Opcode == WebsocketOpcode.Text)
      {
        return OctetsToText(frame);
      }

      // Any opcode other than ping, pong or close, including continuation and binary frames,
      // throws NotImplementedException here.
      HandleNonTextOpcode(frame);
    }
  }

  /// <summary>
  /// Copies out the payload, then moves any bytes that follow it (the start of the next frame) into
  /// a fresh buffer, so the buffer begins at a frame boundary. Example: with 10 bytes buffered and
  /// a 7-byte frame of offset 2 and length 5, 5 payload bytes are returned and 3 bytes are kept.
  /// </summary>
  private byte[] ReadPayload(WebsocketFrame frame)
  {
    var frameDataOctetCount = (int)frame.PayloadLength + frame.PayloadOffset;
    var payloadData = new byte[frame.PayloadLength];
    var remainingData = new byte[_memoryStream!.Length - frameDataOctetCount];

    _memoryStream.Seek(frame.PayloadOffset, SeekOrigin.Begin);
    _memoryStream.Read(payloadData, 0, payloadData.Length);
    _memoryStream.Read(remainingData, 0, remainingData.Length);

    _memoryStream = new MemoryStream();
    _memoryStream.Write(remainingData, 0, remainingData.Length);
    _memoryStream.Flush();

    return payloadData;
  }

  private void HandleNonTextOpcode(WebsocketFrame frame)
  {
    switch (frame.Opcode)
    {
      case WebsocketOpcode.Ping:
        HandlePing(frame);
        break;
      case WebsocketOpcode.Pong:
        HandlePong();
        break;
      case WebsocketOpcode.Close:
        HandleClose(frame);
        break;
      default:
        throw new NotImplementedException($"Can not handle opcode:{frame.Opcode}");
    }
  }

  /// <summary>
  /// The message is UTF-8 encoded and sent as one or more text frames, masked on the client side.
  /// </summary>
  public void SendMessage(string message)
  {
    if (TimeSinceLastPacketReceive >= WebsocketReceiveTimeout)
    {
      throw new IOException("Timed out");
    }

    if (Log.IsDumpEnabled)
    {
      Log.Dump("-> '" + message + "'");
    }

    var octets = Encoding.UTF8.GetBytes(message);
    WebsocketConnectionTransmit.SendWebsocketData(Stream, false, octets, useMasking);
  }
  
  public async Task SendMessageAsync(string message)
  {
    if (TimeSinceLastPacketReceive >= WebsocketReceiveTimeout)
    {
      throw new IOException("Timed out");
    }

    if (Log.IsDumpEnabled)
    {
      Log.Dump("-> '" + message + "'");
    }

    var octets = Encoding.UTF8.GetBytes(message);
    await WebsocketConnectionTransmit.SendWebsocketDataAsync(this.Stream, false, octets, useMasking);
  }

  
  /// <summary>
  /// Blocks on Stream.Read until a text message is complete. _running is checked only between
  /// reads, so after Dispose this returns null.
  /// </summary>
  public string ReadMessage()
  {
    {
      while (_running)
      {
        string? text = ReturnTextIfComplete();
        if (text != null)
        {
          return text;
        }

        var bytesRead = Stream.Read(0);
        _memoryStream!.Write(bytesRead, 0, bytesRead.Length);
        _memoryStream.Flush();
      }

      return null!;
    }
  }
  
  public async Task<string?> ReadMessageAsync()
  {
    {
      while (_running)
      {
        string? text = ReturnTextIfComplete();
        if (text != null)
        {
          return text;
        }

        var bytesRead = await Stream.ReadAsync();
        await _memoryStream!.WriteAsync(bytesRead, 0, bytesRead.Length);
        await _memoryStream.FlushAsync();
      }

      return null;
    }
  }

  /// <summary>
  /// The pinger is stopped before the close frame is sent, so no ping follows it. An IOException
  /// from sending the close is ignored because the stream may already be dead.
  /// </summary>
  public void Dispose()
  {
    Status = WebsocketStatus.Closed;
    _updater?.Dispose();
    _running = false;
    try
    {
      Close(1000);
    }
    catch (IOException)
    {
      //Already closed..
    }

    Stream.Dispose();
  }

  /// <summary>
  /// Resets the receive time so the 15-second timeout counts from the handshake rather than from
  /// construction.
  /// </summary>
  protected void StartLogic()
  {
    _lastPacketReceiveTime = DateTime.UtcNow;
    Status = WebsocketStatus.Open;
    var logic = new WebsocketConnectionLogic(Stream, useMasking);
    _updater = new WebsocketConnectionLogicUpdater(logic);
    _updater.Run();
  }
}
