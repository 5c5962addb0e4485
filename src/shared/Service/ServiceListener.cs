/*
 * Accepts incoming connections and runs one JSON-RPC session on each, with a service object made
 * by the connection factory.
 */
using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service;

public class ServiceListener : IDisposable
{
    private readonly IServiceServerCommunicationFactory _communicationFactory;
    private readonly IJsonRpcServiceOnConnectionFactory _connectionFactory;
    private readonly string _workingDirectory;
    private ICommunicationServer _communicationServer;

    public ServiceListener(
        IServiceServerCommunicationFactory communicationServerFactory,
        IJsonRpcServiceOnConnectionFactory serviceFactory, 
        string workingDirectory = null)
    {
        _communicationFactory = communicationServerFactory;
        _connectionFactory = serviceFactory;
        _workingDirectory = workingDirectory;
    }

    public void Dispose()
    {
        _communicationServer?.Dispose();
    }

    /// <summary>
    /// The server is created with quitOnConnectionLost false, so it keeps accepting after the first
    /// client. Dispose does nothing until Start has run.
    /// </summary>
    public void Start()
    {
        _communicationServer = _communicationFactory.Create(_workingDirectory, quitOnConnectionLost:false);
        _communicationServer.OnConnectionOpen += OnConnectionOpen;
        _communicationServer.Start();
    }

    private void OnConnectionOpen(ICommunication communication)
    {
        // The raw communication is wrapped in a TextLineStreamToMessageCommunication before the
        // JSON-RPC layer uses it.
        var messageCommunication = new TextLineStreamToMessageCommunication(communication);
        
        // Each connection gets a fresh service instance from the factory, so sessions do not share
        // service objects.
        var jsonRpc = JsonRpcFactory.CreateJsonRpc(messageCommunication, "HeadlessRpc", _connectionFactory.CreateService());
        // Each session disposes itself on disconnect. The listener keeps no reference to it, so
        // disposing the listener stops only the server.
        jsonRpc.Disconnected += (sender, e) => jsonRpc.Dispose();
        jsonRpc.StartListening();
    }
}
