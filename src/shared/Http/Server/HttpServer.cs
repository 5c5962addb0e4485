/*
 * Runs HTTP on top of an ICommunicationServer. Each opened connection goes to a background task
 * that runs an HttpServerConnection with the shared executor until Process finishes. Open
 * connections are kept in a list, locked on itself, so Dispose can close them after stopping the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Server.Interfaces;

namespace Shared.Http.Server;

public class HttpServer : IDisposable {
    private readonly IHttpExecutor _executor;
    private readonly ICommunicationServer _server;
    private readonly List<HttpServerConnection> _connections = new();

    public HttpServer(ICommunicationServer server, IHttpExecutor executor) {
        _server = server;
        _executor = executor;

        server.OnConnectionOpen += Server_OnConnectionOpen;
    }

    public void Start() {
        _server.Start();
    }

    public void Dispose() {
        _server?.Dispose();

        lock (_connections) {
            foreach (var connection in _connections) {
                connection.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs on a thread-pool task so that the event handler returns at once. The using disposes the
    /// connection when processing ends, after it has been removed from the list.
    /// </summary>
    private void Server_OnConnectionOpen(ICommunication connection) {
        Task.Run(async () => {
            using var httpConnection = new HttpServerConnection(connection, _executor);

            Log.Info("A new HTTP connection has been made to the client.");
            lock (_connections) {
                _connections.Add(httpConnection);
            }
            await httpConnection.Process();
            lock (_connections) {
                _connections.Remove(httpConnection);
            }
        });
    }
}
