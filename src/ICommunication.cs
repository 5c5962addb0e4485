using System;
using System.Threading.Tasks;

namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Communication between client and the control plane.
/// </summary>
public interface ICommunication : IDisposable
{
    /// <summary>
    /// Sends data.
    /// </summary>
    /// <param name="data">Bytes to send.</param>
    void Send(byte[] data);

    /// <summary>
    /// Sends data asynchronously.
    /// </summary>
    /// <param name="data">Bytes to send.</param>
    Task SendAsync(byte[] data);

    /// <summary>
    /// Reads data from the stream.
    /// </summary>
    /// <param name="extraTimeout">How long to wait in addition to the initial timeout.</param>
    /// <returns>The bytes received.</returns>
    byte[] Read(int extraTimeout = 0);

    /// <summary>
    /// Asynchronous read data from the stream.
    /// </summary>
    /// <returns>The bytes received.</returns>
    Task<byte[]> ReadAsync();

    /// <summary>
    /// ipAddress is optional and nullable. Connect() with no argument passes null, so
    /// implementations must handle null.
    /// </summary>
    void Connect(string? ipAddress = null);
}
