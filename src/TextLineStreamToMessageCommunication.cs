/*
 * Frames text messages as newline-terminated lines over a byte communication. Sending encodes the
 * message to UTF-8 as it is, without adding a newline. Reading pulls chunks into _textBuffer until
 * it holds a newline, then returns the text before the first newline and keeps the rest for later
 * calls. One chunk can therefore serve several messages.
 */
using Shared.Base.Stream.Interfaces;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace Shared.Base.Stream;

public class TextLineStreamToMessageCommunication : ITextMessageCommunication
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ICommunication communication;
    private string _textBuffer;
    /// <summary>
    /// A stateful decoder keeps a multibyte character that is split across chunks until its
    /// remaining bytes arrive, instead of producing replacement characters.
    /// </summary>
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

    public TextLineStreamToMessageCommunication(ICommunication communication)
    {
        this.communication = communication;
        _textBuffer = string.Empty;
    }

    public void SendMessage(string message)
    {
        byte[] bufferToSend = Encoding.UTF8.GetBytes(message);
        communication.Send(bufferToSend);
    }

    public async Task SendMessageAsync(string message)
    {
        byte[] bufferToSend = Encoding.UTF8.GetBytes(message);
        await communication.SendAsync(bufferToSend);
    }

    public string ReadMessage()
    {
        while (_textBuffer.IndexOf('\n') == -1)
        {
            var dataAsBuffer = communication.Read();
            var chars = new char[_decoder.GetCharCount(dataAsBuffer, 0, dataAsBuffer.Length)];
            _textBuffer += new string(chars, 0, _decoder.GetChars(dataAsBuffer, 0, dataAsBuffer.Length, chars, 0));
        }

        return CommandFromBuffer();
    }

    public async Task<string> ReadMessageAsync()
    {
        while (_textBuffer.IndexOf('\n') == -1)
        {
            var dataAsBuffer = await communication.ReadAsync();
            var chars = new char[_decoder.GetCharCount(dataAsBuffer, 0, dataAsBuffer.Length)];
            _textBuffer += new string(chars, 0, _decoder.GetChars(dataAsBuffer, 0, dataAsBuffer.Length, chars, 0));
        }

        return CommandFromBuffer();
    }

    /// <summary>
    /// Example: for the buffer "ab\ncd" it returns "ab" and keeps "cd"; a carriage return before
    /// the newline stays in the returned text.
    /// </summary>
    private string CommandFromBuffer()
    {
        int newLineIndex = _textBuffer.IndexOf('\n');
        string command = _textBuffer.Substring(0, newLineIndex);
        _textBuffer = _textBuffer.Substring(newLineIndex + 1);
        return command;
    }

    public void Dispose() => communication.Dispose();
}
