/*
 * Wraps a plain TCP socket behind ICommunication, with a connect that is bounded by a timeout and
 * with blocking and async send and receive. Connect either takes an explicit endpoint or builds a
 * DnsEndPoint from the stored URL, waits up to _timeout milliseconds, and throws IOException if
 * the connection is not up. Every send and read first calls CheckConnected. A short write, a
 * zero-byte read or a SocketException goes through ConnectionLost, which disposes the socket and
 * sets it to null, so later calls on the instance throw IOException. Each read returns at most
 * BufferSize bytes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Ssl;

/// <summary>
/// Non SSL socket communication.
/// Use it for DNS or TCP requests.
/// </summary>
public class SocketCommunication(Socket socket, string debugName) : ICommunication
{
    /// <summary>
    /// Size of the buffer allocated for each read; a single read returns at most this many bytes.
    /// </summary>
    private const int BufferSize = 16384;
    private readonly string _debugName = debugName;
    private readonly Uri? _url;
    private readonly int _timeout;
    private Socket? _socket = socket;

    public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket,
        debugName)
    {
        // The timeout is given in seconds. The lifted multiplication keeps null as null, so null
        // becomes 10000 ms and 5 becomes 5000 ms.
        _timeout = timeout * 1000 ?? 10000;
    }

    public SocketCommunication(Uri url, int? timeout, string debugName) : this(
        new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp),
        debugName)
    {
        _url = url;
        _timeout = timeout * 1000 ?? 10000;
        // Only this constructor sets SendTimeout; receive timeouts are set for each call in Read.
        _socket!.SendTimeout = _timeout;
    }

    public void Connect(string? ipAddress = null)
    {
        // The port always comes from _url, so this overload needs an instance built from a Uri. An
        // explicit ipAddress only replaces the host.
        Connect(new DnsEndPoint(ipAddress ?? _url!.Host, _url!.Port));
    }

    public void Connect(EndPoint endPoint)
    {
        if (_socket == null)
        {
            throw new System.IO.IOException("No socket?");
        }

        if (_socket.Connected)
        {
            throw new InvalidOperationException("There is already existing handle.");
        }

        IAsyncResult result;
        if (endPoint is DnsEndPoint dnsEndPoint)
        {
            result = _socket.BeginConnect(dnsEndPoint.Host, dnsEndPoint.Port,
                null, null);
        }
        else
        {
            result = _socket.BeginConnect(endPoint, null, null);
        }

        // WaitOne returns false if the connect has not completed within _timeout milliseconds.
        var success = result.AsyncWaitHandle.WaitOne(_timeout);
        if (!success)
        {
            // ends the attempt, so that EndConnect does not wait for it
            _socket.Close();
        }

        try
        {
            // EndConnect rethrows a failed connect. A SocketException is only logged here, because
            // the check below decides whether the attempt failed.
            _socket.EndConnect(result);
        }
        catch (SocketException error)
        {
            Log.Debug($"Connect [{_debugName}] Exception: {error.Message}");
        }

        // A timeout and a refused or failed connect both end in the same IOException.
        if (!success || !_socket.Connected)
        {
            Log.Debug($"Connect [{_debugName}]: Connection failed.");
            throw new System.IO.IOException("Connection failed.");
        }
    }

    public void Dispose()
    {
        if (_socket != null)
        {
            try
            {
                // Shutdown can throw on a socket that never connected, so the exception is
                // ignored. Setting the field to null afterwards makes repeated Dispose calls do
                // nothing.
                _socket.Shutdown(SocketShutdown.Both);
                _socket.Close();
            }
            catch
            {
                // ignored
            }

            _socket = null;
        }
    }

    private void CheckConnected()
    {
        if (_socket is not { Connected: true })
        {
            throw new System.IO.IOException("Socket is not connected.");
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write "throw ConnectionLost(...)";
    /// the socket is already disposed at that point.
    /// </summary>
    private System.IO.IOException ConnectionLost(string message)
    {
        Dispose();
        Log.Debug($"Send [{_debugName}]: Connection died. {message}");
        return new System.IO.IOException("Connection lost.");
    }

    public async Task SendAsync(byte[] data)
    {
        CheckConnected();
        try
        {
            var octetsWritten =
                await _socket!.SendAsync(new ArraySegment<byte>(data), SocketFlags.None);
            // A partial write is treated like a dead connection, not retried.
            if (octetsWritten != data.Length)
            {
                throw ConnectionLost(
                    $"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
            }
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }

    public void Send(byte[] data)
    {
        CheckConnected();
        try
        {
            var octetsWritten = _socket!.Send(data);
            if (octetsWritten != data.Length)
            {
                throw ConnectionLost(
                    $"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
            }
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }

    public async Task<byte[]> ReadAsync()
    {
        CheckConnected();
        try
        {
            var bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);
            var octetsRead = await _socket!.ReceiveAsync(bufferSegment, SocketFlags.None);
            // Zero bytes means the peer closed the connection.
            if (octetsRead == 0)
            {
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
            }

            return bufferSegment.Slice(0, octetsRead).ToArray();
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }

    public byte[] Read(int extraTimeout = 0)
    {
        CheckConnected();
        var bufferSegment = new ArraySegment<byte>(new byte[BufferSize]);
        try
        {
            // The base timeout is already in ms, while extraTimeout is in seconds. For example,
            // 10000 + 30 * 1000 gives 40000 ms.
            _socket!.ReceiveTimeout = _timeout + extraTimeout * 1000;
            var octetsRead = _socket.Receive(bufferSegment);
            if (octetsRead == 0)
            {
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
            }

            var data = bufferSegment.Slice(0, octetsRead);
            return data.ToArray();
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }
}
