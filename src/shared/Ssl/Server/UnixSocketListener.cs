using System.IO;
using System.Net.Sockets;

namespace Shared.Ssl.Server;

/// <summary>
/// Listens on a Unix domain socket; only the user and the group may connect (0660).
/// </summary>
public class UnixSocketListener : SocketListener
{
    private readonly string _path;

    public UnixSocketListener(string path, string name, bool quitOnConnectionLost = true) : base(name, quitOnConnectionLost) => _path = path;

    public override void Dispose()
    {
        base.Dispose();
        File.Delete(_path);
    }

    protected override Socket CreateListenerSocket()
    {
        File.Delete(_path);
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        socket.Bind(new UnixDomainSocketEndPoint(_path));
        File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite);
        return socket;
    }
}
