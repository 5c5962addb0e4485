using System;

namespace Shared.Base.Stream.Interfaces;
/// <summary>
/// Handlers receive each accepted connection as an ICommunication. Because it is IDisposable, some
/// owner must dispose it.
/// </summary>
public delegate void ConnectionOpenDelegate(ICommunication client);

/// <summary>
/// Wrapper interface to split between net core (TcpListener) and .Net Framework (Socket).
/// </summary>
public interface ICommunicationServer : IDisposable
{
    /// <summary>
    /// Fires once a pending connection is accepted.
    /// </summary>
    event ConnectionOpenDelegate OnConnectionOpen;

    /// <summary>
    /// Starts the server.
    /// </summary>
    void Start();
}
