/*
 * Holds a parsed HTTP request: method, path, headers and UTF-8 body, as HttpRequestReader produces
 * them. Properties can be set only inside the class.
 */
using Shared.Http.Header;

namespace Shared.Http.Server;

public class HttpRequest {
    public HttpRequest(HttpMethod method, HttpHeaderDictionary headers, HttpUri path, string body) {
        Method = method;
        Headers = new HttpHeaderDictionary(headers);
        Path = path;
        Body = body;
    }

    public HttpMethod Method { get; private set; }

    public HttpHeaderDictionary Headers { get; private set; }

    public HttpUri Path { get; private set; }

    public string Body { get; private set; }


    /// <summary>
    /// Path is left out of the text form.
    /// </summary>
    public override string ToString() {
        return $"[HttpRequest: Method={Method}, Headers={Headers}, Body={Body}]";
    }
}
