/*
 * Sends JSON requests and multipart file uploads over one HttpConnection and turns JSON responses
 * into typed objects. Request and Upload both build their headers and add the caller's headers
 * after the defaults. Both then go through SendRequest, which times each call and logs it.
 * Disposing the instance disposes the connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Utility.Json;
using Shared.Utility.Version;
using HttpMethod = Shared.Http.Header.HttpMethod;

namespace Shared.Communication.Rest;

public class RestBase(HttpConnection connection) : IDisposable
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly HttpConnection _connection = connection;

    private readonly HttpMimeType _contentType = new("application/json; charset=utf-8");
    private readonly string _clientVersion = ApplicationVersion.Current()?.Version;

    public void Dispose() => _connection.Dispose();

    public JsonRestResult<TContractType> Request<TContractType>(HttpMethod method, string location, object? postData, HttpHeaderDictionary dictionary, int extraTimeout = 0)
    {
        // Without post data the body stays empty, so zero bytes are sent.
        string dataToSend = string.Empty;
        HttpUri httpUri = new(location);

        if (postData is not null)
        {
            dataToSend = Serializer.ToJson(postData);
        }

        byte[] octetsToSend = Encoding.UTF8.GetBytes(dataToSend);
        var headers = new HttpHeaderDictionary();
        headers.Add("Accept", "application/json");
        headers.Add("Accept-Charset", "utf-8");
        headers.Add("User-Agent", "EvsatixClient/" + _clientVersion);

        // Caller headers are added after the defaults Accept, Accept-Charset and User-Agent.
        foreach (var pair in dictionary.Headers)
        {
            headers.Add(pair.Key, pair.Value);
        }

        HttpResponse response = SendRequest(method, httpUri, _contentType, octetsToSend, headers, extraTimeout);
        // An empty response body yields default(TContractType), for example null for a class type,
        // and no deserialization is attempted.
        TContractType returnObject = response.Body.Length != 0 ? Serializer.ToObject<TContractType>(response.Body) : default;

        var jsonRestResult = new JsonRestResult<TContractType>
        {
            JsonObject = returnObject
        };

        return jsonRestResult;
    }

    public void Upload(string location, string filePath, HttpHeaderDictionary dictionary)
    {
        using FileStream fileStream = File.OpenRead(filePath);
        using StreamContent streamContent = new(fileStream);
        using MultipartFormDataContent content = new()
        {
            { streamContent, "file", "evsatix_logs.zip" }
        };

        var headers = new HttpHeaderDictionary();
        headers.Add("User-Agent", "EvsatixClient/" + _clientVersion);

        foreach (var pair in dictionary.Headers)
        {
            headers.Add(pair.Key, pair.Value);
        }

        // The whole multipart body, with the file under form field "file", is built in memory and
        // read synchronously, so the call blocks until it is done.
        byte[] octetsToSend = content.ReadAsByteArrayAsync().Result;
        // The content type is taken from the multipart content so that it carries the generated
        // boundary that separates the parts in the body.
        var contentType = new HttpMimeType(content.Headers.GetValues("Content-Type").First());
        var httpUri = new HttpUri(location);

        // Uploads pass 45 as the extra timeout, where Request defaults to 0.
        SendRequest(HttpMethod.Post, httpUri, contentType, octetsToSend, headers, 45);
    }

    private HttpResponse SendRequest(HttpMethod method, HttpUri httpUri, HttpMimeType contentType, byte[] octetsToSend, HttpHeaderDictionary headers, int extraTimeout)
    {
        Timing timing = new();
        HttpResponse response = _connection.Request(method, httpUri, contentType, octetsToSend, headers, extraTimeout);
        timing.Stop();

        Log.Debug($"{_connection.Hostname} {httpUri} time:{timing.DiffString()}");
        return response;
    }

    /// <summary>
    /// Wraps the deserialized response so that callers reach the object through JsonObject.
    /// </summary>
    public class JsonRestResult<TContractType>
    {
        public TContractType JsonObject { get; set; }
    }
}
