/*
 * Serves REST calls sent as HTML form data. Only the media type before the first semicolon is
 * compared, case-insensitively, so parameters such as a charset are ignored and never cause a
 * rejection.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Http.Server.Interfaces;
using Shared.Utility.Json;

namespace Shared.Communication.Rest.Server;

public class WwwFormRestServerExecutor : ServerExecutor, IHttpExecutor
{
    protected override string ContentType => "application/x-www-form-urlencoded";

    public WwwFormRestServerExecutor(IRestServerService service)
    {
        Service = service;
    }

    protected override bool IsInvalidContentType(string contentType)
    {
        var wwwFormRestTypeContentType = "application/x-www-form-urlencoded";
        if (!contentType.Split(';')[0].Trim().Equals(wwwFormRestTypeContentType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
