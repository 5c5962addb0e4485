/*
 * Base socket server. Subclasses create the bound socket, and this class listens on it and accepts
 * connections on a background task. Each accepted socket is wrapped in a SocketCommunication and
 * raised through OnConnectionOpen. With quitOnConnectionLost, accepting stops after the first
 * connection. Otherwise the loop runs until Dispose, rebuilding the listener after an unexpected
 * SocketException. Start must be called once; it throws if the first listener cannot be created.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Shared.Ssl.Server;

public abstract class SocketListener : ICommunicationServer
{
    private readonly string _name;
    private readonly bool _quitOnConnectionLost;
    private Socket _listenerSocket;
    private bool _running;
    protected SocketListener(string name, bool quitOnConnectionLost = true)
    {
        _name = name;
        _quitOnConnectionLost = quitOnConnectionLost;
    }

    public event ConnectionOpenDelegate OnConnectionOpen;
    /// <summary>
    /// _running is cleared before the socket is disposed, so the SocketException from a pending
    /// accept is treated as shutdown rather than a failure.
    /// </summary>
    public virtual void Dispose()
    {
        Log.Debug(_name.CreateCallerLog("Disposing"));
        _running = false;
        _listenerSocket?.Dispose();
    }

    public void Start()
    {
        StartNewListener();
        StartAcceptTask();
    }

    private void StartAcceptTask()
    {
        _running = true;
        Task.Run(async () =>
        {
            while (_running)
            {
                try
                {
                    // Connections are accepted one at a time. Handlers attached to
                    // OnConnectionOpen run on this task before the next accept starts.
                    var acceptSocket = await _listenerSocket.AcceptAsync();
                    if (acceptSocket != null)
                    {
                        NotifyOnConnectionOpen(new SocketCommunication(acceptSocket, _name));
                        if (_quitOnConnectionLost)
                        {
                            _running = false;
                            break;
                        }
                    }
                } catch (SocketException e)
                {
                    // After Dispose the exception is ignored and the loop condition ends the task.
                    if (!_running) continue;
                    Log.Warn(_name.CreateCallerLog($"Listener stopped working unexpectedly: '{e.Message}'."));
                    // The failed socket is replaced by a fresh one from CreateListenerSocket, and
                    // the loop keeps accepting on the new socket.
                    _listenerSocket.Dispose();
                    StartNewListener();
                }
            }
        });
    }

    private void StartNewListener()
    {
        try
        {
            Log.Debug(_name.CreateCallerLog("Prepare listening."));
            _listenerSocket = CreateListenerSocket();
            // The backlog requested is int.MaxValue.
            _listenerSocket.Listen(int.MaxValue);
            Log.Info(_name.CreateCallerLog($"Started listening on '{_listenerSocket.LocalEndPoint}'."));
        }
        catch (SocketException e)
        {
            Log.Fatal(_name.CreateCallerLog($"Couldn't start listening due to '{e.Message}'."));
            // Socket errors are rethrown as IOException. Any other error is logged and rethrown
            // unchanged.
            throw new IOException("Couldn't start listening socket.");
        }
        catch (Exception e)
        {
            Log.Fatal(_name.CreateCallerLog($"Error during listener start: '{e.Message}'."));
            throw;
        }
    }

    private void NotifyOnConnectionOpen(ICommunication socket) => OnConnectionOpen?.Invoke(socket);

    protected abstract Socket CreateListenerSocket();
}
