/*
 * Reads JSON-RPC messages from a pipe in which each message ends with a newline, optionally
 * preceded by a carriage return. ReadCoreAsync loops until it has a complete non-empty line, hands
 * that line to the formatter and consumes it. Writing is left to the base handler.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Pipelines;
using System.Threading;
using System.Threading.Tasks;
using Microsoft;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Communication.Rpc.Factory;

public class NewLineDelimitedMessageHandlerWrapper : NewLineDelimitedMessageHandler
{
    public NewLineDelimitedMessageHandlerWrapper(Stream writer, Stream reader, IJsonRpcMessageTextFormatter formatter)
        : base(writer, reader, formatter) { }

    protected override async ValueTask<JsonRpcMessage> ReadCoreAsync(CancellationToken cancellationToken)
    {
        Assumes.NotNull(Reader);
        while (true)
        {
            var readResult = await Reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            var buffer = readResult.Buffer;

            // If the reader completes without any bytes available, we're done.
            if (buffer.Length == 0 && readResult.IsCompleted)
            {
                return null!;
            }

            // Search for the '\n' character unescaped.
            SequencePosition? newLineSequencePosition = buffer.PositionOf((byte)'\n');

            if (newLineSequencePosition == null)
            {
                if (readResult.IsCompleted)
                {
                    throw new EndOfStreamException();
                }

                // Marking everything as examined but nothing as consumed makes the next read wait
                // for more bytes instead of returning the same partial data.
                Reader.AdvanceTo(buffer.Start, buffer.End);
                continue;
            }

            var jsonBuffer = buffer.Slice(0, newLineSequencePosition.Value);
            // The line is copied so it stays valid after AdvanceTo releases the pipe buffer.
            var line = new ReadOnlySequence<byte>(jsonBuffer.ToArray());

            SequencePosition? carriageReturn = line.PositionOf((byte)'\r');
            // Trimming happens only when the first '\r' in the line is also its last byte.
            if (carriageReturn.HasValue && line.GetPosition(1, carriageReturn.Value).Equals(line.End))
            {
                // We found "\r\n" sequence instead of just "\n", so trim off the '\r' as well.
                line = line.Slice(0, line.Length - 1);
            }

            try
            {
                if (line.Length > 0)
                {
                    // Deserialize the JsonRpcMessage.
                    var jsonrpcMessage = Formatter.Deserialize(line);
                    return jsonrpcMessage;
                }
            }
            finally
            {
                // This runs after a deserialize and also when it throws, so the line and its
                // newline are consumed either way. An empty line is skipped and the loop reads on.
                Reader.AdvanceTo(buffer.GetPosition(1, newLineSequencePosition.Value));
            }
        }
    }
}
