/*
 * Base for the REST executors. It checks the request content type, maps the HTTP method and path
 * to a service method name, runs that method on the service and wraps the result in an HTTP
 * response. Subclasses set Service, the default content type and the content type check.
 */
using System.Threading.Tasks;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server;

public abstract class ServerExecutor
{
    protected IRestServerService Service;

    protected abstract string ContentType { get; }

    public async Task<HttpResponse> Execute(HttpRequest request)
    {
        var contentType = ContentType;

        if (request?.Headers is null)
        {
            return null;
        }

        // Without a Content-Type header the subclass default is checked instead, so such requests
        // pass.
        if (request.Headers.Exists("Content-Type"))
        {
            contentType = request.Headers.GetString("Content-Type");
        }

        if (IsInvalidContentType(contentType))
        {
            Log.Warn("Illegal content-type: " + contentType);
            return CreateJSONResponse(
                new HttpResponseCode(500),
                "Internal Server Error",
                ""
            );
        }

        string method = MethodConverter.MethodToString(request.Method);
        // The first character of the path, normally the slash, is dropped, so GET /status becomes
        // "get_status".
        var methodName = method.ToLower() + "_" + request.Path.Uri[1..];

        // The allow check comes after the content type check, so a bad content type gets a 500
        // even on a disallowed path.
        if (!this.Service.PathIsAllowed(request.Path))
        {
            var headers = CreateHeaders("application/text");
            return new HttpResponse(headers, new HttpResponseCode(404), "Not Found", "Not Found", "HTTP/1.1");
        }

        Log.Debug("Executing " + methodName);
        var resultObject = await this.Service.Execute(methodName, request);

        // We bypass the JSON serialization and return the object directly if it's an HttpResponse
        // This allows the service to return custom HTTP responses with various styles.
        var response = resultObject as HttpResponse;
        if (response is not null)
        {
            return response;
        }

        var jsonResultString = Serializer.ToJson(resultObject);

        // A null result or an empty string gives no body, and the status becomes 204 while the
        // reason text stays "OK".
        if (resultObject is null || resultObject is string s && string.IsNullOrEmpty(s))
        {
            jsonResultString = null;
        }

        var code = new HttpResponseCode(200);
        if (string.IsNullOrEmpty(jsonResultString))
        {
            code = new HttpResponseCode(204);
        }

        return CreateJSONResponse(code, "OK", jsonResultString);
    }

    private static HttpResponse CreateJSONResponse(HttpResponseCode code, string codeText, string jsonBody)
    {
        var headers = CreateHeaders("application/json");
        return new HttpResponse(headers, code, codeText, jsonBody, "HTTP/1.1");
    }

    private static HttpHeaderDictionary CreateHeaders(string mimeType)
    {
        var headers = new HttpHeaderDictionary();
        headers.Add("Content-Type", mimeType);
        return headers;
    }

    protected abstract bool IsInvalidContentType(string contentType);
}
