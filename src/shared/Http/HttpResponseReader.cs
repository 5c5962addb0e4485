/*
 * Parses HTTP/1.0 and 1.1 responses piece by piece from byte chunks of any size, returning null
 * until a complete response is available. A state machine moves from waiting for the header,
 * through reading chunk-size lines when Transfer-Encoding is chunked, to waiting for a known
 * number of payload bytes. Incoming bytes pile up in _bufferStream, and consumed bytes are cut off
 * its front. Payload bytes collect in _memoryStream, which CheckHeader creates and PayloadIsDone
 * drops after decoding the body as UTF-8. Input arrays are zeroed after use.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http;

public class HttpResponseReader {
    /// <summary>
    /// Holds bytes that have been received but not yet consumed; parse steps remove consumed bytes
    /// from its front through SkipBuffer.
    /// </summary>
    private readonly MemoryStream _bufferStream = new();

    private HttpReaderState _state = HttpReaderState.WaitingForHeader;

    /// <summary>
    /// Number of bytes the current payload or chunk still needs; zero means the body is already
    /// complete.
    /// </summary>
    private int _payloadLengthToWaitFor;

    /// <summary>
    /// Header-only response built from the latest status line and headers; its fields are copied
    /// into the final response once the body is complete.
    /// </summary>
    private HttpResponse _lastResponse;

    private bool _payloadIsChunked;

    /// <summary>
    /// Collects payload bytes across chunks; it is null between responses and is created each time
    /// a header ends.
    /// </summary>
    private MemoryStream _memoryStream;

    /// <summary>
    /// Chunks completed for the current response. From the second size line on, it tells
    /// CheckChunkedSize that a CRLF ending the previous chunk comes before the size.
    /// </summary>
    private int _chunkCount;

    /// <summary>
    /// Only empties the pending-byte buffer; the parse state, _lastResponse and _memoryStream are
    /// left as they are.
    /// </summary>
    public void CleanUp() {
        _bufferStream.SetLength(0);
    }

    public HttpResponse FeedData(byte[] data) {
        // This was at the top to make it continue working when incorrectly receiving
        // extra CRLF.
        if (_state == HttpReaderState.WaitingForHeader) {
            // If we have sent some garbage CRLF that should be ignored, we need to 
            // strip it here.
            data = SkipToStart(data);
        }

        // Bytes are appended before the state dispatch, so each handler sees everything buffered
        // so far, including leftovers from earlier calls.
        _bufferStream.Write(data, 0, data.Length);
        // The caller's array is zeroed once it has been copied into the buffer.
        Array.Clear(data, 0, data.Length);

        // Any other state value falls through and returns null.
        switch (_state) {
            case HttpReaderState.WaitingForHeader:
                return CheckHeader();

            case HttpReaderState.WaitingForPayload:
                return CheckPayload();

            case HttpReaderState.WaitingForChunkedSize:
                return CheckChunkedSize();
        }

        return null;
    }

    /// <summary>
    /// Strips leading CR and LF bytes only and stops at the first other byte. Example: the bytes
    /// "\r\nHTTP" give a new array starting at H, and the original array is zeroed. An array of
    /// only CR and LF bytes becomes empty.
    /// </summary>
    private static byte[] SkipToStart(byte[] data) {
        var skipCount = 0;

        foreach (byte d in data)
            if (d is (byte)'\n' or (byte)'\r') {
                skipCount++;
            }
            else break;

        if (skipCount == 0) return data;

        if (skipCount == data.Length) {
            return Array.Empty<byte>();
        }

        var returnData = new byte[data.Length - skipCount];
        Array.Copy(data, skipCount, returnData, 0, returnData.Length);
        Array.Clear(data, 0, data.Length);

        return returnData;
    }

    /// <summary>
    /// Parses one hex chunk-size line. First chunk: with buffer "1a\r\n...", index is 2, sizeText
    /// is "1a" (26 bytes) and 4 bytes are skipped. Later chunks: with "\r\n5\r\nhello", the search
    /// starts at 2 and finds index 3, the leading CRLF shifts offset to 2 and index to 1, sizeText
    /// is "5", and 5 bytes are skipped.
    /// </summary>
    private HttpResponse CheckChunkedSize() {
        // Fewer than two bytes cannot hold a line terminator, so it waits for more data.
        if (_bufferStream.Length < 2) {
            return null;
        }

        var data = _bufferStream.ToArray();
        // String indexes are later used as byte counts for SkipBuffer, which holds only while
        // everything up to the size line's CRLF is ASCII.
        var str = Encoding.UTF8.GetString(data, 0, data.Length);

        var offsetStart = _chunkCount > 0 ? 2 : 0;
        var offset = 0;
        var index = str.IndexOf("\r\n", offsetStart, StringComparison.Ordinal);

        if (index == -1) {
            return null;
        }

        if (str.StartsWith("\r\n", StringComparison.Ordinal)) {
            offset = "\r\n".Length;
            index -= "\r\n".Length;
        }

        var sizeText = str.Substring(offset, index);
        // Trim removes surrounding whitespace; a chunk extension after ';' or a size that is not
        // hex makes int.Parse throw FormatException.
        var payloadOctetLength = int.Parse(sizeText.Trim(), NumberStyles.HexNumber);

        SkipBuffer(index + 2 + offsetStart);

        // A zero-size chunk ends the body. If earlier chunks were read, anything still buffered,
        // such as the final CRLF, is dropped before the response is built.
        if (payloadOctetLength == 0) {
            if (_chunkCount > 0 && _bufferStream.Length != 0) {
                SkipBuffer((int)_bufferStream.Length);
            }

            return PayloadIsDone();
        }

        // Otherwise the chunk's bytes are read like a fixed-length payload, and CheckPayload comes
        // back here for the next size line.
        _state = HttpReaderState.WaitingForPayload;
        _payloadLengthToWaitFor = payloadOctetLength;

        return CheckPayload();
    }

    /// <summary>
    /// Waits until the buffer holds at least _payloadLengthToWaitFor bytes, then moves exactly that
    /// many into _memoryStream and drops them from the buffer. Extra bytes stay for the next step,
    /// and a length of 0 completes at once.
    /// </summary>
    private HttpResponse CheckPayload() {
        if (_bufferStream.Length < _payloadLengthToWaitFor) {
            Log.Trace($"We are not done yet. {_bufferStream.Length} waiting for {_payloadLengthToWaitFor}");
            // we do not have the complete payload yet, wait for more data.
            return null;
        }

        var data = _bufferStream.ToArray();
        var buf = new byte[_payloadLengthToWaitFor];
        Array.Copy(data, buf, _payloadLengthToWaitFor);

        _memoryStream.Write(buf, 0, buf.Length);
        _memoryStream.Flush();

        SkipBuffer(_payloadLengthToWaitFor);

        // The chunk count is raised before looking for the next size line, so that lookup skips
        // the CRLF that follows this chunk.
        if (_payloadIsChunked) {
            _chunkCount++;
            _state = HttpReaderState.WaitingForChunkedSize;
            return CheckChunkedSize();
        }

        return PayloadIsDone();
    }

    /// <summary>
    /// Decodes all collected payload bytes as UTF-8 into a new response with the saved status and
    /// headers, then goes back to waiting for a header. Bytes still in _bufferStream are kept for
    /// the next response.
    /// </summary>
    private HttpResponse PayloadIsDone() {
        var data = new byte[_memoryStream.Length];

        // Rewinding is needed because the writes left the stream position at the end.
        _memoryStream.Seek(0, SeekOrigin.Begin);
        ReadFully(_memoryStream, data, data.Length);

        var str = Encoding.UTF8.GetString(data, 0, data.Length);

        var response = new HttpResponse(_lastResponse.Headers, _lastResponse.Code, _lastResponse.CodeText,
            str, _lastResponse.Version);
        _memoryStream = null;

        _payloadLengthToWaitFor = 0;

        _state = HttpReaderState.WaitingForHeader;

        return response;
    }


    /// <summary>
    /// Splits the status line at its first two spaces. Example: "HTTP/1.1 404 Not Found" gives
    /// version HTTP/1.1, code 404 and text "Not Found", while "HTTP/1.1 200" gives code 200 with
    /// empty text. A line with no space makes Substring throw, and a code that is not numeric
    /// raises IOException.
    /// </summary>
    private static FirstLineInfo ParseFirstLine(string firstLine) {
        firstLine = firstLine.Trim();
        var firstSpaceIndex = firstLine.IndexOf(' ');
        var version = firstLine.Substring(0, firstSpaceIndex);
        firstLine = firstLine.Substring(firstSpaceIndex + 1).Trim();

        // extract response code and response text
        var secondSpaceIndex = firstLine.IndexOf(' ');
        var code = firstLine;
        var responseText = "";

        if (secondSpaceIndex != -1) {
            code = firstLine.Substring(0, secondSpaceIndex);
            responseText = firstLine.Substring(secondSpaceIndex).Trim();
        }

        if (!int.TryParse(code, out var number)) {
            throw new IOException($"Could not parse response code '{code}' from string '{firstLine}'");
        }

        return new FirstLineInfo {
            Version = version,
            Code = new HttpResponseCode(number),
            ResponseText = responseText
        };
    }

    private class FirstLineInfo {
        public string Version { get; init; }
        public HttpResponseCode Code { get; init; }
        public string ResponseText { get; init; }
    }


    /// <summary>
    /// Parses one "Name: value" pair per LF-separated line, trimming CR and blanks. Only the first
    /// colon splits, so "Host: a:80" gives the value "a:80". A non-empty line without a colon makes
    /// Substring throw.
    /// </summary>
    private static HttpHeaderDictionary ParseDictionary(string headers) {
        var strParts = headers.Split('\n');

        var dict = new HttpHeaderDictionary();

        foreach (var str in strParts) {
            var stripped = str.Trim();
            if (stripped.Length == 0) // skip empty lines
                continue;

            var headerNameEnd = stripped.IndexOf(':');
            var name = stripped.Substring(0, headerNameEnd).Trim();
            var value = stripped.Substring(headerNameEnd + 1).Trim();

            dict.Add(name, value);
        }

        return dict;
    }

    /// <summary>
    /// Separates the status line from the header lines at the first LF and returns a response
    /// without a body. Headers are parsed before the status line, so header errors surface first.
    /// </summary>
    private static HttpResponse VerifyHeader(string headerString) {
        var str = headerString;

        var i = str.IndexOf('\n');
        var firstLine = i == -1 ? str : str.Substring(0, i);
        firstLine = firstLine.Trim();
        var headers = i == -1 ? "" : str.Substring(i + 1);

        var headersDict = ParseDictionary(headers);
        var lineInfo = ParseFirstLine(firstLine);

        return new HttpResponse(headersDict, lineInfo.Code, lineInfo.ResponseText, null, lineInfo.Version);
    }

    /// <summary>
    /// Removes octetLength bytes from the front of the buffer by taking a copy and writing the rest
    /// back into the emptied stream; octetLength must not exceed the buffered length.
    /// </summary>
    private void SkipBuffer(int octetLength) {
        var data = _bufferStream.ToArray();

        _bufferStream.SetLength(0);
        _bufferStream.Write(data, octetLength, data.Length - octetLength);
    }

    /// <summary>
    /// Looks for the blank line that ends the header; until it appears, nothing is consumed and
    /// null is returned.
    /// </summary>
    private HttpResponse CheckHeader() {
        var data = _bufferStream.ToArray();

        var i = data.AsSpan().IndexOf("\r\n\r\n"u8);

        if (i != -1) {
            // A new body collector is made for every response, replacing any earlier one.
            _memoryStream = new MemoryStream();

            // found the end of the header.

            var dataBuf = new byte[i];
            Array.Copy(data, dataBuf, i);

            var headerText = Encoding.UTF8.GetString(dataBuf, 0, dataBuf.Length);

            // Drops the header and its CRLFCRLF terminator, leaving any payload bytes that arrived
            // in the same read.
            SkipBuffer(i + 4);

            _lastResponse = VerifyHeader(headerText);

            if (_lastResponse.Version != "HTTP/1.1" && _lastResponse.Version != "HTTP/1.0") {
                throw new IOException($"Unsupported HTTP version '{_lastResponse.Version}'.");
            }

            _payloadIsChunked = false;

            // no payload, no need to wait.
            if (_lastResponse.Code.Code == 204) {
                // A 204 response has no body, whatever its headers say.
                _payloadLengthToWaitFor = 0;
            }
            else {
                // When Transfer-Encoding is present, Content-Length is not read; a value other
                // than chunked leaves the payload length unchanged.
                if (_lastResponse.Headers.Exists("Transfer-Encoding")) {
                    var encoding = _lastResponse.Headers.GetString("Transfer-Encoding").Trim();

                    // ToLower makes the match ignore case, so "Chunked" also counts, but a list
                    // such as "gzip, chunked" does not.
                    _payloadIsChunked = encoding.ToLower() == "chunked";
                    _chunkCount = 0;

                    // HTTP/1.1 -- Content-Lenght is ignored when chunking for some reason
                }
                else {
                    var hasContentLength = _lastResponse.Headers.Exists("Content-Length");

                    if (hasContentLength) {
                        // GetInt reports failure through its return value; a length that is
                        // present but cannot be read is fatal.
                        var contentLengthRead = _lastResponse.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor);
                        if (!contentLengthRead) {
                            throw new IOException("Invalid content length.");
                        }
                    }
                    else {
                        // With neither header, the body is treated as empty.
                        _payloadLengthToWaitFor = 0;
                    }
                }
            }

            // Both branches go on parsing at once, so payload bytes already buffered with the
            // header are used without waiting for another read.
            if (_payloadIsChunked) {
                _state = HttpReaderState.WaitingForChunkedSize;
                return CheckChunkedSize();
            }

            _state = HttpReaderState.WaitingForPayload;
            return CheckPayload();
        }

        // no data yet.
        return null;
    }

    /// <summary>
    /// Reads until count bytes have been copied; a source that runs short throws IOException rather
    /// than returning partial data.
    /// </summary>
    private static void ReadFully(MemoryStream source, byte[] buffer, int count) {
        var bufferIndex = 0;

        while (count > 0) {
            var read = source.Read(buffer, bufferIndex, count);
            if (read == 0) {
                throw new IOException("Unexpected end of stream while reading.");
            }

            bufferIndex += read;
            count -= read;
        }
    }
}
