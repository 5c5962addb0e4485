/*
 * Creates a RestFetcher for a controller URL, passing on the stored connection timeout. Only the
 * http and https schemes are accepted, and anything else throws FormatException. Without a SPA
 * config on the URL the built-in one is used.
 */
using System;
using System.Diagnostics;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Communication.Rest.Factory;
using Shared.Http;
using Shared.Http.Server;

namespace Shared.Communication.Rpc.Fetcher.Factory;

public class MultiFetcherEndpoint(int? connectionTimeout = null)
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int? _connectionTimeout = connectionTimeout;

    public RestFetcher GetFetcher(ControllerUrl controllerUrl, string overrideSrcIp, string caCertificate, HttpAcceptHeader? acceptHeader = null)
        => controllerUrl.Url.Scheme switch
        {
            "https" or "http" => new RestFetcher(new JsonRestConnectionFactory(controllerUrl.Url, _connectionTimeout), caCertificate, controllerUrl.Spa ?? SpaConfig.BuiltIn(), overrideSrcIp, acceptHeader),
            _ => throw new FormatException($"Illegal scheme: '{controllerUrl.Url.Scheme}'")
        };
}
