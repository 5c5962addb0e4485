/*
 * Holds a parsed HTTP response: status line parts, headers and decoded body, with HTTP/1.1 as the
 * default version. All properties are read-only.
 */
using Shared.Http.Header;

namespace Shared.Http;

public class HttpResponse {
    /// <summary>
    /// Body may be null, as HttpResponseReader passes it when it builds the header-only response
    /// before the payload arrives.
    /// </summary>
    public HttpResponse(HttpHeaderDictionary headers, HttpResponseCode code,
        string codeText, string body, string version = "HTTP/1.1") {
        Version = version;
        Headers = new HttpHeaderDictionary(headers);
        Code = code;
        CodeText = codeText;
        Body = body;
    }

    public string Version { get; }

    public HttpHeaderDictionary Headers { get; }

    public HttpResponseCode Code { get; }

    public string CodeText { get; }

    public string Body { get; }

    public override string ToString() =>
        $"[HttpResponse: Headers={Headers}, Code={Code}, CodeText={CodeText}, Payload={Body}]";
}
