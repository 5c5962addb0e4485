/*
 * Runs the client as a system service. The constructor wires a ServiceUiHandler and a
 * ServiceListener whose headless connections parse configuration through ConfigureParser, and it
 * passes waitForReady false to the base. StartService starts the listener before the business
 * logic and can block until the logic task ends.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;


namespace Shared.Client.App;

public class ServiceApp : ApplicationContext, ISystemService
{
    private readonly ServiceListener _serviceListener;
    private readonly ServiceUiHandler _serviceUiHandler;

    public ServiceApp(
        StatusProvider statusProvider,
        IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager configurationManager,
        IPlatformTools platformTools,
        LogicFactory logicFactory,
        string? workingDirectory = null
        ) : base(logicFactory, false)
    {
        _serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);
        _serviceListener = new ServiceListener(communicationServerFactory,
            new HeadlessConnectionFactory(new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup), _serviceUiHandler), workingDirectory);
    }

    /// <summary>
    /// Order matters: the UI handler is disposed first, then the logic is told to stop and awaited
    /// before the listener is disposed. base.Dispose then shuts down and disposes the logic again.
    /// </summary>
    public override void Dispose()
    {
        _serviceUiHandler.Dispose();
        ShutdownBusinessLogic();
        WaitForBusinessLogicThread();
        _serviceListener.Dispose();
        base.Dispose();
    }
    public async Task StartService(bool blocking = false)
    {
        _serviceListener.Start();
        await StartBusinessLogic();
        if (blocking)
        {
            WaitForBusinessLogicThread();
        }
    }
}
