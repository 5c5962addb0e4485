/*
 * Hands each new JSON-RPC connection its own HeadlessJsonRpcService. Every service it creates
 * shares the same ConfigureParser and ServiceUiHandler instances.
 */
using Shared.Service.Interfaces;
using Shared.Service.Configurator;

namespace Shared.Service.Headless;

public class HeadlessConnectionFactory : IJsonRpcServiceOnConnectionFactory
{
    private readonly ConfigureParser _configureParser;
    private readonly ServiceUiHandler _serviceUiHandler;

    public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
    {
        _configureParser = configureParser;
        _serviceUiHandler = serviceUiHandler;
    }
    /// <summary>
    /// Returns a new service object on every call, so no per-connection state is shared.
    /// </summary>
    public object CreateService()
    {
        return new HeadlessJsonRpcService(_configureParser, _serviceUiHandler);
    }
}
