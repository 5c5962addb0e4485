/*
 * Accepts a SAML response posted as a form body to /saml or /saml/ for methods starting with
 * post_saml. It pulls out the SAMLResponse field, wraps it in a SamlTokenContract and raises
 * OnSamlTokenReceived, then replies with the translated HTML page. Unlike the OIDC path, the event
 * is raised without awaiting, and the 200 page is sent as soon as the handler returns.
 */
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using System.Threading.Tasks;
using System.Web;

namespace Shared.Client.Service
{
    public class SamlTokenContract
    {
        public string SAMLResponse { get; set; }
    }
    public class SamlService : ExternalProviderService
    {
        public SamlService(bool autoSaml) : base(autoSaml) { }

        public event SamlTokenReceived OnSamlTokenReceived;

        public override bool PathIsAllowed(HttpUri path)
        {
            // Only the exact paths /saml and /saml/ match; /saml/x is rejected.
            switch (path.Uri)
            {
                case "/saml/":
                case "/saml":
                    return true;
                default:
                    return false;
            }
        }

        public override Task<object> Execute(string methodName, HttpRequest request)
        {
            if (!methodName.StartsWith("post_saml"))
            {
                return Task.FromResult<object>(new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(404), "Not Found", "Not Found"));
            }

            // The body is parsed as URL-encoded form data, so SAMLResponse=abc%3D yields abc=.
            var queryParams = HttpUtility.ParseQueryString(request.Body);
            string samlResponse = queryParams.Get("SAMLResponse");

            if (string.IsNullOrEmpty(samlResponse))
            {
                return Task.FromResult<object>(new HttpResponse(GetContentTypeHeaders("text/plain"), new HttpResponseCode(400), "Bad Request", "SAML Response may not be empty"));
            }


            return Task.FromResult<object>(post_saml(samlResponse));
        }

        private HttpResponse post_saml(string samlResponse)
        {
            if (OnSamlTokenReceived != null)
            {
                var contract = new SamlTokenContract() { SAMLResponse = samlResponse };
                OnSamlTokenReceived(contract);

                return new HttpResponse(GetContentTypeHeaders("text/html; charset=UTF-8"), new HttpResponseCode(200), "OK", TranslatedHtmlResponse());
            }
            else
            {
                Log.Warn("Received a SAML token unexpectedly.");
                // With no subscriber, null is returned instead of a response.
                return null;
            }
        }
    }
}
