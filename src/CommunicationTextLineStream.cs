/*
 * Presents a line-based text message channel as a non-seekable byte stream. Each read takes one
 * message, appends a newline and copies its UTF-8 bytes into the caller's buffer. Bytes that do
 * not fit are kept in _readBuffer and are returned by later reads before another message is
 * requested. Each write decodes the given bytes as UTF-8 and sends them as one message. Closing
 * marks the stream disposed and disposes the underlying channel.
 */
using Microsoft;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Base.Stream;

public class CommunicationTextLineStream : System.IO.Stream, IDisposableObservable
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ITextMessageCommunication textCommunication;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string debugName;

    /// <summary>
    /// Encoded bytes of the last message that did not fit the caller's buffer; when it is empty,
    /// the next read fetches a new message.
    /// </summary>
    private byte[] _readBuffer;

    public CommunicationTextLineStream(ITextMessageCommunication textCommunication, string debugName = "stream")
    {
        this.textCommunication = textCommunication;
        this.debugName = debugName;
        CanRead = true;
        CanWrite = true;
        CanSeek = false;
        _readBuffer = Array.Empty<byte>();
    }

    public override bool CanRead { get; }

    public override bool CanWrite { get; }

    public override bool CanSeek { get; }

    public override long Length => throw ThrowDisposedOr(new NotSupportedException());

    public override long Position
    {
        get => throw ThrowDisposedOr(new NotSupportedException());
        set => throw ThrowDisposedOr(new NotSupportedException());
    }

    public bool IsDisposed { get; private set; }

    /// <summary>
    /// IsDisposed is set first, so afterwards the unsupported members report disposal instead of
    /// NotSupportedException.
    /// </summary>
    public override void Close()
    {
        IsDisposed = true;
        textCommunication.Dispose();
        base.Close();
    }

    public override void Flush()
    {
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        string message;
        UTF8Encoding encoding = new UTF8Encoding();
        // The leftover already holds the newline added when its message was read, so only a
        // freshly read message gets one.
        if (_readBuffer.Length == 0)
        {
            message = textCommunication.ReadMessage();
            message += "\n";
        }
        else
        {
            message = encoding.GetString(_readBuffer);
        }

        return TransformMessage(buffer, offset, count, message, encoding);
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        string message;
        UTF8Encoding encoding = new UTF8Encoding();
        if (_readBuffer.Length == 0)
        {
            message = await textCommunication.ReadMessageAsync();
            message += "\n";
        }
        else
        {
            message = encoding.GetString(_readBuffer);
        }

        return TransformMessage(buffer, offset, count, message, encoding);
    }

    private int TransformMessage(byte[] buffer, int offset, int count, string message, UTF8Encoding encoding)
    {
        Log.Trace(debugName + " received '" + message + "'");
        int bufferSize = count;
        // The maximum byte count is a cheap upper bound and is checked first; the exact count is
        // computed only when that bound exceeds the buffer. If everything fits, the leftover is
        // cleared and the number of bytes written is returned.
        if (encoding.GetMaxByteCount(message.Length) <= bufferSize || encoding.GetByteCount(message) <= bufferSize)
        {
            _readBuffer = Array.Empty<byte>();
            return encoding.GetBytes(message, 0, message.Length, buffer, offset);
        }

        // Example: "aé" plus the newline encodes to 61 C3 A9 0A. With count 2, bytes[2] is A9, a
        // continuation byte, so count drops to 1. One byte is returned now, and C3 A9 0A is kept
        // for the next read.
        byte[] bytes = encoding.GetBytes(message);
        // split between characters, as the rest is decoded again at the next read
        while ((bytes[count] & 0xC0) == 0x80)
        {
            count--;
        }

        System.Buffer.BlockCopy(bytes, 0, buffer, offset, count);
        int remainingSize = bytes.Length - count;
        byte[] remainingBuffer = new byte[remainingSize];
        System.Buffer.BlockCopy(bytes, count, remainingBuffer, 0, remainingSize);
        _readBuffer = remainingBuffer;
        System.Buffer.BlockCopy(bytes, 0, buffer, offset, count);
        return count;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // Decodes the whole slice at once and sends it as a single message; no newline is added or
        // removed.
        var message = Encoding.UTF8.GetString(buffer, offset, count);
        Log.Trace(debugName + " writing '" + message + "'");
        textCommunication.SendMessage(message);
    }

    public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        var message = Encoding.UTF8.GetString(buffer, offset, count);
        Log.Trace(debugName + " writing '" + message + "'");
        await textCommunication.SendMessageAsync(message);
    }

    public override long Seek(long offset, SeekOrigin origin) => throw ThrowDisposedOr(new NotSupportedException());

    public override void SetLength(long value) => throw ThrowDisposedOr(new NotSupportedException());

    /// <summary>
    /// Verify.NotDisposed throws an ObjectDisposedException once IsDisposed is set; otherwise the
    /// given exception is thrown. The Exception return type only lets callers write throw.
    /// </summary>
    private Exception ThrowDisposedOr(Exception ex)
    {
        Verify.NotDisposed(this);
        throw ex;
    }
}
