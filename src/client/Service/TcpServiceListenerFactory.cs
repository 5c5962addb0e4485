using Shared.Client.Logic.Factory;

namespace Shared.Client.Service;

/// <summary>
/// Listens for the local UI program on a loopback TCP port; the local UI sends no auth token.
/// </summary>
public class TcpServiceListenerFactory : IServiceListenerFactory
{
    private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
    private readonly int _port;
    private readonly bool _quitOnConnectionLost;

    public TcpServiceListenerFactory(EmpowerLiveAppFactory empowerLiveAppFactory, int port, bool quitOnConnectionLost)
    {
        _empowerLiveAppFactory = empowerLiveAppFactory;
        _port = port;
        _quitOnConnectionLost = quitOnConnectionLost;
    }

    public IServiceListener CreateServiceListener() =>
        new TcpServiceListener(_empowerLiveAppFactory, _port, _quitOnConnectionLost);
}
