/*
 * Headless form of the configurator RPC service. The ServiceUiHandler serves as its config handler
 * and also carries out logout.
 */
namespace Shared.Service.Headless;

internal class HeadlessJsonRpcService : ConfiguratorJsonRpcService
{
    private ServiceUiHandler _serviceUiHandler;

    public HeadlessJsonRpcService(Configurator.ConfigureParser configureParser, ServiceUiHandler serviceUiHandler): base(configureParser, serviceUiHandler)
    {
        _serviceUiHandler = serviceUiHandler;
    }
    
    public override void Logout()
    {
        // RequestLogout does nothing while the connection is idle or disconnecting.
        _serviceUiHandler.RequestLogout();
    }
}
