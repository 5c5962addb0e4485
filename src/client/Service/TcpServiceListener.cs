using System;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Ssl.Server;
using Shared.Websocket.Server;

namespace Shared.Client.Service;
public class TcpServiceListener : IServiceListener
{
    readonly TcpSocketListener _tcpListener;
    readonly LiveAppHandler _liveAppHandler;
    readonly string _uiAuthToken;

    public event Action OnShutdown;

    public TcpServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory, int port, bool quitOnConnectionLost, string uiAuthToken = null)
    {
        _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost, () => OnShutdown?.Invoke());
        // Keeps accepting: the live app handler turns away a second UI and keeps the client for one that reconnects.
        _tcpListener = new TcpSocketListener(port, "Service", false);

        _tcpListener.OnConnectionOpen += Listener_OnConnectionOpen;
        _uiAuthToken = uiAuthToken;
    }

    public void Dispose()
    {
        Dispose(true);
    }
    public void Dispose(bool killConnections)
    {
        _tcpListener.Dispose();
        _liveAppHandler.Dispose(killConnections);
    }

    public void Start()
    {
        _tcpListener.Start();
    }

    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        return _liveAppHandler.PingAsync(timeoutMilliseconds);
    }

    void Listener_OnConnectionOpen(ICommunication octetCommunication)
    {
        Task.Run(() =>
        {
            var websocketConnection =
                new WebsocketServerConnection(octetCommunication, "Service Listener");
            if (!websocketConnection.Start(_uiAuthToken)) //offer to remote clients to authenticate their commands
                                                          //the GUI client (UI) will not send auth tokens as it is a local client and commands are already authenticated
            {
                octetCommunication.Dispose();
                return;
            }

            var newLiveApp = _liveAppHandler.CreateLiveApp(websocketConnection);
            if (newLiveApp == null)
            {
                octetCommunication
                    .Dispose(); // we were unable to patch through the communication to a newly created liveApp so we dispose it here instead
            }
        });
    }
}
