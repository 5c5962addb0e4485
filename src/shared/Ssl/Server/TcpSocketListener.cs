/*
 * Listener that creates a TCP socket bound to the loopback address on the given port, so only
 * local clients can connect.
 */
using System.Net;
using System.Net.Sockets;

namespace Shared.Ssl.Server;

public class TcpSocketListener: SocketListener
{
    private readonly int _port;

    public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true) : base(name, quitOnConnectionLost) => _port = port;

    protected override Socket CreateListenerSocket()
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        // Sets the IpTimeToLive option, passing true, before binding.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        //Listen on localhost only.
        socket.Bind(new IPEndPoint(IPAddress.Loopback, _port));
        return socket;
    }
}
