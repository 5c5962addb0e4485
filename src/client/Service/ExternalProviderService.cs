using System.Net;
using System.Threading.Tasks;
using Shared.Client.Resources;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Client.Service
{
    /// <summary>
    /// Base of the local HTTP callback services of external identity providers (SAML, OIDC).
    /// </summary>
    public abstract class ExternalProviderService : IRestServerService
    {
        private readonly bool _autoLogin;

        protected ExternalProviderService(bool autoLogin)
        {
            _autoLogin = autoLogin;
        }

        public abstract bool PathIsAllowed(HttpUri path);

        public abstract Task<object> Execute(string methodName, HttpRequest request);

        protected static HttpHeaderDictionary GetContentTypeHeaders(string contentType)
        {
            var headers = new HttpHeaderDictionary();
            headers.Add("Content-Type", contentType);
            return headers;
        }

        /// <summary>
        /// The page shown in the browser after the authentication; with auto login it closes itself.
        /// </summary>
        protected string TranslatedHtmlResponse()
        {
            var closeScript = _autoLogin ? "<script>window.close();</script>\n" : "";
            return "<!DOCTYPE html>\n" +
                   "<html>\n" +
                   "<head>\n" +
                   "<meta charset=\"UTF-8\">\n" +
                   $"<title>{WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseTitle)}</title>\n" +
                   "</head>\n" +
                   "<body>\n" +
                   $"<h1>{WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated)}</h1>\n" +
                   $"<p>{WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseCloseWindow)}</p>\n" +
                   $"<button onclick=\"window.close()\">{WebUtility.HtmlEncode(DisplayMessages.SamlHttpResponseClose)}</button>\n" +
                   closeScript +
                   "</body>\n" +
                   "</html>\n";
        }
    }
}
