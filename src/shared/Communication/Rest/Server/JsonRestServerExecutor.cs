/*
 * Serves REST calls that carry JSON, accepting only a content type of application/json with a
 * UTF-8 charset.
 */
using System;
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server;

public class JsonRestServerExecutor : ServerExecutor, IHttpExecutor
{
    protected override string ContentType => "application/json; charset=utf-8";

    public JsonRestServerExecutor(IRestServerService service)
    {
        Service = service;
    }

    protected override bool IsInvalidContentType(string contentType)
    {
        // Only the first parameter after the media type is read as the charset, and a missing one
        // counts as utf-8. So "application/json" and "application/json; charset=UTF-8" pass, while
        // "application/json; charset=iso-8859-1" fails.
        var contentTypeParameters = contentType.Split(';');
        var charset = "charset=utf-8";
        if (contentTypeParameters.Length > 1)
        {
            charset = contentTypeParameters[1].Trim();
        }

        var type = contentTypeParameters[0].Trim();

        return !type.Equals("application/json", StringComparison.OrdinalIgnoreCase) ||
               !charset.Equals("charset=utf-8", StringComparison.OrdinalIgnoreCase);
    }
}
