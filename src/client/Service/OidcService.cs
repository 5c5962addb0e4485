/*
 * Handles the query-string reply of an OpenID Connect sign-in arriving over HTTP. Only paths
 * starting with /oidc are accepted, and only methods starting with get_oidc are processed. The
 * query string is split off the method name and checked first for an error, then for an
 * authorization code. The code is handed to OnAuthCodeReceived, and the awaited handler's outcome
 * decides between an HTML success page and a 400 reply.
 */
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using System.Threading.Tasks;
using System.Web;

namespace Shared.Client.Service
{
    public class OidcService : ExternalProviderService
    {
        public OidcService(bool autoAuth) : base(autoAuth) { }

        public event AuthCodeReceived OnAuthCodeReceived;

        public override bool PathIsAllowed(HttpUri path)
        {
            return path.Uri.StartsWith("/oidc");
        }

        public override async Task<object> Execute(string methodName, HttpRequest request)
        {
            if (!methodName.StartsWith("get_oidc"))
            {
                Log.Warn("Wrong HTTP method: " + methodName);
                return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(404), "Not Found", "Not Found");
            }

            // The method name carries the query: get_oidc?code=abc splits into get_oidc and
            // code=abc, which parses to one parameter, code.
            var methodParts = methodName.Split("?");
            var queryParams = HttpUtility.ParseQueryString(methodParts.Length > 1 ? methodParts[1] : "");

            if (queryParams.Count == 0)
            {
                return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", "OIDC Response may not be empty");
            }

            // A provider error is checked before the code, so a reply carrying both is refused
            // with the error text as its body.
            string error = queryParams["error"];
            if (!string.IsNullOrEmpty(error))
            {
                var error_description = queryParams["error_description"] == null ? "" : queryParams["error_description"];
                Log.Warn($"OIDC request failed: {error} - {error_description}");

                return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", error);
            }

            string code = queryParams["code"];
            if (string.IsNullOrEmpty(code))
            {
                Log.Warn("OIDC request came without any code.");
                return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", "Missing authorization code");
            }

            return await PostCodeAsync(code);
        }

        private async Task<HttpResponse> PostCodeAsync(string code)
        {
            // The handler is awaited, so an OidcException it throws becomes a 400 carrying its
            // message; other exceptions propagate to the caller.
            if (OnAuthCodeReceived != null)
            {
                try
                {
                    await OnAuthCodeReceived(code);
                    return new HttpResponse(GetContentTypeHeaders("text/html; charset=UTF-8"), new HttpResponseCode(200), "OK", TranslatedHtmlResponse());
                }
                catch (OidcException e)
                {
                    Log.Warn(e.Message);
                    return new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", e.Message);
                }
            }
            else
            {
                Log.Warn("Received an OAuth auth code unexpectedly.");
                // With no subscriber, null is returned instead of a response.
                return null;
            }
        }
    }
}
