/*
 * Parses HTTP/1.1 requests on the server side, piece by piece, returning null until a header and
 * its Content-Length body are complete. Bytes pile up in a growable array whose filled length is
 * _bufferPosition. CheckHeader finds the CRLFCRLF end and parses method, path and headers, then
 * CheckPayload waits for the body length and builds the HttpRequest. Consumed bytes are shifted
 * off the front, so extra bytes stay in the buffer. Only GET, PUT, DELETE and POST with version
 * HTTP/1.1 are accepted.
 */
using System;
using System.Text;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http.Server;

public class HttpRequestReader {
    /// <summary>
    /// Starts at 100 KiB and doubles when needed; it never shrinks.
    /// </summary>
    private byte[] _buffer = new byte[1024 * 100];
    /// <summary>
    /// Number of valid bytes at the start of _buffer.
    /// </summary>
    private long _bufferPosition;

    private HttpRequestReaderState _state;
    private int _payloadLengthToWaitFor;
    private HttpRequest _lastRequest;

    public HttpRequestReader() {
        _state = HttpRequestReaderState.WaitingForHeader;
    }

    public HttpRequest FeedData(byte[] data) {
        // Doubling repeats until the new data fits. Example: 102400 buffered bytes plus a
        // 150000-byte chunk grow the buffer to 409600.
        while (data.Length + _bufferPosition > _buffer.Length) {
            Array.Resize(ref _buffer, _buffer.Length*2);
        }
        Array.Copy(data, 0, _buffer, _bufferPosition, data.Length);
        _bufferPosition += data.Length;

        // After a request is returned, any following bytes left in the buffer are parsed only on
        // the next FeedData call.
        switch (_state) {
            case HttpRequestReaderState.WaitingForHeader:
                return CheckHeader();
            case HttpRequestReaderState.WaitingForPayload:
                return CheckPayload();
        }

        return null;
    }

    /// <summary>
    /// Copies exactly the body length from the front of the buffer and decodes it as UTF-8; without
    /// Content-Length the length is 0 and the body is an empty string.
    /// </summary>
    private HttpRequest CheckPayload() {
        if (_bufferPosition < _payloadLengthToWaitFor) {
            Log.Debug($"We are not done yet. {_bufferPosition} waiting for {_payloadLengthToWaitFor}");
            // we do not have the complete payload yet, wait for more data.
            return null;
        }

        var buf = new byte[_payloadLengthToWaitFor];
        Array.Copy(_buffer, buf, _payloadLengthToWaitFor);

        var request = new HttpRequest(
            _lastRequest.Method, _lastRequest.Headers, _lastRequest.Path,
            Encoding.UTF8.GetString(buf));
        Log.Trace(request.ToString());

        SkipBuffer(_payloadLengthToWaitFor);

        _state = HttpRequestReaderState.WaitingForHeader;

        // and we're ready.
        return request;
    }

    /// <summary>
    /// Matching ignores case because the name is upper-cased first. For example, "post" gives
    /// HttpMethod.Post, while "PATCH" throws ArgumentException.
    /// </summary>
    public static HttpMethod MethodFromString(string method) {
        method = method.ToUpper();

        return method switch {
            "GET" => HttpMethod.Get,
            "PUT" => HttpMethod.Put,
            "DELETE" => HttpMethod.Delete,
            "POST" => HttpMethod.Post,
            _ => throw new ArgumentException("Unknown method: " + method)
        };
    }

    public class FirstLineInfo {
        public string Version { get; set; }
        public string Path { get; set; }
        public HttpMethod Method { get; set; }
    }


    /// <summary>
    /// Splits the request line on single spaces into method, path and version. Example: "GET
    /// /status HTTP/1.1" parses. Fewer than three parts throw IndexOutOfRangeException, and any
    /// version other than HTTP/1.1 throws ArgumentException. The version is checked before the
    /// method.
    /// </summary>
    private static FirstLineInfo ParseFirstLine(string firstLine) {
        firstLine = firstLine.Trim();
        var parts = firstLine.Split(' ');

        var version = parts[2];
        if (version != "HTTP/1.1") {
            throw new ArgumentException("Invalid HTTP version: " + version);
        }

        var path = parts[1];
        var method = MethodFromString(parts[0]);

        return new FirstLineInfo
            { Version = version, Path = path, Method = method };
    }

    /// <summary>
    /// Parses one "Name: value" pair per LF-separated line, split at the first colon; empty
    /// segments are dropped, and a line without a colon makes Substring throw.
    /// </summary>
    private static HttpHeaderDictionary ParseDictionary(string headers) {
        var strParts = headers.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        var dict = new HttpHeaderDictionary();

        foreach (var str in strParts) {
            var headerNameEnd = str.IndexOf(':');
            var name = str.Substring(0, headerNameEnd).Trim();
            var value = str.Substring(headerNameEnd + 1).Trim();

            dict.Add(name, value);
        }

        return dict;
    }

    /// <summary>
    /// The whole header is trimmed first, so CRLFs before the request line are tolerated.
    /// </summary>
    private HttpRequest VerifyHeader(string headerString) {
        var str = headerString.Trim();

        var i = str.IndexOf('\n');
        var firstLine = i == -1 ? str : str.Substring(0, i);
        firstLine = firstLine.Trim();
        var headers = i == -1 ? "" : str.Substring(i + 1);

        var headersDict = ParseDictionary(headers);
        var lineInfo = ParseFirstLine(firstLine);

        var requestUri = new HttpUri(lineInfo.Path);
        return new HttpRequest(lineInfo.Method, headersDict, requestUri, null);
    }

    /// <summary>
    /// Shifts the unconsumed tail to the front of the array; Array.Copy handles the overlapping
    /// source and target. octetLength must not exceed _bufferPosition.
    /// </summary>
    private void SkipBuffer(int octetLength) {
        _bufferPosition -= octetLength;
        Array.Copy(_buffer, octetLength, _buffer, 0, _bufferPosition);
    }

    private HttpRequest CheckHeader() {
        // Searches a copy of only the valid bytes, so stale data beyond _bufferPosition is never
        // matched.
        var data = new byte[_bufferPosition];
        Array.Copy(_buffer, data, _bufferPosition);

        var i = data.AsSpan().IndexOf("\r\n\r\n"u8);

        if (i != -1) {
            // found the end of the header.

            var dataBuf = new byte[i];
            Array.Copy(data, dataBuf, i);

            var headerText = Encoding.UTF8.GetString(dataBuf, 0, dataBuf.Length);

            SkipBuffer(i + 4);

            _lastRequest = VerifyHeader(headerText);

            var hasContentLength = _lastRequest.Headers.Exists("Content-Length");

            if (hasContentLength) {
                // The GetInt result is discarded, so a Content-Length that cannot be parsed raises
                // no error here.
                _ = _lastRequest.Headers.GetInt("Content-Length", out _payloadLengthToWaitFor);
            }
            else {
                _payloadLengthToWaitFor = 0;
            }

            // Moves to the payload state even for an empty body, and CheckPayload then completes
            // the request at once.
            _state = HttpRequestReaderState.WaitingForPayload;

            Log.Info("Parsed HTTP header. Waiting for payload.");

            return CheckPayload();
        }

        // no data yet.
        return null;
    }
}
