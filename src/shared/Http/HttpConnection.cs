/*
 * Sends one HTTP request at a time over an ICommunication link and blocks until a full response
 * has been parsed. Request works under a lock. It builds the header bytes, adding Content-Length,
 * Content-Type, Connection and Host. It joins them with the payload, sends the result, then feeds
 * incoming reads to a shared HttpResponseReader until that reader yields a response. Status codes
 * that are not a success are turned into typed HttpException instances and thrown. The reader is
 * reused across calls, so its pending-byte buffer is emptied before each read loop.
 */
using System;
using System.Diagnostics;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Http.Header;
using Shared.Ssl.Exceptions;

namespace Shared.Http;

public class HttpConnection : IDisposable {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private ICommunication _conn;

    private readonly HttpResponseReader _responseReader;
    /// <summary>
    /// Guards the shared connection and response reader so that concurrent callers cannot
    /// interleave request bytes or response parsing.
    /// </summary>
    private readonly object _requestLock;

    public HttpConnection(ICommunication communication, HttpHostname hostname) {
        _conn = communication;
        _responseReader = new HttpResponseReader();
        _requestLock = new object();
        Hostname = hostname;
    }

    public void Dispose() {
        _conn.Dispose();
    }

    public HttpHostname Hostname { get; }

    public HttpResponse Request(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data,
        HttpHeaderDictionary dictionary, int extraTimeout = 0) {
        lock (_requestLock) {
            if (Log.IsDebugEnabled) {
                Log.Debug($"[Request: method {method}, uri {uri}, mimeType {mimeType}]");
            }

            var headerData = GetHeaderData(method, uri, mimeType, data, dictionary);

            try {
                WriteBinary(data, headerData);
                return ReadResponse(extraTimeout);
            }
            catch (SslConnectException) {
                // Sizes use integer division by 1000, so a 999-byte header logs as 0 kB.
                Log.Debug($"Request failed. Header was {headerData.Length / 1000} kB, payload was {data.Length / 1000} kB.");
                throw;
            }
            catch (HttpException exception) when (exception.StatusCode == 400) {
                Log.Info($"Request rejected. Header was {headerData.Length / 1000} kB.");
                throw;
            }
        }
    }

    private byte[] GetHeaderData(HttpMethod method, HttpUri uri, HttpMimeType mimeType, byte[] data,
        HttpHeaderDictionary dictionary) {
        var headersToSend = new HttpHeaderDictionary(dictionary);
        // Content-Length is the payload's byte count, so data must not be null; an empty array
        // sends 0.
        headersToSend.Add("Content-Length", data.Length);
        headersToSend.Add("Content-Type", mimeType.Mime);
        headersToSend.Add("Connection", "keep-alive");

        return HeaderToOctets(method, uri, headersToSend);
    }

    private byte[] HeaderToOctets(HttpMethod method, HttpUri uri, HttpHeaderDictionary dictionary) {
        var headersToSend = new HttpHeaderDictionary(dictionary);
        headersToSend.Add("Host", Hostname.HostName);

        var headersText = HttpRequestHeader.Write(method, uri, headersToSend);
        return Encoding.UTF8.GetBytes(headersText);
    }

    private void WriteBinary(byte[] payloadData, byte[] headerData) {
        var data = new byte[headerData.Length + payloadData.Length];
        Array.Copy(headerData, data, headerData.Length);
        Array.Copy(payloadData, 0, data, headerData.Length, payloadData.Length);

        // Both source arrays are zeroed once they are copied, so after this call the caller's
        // payload array holds only zeros and only the combined array is sent.
        Array.Clear(payloadData, 0, payloadData.Length);
        Array.Clear(headerData, 0, headerData.Length);

        _conn.Send(data);
    }

    private HttpResponse ReadResponse(int extraTimeout = 0) {
        // Empties only the reader's pending-byte buffer before the new exchange; other reader
        // state is kept.
        _responseReader.CleanUp();

        var loop = true;
        HttpResponse response = null;

        while (loop) {
            // extraTimeout is passed to every Read. The loop has no limit of its own, so it ends
            // only when the reader yields a response or Read throws.
            var buf = _conn.Read(extraTimeout);

            response = _responseReader.FeedData(buf);

            Array.Clear(buf, 0, buf.Length);

            if (response != null) loop = false;
        }

        // throw an exception if an error response is received.
        if (!response.Code.IsSuccess) {
            // For example, a 404 becomes an HttpNotFoundException that carries the status text and
            // the body.
            throw response.Code.ToException(new HttpResponseMessage(response.CodeText), response.Headers,
                response.Body);
        }

        return response;
    }
}
