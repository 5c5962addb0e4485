/*
 * Builds an HttpServer on a port whose executor hands requests to the given service. The JSON
 * variant accepts application/json bodies and the form variant accepts
 * application/x-www-form-urlencoded, and each server gets a fixed name.
 */
using Shared.Communication.Rest.Server.Factory.Interfaces;
using Shared.Http.Server;
using Shared.Http.Server.Factory;

namespace Shared.Communication.Rest.Server.Factory;

public static class RestServerFactory
{
    public static HttpServer CreateJsonRestServer(int port, IRestServerService service)
    {
        var executor = new JsonRestServerExecutor(service);
        return HttpServerFactory.CreateServer(port, executor, "JsonRestServer");
    }

    public static HttpServer CreateWwwFormRestServer(int port, IRestServerService service)
    {
        var executor = new WwwFormRestServerExecutor(service);
        return HttpServerFactory.CreateServer(port, executor, "WwwFormRestServer");
    }
}
