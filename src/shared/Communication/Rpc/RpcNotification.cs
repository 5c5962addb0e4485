/*
 * Holds a method name and its parameters for an RPC notification.
 */
namespace Shared.Communication.Rpc;

public class RpcNotification
{
    public string Method;
    public object Parameters;

    public override string ToString() => $"[Notification:{Method}:{Parameters}]";
}
